/*
 * Main reads a config file beside the executable, builds an Updater from it, and then takes one of
 * two paths. With --update or --repair as the first argument it runs without a window. In that
 * case it may self-update and hand off to the new copy; otherwise it checks, updates if needed,
 * and returns 0, or logs the failure and returns 1. Otherwise it shows the launcher window under a
 * per-directory mutex, or in --shot mode saves an image of it instead. If the window sets Restart,
 * the program relaunches itself with --updated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace VL {
internal static class LauncherProgram {
    [STAThread]
    private static int Main(string[] args) {
        Net.Setup();
        string dir = Util.AppDir;
        LogFile log = new LogFile(Path.Combine(dir, "launcher.log"));
        Cfg cfg = Cfg.Load(Path.Combine(dir, "launcher.cfg"));

        // "--updated" marks a copy started by a self-update or restart; it is stripped so the
        // args[0] checks below see the real command.
        bool updated = Array.IndexOf(args, "--updated") >= 0;
        if (updated) args = Array.FindAll(args, delegate(string a) { return a != "--updated"; });

        SelfUpdate.CleanUp();
        string install = cfg.Get("install", "Game");
        Updater up = new Updater();
        up.Log = log;
        up.Servers = cfg.Get("server", "").Split(';');
        up.PublicKey = cfg.Get("key", "");
        // A relative install setting, such as the default "Game", is resolved against the
        // launcher's own directory.
        up.GameDir = Path.IsPathRooted(install) ? install : Path.Combine(dir, install);

        if (args.Length > 0 && (args[0] == "--update" || args[0] == "--repair")) {
            try {
                log.Line("Launcher v" + LauncherInfo.Display(SelfUpdate.Serial) + " (update " + SelfUpdate.Serial + ", program build " + SelfUpdate.MyBuild + ")");
                // A copy started with --updated skips self-update, so the handoff happens at most
                // once per run.
                if (!updated) {
                    string[] alt;
                    if (SelfUpdate.Run(up.Servers, up.PublicKey, log, cfg, out alt)) {
                        // The new copy repeats the update and logs its own result, and its exit code is ours.
                        Process p = Process.Start(SelfUpdate.ExePath, string.Join(" ", args) + " --updated");
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                    // When no handoff happens, the self-update step may still return an
                    // alternative server list, which replaces the configured one.
                    if (alt != null) up.Servers = alt;
                }
                up.LoadLocal();
                if (args[0] == "--repair") up.ForgetState();
                string err = up.Check();
                // A non-null Check result is an error message; throwing it routes it to the FAILED
                // log line and exit code 1.
                if (err != null) throw new Exception(err);
                DateTime t = DateTime.UtcNow;
                if (up.NeedsUpdate()) up.Update(); else log.Line("Already up to date (" + up.Latest.Version + ")");
                log.Line("OK in " + (DateTime.UtcNow - t).TotalSeconds.ToString("0.0") + " s, can play: " + up.CanPlay());
                return 0;
            } catch (Exception ex) {
                log.Line("FAILED: " + ex.Message);
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool shot = args.Length > 1 && args[0] == "--shot";
        bool created;
        bool restart = false;
        // The name hashes the lowercased directory, so copies in different folders can run side by
        // side. A second copy from the same folder is refused unless it is in --shot mode.
        using (Mutex once = new Mutex(true, "VantageLauncher_" + Util.Sha(Encoding.UTF8.GetBytes(dir.ToLowerInvariant())).Substring(0, 16), out created)) {
            if (!created && !shot) {
                MessageBox.Show("The Vantage launcher is already open.", "Vantage", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            LauncherForm f = new LauncherForm(up);
            f.SkipSelfUpdate = updated;
            f.Config = cfg;
            if (shot) {
                // Screenshot mode: draw the window to a bitmap after a delay.
                // An optional third argument other than "live" previews that page.
                up.LoadLocal();
                if (args.Length > 2 && args[2] != "live") {
                    up.Check();
                    f.Preview(args[2]);
                    Shot.Save(f, args[1], 900);
                } else Shot.Save(f, args[1], 6000);
            } else {
                Application.Run(f);
            }
            // The relaunch below runs only after the using block has released the mutex, so the
            // new copy can create it.
            restart = f.Restart;
        }
        if (restart) {
            try {
                // Quote every original argument so paths with spaces survive the round trip.
                Process.Start(SelfUpdate.ExePath, (args.Length > 0 ? "\"" + string.Join("\" \"", args) + "\" " : "") + "--updated");
            } catch (Exception ex) { log.Line("Couldn't restart the launcher: " + ex.Message); }
        }
        return 0;
    }
}
}
