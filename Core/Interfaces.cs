using System;

namespace DBoxMan.Core
{
    public enum RegStates { Trial, Authorized, Expired }

    public interface IMarkedHolder
    {
        bool Marked { get; set; }
    }

    public interface ISelectedHolder
    {
        bool Selected { get; set; }
    }

    /// <summary>
    /// The progress dialog of a long DBoxCore operation; DBoxCore calls it on the caller's thread.
    /// </summary>
    public interface IProgressUI
    {
        void Failed(Exception ex);
        bool CheckAborted();
        bool ProgressIndeterminate { get; set; }
        string ProgressInfo { get; set; }
        int ProgressMax { get; set; }
        int ProgressPos { get; set; }
    }
}
