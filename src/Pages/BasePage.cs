using System.ComponentModel;
using System.Windows.Controls;

namespace DBoxMan.UI.Pages
{
	/// <summary>
	/// A page of the main window. CheckSave commits its edits before another page is shown; false
	/// keeps it shown. Its properties notify the bindings of the page.
	/// </summary>
	public abstract class BasePage : UserControl, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public abstract bool CheckSave();

		protected void RaisePropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
