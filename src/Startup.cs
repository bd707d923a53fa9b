using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DBoxMan.Core;

namespace DBoxMan.UI
{
    /// <summary>
    /// Starts one instance of the program: a second start asks the first to show its window and
    /// ends. An exception that reaches the dispatcher is logged and shown, and the program goes on.
    /// </summary>
    public static class Startup
    {
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        public static readonly int WM_SHOW_FIRST_INSTANCE = RegisterWindowMessage("WM_SHOW_FIRST_INSTANCE|DBoxMan");

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        public static void Main()
        {
            bool createdNew;
            using (var mutex = new Mutex(true, "DBoxMan_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    PostMessage(HWND_BROADCAST, WM_SHOW_FIRST_INSTANCE, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                var app = new Application();
                app.DispatcherUnhandledException += App_DispatcherUnhandledException;
                app.Startup += (s, e) =>
                    {
                        var window = new MainWindow();
                        window.Show();
                        window.Init();
                    };
                app.Run();
            }
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            DBoxMan.Core.Utils.LogException(e.Exception);
            DXMessageBox.Show(MainWindow.Instance, string.Format("Nastala chyba. Kontaktujte dodavatele produktu.\r\n({0})", e.Exception.Message),
                MainWindow.Instance?.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }
    }
}
