/*
 * Unit checks, with no server, of what the updater builds on: the manifest text format, signature
 * checks, path and version rules, deflate unpacking and the launcher info format. Each test starts
 * from one accepted input, then tries variations that must throw or be refused.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VL {
    public class LauncherRules {
        /// <summary>
        /// 64 copies of one character, the length of a hex SHA-256, so it passes as a hash.
        /// </summary>
        static string H(char c) { return new string(c, 64); }

        [Fact]
        public void ManifestParseRefusesWhatUpdaterMustNotActOn() {
            // data/A.pak has 5 bytes in two chunks of 2 and 3, so the sizes add up.
            string ok = "version\t3\nexe\tVantage.exe\nfile\tdata/A.pak\t5\t" + H('a') + "\nchunk\t" + H('b') + "\t2\nchunk\t" + H('c') + "\t3\n";
            Manifest m = Manifest.Parse(ok);
            // ToText returns exactly the parsed text, so a manifest round-trips byte for byte.
            Assert.Equal(ok, m.ToText());
            // Find ignores case and returns the same entry object.
            Assert.Same(m.Files[0], m.Find("DATA/a.pak"));
            // In the 4 MiB case the file becomes 5 MiB + 2 = 5242882 bytes and the second chunk
            // 5242880, so the sum still matches and only the chunk limit is broken.
            foreach (string bad in new[] {
                ok + "size\t4\n",                                               // unknown line
                ok.Replace("data/A.pak", "../A.pak"),                           // leaves the folder
                ok.Replace("\t3\n", "\t4\n"),                                   // chunks don't add up
                ok.Replace("\t5\t", "\t" + (5 * 1024 * 1024 + 2) + "\t").Replace("\t3\n", "\t" + 5 * 1024 * 1024 + "\n"), // over 4 MiB
                ok.Replace(H('b'), "../x"),                                     // not a hash
                ok.Replace("version\t3\n", ""),                                 // no version
            })
                Assert.ThrowsAny<Exception>(() => Manifest.Parse(bad));
        }

        [Fact]
        public void SignAcceptsOnlyASignatureOfTheSameBodyByTheKey() {
            using (RSACryptoServiceProvider mine = new RSACryptoServiceProvider(1024), other = new RSACryptoServiceProvider(1024)) {
                byte[] body = Encoding.UTF8.GetBytes("version\t1\n");
                byte[] sig = mine.SignData(body, "SHA256");
                string key = mine.ToXmlString(false);
                Assert.True(Sign.Check(body, sig, key));
                Assert.False(Sign.Check(Encoding.UTF8.GetBytes("version\t2\n"), sig, key));
                Assert.False(Sign.Check(body, sig, other.ToXmlString(false)));
                // An empty, malformed or foreign key, or an empty signature, gives false rather
                // than an exception.
                Assert.False(Sign.Check(body, sig, ""));
                Assert.False(Sign.Check(body, sig, "<RSAKeyValue>nonsense"));
                Assert.False(Sign.Check(body, new byte[0], key));
            }
        }

        [Fact]
        public void SafeRelAndIsVersionKeepToTheGameFolderAndPlainUrls() {
            // Both slash kinds work as separators.
            Assert.True(Util.SafeRel("data/level 1.pak") && Util.SafeRel("a\\b.txt"));
            // Refused: empty, rooted, drive-relative, climbing out of the folder, an empty segment
            // and a trailing slash.
            foreach (string bad in new[] { "", "/etc/passwd", "\\x", "C:x", "a/../../b", "..", "a//b", "a/" })
                Assert.False(Util.SafeRel(bad), bad);
            Assert.True(Util.IsVersion("1.2.3-beta_4"));
            // Dots, hyphens and underscores may appear, but not .., / or ?, and an empty version
            // is refused.
            Assert.False(Util.IsVersion("..") || Util.IsVersion("1/2") || Util.IsVersion("") || Util.IsVersion("1?x"));
        }

        [Fact]
        public void UnpackGivesExactlyTheSizeOrThrows() {
            byte[] raw = Encoding.ASCII.GetBytes("hello hello hello");
            MemoryStream ms = new MemoryStream();
            using (DeflateStream z = new DeflateStream(ms, CompressionMode.Compress)) z.Write(raw, 0, raw.Length);
            byte[] packed = ms.ToArray();
            // The 17 bytes come back only when exactly 17 are asked for. One more or one fewer
            // throws, and so does input that is not deflate data.
            Assert.Equal(raw, Util.Unpack(packed, raw.Length));
            Assert.ThrowsAny<Exception>(() => Util.Unpack(packed, raw.Length + 1));
            Assert.ThrowsAny<Exception>(() => Util.Unpack(packed, raw.Length - 1));
            Assert.ThrowsAny<Exception>(() => Util.Unpack(raw, raw.Length));
        }

        [Fact]
        public void LauncherInfoParseNeedsBuildShaAndSize() {
            // build, a 64-character sha and size are required; servers= is optional.
            string ok = "build=7\nsha=" + H('e') + "\nsize=10\nservers=http://a;http://b\n";
            LauncherInfo li = LauncherInfo.Parse(ok);
            Assert.Equal(7, li.Build);
            Assert.Equal("http://a;http://b", li.Servers);
            Assert.Equal("", LauncherInfo.Parse(ok.Replace("servers=http://a;http://b\n", "")).Servers);
            // A line without = throws too.
            foreach (string bad in new[] { ok.Replace("build=7\n", ""), ok.Replace("build=7", "build=x"), ok.Replace(H('e'), "abc"), ok + "junk\n" })
                Assert.ThrowsAny<Exception>(() => LauncherInfo.Parse(bad));
        }
    }
}
