using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace VL {
    public class ChunkRef {
        public string Hash;
        public int Size;
    }

    public class FileEntry {
        public string Path;
        public long Size;
        public string Hash;
        public List<ChunkRef> Chunks = new List<ChunkRef>();
    }

    /// <summary>
    /// The signed list of the game's files, as tab-separated lines: "version", "exe", then a
    /// "file" line (path, size, hash) followed by its "chunk" lines (hash, size).
    /// </summary>
    public class Manifest {
        /// <summary>
        /// BuildFile reads a chunk into a 4 MiB buffer.
        /// </summary>
        public const int MaxChunk = 4 * 1024 * 1024;

        public string Version = "";
        public string Exe = "";
        public List<FileEntry> Files = new List<FileEntry>();

        // Paths are matched case-insensitively, as Updater's state is.
        public FileEntry Find(string path) {
            foreach (FileEntry f in Files) if (string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)) return f;
            return null;
        }

        /// <summary>
        /// Throws on anything Updater must not act on: a malformed line, an unsafe path, chunks
        /// that don't add up to their file or don't fit the buffer.
        /// </summary>
        public static Manifest Parse(string text) {
            Manifest m = new Manifest();
            FileEntry cur = null;
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] f = line.Split('\t');
                if (f[0] == "version" && f.Length == 2 && Util.IsVersion(f[1])) m.Version = f[1];
                else if (f[0] == "exe" && f.Length == 2 && Util.SafeRel(f[1])) m.Exe = f[1];
                else if (f[0] == "file" && f.Length == 4 && Util.SafeRel(f[1]) && IsHash(f[3])) {
                    cur = new FileEntry { Path = f[1], Size = long.Parse(f[2]), Hash = f[3] };
                    if (cur.Size < 0) throw new FormatException("bad size for " + cur.Path);
                    m.Files.Add(cur);
                } else if (f[0] == "chunk" && f.Length == 3 && cur != null && IsHash(f[1])) {
                    int size = int.Parse(f[2]);
                    if (size <= 0 || size > MaxChunk) throw new FormatException("bad chunk size in " + cur.Path);
                    cur.Chunks.Add(new ChunkRef { Hash = f[1], Size = size });
                } else throw new FormatException("bad line: " + line);
            }
            if (m.Version.Length == 0) throw new FormatException("no version");
            foreach (FileEntry e in m.Files) {
                long sum = 0;
                foreach (ChunkRef c in e.Chunks) sum += c.Size;
                if (sum != e.Size) throw new FormatException("chunks don't add up for " + e.Path);
            }
            return m;
        }

        internal static bool IsHash(string s) { return Regex.IsMatch(s, "^[0-9a-f]{64}$"); }

        public string ToText() {
            StringBuilder sb = new StringBuilder();
            sb.Append("version\t").Append(Version).Append('\n');
            if (Exe.Length > 0) sb.Append("exe\t").Append(Exe).Append('\n');
            foreach (FileEntry f in Files) {
                sb.Append("file\t").Append(f.Path).Append('\t').Append(f.Size).Append('\t').Append(f.Hash).Append('\n');
                foreach (ChunkRef c in f.Chunks) sb.Append("chunk\t").Append(c.Hash).Append('\t').Append(c.Size).Append('\n');
            }
            return sb.ToString();
        }
    }
}
