using System;
using System.IO;

namespace DBoxMan.Core
{
    public static class Utils
    {
        public static void LogException(Exception ex)
        {
            LogError(ex.ToString());
        }

        /// <summary>
        /// Appends a dated line to DBoxMan.log in the data folder.
        /// </summary>
        public static void LogError(string text)
        {
            File.AppendAllText(Path.Combine(DBoxCore.DataDir, "DBoxMan.log"),
                string.Format("{0:s} {1}{2}", DateTime.Now, text, Environment.NewLine));
        }
    }
}
