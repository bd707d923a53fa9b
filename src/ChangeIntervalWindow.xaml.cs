/*
 * Modal date-range dialog: the caller sets FromDate and TillDate, shows it, and reads both back
 * after OK sets DialogResult true. The getters cast EditValue directly, so each editor must hold a
 * DateTime when read.
 */
using System;
using System.Windows;
using DBoxMan.Core;

namespace DBoxMan.UI
{
    public partial class ChangeIntervalWindow
    {
        public ChangeIntervalWindow()
        {
            InitializeComponent();

            Owner = MainWindow.Instance;
        }

        public DateTime FromDate
        {
            get { return (DateTime) FromDateEdit.EditValue; }
            set { FromDateEdit.EditValue = value; }
        }

        public DateTime TillDate
        {
            get { return (DateTime) TillDateEdit.EditValue; }
            set { TillDateEdit.EditValue = value; }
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
