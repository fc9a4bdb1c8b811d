using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Ralverix.Update
{
    /// <summary>
    /// The startup screen shown while the engine works. The engine runs on the caller's thread and
    /// reports also come from worker threads, so the window keeps its own message loop on its own
    /// STA thread.
    /// </summary>
    internal sealed class StartupExperience : IDisposable
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Thread thread;
        private StartupWindow window;
        private Exception failure;
        private volatile bool handedOff, closing;

        public CancellationToken Token { get { return cancel.Token; } }

        public StartupExperience(string root)
        {
            using (var shown = new ManualResetEventSlim())
            {
                thread = new Thread(() =>
                {
                    try
                    {
                        window = new StartupWindow(this);
                        window.Shown += delegate { shown.Set(); };
                        Application.Run(window);
                    }
                    catch (Exception ex) { failure = ex; }
                    finally { shown.Set(); }
                }) { IsBackground = true, Name = "Ralverix startup screen" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                shown.Wait();
            }
            if (failure != null) throw failure;
        }

        /// <summary>
        /// Runs on the window's thread, waiting for it only when asked; a closed window ignores
        /// the call.
        /// </summary>
        private void Post(Action action, bool wait = false)
        {
            try
            {
                if (!window.IsHandleCreated) return;
                if (wait) window.Invoke(action);
                else window.BeginInvoke(action);
            }
            catch (InvalidOperationException) { }
        }

        public void Report(ProgressInfo info)
        {
            Post(() => { window.Status = info.text ?? ""; window.Percent = info.percent; window.Invalidate(); });
        }

        /// <summary>
        /// The client's own window shows the progress from "legacy-window" or "frame-presented" on;
        /// at "repair-fallback" the client was closed and this window comes back.
        /// </summary>
        public void ObserveStartup(string boundary, int processId)
        {
            if (boundary == "legacy-window" || boundary == "frame-presented") Post(window.Hide);
            else if (boundary == "repair-fallback" && !handedOff) Post(window.Show);
        }

        public void HideForHandoff()
        {
            handedOff = true;
            Post(window.Hide, true);
        }

        public void Dispose()
        {
            closing = true;
            Post(window.Close);
            thread.Join();
            cancel.Dispose();
        }

        private sealed class StartupWindow : Form
        {
            private readonly Color border = Color.FromArgb(139, 118, 74), surface = Color.FromArgb(21, 25, 28), gold = Color.FromArgb(222, 194, 105), text = Color.FromArgb(224, 222, 211);
            private readonly StartupExperience owner;
            private readonly StartupGlyphs glyphs = new StartupGlyphs("StartupGlyphs.zip");
            private readonly System.Windows.Forms.Timer motion = new System.Windows.Forms.Timer { Interval = 30 };
            private readonly Rectangle closeBox = new Rectangle(392, 10, 18, 18);
            private int phase;
            internal string Status = "Ralverix hazırlanıyor…";
            internal int Percent = -1;

            internal StartupWindow(StartupExperience experience)
            {
                owner = experience;
                Text = "Ralverix"; ClientSize = new Size(420, 150); FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterScreen; BackColor = surface; DoubleBuffered = true;
                // The timer moves the bar while no percentage is known.
                motion.Tick += delegate { if (Percent < 0) { phase = (phase + 6) % (ClientSize.Width + 120); Invalidate(); } };
                motion.Start();
                MouseClick += delegate(object sender, MouseEventArgs e) { if (closeBox.Contains(e.Location)) Close(); };
                // Closing the window before the handoff cancels the startup.
                FormClosing += delegate { if (!owner.closing && !owner.handedOff) owner.cancel.Cancel(); };
                FormClosed += delegate { motion.Dispose(); glyphs.Dispose(); };
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                using (var pen = new Pen(border)) g.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                using (var pen = new Pen(gold, 2))
                {
                    g.DrawLine(pen, closeBox.Left + 4, closeBox.Top + 4, closeBox.Right - 4, closeBox.Bottom - 4);
                    g.DrawLine(pen, closeBox.Right - 4, closeBox.Top + 4, closeBox.Left + 4, closeBox.Bottom - 4);
                }
                Centre(g, "Ralverix", 30, 26, gold);
                string line = Percent >= 0 ? Status + "  %" + Percent : Status;
                Centre(g, line, 80, 14, text);
                var track = new Rectangle(30, 114, ClientSize.Width - 60, 4);
                using (var brush = new SolidBrush(Color.FromArgb(41, 44, 44))) g.FillRectangle(brush, track);
                using (var brush = new SolidBrush(gold))
                {
                    if (Percent >= 0) g.FillRectangle(brush, track.X, track.Y, track.Width * Math.Min(100, Percent) / 100, track.Height);
                    else
                    {
                        // A 120-pixel segment slides across the track and is clipped at both ends.
                        int left = Math.Max(track.Left, track.Left + phase - 120), right = Math.Min(track.Right, track.Left + phase);
                        if (right > left) g.FillRectangle(brush, left, track.Y, right - left, track.Height);
                    }
                }
            }

            /// <summary>
            /// The text shrinks to fit the window, down to 10 pixels, and is then cut with "…".
            /// </summary>
            private void Centre(Graphics g, string value, int y, int pixels, Color color)
            {
                int room = ClientSize.Width - 40;
                while (pixels > 10 && glyphs.Measure(value, pixels) > room) pixels--;
                while (value.Length > 1 && glyphs.Measure(value, pixels) > room) value = value.Substring(0, value.Length - 2) + "…";
                glyphs.Draw(g, value, (ClientSize.Width - glyphs.Measure(value, pixels)) / 2, y, pixels, color);
            }
        }
    }
}
