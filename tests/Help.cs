using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Forms and the process-wide VANTAGE_SETUP_TEST don't mix with tests running at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VL {
    static class Help {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Help).Assembly.Location);
        // The key= of the default launcher.cfg that the setup carries.
        public static readonly string PublicKey = new StreamReader(typeof(SetupForm).Assembly.GetManifestResourceStream("launcher.cfg"))
            .ReadToEnd().Split('\n').First(l => l.StartsWith("key=")).Substring(4).Trim();

        // Three chunks of 1 KiB for servers that publish with 1024-byte chunks.
        public static readonly string Abc = new string('a', 1024) + new string('b', 1024) + new string('c', 1024);

        public static string Temp() {
            string d = Path.Combine(Path.GetTempPath(), "vl-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort() {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        // Runs a built program as a user would, with extra environment variables "NAME=value".
        public static int Run(string exe, string args, params string[] env) {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            foreach (string e in env) psi.EnvironmentVariables[e.Split('=')[0]] = e.Substring(e.IndexOf('=') + 1);
            using (Process p = Process.Start(psi)) {
                Assert.True(p.WaitForExit(120000), exe + " " + args + " did not finish");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// A game folder for the update server: the stand-in game and the given files, "name=content".
        /// </summary>
        public static string Game(params string[] files) {
            string d = Temp();
            File.Copy(Path.Combine(Bin, "Vantage.exe"), Path.Combine(d, "Vantage.exe"));
            foreach (string f in files) File.WriteAllText(Path.Combine(d, f.Split('=')[0]), f.Substring(f.IndexOf('=') + 1));
            return d;
        }

        // A launcher installed in its own folder, pointed at the stand-in server on port.
        public static string Launcher(int port, string key = null) {
            string d = Temp();
            File.Copy(Path.Combine(Bin, "VantageLauncher.exe"), Path.Combine(d, "VantageLauncher.exe"));
            File.WriteAllText(Path.Combine(d, "launcher.cfg"), "server=http://localhost:" + port + "\nkey=" + (key ?? PublicKey) + "\ninstall=Game\n");
            return d;
        }

        // An Updater as LauncherProgram.Main sets one up, for a launcher in dir.
        public static Updater Updater(int port, string dir) {
            return new Updater { GameDir = Path.Combine(dir, "Game"), Log = new LogFile(Path.Combine(dir, "launcher.log")),
                                 Servers = new[] { "http://localhost:" + port }, PublicKey = PublicKey };
        }

        public static string Log(string launcherDir) { return File.ReadAllText(Path.Combine(launcherDir, "launcher.log")); }

        // Pumps the form's messages until done() holds.
        public static void Until(Func<bool> done, int ms = 30000) {
            DateTime stop = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done() && DateTime.UtcNow < stop) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
            Assert.True(done(), "timed out");
        }

        public static object Field(object o, string name) {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void Call(object o, string name) {
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, null);
        }
    }
}
