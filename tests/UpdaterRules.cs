/*
 * Checks Updater directly against UpdateServer. Up makes an Updater for the port and a temp
 * folder, calls LoadLocal and then Check, as the launcher window does, and fails the test if Check
 * returns an error. Each test then reads Downloaded and the files to tell fetched bytes from
 * reused ones.
 */
using System.IO;
using Xunit;

namespace VL {
    // The Updater rules the update jobs rest on, run in-process against the stand-in server.
    public class UpdaterRules {

        static Updater Up(int port, string dir) {
            Updater up = Help.Updater(port, dir);
            up.LoadLocal();
            Assert.Null(up.Check());
            return up;
        }

        [Fact]
        public void ChunksOfAnOldFileAreCopiedNotDownloaded() {
            int port = Help.FreePort();
            string dir = Help.Temp();
            // Version 1 installs a.dat first.
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc), "1", 1024)) Up(port, dir).Update();
            // The new version moves the file and adds one chunk to it.
            string game = Help.Game("b.dat=" + Help.Abc + "dddd");
            using (new UpdateServer(port, game, "2", 1024)) {
                Updater up = Up(port, dir);
                up.Update();
                // Only the 4 new bytes are downloaded: b.dat's other chunks come from the old
                // a.dat, and Vantage.exe is already in place.
                Assert.Equal(4, up.Downloaded);
                Assert.Equal(Help.Abc + "dddd", File.ReadAllText(Path.Combine(dir, "Game", "b.dat")));
                Assert.False(File.Exists(Path.Combine(dir, "Game", "a.dat")));
            }
        }

        [Fact]
        public void AnInterruptedFileResumesFromItsVerifiedChunks() {
            int port = Help.FreePort();
            string dir = Help.Temp();
            Directory.CreateDirectory(Path.Combine(dir, "Game"));
            // Two good chunks, then a damaged third.
            File.WriteAllText(Path.Combine(dir, "Game", "a.dat.vltmp"), Help.Abc.Substring(0, 2048) + "cccX");
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc), "1", 1024)) {
                Updater up = Up(port, dir);
                up.Update();
                Assert.Equal(Help.Abc, File.ReadAllText(Path.Combine(dir, "Game", "a.dat")));
                // The first 2048 bytes match their chunks and are kept; the damaged third chunk is
                // fetched again.
                Assert.Contains("Resuming a.dat at 2.0 KB", Help.Log(dir));
                // Vantage.exe is fetched whole into this fresh folder, plus one 1024-byte chunk of
                // a.dat.
                Assert.Equal(new FileInfo(Path.Combine(dir, "Game", "Vantage.exe")).Length + 1024, up.Downloaded);
            }
        }

        [Fact]
        public void ADamagedDownloadIsFetchedAgain() {
            int port = Help.FreePort();
            string dir = Help.Temp();
            using (UpdateServer server = new UpdateServer(port, Help.Game("a.dat=" + Help.Abc), "1", 1024)) {
                Updater up = Up(port, dir);
                // The next two chunk answers arrive damaged, and both files must still end up
                // exact, so damaged chunks are fetched again.
                server.DamageNext = 2;
                up.Update();
                Assert.Equal(Help.Abc, File.ReadAllText(Path.Combine(dir, "Game", "a.dat")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Bin, "Vantage.exe")), File.ReadAllBytes(up.ExePath));
            }
        }
    }
}
