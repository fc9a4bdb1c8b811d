/*
 * Tests for VerifiedDataLease. Each test gets a fresh temp directory holding a.dat with the text
 * "a", and Hash is Format.Hash of the single byte 97, which matches that content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralverix.Security;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class VerifiedDataLeaseTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
        private static readonly string Hash = Format.Hash(new byte[] { 97 });

        public VerifiedDataLeaseTests() { Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "a.dat"), "a"); }
        public void Dispose() { Directory.Delete(root, true); }

        private VerifiedDataLease Open(string name)
        {
            // The temp root is passed in both path positions, and Hash is used for every hash
            // argument.
            return VerifiedDataLease.TryOpen(root, new Dictionary<string, string> { { name, Hash } }, root, Hash, Hash);
        }

        [Fact]
        public void TryOpenRefusesAPathOutsideTheDataAndAMissingFile()
        {
            Assert.Null(Open("../a.dat"));
            Assert.Null(Open("b.dat"));
        }

        [Fact]
        public void ReplyAcceptsOnlyTheSameKeysAfterVerify()
        {
            using (var lease = Open("a.dat"))
            using (var same = Open("a.dat"))
            {
                // Bytes 0-31 stay zero, bytes 32-63 carry the first lease's ManifestKey and bytes
                // 64-95 its IdentityKey.
                var request = new byte[96];
                Buffer.BlockCopy(lease.ManifestKey, 0, request, 32, 32); Buffer.BlockCopy(lease.IdentityKey, 0, request, 64, 32);
                // Before Verify, matching keys still get a reply starting with 0.
                Assert.Equal(0, same.Reply(request, true)[0]);
                same.Verify(null, CancellationToken.None);
                Assert.Equal(1, same.Reply(request, true)[0]);
                Assert.Equal(0, same.Reply(request, false)[0]);
                // Byte 40 lies in the ManifestKey span, so the keys no longer match.
                request[40] ^= 1;
                Assert.Equal(0, same.Reply(request, true)[0]);
            }
        }
    }
}
