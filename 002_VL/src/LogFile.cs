using System;
using System.IO;

namespace VL {
    /// <summary>
    /// launcher.log: one time-stamped line per call. The download workers log from their own
    /// threads, and a log that can't be written never stops the launcher.
    /// </summary>
    public class LogFile {
        readonly string FilePath;
        readonly object Gate = new object();

        public LogFile(string path) { FilePath = path; }

        public void Line(string text) {
            lock (Gate) {
                try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine); } catch { }
            }
        }
    }
}
