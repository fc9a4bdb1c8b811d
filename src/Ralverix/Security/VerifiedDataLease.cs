/*
 * Holds open, read-shared handles to a fixed set of data files, proves their contents match
 * expected SHA-256 digests, and lets client processes share that proof. The constructor validates
 * the manifest, opens every file through SafePath in key order, and derives two keys. ManifestKey
 * comes from the roots, the exe and dll digests and every name:digest pair; IdentityKey comes from
 * each file's volume, file index and length. Verify then hashes the open streams. Alternatively,
 * TryReuse asks a running peer, over a pipe named from ManifestKey, to confirm it verified the
 * same manifest on the same files, and Reply builds that peer's answer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Ralverix.Security
{
    /// <summary>
    /// The streams are opened with FileShare.Read, so while the lease holds them other processes
    /// can read the files but cannot open them for writing or deletion.
    /// </summary>
    internal sealed class VerifiedDataLease : IDisposable
    {
        /// <summary>
        /// Kept in case-insensitive name order because both keys are built by walking this list; a
        /// different order would give different keys for the same files.
        /// </summary>
        internal readonly List<Entry> Entries = new List<Entry>();
        internal readonly string DataRoot;
        internal readonly string ClientRoot;
        internal readonly string ExeHash;
        internal readonly string DllHash;
        /// <summary>
        /// SHA-256 of the manifest text, 32 bytes; half of its hex also forms PipeName, so only
        /// leases over the same manifest find each other's pipe.
        /// </summary>
        internal readonly byte[] ManifestKey;
        /// <summary>
        /// SHA-256 of the per-file identity lines, 32 bytes; it changes when any file is replaced
        /// or resized even if its name and expected digest stay the same.
        /// </summary>
        internal readonly byte[] IdentityKey;
        private bool disposed;

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInformation info);
        [DllImport("kernel32.dll", EntryPoint = "GetNamedPipeServerProcessId", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle handle, out uint pid);
        [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        internal bool Verified { get; private set; }
        /// <summary>
        /// Sums the current lengths of the open streams; Verify uses it as the progress total.
        /// </summary>
        internal long Bytes { get { return Entries.Sum(e => e.Stream.Length); } }
        private VerifiedDataLease(string dataRoot, IDictionary<string, string> hashes, string clientRoot, string exeHash, string dllHash)
        {
            DataRoot = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar);
            ClientRoot = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar);
            ExeHash = exeHash;
            DllHash = dllHash;
            // At least 1 and at most 10000 entries are allowed, and both binary digests must be 64
            // hex characters, the length of a hex SHA-256. These checks run before any file is
            // opened.
            if (hashes.Count < 1 || hashes.Count > 10000 || !Digest(exeHash) || !Digest(dllHash)) throw new InvalidDataException("Invalid live-data manifest.");
            // On any failure, the catch disposes the partly filled Entries before rethrowing, so a
            // failed construction leaves no handles open.
            try
            {
                // Compared after slash normalisation and ignoring case, so "a\b" and "A/B" count
                // as duplicates and are rejected.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in hashes.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
                {
                    var relative = item.Key.Replace('\\', '/');
                    if (!names.Add(relative) || !Digest(item.Value)) throw new InvalidDataException("Invalid live-data entry.");
                    var path = SafePath(DataRoot, relative);
                    // The entry is added to Entries before FileIdentity runs, so if that call
                    // throws, Dispose in the catch still closes this stream.
                    var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    Entries.Add(new Entry { Name = relative.ToUpperInvariant(), Expected = item.Value.ToUpperInvariant(), Stream = stream });
                    // Called here only to fail early on a handle that cannot report its identity;
                    // the value is computed again when building IdentityKey.
                    FileIdentity(stream);
                }
                // Roots, names and digests are upper-cased so the keys do not depend on manifest
                // casing, and each field ends with a newline separator.
                var manifest = new StringBuilder(DataRoot.ToUpperInvariant()).Append('\n').Append(ClientRoot.ToUpperInvariant()).Append('\n').Append(ExeHash.ToUpperInvariant()).Append('\n').Append(DllHash.ToUpperInvariant()).Append('\n');
                var identity = new StringBuilder();
                // Each identity line reads NAME:volume-and-index hex:length, so swapping in a
                // different file under the same name, or a size change, alters IdentityKey.
                foreach (var e in Entries) { manifest.Append(e.Name).Append(':').Append(e.Expected).Append('\n'); identity.Append(e.Name).Append(':').Append(FileIdentity(e.Stream)).Append(':').Append(e.Stream.Length).Append('\n'); }
                ManifestKey = Hash(Encoding.UTF8.GetBytes(manifest.ToString()));
                IdentityKey = Hash(Encoding.UTF8.GetBytes(identity.ToString()));
            }
            catch { Dispose(); throw; }
        }
        /// <summary>
        /// Returns null for the anticipated failures: a bad manifest or path, a linked path, a
        /// missing or locked file, or a failed identity query. Callers can then fall back; other
        /// exception types still propagate.
        /// </summary>
        internal static VerifiedDataLease TryOpen(string dataRoot, IDictionary<string, string> hashes, string clientRoot, string exeHash, string dllHash)
        {
            try { return new VerifiedDataLease(dataRoot, hashes, clientRoot, exeHash, dllHash); }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (Win32Exception) { return null; }
            catch (PlatformNotSupportedException) { return null; }
        }
        /// <summary>
        /// Streams each file through its own SHA-256 in 1 MiB chunks, checking cancellation per
        /// chunk and reporting cumulative bytes against Bytes. For example, two 3 MiB files report
        /// up to 6291456 of 6291456. The first mismatch throws without setting Verified. Each
        /// stream is rewound to 0 afterwards for later readers.
        /// </summary>
        internal void Verify(Action<long, long> progress, CancellationToken cancel)
        {
            long total = Bytes, done = 0;
            var buffer = new byte[1 << 20];
            foreach (var e in Entries)
            {
                e.Stream.Position = 0;
                using (var sha = SHA256.Create())
                {
                    int count;
                    while ((count = e.Stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, count, null, 0);
                        done += count;
                        if (progress != null) progress(done, total);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (!Hex(sha.Hash).Equals(e.Expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Dosya doğrulanamadı: " + e.Name);
                    e.Stream.Position = 0;
                }
            }
            Verified = true;
        }
        /// <summary>
        /// Borrows verification from another running client instead of rehashing. Peers are
        /// filtered by id first: never itself, never excludedPeerPid, and only requiredPeerPid when
        /// that is nonzero. Session, user and TrustedImage are then checked both before and after
        /// connecting. The 96-byte request holds a nonce, ManifestKey and IdentityKey; the 97-byte
        /// reply must start with 1 and echo all three. Any I/O, timeout, access or process error
        /// just moves on to the next peer.
        /// </summary>
        internal bool TryReuse(CancellationToken cancel, int requiredPeerPid = 0, int excludedPeerPid = 0, int replyTimeoutMs = 1500)
        {
            // Rejects negative pids, and a required pid that is also excluded, since that could
            // never match.
            if (disposed || requiredPeerPid < 0 || excludedPeerPid < 0 || (requiredPeerPid != 0 && requiredPeerPid == excludedPeerPid)) return false;
            int inspected = 0;
            using (var current = Process.GetCurrentProcess())
            foreach (var peer in Process.GetProcessesByName("Ralverix.Client"))
            using (peer)
            {
                cancel.ThrowIfCancellationRequested();
                if (peer.Id == current.Id || peer.Id == excludedPeerPid || (requiredPeerPid != 0 && peer.Id != requiredPeerPid)) continue;
                // At most 8 candidates that pass the id filter are probed; the loop still
                // continues over the rest so each Process object is disposed by its using.
                if (++inspected > 8) continue;
                try
                {
                    if (peer.SessionId != current.SessionId || !SameUser(peer) || !TrustedImage(peer)) continue;
                    // Identification level lets the server learn who connected without acting as
                    // this user.
                    using (var pipe = new NamedPipeClientStream(".", PipeName(peer.Id), PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification))
                    {
                        pipe.Connect(150);
                        uint owner;
                        // The pipe's server pid must equal the peer that passed the checks, so a
                        // pipe with the same name owned by another process is skipped. The peer
                        // checks are repeated because it may have exited or changed in the
                        // meantime.
                        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out owner) || owner != peer.Id || peer.HasExited || !SameUser(peer) || !TrustedImage(peer)) continue;
                        // A fresh random nonce per attempt must come back in the reply, so an
                        // answer to an earlier request does not match.
                        var nonce = new byte[32];
                        using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
                        var request = new byte[96]; Buffer.BlockCopy(nonce, 0, request, 0, 32); Buffer.BlockCopy(ManifestKey, 0, request, 32, 32); Buffer.BlockCopy(IdentityKey, 0, request, 64, 32);
                        pipe.Write(request, 0, request.Length);
                        // The deadline covers all 97 bytes together; on timeout, ReadExact
                        // disposes the pipe itself.
                        var reply = ReadExact(pipe, 97, replyTimeoutMs);
                        if (reply[0] != 1 || !Same(reply, 1, nonce) || !Same(reply, 33, ManifestKey) || !Same(reply, 65, IdentityKey) || peer.HasExited) continue;
                        Verified = true;
                        return true;
                    }
                }
                catch (IOException) { }
                catch (TimeoutException) { }
                catch (UnauthorizedAccessException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
            }
            return false;
        }
        /// <summary>
        /// Builds the 97-byte answer to a 96-byte request: byte 0 is the verdict, then the echoed
        /// nonce, then this lease's own two keys. A request of any other length gets all zeros. The
        /// verdict is 1 only if the lease is not disposed, Verified is set, the caller passes
        /// healthy, both requested keys match, and no held handle is closed.
        /// </summary>
        internal byte[] Reply(byte[] request, bool healthy)
        {
            var reply = new byte[97];
            if (request.Length != 96) return reply;
            Buffer.BlockCopy(request, 0, reply, 1, 32); Buffer.BlockCopy(ManifestKey, 0, reply, 33, 32); Buffer.BlockCopy(IdentityKey, 0, reply, 65, 32);
            if (!disposed && Verified && healthy && Same(request, 32, ManifestKey) && Same(request, 64, IdentityKey) && Entries.All(e => !e.Stream.SafeFileHandle.IsClosed)) reply[0] = 1;
            return reply;
        }
        /// <summary>
        /// Uses the first 32 of ManifestKey's 64 hex characters plus the server's own pid, which is
        /// why TryReuse builds it from each peer's id.
        /// </summary>
        internal string PipeName(int pid) { return "RalverixDataV1-" + Hex(ManifestKey).Substring(0, 32) + "-" + pid; }
        /// <summary>
        /// Reading MainModule can fail for a process this one cannot inspect; TryReuse catches the
        /// resulting Win32Exception or InvalidOperationException and skips that peer.
        /// </summary>
        private bool TrustedImage(Process peer)
        {
            var exe = Path.Combine(ClientRoot, "Ralverix.Client.exe"); var dll = Path.Combine(ClientRoot, "Ralverix.Client.dll");
            // The peer must run Ralverix.Client.exe from ClientRoot itself, and both the exe and
            // the dll on disk must hash to the expected values.
            if (!string.Equals(Path.GetFullPath(peer.MainModule.FileName), exe, StringComparison.OrdinalIgnoreCase)) return false;
            return FileHash(exe).Equals(ExeHash, StringComparison.OrdinalIgnoreCase) && FileHash(dll).Equals(DllHash, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Compares the user SID in the peer's process token with the current identity's SID,
        /// returning false if the token cannot be opened. The token is closed in finally, after
        /// both WindowsIdentity objects are disposed.
        /// </summary>
        internal static bool SameUser(Process peer)
        {
            IntPtr token;
            if (!OpenProcessToken(peer.Handle, 8, out token)) return false;
            try
            {
                using (var client = new WindowsIdentity(token))
                using (var current = WindowsIdentity.GetCurrent())
                    return client.User != null && client.User.Equals(current.User);
            }
            finally { CloseHandle(token); }
        }
        /// <summary>
        /// Returns exactly count bytes or throws: TimeoutException when the deadline passes,
        /// EndOfStreamException if the stream ends first. For example, with timeout 1500, a first
        /// read that returns 40 bytes at 1200 ms leaves 300 ms for the remaining 57.
        /// </summary>
        internal static byte[] ReadExact(Stream stream, int count, int timeout)
        {
            var clock = Stopwatch.StartNew(); var data = new byte[count]; var offset = 0;
            while (offset < count)
            {
                // The timeout is shared by all reads: it covers the whole reply, not each
                // chunk.
                var remaining = timeout - (int)clock.ElapsedMilliseconds;
                if (remaining <= 0) throw new TimeoutException();
                var pending = stream.BeginRead(data, offset, count - offset, null, null);
                int read;
                using (var wait = pending.AsyncWaitHandle)
                {
                    if (!wait.WaitOne(remaining))
                    {
                        // Disposing the stream ends the pending read. EndRead is still called to
                        // complete the operation, and the errors that disposal causes are
                        // swallowed.
                        stream.Dispose();
                        try { stream.EndRead(pending); } catch (IOException) { } catch (ObjectDisposedException) { }
                        throw new TimeoutException();
                    }
                    read = stream.EndRead(pending);
                }
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
            return data;
        }
        /// <summary>
        /// Returns false when fewer than expected.Length bytes remain after offset. Otherwise it
        /// ORs together the XOR of every byte pair, so the loop runs the full length wherever a
        /// difference occurs.
        /// </summary>
        internal static bool Same(byte[] data, int offset, byte[] expected) { if (data.Length - offset < expected.Length) return false; int diff = 0; for (int i = 0; i < expected.Length; i++) diff |= data[offset + i] ^ expected[i]; return diff == 0; }
        private static bool Digest(string s) { return s != null && s.Length == 64 && s.All(Uri.IsHexDigit); }
        private static byte[] Hash(byte[] data) { using (var sha = SHA256.Create()) return sha.ComputeHash(data); }
        /// <summary>
        /// Produces upper-case hex with no separators, 64 characters for a SHA-256; comparisons
        /// elsewhere ignore case.
        /// </summary>
        private static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", ""); }
        private static string FileHash(string path) { using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(s)); }
        // Reject rooted paths, drive letters, colon substreams and empty, `.` or `..`
        // segments before any filesystem probe.
        private static string SafePath(string root, string relative)
        {
            if (Path.IsPathRooted(relative) || relative.Contains(':') || relative.Split('/').Any(p => p.Length == 0 || p == "." || p == ".."))
                throw new InvalidDataException("Invalid live-data path.");
            var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            // The prefix test includes the separator, so a root of C:\data does not accept
            // C:\database\x.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid live-data root.");
            // Walks from the file up through every parent to the drive root, so a reparse point
            // anywhere on the path, including above the root, throws IOException and makes TryOpen
            // return null.
            for (var current = full; current != null; current = Path.GetDirectoryName(current))
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked data path cannot be reused.");
            return full;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct FileInformation { internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
        /// <summary>
        /// Volume serial plus the high and low halves of the file index, each as eight hex digits
        /// (24 characters), name the file on its volume independently of its path.
        /// </summary>
        private static string FileIdentity(FileStream stream)
        {
            FileInformation info;
            if (!GetFileInformationByHandle(stream.SafeFileHandle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return info.Volume.ToString("X8") + info.IndexHigh.ToString("X8") + info.IndexLow.ToString("X8");
        }
        /// <summary>
        /// Afterwards TryReuse returns false and Reply never sets the verdict byte, and Bytes
        /// becomes 0 because Entries is cleared; the constructor's catch relies on this too.
        /// </summary>
        public void Dispose() { disposed = true; Verified = false; foreach (var e in Entries) e.Stream.Dispose(); Entries.Clear(); }
        internal sealed class Entry { internal string Name, Expected; internal FileStream Stream; }
    }
}
