namespace Ralverix.Update {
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

    public sealed class StartupGuardSession : IDisposable {
        public const string CapabilityPath = "Client/Ralverix.Startup.config";
    const int StartupTimeoutMs = 240000;     const int StalledTimeoutMs = 60000;
    const int HandoffTimeoutMs = 30000;
    readonly Action<ProgressInfo> report;
        readonly List<FileStream> locked = new List<FileStream>(); readonly long expectedBytes;
        VerifiedDataLease lease; Process child; Thread outputReader;
        volatile bool ready, failed; long completedBytes, lastProgressTicks; int helperPid, disposed;
    internal int HelperProcessId { get { return helperPid; } }
        internal long ReportedHashBytes { get { return Interlocked.Read(ref completedBytes); } }
        internal long ExpectedDataBytes { get { return expectedBytes; } } internal bool LiveProofAccepted { get; private set; } internal bool HandoffProved { get; private set; }
        internal bool IsDisposed { get { return Volatile.Read(ref disposed) != 0; } }

        private StartupGuardSession(Action<ProgressInfo> progress, long bytes) { report = progress; expectedBytes = bytes; }

        /// <summary>
        /// A session is eligible only when no recovery is pending and the installed envelope
        /// exactly equals the selected one, with null never matching.
        /// </summary>
        internal static bool Eligible(string installedEnvelope, string selectedEnvelope, bool pendingRecovery) { return !pendingRecovery && installedEnvelope != null && string.Equals(installedEnvelope, selectedEnvelope, StringComparison.Ordinal); }
        internal static bool CapabilityMatches(string json, string dllHash) {
            // Only protocol 1 with a clientSha256 equal to the DLL hash (case-insensitive) passes.
            // Malformed JSON yields false.
            try { var v = Format.Json().Deserialize<Dictionary<string, object>>(json); object p, s; return v != null && v.TryGetValue("protocol", out p) && p is int && (int)p == 1 && v.TryGetValue("clientSha256", out s) && s is string && string.Equals((string)s, dllHash, StringComparison.OrdinalIgnoreCase); }
            catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}catch(FormatException){return false;}catch(OverflowException){return false;}
        }
        public static StartupGuardSession TryStart(string root, Release release, Action<ProgressInfo> progress, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested(); var capability = release.files.SingleOrDefault(a => a.path == CapabilityPath); var exe = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.exe"); var dll = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.dll");
            // The capability file must be 1 to 4096 bytes, and the exe and DLL must be listed, or
            // no session starts.
            if (capability == null || capability.size < 1 || capability.size > 4096 || exe == null || dll == null) return null;
            var data = release.files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList(); if (data.Count == 0) return null;
            var session = new StartupGuardSession(progress, data.Sum(a => a.size));
            try {
                int done = 0, total = release.files.Count - data.Count; string live = null;
                foreach (var a in release.files.Where(f => !f.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase))) {
                    // Each non-data file stays open with FileShare.Read until Dispose, so it
                    // cannot be rewritten between hashing and launch. The stream is added to
                    // locked before any check so a failure still closes it.
                    cancel.ThrowIfCancellationRequested(); var p = Format.PathIn(root, a.path, true); var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan); session.locked.Add(s);
                    if (s.Length != a.size) throw new InvalidDataException("Startup file length changed.");
                    using (var h = SHA256.Create()) if (Format.Hex(h.ComputeHash(s)) != a.sha256) throw new InvalidDataException("Startup file hash changed.");
                    // leaveOpen is true so the reader does not close a stream held in locked. The
                    // position is rewound because hashing left it at the end.
                    s.Position = 0; if (a.path == CapabilityPath) using (var r = new StreamReader(s, Encoding.UTF8, true, 4096, true)) live = r.ReadToEnd();
                    // Client checks fill 0–20 percent. For example, file 3 of 6 gives 3*20/6 = 10.
                    s.Position = 0; session.Report("İstemci denetleniyor: " + a.path + "  (" + (++done) + "/" + total + ")", done * 20 / Math.Max(1, total));
                }
                if (!CapabilityMatches(live, dll.sha256)) throw new InvalidDataException("Unsupported startup capability.");
                // Substring(9) drops the "GameData/" prefix, which is nine characters, so keys are
                // relative to the GameData folder.
                session.lease = VerifiedDataLease.TryOpen(Path.Combine(root, "GameData"), data.ToDictionary(a => a.path.Substring(9), a => a.sha256, StringComparer.OrdinalIgnoreCase), Path.Combine(root, "Client"), exe.sha256, dll.sha256);
                if (session.lease == null) throw new IOException("Cannot hold game-data files.");
                // Every held entry must be a release file with its listed size. An unknown name or
                // a changed length fails the start.
                var sizes = data.ToDictionary(a => a.path.Substring(9), a => a.size, StringComparer.OrdinalIgnoreCase); if (session.lease.Entries.Any(e => !sizes.ContainsKey(e.Name) || e.Stream.Length != sizes[e.Name])) throw new IOException("Game-data size changed.");
                cancel.ThrowIfCancellationRequested(); session.StartChild(Format.PathIn(root, exe.path, true), Path.Combine(root, "Client"));
                // Waits until the helper reports READY or ERROR, exits, exceeds the overall
                // timeout, or goes StalledTimeoutMs without new bytes. The stall clock is reset
                // only when reported bytes advance, so repeated identical lines do not keep it
                // alive.
                var watch = Stopwatch.StartNew(); while (!session.ready && !session.failed && !session.child.HasExited && watch.ElapsedMilliseconds < StartupTimeoutMs && unchecked(Stopwatch.GetTimestamp() - Interlocked.Read(ref session.lastProgressTicks)) * 1000.0 / Stopwatch.Frequency < StalledTimeoutMs){ cancel.ThrowIfCancellationRequested(); cancel.WaitHandle.WaitOne(50); }
                cancel.ThrowIfCancellationRequested();
                const int LiveProofTimeoutMs = 3000; bool proved = false; var liveProof = Stopwatch.StartNew();
                // If the wait above ended without READY, this loop never runs, proved stays false,
                // and the session fails.
                while (session.ready && !session.failed && !session.child.HasExited && liveProof.ElapsedMilliseconds < LiveProofTimeoutMs) {
                    cancel.ThrowIfCancellationRequested();
                    // READY alone is not accepted. The lease must also confirm, within
                    // LiveProofTimeoutMs, that the helper's process id holds the verified files.
                    if (session.lease.TryReuse(cancel, session.child.Id, 0)) { proved = true; break; }
                    cancel.WaitHandle.WaitOne(100);
                }
                if (!proved) throw new IOException("Preflight did not provide a live verified-data proof.");
                session.LiveProofAccepted = true;
                session.Report("Oyun dosyaları doğrulandı. İstemci hazırlanıyor…", 95); return session;
            } catch (Exception ex) {
                // The session is disposed before any rethrow, so locks and the helper never
                // outlive a failed start. Cancellation propagates. The listed I/O and validation
                // failures return null, and anything else is rethrown.
                session.Dispose(); cancel.ThrowIfCancellationRequested(); if (!(ex is IOException) && !(ex is InvalidDataException) && !(ex is UnauthorizedAccessException) && !(ex is InvalidOperationException) && !(ex is Win32Exception) && !(ex is CryptographicException) && !(ex is ArgumentException)) throw; return null;
            }
        }
        void StartChild(string executable, string directory) {
            // The helper gets this process's id together with its start time in UTC ticks, which a
            // reused id would not match.
            string args; using (var client = Process.GetCurrentProcess()) args = "--ralverix-preflight-v1 " + client.Id.ToString(CultureInfo.InvariantCulture) + " " + client.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            var startInfo = new ProcessStartInfo(executable, args) { WorkingDirectory=directory, UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden,
                RedirectStandardInput=true, RedirectStandardOutput=true, RedirectStandardError=true };
            // Inherited runtime profiler and startup-hook variables are removed so they do not
            // load into the helper.
            foreach (var key in startInfo.EnvironmentVariables.Keys.Cast<string>().ToArray())
                if (key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) || key.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase) || key.Equals("DOTNET_ADDITIONAL_DEPS", StringComparison.OrdinalIgnoreCase)) startInfo.EnvironmentVariables.Remove(key);
	// Diagnostics are switched off explicitly for the helper, whatever the parent environment
	// sets.
	foreach (var key in new[]{"DOTNET_EnableDiagnostics","DOTNET_EnableDiagnostics_IPC","DOTNET_EnableDiagnostics_Debugger","DOTNET_EnableDiagnostics_Profiler"}) startInfo.EnvironmentVariables[key]="0";
	child = new Process { StartInfo = startInfo }; if (!child.Start()) throw new IOException("Preflight process could not start."); helperPid = child.Id; Interlocked.Exchange(ref lastProgressTicks, Stopwatch.GetTimestamp());
        // Standard error is drained and discarded so a full pipe cannot block the helper.
        child.ErrorDataReceived += delegate { }; child.BeginErrorReadLine();
        outputReader = new Thread(ReadOutput) { IsBackground = true, Name = "Ralverix startup progress" }; outputReader.Start();
        }
    internal static bool ParseProgress(string line, long expected, long previous, out long done) {
        done = previous; if (line == null || line.Length > 1024) return false; var parts = line.Split(' ');
        // Accepts exactly "VSP1 PROGRESS done total". NumberStyles.None rejects signs and spaces.
        // The total must equal the expected data size, and done may not go backwards or exceed the
        // total.
        long r, t; if (parts.Length != 4 || parts[0] != "VSP1" || parts[1] != "PROGRESS" || !long.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out r) || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out t) || t != expected || r < previous || r > t) return false;
        done = r; return true;
    }
    void ReadOutput() {
        try { string line; while ((line = child.StandardOutput.ReadLine()) != null && Volatile.Read(ref disposed) == 0) {
            if (line == "VSP1 READY") ready = true; else if (line.StartsWith("VSP1 ERROR ", StringComparison.Ordinal)) failed = true;
                else { long next; if (ParseProgress(line, expectedBytes, Interlocked.Read(ref completedBytes), out next)) { long old = Interlocked.Exchange(ref completedBytes, next); if (next > old) Interlocked.Exchange(ref lastProgressTicks, Stopwatch.GetTimestamp()); Report("Oyun dosyaları doğrulanıyor: " + Format.Bytes(next) + " / " + Format.Bytes(expectedBytes), 20 + (expectedBytes == 0 ? 0 : (int)((next * 70L) / expectedBytes))); } }
        } } catch(IOException) { failed = true; } catch(ObjectDisposedException) { failed = true; } catch(InvalidOperationException) { failed = true; }
    }
        void Report(string text, int percent) { if (report != null && Volatile.Read(ref disposed) == 0) report(new ProgressInfo { text = text, percent = percent }); }
        public bool WaitForHandoff(CancellationToken cancel) {
            if (Volatile.Read(ref disposed) != 0 || lease == null || child == null) return false;
            // Linking separates the two ends: the handoff timeout returns false, while the
            // caller's cancellation is rethrown.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                timeout.CancelAfter(HandoffTimeoutMs);
                try {
                    // Succeeds only while the child is alive and the lease confirms the child now
                    // holds the files. If the child exits first, the result is false.
                    while (!child.HasExited) { timeout.Token.ThrowIfCancellationRequested(); if (lease.TryReuse(timeout.Token, 0, child.Id)) { HandoffProved = true; return true; } timeout.Token.WaitHandle.WaitOne(100); }
                }
                catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); }
                return false;
            }
        }
        public void Dispose() {
            // The exchange lets only the first call tear down. Later and concurrent calls return
            // at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return; bool childAlive = false;
            try {
                // Closing stdin gives the helper a chance to exit on its own before Kill. Each
                // step allows 3 seconds, and the output thread gets 500 ms to finish.
                if (child != null) { try { child.StandardInput.Close(); } catch(InvalidOperationException){} catch(IOException){} try { if (!child.WaitForExit(3000)) { child.Kill(); childAlive = !child.WaitForExit(3000); } } catch(InvalidOperationException){} catch(Win32Exception){ childAlive = !child.HasExited; } if (outputReader != null) outputReader.Join(500); child.Dispose(); }
            } finally { if (lease != null) lease.Dispose(); foreach (var s in locked) s.Dispose(); locked.Clear(); }
            // This is raised only after the files are released, when the helper still runs after
            // Kill.
            if (childAlive) throw new IOException("Ön doğrulama işlemi kapanmadı; dosyalar değiştirilmedi.");
        }
    }
}
