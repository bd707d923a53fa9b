/*
 * Opens the mail program's new message with the files attached, through Simple MAPI (MAPISendMail
 * in MAPI32.DLL) and the mail program's own dialog, on an STA thread of its own. A failure other
 * than the user's cancel goes to ProcessError, on that thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DBoxMan.UI
{
    /// <summary>
    /// Fill Files, optionally set ProcessError, then call ShowDialog, which returns at once while
    /// the mail program's dialog runs on another thread.
    /// </summary>
    public class MapiMailMessage
    {
        /// <summary>
        /// Follows the Simple MAPI MapiMessage layout. Only the attachment fields are filled; the
        /// rest go empty, so the user writes subject, recipients and text in the dialog.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int Reserved;
            public string Subject;
            public string NoteText;
            public string MessageType;
            public string DateReceived;
            public string ConversationID;
            public int Flags;
            public IntPtr Originator;
            public int RecipCount;
            public IntPtr Recips;
            public int FileCount;
            public IntPtr Files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int Reserved;
            public int Flags;
            /// <summary>
            /// A Position of -1 tells MAPI not to place the attachment inside the note text.
            /// </summary>
            public int Position = -1;
            public string PathName;
            public string FileName;
            public IntPtr FileType;
        }

        /// <summary>
        /// MAPI_LOGON_UI lets MAPI show a logon prompt if needed, and MAPI_DIALOG opens the compose
        /// window instead of sending directly.
        /// </summary>
        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;
        /// <summary>
        /// Returned when the user cancels; it is not reported as an error.
        /// </summary>
        private const int MAPI_USER_ABORT = 1;

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

        public List<string> Files { get; } = new List<string>();

        public Action<string> ProcessError { get; set; }

        public void ShowDialog()
        {
            // Simple MAPI needs an STA thread. The thread is not joined, so the caller does not
            // wait for the dialog.
            var thread = new Thread(Send);
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void Send()
        {
            var size = Marshal.SizeOf<MapiFileDesc>();
            // One unmanaged block holds the descriptors back to back; three files of size s sit at
            // offsets 0, s and 2s.
            var files = Marshal.AllocHGlobal(size * Files.Count);
            try
            {
                for (var i = 0; i < Files.Count; i++)
                    Marshal.StructureToPtr(new MapiFileDesc { PathName = Files[i], FileName = Path.GetFileName(Files[i]) }, files + i * size, false);

                var error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, new MapiMessage { FileCount = Files.Count, Files = files }, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                if (error != 0 && error != MAPI_USER_ABORT)
                    ProcessError?.Invoke(string.Format("Poštovní program zprávu nepřevzal (chyba MAPI {0}).", error));
            }
            finally
            {
                // DestroyStructure frees the ANSI strings that StructureToPtr allocated for each
                // descriptor before the block itself is freed.
                for (var i = 0; i < Files.Count; i++)
                    Marshal.DestroyStructure<MapiFileDesc>(files + i * size);
                Marshal.FreeHGlobal(files);
            }
        }
    }
}
