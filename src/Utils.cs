using System;
using System.Resources;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;
using DBoxMan.Core;

namespace DBoxMan.UI
{
    public static class Utils
    {
        private class Win32Window : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        /// <summary>
        /// The window that shows the element, as the owner of a Windows Forms dialog.
        /// </summary>
        public static System.Windows.Forms.IWin32Window GetIWin32Window(this Visual visual)
        {
            return new Win32Window { Handle = ((HwndSource)PresentationSource.FromVisual(visual)).Handle };
        }

        public static void LogException(Exception ex)
        {
            DBoxMan.Core.Utils.LogException(ex);
        }

        public static void LogError(string text)
        {
            DBoxMan.Core.Utils.LogError(text);
        }
    }
}
