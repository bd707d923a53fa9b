/*
 * Progress dialog whose cancel button only records a request: Storno sets Aborted, which the
 * caller must check, and the window never closes itself.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using DBoxMan.Core;

namespace DBoxMan.UI
{
    public partial class ProgressWindow
    {
        private bool aborted = false;

        public ProgressWindow()
        {
            InitializeComponent();

            Owner = MainWindow.Instance;
        }

        private void DXWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Hides the title-bar close button and stops it taking clicks, leaving Storno as the
            // visible way to cancel.
            Button cb = (Button)LayoutHelper.FindElementByName(this, ButtonParts.PART_CloseButton.ToString());
            cb.IsHitTestVisible = false;
            cb.Opacity = 0;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            aborted = true;
        }

        public bool Aborted
        {
            get { return aborted; }
            set { aborted = value; }
        }
    }
}
