/*
 * Publish packs each file into chunk zips and writes a signed manifest.json into Folder, and the
 * Serve thread answers requests under Uri from that folder. Every request is logged in Requests as
 * its path after /feed/ plus its Range header. When set, Answer sees each request with the file's
 * bytes, or null, and can write its own reply; returning false falls back to the normal reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ralverix.Update;

namespace Ralverix.Update.Tests
{
    /// <summary>
    /// A release feed in a temporary folder, served over HttpListener on 127.0.0.1 with Range
    /// support and signed with a key made for the test run. Answer may take over a request.
    /// </summary>
    internal sealed class TestFeed : IDisposable
    {
        /// <summary>
        /// One key for the whole test process, static so Envelope can sign without a feed instance.
        /// PublicKey is its public half, given to Engine.
        /// </summary>
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        internal static readonly string PublicKey = Key.ToXmlString(false);
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "ralverix-feed-" + Guid.NewGuid().ToString("N"));
        internal readonly Uri Uri;
        internal readonly List<string> Requests = new List<string>();
        internal Func<HttpListenerContext, byte[], bool> Answer;
        private readonly HttpListener listener = new HttpListener();

        internal TestFeed()
        {
            // Binding port 0 gets a free port from the system. The probe then stops so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Uri = new Uri("http://127.0.0.1:" + port + "/feed/");
            Directory.CreateDirectory(Folder);
            listener.Prefixes.Add(Uri.ToString()); listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal static Dictionary<string, byte[]> Files(params object[] pairs)
        {
            var files = new Dictionary<string, byte[]>();
            // Arguments alternate path and content. byte[] content is used as is; anything else is
            // cast to string and UTF-8 encoded. A repeated path keeps its last content.
            for (int i = 0; i < pairs.Length; i += 2) files[(string)pairs[i]] = pairs[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)pairs[i + 1]);
            return files;
        }

        /// <summary>
        /// The seeded Random gives the same bytes for the same size and seed.
        /// </summary>
        internal static byte[] Random(int size, int seed) { var b = new byte[size]; new Random(seed).NextBytes(b); return b; }

        /// <summary>
        /// Writes every file as Engine.ChunkSize chunks, each a zip with one entry "data", and a
        /// signed manifest.json of the given version.
        /// </summary>
        internal Release Publish(int version, Dictionary<string, byte[]> files)
        {
            var release = new Release { version = version, files = new List<Asset>() };
            foreach (var file in files)
            {
                var asset = new Asset { path = file.Key, sha256 = Format.Hash(file.Value), size = file.Value.Length, chunks = new List<Chunk>() };
                // A file of ChunkSize + 4096 bytes yields pieces at 0 and at ChunkSize, the second
                // 4096 bytes long. An empty file gets no chunks.
                for (int at = 0; at < file.Value.Length; at += Engine.ChunkSize)
                {
                    byte[] piece = file.Value.Skip(at).Take(Engine.ChunkSize).ToArray();
                    var packed = new MemoryStream();
                    // leaveOpen keeps packed usable after the archive is disposed. Disposing the
                    // archive writes the zip's directory before ToArray reads the bytes.
                    using (var zip = new ZipArchive(packed, ZipArchiveMode.Create, true))
                    using (var entry = zip.CreateEntry("data").Open()) entry.Write(piece, 0, piece.Length);
                    // Named by the piece's hash, so identical pieces share one zip and later
                    // releases reuse unchanged chunk files.
                    string name = "chunks/" + Format.Hash(piece) + ".zip";
                    Directory.CreateDirectory(Path.Combine(Folder, "chunks"));
                    File.WriteAllBytes(Path.Combine(Folder, name), packed.ToArray());
                    asset.chunks.Add(new Chunk { size = piece.Length, sha256 = Format.Hash(piece), zip = name, zipSha256 = Format.Hash(packed.ToArray()), zipSize = packed.Length });
                }
                release.files.Add(asset);
            }
            // Each Publish replaces manifest.json but leaves earlier chunk zips in place.
            File.WriteAllText(Path.Combine(Folder, "manifest.json"), Envelope(release));
            return release;
        }

        internal static string Envelope(Release release)
        {
            // The signature covers these exact bytes, so Verify must get them back unchanged after
            // base64 decoding.
            byte[] manifest = Encoding.UTF8.GetBytes(Format.Json().Serialize(release));
            return Format.Json().Serialize(new Dictionary<string, string> {
                { "manifest", Convert.ToBase64String(manifest) },
                { "signature", Convert.ToBase64String(Key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) } });
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                // For example, /feed/chunks/x.zip gives the name chunks/x.zip. A request without
                // Range is logged as the name followed by a space.
                string name = context.Request.Url.AbsolutePath.Substring(Uri.AbsolutePath.Length), path = Path.Combine(Folder, name);
                lock (Requests) Requests.Add(name + " " + context.Request.Headers["Range"]);
                var response = context.Response;
                try
                {
                    byte[] body = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    // continue still runs the finally block, so the response is closed either way.
                    if (Answer != null && Answer(context, body)) continue;
                    if (body == null) { response.StatusCode = 404; continue; }
                    string range = context.Request.Headers["Range"];
                    // Only the open-ended bytes=N- form is parsed; bytes=50- gives start 50.
                    int start = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                    // For a 120-byte file at start 50, this sends 206 with Content-Range bytes
                    // 50-119/120, followed by 70 bytes.
                    if (range != null) { response.StatusCode = 206; response.AddHeader("Content-Range", "bytes " + start + "-" + (body.Length - 1) + "/" + body.Length); }
                    response.ContentLength64 = body.Length - start;
                    response.OutputStream.Write(body, start, body.Length - start);
                }
                catch (HttpListenerException) { }
                finally { response.Close(); }
            }
        }

        /// <summary>
        /// Locked because Serve appends from its own thread.
        /// </summary>
        internal int Count(string prefix) { lock (Requests) return Requests.Count(r => r.StartsWith(prefix, StringComparison.Ordinal)); }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends the Serve loop.
        /// </summary>
        public void Dispose() { listener.Close(); Directory.Delete(Folder, true); }
    }
}
