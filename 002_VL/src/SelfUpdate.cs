/*
 * Checks the update servers for a signed, newer launcher build and swaps the executable on disk
 * for the downloaded one. It also records the applied build number beside the executable. Run
 * tries the servers in order and acts on the first one that returns a valid signed info block,
 * comparing that block's build with Serial. Serial is the larger of the executable's own build and
 * the number saved in launcher.dat. The running file is renamed to VantageLauncher.old and the
 * downloaded .new file takes its place; CleanUp later removes both leftovers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VL {
    public static class SelfUpdate {

        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }
        public static int MyBuild { get { return LauncherInfo.BuildOf(ExePath); } }
        static string Dir { get { return Path.GetDirectoryName(ExePath); } }
        static string OldPath { get { return Path.Combine(Dir, "VantageLauncher.old"); } }
        static string SerialFile { get { return Path.Combine(Dir, "launcher.dat"); } }

        public static int Serial {
            get {
                int n = MyBuild;
                // launcher.dat can only raise the value: build 5 with a file holding 7 gives 7,
                // while an unreadable, missing or smaller number leaves 5.
                try { int s; if (File.Exists(SerialFile) && int.TryParse(File.ReadAllText(SerialFile).Trim(), out s) && s > n) n = s; } catch { }
                return n;
            }
        }

        public static void CleanUp() {
            // A delete of a file still in use throws, so this tries up to ten times, 200 ms apart,
            // and then gives up silently.
            for (int i = 0; i < 10; i++) {
                try {
                    if (File.Exists(OldPath)) File.Delete(OldPath);
                    if (File.Exists(ExePath + ".new")) File.Delete(ExePath + ".new");
                    break;
                } catch { Thread.Sleep(200); }
            }
        }

        public static bool Run(string[] servers, string publicKey, LogFile log, Cfg cfg, out string[] newServers) {
            newServers = null;
            int mine = Serial;
            foreach (string s in servers) {
                string u = s.Trim().TrimEnd('/');
                if (u.Length == 0) continue;
                byte[] body, sig;
                int st = Net.Send("GET", u + "/launcher/info", null, null, null, out body, 8000);
                // A 404 means this server has no launcher update, and the search ends without
                // asking the other servers.
                if (st == 404) return false;
                if (st != 200) continue;
                if (Net.Send("GET", u + "/launcher/sig", null, null, null, out sig, 8000) != 200) continue;
                // Only the info block is signed; the program itself is trusted through the size
                // and SHA listed in that block.
                if (!Sign.Check(body, sig, publicKey)) { log.Line("A launcher update on " + u + " is not signed by the developer: ignored"); continue; }
                LauncherInfo li;
                try { li = LauncherInfo.Parse(Encoding.ASCII.GetString(body)); } catch { continue; }
                // Because Serial includes launcher.dat, an update that was already applied without
                // a new program is not applied again.
                if (li.Build <= mine) return false;
                bool codeChanged = false;
                string exe = ExePath, nw = exe + ".new";
                try {
                    // The program is downloaded only when the local file's hash differs, so an
                    // update may change just the server list and the saved build.
                    if (Util.Sha(File.ReadAllBytes(exe)) != li.Sha) {
                        byte[] prog;
                        if (Net.Send("GET", u + "/launcher/exe", null, null, null, out prog, 120000) != 200
                            || prog.Length != li.Size || Util.Sha(prog) != li.Sha) { log.Line("Launcher update " + li.Build + " did not download properly from " + u); continue; }
                        File.WriteAllBytes(nw, prog);
                        if (File.Exists(OldPath)) File.Delete(OldPath);
                        // The running file is moved aside rather than overwritten; if the final
                        // move fails, the original is moved back before the error is rethrown.
                        File.Move(exe, OldPath);
                        try { File.Move(nw, exe); }
                        catch { File.Move(OldPath, exe); throw; }
                        codeChanged = true;
                    }
                    if (li.Servers.Length > 0 && cfg != null && cfg.Get("server", "") != li.Servers) {
                        cfg.Set("server", li.Servers); cfg.Save();
                        newServers = li.Servers.Split(';');
                        log.Line("Server address changed to " + li.Servers);
                    }
                    File.WriteAllText(SerialFile, li.Build.ToString());
                    log.Line("Launcher update v" + LauncherInfo.Display(li.Build) + " applied (was v" + LauncherInfo.Display(mine) + ")" + (codeChanged ? ", new launcher program" : ""));
                    // Returns true only when the executable was replaced.
                    return codeChanged;
                } catch (Exception e) {
                    log.Line("Couldn't apply launcher update " + li.Build + " (" + e.Message + ").");
                    try { if (File.Exists(nw)) File.Delete(nw); } catch { }
                    // A failure after the swap, for example while saving the config, still returns
                    // true because the program on disk did change.
                    return codeChanged;
                }
            }
            return false;
        }
    }
}
