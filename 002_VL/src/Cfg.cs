using System;
using System.Collections.Generic;
using System.IO;

namespace VL {
    /// <summary>
    /// launcher.cfg: "key=value" lines. Other lines are kept as they are when it is saved.
    /// </summary>
    public class Cfg {
        readonly string FilePath;
        readonly List<string> Lines = new List<string>();

        Cfg(string path) { FilePath = path; }

        /// <summary>
        /// A missing file gives an empty config.
        /// </summary>
        public static Cfg Load(string path) {
            Cfg c = new Cfg(path);
            if (File.Exists(path)) c.Lines.AddRange(File.ReadAllLines(path));
            return c;
        }

        int Find(string key) {
            for (int i = 0; i < Lines.Count; i++) {
                int eq = Lines[i].IndexOf('=');
                if (eq > 0 && Lines[i].Substring(0, eq).Trim() == key) return i;
            }
            return -1;
        }

        public string Get(string key, string def) {
            int i = Find(key);
            return i < 0 ? def : Lines[i].Substring(Lines[i].IndexOf('=') + 1).Trim();
        }

        public void Set(string key, string value) {
            int i = Find(key);
            if (i < 0) Lines.Add(key + "=" + value); else Lines[i] = key + "=" + value;
        }

        public void Save() { File.WriteAllLines(FilePath, Lines); }
    }
}
