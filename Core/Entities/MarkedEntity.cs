using System.ComponentModel;
using System.Text.Json.Serialization;

namespace DBoxMan.Core.Entities
{
    /// <summary>
    /// Marked is shown in a check box of the grids, so it notifies its changes; it is not stored.
    /// </summary>
    public abstract class MarkedEntity : IMarkedHolder, INotifyPropertyChanged
    {
        private bool marked;

        public event PropertyChangedEventHandler PropertyChanged;

        [JsonIgnore]
        public bool Marked
        {
            get { return marked; }
            set
            {
                marked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Marked"));
            }
        }
    }
}
