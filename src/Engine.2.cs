using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Ralverix.Security;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ralverix.Update {
    public sealed class Engine {
        public const int ChunkSize = 8 * 1024 * 1024;
        public const string Feed = "https://updates.example/client/";
        readonly string root, key, work;
        readonly System.Uri feed;
        readonly System.Threading.CancellationToken cancel;
        readonly System.Action<ProgressInfo> progress;
        readonly UpdateResult result = new UpdateResult();
        InteractiveStartupSession interactive;
        internal System.Action<string, int> StartupObserver;

        public Engine(string installRoot, string publicKey,
            System.Action<ProgressInfo> report, CancellationToken token,
            System.Uri fixture = null) {
            root = Path.GetFullPath(installRoot);
            key = publicKey; cancel = token; progress = report;
            feed = fixture ?? new System.Uri(Feed);
            // Plain HTTP is accepted only for an injected fixture address on loopback; the default
            // feed must be HTTPS.
            if (feed.Scheme != Uri.UriSchemeHttps &&
                (fixture == null || !feed.IsLoopback)) {
                throw new System.InvalidOperationException("HTTPS gerekli.");
            }
            work = Format.PathIn(root, ".update", false);
            Directory.CreateDirectory(work);
        }

        void Report(string text, int percent) {
            ProgressInfo info = new ProgressInfo {
                text = text, percent = System.Math.Max(0,
                    System.Math.Min(100, percent))
            };
            if (interactive != null) interactive.Progress(info);
            if (progress != null) progress(info);
        }
        string Work(string p) { return Format.PathIn(work, p, false); }

        static bool HasRunningGame(string root) {
            foreach (Process process in
                Process.GetProcessesByName("Ralverix.Client")) {
                using (process) {
                    try {
                        // The trailing backslash keeps a sibling folder from matching. For
                        // example, a client under "C:\Games\Ralverix2" is not taken as running from
                        // root "C:\Games\Ralverix".
                        if (process.MainModule.FileName.StartsWith(
                            System.IO.Path.GetFullPath(root).TrimEnd('\\') +
                            "\\", System.StringComparison.OrdinalIgnoreCase))
                            return true;
                    } catch (Win32Exception) {
                        throw new IOException(
                            "Ralverix oyunu açık. İşlem kimliği doğrulanamadı.");
                    } catch (System.InvalidOperationException) { }
                }
            }
            return false;
        }
        public static void EnsureGameClosed(string root) {
            if (HasRunningGame(root)) throw new IOException(
                "Güncelleme için açık Ralverix oyununu kapatın.");
        }
        void RequireDataCommitWindow() {
            if (interactive == null) { EnsureGameClosed(root); return; }
            interactive.RequireWaiting();
            int owned = interactive.OwnedProcessId;
            foreach (Process process in
                Process.GetProcessesByName("Ralverix.Client")) {
                using (process) {
                    try {
                        // The client this updater started itself is allowed to run during the data
                        // commit; any other client under root stops the commit.
                        if (process.Id == owned) continue;
                        if (process.MainModule.FileName.StartsWith(
                                System.IO.Path.GetFullPath(root).TrimEnd('\\') +
                                "\\", System.StringComparison.OrdinalIgnoreCase))
                            throw new IOException(
                                "Başka bir Ralverix penceresi açıldı. " +
                                "Dosya güncellemesi durduruldu.");
                    } catch (Win32Exception) {
                        throw new IOException(
                            "Açık istemcinin kimliği doğrulanamadı; " +
                            "dosyalar değiştirilmedi.");
                    } catch (System.InvalidOperationException) { }
                }
            }
            // The owned client is checked again after the scan, so it cannot close unnoticed while
            // the other processes are being examined.
            interactive.RequireWaiting();
        }
        void ObserveStartup(string boundary) {
            if (StartupObserver != null)
                StartupObserver(boundary,
                    interactive == null ? 0 : interactive.OwnedProcessId);
        }
        void CheckCancellation() {
            cancel.ThrowIfCancellationRequested();
            if (interactive != null) interactive.CheckAlive();
        }
        HttpWebRequest Request(Uri uri, long offset) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed. A redirect response is not 200, so it fails the status
            // check.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000; request.ReadWriteTimeout = 20000;
            request.UserAgent = "RalverixUpdater/1.0";
            request.AutomaticDecompression = DecompressionMethods.None;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            if (offset > 0) request.AddRange(offset);
            return request;
        }

        string FetchManifest() {
            HttpWebRequest request = Request(new Uri(feed,
                "manifest.json?t=" + DateTime.UtcNow.Ticks), 0);
            using (CancellationTokenRegistration ignored =
                cancel.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)
                request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException(
                        "Güncelleme listesine erişilemiyor.");
                using (Stream source = response.GetResponseStream())
                using (MemoryStream destination = new MemoryStream()) {
                    byte[] b = new byte[65536]; int n;
                    while ((n = source.Read(b, 0, b.Length)) > 0) {
                        cancel.ThrowIfCancellationRequested();
                        destination.Write(b, 0, n);
                        // Manifest downloads are capped at 12 MiB.
                        if (destination.Length > 12 * 1024 * 1024)
                            throw new InvalidDataException(
                                "Liste boyutu sınırı aşıldı.");
                    }
                    return System.Text.Encoding.UTF8.GetString(
                        destination.ToArray());
                }
            }
        }

        public UpdateResult RunInClient(bool allowOffline,
            string launchArguments,
            System.Action<System.Action<ProgressInfo>,
                CancellationToken> checkPrerequisites) {
            // If a client is already open, updating while the game runs is not possible here, so
            // the plain path verifies the running release instead.
            if (HasRunningGame(root)) return Run(allowOffline);
            UpdateResult proven =
                RunInteractive(allowOffline, launchArguments,
                    checkPrerequisites);
            // A null result means the interactive start was not possible for this release, so a
            // normal full update runs instead.
            return proven ?? Run(allowOffline);
        }

        UpdateResult RunInteractive(bool allowOffline,
            string launchArguments,
            System.Action<System.Action<ProgressInfo>,
                CancellationToken> checkPrerequisites) {
            using (new FileStream(Work("update.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None)) {
                try {
                    EnsureGameClosed(root);
                    // This is recorded before Recover, because Recover deletes the evidence of an
                    // unfinished update.
                    bool issue = File.Exists(Work("transaction.json")) ||
                        File.Exists(Work("committed.json"));
                    Recover();
                    string installedPath = Work("installed.json");
                    string installed = File.Exists(installedPath) ?
                        File.ReadAllText(installedPath) : null;
                    Release installedRelease = installed == null ? null :
                        Format.Verify(installed, key, root);
                    Report("Güncelleme listesi kontrol ediliyor…", 0);
                    string envelope;
                    try { envelope = FetchManifest(); }
                    catch (WebException) {
                        cancel.ThrowIfCancellationRequested();
                        if (!allowOffline || installedRelease == null) throw
                            new IOException(
                                "Güncelleme sunucusuna ulaşılamadı. " +
                                "İnternet bağlantısını kontrol edip tekrar deneyin.");
                        envelope = installed; result.offline = true;
                    }
                    Release release = Format.Verify(envelope, key, root);
                    // A signed list older than the installed one is refused. Offline mode keeps
                    // the installed release, but repairs are then blocked.
                    if (installedRelease != null && release.version <
                        installedRelease.version) {
                        if (!allowOffline) throw
                            new InvalidDataException(
                                "Eski bir güncelleme listesi reddedildi.");
                        envelope = installed;
                        release = installedRelease;
                        result.feedBehind = true;
                    }
                    result.launcher = LauncherLayout.Select(release);
                    result.version = release.version;
                    List<Asset> runtime = release.files.Where(
                        a => !IsGameData(a)).ToList();
                    List<Asset> data = release.files.Where(
                        IsGameData).ToList();
                    List<Asset> stale = installedRelease == null ?
                        new List<Asset>() :
                        installedRelease.files.Where(old =>
                            !release.files.Any(a => a.path.Equals(old.path,
                            StringComparison.OrdinalIgnoreCase))).ToList();
                    bool eligible = StartupGuardSession.Eligible(
                        installed, envelope, issue) && stale.Count == 0;
                    if (eligible) {
                        try {
                            LauncherLayout.HideInnerFiles(
                                root, result.launcher);
                            interactive = new InteractiveStartupSession(
                                root, release, progress, cancel);
                        } catch (InvalidDataException) {
                            interactive = null;
                        } catch (IOException) { interactive = null;
                        } catch (UnauthorizedAccessException)
                        { interactive = null; }
                    }
                    // Once a startup session exists, the runtime files are not rechecked here.
                    // Their check is deferred to the session's verification.
                    List<Asset> changed = interactive != null ?
                        new List<Asset>() :
                        FindChanged(runtime, 0, 15);
                    RequireRepairSource(changed);
                    CheckStageSpace(changed);
                    StageFiles(changed, 15, 20);
                    Asset startupConfig = runtime.SingleOrDefault(a =>
                        a.path == "Client/Ralverix.Startup.config");
                    // The startup config must exist and be 1 to 4096 bytes; otherwise the
                    // interactive path is abandoned.
                    if (startupConfig == null ||
                        startupConfig.size < 1 ||
                        startupConfig.size > 4096) return null;
                    // A changed config is read from its staged copy, because the installed one is
                    // about to be replaced.
                    string configSource = changed.Contains(startupConfig) ?
                        Work("stage/" + startupConfig.path) :
                        Format.PathIn(root, startupConfig.path, true);
                    if (!InteractiveStartupSession.Supports(release,
                        File.ReadAllText(configSource))) return null;
                    bool noRuntimeWork = StartupGuardSession.Eligible(
                            installed, envelope, issue) &&
                        changed.Count == 0 && stale.Count == 0;
                    // The first attempt may skip all file work when the same release is installed.
                    // If verification then fails, the second attempt runs the full check and
                    // commit.
                    for (int attempt = 0; attempt < 2; attempt++) {
                        bool dataOnly = noRuntimeWork && attempt == 0;
                        Transaction transaction = null;
                        try {
                            EnsureGameClosed(root);
                            if (!dataOnly) {
                                transaction = BeginInteractiveTransaction();
                                CommitInteractivePhase(transaction,
                                    changed,
                                    stale.Where(a => !IsGameData(a)).ToList(),
                                    false);
                                ObserveStartup("runtime-committed");
                            }
                            if (interactive == null) {
                                LauncherLayout.HideInnerFiles(
                                    root, result.launcher);
                                interactive = new InteractiveStartupSession(
                                    root, release, progress, cancel);
                            }
                            if (checkPrerequisites != null)
                                checkPrerequisites(progress, cancel);
                            interactive.Start(result.launcher,
                                launchArguments, cancel);
                            ObserveStartup("waiting");
                            RequireDataCommitWindow();
                            if (!dataOnly) {
                                Report("Oyun dosyaları denetleniyor…", 20);
                                List<Asset> changedData = FindChanged(
                                    data, 20, 55);
                                RequireRepairSource(changedData);
                                CheckStageSpace(changedData);
                                StageFiles(changedData, 55, 90);
                                CheckCancellation();
                                RequireDataCommitWindow();
                                Report(
                                    "Yerleştiriliyor: doğrulanmış oyun dosyaları…",
                                    92);
                                CommitInteractivePhase(transaction,
                                    changedData,
                                    stale.Where(IsGameData).ToList(), true);
                                ObserveStartup("data-committed");
                                CompleteInteractiveTransaction(
                                    transaction, envelope);
                                result.repaired = changed.Count +
                                    changedData.Count;
                                ObserveStartup("installed-committed");
                            } else ObserveStartup("same-release-ready");
                            CheckCancellation();
                            RequireDataCommitWindow();
                            Cleanup();
                            int processId = interactive.OwnedProcessId;
                            ObserveStartup("before-verify");
                            interactive.VerifyAndRelease(cancel);
                            result.clientProcessId = processId;
                            result.launchedInClient = true;
                            result.singleDataVerification = dataOnly;
                            ObserveStartup("released");
                            interactive.Dispose(); interactive = null;
                            return result;
                        } catch (InteractiveVerificationException) {
                            bool userCanceled = interactive != null &&
                                interactive.UserCanceled;
                            if (interactive != null) {
                                interactive.Dispose(); interactive = null;
                            }
                            // Any half-applied transaction is rolled back before the error or
                            // retry continues.
                            EnsureGameClosed(root); Recover();
                            cancel.ThrowIfCancellationRequested();
                            if (userCanceled)
                                throw new System.OperationCanceledException(
                                    "Ralverix penceresi kapatıldı.");
                            // A verification failure after real file work is not retried.
                            if (!dataOnly) throw;
                            ObserveStartup("repair-fallback");
                            noRuntimeWork = false;
                        } catch {
                            if (interactive != null) {
                                interactive.Dispose(); interactive = null;
                            }
                            EnsureGameClosed(root); Recover(); throw;
                        }
                    }
                    throw new IOException("İstemci başlangıcı tamamlanamadı.");
                }
                finally {
                    if (interactive != null) {
                        interactive.Dispose(); interactive = null;
                    }
                }
            }
        }
        static bool IsGameData(Asset asset) {
            return asset.path.StartsWith("GameData/",
                StringComparison.OrdinalIgnoreCase);
        }

        List<Asset> FindChanged(List<Asset> assets, int from, int to) {
            List<Asset> changed = new List<Asset>(); int index = 0;
            foreach (Asset a in assets) {
                CheckCancellation();
                // With from 20, to 55 and 10 assets, the fourth asset reports 20 + 4 * 35 / 10 =
                // 34.
                Report("Kontrol: " + a.path + "  (" + (++index) + "/" +
                    assets.Count + ")", from + index * (to - from) /
                    System.Math.Max(1, assets.Count));
                if (!Format.Matches(Format.PathIn(root, a.path, true),
                    a.size, a.sha256)) changed.Add(a);
            }
            return changed;
        }

        void RequireRepairSource(List<Asset> changed) {
            if (changed.Count == 0) return;
            if (result.offline) throw new IOException(
                "Dosya onarımı gerekli; güncelleme sunucusuna bağlanılamadı. " +
                "İnternet bağlantısıyla tekrar açın.");
            if (result.feedBehind) throw new IOException(
                "Kurulu sürümde eksik veya bozuk dosya var; onarım için " +
                "aynı veya daha yeni imzalı web yayını gerekli.");
        }

        void CheckStageSpace(List<Asset> changed) {
            // Chunks shared between files are counted once by zip hash. For example, 100 MiB of
            // files plus 40 MiB of unique zips needs 204 MiB, including a 64 MiB margin.
            long chunks = changed.SelectMany(a => a.chunks).GroupBy(
                c => c.zipSha256).Sum(g => g.First().zipSize);
            long needed = changed.Sum(a => a.size) + chunks + 64L * 1024 * 1024;
            if (changed.Count > 0 && new DriveInfo(Path.GetPathRoot(root))
                .AvailableFreeSpace < needed) throw new IOException(
                    "Güncelleme için en az " + Format.Bytes(needed) +
                    " boş alan gerekli.");
        }

        void StageFiles(List<Asset> changed, int from, int to) {
            int index = 0;
            foreach (Asset asset in changed) {
                CheckCancellation();
                // The percentage is computed before the index is incremented, so the first file
                // reports exactly from.
                int percent = from + index * (to - from) /
                    System.Math.Max(1, changed.Count);
                Report("Hazırlanıyor: " + asset.path + "  (" +
                    (++index) + "/" + changed.Count + ")", percent);
                Stage(asset, percent);
            }
        }

        public UpdateResult Run(bool allowOffline) {
            bool runningAtStart = HasRunningGame(root);
            using (new FileStream(Work("update.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None)) {
                Report("Güncelleme listesi kontrol ediliyor…", 0);
                bool issue = File.Exists(Work("transaction.json")) ||
                    File.Exists(Work("committed.json"));
                // An unfinished update cannot be recovered while the game holds the files.
                if (runningAtStart && issue) throw new IOException(
                    "Yarım güncellemeyi tamamlamak için açık oyunu kapatın.");
                if (!runningAtStart) Recover();
                string installedPath = Work("installed.json");
                string installed = File.Exists(installedPath) ?
                    File.ReadAllText(installedPath) : null;
                Release installedRelease = installed == null ? null :
                    Format.Verify(installed, key, root);
                string envelope;
                try { envelope = FetchManifest(); }
                catch (WebException) {
                    cancel.ThrowIfCancellationRequested();
                    if (!allowOffline || installedRelease == null) throw new IOException(
                        "Güncelleme sunucusuna ulaşılamadı. " +
                        "İnternet bağlantısını kontrol edip tekrar deneyin.");
                    envelope = installed; result.offline = true;
                }
                Release release = Format.Verify(envelope, key, root);
                if (installedRelease != null &&
                    release.version < installedRelease.version) {
                    if (!allowOffline) throw
                        new InvalidDataException(
                            "Eski bir güncelleme listesi reddedildi.");
                    envelope = installed; release = installedRelease;
                    result.feedBehind = true;
                    Report("Web yayını geride; kurulu yeni sürüm doğrulanıyor…", 0);
                }
                result.launcher = LauncherLayout.Select(release);
                result.version = release.version;
                // A client that started during the checks also switches to verify-only mode.
                if (runningAtStart || HasRunningGame(root))
                    return VerifyRunningRelease(installedRelease, release);
                if (StartupGuardSession.Eligible(installed, envelope, issue)) {
                    StartupGuardSession guard =
                        StartupGuardSession.TryStart(root, release,
                        progress, cancel);
                    if (guard != null) {
                        result.startupGuard = guard;
                        return result;
                    }
                    if (HasRunningGame(root))
                        return VerifyRunningRelease(installedRelease, release);
                }
                List<Asset> changed = new List<Asset>(); int index = 0;
                foreach (Asset asset in release.files) {
                    cancel.ThrowIfCancellationRequested();
                    Report("Kontrol: " + asset.path + "  (" +
                        (++index) + "/" + release.files.Count + ")",
                        index * 35 / release.files.Count);
                    if (!Format.Matches(Format.PathIn(root, asset.path, true),
                        asset.size, asset.sha256)) changed.Add(asset);
                }
                if (result.offline && changed.Count > 0) throw new IOException(
                    "Dosya onarımı gerekli; güncelleme sunucusuna bağlanılamadı. " +
                    "İnternet bağlantısıyla tekrar açın.");
                if (result.feedBehind && changed.Count > 0) throw new IOException(
                    "Kurulu sürümde eksik veya bozuk dosya var. Webdeki güncelleme " +
                    "listesi daha eski olduğu için onarım yapılamadı; güncel paketin yayımlanması gerekiyor.");
                List<Asset> stale = installedRelease == null ? new List<Asset>() :
                    installedRelease.files.Where(old => !release.files.Any(
                        a => a.path.Equals(old.path, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                long chunks = changed.SelectMany(a => a.chunks)
                    .GroupBy(c => c.zipSha256).Sum(g => g.First().zipSize);
                long needed = changed.Sum(a => a.size) + chunks + 64L * 1024 * 1024;
                if (changed.Count > 0 && new DriveInfo(Path.GetPathRoot(root))
                    .AvailableFreeSpace < needed) throw new IOException(
                        "Güncelleme için en az " + Format.Bytes(needed) +
                        " boş alan gerekli.");
                int step = 0;
                foreach (Asset asset in changed) {
                    cancel.ThrowIfCancellationRequested();
                    Report("Hazırlanıyor: " + asset.path + "  (" +
                        (++step) + "/" + changed.Count + ")",
                        35 + ((step - 1) * 55 / changed.Count));
                    Stage(asset, 35 + ((step - 1) * 55 / changed.Count));
                }
                cancel.ThrowIfCancellationRequested();
                EnsureGameClosed(root);
                Report("Doğrulanmış dosyalar yerleştiriliyor…", 93);
                Commit(changed, stale, envelope);
                result.repaired = changed.Count;
                Cleanup();
                LauncherLayout.HideInnerFiles(root, result.launcher);
                Report(result.feedBehind ? "Kurulu yeni sürüm doğrulandı. Oyun açılıyor…" :
                    result.offline ? "Sunucuya ulaşılamadı; mevcut dosyalar doğrulandı." :
                    "Oyun dosyaları güncel.", 100);
                return result;
            }
        }

        UpdateResult VerifyRunningRelease(Release installed,
            Release release) {
            // An open client is allowed only if the installed and the fetched release are the same
            // file set.
            if (installed == null || installed.version != release.version ||
                installed.files.Count != release.files.Count)
                throw new IOException(
                    "Yeni sürümü kurmak için açık Ralverix oyunlarını kapatın.");
            Dictionary<string, Asset> old = installed.files.ToDictionary(
                a => a.path, StringComparer.OrdinalIgnoreCase);
            foreach (Asset a in release.files) {
                Asset oldAsset;
                if (!old.TryGetValue(a.path, out oldAsset) ||
                    oldAsset.sha256 != a.sha256 ||
                    oldAsset.size != a.size) throw new IOException(
                        "Sürüm dosyaları değişti. Güncelleme için açık oyunları kapatın.");
            }
            // Substring(9) strips the nine-character "GameData/" prefix to match the lease entry
            // names.
            Dictionary<string, string> leasedData =
                release.files.Where(a => a.path.StartsWith("GameData/",
                    StringComparison.OrdinalIgnoreCase)).ToDictionary(
                    a => a.path.Substring(9), a => a.sha256,
                    StringComparer.OrdinalIgnoreCase);
            Asset oldClient = release.files.SingleOrDefault(a =>
                a.path.Equals("Client/Ralverix.Client.exe",
                StringComparison.OrdinalIgnoreCase));
            Asset newClient = release.files.SingleOrDefault(a =>
                a.path.Equals("Client/Ralverix.Client.dll",
                StringComparison.OrdinalIgnoreCase));
            VerifiedDataLease verifiedLease =
                oldClient == null || newClient == null ? null :
                    VerifiedDataLease.TryOpen(Path.Combine(root, "GameData"),
                    leasedData, Path.Combine(root, "Client"),
                    oldClient.sha256, newClient.sha256);
            using (verifiedLease) {
                bool canReuseLeases = verifiedLease != null &&
                    verifiedLease.TryReuse(cancel, 0, 0);
                Dictionary<string, long> leasedNames = canReuseLeases ?
                    verifiedLease.Entries.ToDictionary(e => e.Name,
                        e => e.Stream.Length, StringComparer.OrdinalIgnoreCase) :
                    new Dictionary<string, long>();
                int index = 0;
                foreach (Asset asset in release.files) {
                    cancel.ThrowIfCancellationRequested();
                    long leasedSize;
                    bool leased = canReuseLeases && asset.path.StartsWith(
                        "GameData/", StringComparison.OrdinalIgnoreCase) &&
                        leasedNames.TryGetValue(asset.path.Substring(9),
                            out leasedSize) && leasedSize == asset.size;
                    if (!leased && !Format.Matches(
                        Format.PathIn(root, asset.path, true), asset.size,
                        asset.sha256)) throw new IOException(
                            "Dosya onarımı gerekli. Önce açık Ralverix oyunlarını kapatın.");
                    Report(canReuseLeases ?
                        "Açık istemcinin doğrulanmış veri kilitleri kullanılıyor…" :
                        "Kontrol: " + asset.path, (++index) * 100 / release.files.Count);
                }
                Report("Güncel sürüm doğrulandı. Ek istemci açılıyor…", 100);
                return result;
            }
        }

        void Stage(Asset asset, int percent) {
            string staged = Work("stage/" + asset.path);
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            string destination = Format.PathIn(root, asset.path, true);
            // A staged file already complete from an interrupted earlier run is reused without
            // reading or downloading anything.
            if (Format.Matches(staged, asset.size, asset.sha256)) return;
            using (FileStream output = new FileStream(staged, FileMode.Create,
                FileAccess.Write, FileShare.None))
            using (FileStream existing = File.Exists(destination) ?
                File.OpenRead(destination) : null) {
                long pos = 0;
                foreach (Chunk chunk in asset.chunks) {
                    CheckCancellation();
                    byte[] data = null;
                    // A chunk is reused from the installed file only if that many bytes exist at
                    // the same offset and their hash matches. Otherwise it is fetched.
                    if (existing != null && existing.Length >= pos + chunk.size) {
                        existing.Position = pos; byte[] reused = new byte[chunk.size];
                        ReadExact(existing, reused);
                        if (Format.Hash(reused) == chunk.sha256) data = reused;
                    }
                    if (data == null) {
                        Report("İndiriliyor: " + asset.path + " — " +
                            Format.Bytes(result.bytes), percent);
                        data = GetChunk(chunk);
                    }
                    output.Write(data, 0, data.Length); pos += data.Length;
                }
                output.Flush(true);
            }
            // The assembled file is checked as a whole, since chunk hashes alone do not bind order
            // or total size.
            if (!Format.Matches(staged, asset.size, asset.sha256))
                throw new InvalidDataException("Dosya doğrulanamadı: " + asset.path);
        }

        static void ReadExact(Stream stream, byte[] b) {
            int offset = 0;
            while (offset < b.Length) {
                int n = stream.Read(b, offset, b.Length - offset);
                if (n == 0) throw new EndOfStreamException();
                offset += n;
            }
        }

        byte[] GetChunk(Chunk chunk) {
            // Cache files are named by the uncompressed chunk hash but validated against the zip's
            // size and hash, so a damaged cache entry is downloaded again.
            string zip = Work("cache/" + chunk.sha256 + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            if (!Format.Matches(zip, chunk.zipSize, chunk.zipSha256)) {
                if (File.Exists(zip)) File.Delete(zip);
                Download(chunk, zip); result.downloaded++;
            }
            using (FileStream file = File.OpenRead(zip))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Read)) {
                // The archive must hold exactly one entry named "data" of the chunk's size; any
                // other layout is rejected before extraction.
                if (archive.Entries.Count != 1 || archive.Entries[0].FullName != "data" ||
                    archive.Entries[0].Length != chunk.size)
                    throw new InvalidDataException("Geçersiz ZIP içeriği.");
                using (Stream stream = archive.Entries[0].Open()) {
                    byte[] data = new byte[chunk.size]; ReadExact(stream, data);
                    // A trailing byte means the entry is longer than declared, so it is rejected
                    // along with hash mismatches.
                    if (stream.ReadByte() != -1 || Format.Hash(data) != chunk.sha256)
                        throw new InvalidDataException("ZIP içeriği doğrulanamadı.");
                    return data;
                }
            }
        }

        void Download(Chunk chunk, string destination) {
            string partial = destination + ".part";
            for (int attempt = 0; attempt < 3; attempt++) {
                CheckCancellation();
                try {
                    long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                    // A partial file that is already full size or larger cannot be resumed, so it
                    // is discarded and the download starts over.
                    if (offset >= chunk.zipSize) { File.Delete(partial); offset = 0; }
                    HttpWebRequest request = Request(new Uri(feed, chunk.zip), offset);
                    using (CancellationTokenRegistration ignored =
                        cancel.Register(request.Abort))
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        // If the server answers 200 to a range request, the whole body is written
                        // fresh in Create mode rather than appended.
                        bool resumed = offset > 0 &&
                            response.StatusCode == HttpStatusCode.PartialContent;
                        if (response.StatusCode != HttpStatusCode.OK && !resumed)
                            throw new WebException("İndirme yanıtı geçersiz.");
                        // A resumed download must cover exactly the missing tail. For example,
                        // with offset 1000 and zipSize 5000 the header must read "bytes
                        // 1000-4999/5000".
                        if (resumed && !string.Equals(response.Headers["Content-Range"],
                            "bytes " + offset + "-" + (chunk.zipSize - 1) + "/" + chunk.zipSize,
                            StringComparison.Ordinal)) throw new InvalidDataException(
                                "İndirme devam aralığı uyuşmuyor.");
                        long expected = resumed ? offset : 0;
                        // The declared length must equal the bytes still missing. An unknown
                        // length (-1) is accepted, and the running count below enforces the limit
                        // instead.
                        if (response.ContentLength >= 0 &&
                            response.ContentLength != chunk.zipSize - expected)
                            throw new InvalidDataException("İndirme boyutu uyuşmuyor.");
                        using (Stream input = response.GetResponseStream())
                        using (FileStream output = new FileStream(partial, resumed ?
                            FileMode.Append : FileMode.Create, FileAccess.Write,
                            FileShare.None)) {
                            byte[] b = new byte[131072]; int n;
                            while ((n = input.Read(b, 0, b.Length)) > 0) {
                                CheckCancellation();
                                expected += n; result.bytes += n;
                                if (expected > chunk.zipSize)
                                    throw new InvalidDataException("İndirme boyutu aşıldı.");
                                output.Write(b, 0, n);
                            }
                            output.Flush(true);
                        }
                    }
                    // A partial file that fails the hash is deleted, so the next attempt starts
                    // from zero instead of resuming corrupt bytes.
                    if (!Format.Matches(partial, chunk.zipSize, chunk.zipSha256)) {
                        File.Delete(partial);
                        throw new IOException("İndirilen paket doğrulanamadı.");
                    }
                    File.Move(partial, destination); return;
                } catch (Exception exception) {
                    cancel.ThrowIfCancellationRequested();
                    // Only IO and web errors are retried, at most 3 attempts in total, waiting 500
                    // ms and then 1000 ms. Cancellation interrupts the wait.
                    if (!(exception is IOException || exception is WebException) ||
                        attempt == 2) throw;
                    // Interruptible retry delay.
                    if (cancel.WaitHandle.WaitOne(500 * (attempt + 1)))
                        cancel.ThrowIfCancellationRequested();
                }
            }
        }

        public sealed class Transaction {
            public bool done; public List<Operation> operations = new List<Operation>();
        }
        public sealed class Operation { public string path; public bool existed, remove; }

        internal Transaction BeginInteractiveTransaction() {
            CheckCancellation(); EnsureGameClosed(root);
            // A leftover transaction.json must be resolved by Recover first. Starting over would
            // overwrite its undo record.
            if (File.Exists(Work("transaction.json"))) throw
                new IOException("Önceki güncelleme kaydı henüz kapatılmadı.");
            // Old backups are cleared so that Recover never restores a file belonging to an
            // earlier run.
            RemoveTempTree("backup");
            Transaction transaction = new Transaction();
            Format.AtomicText(Work("transaction.json"),
                Format.Json().Serialize(transaction));
            return transaction;
        }

        internal void CommitInteractivePhase(
            Transaction transaction,
            List<Asset> changed, List<Asset> remove, bool dataOnly) {
            CheckCancellation();
            if (transaction == null || transaction.done ||
                !File.Exists(Work("transaction.json")))
                throw new InvalidDataException("Geçersiz güncelleme işlemi.");
            HashSet<string> seen = new HashSet<string>(
                transaction.operations.Select(o => o.path),
                StringComparer.OrdinalIgnoreCase);
            List<Operation> newOperations = new List<Operation>();
            foreach (Asset asset in changed.Concat(remove)) {
                Format.PathIn(root, asset.path, true);
                // Each phase may touch only its own side of the GameData split, and no path may
                // appear twice in one transaction. Duplicates would make rollback ambiguous.
                if (IsGameData(asset) != dataOnly || !seen.Add(asset.path))
                    throw new InvalidDataException(
                        "Güncelleme aşamasının dosya sınırı aşıldı.");
            }
            foreach (Asset asset in changed) {
                CheckCancellation();
                if (!Format.Matches(Work("stage/" + asset.path), asset.size,
                    asset.sha256)) throw new InvalidDataException(
                        "Hazırlanmış dosya doğrulanamadı: " + asset.path);
                newOperations.Add(new Operation {
                    path = asset.path,
                    existed = File.Exists(Format.PathIn(root, asset.path, true))
                });
            }
            // A stale file is removed only if it still matches its recorded hash; modified or
            // missing files are left untouched.
            foreach (Asset asset in remove) {
                if (Format.Matches(Format.PathIn(root, asset.path, true),
                    asset.size, asset.sha256)) newOperations.Add(
                        new Operation { path = asset.path, existed = true,
                            remove = true });
            }
            // Before the list is saved, this confirms that the game is closed (runtime phase) or
            // that only the owned client is waiting (data phase).
            if (dataOnly) RequireDataCommitWindow();
            else EnsureGameClosed(root);
            // The full operation list is saved before any file moves, so Recover can undo every
            // step that may have happened.
            transaction.operations.AddRange(newOperations);
            Format.AtomicText(Work("transaction.json"),
                Format.Json().Serialize(transaction));
            foreach (Operation operation in newOperations) {
                CheckCancellation();
                if (dataOnly) RequireDataCommitWindow();
                else EnsureGameClosed(root);
                string destination = Format.PathIn(root, operation.path, true);
                string backup = Work("backup/" + operation.path);
                string staged = Work("stage/" + operation.path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                if (operation.existed) {
                    // File.Replace keeps the previous file as the backup, which Recover restores.
                    // A removal moves the file to the backup instead of deleting it.
                    if (operation.remove) File.Move(destination, backup);
                    else File.Replace(staged, destination, backup);
                } else File.Move(staged, destination);
                ObserveStartup(dataOnly ? "data-file-committed" :
                    "runtime-file-committed");
            }
        }

        internal void CompleteInteractiveTransaction(
            Transaction transaction, string envelope) {
            CheckCancellation();
            if (transaction == null || transaction.done) throw new
                InvalidDataException("Geçersiz güncelleme işlemi.");
            RequireDataCommitWindow();
            Format.Verify(envelope, key, root);
            // The order matters. committed.json is written before done is set, so a crash after
            // the flag always finds the envelope. installed.json follows, and transaction.json is
            // deleted last.
            Format.AtomicText(Work("committed.json"), envelope);
            transaction.done = true;
            Format.AtomicText(Work("transaction.json"),
                Format.Json().Serialize(transaction));
            Format.AtomicText(Work("installed.json"), envelope);
            File.Delete(Work("transaction.json"));
        }

        void Commit(List<Asset> changed, List<Asset> remove, string envelope) {
            RemoveTempTree("backup");
            Transaction transaction = new Transaction();
            foreach (Asset a in changed) transaction.operations.Add(new Operation {
                path = a.path, existed = File.Exists(Format.PathIn(root, a.path, true)) });
            foreach (Asset a in remove) {
                string p = Format.PathIn(root, a.path, true);
                if (Format.Matches(p, a.size, a.sha256))
                    transaction.operations.Add(new Operation { path = a.path,
                        existed = true, remove = true });
            }
            Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
            try {
                foreach (Operation operation in transaction.operations) {
                    string destination = Format.PathIn(root, operation.path, true);
                    string backup = Work("backup/" + operation.path);
                    string staged = Work("stage/" + operation.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    if (operation.existed) {
                        if (operation.remove) File.Move(destination, backup);
                        else File.Replace(staged, destination, backup);
                    } else File.Move(staged, destination);
                }
                Format.AtomicText(Work("committed.json"), envelope);
                transaction.done = true;
                Format.AtomicText(Work("transaction.json"), Format.Json().Serialize(transaction));
                Format.AtomicText(Work("installed.json"), envelope);
                File.Delete(Work("transaction.json"));
            } catch { Recover(); throw; }
        }

        internal void Recover() {
            string path = Work("transaction.json");
            if (!File.Exists(path)) return;
            Transaction transaction = Format.Json().Deserialize<Transaction>(File.ReadAllText(path));
            // A done transaction means every file move finished and committed.json was written
            // first. Recovery therefore rolls forward by installing that envelope instead of
            // undoing files.
            if (transaction.done) {
                string envelope = File.ReadAllText(Work("committed.json"));
                Format.Verify(envelope, key, root);
                Format.AtomicText(Work("installed.json"), envelope);
            } else {
                // Undo runs in reverse order, so each path returns to its state from before the
                // run, even if it appears more than once.
                foreach (Operation operation in transaction.operations.AsEnumerable().Reverse()) {
                    string destination = Format.PathIn(root, operation.path, true);
                    string backup = Work("backup/" + operation.path);
                    string staged = Work("stage/" + operation.path);
                    if (operation.existed && File.Exists(backup)) {
                        if (File.Exists(destination)) File.Delete(destination);
                        File.Move(backup, destination);
                    } else if (!operation.existed && !File.Exists(staged) &&
                        File.Exists(destination)) File.Delete(destination);
                }
            }
            // The record is deleted only after undo or roll-forward has finished, so a crash
            // during recovery repeats it.
            File.Delete(path); Cleanup();
        }

        void Cleanup() {
            foreach (string folder in new[] { "backup", "stage", "cache" }) {
                RemoveTempTree(folder);
            }
            if (File.Exists(Work("committed.json"))) File.Delete(Work("committed.json"));
        }

        void RemoveTempTree(string folder) {
            string path = Work(folder);
            if (!Directory.Exists(path)) return;
            CheckTempTree(path);
            Directory.Delete(path, true);
        }
        void CheckTempTree(string directory) {
            foreach (string entry in Directory.GetFileSystemEntries(directory)) {
                // Every entry must resolve inside the work folder before the recursive delete
                // removes it.
                Format.PathIn(work, entry.Substring(work.Length + 1).Replace('\\', '/'), false);
                if (Directory.Exists(entry)) CheckTempTree(entry);
            }
        }
    }
}
