/*
 * Tells that the trial has ended; Check lets an action go on only while the program is registered
 * or in its trial.
 */
using DBoxMan.Core;

namespace DBoxMan.UI
{
    public partial class RegistrationWindow
    {
        public RegistrationWindow()
        {
            InitializeComponent();

            Owner = MainWindow.Instance;
            messageText.Text = string.Format("Zkušební doba programu skončila {0}.", DBoxCore.RegExpirationDate.ToShortDateString());
        }

        public static bool Check()
        {
            if (DBoxCore.RegState == RegStates.Authorized || DBoxCore.RegState == RegStates.Trial)
                return true;

            new RegistrationWindow().ShowDialog();
            return false;
        }
    }
}
