/*
 * Runs a stdio handshake with the game client so that the client window can open while files are
 * still being updated, and so that the files are checked before the client is let go. The
 * constructor hashes every release file outside GameData and keeps it open, and it also reads the
 * startup config. Start runs a prepare-only launcher pass, launches the client and waits for it to
 * report WAITING. While waiting, Progress can be sent. VerifyAndRelease then opens GameData
 * through a lease, asks the client to verify, polls for a live proof, and releases and detaches
 * the child. A reader thread moves a shared state integer forward as protocol lines arrive.
 * Dispose stops any child that was not detached and releases all handles.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;

using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

using Ralverix.Security;

namespace Ralverix.Update
{
    internal sealed class InteractiveStartupSession : IDisposable
    {
        /// <summary>
        /// The states form a one-way sequence. The caller sets Verifying and Releasing itself.
        /// ReadOutput only makes the steps Launching→Waiting, Verifying→Verified and
        /// Releasing→Released, and any other transition marks the session failed.
        /// </summary>
        private const int Launching = 0, Waiting = 1, Verifying = 2, Verified = 3, Releasing = 4, Released = 5;

        private readonly string root;
        private readonly Release release;
        private Process child;
        private Thread outputReader, errorReader;
        private VerifiedDataLease lease;
        /// <summary>
        /// Read handles opened with FileShare.Read, so other openers cannot write these files while
        /// the session holds them. They stay open from construction until ReleaseLocks.
        /// </summary>
        private readonly List<FileStream> runtimeLocks = new List<FileStream>();
        private readonly object inputLock = new object();
        /// <summary>
        /// These are ints so they can be read and changed across threads with Interlocked and
        /// Thread.VolatileRead.
        /// </summary>
        private int state = Launching, disposed;
        /// <summary>
        /// The output reader thread sets these and the caller polls them, so they are volatile.
        /// </summary>
        private volatile bool failed, canceled;
        /// <summary>
        /// This is set only after RELEASED is acknowledged. It tells Dispose to leave the child
        /// running rather than stop it.
        /// </summary>
        private bool detached;

        internal int OwnedProcessId { get { return child == null ? 0 : child.Id; } }
        internal bool ProofAccepted { get; private set; }
        /// <summary>
        /// After the child exits, the reader gets up to 200 ms to process its last lines. An exit
        /// with no failure recorded then counts as a user cancel.
        /// </summary>
        internal bool UserCanceled { get { if (child != null && child.HasExited && outputReader != null) outputReader.Join(200); return canceled || (child != null && child.HasExited && !failed); } }

        /// <summary>
        /// Returns true only under these conditions: the json is at most 4096 characters, it
        /// matches the client dll hash through StartupGuardSession, and it deserializes with
        /// interactiveProtocol as the int 2. The release must also contain the client exe and at
        /// least one GameData file. For example, {"interactiveProtocol":2} passes, but a string
        /// value "2" fails the int pattern.
        /// </summary>
        internal static bool Supports(Release release, string json)
        {
            // A missing client is bootstrap work; a tampered startup file is an
            // explicit fail-closed condition.
            if (release == null || release.files == null || string.IsNullOrEmpty(json) || json.Length > 4096) return false;
            Asset client = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.dll");
            if (client == null || !StartupGuardSession.CapabilityMatches(json, client.sha256)) return false;
            try
            {
                object value; var values = Format.Json().Deserialize<Dictionary<string, object>>(json);
                return values.TryGetValue("interactiveProtocol", out value) && value is int protocol && protocol == 2 &&
                    release.files.Any(a => a.path == "Client/Ralverix.Client.exe") && release.files.Any(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase));
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (FormatException) { return false; }
            catch (OverflowException) { return false; }
        }

        internal InteractiveStartupSession(string installRoot, Release selected, Action<ProgressInfo> report, CancellationToken cancel)
        {
            root = installRoot; release = selected;
            // If anything throws, the catch below disposes the handles opened so far, because a
            // constructor that throws leaves no object for Dispose to be called on.
            try
            {
                // GameData is left out here and is checked later through the lease in
                // VerifyAndRelease.
                var needed = release.files.Where(a => !a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
                string startup = null; int seen = 0;
                foreach (var item in needed)
                {
                    cancel.ThrowIfCancellationRequested();
                    var stream = new FileStream(Format.PathIn(root, item.path, true), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                    runtimeLocks.Add(stream);
                    // The cheap size check runs before hashing, so a changed file fails without a
                    // full read.
                    if (stream.Length != item.size) throw new InvalidDataException("İstemci dosya boyutu değişti: " + item.path);
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                        if (Format.Hex(sha.ComputeHash(stream)) != item.sha256) throw new InvalidDataException("İstemci dosyası doğrulanamadı: " + item.path);
                    // Hashing leaves the stream at its end. The position is rewound so that the
                    // config can be read from the start, and so that the held stream sits at
                    // offset zero.
                    stream.Position = 0;
                    if (item.path == "Client/Ralverix.Startup.config")
                    {
                        if (stream.Length > 4096) throw new InvalidDataException("Başlangıç tanımı çok büyük.");
                        // leaveOpen is true, so disposing the reader does not close the locking
                        // stream.
                        using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true)) startup = reader.ReadToEnd();
                        stream.Position = 0;
                    }
                    // This phase covers 0–20 percent. For example, the 3rd of 6 files reports
                    // 3*20/6 = 10. Math.Max keeps an empty list from dividing by zero.
                    if (report != null) report.Invoke(new ProgressInfo { text = "İstemci denetleniyor: " + item.path, percent = (++seen * 20) / Math.Max(1, needed.Count) });
                }
                // If the config was not among the files, startup stays null and Supports rejects
                // it.
                if (!Supports(release, startup)) throw new InvalidDataException("İstemci tek pencere başlangıcını desteklemiyor.");
            }
            catch { ReleaseLocks(); throw; }
        }

        /// <summary>
        /// All three streams are redirected and no window or shell is used. Callers must therefore
        /// drain stdout and stderr, or the child can block on full pipes.
        /// </summary>
        internal static ProcessStartInfo TrustedStart(string executable, string arguments, string directory)
        {
            var info = new ProcessStartInfo(executable, arguments)
            {
                WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // The child must not inherit debugger/profiler hooks or diagnostics from this environment.
            foreach (string key in info.EnvironmentVariables.Keys.Cast<string>().ToArray())
                if (key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase) || key.Equals("DOTNET_ADDITIONAL_DEPS", StringComparison.OrdinalIgnoreCase))
                    info.EnvironmentVariables.Remove(key);
            // The diagnostics switches are set explicitly to "0" rather than only removed, so that
            // they are turned off in the child.
            foreach (string key in new string[] { "DOTNET_EnableDiagnostics", "DOTNET_EnableDiagnostics_IPC", "DOTNET_EnableDiagnostics_Debugger", "DOTNET_EnableDiagnostics_Profiler" })
                info.EnvironmentVariables[key] = "0";
            return info;
        }

        /// <summary>
        /// The order is a prepare-only launcher pass, then a fresh client launch with an identity
        /// argument, then a wait of up to 90 s for the client to report WAITING.
        /// </summary>
        internal void Start(string launcher, string launchArguments, CancellationToken cancel)
        {
            // The updater deliberately does not trust a preexisting game process.
            using (var prepare = new Process { StartInfo = TrustedStart(LauncherLayout.RequireGuarded(root, launcher), "--prepare-only", root) })
            {
                try
                {
                    if (!prepare.Start()) throw new IOException("İstemci hazırlığı başlatılamadı.");
                    // Closing stdin at once tells the prepare pass that no input will come.
                    prepare.StandardInput.Close();
                    // Drain both streams while deadline-polling; a hung child cannot block UI cancel.
                    var outDrain = new Thread(() => Drain(prepare.StandardOutput)) { IsBackground = true };
                    var errDrain = new Thread(() => Drain(prepare.StandardError)) { IsBackground = true };
                    outDrain.Start(); errDrain.Start();
                    var deadline = Stopwatch.StartNew();
                    // The 50 ms polling lets caller cancellation and the 120 s deadline interrupt
                    // a child that hangs.
                    while (!prepare.WaitForExit(50))
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (deadline.ElapsedMilliseconds > 120000)
                            throw new IOException("İstemci hazırlığı zaman aşımına uğradı.");
                    }
                    if (prepare.ExitCode != 0) throw new IOException("İstemci başlangıç denetimi tamamlanamadı. Dosyaları yeniden kontrol edin.");
                    // The joins are bounded, so drain threads that are still blocked cannot stall
                    // startup.
                    outDrain.Join(500); errDrain.Join(500);
                }
                finally { StopOwned(prepare); }
            }
            cancel.ThrowIfCancellationRequested();
            Engine.EnsureGameClosed(root);
            string argument;
            // The process id is paired with the UTC start time in ticks, because a process id
            // alone can be reused after this process exits.
            using (var currentProcess = Process.GetCurrentProcess())
                argument = "--ralverix-startup-v2 " + currentProcess.Id.ToString(CultureInfo.InvariantCulture) + " " +
                    currentProcess.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            // Only these two flags are forwarded. Splitting on single spaces yields empty pieces
            // for repeated spaces, and these never match.
            foreach (string arg in (launchArguments ?? "").Split(' ')) if (arg == "--resume-google" || arg == "--ui-smoke") argument += " " + arg;
            child = new Process { StartInfo = TrustedStart(Format.PathIn(root, "Client/Ralverix.Client.exe", true), argument, Path.Combine(root, "Client")) };
            if (!child.Start()) throw new IOException("Ralverix penceresi açılamadı.");
            outputReader = new Thread(ReadOutput) { IsBackground = true, Name = "Ralverix actual client startup" };
            errorReader = new Thread(() => Drain(child.StandardError)) { IsBackground = true, Name = "Ralverix client diagnostics drain" };
            outputReader.Start(); errorReader.Start();
            WaitFor(Waiting, 90000, cancel, false);
        }

        internal void RequireWaiting()
        {
            CheckAlive();
            // Updates are allowed only in the Waiting state. After Verifying begins, this throws.
            if (Thread.VolatileRead(ref state) != Waiting) throw new IOException("Oyun penceresi dosya güncellemesini beklemiyor; işlem durduruldu.");
        }
        internal void CheckAlive()
        {
            if (canceled) throw new OperationCanceledException("Ralverix penceresi kapatıldı.");
            // A disposed session, a missing child or a child that has exited are treated as the
            // user closing the window.
            if (Thread.VolatileRead(ref disposed) != 0 || child == null || child.HasExited) throw new OperationCanceledException("Ralverix penceresi kapatıldı.");
            if (failed) throw new IOException("Ralverix başlangıç denetimi başarısız oldu.");
        }
        internal void Progress(ProgressInfo info)
        {
            RequireWaiting();
            string phase = info.text ?? "";
            // The client gets a short code chosen by the prefix of the text, and anything
            // unrecognised becomes checking.
            string code = phase.StartsWith("İndiriliyor", StringComparison.Ordinal) ? "downloading" :
                phase.StartsWith("Yerleştiriliyor", StringComparison.Ordinal) ? "installing" : "checking";
            // The text is trimmed to 1536 characters. The loop below then removes one character
            // at a time until the UTF-8 payload fits in 2048 bytes, since non-ASCII characters
            // can take several bytes each.
            if (phase.Length > 1536) phase = phase.Substring(0, 1536);
            while (Encoding.UTF8.GetByteCount(code + "\n" + phase) > 2048) phase = phase.Substring(0, phase.Length - 1);
            // The percent is clamped to 0–100, so 140 is sent as 100. The payload is at most 2048
            // bytes, which is at most 2732 Base64 characters, and this keeps the line under Send's
            // 4096 limit.
            Send("VSC2 PROGRESS " + Math.Max(0, Math.Min(100, info.percent)).ToString(CultureInfo.InvariantCulture) + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(code + "\n" + phase)));
        }

        internal void VerifyAndRelease(CancellationToken cancel)
        {
            RequireWaiting();
            // Lease keys are the paths with the "GameData/" prefix removed and compared
            // case-insensitively, matching the size lookup below.
            var data = release.files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
            Asset exe = release.files.Single(a => a.path == "Client/Ralverix.Client.exe"), dll = release.files.Single(a => a.path == "Client/Ralverix.Client.dll");
            // Open and identity errors are converted to InteractiveVerificationException so
            // callers can tell verification failures apart from other IO errors.
            try
            {
                lease = VerifiedDataLease.TryOpen(Path.Combine(root, "GameData"), data.ToDictionary(a => a.path.Substring("GameData/".Length), a => a.sha256, StringComparer.OrdinalIgnoreCase), Path.Combine(root, "Client"), exe.sha256, dll.sha256);
            }
            catch (InvalidDataException) { throw new InteractiveVerificationException("Oyun dosyası kimliği doğrulanamadı."); }
            catch (IOException) { throw new InteractiveVerificationException("Oyun dosyaları doğrulama için açılamadı."); }
            catch (UnauthorizedAccessException) { throw new InteractiveVerificationException("Oyun dosyaları doğrulama için açılamadı."); }
            if (lease == null) throw new InteractiveVerificationException("Oyun dosyaları doğrulama için kilitlenemedi.");
            var expected = data.ToDictionary(a => a.path.Substring("GameData/".Length), a => a.size, StringComparer.OrdinalIgnoreCase);
            // Every entry in the lease must be a listed asset with the expected length. For
            // example, a file of 100 bytes where 120 are listed fails here.
            if (lease.Entries.Any(e => !expected.ContainsKey(e.Name) || e.Stream.Length != expected[e.Name]))
                throw new InteractiveVerificationException("Oyun dosyalarının boyutu değişti.");
            // The state is set before sending, so a quick VERIFIED reply finds Verifying and the
            // compare-exchange succeeds.
            Interlocked.Exchange(ref state, Verifying);
            Send("VSC2 VERIFY");
            WaitFor(Verified, 300000, cancel, true);
            try
            {
                // The linked source ends the proof polling after 10 s or on caller cancellation.
                // The catch below rethrows a caller cancellation as it is, but turns the 10 s
                // timeout into a verification failure.
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                    deadline.CancelAfter(10000);
                    while (!ProofAccepted)
                    {
                        deadline.Token.ThrowIfCancellationRequested(); CheckAlive();
                        ProofAccepted = lease.TryReuse(deadline.Token, child.Id, 0);
                        // Polls at 100 ms. Cancelling the token wakes the wait early.
                        if (!ProofAccepted) deadline.Token.WaitHandle.WaitOne(100);
                    }
                }
            } catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); throw new InteractiveVerificationException("İstemcinin canlı dosya doğrulama kanıtı alınamadı."); }

            Interlocked.Exchange(ref state, Releasing);
            Send("VSC2 RELEASE");
            WaitFor(Released, 15000, cancel, true);
            // The session detaches only after RELEASED, so any earlier failure still leaves
            // Dispose to stop the child.
            detached = true;
        }

        /// <summary>
        /// Each pass checks caller cancel, then user cancel, then protocol failure, then whether
        /// the child is alive, then the timeout. The verification flag decides whether failures are
        /// raised as InteractiveVerificationException or as plain IOException.
        /// </summary>
        private void WaitFor(int expected, int timeoutMs, CancellationToken cancel, bool verification)
        {
            var deadline = Stopwatch.StartNew();
            while (Thread.VolatileRead(ref state) != expected)
            {
                cancel.ThrowIfCancellationRequested();
                // If the child has exited, the reader gets up to 200 ms so a final CANCELED or
                // failure line is seen before the exit is judged.
                if (child != null && child.HasExited && outputReader != null) outputReader.Join(200);
                if (canceled) throw new OperationCanceledException("Ralverix penceresi kapatıldı.");
                if (failed)
                {
                    if (verification) throw new InteractiveVerificationException("İstemci dosya doğrulaması tamamlanamadı.");
                    throw new IOException("İstemci başlangıç ekranı açılamadı.");
                }
                CheckAlive();
                if (deadline.ElapsedMilliseconds > timeoutMs)
                {
                    if (verification) throw new InteractiveVerificationException("İstemci dosya doğrulaması zaman aşımına uğradı.");
                    else throw new IOException("İstemci başlangıç ekranı zaman aşımına uğradı.");
                }
                // The wait is on the cancel handle, so caller cancellation ends the 50 ms sleep at
                // once.
                cancel.WaitHandle.WaitOne(50);
            }
            cancel.ThrowIfCancellationRequested(); CheckAlive();
        }
        /// <summary>
        /// The lock serializes writes from Progress and VerifyAndRelease. CheckAlive runs inside
        /// the lock so nothing is written to a child that is already gone.
        /// </summary>
        private void Send(string value) { if (value.Length > 4096) throw new InvalidDataException("Başlangıç iletisi çok uzun."); lock (inputLock) { CheckAlive(); child.StandardInput.WriteLine(value); child.StandardInput.Flush(); } }
        /// <summary>
        /// Lines without the VSC2 prefix are ignored. An unknown VSC2 line, or a known one that
        /// arrives in the wrong state, sets failed and stops reading. CANCELED and RELEASED also
        /// end the loop.
        /// </summary>
        private void ReadOutput()
        {
            try
            {
                string line;
                while ((line = ReadBoundedLine(child.StandardOutput)) != null && Thread.VolatileRead(ref disposed) == 0)
                {
                    if (line == "VSC2 WAITING") { if (Interlocked.CompareExchange(ref state, Waiting, Launching) != Launching) failed = true; }
                    else if (line == "VSC2 VERIFIED") { if (Interlocked.CompareExchange(ref state, Verified, Verifying) != Verifying) failed = true; }
                    else if (line == "VSC2 RELEASED") { if (Interlocked.CompareExchange(ref state, Released, Releasing) != Releasing) failed = true; break; }
                    else if (line == "VSC2 CANCELED") { canceled = true; break; }
                    else if (line.StartsWith("VSC2 ", StringComparison.Ordinal)) { failed = true; break; }
                    if (failed) break;
                }
            }
            catch (InvalidDataException) { failed = true; }
            catch (IOException) { failed = true; }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { failed = true; }
        }
        /// <summary>
        /// Reads one character at a time, so a child that never sends a newline is cut off at 4096
        /// characters rather than growing the buffer. A last line with no newline is still
        /// returned, and null is returned only at end of stream with nothing read.
        /// </summary>
        private static string ReadBoundedLine(StreamReader reader)
        {
            StringBuilder line = new StringBuilder();
            int next;
            while ((next = reader.Read()) != -1)
            {
                if (next == '\n') return line.ToString().TrimEnd('\r');
                if (line.Length >= 4096) throw new InvalidDataException("İstemci başlangıç iletisi sınırı aşıldı.");
                line.Append((char)next);
            }
            return line.Length == 0 ? null : line.ToString();
        }
        /// <summary>
        /// Reads and throws away everything until end of stream, so the child never blocks on a
        /// full pipe. Errors from closed or disposed streams end the drain quietly.
        /// </summary>
        private static void Drain(StreamReader reader)
        {
            try { char[] ignored = new char[1024]; while (reader.Read(ignored, 0, ignored.Length) > 0) { } }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
        /// <summary>
        /// Closing stdin first gives the child 3 s to exit on its own. After that the child is
        /// killed and given another 3 s, and if it is still running, this throws.
        /// </summary>
        private static void StopOwned(Process owned)
        {
            // Cancel may happen while the child is still between process creation
            // and its next protocol write. Do not rely only on a future stdin write.
            if (owned == null) return;
            try { owned.StandardInput.Close(); } catch (InvalidOperationException) { } catch (IOException) { }
            try { if (!owned.WaitForExit(3000)) { owned.Kill(); if (!owned.WaitForExit(3000)) throw new IOException("Sahipli istemci kapanmadı; dosyalar geri alınmadı."); } }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { if (!owned.HasExited) throw new IOException("Sahipli istemci kapanmadı; dosyalar geri alınmadı."); }
        }
        private void ReleaseLocks()
        {
            // The lease and the client file handles are both released, so files held by the
            // session can be written again.
            if (lease != null) { lease.Dispose(); lease = null; }
            foreach (var stream in runtimeLocks) stream.Dispose();
            runtimeLocks.Clear();
        }
        public void Dispose()
        {
            // Exchange makes Dispose run its body only once, even when it is called twice or from
            // two threads.
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // A successful verified handoff leaves the child running.
            // Any earlier stop, cancel, timeout or handshake failure still owns it.
            if (!detached) StopOwned(child);
            if (child != null)
            {
                try { child.StandardInput.Close(); } catch (InvalidOperationException) { } catch (IOException) { }
                // Closing the pipes unblocks the reader threads, so the joins below can finish
                // within 500 ms.
                try { child.StandardOutput.Close(); child.StandardError.Close(); } catch (InvalidOperationException) { }
                if (outputReader != null) outputReader.Join(500);
                if (errorReader != null) errorReader.Join(500);
                child.Dispose(); child = null;
            }
            ReleaseLocks();
        }
    }
    /// <summary>
    /// A separate IOException subtype lets callers catch failed or timed-out file verification
    /// apart from startup and IO errors.
    /// </summary>
    internal sealed class InteractiveVerificationException : IOException
    {
        internal InteractiveVerificationException(string message) : base(message) { }
    }
}
