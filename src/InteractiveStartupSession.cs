/*
 * Launches the game client as a child process and drives a line-based handshake over its standard
 * input and output while the launcher updates and verifies game data. The constructor hashes every
 * non-GameData release file and keeps each stream open as a lock, then reads the startup config to
 * decide whether the client supports the interactive protocol. Start runs a prepare-only check,
 * launches the client with a marker argument and waits for its WAITING line. Reveal, Progress and
 * VerifyAndRelease then send VSC2 commands while a reader thread advances a shared state integer
 * by compare-exchange. Dispose stops the child unless it was released, joins the reader threads
 * and frees every lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ralverix.Security;

namespace Ralverix.Update;

internal sealed class InteractiveStartupSession : IDisposable
{
    /// <summary>
    /// States advance in this order: Launching, Waiting, then Showing and Shown for deferred
    /// windows, Verifying, Verified, Releasing, Released. ReadOutput accepts each acknowledgement
    /// only when the state holds that step's predecessor.
    /// </summary>
    private const int Launching = 0, Waiting = 1, Showing = 2, Shown = 3, Verifying = 4, Verified = 5, Releasing = 6, Released = 7;
    /// <summary>
    /// ProofTimeoutMs caps the whole live-proof loop. ProofResponseTimeoutMs bounds the SHOW
    /// acknowledgement, each TryReuse attempt and the RELEASED acknowledgement.
    /// </summary>
    private const int ProofTimeoutMs = 60000, ProofResponseTimeoutMs = 15000;
    private readonly string root;
    private readonly Release release;
    private Process? child;
    private Thread? outputReader, errorReader;
    private VerifiedDataLease? lease;
    /// <summary>
    /// Sum of all GameData file sizes, used as the expected total for verification progress.
    /// </summary>
    private readonly long expectedDataBytes;
    private InteractiveVerificationProgress? verificationProgress;
    /// <summary>
    /// Shared between caller threads and the output reader, so it is read with Volatile and changed
    /// with Interlocked.
    /// </summary>
    private int state;
    /// <summary>
    /// Set to 1 once by Dispose. A nonzero value also ends the output reader loop.
    /// </summary>
    private int disposed;
    /// <summary>
    /// failed marks a protocol violation or read error seen by the reader thread. canceled marks a
    /// VSC2 CANCELED line from the client.
    /// </summary>
    private volatile bool failed, canceled;
    /// <summary>
    /// Becomes true only after the RELEASED acknowledgement, so Dispose then leaves the client
    /// running.
    /// </summary>
    private bool detached;
    internal bool DeferredWindow { get; private set; }
    internal int OwnedProcessId => child?.Id ?? 0;
    internal bool ProofAccepted { get; private set; }
    /// <summary>
    /// Joining the reader for up to 200 ms after the child exits lets a final CANCELED or failing
    /// line be processed first. A child that exited without a failure counts as a user cancel.
    /// </summary>
    internal bool UserCanceled { get { if (child != null && child.HasExited && outputReader != null) outputReader.Join(200); return canceled || child != null && child.HasExited && !failed; } }
    internal static bool Supports(Release release, string? json) { return Supports(release, json, out _); }
    /// <summary>
    /// Requires JSON of at most 4096 characters whose capability matches the DLL's sha256, an
    /// interactiveProtocol that is a boxed int equal to 2, the client exe and at least one GameData
    /// file.
    /// </summary>
    private static bool Supports(Release release, string? json, out bool deferredWindow)
    {
        deferredWindow = false;
        if (release == null || release.files == null || string.IsNullOrEmpty(json) || json!.Length > 4096) return false;
        var descriptor = release.files.SingleOrDefault(a => a.path == "Client/Ralverix.Client.dll");
        if (descriptor == null || !StartupGuardSession.CapabilityMatches(json, descriptor.sha256)) return false;
        try
        {
            // Deserialization errors of the four caught types yield false. Any other exception
            // type propagates.
            var values = Format.Json().Deserialize<Dictionary<string, object?>>(json!);
            if (!values.TryGetValue("interactiveProtocol", out var protocol) || !(protocol is int version) || version != 2 ||
                !release.files.Any(a=>a.path=="Client/Ralverix.Client.exe") ||
                !release.files.Any(a=>a.path.StartsWith("GameData/",StringComparison.OrdinalIgnoreCase))) return false;
            // Only a bool true under "deferredWindow" enables deferral. A missing key or any other
            // value leaves it false.
            deferredWindow = values.TryGetValue("deferredWindow", out var value) && value is bool deferred && deferred;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
    private readonly List<FileStream> runtimeLocks = new List<FileStream>();
    private readonly object inputLock = new object();

    internal InteractiveStartupSession(string installRoot, Release selected, Action<ProgressInfo>? report, CancellationToken cancel)
    {
        root = installRoot;
        release = selected;
        expectedDataBytes = release.files.Where(a=>a.path.StartsWith("GameData/",StringComparison.OrdinalIgnoreCase)).Sum(a=>a.size);
        try
        {
            // Every non-GameData file is checked here, including the exe, the DLL and the startup
            // config.
            var files = release.files.Where(a => !a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
            string? capability = null; int index = 0;
            foreach (var file in files)
            {
                cancel.ThrowIfCancellationRequested();
                // FileShare.Read blocks writes and deletes by others while the session holds the
                // stream. The stream is added to runtimeLocks before the checks, so a failed check
                // still closes it through the catch below.
                var stream = new FileStream(Format.PathIn(root, file.path, true), FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
                runtimeLocks.Add(stream);
                if (stream.Length != file.size) throw new InvalidDataException("İstemci dosya boyutu değişti: " + file.path);
                // ComputeHash reads to the end, which is why the position is reset afterwards.
                using (var hash = SHA256.Create()) if (Format.Hex(hash.ComputeHash(stream)) != file.sha256) throw new InvalidDataException("İstemci dosyası doğrulanamadı: " + file.path);
                stream.Position = 0;
                if (file.path == "Client/Ralverix.Startup.config")
                {
                    if (stream.Length > 4096) throw new InvalidDataException("Başlangıç tanımı çok büyük.");
                    // leaveOpen is true, so the stream stays open as a lock after the reader is
                    // disposed.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true)) capability = reader.ReadToEnd();
                    stream.Position = 0;
                }
                // Progress is scaled to 0–20 percent. For example, the 3rd of 10 files reports
                // 3*20/10 = 6.
                if (report != null) report(new ProgressInfo { text = "İstemci denetleniyor: " + file.path, percent = ++index * 20 / Math.Max(1, files.Count) });
            }
            // With no startup config file, capability stays null and Supports returns false.
            if (!Supports(release, capability, out var deferredWindow)) throw new InvalidDataException("İstemci tek pencere başlangıcını desteklemiyor.");
            DeferredWindow = deferredWindow;
        }
        catch { ReleaseLocks(); throw; }
    }

    // Both the launcher's own prelaunch check and the actual game client start
    // without inherited profiler or startup-hook settings.
    internal static ProcessStartInfo TrustedStart(string executable, string arguments, string directory)
    {
        // UseShellExecute must be false for stream redirection and environment edits. All three
        // streams are redirected because Send, ReadOutput and Drain use them.
        var start = new ProcessStartInfo(executable, arguments)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The keys are copied with ToArray so that removing entries does not change the collection
        // being enumerated.
        foreach (var key in start.EnvironmentVariables.Keys.Cast<string>().ToArray())
            if (key.StartsWith("CORECLR_", StringComparison.OrdinalIgnoreCase) ||
                key.StartsWith("COR_", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("DOTNET_STARTUP_HOOKS", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("DOTNET_ADDITIONAL_DEPS", StringComparison.OrdinalIgnoreCase))
                start.EnvironmentVariables.Remove(key);
        // Overwrites any inherited value so that runtime diagnostics are always turned off.
        foreach (var key in new[] { "DOTNET_EnableDiagnostics", "DOTNET_EnableDiagnostics_IPC", "DOTNET_EnableDiagnostics_Debugger", "DOTNET_EnableDiagnostics_Profiler" })
            start.EnvironmentVariables[key] = "0";
        return start;
    }

    internal void Start(string launcher, string launchArguments, CancellationToken cancel)
    {
        using (var prepare = new Process { StartInfo = TrustedStart(LauncherLayout.RequireGuarded(root, launcher), "--prepare-only", root) })
        {
            try
            {
                if (!prepare.Start()) throw new IOException("İstemci hazırlığı başlatılamadı.");
                // The prepare run gets no input. The drain threads keep its output pipes from
                // filling and stalling it.
                prepare.StandardInput.Close();
                var output = new Thread(() => Drain(prepare.StandardOutput)) { IsBackground = true };
                var err = new Thread(() => Drain(prepare.StandardError)) { IsBackground = true };
                output.Start(); err.Start();
                var timeout = Stopwatch.StartNew();
                // Polls every 50 ms so cancellation is noticed, with a 120-second limit.
                while (!prepare.WaitForExit(50))
                {
                    cancel.ThrowIfCancellationRequested();
                    if (timeout.ElapsedMilliseconds > 120000) throw new IOException("İstemci hazırlığı zaman aşımına uğradı.");
                }
                if (prepare.ExitCode != 0) throw new IOException("İstemci başlangıç denetimi tamamlanamadı. Dosyaları yeniden kontrol edin.");
                output.Join(500); err.Join(500);
            }
            finally { StopOwned(prepare); }
        }
        cancel.ThrowIfCancellationRequested();
        // Runs only after the prepare check succeeds and before the real client starts.
        Engine.EnsureGameClosed(root);
        string marker;
        // The marker looks like "--ralverix-startup-v2 <pid> <UTC start ticks>".
        using (var self = Process.GetCurrentProcess())
            marker = (DeferredWindow ? "--ralverix-startup-v2-deferred " : "--ralverix-startup-v2 ") + self.Id.ToString(CultureInfo.InvariantCulture) + " " + self.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        // Only these two options are forwarded, and null arguments count as empty. "--ui-smoke
        // --foo" adds just " --ui-smoke" to the marker.
        foreach (var option in (launchArguments ?? "").Split(' '))
            if (option == "--resume-google" || option == "--ui-smoke") marker += " " + option;
        child = new Process { StartInfo = TrustedStart(Format.PathIn(root, "Client/Ralverix.Client.exe", true), marker, Path.Combine(root, "Client")) };
        if (!child.Start()) throw new IOException("Ralverix penceresi açılamadı.");
        // outputReader parses the protocol, while errorReader only discards stderr.
        outputReader = new Thread(ReadOutput) { IsBackground = true, Name = "Ralverix actual client startup" };
        errorReader = new Thread(() => Drain(child.StandardError)) { IsBackground = true, Name = "Ralverix client diagnostics drain" };
        outputReader.Start();
        errorReader.Start();
        // Waits up to 90 seconds for the client's WAITING line.
        WaitFor(Waiting, 90000, cancel, false);
    }

    internal void RequireWaiting()
    {
        CheckAlive();
        // A deferred session must have been revealed (Shown) before progress or verification. A
        // non-deferred session must still be at Waiting.
        if (Volatile.Read(ref state) != (DeferredWindow ? Shown : Waiting)) throw new IOException("Oyun penceresi dosya güncellemesini beklemiyor; işlem durduruldu.");
    }
    internal void Reveal(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        // Valid only from Waiting. The compare-exchange also refuses a second reveal. ReadOutput
        // accepts SHOWN only when DeferredWindow is set.
        if (Interlocked.CompareExchange(ref state, Showing, Waiting) != Waiting) throw new IOException("Ralverix penceresi gösterime hazır değil.");
        Send("VSC2 SHOW");
        // Client exit and cancellation stay responsive while waiting for the ack.
        WaitFor(Shown, ProofResponseTimeoutMs, cancel, false);
    }
    /// <summary>
    /// Checks run in order: a client cancel or an exited or missing child throws
    /// OperationCanceledException, and only a live child with a failure throws IOException.
    /// </summary>
    internal void CheckAlive() { if (canceled) throw new OperationCanceledException("Ralverix penceresi kapatıldı."); if (Volatile.Read(ref disposed)!=0 || child==null || child.HasExited) throw new OperationCanceledException("Ralverix penceresi kapatıldı."); if (failed) throw new IOException("Ralverix başlangıç denetimi başarısız oldu."); }

    internal void Progress(ProgressInfo info)
    {
        RequireWaiting();
        // The kind comes from the text prefix: "İndiriliyor" gives downloading, "Yerleştiriliyor"
        // gives installing, and anything else gives checking.
        var kind = (info.text ?? "").StartsWith("İndiriliyor", StringComparison.Ordinal) ? "downloading" : (info.text ?? "").StartsWith("Yerleştiriliyor", StringComparison.Ordinal) ? "installing" : "checking";
        var text = info.text ?? "";
        // The text is cut to 1536 characters, then trimmed one character at a time until kind,
        // newline and text fit in 2048 UTF-8 bytes. Base64 of 2048 bytes is 2732 characters, well
        // under Send's 4096 limit.
        if (text.Length > 1536) text = text.Substring(0, 1536);
        while (Encoding.UTF8.GetByteCount(kind + "\n" + text) > 2048) text = text.Substring(0, text.Length - 1);
        // Percent is clamped, so 130 becomes 100 and -5 becomes 0.
        Send("VSC2 PROGRESS " + Math.Max(0, Math.Min(100, info.percent)).ToString(CultureInfo.InvariantCulture) + " " + Convert.ToBase64String(Encoding.UTF8.GetBytes(kind + "\n" + text)));
    }

    internal void VerifyAndRelease(CancellationToken cancel)
    {
        RequireWaiting();
        var data = release.files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase)).ToList();
        var exeAsset = release.files.Single(a => a.path == "Client/Ralverix.Client.exe");
        var dllAsset = release.files.Single(a => a.path == "Client/Ralverix.Client.dll");
        // Keys drop the 9-character "GameData/" prefix, so "GameData/maps/a.pak" becomes
        // "maps/a.pak". Open failures are rethrown as InteractiveVerificationException.
        try { lease = VerifiedDataLease.TryOpen(Path.Combine(root,"GameData"),data.ToDictionary(a=>a.path.Substring(9),a=>a.sha256,StringComparer.OrdinalIgnoreCase),Path.Combine(root,"Client"),exeAsset.sha256,dllAsset.sha256); }
        catch(InvalidDataException)
        {
            throw new InteractiveVerificationException("Oyun dosyası kimliği doğrulanamadı.");
        }
        catch(IOException)
        {
            throw new InteractiveVerificationException("Oyun dosyaları doğrulama için açılamadı.");
        }
        catch(UnauthorizedAccessException)
        {
            throw new InteractiveVerificationException("Oyun dosyaları doğrulama için açılamadı.");
        }
        if (lease==null) throw new InteractiveVerificationException("Oyun dosyaları doğrulama için kilitlenemedi.");
        var lengths=data.ToDictionary(a=>a.path.Substring(9),a=>a.size,StringComparer.OrdinalIgnoreCase);
        // Each leased entry must be a release data file whose open stream has the recorded size.
        if (lease.Entries.Any(e=>!lengths.ContainsKey(e.Name)||e.Stream.Length!=lengths[e.Name])) throw new InteractiveVerificationException("Oyun dosyalarının boyutu değişti.");
        // The tracker is published before the state moves to Verifying, and the state before
        // VERIFY is sent. The reader thread then accepts progress lines and the VERIFIED
        // acknowledgement.
        Volatile.Write(ref verificationProgress,new InteractiveVerificationProgress(expectedDataBytes,MonotonicMilliseconds()));
        Interlocked.Exchange(ref state,Verifying);
        Send("VSC2 VERIFY");
        // Verification has no fixed business deadline for a valid full-size
        // data set, but WaitFor still observes client termination.
        WaitFor(Verified, InteractiveVerificationProgress.HardTimeoutMs, cancel, true);
        using (var proof = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            proof.CancelAfter(ProofTimeoutMs);
            // Asks the lease for a live proof tied to the child's process id, retrying every 100
            // ms until the linked token fires after 60 seconds.
            try{while(!ProofAccepted){proof.Token.ThrowIfCancellationRequested();CheckAlive();ProofAccepted=lease.TryReuse(proof.Token,child!.Id,0,ProofResponseTimeoutMs);if(!ProofAccepted)proof.Token.WaitHandle.WaitOne(100);}}
            catch(OperationCanceledException)
            {
                // Only the caller's cancellation stays OperationCanceledException. A proof
                // timeout, or a client-exit cancellation from CheckAlive, becomes the timeout
                // exception.
                cancel.ThrowIfCancellationRequested();
                throw new InteractiveVerificationTimeoutException("İstemcinin canlı dosya doğrulama kanıtı alınamadı.");
            }
        }
        // Releasing is set before RELEASE is sent, so the reader can match the RELEASED
        // acknowledgement.
        Interlocked.Exchange(ref state, Releasing); Send("VSC2 RELEASE");
        WaitFor(Released, ProofResponseTimeoutMs, cancel, true);
        detached = true;
    }

    private void WaitFor(int expected, int timeoutMs, CancellationToken cancel, bool verification)
    {
        var start = Stopwatch.StartNew();
        while (Volatile.Read(ref state) != expected)
        {
            cancel.ThrowIfCancellationRequested();
            // The short join lets the reader record a final line before failed and canceled are
            // examined.
            if (child!=null&&child.HasExited&&outputReader!=null) outputReader.Join(200);
            if (canceled) throw new OperationCanceledException("Ralverix penceresi kapatıldı.");
            if (failed) throw verification ? new InteractiveVerificationException("İstemci dosya doğrulaması tamamlanamadı.") : new IOException("İstemci başlangıç ekranı açılamadı.");
            CheckAlive();
            // When waiting for Verified, the tracker's idle and hard limits replace timeoutMs.
            var expired = expected == Verified ? verificationProgress!.HasExpired(MonotonicMilliseconds()) : start.ElapsedMilliseconds > timeoutMs;
            // State is re-read so an acknowledgement that just arrived is not reported as a
            // timeout.
            if (expired && Volatile.Read(ref state) != expected) throw verification ? new InteractiveVerificationTimeoutException("İstemci dosya doğrulaması zaman aşımına uğradı.") : new IOException("İstemci başlangıç ekranı zaman aşımına uğradı.");
            cancel.WaitHandle.WaitOne(50);
        }
        // Cancellation and liveness are rechecked even after the expected state is reached.
        cancel.ThrowIfCancellationRequested();
        CheckAlive();
    }
    private static long MonotonicMilliseconds()
    {
        // Converts the monotonic timestamp to milliseconds. At Frequency 10,000,000, a timestamp
        // of 25,000,000 gives 2500 ms.
        return (long)(Stopwatch.GetTimestamp()*(1000.0/Stopwatch.Frequency));
    }

    private void Send(string value)
    {
        if (value.Length > 4096) throw new InvalidDataException("Başlangıç iletisi çok uzun.");
        // The lock serializes writes from concurrent callers, and the child's liveness is checked
        // inside it.
        lock (inputLock) { CheckAlive(); child!.StandardInput.WriteLine(value); child.StandardInput.Flush(); }
    }
    private void ReadOutput()
    {
        try
        {
            string? line;
            while ((line = ReadBoundedLine(child!.StandardOutput)) != null && Volatile.Read(ref disposed)==0)
            {
                // A mismatched predecessor sets failed. RELEASED and CANCELED end reading. An
                // unknown VSC2 line fails, and other lines are ignored.
                if (line == "VSC2 WAITING") { if (Interlocked.CompareExchange(ref state, Waiting, Launching)!=Launching) failed = true; }
                else if (line == "VSC2 SHOWN") { if (!DeferredWindow || Interlocked.CompareExchange(ref state, Shown, Showing)!=Showing) failed = true; }
                else if (line == "VSC2 VERIFIED") { if (Interlocked.CompareExchange(ref state, Verified, Verifying)!=Verifying) failed = true; }
                else if (line == "VSC2 RELEASED") { if (Interlocked.CompareExchange(ref state, Released, Releasing)==Releasing) break; failed = true; break; }
                else if (line == "VSC2 CANCELED") { canceled = true; break; }
                else if (line.StartsWith("VSP1 PROGRESS", StringComparison.Ordinal)) { var progress=Volatile.Read(ref verificationProgress); if (progress==null||!progress.TryReport(line,Volatile.Read(ref state)==Verifying,MonotonicMilliseconds())) failed=true; }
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
    /// Reads one character at a time and strips trailing carriage returns, so "VSC2 SHOWN\r\n"
    /// yields "VSC2 SHOWN". Lines over 4096 characters throw. A partial last line is returned, and
    /// null only at an empty end of stream.
    /// </summary>
    private static string? ReadBoundedLine(StreamReader reader)
    {
        var builder = new StringBuilder();
        int c;
        while ((c = reader.Read()) != -1)
        {
            if (c == '\n') return builder.ToString().TrimEnd('\r');
            if (builder.Length >= 4096) throw new InvalidDataException("İstemci başlangıç iletisi sınırı aşıldı.");
            builder.Append((char)c);
        }
        return builder.Length == 0 ? null : builder.ToString();
    }
    /// <summary>
    /// Discards output so the child never blocks on a full pipe.
    /// </summary>
    private static void Drain(StreamReader reader)
    {
        try { var buffer=new char[1024]; while(reader.Read(buffer,0,buffer.Length)>0) { } }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) {}
    }
    /// <summary>
    /// Closes input, waits 3 seconds, kills the child, then waits 3 more. A child still running
    /// after that throws IOException.
    /// </summary>
    private static void StopOwned(Process? owned)
    {
        if (owned == null) return;
        // Closing input asks the child to exit; a child that does not exit in time is killed.
        try { owned.StandardInput.Close(); }
        catch (InvalidOperationException) { }
        catch (IOException) { }
        try
        {
            if (!owned.WaitForExit(3000))
            {
                owned.Kill();
                if (!owned.WaitForExit(3000)) throw new IOException("Sahipli istemci kapanmadı; dosyalar geri alınmadı.");
            }
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { if (!owned.HasExited) throw new IOException("Sahipli istemci kapanmadı; dosyalar geri alınmadı."); }
    }

    /// <summary>
    /// The lease is disposed first, then the runtime streams. Clearing the list makes a second call
    /// harmless.
    /// </summary>
    private void ReleaseLocks()
    {
        if (lease != null) { lease.Dispose(); lease = null; }
        foreach (var stream in runtimeLocks) stream.Dispose();
        runtimeLocks.Clear();
    }

    public void Dispose()
    {
        // The exchange makes disposal run once, and the nonzero flag also stops the reader loop.
        if (Interlocked.Exchange(ref disposed,1)!=0) return;
        if (!detached) StopOwned(child);
        if (child != null)
        {
            try { child.StandardInput.Close(); }
            catch (InvalidOperationException) { }
            catch (IOException) { }
            // Closing the pipes unblocks the reader threads so the joins can finish.
            // A child that never started has no pipes, and its locks are still released below.
            try { child.StandardOutput.Close(); child.StandardError.Close(); }
            catch (InvalidOperationException) { }
            // Joins are bounded at 500 ms each so disposal cannot hang on a reader thread.
            if (outputReader != null) outputReader.Join(500);
            if (errorReader != null) errorReader.Join(500);
            child.Dispose(); child = null;
        }
        ReleaseLocks();
    }
}

/// <summary>
/// Deriving from IOException lets callers that catch IOException also handle verification failures.
/// </summary>
internal sealed class InteractiveVerificationException : IOException
{
    internal InteractiveVerificationException(string message) : base(message) { }
}

internal sealed class InteractiveVerificationTimeoutException : IOException
{
    internal InteractiveVerificationTimeoutException(string message) : base(message) { }
}

// The idle timer is reset only by an accepted, increasing progress packet;
// an absolute two-hour ceiling remains.
internal sealed class InteractiveVerificationProgress
{
    /// <summary>
    /// Five minutes without advancing progress, or two hours in total, ends verification.
    /// </summary>
    internal const int IdleTimeoutMs = 300000, HardTimeoutMs = 7200000;
    private readonly long expectedBytes, startedAt; private long completedBytes,lastAdvanceAt;
    private readonly object sync=new object();
    internal InteractiveVerificationProgress(long bytes, long now){ if(bytes<0)throw new ArgumentOutOfRangeException("bytes"); expectedBytes=bytes; startedAt=lastAdvanceAt=now; }
    internal bool TryReport(string line, bool verifying, long now)
    {
        // Rejects reports outside Verifying, reports whose clock runs backwards, and lines
        // ParseProgress refuses. An equal value is accepted but does not reset the idle timer:
        // with 100 bytes done, a report of 100 leaves lastAdvanceAt unchanged.
        lock(sync){ long next; if(!verifying||now<lastAdvanceAt||!StartupGuardSession.ParseProgress(line,expectedBytes,completedBytes,out next))return false; if(next>completedBytes)lastAdvanceAt=now; completedBytes=next; return true; }
    }
    internal bool HasExpired(long now)
    {
        // With lastAdvanceAt at 1,000,000 and now at 1,300,000, the idle limit is reached and this
        // returns true.
        lock(sync)return now-startedAt>=HardTimeoutMs||now-lastAdvanceAt>=IdleTimeoutMs;
    }
}
