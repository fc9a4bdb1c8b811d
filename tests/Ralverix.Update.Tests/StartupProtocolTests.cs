/*
 * Tests the handshake between the updater and the starting client. This covers parsing VSP1
 * PROGRESS lines, matching capability JSON to the library hash, and deciding whether a release
 * supports interactive startup. It also covers checking client files before a session, releasing
 * them on Dispose, and the idle and hard limits on verification progress. The tested types resolve
 * through the enclosing Ralverix.Update namespace, without a using.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class StartupProtocolTests
    {
        /// <summary>
        /// The hash given to every .dll asset in the Release helper and expected in the capability
        /// JSON.
        /// </summary>
        private static readonly string DllHash = Format.Hash(new byte[] { 1 });

        [Fact]
        public void ParseProgressAcceptsOnlyForwardCountsOfTheExpectedTotal()
        {
            long done;
            // Arguments are the line, the expected total and the last count. A valid line returns
            // its count in done.
            Assert.True(StartupGuardSession.ParseProgress("VSP1 PROGRESS 500 1000", 1000, 200, out done));
            Assert.Equal(500, done);
            // Refused in turn: a count below the last one, a count past the total, a different
            // total, a signed number, an extra field and null.
            foreach (var line in new[] { "VSP1 PROGRESS 100 1000", "VSP1 PROGRESS 1001 1000", "VSP1 PROGRESS 500 999", "VSP1 PROGRESS +500 1000", "VSP1 PROGRESS 500 1000 1", null })
            {
                Assert.False(StartupGuardSession.ParseProgress(line, 1000, 200, out done));
                // On refusal done is set back to the last count, 200.
                Assert.Equal(200, done);
            }
        }

        [Fact]
        public void CapabilityMatchesNeedsProtocolOneAndTheLibraryHash()
        {
            // A lower-cased copy of the hash still matches.
            Assert.True(StartupGuardSession.CapabilityMatches("{\"protocol\":1,\"clientSha256\":\"" + DllHash.ToLowerInvariant() + "\"}", DllHash));
            // protocol given as the string "1" fails; it must be the number 1.
            Assert.False(StartupGuardSession.CapabilityMatches("{\"protocol\":\"1\",\"clientSha256\":\"" + DllHash + "\"}", DllHash));
            Assert.False(StartupGuardSession.CapabilityMatches("{\"protocol\":1,\"clientSha256\":\"" + Format.Hash(new byte[0]) + "\"}", DllHash));
            // Truncated JSON yields false rather than an exception.
            Assert.False(StartupGuardSession.CapabilityMatches("{\"protocol\":1,", DllHash));
        }

        private static Release Release(params string[] paths)
        {
            // Assets have no chunks. Paths ending in .dll carry DllHash; all others carry the hash
            // of empty data.
            return new Release { version = 1, files = paths.Select(p => new Asset { path = p, sha256 = p.EndsWith(".dll") ? DllHash : Format.Hash(new byte[0]), chunks = new List<Chunk>() }).ToList() };
        }

        [Fact]
        public void SupportsNeedsInteractiveProtocolTwoAClientAndGameData()
        {
            string config = "{\"protocol\":1,\"clientSha256\":\"" + DllHash + "\",\"interactiveProtocol\":2}";
            var release = Release("Client/Ralverix.Client.exe", "Client/Ralverix.Client.dll", "GameData/a.dat");
            Assert.True(InteractiveStartupSession.Supports(release, config));
            // interactiveProtocol must be the number 2; both 1 and the string "2" fail.
            Assert.False(InteractiveStartupSession.Supports(release, config.Replace(":2}", ":1}")));
            Assert.False(InteractiveStartupSession.Supports(release, config.Replace(":2}", ":\"2\"}")));
            // Without a GameData file the release is not supported.
            Assert.False(InteractiveStartupSession.Supports(Release("Client/Ralverix.Client.exe", "Client/Ralverix.Client.dll"), config));
        }

        /// <summary>
        /// Writes the client exe, dll and Startup.config under root. Returns a release with their
        /// real sizes and hashes, plus a GameData entry that is not written to disk.
        /// </summary>
        private static Release ClientFolder(string root, string exe, string configFields)
        {
            var files = new Dictionary<string, string> {
                { "Client/Ralverix.Client.exe", exe }, { "Client/Ralverix.Client.dll", "dll" },
                { "Client/Ralverix.Startup.config", "{\"protocol\":1,\"clientSha256\":\"" + Format.Hash(new byte[] { 100, 108, 108 }) + "\",\"interactiveProtocol\":2" + configFields + "}" } };
            var release = new Release { version = 1, files = new List<Asset> { new Asset { path = "GameData/a.dat", sha256 = DllHash, size = 1 } } };
            Directory.CreateDirectory(Path.Combine(root, "Client"));
            foreach (var file in files)
            {
                File.WriteAllText(Path.Combine(root, file.Key), file.Value);
                release.files.Add(new Asset { path = file.Key, size = file.Value.Length, sha256 = Format.HashFile(Path.Combine(root, file.Key)) });
            }
            return release;
        }

        [Fact]
        public void TheSessionReadsDeferredWindowFromTheCheckedConfig()
        {
            string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
            try
            {
                var release = ClientFolder(root, "exe", ",\"deferredWindow\":true");
                using (var session = new InteractiveStartupSession(root, release, null, CancellationToken.None)) Assert.True(session.DeferredWindow);
                // The new content has the same length but a different hash, so the constructor's
                // refusal comes from the hash check, not the size.
                File.WriteAllText(Path.Combine(root, "Client/Ralverix.Client.exe"), "EXE");
                Assert.Throws<InvalidDataException>(() => new InteractiveStartupSession(root, release, null, CancellationToken.None));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void DisposeReleasesTheClientFilesWhenTheClientCannotStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The client's preparation succeeds, then its launch is blocked.
                var release = ClientFolder(root, "#!/bin/sh\nchmod -x \"$0\"\n", "");
                // Sets the script's execute bit. The test relies on chmod and sh, so it needs a
                // Unix-like system.
                using (var chmod = Process.Start("chmod", "+x " + Path.Combine(root, "Client/Ralverix.Client.exe"))) chmod.WaitForExit();
                var session = new InteractiveStartupSession(root, release, null, CancellationToken.None);
                Assert.Throws<Win32Exception>(() => session.Start("Client/Ralverix.Client.exe", "", CancellationToken.None));
                session.Dispose();
                // Opening the dll with FileShare.None succeeds only after Dispose has released
                // every handle the session held on it.
                using (File.Open(Path.Combine(root, "Client/Ralverix.Client.dll"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void VerificationProgressHasIdleAndHardLimits()
        {
            var progress = new InteractiveVerificationProgress(1000, 0);
            Assert.True(progress.TryReport("VSP1 PROGRESS 10 1000", true, 1000));
            // The same count repeated at 200000 is accepted. Yet expiry below falls at
            // IdleTimeoutMs + 1000, so only the report at 1000 set the idle clock.
            Assert.True(progress.TryReport("VSP1 PROGRESS 10 1000", true, 200000));
            Assert.False(progress.HasExpired(InteractiveVerificationProgress.IdleTimeoutMs + 999));
            Assert.True(progress.HasExpired(InteractiveVerificationProgress.IdleTimeoutMs + 1000));
            // With the second argument false, a report is refused even though its count moved
            // forward.
            Assert.False(progress.TryReport("VSP1 PROGRESS 20 1000", false, 2000));

            var steady = new InteractiveVerificationProgress(1000, 0);
            // Reports every 200000 with the count rising by one each time. All are accepted, yet
            // the progress still expires at HardTimeoutMs.
            for (long now = 0, done = 1; now < InteractiveVerificationProgress.HardTimeoutMs; now += 200000, done++)
                Assert.True(steady.TryReport("VSP1 PROGRESS " + done + " 1000", true, now));
            Assert.True(steady.HasExpired(InteractiveVerificationProgress.HardTimeoutMs));
        }
    }
}
