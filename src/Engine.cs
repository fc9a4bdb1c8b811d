/*
 * Checks an install folder against a signed release manifest and repairs or updates it to match.
 * The manifest is fetched over HTTPS (or a loopback fixture) and checked with the public key, then
 * each file is compared by size and SHA-256. Changed files are built under the ".update" work
 * folder from matching chunks of the old file or from downloaded zipped chunks, and swapped in
 * under a journal that Recover rolls back or finishes. Run is the plain path. RunInClient first
 * tries RunInteractive, which starts the client while game data is still being committed, and
 * falls back to Run when that returns null. Every run holds an exclusive lock file and shares the
 * result object and the interactive session field, and Recover always runs before installed.json
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralverix.Security;

namespace Ralverix.Update
{
    /// <summary>
    /// One UpdateResult is created per instance and filled in place by every run, so flags such as
    /// offline or feedBehind set by one call stay set for a later call on the same instance.
    /// </summary>
    public sealed class Engine
    {
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes.
        /// </summary>
        public const int ChunkSize = 8 * 1024 * 1024;
        /// <summary>
        /// Default base address for the manifest and chunk archives, which are resolved relative to
        /// it. The trailing slash keeps the last path segment when a relative name is combined with
        /// it.
        /// </summary>
        public const string Feed = "https://updates.example/client/";
        /// <summary>
        /// root is the full install path, key is passed to every Format.Verify call, and work is
        /// the ".update" folder inside root that holds the lock, the journal, stage, backup and
        /// cache.
        /// </summary>
        private readonly string root, key, work;
        private readonly Uri feed;
        private readonly CancellationToken cancel;
        private readonly Action<ProgressInfo> progress;
        /// <summary>
        /// Filled step by step by the run methods and returned as is, including partial flags such
        /// as offline or feedBehind.
        /// </summary>
        private readonly UpdateResult result = new UpdateResult();
        /// <summary>
        /// Non-null only while a client-launch session is live; Report, CheckCancellation and
        /// RequireDataCommitWindow change their behavior when it is set.
        /// </summary>
        private InteractiveStartupSession interactive;
        /// <summary>
        /// Called at each named startup boundary with the boundary name and the session's owned
        /// process id, or 0 when no session exists.
        /// </summary>
        internal Action<string, int> StartupObserver;

        public Engine(string installRoot, string publicKey, Action<ProgressInfo> report, CancellationToken token,
            Uri fixture = null)
        {
            root = Path.GetFullPath(installRoot); key = publicKey;
            cancel = token; progress = report;
            // A fixture URI replaces the default feed.
            feed = fixture ?? new Uri(Feed);
            if (feed.Scheme != "https" && !(fixture != null && feed.IsLoopback))
                throw new InvalidOperationException("HTTPS gerekli.");
            // The work folder is created at construction, so even a failed run leaves it in place.
            work = Format.PathIn(root, ".update"); Directory.CreateDirectory(work);
        }

        /// <summary>
        /// Clamps the percent to 0..100 (for example 120 becomes 100 and -5 becomes 0), then sends
        /// the same info to the session first and the caller's callback second.
        /// </summary>
        private void Report(string text, int percent)
        {
            var info = new ProgressInfo { text = text, percent = Math.Max(0, Math.Min(100, percent)) };
            if (interactive != null) interactive.Progress(info);
            if (progress != null) progress(info);
        }
        /// <summary>
        /// All work-folder paths go through Format.PathIn relative to work.
        /// </summary>
        private string Work(string p) { return Format.PathIn(work, p); }
        /// <summary>
        /// The returned stream is the lock: FileShare.None makes any second open fail until the
        /// caller disposes it.
        /// </summary>
        private FileStream AcquireUpdateLock()
        {
            try { return new FileStream(Work("update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException x)
            {
                // The low 16 bits of HResult hold the Win32 error; 32 is a sharing violation and
                // 33 a lock violation, both meaning another updater holds the file. Any other IO
                // error is rethrown unchanged.
                int code = x.HResult & 0xFFFF;
                if (code == 32 || code == 33) throw new UpdateAlreadyRunningException();
                throw;
            }
        }
        /// <summary>
        /// Matches processes by name and then by executable path. The separator appended to root
        /// stops a sibling folder such as "C:\Game2" from matching root "C:\Game".
        /// </summary>
        private static bool HasRunningGame(string root)
        {
            // A module path that cannot be read (Win32Exception) aborts with an IOException,
            // because the process might belong to this install; InvalidOperationException, for
            // example from a process that already exited, is ignored.
            foreach (var p in Process.GetProcessesByName("Ralverix.Client"))
                using (p)
                    try { if (p.MainModule.FileName.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true; }
                    catch (System.ComponentModel.Win32Exception) { throw new IOException("Ralverix oyunu açık. İşlem kimliği doğrulanamadı."); }
                    catch (InvalidOperationException) { }
            return false;
        }
        public static void EnsureGameClosed(string root)
        {
            if (HasRunningGame(root)) throw new IOException("Güncelleme için açık Ralverix oyununu kapatın.");
        }
        /// <summary>
        /// Without a session this is just EnsureGameClosed. With one, only the session's own client
        /// may run from root, and any other client from the same folder aborts the commit.
        /// </summary>
        private void RequireDataCommitWindow()
        {
            if (interactive == null) { EnsureGameClosed(root); return; }
            // The session state is checked both before and after the process scan, so a change
            // during the scan is caught.
            interactive.RequireWaiting();
            int owned = interactive.OwnedProcessId;
            foreach (Process p in Process.GetProcessesByName("Ralverix.Client"))
                using (p)
                {
                    try
                    {
                        if (p.Id == owned) continue;
                        if (p.MainModule.FileName.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Başka bir Ralverix penceresi açıldı. Dosya güncellemesi durduruldu.");
                    }
                    catch (System.ComponentModel.Win32Exception) { throw new IOException("Açık istemcinin kimliği doğrulanamadı; dosyalar değiştirilmedi."); }
                    catch (InvalidOperationException) { }
                }
            interactive.RequireWaiting();
        }
        private void ObserveStartup(string boundary)
        {
            if (StartupObserver != null) StartupObserver(boundary, interactive == null ? 0 : interactive.OwnedProcessId);
        }
        /// <summary>
        /// Besides the token, a live session is checked so that a client that closed stops the run.
        /// </summary>
        private void CheckCancellation()
        {
            cancel.ThrowIfCancellationRequested();
            if (interactive != null) interactive.CheckAlive();
        }

        /// <summary>
        /// Redirects are off, so a 3xx reply comes back as a status the callers reject.
        /// Decompression is off so the received byte count equals the archive size, and caching is
        /// off so stale data is never served.
        /// </summary>
        private HttpWebRequest Request(Uri uri, long offset)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            request.UserAgent = "RalverixUpdater/1.0"; request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // For a resume at offset 1000 this asks for bytes 1000 onward; offset 0 requests the
            // whole resource.
            if (offset > 0) request.AddRange(offset);
            return request;
        }
        private string FetchManifest()
        {
            // The tick count makes every manifest URL unique, so no cached copy along the way is
            // reused.
            var request = Request(new Uri(feed, "manifest.json?t=" + DateTime.UtcNow.Ticks), 0);
            // Cancelling the token aborts the request, which makes GetResponse or Read throw.
            using (cancel.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new WebException("Güncelleme listesine erişilemiyor.");
                using (var stream = response.GetResponseStream())
                using (var mem = new MemoryStream())
                {
                    var b = new byte[65536]; int n;
                    while ((n = stream.Read(b, 0, b.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        mem.Write(b, 0, n);
                        // The size is checked after each write, so the body is rejected once it
                        // passes 12 MiB, after at most one extra 64 KiB buffer.
                        if (mem.Length > 12L * 1024 * 1024) throw new InvalidDataException("Liste boyutu sınırı aşıldı.");
                    }
                    return Encoding.UTF8.GetString(mem.ToArray());
                }
            }
        }

        /// <summary>
        /// If a client from root is already open, Run only verifies the running release. Otherwise
        /// the interactive path is tried, and a null from it means the release does not support
        /// in-client startup, so Run is used instead after the lock has been released.
        /// </summary>
        public UpdateResult RunInClient(bool allowOffline, string launchArguments,
            Action<Action<ProgressInfo>, CancellationToken> checkPrerequisites)
        {
            if (HasRunningGame(root)) return Run(allowOffline);
            return RunInteractive(allowOffline, launchArguments, checkPrerequisites) ?? Run(allowOffline);
        }
        private UpdateResult RunInteractive(bool allowOffline, string launchArguments,
            Action<Action<ProgressInfo>, CancellationToken> checkPrerequisites)
        {
            using (AcquireUpdateLock())
                try
                {
                    EnsureGameClosed(root);
                    // Computed before Recover deletes the journal, so the later eligibility and
                    // inventory checks still know that an interrupted update existed.
                    bool recovery = File.Exists(Work("transaction.json")) || File.Exists(Work("committed.json"));
                    Recover();
                    string instPath = Work("installed.json");
                    string instEnv = File.Exists(instPath) ? File.ReadAllText(instPath) : null;
                    Release installed = instEnv == null ? null : Format.Verify(instEnv, key, root);
                    Report("Güncelleme listesi kontrol ediliyor…", 0);
                    string env;
                    try { env = FetchManifest(); }
                    catch (WebException) { cancel.ThrowIfCancellationRequested(); if (!allowOffline || installed == null) throw new IOException("Güncelleme sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin."); env = instEnv; result.offline = true; }
                    Release release = Format.Verify(env, key, root);
                    // A lower version than the installed one is refused unless offline use is
                    // allowed. In that case the installed release is kept and feedBehind later
                    // forbids any repair that would need downloads.
                    if (installed != null && release.version < installed.version)
                    {
                        if (!allowOffline) throw new InvalidDataException("Eski bir güncelleme listesi reddedildi.");
                        env = instEnv; release = installed; result.feedBehind = true;
                    }
                    result.launcher = LauncherLayout.Select(release);
                    result.version = release.version;
                    // Files under GameData are held back for the data phase; everything else is
                    // committed before the client starts.
                    var runtime = release.files.Where(a => !IsGameData(a)).ToList();
                    var dataFiles = release.files.Where(IsGameData).ToList();
                    // Removed files are installed paths missing from the new release, compared
                    // case-insensitively.
                    var removed = installed == null ? new List<Asset>() :
                        installed.files.Where(old => !release.files.Any(a => a.path.Equals(old.path, StringComparison.OrdinalIgnoreCase))).ToList();
                    // The guard session is only allowed when nothing is being removed.
                    bool guardEligible = StartupGuardSession.Eligible(instEnv, env, recovery) && removed.Count == 0;
                    if (guardEligible)
                    {
                        // A failure to start the session here only postpones it. The session is
                        // then created after the runtime commit, at the first attempt.
                        try { LauncherLayout.HideInnerFiles(root, result.launcher); interactive = new InteractiveStartupSession(root, release, progress, cancel); }
                        catch (InvalidDataException) { interactive = null; }
                        catch (IOException) { interactive = null; }
                        catch (UnauthorizedAccessException) { interactive = null; }
                    }
                    // With a session already running, runtime files are neither checked nor
                    // staged. Otherwise they are scanned across 0–15% and staged across 15–20%.
                    var changed = interactive != null ? new List<Asset>() : FindChanged(runtime, 0, 15);
                    RequireRepairSource(changed); CheckStageSpace(changed); StageFiles(changed, 15, 20);
                    const string cfgPath = "Client/Ralverix.Startup.config";
                    var cfgAsset = runtime.SingleOrDefault(a => a.path == cfgPath);
                    // A missing config or one outside 1..4096 bytes returns null, which makes
                    // RunInClient fall back to Run.
                    if (cfgAsset == null || cfgAsset.size < 1 || cfgAsset.size > 4096) return null;
                    // The staged copy is read when the config is being replaced, so the check sees
                    // the version that will be installed.
                    string cfgFile = changed.Contains(cfgAsset) ? Work("stage/" + cfgAsset.path) : Format.PathIn(root, cfgAsset.path, true);
                    if (!InteractiveStartupSession.Supports(release, File.ReadAllText(cfgFile))) return null;

                    // sameRelease means nothing runtime changed or was removed, so the first
                    // attempt needs no transaction at all.
                    bool sameRelease = guardEligible && changed.Count == 0 && removed.Count == 0;
                    // When the GameData inventory is identical and there was no interrupted
                    // update, the first attempt skips the data scan and leaves data checking to
                    // the session.
                    bool singleDataPath = !recovery && SameGameDataInventory(installed, release);
                    bool installedCommitted = false;
                    // Attempt 0 may skip or defer data work. Attempt 1 always begins a transaction
                    // and scans and commits GameData, and it skips the runtime phase when attempt
                    // 0 already completed the installed record.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        bool noDataReplacement = sameRelease && attempt == 0;
                        bool deferData = attempt == 0 && (noDataReplacement || singleDataPath);
                        Transaction transaction = null;
                        try
                        {
                            // Any client from root, including one left from a failed attempt, must
                            // be gone before files are touched.
                            EnsureGameClosed(root);
                            if (!noDataReplacement)
                            {
                                transaction = BeginInteractiveTransaction();
                                if (!installedCommitted)
                                {
                                    CommitInteractivePhase(transaction, changed,
                                        removed.Where(a => !IsGameData(a)).ToList(), false);
                                    ObserveStartup("runtime-committed");
                                }
                            }
                            // Hiding the launcher's inner files always comes before the session is
                            // created.
                            if (interactive == null) { LauncherLayout.HideInnerFiles(root, result.launcher); interactive = new InteractiveStartupSession(root, release, progress, cancel); }
                            if (checkPrerequisites != null) checkPrerequisites(progress, cancel);
                            // The "legacy-window" boundary is reported before Start and the
                            // "frame-presented" boundary after it, depending on whether the
                            // session defers its window.
                            if (!interactive.DeferredWindow) ObserveStartup("legacy-window");
                            interactive.Start(result.launcher, launchArguments, cancel);
                            if (interactive.DeferredWindow)
                            {
                                ObserveStartup("frame-presented");
                                interactive.Reveal(cancel);
                            }
                            ObserveStartup("waiting"); RequireDataCommitWindow();
                            if (!noDataReplacement)
                            {
                                int stagedData = 0;
                                // With deferred data the transaction still completes, holding only
                                // runtime operations, and installed.json is written for the full
                                // release.
                                if (deferData)
                                {
                                    ObserveStartup("data-discovery-deferred");
                                }
                                else
                                {
                                    Report("Oyun dosyaları denetleniyor…", 20);
                                    // Data scan 20–55%, staging 55–90%, then the window is
                                    // rechecked right before the data commit.
                                    var dataChanged = FindChanged(dataFiles, 20, 55);
                                    RequireRepairSource(dataChanged); CheckStageSpace(dataChanged);
                                    StageFiles(dataChanged, 55, 90); CheckCancellation(); RequireDataCommitWindow();
                                    Report("Yerleştiriliyor: doğrulanmış oyun dosyaları…", 92);
                                    CommitInteractivePhase(transaction, dataChanged,
                                        removed.Where(IsGameData).ToList(), true);
                                    ObserveStartup("data-committed");
                                    stagedData = dataChanged.Count;
                                }
                                // Writes installed.json, so a later attempt skips the runtime
                                // phase.
                                CompleteInteractiveTransaction(transaction, env);
                                installedCommitted = true;
                                result.repaired = changed.Count + stagedData;
                                ObserveStartup("installed-committed");
                            }
                            else
                            {
                                ObserveStartup("same-release-ready");
                            }
                            // Cleanup removes stage, backup, the download cache and committed.json
                            // once the install is recorded.
                            CheckCancellation(); RequireDataCommitWindow(); Cleanup();
                            // Read before VerifyAndRelease and Dispose, so the result can still
                            // report the client's process id.
                            int ownedId = interactive.OwnedProcessId;
                            ObserveStartup("before-verify");
                            interactive.VerifyAndRelease(cancel);
                            result.clientProcessId = ownedId;
                            result.launchedInClient = true;
                            // Records whether GameData was left to the session's own verification
                            // instead of a file scan.
                            result.singleDataVerification = deferData;
                            ObserveStartup("released");
                            interactive.Dispose(); interactive = null;
                            return result;
                        }
                        catch (InteractiveVerificationException)
                        {
                            bool userCanceled = interactive != null && interactive.UserCanceled;
                            if (interactive != null) { interactive.Dispose(); interactive = null; }
                            EnsureGameClosed(root); Recover(); cancel.ThrowIfCancellationRequested();
                            if (userCanceled) throw new OperationCanceledException("Ralverix penceresi kapatıldı.");
                            if (!deferData) throw;
                            ObserveStartup("repair-fallback");
                        }
                        catch
                        {
                            if (interactive != null) { interactive.Dispose(); interactive = null; }
                            EnsureGameClosed(root); Recover(); throw;
                        }
                    }
                    throw new IOException("İstemci başlangıcı tamamlanamadı.");
                }
                finally { if (interactive != null) { interactive.Dispose(); interactive = null; } }
        }
        /// <summary>
        /// Paths use forward slashes; the "GameData/" prefix is matched case-insensitively.
        /// </summary>
        private static bool IsGameData(Asset asset)
        {
            return asset.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// True only when both releases list the same non-zero number of GameData files and each
        /// path matches ordinally with equal size and hash. A path that differs only in case counts
        /// as a different file, and an install with no GameData files gives false.
        /// </summary>
        internal static bool SameGameDataInventory(Release installed, Release selected)
        {
            if (installed == null) return false;
            var previous = installed.files.Where(IsGameData).ToDictionary(
                asset => asset.path, StringComparer.Ordinal);
            var current = selected.files.Where(IsGameData).ToList();
            return previous.Count > 0 && previous.Count == current.Count && current.All(asset =>
                previous.TryGetValue(asset.path, out var old) &&
                old.size == asset.size && old.sha256 == asset.sha256);
        }
        /// <summary>
        /// Progress runs from "from" to "to" in proportion to files checked; for example 20..55
        /// with 10 assets reports 34 after the fourth. Missing or mismatched files are returned for
        /// staging.
        /// </summary>
        private List<Asset> FindChanged(List<Asset> assets, int from, int to)
        {
            var changed = new List<Asset>(); int i = 0;
            foreach (var asset in assets)
            {
                CheckCancellation();
                Report("Kontrol: " + asset.path + "  (" + (++i) + "/" + assets.Count + ")", from + i * (to - from) / Math.Max(1, assets.Count));
                if (!Format.Matches(Format.PathIn(root, asset.path, true), asset.size, asset.sha256)) changed.Add(asset);
            }
            return changed;
        }
        /// <summary>
        /// Repairs need a current signed feed, so an offline run or one running behind the feed
        /// cannot fix changed files.
        /// </summary>
        private void RequireRepairSource(List<Asset> changed)
        {
            if (changed.Count == 0) return;
            if (result.offline) throw new IOException("Dosya onarımı gerekli; güncelleme sunucusuna bağlanılamadı. İnternet bağlantısıyla tekrar açın.");
            if (result.feedBehind) throw new IOException("Kurulu sürümde eksik veya bozuk dosya var; onarım için aynı veya daha yeni imzalı web yayını gerekli.");
        }
        private void CheckStageSpace(List<Asset> changed)
        {
            // Each distinct archive is counted once, grouped by its hash, because several chunks
            // can share one archive.
            long download = changed.SelectMany(a => a.chunks).GroupBy(c => c.zipSha256).Sum(g => g.First().zipSize);
            // For example, two 10 MiB files sharing one 3 MiB archive need 20 + 3 + 64 = 87 MiB
            // free on the drive holding root.
            long required = changed.Sum(a => a.size) + download + 64L * 1024 * 1024;
            if (changed.Count > 0 && new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required)
                throw new IOException("Güncelleme için en az " + Format.Bytes(required) + " boş alan gerekli.");
        }
        /// <summary>
        /// The percent is taken before the index is incremented, so three files across 55..90 start
        /// at 55, 66 and 78.
        /// </summary>
        internal void StageFiles(List<Asset> changed, int from, int to)
        {
            int index = 0;
            foreach (var asset in changed)
            { CheckCancellation(); int at = from + index * (to - from) / Math.Max(1, changed.Count);
                Report("Hazırlanıyor: " + asset.path + "  (" + (++index) + "/" + changed.Count + ")", at); Stage(asset, at); }
        }

        public UpdateResult Run(bool allowOffline)
        {
            // The open-client check is taken before the lock. An open client blocks Recover, and
            // with an unfinished journal it aborts the run.
            bool openGame = HasRunningGame(root);
            using (AcquireUpdateLock())
            {
            Report("Güncelleme listesi kontrol ediliyor…", 0);
            bool recover = File.Exists(Work("transaction.json")) || File.Exists(Work("committed.json"));
            if (openGame)
            {
                if (recover) throw new IOException("Yarım güncellemeyi tamamlamak için açık oyunu kapatın.");
            }
            else Recover();
            string instPath = Work("installed.json");
            string instEnv = File.Exists(instPath) ? File.ReadAllText(instPath) : null;
            Release installed = instEnv != null ? Format.Verify(instEnv, key, root) : null;
            string env;
            try { env = FetchManifest(); }
            catch (WebException) { cancel.ThrowIfCancellationRequested(); if (!allowOffline || installed == null) throw new IOException("Güncelleme sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edip tekrar deneyin."); env = instEnv; result.offline = true; }
            Release release = Format.Verify(env, key, root);
            if (installed != null && release.version < installed.version)
            {
                if (!allowOffline) throw new InvalidDataException("Eski bir güncelleme listesi reddedildi.");
                env = instEnv; release = installed; result.feedBehind = true; Report("Web yayını geride; kurulu yeni sürüm doğrulanıyor…", 0);
            }
            result.launcher = LauncherLayout.Select(release);
            result.version = release.version;
            // With a client running from root, nothing is changed and the installed release is
            // only verified.
            if (openGame || HasRunningGame(root)) return VerifyRunningRelease(installed, release);
            // A started guard session is returned through result without scanning files. If none
            // starts and a client appeared meanwhile, only verification is done.
            if (StartupGuardSession.Eligible(instEnv, env, recover))
            {
                var session = StartupGuardSession.TryStart(root, release, progress, cancel);
                if (session != null)
                {
                    result.startupGuard = session;
                    return result;
                }
                if (HasRunningGame(root)) return VerifyRunningRelease(installed, release);
            }

            var changed = new List<Asset>(); int i = 0;
            foreach (var asset in release.files)
            {
                cancel.ThrowIfCancellationRequested();
                // The file check covers 0..35%.
                Report("Kontrol: " + asset.path + "  (" + (++i) + "/" + release.files.Count + ")", i * 35 / release.files.Count);
                if (!Format.Matches(Format.PathIn(root, asset.path, true), asset.size, asset.sha256)) changed.Add(asset);
            }
            // Offline or behind-feed runs stop here if anything would need downloading.
            if (result.offline && changed.Count > 0) throw new IOException("Dosya onarımı gerekli; güncelleme sunucusuna bağlanılamadı. İnternet bağlantısıyla tekrar açın.");
            if (result.feedBehind && changed.Count > 0) throw new IOException("Kurulu sürümde eksik veya bozuk dosya var. Webdeki güncelleme listesi daha eski olduğu için onarım yapılamadı; güncel paketin yayımlanması gerekiyor.");
            var removed = installed == null ? new List<Asset>() :
                installed.files.Where(old => !release.files.Any(a => a.path.Equals(old.path, StringComparison.OrdinalIgnoreCase))).ToList();
            long download = changed.SelectMany(a => a.chunks).GroupBy(c => c.zipSha256).Sum(g => g.First().zipSize);
            long required = changed.Sum(a => a.size) + download + 64L * 1024 * 1024;
            if (changed.Count > 0 && new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace < required) throw new IOException("Güncelleme için en az " + Format.Bytes(required) + " boş alan gerekli.");
            i = 0;
            foreach (var asset in changed)
            { cancel.ThrowIfCancellationRequested(); Report("Hazırlanıyor: " + asset.path + "  (" + (++i) + "/" + changed.Count + ")", 35 + (i - 1) * 55 / changed.Count); Stage(asset, 35 + (i - 1) * 55 / changed.Count); }
            cancel.ThrowIfCancellationRequested();
            // Checked once more right before files are swapped, since staging can take long.
            EnsureGameClosed(root);
            Report("Doğrulanmış dosyalar yerleştiriliyor…", 93);
            // Commit writes installed.json, then temporary trees are cleared and the launcher's
            // inner files hidden.
            Commit(changed, removed, env); result.repaired = changed.Count; Cleanup(); LauncherLayout.HideInnerFiles(root, result.launcher);
            Report(result.feedBehind ? "Kurulu yeni sürüm doğrulandı. Oyun açılıyor…" : result.offline ? "Sunucuya ulaşılamadı; mevcut dosyalar doğrulandı." : "Oyun dosyaları güncel.", 100);
            return result;
        }
        }
        // Open game processes may keep their imported files locked during startup.
        // Validate the already-installed release exactly, then let launch coordination proceed.
        private UpdateResult VerifyRunningRelease(Release installed, Release release)
        {
            // The running install must be the same version with the same file count and identical
            // size and hash for every path. Otherwise a new install would need the clients closed.
            if (installed == null || installed.version != release.version || installed.files.Count != release.files.Count)
                throw new IOException("Yeni sürümü kurmak için açık Ralverix oyunlarını kapatın.");
            var old = installed.files.ToDictionary(a => a.path, StringComparer.OrdinalIgnoreCase);
            foreach (var asset in release.files)
                if (!old.TryGetValue(asset.path, out var current) || current.sha256 != asset.sha256 || current.size != asset.size)
                    throw new IOException("Sürüm dosyaları değişti. Güncelleme için açık oyunları kapatın.");
            // Keys drop the 9-character "GameData/" prefix to match the lease's entry names.
            var manifest = release.files.Where(a => a.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(a => a.path.Substring(9), a => a.sha256, StringComparer.OrdinalIgnoreCase);
            var exe = release.files.SingleOrDefault(a => a.path.Equals("Client/Ralverix.Client.exe", StringComparison.OrdinalIgnoreCase));
            var dll = release.files.SingleOrDefault(a => a.path.Equals("Client/Ralverix.Client.dll", StringComparison.OrdinalIgnoreCase));
            // A lease is only tried when the release lists both the client exe and dll, and
            // TryOpen can still return null.
            using (var opened = exe == null || dll == null ? null : VerifiedDataLease.TryOpen(
                Path.Combine(root, "GameData"), manifest, Path.Combine(root, "Client"),
                exe.sha256, dll.sha256))
            {
                // Without reuse, leasedSizes stays empty and every file is hashed from disk.
                bool reuse = opened != null && opened.TryReuse(cancel, 0, 0, 1500);
                var leasedSizes = reuse ? opened.Entries.ToDictionary(
                    e => e.Name, e => e.Stream.Length, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string,long>();
                int i = 0;
                foreach (var asset in release.files)
                {
                    cancel.ThrowIfCancellationRequested();
                    long leasedSize;
                    // A GameData file is trusted from the lease when the lease holds an entry of
                    // the manifest size; all other files are hashed.
                    bool leased = reuse && asset.path.StartsWith("GameData/", StringComparison.OrdinalIgnoreCase) &&
                        leasedSizes.TryGetValue(asset.path.Substring(9), out leasedSize) && leasedSize == asset.size;
                    if (!leased && !Format.Matches(Format.PathIn(root, asset.path, true), asset.size, asset.sha256))
                        throw new IOException("Dosya onarımı gerekli. Önce açık Ralverix oyunlarını kapatın.");
                    Report(reuse ? "Açık istemcinin doğrulanmış veri kilitleri kullanılıyor…" : "Kontrol: " + asset.path, ++i * 100 / release.files.Count);
                }
                Report("Güncel sürüm doğrulandı. Ek istemci açılıyor…", 100);
                return result;
            }
        }
        /// <summary>
        /// Builds the file in stage/ chunk by chunk, in manifest order. A stage copy that already
        /// matches is kept, so an interrupted run resumes here.
        /// </summary>
        private void Stage(Asset asset, int percent)
        {
            string output = Work("stage/" + asset.path);
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            string current = Format.PathIn(root, asset.path, true);
            if (Format.Matches(output, asset.size, asset.sha256)) return;
            using (var outFile = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var old = File.Exists(current) ? File.OpenRead(current) : null)
            {
                long written = 0;
                foreach (var chunk in asset.chunks)
                {
                    CheckCancellation(); byte[] data = null;
                    // A chunk is read from the installed file at the same offset when the old file
                    // is long enough. For example, with chunks of 8, 8 and 4 MiB where only the
                    // middle differs, the first and last come from disk and only the middle is
                    // fetched.
                    if (old != null && old.Length >= written + chunk.size)
                    {
                        old.Position = written; var b = new byte[chunk.size]; ReadExact(old, b);
                        if (Format.Hash(b) == chunk.sha256) data = b;
                    }
                    if (data == null)
                    {
                        Report("İndiriliyor: " + asset.path + " – " + Format.Bytes(result.bytes), percent);
                        data = GetChunk(chunk);
                    }
                    outFile.Write(data, 0, data.Length); written += data.Length;
                }
                // The data is flushed to disk before the whole file's size and hash are checked.
                outFile.Flush(true);
            }
            if (!Format.Matches(output, asset.size, asset.sha256)) throw new InvalidDataException("Dosya doğrulanamadı: " + asset.path);
        }
        /// <summary>
        /// Read may return fewer bytes than asked, so it loops; a zero read before the buffer is
        /// full throws EndOfStreamException.
        /// </summary>
        private static void ReadExact(Stream stream, byte[] b)
        {
            int offset = 0;
            while (offset < b.Length) { int r = stream.Read(b, offset, b.Length - offset); if (r == 0) throw new EndOfStreamException(); offset += r; }
        }
        /// <summary>
        /// Cache files are named by the chunk's content hash but validated by archive size and
        /// hash; an invalid cache file is deleted and downloaded again.
        /// </summary>
        private byte[] GetChunk(Chunk chunk)
        {
            string cached = Work("cache/" + chunk.sha256 + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            if (!Format.Matches(cached, chunk.zipSize, chunk.zipSha256))
            {
                if (File.Exists(cached)) File.Delete(cached);
                Download(chunk, cached); result.downloaded++;
            }
            using (var fs = File.OpenRead(cached)) using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // The archive must hold exactly one entry named "data" whose length is the chunk
                // size.
                if (zip.Entries.Count != 1 || zip.Entries[0].FullName != "data" || zip.Entries[0].Length != chunk.size)
                    throw new InvalidDataException("Geçersiz ZIP içeriği.");
                using (var s = zip.Entries[0].Open())
                {
                    var b = new byte[chunk.size]; ReadExact(s, b);
                    // A further byte after the expected length, or a hash mismatch, rejects the
                    // chunk.
                    if (s.ReadByte() != -1 || Format.Hash(b) != chunk.sha256) throw new InvalidDataException("ZIP içeriği doğrulanamadı.");
                    return b;
                }
            }
        }
        /// <summary>
        /// Downloads into "&lt;destination&gt;.part" and retries up to 3 times, resuming from the
        /// partial length. Only a fully verified archive is moved to the cache name.
        /// </summary>
        private void Download(Chunk chunk, string destination)
        {
            string partial = destination + ".part";
            for (int attempt = 0; attempt < 3; attempt++)
            {
                CheckCancellation();
                try
                {
                    long start = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                    // A partial file that is already complete and valid is moved without a
                    // request.
                    if (start == chunk.zipSize && Format.Matches(partial, chunk.zipSize, chunk.zipSha256)) { File.Move(partial, destination); break; }
                    // A partial that is full size but invalid, or larger than expected, is
                    // discarded and the download restarts from 0.
                    if (start >= chunk.zipSize) { File.Delete(partial); start = 0; }
                    var request = Request(new Uri(feed, chunk.zip), start);
                    using (cancel.Register(request.Abort))
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // A resume counts only when bytes were requested from an offset and the
                        // reply is 206. A 200 reply means a full body, so the partial file is
                        // recreated from zero.
                        bool resumed = start > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                        if (response.StatusCode != HttpStatusCode.OK && !resumed) throw new WebException("İndirme yanıtı geçersiz.");
                        // The range must match exactly; for start 1000 and size 5000 it must read
                        // "bytes 1000-4999/5000".
                        if (resumed && !string.Equals(response.Headers["Content-Range"], "bytes " + start + "-" + (chunk.zipSize - 1) + "/" + chunk.zipSize, StringComparison.Ordinal))
                            throw new InvalidDataException("İndirme devam aralığı uyuşmuyor.");
                        long total = resumed ? start : 0;
                        // The declared length must equal the remaining bytes, here 4000 in that
                        // example.
                        if (response.ContentLength >= 0 && response.ContentLength != chunk.zipSize - total)
                            throw new InvalidDataException("İndirme boyutu uyuşmuyor.");
                        using (var stream = response.GetResponseStream())
                        using (var file = new FileStream(partial, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var b = new byte[131072]; int n;
                            while ((n = stream.Read(b, 0, b.Length)) > 0)
                            {
                                CheckCancellation();
                                total += n; result.bytes += n;
                                if (total > chunk.zipSize) throw new InvalidDataException("İndirme boyutu aşıldı.");
                                file.Write(b, 0, n);
                            }
                            file.Flush(true);
                        }
                        // A short body keeps the partial file, and the next attempt resumes from
                        // its new length.
                        if (total != chunk.zipSize) throw new IOException("Paket indirmesi tamamlanamadı; kalan bölüm yeniden denenecek.");
                    }
                    if (!Format.Matches(partial, chunk.zipSize, chunk.zipSha256)) { File.Delete(partial); throw new IOException("İndirilen paket doğrulanamadı."); }
                    File.Move(partial, destination); break;
                }
                catch (Exception ex)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Only IOException and WebException are retried. InvalidDataException is not
                    // an IOException, so size and range mismatches fail at once. Waits of 500 ms
                    // and then 1000 ms end early when the token is cancelled.
                    if (!(ex is IOException || ex is WebException) || attempt == 2) throw;
                    if (cancel.WaitHandle.WaitOne(500 * (attempt + 1))) cancel.ThrowIfCancellationRequested();
                }
            }
        }
        /// <summary>
        /// Journal schema for transaction.json. Once done is true, Recover rolls forward from
        /// committed.json instead of rolling back.
        /// </summary>
        public sealed class Transaction { public bool done; public List<Operation> operations = new List<Operation>(); }
        /// <summary>
        /// existed records whether the target was present before the commit, so rollback knows
        /// whether to restore a backup or delete a new file. remove marks a deletion made by moving
        /// the file into backup.
        /// </summary>
        public sealed class Operation { public string path; public bool existed; public bool remove; }

        /// <summary>
        /// Refuses to start while a journal exists, clears old backups, and writes an empty journal
        /// before any file moves, so an interruption always leaves something for Recover.
        /// </summary>
        internal Transaction BeginInteractiveTransaction()
        {
            CheckCancellation(); EnsureGameClosed(root);
            if (File.Exists(Work("transaction.json"))) throw new IOException("Önceki güncelleme kaydı henüz kapatılmadı.");
            RemoveTempTree("backup"); var transaction = new Transaction();
            Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
            return transaction;
        }
        /// <summary>
        /// Validates the whole phase before touching files: every path goes through Format.PathIn,
        /// its GameData status must match dataOnly, and no path may appear twice across phases,
        /// since planned is seeded from earlier operations.
        /// </summary>
        internal void CommitInteractivePhase(Transaction transaction, List<Asset> changed, List<Asset> remove, bool dataOnly)
        {
            CheckCancellation();
            if (transaction == null || transaction.done || !File.Exists(Work("transaction.json"))) throw new InvalidDataException("Geçersiz güncelleme işlemi.");
            var planned = new HashSet<string>(transaction.operations.Select(o => o.path), StringComparer.OrdinalIgnoreCase);
            var ops = new List<Operation>();
            foreach (var asset in changed.Concat(remove))
            {
                Format.PathIn(root, asset.path, true);
                if (IsGameData(asset) != dataOnly || !planned.Add(asset.path)) throw new InvalidDataException("Güncelleme aşamasının dosya sınırı aşıldı.");
            }
            foreach (var asset in changed)
            {
                CheckCancellation();
                if (!Format.Matches(Work("stage/" + asset.path), asset.size, asset.sha256)) throw new InvalidDataException("Hazırlanmış dosya doğrulanamadı: " + asset.path);
                ops.Add(new Operation { path = asset.path, existed = File.Exists(Format.PathIn(root, asset.path, true)) });
            }
            // An obsolete file is removed only while it still matches its old size and hash;
            // otherwise it is left in place.
            foreach (var asset in remove)
                if (Format.Matches(Format.PathIn(root, asset.path, true), asset.size, asset.sha256)) ops.Add(new Operation { path = asset.path, existed = true, remove = true });
            // The data phase allows the session's own client, while the runtime phase requires all
            // clients from root to be closed.
            if (dataOnly) RequireDataCommitWindow(); else EnsureGameClosed(root);
            transaction.operations.AddRange(ops);
            // The operations are journaled before any file is moved, so Recover can undo every
            // step that might have started.
            Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));

            foreach (var op in ops)
            {
                CheckCancellation(); if (dataOnly) RequireDataCommitWindow(); else EnsureGameClosed(root);
                string target = Format.PathIn(root, op.path, true), backup = Work("backup/" + op.path), staged = Work("stage/" + op.path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)); Directory.CreateDirectory(Path.GetDirectoryName(backup));
                // File.Replace swaps the staged file in and keeps the old one in backup; new files
                // are moved from stage, and removals go to backup.
                if (op.existed)
                {
                    if (op.remove) File.Move(target, backup);
                    else File.Replace(staged, target, backup);
                }
                else File.Move(staged, target);
                ObserveStartup(dataOnly ? "data-file-committed" : "runtime-file-committed");
            }
        }
        /// <summary>
        /// The order is what makes recovery possible: committed.json is written before done is
        /// journaled, and installed.json after it. An interruption before done rolls back, and one
        /// after it rolls forward.
        /// </summary>
        internal void CompleteInteractiveTransaction(Transaction transaction, string envelope)
        {
            CheckCancellation();
            if (transaction == null || transaction.done) throw new InvalidDataException("Geçersiz güncelleme işlemi.");
            RequireDataCommitWindow(); Format.Verify(envelope, key, root);
            Format.AtomicText(Work("committed.json"), envelope);
            transaction.done = true;
            Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
            Format.AtomicText(Work("installed.json"), envelope);
            File.Delete(Work("transaction.json"));
        }
        /// <summary>
        /// Non-interactive commit with the same journal format and order. Any failure rolls back
        /// through Recover and rethrows.
        /// </summary>
        private void Commit(List<Asset> changed, List<Asset> remove, string envelope)
        {
            RemoveTempTree("backup");
            var ops = new List<Operation>();
            foreach (var asset in changed) ops.Add(new Operation { path = asset.path, existed = File.Exists(Format.PathIn(root, asset.path, true)) });
            foreach (var asset in remove)
            {
                string target = Format.PathIn(root, asset.path, true);
                if (Format.Matches(target, asset.size, asset.sha256))
                    ops.Add(new Operation { path = asset.path, existed = true, remove = true });
            }
            var transaction = new Transaction { operations = ops };
            Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
            try
            {
                foreach (var op in ops)
                {
                    string target = Format.PathIn(root, op.path, true), backup = Work("backup/" + op.path), staged = Work("stage/" + op.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)); Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    if (op.existed)
                    {
                        if (op.remove) File.Move(target, backup);
                        else File.Replace(staged, target, backup);
                    }
                    else File.Move(staged, target);
                }
                Format.AtomicText(Work("committed.json"), envelope);
                transaction.done = true;
                Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
                Format.AtomicText(Work("installed.json"), envelope);
                File.Delete(Work("transaction.json"));
            }
            catch { Recover(); throw; }
        }
        internal void Recover()
        {
            string txPath = Work("transaction.json");
            if (!File.Exists(txPath)) return;
            // A journal always exists at this point because the method returned early without one.
            var transaction = Format.Json().Deserialize<Transaction>(File.ReadAllText(txPath));
            if (transaction.done)
            {
                string envelope = File.ReadAllText(Work("committed.json"));
                Format.Verify(envelope, key, root);
                Format.AtomicText(Work("installed.json"), envelope);
            }
            else
            {
                // Undo runs from the last operation to the first. A backup that exists means the
                // step ran, so it is restored over the target. A new file is deleted only when its
                // staged copy is gone, because that shows the move happened.
                foreach (var op in transaction.operations.AsEnumerable().Reverse())
                {
                    string target = Format.PathIn(root, op.path, true), backup = Work("backup/" + op.path), staged = Work("stage/" + op.path);
                    if (op.existed && File.Exists(backup)) { if (File.Exists(target)) File.Delete(target); File.Move(backup, target); }
                    else if (!op.existed && !File.Exists(staged) && File.Exists(target)) File.Delete(target);
                }
            }
            // After a rollback the download cache is kept, so a retry can reuse the downloaded
            // archives.
            File.Delete(txPath); Cleanup(!transaction.done);
        }
        /// <summary>
        /// Also deletes committed.json, which is only needed while a journal might still be rolled
        /// forward.
        /// </summary>
        private void Cleanup(bool keepDownloadCache = false)
        {
            foreach (var folder in keepDownloadCache ? new[] { "backup", "stage" } : new[] { "backup", "stage", "cache" }) RemoveTempTree(folder);
            if (File.Exists(Work("committed.json"))) File.Delete(Work("committed.json"));
        }
        /// <summary>
        /// The whole tree is walked through CheckTempTree before the recursive delete, so a failing
        /// Format.PathIn check stops the delete before anything is removed.
        /// </summary>
        private void RemoveTempTree(string folder)
        {
            string tree = Work(folder);
            if (!Directory.Exists(tree)) return;
            CheckTempTree(tree);
            Directory.Delete(tree, true);
        }
        private void CheckTempTree(string directory)
        {
            foreach (string path in Directory.GetFileSystemEntries(directory))
            {
                // Builds each entry's path relative to work by stripping the work prefix and
                // separator, then converts backslashes to forward slashes before the PathIn check.
                Format.PathIn(work, path.Substring(work.Length + 1).Replace('\\', '/'), false);
                if (Directory.Exists(path)) CheckTempTree(path);
            }
        }
    }
}
