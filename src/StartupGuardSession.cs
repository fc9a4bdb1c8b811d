/*
 * Verifies an installed client before launch and holds the verified files open until the session
 * is disposed. TryStart hashes every non-game-data release file and keeps each one open for
 * reading. It checks the capability JSON against the library hash and opens a verified-data lease
 * over GameData. It then starts the client hidden and reads its progress lines on a background
 * thread, and waits for a ready signal and a live proof through the lease. WaitForHandoff later
 * waits for the same lease to show the running child has taken the data over, and Dispose stops
 * the child and releases every held file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ralverix.Security;
namespace Ralverix.Update {
    public sealed class StartupGuardSession : IDisposable {
        public const string CapabilityPath = "Client/Ralverix.Startup.config";
        /// <summary>
        /// Overall limit for the child to reach READY; StalledTimeoutMs separately limits how long
        /// progress may stand still.
        /// </summary>
        private const int StartupTimeoutMs = 240000;
        private const int StalledTimeoutMs = 60000;
        private const int HandoffTimeoutMs = 30000;
        private readonly Action<ProgressInfo> report;
        private readonly long expectedBytes;
        private VerifiedDataLease lease;
        private Process child;
        private Thread outputReader;
        /// <summary>
        /// Set only by the output thread and polled by TryStart's wait loop, which is why they are
        /// volatile.
        /// </summary>
        private volatile bool ready;
        private volatile bool failed;
        private long completedBytes;
        /// <summary>
        /// Stopwatch timestamp of the last forward progress; it is seeded when the child starts so
        /// the stall timer counts from launch.
        /// </summary>
        private long lastProgressTicks;
        private int helperPid;
        /// <summary>
        /// 0 while live, 1 once Dispose has begun; swapped atomically so teardown runs once.
        /// </summary>
        private int disposed;
        /// <summary>
        /// Open read-shared streams on the verified startup files, which keep those files from
        /// being written until Dispose closes them.
        /// </summary>
        private readonly List<FileStream> locked = new List<FileStream>();
        /// <summary>
        /// Read-only views of session state for internal callers.
        /// </summary>
        internal int HelperProcessId { get { return helperPid; } }
        internal long ReportedHashBytes { get { return Interlocked.Read(ref completedBytes); } }
        internal long ExpectedDataBytes { get { return expectedBytes; } }
        internal bool LiveProofAccepted { get; private set; }
        internal bool HandoffProved { get; private set; }
        internal bool IsDisposed { get { return Volatile.Read(ref disposed) != 0; } }
        private StartupGuardSession(Action<ProgressInfo> progress, long bytes)
        {
            report = progress;
            expectedBytes = bytes;
        }
        /// <summary>
        /// A null installed envelope or any pending recovery always disqualifies; otherwise the two
        /// envelopes must match exactly (ordinal).
        /// </summary>
        internal static bool Eligible(string installedEnvelope, string selectedEnvelope, bool pendingRecovery)
        {
            return !pendingRecovery && installedEnvelope != null && string.Equals(installedEnvelope, selectedEnvelope, StringComparison.Ordinal);
        }
        /// <summary>
        /// True only when the JSON has protocol deserialized as the int 1 and clientSha256 equals
        /// the library hash ignoring case; any listed parse exception yields false rather than
        /// propagating.
        /// </summary>
        internal static bool CapabilityMatches(string json, string dllHash)
        {
            try
            {
                Dictionary<string, object> values = Format.Json().Deserialize<Dictionary<string, object>>(json);
                return values != null && values.TryGetValue("protocol", out var protocol) && protocol is int version && version == 1 && values.TryGetValue("clientSha256", out var hash) && hash is string text && string.Equals(text, dllHash, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }
        /// <summary>
        /// Returns a live session or null when any check fails, so callers fall back without
        /// changing files; cancellation propagates as an exception.
        /// </summary>
        public static StartupGuardSession TryStart(string root, Release release, Action<ProgressInfo> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            Asset capability = release.files.SingleOrDefault(a => a.path == CapabilityPath);
            Asset client = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.exe");
            Asset library = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.dll");
            // The capability file must be 1 to 4096 bytes, and the exe and dll must each appear at
            // most once in the release, since SingleOrDefault throws on duplicates.
            if (capability == null || capability.size < 1 || capability.size > 4096 || client == null || library == null) return null;
            List<Asset> data = release.files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
            if (data.Count == 0) return null;
            // Expected byte total is the sum of all GameData sizes; it must later equal the total
            // the child reports.
            StartupGuardSession session = new StartupGuardSession(progress, data.Sum(a => a.size));
            try
            {
                int count = 0;
                int total = release.files.Count - data.Count;
                string capabilityJson = null;
                foreach (Asset file in release.files.Where(a => !a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)))
                {
                    cancel.ThrowIfCancellationRequested();
                    string path = Format.PathIn(root, file.path, true);
                    // The stream is added to the locked list before any check, so a failed check
                    // still gets it closed by Dispose in the catch below.
                    FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    session.locked.Add(stream);
                    if (stream.Length != file.size) throw new InvalidDataException("Startup file length changed.");
                    using (SHA256 sha = SHA256.Create())
                    {
                        if (Format.Hex(sha.ComputeHash(stream)) != file.sha256) throw new InvalidDataException("Startup file hash changed.");
                    }
                    // Rewinds after hashing so the capability text can be read from the start;
                    // leaveOpen keeps the stream, and so the file, held.
                    stream.Position = 0;
                    if (file.path == CapabilityPath)
                    {
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true)) capabilityJson = reader.ReadToEnd();
                    }
                    stream.Position = 0;
                    count++;
                    // Client checks fill 0 to 20 percent: with 6 files, the third reports 3*20/6 =
                    // 10.
                    session.Report("İstemci denetleniyor: " + file.path + "  (" + count + "/" + total + ")", count * 20 / Math.Max(1, total));
                }
                if (!CapabilityMatches(capabilityJson, library.sha256)) throw new InvalidDataException("Unsupported startup capability.");
                // Lease keys drop the 9-character "GameData/" prefix, so "GameData/a.pak" becomes
                // "a.pak".
                session.lease = VerifiedDataLease.TryOpen(Path.Combine(root, "GameData"), data.ToDictionary(a => a.path.Substring(9), a => a.sha256, StringComparer.OrdinalIgnoreCase), Path.Combine(root, "Client"), client.sha256, library.sha256);
                if (session.lease == null) throw new IOException("Cannot hold game-data files.");
                Dictionary<string, long> sizes = data.ToDictionary(a => a.path.Substring(9), a => a.size, StringComparer.OrdinalIgnoreCase);
                // Every leased entry must be a known release file whose open stream has the
                // release size.
                if (session.lease.Entries.Any(e => !sizes.ContainsKey(e.Name) || e.Stream.Length != sizes[e.Name])) throw new IOException("Game-data size changed.");
                cancel.ThrowIfCancellationRequested();
                session.StartChild(Format.PathIn(root, client.path, true), Path.Combine(root, "Client"));
                Stopwatch startup = Stopwatch.StartNew();
                // Exits on ready, error, child exit, 240 s total or 60 s without forward progress;
                // if ready is not set here the proof loop below is skipped and the session fails.
                while (!session.ready && !session.failed && !session.child.HasExited && startup.ElapsedMilliseconds < StartupTimeoutMs && (Stopwatch.GetTimestamp() - Interlocked.Read(ref session.lastProgressTicks)) * 1000d / Stopwatch.Frequency < StalledTimeoutMs)
                {
                    cancel.ThrowIfCancellationRequested();
                    cancel.WaitHandle.WaitOne(50);
                }
                cancel.ThrowIfCancellationRequested();
                bool proved = false;
                Stopwatch proof = Stopwatch.StartNew();
                // Gives the ready child up to 3 s to satisfy the lease, with each TryReuse attempt
                // bounded at 1500 ms.
                while (session.ready && !session.failed && !session.child.HasExited && proof.ElapsedMilliseconds < 3000)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (session.lease.TryReuse(cancel, session.child.Id, 0, 1500)) { proved = true; break; }
                    cancel.WaitHandle.WaitOne(100);
                }
                if (!proved) throw new IOException("Preflight did not provide a live verified-data proof.");
                session.LiveProofAccepted = true;
                session.Report("Oyun dosyaları doğrulandı. İstemci hazırlanıyor…", 95);
                return session;
            }
            catch (Exception error)
            {
                // Teardown comes first so the child and held files are released before
                // cancellation or an unexpected exception propagates.
                session.Dispose();
                cancel.ThrowIfCancellationRequested();
                // Only the listed expected failure types turn into a null result; anything else is
                // rethrown.
                if (!(error is IOException) && !(error is InvalidDataException) && !(error is UnauthorizedAccessException) && !(error is InvalidOperationException) && !(error is Win32Exception) && !(error is CryptographicException) && !(error is ArgumentException)) throw;
                return null;
            }
        }
        private void StartChild(string executable, string directory)
        {
            string arguments;
            using (Process current = Process.GetCurrentProcess())
            {
                // Passes this process's id and its UTC start-time ticks, a pair that also tells it
                // apart from a later process reusing the id.
                arguments = "--ralverix-preflight-v1 " + current.Id.ToString(CultureInfo.InvariantCulture) + " " + current.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            }
            ProcessStartInfo info = new ProcessStartInfo(executable, arguments) { WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // Removes inherited CLR profiler, startup-hook and additional-deps variables so they
            // are not applied to the check-mode child.
            foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().ToArray())
            {
                if (key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) || key.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase) || key.Equals("DOTNET_ADDITIONAL_DEPS", StringComparison.OrdinalIgnoreCase))
                    info.EnvironmentVariables.Remove(key);
            }
            // Forces the runtime diagnostics switches off in the child's environment.
            foreach (string name in new[] { "DOTNET_EnableDiagnostics", "DOTNET_EnableDiagnostics_IPC", "DOTNET_EnableDiagnostics_Debugger", "DOTNET_EnableDiagnostics_Profiler" })
                info.EnvironmentVariables[name] = "0";
            child = new Process { StartInfo = info };
            if (!child.Start()) throw new IOException("Preflight process could not start.");
            helperPid = child.Id;
            Interlocked.Exchange(ref lastProgressTicks, Stopwatch.GetTimestamp());
            // An empty handler with asynchronous reading drains stderr so the child cannot block
            // on a full error pipe.
            child.ErrorDataReceived += (sender, e) => { };
            child.BeginErrorReadLine();
            outputReader = new Thread(ReadOutput) { IsBackground = true, Name = "Ralverix startup progress" };
            outputReader.Start();
        }
        /// <summary>
        /// Accepts only "VSP1 PROGRESS current total" with unsigned digits, total equal to expected
        /// and current between previous and total; e.g. "VSP1 PROGRESS 500 1000" with expected 1000
        /// and previous 200 gives done 500. On rejection done stays at previous.
        /// </summary>
        internal static bool ParseProgress(string line, long expected, long previous, out long done)
        {
            done = previous;
            if (line == null || line.Length > 1024) return false;
            string[] parts = line.Split(' ');
            long current, total;
            if (parts.Length != 4 || parts[0] != "VSP1" || parts[1] != "PROGRESS" || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out current) || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out total) || total != expected || current < previous || current > total) return false;
            done = current;
            return true;
        }
        /// <summary>
        /// Runs on the background thread until stdout closes or the session is disposed; any read
        /// failure marks the session failed.
        /// </summary>
        private void ReadOutput()
        {
            try
            {
                string line;
                while ((line = child.StandardOutput.ReadLine()) != null && Volatile.Read(ref disposed) == 0)
                {
                    if (line == "VSP1 READY") ready = true;
                    else if (line.StartsWith("VSP1 ERROR ", StringComparison.Ordinal)) failed = true;
                    else
                    {
                        long done;
                        if (ParseProgress(line, expectedBytes, Interlocked.Read(ref completedBytes), out done))
                        {
                            long before = Interlocked.Exchange(ref completedBytes, done);
                            // The stall timer resets only when the byte count actually grows, so
                            // repeated equal lines do not keep a stuck child alive.
                            if (done > before) Interlocked.Exchange(ref lastProgressTicks, Stopwatch.GetTimestamp());
                            // Data verification fills 20 to 90 percent: half the bytes gives 20 +
                            // 35 = 55.
                            Report("Oyun dosyaları doğrulanıyor: " + Format.Bytes(done) + " / " + Format.Bytes(expectedBytes), 20 + (expectedBytes == 0 ? 0 : (int)(done * 70 / expectedBytes)));
                        }
                    }
                }
            }
            catch (IOException) { failed = true; }
            catch (ObjectDisposedException) { failed = true; }
            catch (InvalidOperationException) { failed = true; }
        }
        /// <summary>
        /// Progress is suppressed once disposal has started.
        /// </summary>
        private void Report(string text, int percent)
        {
            if (report != null && Volatile.Read(ref disposed) == 0) report(new ProgressInfo { text = text, percent = percent });
        }
        /// <summary>
        /// Polls the lease until the child takes the data over, the child exits or 30 s pass; a
        /// timeout returns false, but cancellation of the caller's token is rethrown.
        /// </summary>
        public bool WaitForHandoff(CancellationToken cancel)
        {
            if (Volatile.Read(ref disposed) != 0 || lease == null || child == null) return false;
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                linked.CancelAfter(HandoffTimeoutMs);
                try
                {
                    while (!child.HasExited)
                    {
                        linked.Token.ThrowIfCancellationRequested();
                        // The child id is passed in the opposite argument position from the
                        // live-proof call in TryStart.
                        if (lease.TryReuse(linked.Token, 0, child.Id, 1500))
                        {
                            HandoffProved = true;
                            return true;
                        }
                        linked.Token.WaitHandle.WaitOne(100);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Distinguishes the caller's cancellation, which is rethrown, from the linked
                    // timeout, which falls through to false.
                    cancel.ThrowIfCancellationRequested();
                }
                return false;
            }
        }
        public void Dispose()
        {
            // Only the first call proceeds; later calls return immediately.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            bool stillRunning = false;
            try
            {
                if (child != null)
                {
                    // Closes the child's input first, then allows it 3 s to exit on its own before
                    // killing it.
                    try { child.StandardInput.Close(); }
                    catch (InvalidOperationException) { }
                    catch (IOException) { }
                    try
                    {
                        if (!child.WaitForExit(3000))
                        {
                            child.Kill();
                            stillRunning = !child.WaitForExit(3000);
                        }
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { stillRunning = !child.HasExited; }
                    // Briefly waits for the output thread, which also stops reading because
                    // disposed is now set.
                    if (outputReader != null) outputReader.Join(500);
                    child.Dispose();
                }
            }
            finally
            {
                // Lease and file locks are released even when stopping the child throws.
                if (lease != null) lease.Dispose();
                foreach (FileStream stream in locked) stream.Dispose();
                locked.Clear();
            }
            // Reported after the files are released, when the child outlived the kill and its
            // final wait.
            if (stillRunning) throw new IOException("Ön doğrulama işlemi kapanmadı; dosyalar değiştirilmedi.");
        }
    }
}
