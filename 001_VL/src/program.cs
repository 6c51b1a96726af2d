/*
 * Routes the command line to one of four modes and returns the exit code. --uninstall, optionally
 * with --quiet, removes the install; --silent installs without a window; --shot saves a picture of
 * the setup window; anything else runs the setup window. An exit code of 1 means the uninstall was
 * refused or cancelled, or the silent install failed.
 */
using Microsoft.Win32;
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

namespace VL
{
    internal static class SetupProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (args.Length > 0 && args[0] == "--uninstall")
            {
                // --quiet skips the running-process check and every dialog, so the removal goes
                // ahead unconditionally.
                bool quiet = (args.Length > 1 && args[1] == "--quiet");
                if (!quiet)
                {
                    if (Installer.Running())
                    {
                        MessageBox.Show("Close Vantage and its launcher first, then uninstall again.",
                            "Vantage", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 1;
                    }
                    // Cancel (Button2) is the default, so pressing Enter deletes nothing.
                    if (MessageBox.Show("Remove Vantage from this computer?\n\nThis deletes the launcher and the downloaded game, including your saved games.",
                        "Uninstall Vantage", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.OK)
                        return 1;
                }
                Installer.Uninstall();
                if (!quiet)
                    MessageBox.Show("Vantage has been removed.", "Vantage", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            else if (args.Length > 0 && args[0] == "--silent")
            {
                // Always adds the desktop shortcut; on failure the error goes to VantageSetup.log
                // in the temp folder, and a failure to write that log is ignored.
                try { Installer.Install(true); return 0; }
                catch (Exception ex)
                {
                    try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "VantageSetup.log"), ex.ToString()); } catch { }
                    return 1;
                }
            }
            else
            {
            SetupForm form = new SetupForm();
            if (args.Length > 1 && args[0] == "--shot")
            {
                if (args.Length > 2 && args[2] == "done") form.PreviewDone();
                Shot.Save(form, args[1], 700);
                return 0;
            }
            Application.Run(form);
            return 0;
            }
        }
    }
}
