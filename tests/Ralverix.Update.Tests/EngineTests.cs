/*
 * Drives Engine end to end against a TestFeed served on loopback. Each test publishes a signed
 * release and runs the engine, mostly through Run, which follows the same path Program does. It
 * then checks the files on disk, the .update bookkeeping files, the UpdateResult fields and the
 * feed's request log. Some tests set feed.Answer to serve bad ranges or corrupted chunks. One test
 * calls staging, commit and recovery one by one to leave a transaction half done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test installs into its own freshly
        /// named folder.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
        private readonly TestFeed feed = new TestFeed();
        /// <summary>
        /// One full Engine.ChunkSize chunk plus a 4096-byte tail, so Publish splits it into two
        /// chunks. The fixed seed gives the same bytes on every run.
        /// </summary>
        private readonly byte[] world = TestFeed.Random(Engine.ChunkSize + 4096, 1);

        public EngineTests() { Directory.CreateDirectory(root); }
        public void Dispose() { feed.Dispose(); Directory.Delete(root, true); }

        // As Program runs it, with the prerequisites check left to its own tests.
        private UpdateResult Run(Action<ProgressInfo> report = null, CancellationToken cancel = default(CancellationToken), Uri uri = null)
        {
            // Each call builds a new Engine, so nothing carries over between runs except what is
            // on disk under root.
            return new Engine(root, TestFeed.PublicKey, report, cancel, uri ?? feed.Uri).RunInClient(true, "", null);
        }

        private string Installed(string path) { return File.ReadAllText(Path.Combine(root, path)); }

        [Fact]
        public void UpdateInstallsReusesUnchangedChunksAndRemovesDroppedFiles()
        {
            // Five chunks in all: one each for the client, old.dat and kept.dat, and two for
            // world.dat. That is why first.downloaded is 5.
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/world.dat", world, "GameData/old.dat", "old", "GameData/kept.dat", "kept"));
            UpdateResult first = Run();
            Assert.Equal(5, first.downloaded);
            Assert.Equal(world, File.ReadAllBytes(Path.Combine(root, "GameData/world.dat")));
            Assert.Equal("old", Installed("GameData/old.dat"));
            Assert.True(File.Exists(Path.Combine(root, ".update/installed.json")));

            // Neither the feed nor the disk changed, so a repeat run downloads no chunk.
            Assert.Equal(0, Run().downloaded);

            // Flipping one bit past ChunkSize changes only world.dat's second chunk. The first
            // chunk keeps its hash and is reused.
            world[Engine.ChunkSize + 10] ^= 1;
            File.WriteAllText(Path.Combine(root, "GameData/kept.dat"), "changed here");
            // Version 2 drops old.dat and kept.dat. kept.dat was edited locally, so the test
            // expects it kept with the local text, while the untouched old.dat is deleted.
            feed.Publish(2, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/world.dat", world));
            UpdateResult second = Run();
            // Only the changed second chunk of world.dat is fetched.
            Assert.Equal(1, second.downloaded);
            Assert.Equal(2, second.version);
            Assert.Equal(world, File.ReadAllBytes(Path.Combine(root, "GameData/world.dat")));
            Assert.False(File.Exists(Path.Combine(root, "GameData/old.dat")));
            Assert.Equal("changed here", Installed("GameData/kept.dat"));
        }

        [Fact]
        public void OfflineVerifiesTheInstalledReleaseAndCannotRepair()
        {
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "a"));
            Run();
            // Port 1 on loopback serves here as a feed that cannot be reached.
            var closed = new Uri("http://127.0.0.1:1/feed/");
            // The feed is unreachable but the installed files still match, so the run succeeds and
            // is flagged offline.
            Assert.True(Run(uri: closed).offline);
            File.WriteAllText(Path.Combine(root, "GameData/a.dat"), "b");
            // Once a file no longer matches, an offline run has no way to fetch a replacement and
            // throws instead.
            var error = Assert.Throws<IOException>(() => Run(uri: closed));
            Assert.Contains("sunucusuna bağlanılamadı", error.Message);
        }

        [Fact]
        public void AnOlderFeedIsRefusedOrKeptAsFeedBehind()
        {
            feed.Publish(2, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "a"));
            Run();
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "old"));
            // Called directly with false, Run refuses a feed older than the installed version.
            Assert.Throws<InvalidDataException>(() => new Engine(root, TestFeed.PublicKey, null, CancellationToken.None, feed.Uri).Run(false));
            // Through RunInClient the same case is not an error: the result reports feedBehind and
            // keeps version 2 and its files.
            UpdateResult result = Run();
            Assert.True(result.feedBehind);
            Assert.Equal(2, result.version);
            Assert.Equal("a", Installed("GameData/a.dat"));
        }

        [Fact]
        public void RunIsRefusedWhileAnotherUpdaterHoldsTheLock()
        {
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client"));
            var engine = new Engine(root, TestFeed.PublicKey, null, CancellationToken.None, feed.Uri);
            // Holding update.lock open with FileShare.None makes the engine see another updater.
            // Run must throw before it writes any game file, as the check on the client exe
            // confirms.
            using (new FileStream(Path.Combine(root, ".update/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<UpdateAlreadyRunningException>(() => engine.Run(false));
            Assert.False(File.Exists(Path.Combine(root, "Client/Ralverix.Client.exe")));
        }

        /// <summary>
        /// Publishes a one-chunk release and leaves the first 50 bytes of that chunk's zip in the
        /// cache as a .zip.part file, as an interrupted download would. The cache name uses the
        /// chunk's data hash, not the zip hash.
        /// </summary>
        private Chunk PartialChunk()
        {
            Chunk chunk = feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client")).files[0].chunks[0];
            byte[] zip = File.ReadAllBytes(Path.Combine(feed.Folder, chunk.zip));
            Directory.CreateDirectory(Path.Combine(root, ".update/cache"));
            File.WriteAllBytes(Path.Combine(root, ".update/cache", chunk.sha256 + ".zip.part"), zip.Take(50).ToArray());
            return chunk;
        }

        [Fact]
        public void DownloadResumesAPartialChunkWithARange()
        {
            Chunk chunk = PartialChunk();
            Run();
            // Request log entries have the form "name range". The single chunk request must
            // therefore carry bytes=50-, continuing after the 50 cached bytes instead of starting
            // over.
            Assert.Equal(new[] { chunk.zip + " bytes=50-" }, feed.Requests.Where(r => r.StartsWith("chunks/")));
            Assert.Equal("client", Installed("Client/Ralverix.Client.exe"));
        }

        [Fact]
        public void DownloadFailsAtOnceOnAWrongContentRange()
        {
            Chunk chunk = PartialChunk();
            // Replies with 206 and the bytes from offset 50, but with a Content-Range that claims
            // they start at 40.
            feed.Answer = (context, body) =>
            {
                if (body == null || !context.Request.Url.AbsolutePath.EndsWith(".zip")) return false;
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes 40-" + (body.Length - 1) + "/" + body.Length);
                context.Response.ContentLength64 = body.Length - 50;
                context.Response.OutputStream.Write(body, 50, body.Length - 50);
                return true;
            };
            // The mismatched range fails as bad data, and a count of 1 shows no second request is
            // made.
            Assert.Throws<InvalidDataException>(() => Run());
            Assert.Equal(1, feed.Count("chunks/"));
        }

        [Fact]
        public void DownloadRetriesAChunkWithTheWrongHashThenFails()
        {
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client"));
            // Every chunk zip is served with its last byte flipped, so its hash never matches the
            // manifest.
            feed.Answer = (context, body) =>
            {
                if (body == null || !context.Request.Url.AbsolutePath.EndsWith(".zip")) return false;
                body[body.Length - 1] ^= 1;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                return true;
            };
            var error = Assert.Throws<IOException>(() => Run());
            Assert.Equal("İndirilen paket doğrulanamadı.", error.Message);
            // Three chunk requests: the chunk is fetched three times before the run gives up with
            // this message.
            Assert.Equal(3, feed.Count("chunks/"));
        }

        [Fact]
        public void RecoverRollsBackAnInterruptedCommitAndKeepsTheCache()
        {
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "a"));
            Run();
            Release next = feed.Publish(2, TestFeed.Files("Client/Ralverix.Client.exe", "client 2", "GameData/a.dat", "a"));
            var engine = new Engine(root, TestFeed.PublicKey, null, CancellationToken.None, feed.Uri);
            var changed = next.files.Take(1).ToList();
            engine.StageFiles(changed, 0, 0);
            // Commits only the staged client, and does so outside a full run. The transaction
            // stays open with the new client already in place.
            engine.CommitInteractivePhase(engine.BeginInteractiveTransaction(), changed, new List<Asset>(), false);
            Assert.Equal("client 2", Installed("Client/Ralverix.Client.exe"));

            // A fresh engine, as after a restart, finds the open transaction and rolls the commit
            // back.
            new Engine(root, TestFeed.PublicKey, null, CancellationToken.None, feed.Uri).Recover();
            Assert.Equal("client", Installed("Client/Ralverix.Client.exe"));
            Assert.False(File.Exists(Path.Combine(root, ".update/transaction.json")));
            // The chunk downloaded for the rolled-back file stays in the cache as a complete .zip.
            Assert.True(File.Exists(Path.Combine(root, ".update/cache", changed[0].chunks[0].sha256 + ".zip")));
        }

        [Fact]
        public void CancelStopsTheRunAndLeavesTheInstalledFiles()
        {
            feed.Publish(1, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "a"));
            Run();
            feed.Publish(2, TestFeed.Files("Client/Ralverix.Client.exe", "client", "GameData/a.dat", "b"));
            using (var cancel = new CancellationTokenSource())
            {
                // The callback cancels the first time a progress text starts with this prefix.
                // ThrowsAny also accepts subtypes such as TaskCanceledException.
                Assert.ThrowsAny<OperationCanceledException>(() => Run(p => { if (p.text.StartsWith("İndiriliyor")) cancel.Cancel(); }, cancel.Token));
            }
            // The cancelled run left version 1's a.dat in place and no open transaction.
            Assert.Equal("a", Installed("GameData/a.dat"));
            Assert.False(File.Exists(Path.Combine(root, ".update/transaction.json")));
        }
    }
}
