using System.IO;

namespace Ralverix.Update
{
    /// <summary>
    /// A percent of -1 means the step has no percentage.
    /// </summary>
    public sealed class ProgressInfo
    {
        public string text;
        public int percent;
    }

    public sealed class UpdateResult
    {
        public string launcher;
        public int version, repaired, downloaded, clientProcessId;
        public bool offline, feedBehind, launchedInClient, singleDataVerification;
        public long bytes;
        public StartupGuardSession startupGuard;
    }

    /// <summary>
    /// Thrown while another updater holds the update lock of the same folder.
    /// </summary>
    internal sealed class UpdateAlreadyRunningException : IOException
    {
        internal UpdateAlreadyRunningException() : base("Bu klasörde bir güncelleme zaten çalışıyor.") { }
    }
}
