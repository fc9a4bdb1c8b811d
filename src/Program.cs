/*
 * Entry point of the updater, which picks a mode from its own file name and arguments. A verify
 * mode runs a launcher process and returns that process's exit code. A "--run" mode runs the
 * update engine under a single-instance guard and then starts the game launcher. The default mode
 * copies this executable into a per-user folder named by its own hash and restarts from there with
 * "--run". Installer mode shows the update window. Install and CreateShortcut copy the game
 * executable into a chosen folder and create a desktop shortcut through late-bound COM. Failures
 * other than cancellation are shown in a message box and give exit code 1.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ralverix.Update
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Reads the embedded resource "Ralverix.Update.PublicKey" as text, which
        /// RunWithoutUpdaterWindow passes to Engine.
        /// </summary>
        public static string PublicKey()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Ralverix.Update.PublicKey"))
            using (StreamReader r = new StreamReader(s)) return r.ReadToEnd();
        }

        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // Sets the process-wide protocol used by ServicePointManager connections before
                // any mode does network work.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Prerequisites.CheckPlatform();
                string self = Assembly.GetExecutingAssembly().Location;
                // Installer mode applies when the file is named ralverixkurulum.exe in any casing,
                // or when "--install" is passed; it takes priority over --verify, --run and the
                // default relaunch.
                bool installerStarted = Path.GetFileName(self).Equals("ralverixkurulum.exe", StringComparison.OrdinalIgnoreCase) || args.Contains("--install");
                // Only "--resume-google" and "--ui-smoke" are passed on to the relaunch and the
                // launcher; for args {"--x", "--ui-smoke"} this gives "--ui-smoke".
                string forwarded = string.Join(" ", args.Where(a =>
                    a == "--resume-google" || a == "--ui-smoke"));

                if (!installerStarted && args.Contains("--verify"))
                {
                    var verify = Process.Start(new ProcessStartInfo(LauncherLayout.ForVerification(Path.GetDirectoryName(self)), "--verify")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(self),
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    });
                    // The launcher's exit code becomes this process's exit code, so a caller of
                    // --verify sees the verification result.
                    using (verify) { verify.WaitForExit(); return verify.ExitCode; }
                }
                // This is the second stage started by the default path below, where args[1] is the
                // folder the user first ran the updater from.
                if (args.Length >= 2 && args[0] == "--run")
                {
                    InitializeWindowsUi();
                    string root = Path.GetFullPath(args[1]);
                    using (var singleton = new StartupInstance(root))
                    {
                        // Only one process per root owns the startup; a second one focuses the
                        // existing window and exits with 0.
                        if (!singleton.IsOwner) { StartupInstance.FocusExisting(); return 0; }
                        try { RunWithoutUpdaterWindow(root, forwarded); }
                        catch (UpdateAlreadyRunningException)
                        {
                            // If no existing window can be focused, an informational message is
                            // shown instead of an error.
                            if (!StartupInstance.FocusExisting()) MessageBox.Show("Ralverix zaten açılıyor. Lütfen bekleyin.", "Ralverix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    return 0;
                }
                if (!installerStarted)
                {
                    // By default the executable is copied to
                    // LocalApplicationData\Ralverix\Updater\<its own hash>, so each distinct build
                    // gets its own stable folder and is relaunched from there.
                    string dataRoot = Path.GetDirectoryName(self);
                    string digest = Format.HashFile(self);
                    string installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralverix", "Updater", digest);
                    Directory.CreateDirectory(installRoot);
                    string stable = Path.Combine(installRoot, "Ralverix.Update.exe");
                    // A copy is made only when the stable file is missing or its hash differs from
                    // the running file's.
                    if (!File.Exists(stable) || Format.HashFile(stable) != digest)
                    {
                        // The file is copied to a unique .tmp name and its hash is checked first,
                        // so a partial copy never becomes the stable file; the finally block
                        // removes any leftover temp file.
                        string stage = Path.Combine(installRoot, Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            File.Copy(self, stage);
                            if (Format.HashFile(stage) != digest) throw new IOException("Başlatıcı dosyası doğrulanamadı.");
                            try
                            {
                                // If another instance placed the file first, the IOException is
                                // ignored as long as the stable file now has the right hash;
                                // otherwise it is rethrown.
                                if (File.Exists(stable)) File.Replace(stage, stable, null);
                                else File.Move(stage, stable);
                            }
                            catch (IOException) { if (!File.Exists(stable) || Format.HashFile(stable) != digest) throw; }
                        }
                        finally { if (File.Exists(stage)) File.Delete(stage); }
                    }
                    // The original folder is both the working directory and the --run root; Quote
                    // trims trailing backslashes so that a path like C:\Games\ does not escape the
                    // closing quote.
                    var detached = new ProcessStartInfo(stable, "--run " + Quote(dataRoot) + " " + forwarded)
                    {
                        UseShellExecute = false, WorkingDirectory = dataRoot
                    };
                    // The started process is not waited on, and this process exits with 0 straight
                    // away.
                    Process.Start(detached);
                    return 0;
                }
                InitializeWindowsUi();
                Application.Run(new UpdateWindow(null, true, false, ""));
                return 0;
            }
            catch (OperationCanceledException) { return 1; }
            catch (Exception ex)
            {
                // Any other failure is shown with its message and exit code 1; cancellation is
                // caught above and returns 1 without a message.
                MessageBox.Show(ex.Message, "Ralverix", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Called in both --run and installer modes before any window is created.
        /// </summary>
        private static void InitializeWindowsUi()
        {
            // Must run before forms or GDI objects exist.
            SetProcessDPIAware();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// If the engine launched the client itself, the method returns early. Otherwise it checks
        /// prerequisites again, resolves the launcher through LauncherLayout.RequireGuarded, hides
        /// the startup window and starts the launcher. When a startup guard exists, it waits for
        /// the client's handoff and fails if that does not arrive.
        /// </summary>
        private static void RunWithoutUpdaterWindow(string root, string launchArgs)
        {
            using (var startup = new StartupExperience(root))
            {
                var engine = new Engine(root, PublicKey(), startup.Report, startup.Token, null);
                engine.StartupObserver = startup.ObserveStartup;
                UpdateResult result = engine.RunInClient(true, launchArgs, (progress, token) =>
                {
                    Prerequisites.Check(root, progress, token);
                    // The callback's progress sink may be null, so it is checked before reporting.
                    if (progress != null) progress(new ProgressInfo { text = "Başlatıcı ve istemci ayarları hazırlanıyor…", percent = -1 });
                });
                if (result.launchedInClient) return;
                // A null startupGuard is allowed in using; the guard stays alive until the
                // launcher is started and the handoff wait has finished.
                using (result.startupGuard)
                {
                    Prerequisites.Check(root, startup.Report, startup.Token);
                    ProcessStartInfo executable = InteractiveStartupSession.TrustedStart(
                        LauncherLayout.RequireGuarded(root, result.launcher), launchArgs, root);
                    // Clears any redirection TrustedStart may have set, so the launcher gets no
                    // pipes that this process would never read.
                    executable.RedirectStandardInput = executable.RedirectStandardOutput = executable.RedirectStandardError = false;
                    startup.HideForHandoff();
                    using (Process process = Process.Start(executable))
                    {
                        // Process.Start can return null without throwing, which is turned into an
                        // error here.
                        if (process == null) throw new IOException("Ralverix başlatılamadı.");
                        if (result.startupGuard != null && !result.startupGuard.WaitForHandoff(startup.Token))
                            throw new IOException("İstemci dosya doğrulama devrini tamamlayamadı.");
                    }
                }
            }
        }

        /// <summary>
        /// Removes trailing backslashes and all double quotes, then wraps the value in quotes;
        /// C:\A\ becomes "C:\A".
        /// </summary>
        public static string Quote(string value) { return "\"" + value.TrimEnd('\\').Replace("\"", "") + "\""; }

        public static void Install(string root, string source, string desktop)
        {
            // After trimming, a drive root such as C:\ becomes "C:" (length 2) and is refused, as
            // is any folder that already holds one of the three named server or work folders.
            root = Path.GetFullPath(root).TrimEnd('\\');
            if (root.Length < 4 || Directory.Exists(Path.Combine(root, "RalverixSphere")) ||
                Directory.Exists(Path.Combine(root, "SphereServer")) || Directory.Exists(Path.Combine(root, "Ralverixcalismayedekleri")))
                throw new IOException("Bu konum sunucu/çalışma klasörü içeriyor. Oyun için ayrı bir klasör seçin; örneğin C:\\Ralverix\\RalverixClient.");
            string exe = Format.PathIn(root, "Ralverix.exe", true);
            Directory.CreateDirectory(root);
            // The game must not be running while Ralverix.exe is overwritten.
            Engine.EnsureGameClosed(root);
            // Full paths are compared case-insensitively, so running the installed exe as the
            // source does not copy it onto itself.
            if (!Path.GetFullPath(source).Equals(exe, StringComparison.OrdinalIgnoreCase)) File.Copy(source, exe, true);
            CreateShortcut(root, desktop);
        }

        public static void CreateShortcut(string root, string desktop)
        {
            string shortcut = Path.Combine(desktop, "Ralverix.lnk");
            string exe = Path.Combine(root, "Ralverix.exe");
            Directory.CreateDirectory(desktop);
            // Avoids requiring the COM wrapper assembly in the single-file updater.
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object link = null;
            try
            {
                link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                // Each pair is a property name and its value on the shortcut object; ",0" in
                // IconLocation selects the executable's first icon.
                foreach (string[] pair in new[] { new[] { "TargetPath", exe }, new[] { "WorkingDirectory", root }, new[] { "Description", "Ralverix Ultima Online" }, new[] { "IconLocation", exe + ",0" } })
                    link.GetType().InvokeMember(pair[0], BindingFlags.SetProperty, null, link, new object[] { pair[1] });
                link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
            }
            finally
            {
                // Both COM objects are released even if a call fails; link is still null if
                // CreateShortcut threw.
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
