using System;
using System.IO;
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
                Assert.Throws<IOException>(() => Program.Install(Path.GetPathRoot(root), "Ralverix.Update.exe", root));
                Assert.Throws<IOException>(() => Program.Install(root, "Ralverix.Update.exe", root));
                Assert.False(File.Exists(Path.Combine(root, "Ralverix.exe")));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void QuoteDropsTrailingBackslashesAndQuotes()
        {
            Assert.Equal("\"C:\\Games\"", Program.Quote("C:\\Games\\"));
            Assert.Equal("\"C:\\My Games\"", Program.Quote("C:\\My \"Games\""));
        }
    }
}
