/*
 * Picks one of several startup modes from the executable's file name and its arguments. With
 * --verify, it hands off to the installed launcher and returns that launcher's exit code. With
 * --run and a root, it runs the update engine and then starts the game without an updater window.
 * Any other non-installer start copies the executable to a LocalAppData folder keyed by its hash,
 * starts that copy with --run and the original folder, and exits. Installer mode opens
 * UpdateWindow, while Install and CreateShortcut place the launcher and its desktop link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ralverix.Update
{
    internal static class Program
    {
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        /// <summary>
        /// The embedded resource is read as text on every call, and RunWithoutUpdaterWindow hands
        /// that text to Engine.
        /// </summary>
        public static string PublicKey()
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream("Ralverix.Update.PublicKey"))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // This is set before any network work so that connections made later in the
                // process use TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                Prerequisites.CheckPlatform();
                SetProcessDPIAware();
                Application.EnableVisualStyles();
                // This must run before the first window is created, so it comes ahead of every
                // path that shows UpdateWindow or a MessageBox.
                Application.SetCompatibleTextRenderingDefault(false);
                string current = Assembly.GetExecutingAssembly().Location;
                // Installer mode is chosen by the file name ralverixkurulum.exe or by an explicit
                // --install flag. Every other start updates the folder this executable sits in.
                bool installerStarted = Path.GetFileName(current).Equals("ralverixkurulum.exe", StringComparison.OrdinalIgnoreCase) || Array.Exists(args, a => a == "--install");
                // Only --resume-google and --ui-smoke reach the game, in their original order, and
                // every other argument is dropped.
                string gameArgs = string.Join(" ", Array.FindAll(args, a => a == "--resume-google" || a == "--ui-smoke"));
                if (!installerStarted && Array.Exists(args, a => a == "--verify"))
                {
                    string installedRoot = Path.GetDirectoryName(current);
                    string installedLauncher = LauncherLayout.ForVerification(installedRoot);
                    // The call waits synchronously, so whoever started this updater receives the
                    // launcher's verification exit code as its own.
                    using (Process p = Process.Start(new ProcessStartInfo(installedLauncher, "--verify") { UseShellExecute=false, WorkingDirectory=installedRoot, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden }))
                    { p.WaitForExit(); return p.ExitCode; }
                }
                if (args.Length >= 2 && args[0] == "--run")
                {
                    // GetFullPath makes a relative root absolute before the engine and the
                    // launcher use it.
                    string root = Path.GetFullPath(args[1]);
                    RunWithoutUpdaterWindow(root, gameArgs);
                    return 0;
                }
                if (!installerStarted)
                {
                    // Stage under LocalAppData.
                    string root = Path.GetDirectoryName(current);
                    // The folder is named after the running executable's hash, so each distinct
                    // build gets its own staging folder.
                    string runnerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralverix","Updater", Format.HashFile(current));
                    Directory.CreateDirectory(runnerDir);
                    // The copy is replaced only when it is missing or its hash differs from the
                    // running file, which leaves an identical staged copy untouched.
                    string runner = Path.Combine(runnerDir,"Ralverix.Update.exe"); if(!File.Exists(runner)||Format.HashFile(runner)!=Format.HashFile(current)) File.Copy(current, runner, true);
                    // The child process is not awaited, and Quote keeps a root that contains
                    // spaces together as one argument.
                    Process.Start(new ProcessStartInfo(runner, "--run " + Quote(root) + " " + gameArgs) { UseShellExecute=false, WorkingDirectory=root });
                    return 0;
                }
                Application.Run(new UpdateWindow(null, true));
                return 0;
            }
            catch (OperationCanceledException) { return 1; }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Ralverix", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }

        private static void RunWithoutUpdaterWindow(string root, string launchArgs)
        {
            // RunInClient receives a delegate that checks prerequisites with progress reporting,
            // and it returns early once the client has already been launched.
            var engine = new Engine(root, PublicKey(), null, CancellationToken.None);
            UpdateResult result = engine.RunInClient(true, launchArgs, delegate(Action<ProgressInfo> progress, CancellationToken token)
            {
                Prerequisites.Check(root, progress, token);
            });
            if (result.launchedInClient)
                return;

            StartupGuardSession guard = result.startupGuard;
            try
            {
                // Prerequisites are checked again without progress reporting before the guarded
                // launcher is started.
                Prerequisites.Check(root, null, CancellationToken.None);
                ProcessStartInfo psi = InteractiveStartupSession.TrustedStart(LauncherLayout.RequireGuarded(root, result.launcher), launchArgs, root);
                // Redirection is forced off whatever TrustedStart set, so the child's standard
                // streams are not tied to this process, which never reads them.
                psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = false;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) throw new IOException("Ralverix başlatılamadı.");
                    // A failed handoff becomes an exception, and the finally block disposes the
                    // guard on success, on failure and on a null process.
                    if (guard != null && !guard.WaitForHandoff(CancellationToken.None)) throw new IOException("İstemci dosya doğrulama devrini tamamlayamadı.");
                }
            }
            finally { if (guard != null) guard.Dispose(); }
        }
        /// <summary>
        /// A trailing backslash is trimmed because in Windows command-line parsing a backslash
        /// before the closing quote escapes it and would merge the next argument into this one. For
        /// example, C:\Ralverix\ becomes "C:\Ralverix". Embedded quotes are dropped rather than
        /// escaped.
        /// </summary>
        public static string Quote(string value) { return "\"" + value.TrimEnd('\\').Replace("\"", "") + "\""; }
        public static void Install(string root, string source, string desktop)
        {
            // For example, "C:\" becomes "C:" with a length of 2 and is rejected below, while
            // "C:\a" has a length of 4 and passes the length check.
            root = Path.GetFullPath(root).TrimEnd('\\');
            if (root.Length < 4 || Directory.Exists(Path.Combine(root,"RalverixSphere")) || Directory.Exists(Path.Combine(root,"SphereServer")) || Directory.Exists(Path.Combine(root,"Ralverixcalismayedekleri")))
                throw new IOException("Bu konum sunucu/çalışma klasörü içeriyor. Oyun için ayrı bir klasör seçin; örneğin C:\\Ralverix\\RalverixClient.");
            string launcher = Format.PathIn(root,"Ralverix.exe",true); Directory.CreateDirectory(root); Engine.EnsureGameClosed(root);
            // The copy is skipped when the source already resolves to the launcher path, because
            // File.Copy onto the same file throws.
            if (!Path.GetFullPath(source).Equals(launcher,StringComparison.OrdinalIgnoreCase)) File.Copy(source, launcher, true);
            CreateShortcut(root, desktop);
        }
        public static void CreateShortcut(string root, string desktop)
        {
            string shortcut = Path.Combine(desktop, "Ralverix.lnk"); string target = Path.Combine(root,"Ralverix.exe");
            Directory.CreateDirectory(desktop);
            // WScript.Shell is reached through late-bound COM, so every member below is looked up
            // by name when it is called.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell"); object shell = Activator.CreateInstance(shellType);
            object link = null;
            try
            {
                link = shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[] { shortcut });
                // Icon index 0 takes the first icon embedded in Ralverix.exe.
                foreach (string[] pair in new string[][] { new[] { "TargetPath", target }, new[] { "WorkingDirectory", root }, new[] { "Description", "Ralverix Ultima Online" }, new[] { "IconLocation", target + ",0" } })
                    link.GetType().InvokeMember(pair[0],BindingFlags.SetProperty,null,link,new object[] { pair[1] });
                link.GetType().InvokeMember("Save",BindingFlags.InvokeMethod,null,link,null);
            }
            finally { if (link != null) Marshal.FinalReleaseComObject(link); Marshal.FinalReleaseComObject(shell); }
        }
    }
}
