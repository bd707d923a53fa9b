/*
 * Modal dialog asking for the name of a new tag: after ShowDialog returns true from OK the caller
 * reads Value, while Storno, marked IsCancel, closes it with false.
 */
using System.Windows;

namespace DBoxMan.UI
{
    public partial class AddTagWindow
    {
        public AddTagWindow()
        {
            InitializeComponent();

            Owner = MainWindow.Instance;
        }

        public string Value
        {
            get { return nameBox.Text; }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
