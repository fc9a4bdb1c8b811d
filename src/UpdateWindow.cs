using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ralverix.Update
{
    internal sealed class UpdateWindow : Form
    {
        private readonly Color border = Color.FromArgb(139,118,74), surface = Color.FromArgb(21,25,28), gold = Color.FromArgb(222,194,105);
        private readonly Label status = new Label(), detail = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly TextBox path = new TextBox();
        private readonly Button action = new Button(), browse = new Button(), close = new Button();
        private readonly bool install;
        private readonly string launchArgs;
        private string root;
        private bool running, allowClose; private CancellationTokenSource cancel;

        public UpdateWindow(string installRoot, bool isInstall, bool preview = false, string gameArgs = "")
        {
            root = installRoot; install = isInstall; launchArgs = gameArgs;
            Text = install ? "Ralverix Kurulum" : "Ralverix"; ClientSize = new Size(560,290); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox=false;
            StartPosition=FormStartPosition.CenterScreen; BackColor=surface; ForeColor=Color.FromArgb(224,222,211); Font=new Font("Segoe UI",10f); Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            status.SetBounds(25,61,510,52); status.Text = install ? "Ralverix'in kurulacağı klasörü seçin." : "Güncelleme listesi kontrol ediliyor…";
            detail.SetBounds(25,162,510,50); detail.ForeColor=Color.FromArgb(179,178,169); detail.Text = install ? "Gerekli bileşenler ve oyun dosyaları hazırlanır.\nMasaüstüne Ralverix kısayolu eklenir." : "Dosyalar, .NET, grafik ve ses bileşenleri denetlenir.";
            path.SetBounds(33,122,382,25); path.Text = "C:\\Ralverix"; path.BackColor=surface; path.ForeColor=ForeColor; path.BorderStyle=BorderStyle.None;
            browse.SetBounds(435,116,100,31); browse.Text="Gözat"; browse.Click += delegate { using (var dialog = new FolderBrowserDialog { Description="Ralverix kurulum klasörünü seçin", SelectedPath=path.Text, ShowNewFolderButton=true }) if (dialog.ShowDialog(this)==DialogResult.OK) path.Text=dialog.SelectedPath; };
            bar.SetBounds(25,123,510,19); bar.Style=ProgressBarStyle.Continuous;
            action.SetBounds(25,229,365,34); action.Text = install ? "Kur ve Oyunu Aç" : "Tekrar Dene"; close.SetBounds(404,229,131,34); close.Text="Kapat";
            foreach (Button b in new[] { action, browse, close }) { b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderColor=border; b.FlatAppearance.MouseOverBackColor=Color.FromArgb(41,44,44); b.FlatAppearance.MouseDownBackColor=Color.FromArgb(13,16,18); b.ForeColor=gold; b.BackColor=Color.FromArgb(28,34,37); }
            Controls.AddRange(new Control[] { status, detail, path, browse, bar, action, close });
            path.Visible=browse.Visible=install; bar.Visible=!install; action.Visible=install;
            action.Click += async delegate { await Begin(); };
            // While work runs, this button acts as cancel and does not close the window. The
            // window closes only once the work has stopped.
            close.Click += delegate { if(running) { cancel.Cancel(); status.Text="İşlem durduruluyor…"; } else { allowClose=true; Close(); } };
            // Closing the window during work is refused and turned into a cancel request.
            // allowClose lets the code's own Close calls get through.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if(running && !allowClose) { e.Cancel=true; cancel.Cancel(); status.Text="İşlem durduruluyor…"; } };
            // In update mode, work starts as soon as the window is shown. Preview mode shows the
            // window without starting any work.
            Shown += async delegate { if(!install && !preview) await Begin(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen=new Pen(border))
            {
                e.Graphics.DrawRectangle(pen,10,22,ClientSize.Width-21,ClientSize.Height-33);
                using (SolidBrush b=new SolidBrush(surface)) e.Graphics.FillRectangle(b,10,9,212,35);
                e.Graphics.DrawRectangle(pen,10,9,212,35);
                // The frame around the path box is drawn only in install mode, where the box is
                // visible.
                if (install) e.Graphics.DrawRectangle(pen,25,117,398,30);
            }
            TextRenderer.DrawText(e.Graphics, install?"Ralverix Kurulum":"Ralverix Güncelleme", new Font(Font,FontStyle.Bold), new Rectangle(22,14,200,28), gold, TextFormatFlags.VerticalCenter);
        }

        private async Task Begin()
        {
            // A second click or a second Shown event is ignored while a run is in progress.
            if (running) return;
            StartupGuardSession startup = null;
            try
            {
                // The install branch returns before running is set. Its own Close call therefore
                // goes through without triggering a cancel.
                if (install)
                {
                    root=Path.GetFullPath(path.Text.Trim());
                    Program.Install(root, System.Reflection.Assembly.GetExecutingAssembly().Location, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                    Process.Start(new ProcessStartInfo(Path.Combine(root,"Ralverix.exe")) { WorkingDirectory=root, UseShellExecute=false });
                    allowClose=true; Close(); return;
                }
                running=true; cancel=new CancellationTokenSource(); action.Visible=false; close.Text="İptal";
                // The Progress object is created on the UI thread, so its handler updates the
                // labels on that thread even though reports come from worker tasks.
                var progress=new Progress<ProgressInfo>(delegate(ProgressInfo p) { status.Text=p.text; bar.Value=p.percent; });
                var engine = new Engine(root, Program.PublicKey(), p => ((IProgress<ProgressInfo>)progress).Report(p), cancel.Token);
                UpdateResult result = await Task.Run(() => engine.Run(true));
                startup = result.startupGuard;
                // Cancellation is checked again after each background step, so a cancel requested
                // late still stops the flow before the game starts.
                cancel.Token.ThrowIfCancellationRequested();
                await Task.Run(() => Prerequisites.Check(root, p => ((IProgress<ProgressInfo>)progress).Report(p), cancel.Token));
                cancel.Token.ThrowIfCancellationRequested();
                // A result that is behind the web feed takes precedence over offline mode, and
                // offline mode takes precedence over the repair count.
                detail.Text = result.feedBehind ? "Web yayını geride; doğrulanmış yeni sürüm açılıyor…" : result.offline ? "Mevcut sürüm doğrulandı. Oyun açılıyor…" : result.repaired + " dosya hazırlandı. İndirilen: " + Format.Bytes(result.bytes);
                var psi=new ProcessStartInfo(LauncherLayout.RequireGuarded(root,result.launcher), launchArgs); psi.WorkingDirectory=root; psi.UseShellExecute=false;
                Process.Start(psi);
                // The window waits for the client to accept the verified files before closing. A
                // failed handoff only changes the message; it does not stop the close.
                if (startup != null) { status.Text = "Doğrulanmış dosyalar istemciye aktarılıyor…"; bool handed = await Task.Run(() => startup.WaitForHandoff(cancel.Token)); if (!handed) detail.Text = "İstemci kendi dosya kontrolünü sürdürüyor…"; }
                allowClose=true; Close();
            }
            catch (OperationCanceledException) { status.Text="İşlem durduruldu."; detail.Text="İndirilen paketler korundu; tekrar açtığınızda devam eder."; }
            catch (Exception ex) { status.Text="İşlem tamamlanamadı."; detail.Text=ex.Message; try { if(root!=null&&Directory.Exists(root)) File.AppendAllText(Format.PathIn(root,".update/updater.log",false),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine); } catch {}}
            finally { if (startup != null) try { startup.Dispose(); } catch (Exception ex) { try { File.AppendAllText(Format.PathIn(root,".update/updater.log",false),DateTime.Now.ToString("s")+" "+ex+Environment.NewLine); } catch {} } running=false; action.Visible=true; close.Text="Kapat"; }
        }
    }
}
