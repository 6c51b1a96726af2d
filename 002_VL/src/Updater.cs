/*
 * Keeps a game folder in step with a signed manifest, rebuilding changed files from
 * content-addressed chunks. Check picks the first server whose signed manifest is valid and sets
 * Latest and Base. Update then rebuilds each file whose recorded state does not match, reusing
 * chunks already on disk through Index and downloading the rest. State is saved in
 * .launcher/state.txt and maps each path to its size, last-write ticks and hash. A file therefore
 * counts as good without rehashing while its size and time stay unchanged. The progress counters
 * and Status are written by worker threads through Interlocked or volatile access.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace VL {

    public class Updater {
        public string[] Servers = new string[0];
        public string PublicKey = "";
        public string GameDir;
        public LogFile Log;
        public bool HideServer;

        public long Total, Done, Downloaded, ToDownload, WireBytes;
        public volatile string Status = "";
        public volatile bool Cancel;

        public Manifest Latest;
        public Manifest Installed;
        /// <summary>
        /// Set when a server answered 404 to /latest; Check clears it again if a later server
        /// supplies a manifest.
        /// </summary>
        public volatile bool NothingPublished;

        /// <summary>
        /// The server URL that supplied Latest; every chunk download goes there.
        /// </summary>
        string Base = "";

        /// <summary>
        /// What was true of a file right after it was written or verified: length, UTC last-write
        /// ticks and the whole-file hash.
        /// </summary>
        class Rec { public long Size, Time; public string Hash; }
        readonly Dictionary<string, Rec> State = new Dictionary<string, Rec>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index maps a chunk hash to a file and offset where those bytes are expected; ReadLocal
        /// checks the hash and drops entries that prove wrong.
        /// </summary>
        class Src { public string File; public long Offset; }
        readonly Dictionary<string, Src> Index = new Dictionary<string, Src>();
        readonly Dictionary<string, long> FileDownload = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        string Meta { get { return Path.Combine(GameDir, ".launcher"); } }
        string Full(string rel) { return Path.Combine(GameDir, rel.Replace('/', '\\')); }

        /// <summary>
        /// Any exception clears the loaded state entirely; lines with the wrong field count or an
        /// unsafe path are skipped one by one.
        /// </summary>
        public void LoadLocal() {
            Installed = null;
            State.Clear();
            try {
                string mf = Path.Combine(Meta, "manifest.txt");
                if (File.Exists(mf)) Installed = Manifest.Parse(File.ReadAllText(mf));
            } catch { Installed = null; }
            try {
                string p = Path.Combine(Meta, "state.txt");
                if (File.Exists(p)) foreach (string line in File.ReadAllLines(p)) {
                    string[] f = line.Split('\t');
                    if (f.Length == 4 && Util.SafeRel(f[0]))
                        State[f[0]] = new Rec { Size = long.Parse(f[1]), Time = long.Parse(f[2]), Hash = f[3] };
                }
            } catch { State.Clear(); }
        }

        void SaveState() {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Rec> kv in State)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.Size).Append('\t').Append(kv.Value.Time).Append('\t').Append(kv.Value.Hash).Append('\n');
            Directory.CreateDirectory(Meta);
            string p = Path.Combine(Meta, "state.txt");
            // The text is written to a .tmp file first, so a half-written state.txt is never read.
            File.WriteAllText(p + ".tmp", sb.ToString());
            if (File.Exists(p)) File.Delete(p);
            File.Move(p + ".tmp", p);
        }

        public void ForgetState() { State.Clear(); try { SaveState(); } catch { } }

        bool Matches(string rel, Rec r) {
            try {
                FileInfo fi = new FileInfo(Full(rel));
                // Only size and write time are compared, not content, which keeps the check cheap.
                return fi.Exists && fi.Length == r.Size && fi.LastWriteTimeUtc.Ticks == r.Time;
            } catch { return false; }
        }

        bool IsOk(FileEntry f) {
            Rec r;
            // A file is good when its recorded hash equals the manifest's hash and the disk still
            // matches that record.
            return State.TryGetValue(f.Path, out r) && r.Hash == f.Hash && Matches(f.Path, r);
        }

        public bool CanPlay() {
            if (Installed == null || Installed.Exe.Length == 0) return false;
            foreach (FileEntry f in Installed.Files) if (!IsOk(f)) return false;
            return File.Exists(Full(Installed.Exe));
        }

        public string ExePath { get { return Installed == null ? "" : Full(Installed.Exe); } }

        /// <summary>
        /// Returns null on success, otherwise a message. Each failing server overwrites problem, so
        /// the message describes the last server tried; the initial text survives only when no
        /// server entry is non-empty.
        /// </summary>
        public string Check() {
            Latest = null;
            NothingPublished = false;
            string problem = "No update server is set in launcher.cfg.";
            foreach (string s in Servers) {
                string u = s.Trim().TrimEnd('/');
                if (u.Length == 0) continue;
                byte[] body;
                int st = Net.Send("GET", u + "/latest", null, null, null, out body, 8000);
                if (st == 404) { NothingPublished = true; problem = "No version of the game has been published yet."; continue; }
                // With HideServer set, the URL and the response body are kept out of the log.
                if (st != 200) { problem = "Couldn't reach the update server."; Log.Line("No answer from " + (HideServer ? "the update server" : u) + ": " + st + (HideServer ? "" : " " + Net.Text(body))); continue; }
                string ver = Net.Text(body).Trim();
                if (!Util.IsVersion(ver)) { problem = "The update server gave a bad answer."; continue; }
                byte[] mfBody, mfSig;
                if (Net.Send("GET", u + "/manifest/" + ver, null, null, null, out mfBody, 60000) != 200
                    || Net.Send("GET", u + "/sig/" + ver, null, null, null, out mfSig, 60000) != 200) { problem = "Couldn't download the list of files from the update server."; continue; }
                if (!Sign.Check(mfBody, mfSig, PublicKey)) {
                    problem = "The update on the server is not signed by the game's developer, so it was not installed."; Log.Line("SIGNATURE CHECK FAILED for version " + ver + (HideServer ? "" : " from " + u)); continue;
                }
                try {
                    Manifest m = Manifest.Parse(Encoding.UTF8.GetString(mfBody));
                    // The manifest must name the version that was asked for and list its own
                    // executable among its files.
                    if (m.Version != ver || m.Exe.Length == 0 || m.Find(m.Exe) == null) throw new Exception("incomplete manifest");
                    Latest = m; Base = u; NothingPublished = false;
                    return null;
                } catch (Exception e) { problem = "The update server gave a bad list of files (" + e.Message + ")."; continue; }
            }
            return problem;
        }

        public bool NeedsUpdate() {
            if (Latest == null) return false;
            // A version change alone forces an update, even if every file already matches.
            if (Installed == null || Installed.Version != Latest.Version) return true;
            foreach (FileEntry f in Latest.Files) if (!IsOk(f)) return true;
            return false;
        }

        /// <summary>
        /// Reads size bytes at the indexed offset and returns them only if their hash matches. Any
        /// failure removes the entry, so later requests fall back to downloading. The sharing flags
        /// allow reading a .vltmp that another stream is still writing.
        /// </summary>
        byte[] ReadLocal(string hash, int size) {
            Src s;
            if (!Index.TryGetValue(hash, out s)) return null;
            try {
                using (FileStream fs = new FileStream(s.File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)) {
                    if (fs.Length < s.Offset + size) { Index.Remove(hash); return null; }
                    fs.Seek(s.Offset, SeekOrigin.Begin);
                    byte[] b = new byte[size];
                    int got = 0;
                    while (got < size) { int n = fs.Read(b, got, size - got); if (n <= 0) break; got += n; }
                    if (got == size && Util.Sha(b) == hash) return b;
                }
            } catch { }
            Index.Remove(hash);
            return null;
        }

        byte[] Download(string hash, int size) {
            string lastErr = "";
            // Up to six attempts, waiting 600, 1200, 2400 and 4800 ms, then 8000 ms at most,
            // between them.
            for (int attempt = 0; attempt < 6 && !Cancel; attempt++) {
                byte[] data; string enc;
                int st = Net.Send("GET", Base + "/chunk/" + hash, null, null, null, out data, out enc, new string[] { "X-Accept-Enc: deflate" }, 60000);
                // Measured before unpacking, so WireBytes counts compressed bytes.
                int wire = data.Length;
                if (st == 200 && enc == "deflate") {
                    // A failed unpack leaves an empty array, which fails the size check and leads
                    // to a retry.
                    try { data = Util.Unpack(data, size); } catch { data = new byte[0]; }
                }
                if (st == 200 && data.Length == size && Util.Sha(data) == hash) {
                    Interlocked.Add(ref Downloaded, size);
                    Interlocked.Add(ref WireBytes, wire);
                    return data;
                }
                // A status of 0 carries a local error text in the body.
                lastErr = st == 200 ? "damaged download" : (st == 0 ? Net.Text(data) : "server answered " + st);
                Thread.Sleep(Math.Min(8000, 600 * (1 << attempt)));
            }
            if (Cancel) throw new Exception("Cancelled");
            throw new Exception("The download keeps failing (" + lastErr + "). Check your connection and try again.");
        }

        /// <summary>
        /// Assumes the file holds f's chunks in order and registers each one lying wholly within
        /// the first upTo bytes; existing entries are kept. For chunks of 4, 4 and 4 MB with upTo
        /// at 10 MB, only the first two are registered.
        /// </summary>
        void AddLayout(FileEntry f, string file, long upTo) {
            long pos = 0;
            foreach (ChunkRef c in f.Chunks) {
                if (pos + c.Size > upTo) break;
                if (!Index.ContainsKey(c.Hash)) Index[c.Hash] = new Src { File = file, Offset = pos };
                pos += c.Size;
            }
        }

        public void Update() {
            if (Latest == null) throw new Exception("Not connected");
            Directory.CreateDirectory(Meta);
            Status = "Checking files";

            List<FileEntry> work = new List<FileEntry>();
            foreach (FileEntry f in Latest.Files) if (!IsOk(f)) work.Add(f);

            Index.Clear();
            // Seeds Index from files whose state still matches disk. A file whose hash no longer
            // matches Latest is described with the Installed manifest's entry, since it still
            // holds the old version's chunks.
            foreach (KeyValuePair<string, Rec> kv in State) {
                if (!Matches(kv.Key, kv.Value)) continue;
                FileEntry f = Latest.Find(kv.Key);
                if (f == null || f.Hash != kv.Value.Hash) f = Installed == null ? null : Installed.Find(kv.Key);
                if (f != null && f.Hash == kv.Value.Hash)
                    AddLayout(f, Full(kv.Key), kv.Value.Size);
            }

            FileDownload.Clear();
            long total = 0, biggest = 0, left = 0;
            {
                HashSet<string> counted = new HashSet<string>();
                foreach (FileEntry f in work) {
                    total += f.Size; biggest = Math.Max(biggest, f.Size);
                    long mine = 0;
                    foreach (ChunkRef c in f.Chunks)
                        if (!Index.ContainsKey(c.Hash) && counted.Add(c.Hash)) { left += c.Size; mine += c.Size; }
                    FileDownload[f.Path] = mine;
                }
            }
            Total = total; Done = 0; Downloaded = 0; ToDownload = left;

            if (work.Count > 0) {
                try {
                    DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(GameDir)));
                    // The largest file plus 256 MB are needed, because each file is built as a
                    // .vltmp beside its old copy. A root that DriveInfo rejects with
                    // ArgumentException skips this check.
                    long need = biggest + 256L * 1024 * 1024;
                    if (di.AvailableFreeSpace < need)
                        throw new Exception("Not enough free disk space: " + Util.Size(need) + " is needed on drive " + di.Name + " for this update.");
                } catch (ArgumentException) { }
                Log.Line("Updating to " + Latest.Version + ": " + work.Count + " files to bring up to date (" + Util.Size(total) + "), about " + Util.Size(left) + " to download");
            }

            foreach (FileEntry f in work) {
                if (Cancel) throw new Exception("Cancelled");
                BuildFile(f);
            }

            // Files dropped from the new manifest are deleted and forgotten, but only when their
            // path passes SafeRel.
            if (Installed != null) foreach (FileEntry f in Installed.Files) {
                if (Latest.Find(f.Path) != null) continue;
                if (!Util.SafeRel(f.Path)) continue;
                try { File.Delete(Full(f.Path)); } catch { }
                State.Remove(f.Path);
            }
            // Installed becomes Latest only after every file is built and the manifest is replaced
            // through the same .tmp-then-move steps.
            SaveState();
            string mpath = Path.Combine(Meta, "manifest.txt");
            File.WriteAllText(mpath + ".tmp", Latest.ToText());
            if (File.Exists(mpath)) File.Delete(mpath);
            File.Move(mpath + ".tmp", mpath);
            Installed = Latest;
            Status = "Up to date";
            Log.Line("Now on version " + Latest.Version + " (downloaded " + Util.Size(Interlocked.Read(ref Downloaded)) + ", " + Util.Size(Interlocked.Read(ref WireBytes)) + " over the network)");
        }

        void BuildFile(FileEntry f) {
            string final = Full(f.Path);
            string tmp = final + ".vltmp";
            Directory.CreateDirectory(Path.GetDirectoryName(final));
            Status = "Updating " + f.Path;

            int n = f.Chunks.Count;
            // off[i] is where chunk i starts and off[n] is the file size: sizes 3, 5 and 2 give 0,
            // 3, 8 and 10.
            long[] off = new long[n + 1];
            for (int i = 0; i < n; i++) off[i + 1] = off[i] + f.Chunks[i].Size;

            // An untracked file of the right length is hashed chunk by chunk. If every chunk
            // matches, it is adopted with no writing. Otherwise Done is set back to its value
            // before the check.
            if (!State.ContainsKey(f.Path) && File.Exists(final) && new FileInfo(final).Length == f.Size) {
                Status = "Checking " + f.Path;
                long before = Interlocked.Read(ref Done);
                bool same = true;
                using (FileStream fs = new FileStream(final, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan)) {
                    byte[] b = new byte[Manifest.MaxChunk];
                    for (int i = 0; i < n && same; i++) {
                        int want = f.Chunks[i].Size;
                        int got = 0;
                        while (got < want) { int r = fs.Read(b, got, want - got); if (r <= 0) break; got += r; }
                        same = got == want && Util.Sha(b, 0, want) == f.Chunks[i].Hash;
                        if (same) Interlocked.Add(ref Done, want);
                        if (Cancel) throw new Exception("Cancelled");
                    }
                }
                if (same) {
                    State[f.Path] = new Rec { Size = f.Size, Time = File.GetLastWriteTimeUtc(final).Ticks, Hash = f.Hash };
                    SaveState();
                    AddLayout(f, final, f.Size);
                    long r0;
                    if (FileDownload.TryGetValue(f.Path, out r0)) Interlocked.Add(ref ToDownload, -r0);
                    return;
                }
                Interlocked.Exchange(ref Done, before);
                Status = "Updating " + f.Path;
            }

            // An untracked file of another length may still share leading chunks with the new
            // layout. Wrong guesses only cost a read, because ReadLocal checks the hash.
            if (File.Exists(final) && !State.ContainsKey(f.Path)) AddLayout(f, final, new FileInfo(final).Length);

            int prefix = 0;
            // Keeps the longest run of leading chunks in .vltmp that hash correctly, stopping at
            // the first bad or short one. An IOException restarts from zero and takes back the
            // kept chunks from Done.
            if (File.Exists(tmp)) {
                try {
                    using (FileStream fs = new FileStream(tmp, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan)) {
                        byte[] b = new byte[Manifest.MaxChunk];
                        while (prefix < n && off[prefix + 1] <= fs.Length) {
                            int want = f.Chunks[prefix].Size;
                            int got = 0;
                            while (got < want) { int r = fs.Read(b, got, want - got); if (r <= 0) break; got += r; }
                            if (got != want || Util.Sha(b, 0, want) != f.Chunks[prefix].Hash) break;
                            prefix++;
                            Interlocked.Add(ref Done, want);
                            if (Cancel) throw new Exception("Cancelled");
                        }
                    }
                } catch (IOException) { Interlocked.Add(ref Done, -off[prefix]); prefix = 0; }
                if (prefix > 0) Log.Line("Resuming " + f.Path + " at " + Util.Size(off[prefix]));
            }

            // wanted lists the chunks found nowhere locally, each hash once. Repeats of a hash
            // later in the file are left to the writer loop, which reads them back from the .vltmp
            // through Index. byWorker marks the indices that the workers deliver.
            List<int> wanted = new List<int>();
            HashSet<string> fetching = new HashSet<string>();
            HashSet<int> byWorker = new HashSet<int>();
            for (int i = 0; i < prefix; i++) fetching.Add(f.Chunks[i].Hash);
            for (int i = prefix; i < n; i++) {
                string h = f.Chunks[i].Hash;
                if (!Index.ContainsKey(h) && fetching.Add(h)) { wanted.Add(i); byWorker.Add(i); }
            }

            // Downloaded chunks wait in ready by index; workers pause while 24 are waiting, which
            // bounds memory use.
            Dictionary<int, byte[]> ready = new Dictionary<int, byte[]>();
            object gate = new object();
            int next = 0;
            string failure = null;
            bool stop = false;
            // Each worker claims the next wanted index under gate and downloads outside the lock.
            // The first error is stored in failure, and that stops every worker.
            ThreadStart grab = delegate {
                for (;;) {
                    int idx;
                    lock (gate) {
                        while (ready.Count >= 24 && !stop && failure == null) Monitor.Wait(gate, 500);
                        if (stop || failure != null || next >= wanted.Count) return;
                        idx = wanted[next++];
                    }
                    try {
                        byte[] data = Download(f.Chunks[idx].Hash, f.Chunks[idx].Size);
                        lock (gate) { ready[idx] = data; Monitor.PulseAll(gate); }
                    } catch (Exception e) {
                        lock (gate) { if (failure == null) failure = e.Message; Monitor.PulseAll(gate); }
                        return;
                    }
                }
            };
            List<Thread> workers = new List<Thread>();
            // Up to eight workers start, and none when nothing has to be downloaded.
            int want_workers = Math.Min(8, wanted.Count);
            for (int i = 0; i < want_workers; i++) { Thread t = new Thread(grab); t.IsBackground = true; t.Start(); workers.Add(t); }

            try {
                using (FileStream fs = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read, 1024 * 1024)) {
                    // Cuts the .vltmp back to the verified prefix, so anything after it is
                    // rewritten.
                    fs.SetLength(off[prefix]);
                    fs.Seek(off[prefix], SeekOrigin.Begin);
                    // The prefix chunks are registered so that later repeats of them can be read
                    // back from the .vltmp.
                    for (int i = 0; i < prefix; i++)
                        if (!Index.ContainsKey(f.Chunks[i].Hash)) Index[f.Chunks[i].Hash] = new Src { File = tmp, Offset = off[i] };
                    for (int i = prefix; i < n; i++) {
                        ChunkRef c = f.Chunks[i];
                        byte[] data;
                        if (byWorker.Contains(i)) {
                            lock (gate) {
                                while (!ready.ContainsKey(i) && failure == null && !Cancel) Monitor.Wait(gate, 500);
                                if (failure != null) throw new Exception(failure);
                                if (Cancel) throw new Exception("Cancelled");
                                // Taking a chunk out and pulsing frees a slot for any worker
                                // waiting on the 24 limit.
                                data = ready[i]; ready.Remove(i); Monitor.PulseAll(gate);
                            }
                        } else {
                            // If the chunk sits earlier in this .vltmp, the write buffer is
                            // flushed so that ReadLocal's separate stream sees those bytes.
                            Src s; if (Index.TryGetValue(c.Hash, out s) && s.File == tmp) fs.Flush();
                            data = ReadLocal(c.Hash, c.Size);
                            if (data == null) data = Download(c.Hash, c.Size);
                        }
                        fs.Write(data, 0, data.Length);
                        if (!Index.ContainsKey(c.Hash)) Index[c.Hash] = new Src { File = tmp, Offset = off[i] };
                        Interlocked.Add(ref Done, c.Size);
                        if (Cancel) throw new Exception("Cancelled");
                    }
                }
            } finally {
                // Runs on every exit so the workers stop taking new chunks; a download already in
                // progress finishes first.
                lock (gate) { stop = true; Monitor.PulseAll(gate); }
            }

            try {
                // Clears attributes such as read-only, which would otherwise make the delete fail.
                if (File.Exists(final)) { File.SetAttributes(final, FileAttributes.Normal); File.Delete(final); }
                File.Move(tmp, final);
            } catch (Exception e) {
                if (e is IOException || e is UnauthorizedAccessException)
                    throw new Exception("Couldn't replace " + f.Path + ". Close the game if it is running, then try again.");
                throw;
            }
            // The .vltmp no longer exists, so this file's chunk entries are pointed at their
            // offsets in the final file.
            foreach (ChunkRef c in f.Chunks) Index.Remove(c.Hash);
            long off2 = 0;
            foreach (ChunkRef c in f.Chunks) { if (!Index.ContainsKey(c.Hash)) Index[c.Hash] = new Src { File = final, Offset = off2 }; off2 += c.Size; }
            // Recorded after the move, so the stored write time is the final file's.
            State[f.Path] = new Rec { Size = f.Size, Time = File.GetLastWriteTimeUtc(final).Ticks, Hash = f.Hash };
            SaveState();
        }
    }
}
