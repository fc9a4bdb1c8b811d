/*
 * Tests Program's install guard, the one-owner-per-folder rule of StartupInstance, and Quote for
 * command-line arguments.
 */
using System;
using System.IO;
using System.Threading;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void InstallRefusesARootAndAServerFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "SphereServer"));
            try
            {
                // Both a drive root and a folder holding a SphereServer subfolder are refused with
                // IOException, and no Ralverix.exe is written.
                Assert.Throws<IOException>(() => Program.Install(Path.GetPathRoot(root), "Ralverix.Update.exe", root));
                Assert.Throws<IOException>(() => Program.Install(root, "Ralverix.Update.exe", root));
                Assert.False(File.Exists(Path.Combine(root, "Ralverix.exe")));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void OneStartupInstancePerFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                // The mutex belongs to the thread that took it, as in a first startup's process.
                bool firstOwner = false;
                // The first thread keeps its StartupInstance until release is set, so the checks
                // below run while it owns the folder.
                var first = new Thread(() => { using (var owner = new StartupInstance(root)) { firstOwner = owner.IsOwner; held.Set(); release.Wait(); } });
                first.Start();
                held.Wait();
                Assert.True(firstOwner);
                // A second instance for the same folder does not become owner, while a different
                // folder gets its own owner.
                using (var same = new StartupInstance(root)) Assert.False(same.IsOwner);
                using (var other = new StartupInstance(root + "-other")) Assert.True(other.IsOwner);
                release.Set();
                first.Join();
            }
            // After the first thread disposed its instance and ended, the folder can be owned
            // again.
            using (var next = new StartupInstance(root)) Assert.True(next.IsOwner);
        }

        [Fact]
        public void QuoteDropsTrailingBackslashesAndQuotes()
        {
            // A trailing backslash before the closing quote would escape that quote under Windows
            // argument parsing, so it is dropped. Embedded quotes are removed too.
            Assert.Equal("\"C:\\Games\"", Program.Quote("C:\\Games\\"));
            Assert.Equal("\"C:\\My Games\"", Program.Quote("C:\\My \"Games\""));
        }
    }
}
