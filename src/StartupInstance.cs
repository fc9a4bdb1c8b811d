using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Ralverix.Update
{
    /// <summary>
    /// One startup per data folder, held through a named mutex keyed by the folder's full path.
    /// </summary>
    internal sealed class StartupInstance : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr window, int command);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr window);

        private readonly Mutex mutex;
        public bool IsOwner { get; private set; }

        public StartupInstance(string root)
        {
            mutex = new Mutex(false, "Local\\RalverixStartup-" + Format.Hash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant())));
            // An abandoned mutex is owned by the thread whose wait reported it.
            try { IsOwner = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { IsOwner = true; }
        }

        /// <summary>
        /// Brings the main window of another running copy of this program to the front.
        /// </summary>
        public static bool FocusExisting()
        {
            bool found = false;
            using (var self = Process.GetCurrentProcess())
                foreach (var other in Process.GetProcessesByName(self.ProcessName))
                    using (other)
                    {
                        if (found || other.Id == self.Id || other.MainWindowHandle == IntPtr.Zero) continue;
                        // 9 is SW_RESTORE, which also brings back a minimized window.
                        ShowWindowAsync(other.MainWindowHandle, 9);
                        SetForegroundWindow(other.MainWindowHandle); found = true;
                    }
            return found;
        }

        public void Dispose()
        {
            if (IsOwner) { mutex.ReleaseMutex(); IsOwner = false; }
            mutex.Dispose();
        }
    }
}
