/*
 * Runs the launcher's borderless window. A background thread does the self-update, the game check
 * and any download. A 200 ms UI timer turns what that thread leaves in the volatile Now and Line
 * fields into the button caption and a repaint. The worker never touches controls: it only calls
 * Set, and it asks for a close through CloseNow, which the timer carries out on the UI thread.
 * OnShown starts the timer and, unless Preview was called first, the first Begin. The single
 * button follows the phase: TRY AGAIN restarts the work, and PLAY starts the game and closes the
 * window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace VL {
    /// <summary>
    /// The launcher's floating window: no title bar, the artwork all the way up. It updates the
    /// launcher and the game on a background thread, shows the progress, and PLAY starts the game.
    /// </summary>
    internal class LauncherForm : Form {
        /// <summary>
        /// The artwork fills the top 428 of 540 pixels. The 112 below are plain floor for the text
        /// and the button.
        /// </summary>
        const int W = 760, H = 540, ArtH = 428;
        /// <summary>
        /// Also the close box's hover fill and the progress bar.
        /// </summary>
        static readonly Color Accent = Color.FromArgb(200, 40, 40);
        /// <summary>
        /// Also the window background, and the colour the art's gradient fades into, so painted and
        /// unpainted areas match.
        /// </summary>
        static readonly Color Floor = Color.FromArgb(12, 13, 16);
        /// <summary>
        /// Covers columns 712 to 758 and rows 1 to 36, so the hairline drawn at column 759 and row
        /// 0 stays visible around it.
        /// </summary>
        static readonly Rectangle CloseBox = new Rectangle(712, 1, 47, 36);

        /// <summary>
        /// Failed is set only as the worker's last act or by OnMain after the worker has ended,
        /// which keeps two workers from ever running at once.
        /// </summary>
        enum Phase { Checking, Updating, Failed, Play }
        const string CheckingLine = "Checking for updates...", PlayLine = "Vantage is up to date. Press PLAY to start the game.";

        /// <summary>
        /// Both are set before Show; Restart is set only by the worker, after a successful
        /// self-update, and is read once the window has closed.
        /// </summary>
        public bool SkipSelfUpdate, Restart;
        /// <summary>
        /// Only passed on to SelfUpdate.Run.
        /// </summary>
        public Cfg Config;

        readonly Updater Up;
        readonly Image Art;
        readonly Button Main = new Button();
        // The worker thread only sets Now and Line; this timer shows them and the progress.
        readonly System.Windows.Forms.Timer Tick = new System.Windows.Forms.Timer();
        /// <summary>
        /// OverClose is the close box's hover state; Previewing keeps OnShown from starting any
        /// work.
        /// </summary>
        bool OverClose, Previewing;
        /// <summary>
        /// Written by the worker and read by the timer, so volatile makes each write visible
        /// without a lock.
        /// </summary>
        volatile bool CloseNow;
        volatile Phase Now = Phase.Checking;
        /// <summary>
        /// Starts as the checking line so the first paint, before the worker runs, already has
        /// text.
        /// </summary>
        volatile string Line = CheckingLine;

        public LauncherForm(Updater up) {
            Up = up;
            Text = "Vantage";
            ClientSize = new Size(W, H);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Floor;
            // OnPaint draws the whole client area itself, double-buffered, so the repaints every
            // 200 ms don't flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            // A failed lookup keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // With no art.jpg resource or an unreadable image, Art stays null and the top is plain
            // floor.
            try {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("art.jpg"))
                    if (s != null) Art = Image.FromStream(s);
            } catch { }

            // The same place as the setup's INSTALL button, right of the 492px text column.
            Main.SetBounds(516, 452, 208, 56);
            Main.FlatStyle = FlatStyle.Flat;
            Main.FlatAppearance.BorderSize = 0;
            Main.Font = UiFont.Make("Segoe UI Semibold", 17f);
            Main.ForeColor = Color.White;
            Main.BackColor = Accent;
            Main.Cursor = Cursors.Hand;
            Main.Click += delegate { OnMain(); };
            Controls.Add(Main);

            Tick.Interval = 200;
            Tick.Tick += delegate {
                // Close must run on the UI thread, so the worker's request waits for the next
                // tick.
                if (CloseNow) { Close(); return; }
                ShowPhase();
                Invalidate();
            };
            // Gives the button its CHECKING caption before the first tick.
            ShowPhase();
        }

        const int WS_MINIMIZEBOX = 0x00020000;
        /// <summary>
        /// Adds the minimize style that a borderless form lacks, so the taskbar button can minimize
        /// and restore the window.
        /// </summary>
        protected override CreateParams CreateParams {
            get { CreateParams cp = base.CreateParams; cp.Style |= WS_MINIMIZEBOX; return cp; }
        }

        // Anywhere outside the close box counts as caption, so the window can be dragged by it.
        protected override void WndProc(ref Message m) {
            // The base handler runs first; only its result 1 is rewritten to 2, and never for a
            // point in the close box, which must still get mouse clicks.
            base.WndProc(ref m);
            if (m.Msg == 0x0084 && (int)m.Result == 1) {
                long lp = m.LParam.ToInt64();
                // LParam carries screen x and y in its low and high 16 bits; the casts to short
                // keep negative coordinates on monitors left of or above the main one.
                Point c = PointToClient(new Point(unchecked((short)(lp & 0xFFFF)),
                                                  unchecked((short)((lp >> 16) & 0xFFFF))));
                if (!CloseBox.Contains(c)) m.Result = (IntPtr)2;
            }
        }

        /// <summary>
        /// Repaints only the close box, and only when the hover state changes, not on every mouse
        /// move.
        /// </summary>
        void SetOverClose(bool over) { if (over != OverClose) { OverClose = over; Invalidate(CloseBox); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SetOverClose(CloseBox.Contains(e.Location)); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetOverClose(false); }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && CloseBox.Contains(e.Location)) Close();
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The timer runs even in a preview, so a preview still repaints; the work starts only
            // once the window is visible.
            Tick.Start();
            if (!Previewing) Begin();
        }

        // Stops a running update at its next chunk.
        protected override void OnFormClosing(FormClosingEventArgs e) {
            base.OnFormClosing(e);
            Up.Cancel = true;
            // No tick may run after closing, neither a repaint nor a second Close.
            Tick.Stop();
        }

        // A form disposed without closing must not leave its timer ticking.
        protected override void Dispose(bool disposing) {
            if (disposing) Tick.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Line is written before Now, and OnPaint reads Now first, so a paint that sees the new
        /// phase also sees its line.
        /// </summary>
        void Set(Phase p, string line) { Line = line; Now = p; }

        void Begin() {
            // Set before the thread starts, so a TRY AGAIN click leaves Failed at once and further
            // clicks do nothing until this worker ends.
            Set(Phase.Checking, CheckingLine);
            // Background thread, so a worker that is still downloading doesn't keep the process
            // alive after the window closes.
            new Thread(Work) { IsBackground = true }.Start();
        }

        void Work() {
            // Order matters: a new launcher is tried first, and its server list replaces
            // Up.Servers before the game check uses them. LoadLocal reads the installed state that
            // Check and NeedsUpdate compare against.
            try {
                if (!SkipSelfUpdate) {
                    string[] alt;
                    // Main starts the new program once this window has closed.
                    if (SelfUpdate.Run(Up.Servers, Up.PublicKey, Up.Log, Config, out alt)) { Restart = true; CloseNow = true; return; }
                    if (alt != null) Up.Servers = alt;
                }
                Up.LoadLocal();
                string err = Up.Check();
                // Check reports trouble as text rather than by throwing; null lets the next lines
                // rely on Up.Latest.
                if (err != null) { Set(Phase.Failed, err); return; }
                if (Up.NeedsUpdate()) {
                    Set(Phase.Updating, "Updating the game to version " + Up.Latest.Version + ".");
                    Up.Update();
                }
                Set(Phase.Play, PlayLine);
            } catch (Exception ex) {
                // Any exception, including one from Update, is logged and leaves the button as TRY
                // AGAIN.
                Up.Log.Line("FAILED: " + ex.Message);
                Set(Phase.Failed, ex.Message);
            }
        }

        void ShowPhase() {
            Main.Text = Now == Phase.Play ? "PLAY" : Now == Phase.Failed ? "TRY AGAIN" : Now == Phase.Updating ? "UPDATING" : "CHECKING";
        }

        void OnMain() {
            // Restarts the work and changes the caption now, not at the next tick.
            if (Now == Phase.Failed) { Begin(); ShowPhase(); return; }
            // Clicks while checking or updating do nothing.
            if (Now != Phase.Play) return;
            try {
                var psi = new ProcessStartInfo(Up.ExePath);
                // The game runs with its own folder as working directory.
                psi.WorkingDirectory = Up.GameDir;
                Process.Start(psi);
            } catch (Exception ex) {
                // The window stays, and the button checks again.
                Set(Phase.Failed, "Couldn't start the game: " + ex.Message);
                ShowPhase();
                Invalidate();
                return;
            }
            // Only a successful start closes the launcher.
            Close();
        }

        /// <summary>
        /// Screenshot pages "check", "update", "error" and "play", with no work started.
        /// </summary>
        public void Preview(string page) {
            // Must be called before Show, because OnShown reads Previewing to skip the work.
            Previewing = true;
            if (page == "update") Set(Phase.Updating, "Updating the game to version " + (Up.Latest == null ? "?" : Up.Latest.Version) + ".");
            else if (page == "error") Set(Phase.Failed, "Couldn't reach the update server.");
            else if (page == "play") Set(Phase.Play, PlayLine);
            else Set(Phase.Checking, CheckingLine);
            ShowPhase();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // Stretched to 760 by 428 whatever the image's own size.
            if (Art != null) g.DrawImage(Art, new Rectangle(0, 0, W, ArtH));
            // A fade from transparent to Floor over rows 279 to 428. The brush rectangle is one
            // row larger than the fill, so the fill stays inside it and GDI+ never starts the
            // gradient over at an edge.
            using (var grad = new LinearGradientBrush(new Rectangle(0, ArtH - 150, W, 151),
                Color.FromArgb(0, Floor), Floor, 90f))
                g.FillRectangle(grad, 0, ArtH - 149, W, 150);
            using (var floor = new SolidBrush(Floor)) g.FillRectangle(floor, 0, ArtH, W, H - ArtH);

            // Dark and translucent over the art until hovered, then Accent.
            using (var box = new SolidBrush(OverClose ? Accent : Color.FromArgb(150, 10, 11, 14)))
                g.FillRectangle(box, CloseBox);
            using (var pen = new Pen(Color.White, 1.8f)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The box centre is (735, 19); two 12-pixel diagonals through it form the cross.
                int cx = CloseBox.X + CloseBox.Width/2, cy = CloseBox.Y + CloseBox.Height/2;
                g.DrawLine(pen, cx-6, cy-6, cx+6, cy+6);
                g.DrawLine(pen, cx+6, cy-6, cx-6, cy+6);
                g.SmoothingMode = SmoothingMode.Default;
            }
            // W-1 and H-1 because DrawRectangle covers width+1 pixels; this keeps the border
            // inside the client area.
            using (var hairline = new Pen(Color.FromArgb(52, 54, 60))) g.DrawRectangle(hairline, 0, 0, W-1, H-1);

            // Now is read once per paint, so the label, colour and progress agree even if the
            // worker moves on mid-paint.
            Phase now = Now;
            // The text column runs from 36 to 492, leaving 24 pixels before the button at 516, so
            // width is 456.
            int left = 36, width = 492 - left;
            using (var small = UiFont.Make("Segoe UI Semibold", 8.5f))
            using (var body = UiFont.Make("Segoe UI", 10.5f))
            using (var fine = UiFont.Make("Segoe UI", 8.5f))
            using (var sub = new SolidBrush(Color.FromArgb(150, 156, 166)))
            using (var txt = new SolidBrush(now == Phase.Failed ? Color.FromArgb(240, 150, 150) : Color.FromArgb(226, 229, 234))) {
                g.DrawString(now == Phase.Play ? "READY" : now == Phase.Failed ? "NOT READY" : now == Phase.Updating ? "UPDATING" : "CHECKING", small, sub, left, 412);
                // The 44-pixel box, rows 430 to 474, holds two lines; longer messages wrap and are
                // cut off there.
                g.DrawString(Line, body, txt, new RectangleF(left - 1, 430, width, 44));
                if (now == Phase.Updating) {
                    // The worker writes these 64-bit counters, and Interlocked.Read keeps a read
                    // from being torn in a 32-bit process.
                    long total = Interlocked.Read(ref Up.Total), done = Interlocked.Read(ref Up.Done);
                    g.DrawString("Downloaded " + Util.Size(Interlocked.Read(ref Up.Downloaded)) + " of "
                        + Util.Size(Interlocked.Read(ref Up.ToDownload)) + "    " + Up.Status, fine, sub, new RectangleF(left, 476, width, 18));
                    using (var track = new SolidBrush(Color.FromArgb(40, 42, 48))) g.FillRectangle(track, left, 500, width, 6);
                    using (var bar = new SolidBrush(Accent))
                        g.FillRectangle(bar, left, 500, total > 0 ? (int)(width * Math.Min(done, total) / total) : 0, 6);
                } else if (now == Phase.Play && Up.Installed != null) {
                    // Skipped when Installed is null, as in a preview with nothing installed.
                    g.DrawString("Version " + Up.Installed.Version + " in " + Up.GameDir, fine, sub, new RectangleF(left, 476, width, 18));
                }
            }
        }
    }
}
