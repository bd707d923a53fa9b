/*
 * The printable view of a message, bound to it by the print routine of MainWindow.
 */
namespace DBoxMan.UI
{
    public partial class ZfoForm
    {
        public ZfoForm()
        {
            InitializeComponent();
        }
    }
}
