/*
 * Checks how LauncherLayout locates the game client. Select picks Client/Ralverix.Client.exe from
 * a release and refuses a release without it; RequireGuarded accepts only that path, and only
 * while the file exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class LauncherLayoutTests
    {
        [Fact]
        public void SelectRefusesAReleaseWithoutTheClient()
        {
            var release = new Release { version = 1, files = new List<Asset> { new Asset { path = "GameData/a.mul" } } };
            Assert.Throws<InvalidDataException>(() => LauncherLayout.Select(release));
            release.files.Add(new Asset { path = "Client/Ralverix.Client.exe" });
            Assert.Equal("Client/Ralverix.Client.exe", LauncherLayout.Select(release));
        }

        [Fact]
        public void RequireGuardedRefusesAnotherPathAndAMissingFile()
        {
            string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "Client"));
            try
            {
                // The Client folder exists but the exe does not, so this fails as a missing file
                // rather than a bad path.
                Assert.Throws<FileNotFoundException>(() => LauncherLayout.RequireGuarded(root, "Client/Ralverix.Client.exe"));
                File.WriteAllText(Path.Combine(root, "Client", "Other.exe"), "");
                // Other.exe exists, so this refusal is for the path itself.
                Assert.Throws<InvalidDataException>(() => LauncherLayout.RequireGuarded(root, "Client/Other.exe"));
                File.WriteAllText(Path.Combine(root, "Client", "Ralverix.Client.exe"), "");
                // Once the client exe is present, ForVerification returns its full path under
                // root.
                Assert.Equal(Path.Combine(root, "Client", "Ralverix.Client.exe"), LauncherLayout.ForVerification(root));
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
