using Microsoft.Win32;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading;
using System.Windows.Forms;

namespace VL
{
    // Same font rule as the launcher: a family the local system lacks would silently inherit
    // each glyph's width from whatever substitute it falls back to.
    internal static class UiFont
    {
        /// <summary>
        /// Under Mono, the Windows font families are replaced with the DejaVu families at a smaller
        /// size.
        /// </summary>
        public static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
        public static Font Make(string family, float size)
        {
            if (!Mono) return new Font(family, size);
            bool mono = family.IndexOf("Consolas", StringComparison.OrdinalIgnoreCase) >= 0;
            bool bold = family.IndexOf("Semibold", StringComparison.OrdinalIgnoreCase) >= 0
                     || family.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
            // The size is scaled to 88%. For example, 17f becomes 14.96f.
            return new Font(mono ? "DejaVu Sans Mono" : "DejaVu Sans", size * 0.88f,
                bold ? FontStyle.Bold : FontStyle.Regular);
        }
    }

    // "setup --shot <file>". Prints the form off-screen instead of on it, because a live capture
    // records another process's pixels over the parts painted with GDI+, and a Save As dialog in
    // front is enough to put itself in the middle of it.
    internal static class Shot
    {
        public static void Save(Form f, string file, int settleMs = 600)
        {
            f.StartPosition = FormStartPosition.Manual;
            // Off-screen, the form still lays out and paints, but nothing on the desktop can cover
            // it.
            f.Location = new Point(-4000, -4000);
            f.ShowInTaskbar = false;
            f.Show();
            var stop = DateTime.UtcNow.AddMilliseconds(settleMs);
            // Messages are pumped for settleMs so that every control gets painted before the
            // capture.
            while (DateTime.UtcNow < stop)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The form may close itself while events are pumped.
            if (f.IsDisposed) return;
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            f.Close();
        }
    }
}
