// Stand-in for the game's update server. When it starts it publishes a game folder as one version:
// each file split into chunks (4 MiB at most), the manifest that Manifest.Parse reads, signed with
// the private key in signing-key.xml (its public half is the key= of the default launcher.cfg).
// Given a launcher program file and a build number it also offers that as a launcher update.
//   UpdateServer.exe PORT GAME_DIR VERSION [--chunk BYTES] [--launcher FILE BUILD [SERVERS]]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VL {
    /// <summary>
    /// The constructor builds every answer before the listener starts: Publish splits each file
    /// into chunks kept by hash, so identical chunks are stored once, and the manifest text and the
    /// launcher info are each signed with RSA over SHA-256. A background thread takes each request
    /// and hands it to the thread pool, where Answer looks for a fixed page first, then "/chunk/"
    /// followed by a hash, and otherwise answers 404. Each chunk answer is a copy, so DamageNext
    /// flips a byte of that copy only, and the flip comes before the optional raw deflate, so the
    /// damaged bytes are what gets compressed.
    /// </summary>
    public class UpdateServer : IDisposable {
        readonly HttpListener Listener = new HttpListener();
        // Fixed answers by URL path, and chunks by hash.
        readonly Dictionary<string, byte[]> Pages = new Dictionary<string, byte[]>();
        readonly Dictionary<string, byte[]> Chunks = new Dictionary<string, byte[]>();
        /// <summary>
        /// For tests: the next this many chunk answers have a byte flipped.
        /// </summary>
        public int DamageNext;

        /// <summary>
        /// A missing game folder publishes nothing, so /latest answers 404.
        /// </summary>
        public UpdateServer(int port, string gameDir, string version, int chunkSize = Manifest.MaxChunk,
                            string launcherExe = null, int build = 0, string servers = "") {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(Util.AppDir, "signing-key.xml")));
                if (Directory.Exists(gameDir)) {
                    byte[] mf = Encoding.UTF8.GetBytes(Publish(gameDir, version, chunkSize).ToText());
                    Pages["/latest"] = Encoding.UTF8.GetBytes(version);
                    Pages["/manifest/" + version] = mf;
                    Pages["/sig/" + version] = rsa.SignData(mf, "SHA256");
                }
                if (launcherExe != null) {
                    byte[] exe = File.ReadAllBytes(launcherExe);
                    byte[] info = Encoding.ASCII.GetBytes("build=" + build + "\nsha=" + Util.Sha(exe) + "\nsize=" + exe.Length + "\nservers=" + servers + "\n");
                    Pages["/launcher/info"] = info;
                    Pages["/launcher/sig"] = rsa.SignData(info, "SHA256");
                    Pages["/launcher/exe"] = exe;
                }
            }
            Listener.Prefixes.Add("http://localhost:" + port + "/");
            Listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        Manifest Publish(string gameDir, string version, int chunkSize) {
            Manifest m = new Manifest { Version = version, Exe = "Vantage.exe" };
            string root = Path.GetFullPath(gameDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories)) {
                byte[] data = File.ReadAllBytes(path);
                FileEntry f = new FileEntry { Path = path.Substring(root.Length).Replace('\\', '/'), Size = data.Length, Hash = Util.Sha(data) };
                for (int at = 0; at < data.Length; at += chunkSize) {
                    int n = Math.Min(chunkSize, data.Length - at);
                    ChunkRef c = new ChunkRef { Hash = Util.Sha(data, at, n), Size = n };
                    byte[] part = new byte[n];
                    Buffer.BlockCopy(data, at, part, 0, n);
                    Chunks[c.Hash] = part;
                    f.Chunks.Add(c);
                }
                m.Files.Add(f);
            }
            return m;
        }

        void Serve() {
            while (Listener.IsListening) {
                HttpListenerContext ctx;
                try { ctx = Listener.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        }

        void Answer(HttpListenerContext ctx) {
            string path = ctx.Request.Url.AbsolutePath;
            byte[] body, raw;
            if (Pages.TryGetValue(path, out body)) ctx.Response.StatusCode = 200;
            else if (path.StartsWith("/chunk/") && Chunks.TryGetValue(path.Substring(7), out raw)) {
                body = (byte[])raw.Clone();
                if (DamageNext > 0 && Interlocked.Decrement(ref DamageNext) >= 0) body[0] ^= 0xff;
                if (ctx.Request.Headers["X-Accept-Enc"] == "deflate") {
                    using (MemoryStream ms = new MemoryStream()) {
                        using (DeflateStream z = new DeflateStream(ms, CompressionMode.Compress)) z.Write(body, 0, body.Length);
                        body = ms.ToArray();
                    }
                    ctx.Response.Headers["X-Enc"] = "deflate";
                }
            } else {
                ctx.Response.StatusCode = 404;
                body = Encoding.ASCII.GetBytes("Not found");
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + ctx.Request.HttpMethod + " " + path + " " + ctx.Response.StatusCode + " " + body.Length);
            try {
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            } catch { }
        }

        public void Dispose() { Listener.Close(); }

        static void Main(string[] args) {
            int chunk = Manifest.MaxChunk, build = 0;
            string exe = null, servers = "";
            for (int i = 3; i < args.Length; i++) {
                if (args[i] == "--chunk") chunk = int.Parse(args[++i]);
                else if (args[i] == "--launcher") {
                    exe = args[++i]; build = int.Parse(args[++i]);
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) servers = args[++i];
                }
            }
            new UpdateServer(int.Parse(args[0]), args[1], args[2], chunk, exe, build, servers);
            Console.WriteLine("Update server on http://localhost:" + args[0] + "/, version " + args[2] + (exe != null ? ", launcher build " + build : ""));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
