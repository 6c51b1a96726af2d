/*
 * Shows a borderless, draggable setup window with a single button. The button first runs
 * Installer.Install, and after that succeeds it starts the installed launcher and closes. The
 * phase lives in the Done and Failed flags and the status text in Line. OnMain changes these and
 * calls Invalidate, and OnPaint reads them to pick the heading, the text colour and the footer.
 * WndProc makes everything except the painted close box act as caption, and the mouse overrides
 * handle hovering over and clicking that box. A failed install keeps the welcome phase, so the
 * same button retries.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;
using System.Windows.Forms;

namespace VL
{
    // The same floating window as the launcher: no title bar, the artwork all the way up.
    // Two phases - welcome, and done once the install has finished.
    internal class SetupForm : Form
    {
        /// <summary>
        /// In client pixels, the artwork fills the top 428 of the 540 rows, and the other controls
        /// sit at fixed positions in the 112-row strip below it.
        /// </summary>
        const int W = 760, H = 540, ArtH = 428;
        static readonly Color Accent = Color.FromArgb(200, 40, 40);
        static readonly Color Floor = Color.FromArgb(12, 13, 16);
        /// <summary>
        /// Spans x 712-758 and y 1-36, just inside the one-pixel hairline; hit testing, hover and
        /// painting all use this rectangle.
        /// </summary>
        static readonly Rectangle CloseBox = new Rectangle(712, 1, 47, 36);

        readonly Image Art;
        /// <summary>
        /// Failed only tints the status line red; OverClose changes only through SetOverClose.
        /// </summary>
        bool Done, Failed, OverClose;
        readonly Button Main = new Button();
        readonly CheckBox DesktopBox = new CheckBox();
        string Line = "Installs the Vantage launcher. It downloads the game and keeps it up to date.";

        public SetupForm()
        {
            Text = "Vantage Setup";
            ClientSize = new Size(W, H);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Floor;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            try
            {
                // If the embedded artwork is missing or unreadable, Art stays null and OnPaint
                // draws only the gradient and the floor.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("art.jpg"))
                    if (s != null) Art = Image.FromStream(s);
            }
            catch { }

            Main.SetBounds(516, 452, 208, 56);
            Main.FlatStyle = FlatStyle.Flat;
            Main.FlatAppearance.BorderSize = 0;
            Main.Font = UiFont.Make("Segoe UI Semibold", 17f);
            Main.ForeColor = Color.White;
            Main.BackColor = Accent;
            Main.Cursor = Cursors.Hand;
            Main.Text = "INSTALL";
            Main.Click += delegate { OnMain(); };
            Controls.Add(Main);

            DesktopBox.Text = "Put a shortcut on the desktop";
            DesktopBox.Checked = true;
            DesktopBox.AutoSize = true;
            DesktopBox.Font = UiFont.Make("Segoe UI", 9.5f);
            DesktopBox.ForeColor = Color.FromArgb(214, 218, 224);
            DesktopBox.BackColor = Floor;
            DesktopBox.Location = new Point(36, 498);
            Controls.Add(DesktopBox);
        }

        // Borderless (WS_POPUP) has no minimize box, so Windows would decline a minimize
        // request silently. WS_MINIMIZEBOX adds the request without restoring any frame.
        const int WS_MINIMIZEBOX = 0x00020000;
        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.Style |= WS_MINIMIZEBOX; return cp; }
        }

        // Anywhere outside the close box counts as caption, so the window can be dragged by it.
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // 0x0084 is WM_NCHITTEST and 1 is HTCLIENT, so only points the default handler called
            // client area are reconsidered.
            if (m.Msg == 0x0084 && (int)m.Result == 1)
            {
                long lp = m.LParam.ToInt64();
                // LParam packs screen x and y as signed 16-bit halves; the short casts keep
                // negative coordinates on monitors left of or above the primary one, e.g. x -200
                // arrives as 0xFF38 and casts back to -200.
                Point c = PointToClient(new Point(unchecked((short)(lp & 0xFFFF)),
                                                  unchecked((short)((lp >> 16) & 0xFFFF))));
                // Answering HTCAPTION (2) lets Windows drag the window; the close box stays client
                // area so OnMouseUp receives its click.
                if (!CloseBox.Contains(c)) m.Result = (IntPtr)2;
            }
        }

        /// <summary>
        /// Repaints just the close box, and only when the hover state actually changes.
        /// </summary>
        void SetOverClose(bool over) { if (over != OverClose) { OverClose = over; Invalidate(CloseBox); } }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); SetOverClose(CloseBox.Contains(e.Location)); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); SetOverClose(false); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left && CloseBox.Contains(e.Location)) Close();
        }

        void OnMain()
        {
            if (Done)
            {
                // Hand over to the launcher, which downloads the game on its first run, then quit.
                try
                {
                    var psi = new ProcessStartInfo(Installer.LauncherPath);
                    psi.WorkingDirectory = Installer.Dir;
                    Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Couldn't start the launcher: " + ex.Message, "Vantage Setup",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The form stays open in the done phase so PLAY can be pressed again.
                    return;
                }
                Close();
                return;
            }

            try
            {
                // Runs on the UI thread, so the window does not repaint until Install returns or
                // throws.
                Installer.Install(DesktopBox.Checked);
                Done = true;
                Failed = false;
                Line = "Vantage is installed. Press PLAY to open the launcher; it downloads the game the first time.";
                Main.Text = "PLAY";
                DesktopBox.Visible = false;
            }
            catch (Exception ex)
            {
                Failed = true;
                // The exception's own message is shown, such as Install's request to close the
                // launcher; Done stays false so pressing INSTALL retries.
                Line = ex.Message;
            }
            Invalidate();
        }

        // Preview hook for the screenshot flow: jump straight to the done state.
        public void PreviewDone()
        {
            // Gives the same visible state as a successful install, without running
            // Installer.Install.
            Done = true;
            Line = "Vantage is installed. Press PLAY to open the launcher; it downloads the game the first time.";
            Main.Text = "PLAY";
            DesktopBox.Visible = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            if (Art != null) g.DrawImage(Art, new Rectangle(0, 0, W, ArtH));
            // Fades from transparent at row 278 to opaque Floor at row 428, blending the art into
            // the strip below; the brush reaches one row past the fill at each end so its tiled
            // edge never falls inside the band.
            using (var grad = new LinearGradientBrush(new Rectangle(0, ArtH - 150, W, 151),
                Color.FromArgb(0, Floor), Floor, 90f))
                g.FillRectangle(grad, 0, ArtH - 149, W, 150);
            using (var floor = new SolidBrush(Floor)) g.FillRectangle(floor, 0, ArtH, W, H - ArtH);

            using (var box = new SolidBrush(OverClose ? Accent : Color.FromArgb(150, 10, 11, 14)))
                g.FillRectangle(box, CloseBox);
            using (var pen = new Pen(Color.White, 1.8f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The centre is (735, 19) by integer division; the two 12-pixel diagonals draw the
                // cross.
                int cx = CloseBox.X + CloseBox.Width/2, cy = CloseBox.Y + CloseBox.Height/2;
                g.DrawLine(pen, cx-6, cy-6, cx+6, cy+6);
                g.DrawLine(pen, cx+6, cy-6, cx-6, cy+6);
                g.SmoothingMode = SmoothingMode.Default;
            }
            using (var hairline = new Pen(Color.FromArgb(52, 54, 60))) g.DrawRectangle(hairline, 0, 0, W-1, H-1);

            // The text column spans x 36 to 492, clear of the button that starts at x 516.
            int left = 36, width = 492 - left;
            using (var small = UiFont.Make("Segoe UI Semibold", 8.5f))
            using (var body = UiFont.Make("Segoe UI", 10.5f))
            using (var fine = UiFont.Make("Segoe UI", 8.5f))
            using (var sub = new SolidBrush(Color.FromArgb(150, 156, 166)))
            using (var txt = new SolidBrush(Failed ? Color.FromArgb(240, 150, 150) : Color.FromArgb(226, 229, 234)))
            {
                g.DrawString(Done ? "ALL DONE" : "SETUP", small, sub, left, 412);
                // The status text wraps inside a 44-pixel-tall box and is clipped beyond it.
                g.DrawString(Line, body, txt, new RectangleF(left - 1, 430, width, 44));
                if (!Done)
                {
                    g.DrawString("Installs to " + Installer.Dir + "  (no administrator rights needed)", fine, sub,
                        new RectangleF(left, 476, width, 18));
                }
                else
                {
                    // Reads the hidden checkbox, so the footer names the shortcuts Install was
                    // asked to create.
                    g.DrawString("Shortcuts: " + (DesktopBox.Checked ? "desktop and Start menu" : "Start menu")
                        + ".  Remove it any time from Windows' installed apps.", fine, sub,
                        new RectangleF(left, 476, width, 18));
                }
            }
        }
    }
}
