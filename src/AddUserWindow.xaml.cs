/*
 * Modal dialog collecting a login and password: after ShowDialog returns true from OK the caller
 * reads Login and Password, while Storno, marked IsCancel, closes it with false.
 */
using System.Windows;
using DBoxMan.Core;

namespace DBoxMan.UI
{
    public partial class AddUserWindow
    {
        public AddUserWindow()
        {
            InitializeComponent();

            Owner = MainWindow.Instance;
        }

        public string Login
        {
            get { return loginBox.Text; }
        }

        public string Password
        {
            get { return passwordBox.Password; }
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
