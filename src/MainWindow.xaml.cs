/*
 * Hosts the shell: a tab strip that swaps the messages, tags and mailbox pages in one panel, a
 * nested busy state that disables the UI, and the print routine handed to DBoxCore. The
 * constructor publishes the static Instance that dialogs use as owner, then Init starts the core
 * and shows the messages page. Closing waits while the core is busy by polling on a timer and
 * calling Close again on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using DevExpress.Utils.Localization;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using DBoxMan.Core;
using DBoxMan.Core.Entities;
using DBoxMan.UI.Pages;

namespace DBoxMan.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Replaces a few DevExpress date editor strings with Czech texts; the base table is loaded
        /// first so every other string keeps its default.
        /// </summary>
        public class MyEditorLocalizer : EditorLocalizer
        {
            protected override void PopulateStringTable()
            {
                base.PopulateStringTable();

                AddString(EditorStringId.DateEditFind, "Vyhledat");
                AddString(EditorStringId.OutOfRangeValueException, "hodnota je mimo povolený rozsah");
                AddString(EditorStringId.InvalidValueException, "Nekompletní hodnota");
            }
        }

        /// <summary>
        /// Gives the DevExpress message box Czech captions for its Yes and No buttons.
        /// </summary>
        public class MyDXMessageBoxLocalizer : DXMessageBoxLocalizer
        {
            protected override void PopulateStringTable()
            {
                base.PopulateStringTable();

                AddString(DXMessageBoxStringId.YesButton, "Ano");
                AddString(DXMessageBoxStringId.NoButton, "Ne");
            }
        }

        private static MainWindow mainWindow;

        /// <summary>
        /// Set by the constructor; dialogs use it as their Owner, so the main window must exist
        /// before any dialog is built.
        /// </summary>
        public static MainWindow Instance
        {
            get { return mainWindow; }
        }

        /// <summary>
        /// Created on the first close attempt while the core is busy and never reset, so later
        /// attempts do not start a second timer.
        /// </summary>
        private Timer closeTimer;
        private int busyCounter = 0;
        private bool isBusy = false;
        private Border currentBorder;
        private BasePage currentPage;
        private MessagesPage messagesPage;
        private TagsPage tagsPage;
        private DataBoxesPage dataBoxesPage;

        public MainWindow()
        {
            mainWindow = this;

            Theme.RegisterTheme(new Theme("DBoxMan", "DevExpress.Xpf.Themes.DBoxMan.v13.2", "Standard Themes")
                {AssemblyName = "DevExpress.Xpf.Themes.DBoxMan.v13.2"});
            
            InitializeComponent();
            EditorLocalizer.Active = new MyEditorLocalizer();
            XtraLocalizer<DXMessageBoxStringId>.Active = new MyDXMessageBoxLocalizer();

            // Lays out a ZfoForm bound to the message at the printable size of the default queue's
            // ticket. ShowDialog is never called, so the default printer is used without asking.
            DBoxCore.PrintMessage = msg =>
                {
                    var form = new ZfoForm();
                    form.DataContext = msg;

                    var pd = new System.Windows.Controls.PrintDialog();
                    var pc = pd.PrintQueue.GetPrintCapabilities(pd.PrintTicket);
                    var size = new Size(pc.PageImageableArea.ExtentWidth, pc.PageImageableArea.ExtentHeight);
                    // The form is never shown in a window, so it is measured, arranged and updated
                    // here by hand; without this it has no layout when it is printed.
                    form.Measure(size);
                    form.Arrange(new Rect(new Point(0, 0), size));
                    form.UpdateLayout();

                    pd.PrintVisual(form, msg.Annotation);
                };
        }

        /// <summary>
        /// Any exception is logged, reported and closes the window, so the app never runs on a core
        /// that failed to start.
        /// </summary>
        internal void Init()
        {
            try
            {
                DBoxCore.Init();

                messagesPage = new MessagesPage();
                messagesPage.Init(true);
                Panel.Children.Add(messagesPage);
                currentPage = messagesPage;
                currentBorder = MessagesBorder;

                // The expiration date is shown only for registration states other than Authorized
                // and Trial; otherwise the text stays empty.
                if (DBoxCore.RegState != RegStates.Authorized && DBoxCore.RegState != RegStates.Trial)
                    ExpirationText.Text = DBoxCore.RegExpirationDate.ToShortDateString();

                UpdateNoText.Text = string.Format("[{0}]", DBoxCore.UpdateNo.ToString());
            }
            catch (Exception err)
            {
                DBoxMan.Core.Utils.LogException(err);

                DXMessageBox.Show(Instance, string.Format("Nastala chyba. Kontaktujte dodavatele produktu.\r\n({0})", err.Message),
                    Instance.Title, MessageBoxButton.OK, MessageBoxImage.Error);

                Close();
            }
        }

        private void DXWindow_SourceInitialized(object sender, EventArgs e)
        {
            // The window handle exists only from SourceInitialized on, so the hook is added here
            // rather than in the constructor; Closing removes it.
            HwndSource source = HwndSource.FromHwnd(
                new WindowInteropHelper(this).Handle);

            source.AddHook(new HwndSourceHook(WndProc));
        }

        private void DXWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While IsBusy has disabled the panel, every close is refused, including repeated
            // attempts during the deferred close below.
            if (!Enabled)
            {
                e.Cancel = true;
                return;
            }

            // The close is cancelled and the timer rechecks every 500 ms on a pool thread. Once
            // the core is idle, the callback clears IsBusy and calls Close through the dispatcher,
            // and that second pass gets through both checks.
            if (DBoxCore.IsBusy)
            {
                e.Cancel = true;
                if (closeTimer == null)
                {
                    IsBusy = true;
                    closeTimer = new Timer(state =>
                        {
                            if (DBoxCore.IsBusy)
                                closeTimer.Change(500, Timeout.Infinite);
                            else Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                 {
                                     IsBusy = false;
                                     Close();
                                 }));
                        }, null, 500, Timeout.Infinite);
                    
                }

                return;
            }

            // Reached only when the close goes ahead, so the hook stays in place while a close is
            // deferred.
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.RemoveHook(WndProc);
        }

        void DXWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                // Deletes every temp directory named DBoxMan_* with its contents. The first
                // failure silently ends the loop and leaves any remaining directories.
                foreach (var dir in System.IO.Directory.EnumerateDirectories(System.IO.Path.GetTempPath(), "DBoxMan_*"))
                    System.IO.Directory.Delete(dir, true);
            }
            catch
            {}
        }

        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            // Restores a minimized window and activates it; handled is never set, so the default
            // procedure still sees every message.
            if (msg == Startup.WM_SHOW_FIRST_INSTANCE)
            {
                if (WindowState == System.Windows.WindowState.Minimized)
                {
                    WindowState = System.Windows.WindowState.Normal;
                }

                // According to some sources these steps gurantee that an app will be brought to foreground.
                Topmost = true;
                Topmost = false;
                Activate();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Calls nest through busyCounter: only the first true disables the panel and sets the wait
        /// cursor, and only the false that brings the count to zero undoes that. For example, true,
        /// true, false, false gives counts 1, 2, 1, 0, and the UI comes back on the last call. A
        /// false with the count at zero changes nothing.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (!value && (busyCounter > 0))
                {
                    busyCounter--;
                    if (busyCounter > 0) return;
                }
                if ((isBusy != value) && (busyCounter == 0))
                {
                    isBusy = value;
                    Enabled = !isBusy;
                    if (isBusy)
                        Mouse.OverrideCursor = Cursors.Wait;
                    else Mouse.OverrideCursor = null;
                }
                if (value) busyCounter++;
            }
        }

        /// <summary>
        /// Covers the whole main grid, tabs included, so a busy window cannot switch pages.
        /// </summary>
        public bool Enabled
        {
            get { return MainPanel.IsEnabled; }
            set { MainPanel.IsEnabled = value; }
        }

        private void MessagesText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the current tab does nothing, and a false from CheckSave abandons the
            // switch with no change.
            if (currentPage == messagesPage) return;
            if (!currentPage.CheckSave()) return;

            messagesPage.Init(false);
            // The new page is added before the old one is removed, so the panel is never empty.
            Panel.Children.Add(messagesPage);
            Panel.Children.Remove(currentPage);
            currentPage = messagesPage;

            currentBorder.Background = Background;
            currentBorder = MessagesBorder;
            currentBorder.Background = new SolidColorBrush(Color.FromRgb(52, 182, 194));
        }

        private void TagsText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (currentPage == tagsPage) return;
            if (!currentPage.CheckSave()) return;

            if (tagsPage == null)
            {
                // The first visit creates the page and loads it with true under IsBusy; the
                // finally clears the busy state even if loading throws. Later visits pass false.
                tagsPage = new TagsPage();
                IsBusy = true;
                try
                {
                    tagsPage.Init(true);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
                tagsPage.Init(false);

            Panel.Children.Add(tagsPage);
            Panel.Children.Remove(currentPage);
            currentPage = tagsPage;

            currentBorder.Background = Background;
            currentBorder = TagsBorder;
            currentBorder.Background = new SolidColorBrush(Color.FromRgb(52, 182, 194));
        }

        private void DBoxesText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (currentPage == dataBoxesPage) return;
            if (!currentPage.CheckSave()) return;

            if (dataBoxesPage == null)
            {
                dataBoxesPage = new DataBoxesPage();
                IsBusy = true;
                try
                {
                    dataBoxesPage.Init(true);
                }
                finally
                {
                    IsBusy = false;
                }
            }
            else
                dataBoxesPage.Init(false);

            Panel.Children.Add(dataBoxesPage);
            Panel.Children.Remove(currentPage);
            currentPage = dataBoxesPage;

            currentBorder.Background = Background;
            currentBorder = DBoxesBorder;
            currentBorder.Background = new SolidColorBrush(Color.FromRgb(52, 182, 194));
        }
    }
}
