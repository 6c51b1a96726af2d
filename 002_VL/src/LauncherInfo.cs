using System;
using System.Reflection;

namespace VL {
    /// <summary>
    /// The signed description of a launcher update, "key=value" lines: build, sha and size of the
    /// program, and servers, a new ';' server list or empty.
    /// </summary>
    public class LauncherInfo {
        public int Build;
        public string Sha = "";
        public long Size;
        public string Servers = "";

        /// <summary>
        /// Throws on malformed info: every key but servers is required.
        /// </summary>
        public static LauncherInfo Parse(string text) {
            LauncherInfo li = new LauncherInfo();
            bool build = false, sha = false, size = false;
            foreach (string raw in text.Split('\n')) {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) throw new FormatException("bad line: " + line);
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                if (k == "build") { li.Build = int.Parse(v); build = true; }
                else if (k == "sha" && Manifest.IsHash(v)) { li.Sha = v; sha = true; }
                else if (k == "size") { li.Size = long.Parse(v); size = true; }
                else if (k == "servers") li.Servers = v;
                else throw new FormatException("bad line: " + line);
            }
            if (!build || !sha || !size) throw new FormatException("incomplete launcher info");
            return li;
        }

        /// <summary>
        /// The build number is the third part of the program's assembly version, set by the
        /// launcher's build. A file that can't be read gives 0.
        /// </summary>
        public static int BuildOf(string exePath) {
            try { return AssemblyName.GetAssemblyName(exePath).Version.Build; } catch { return 0; }
        }

        // The version people see: this program's major and minor, then the serial.
        public static string Display(int serial) {
            Version v = typeof(LauncherInfo).Assembly.GetName().Version;
            return v.Major + "." + v.Minor + "." + serial;
        }
    }
}
