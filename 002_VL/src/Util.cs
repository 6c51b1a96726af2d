using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace VL {
    /// <summary>
    /// Small helpers shared by the launcher: its folder, hashes, path and version rules, and sizes.
    /// </summary>
    public static class Util {
        public static string AppDir { get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); } }

        public static string Sha(byte[] data) { return Sha(data, 0, data.Length); }

        /// <summary>
        /// SHA-256 as lowercase hex. A new hasher per call, so download workers can hash at once.
        /// </summary>
        public static string Sha(byte[] data, int offset, int count) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] h = sha.ComputeHash(data, offset, count);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// A manifest path must stay inside the game folder: relative, no drive, no ".." and no
        /// empty part.
        /// </summary>
        public static bool SafeRel(string path) {
            if (string.IsNullOrEmpty(path) || path.IndexOf(':') >= 0 || Path.IsPathRooted(path)) return false;
            foreach (string part in path.Split('/', '\\'))
                if (part.Length == 0 || part == "..") return false;
            return true;
        }

        // The version goes into a URL path, so only plain characters are allowed.
        public static bool IsVersion(string text) {
            return text != null && Regex.IsMatch(text, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");
        }

        /// <summary>
        /// Raw deflate back to exactly size bytes. Fewer or more throws.
        /// </summary>
        public static byte[] Unpack(byte[] data, int size) {
            byte[] b = new byte[size];
            using (DeflateStream z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)) {
                int got = 0;
                while (got < size) { int n = z.Read(b, got, size - got); if (n <= 0) break; got += n; }
                if (got != size || z.ReadByte() >= 0) throw new InvalidDataException("The chunk does not unpack to " + size + " bytes.");
            }
            return b;
        }

        public static string Size(long bytes) {
            if (bytes < 1024) return bytes + " B";
            string[] units = { "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = -1;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + units[i];
        }
    }
}
