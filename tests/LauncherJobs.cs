/*
 * Checks the launcher's --update and --repair jobs end to end. Each test makes a launcher folder
 * aimed at a free local port with Help.Launcher, publishes a game there with UpdateServer, runs
 * the built program, and judges the result by exit code (0 done, 1 failed), by the Game folder's
 * files and by the log text. Disposing one server and starting another on the same port stands for
 * a newer release.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace VL {
    // The launcher's command-line jobs, through the built VantageLauncher.exe against the stand-in server.
    public class LauncherJobs {
        static string Exe(string dir) { return Path.Combine(dir, "VantageLauncher.exe"); }

        [Fact]
        public void UpdateInstallsSkipsThenFetchesOnlyTheChangedChunk() {
            int port = Help.FreePort();
            string dir = Help.Launcher(port), game = Path.Combine(dir, "Game");
            // Chunks of 1024 bytes, so a.dat spans several and a small edit touches only some of
            // them.
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc, "b.txt=old"), "1", 1024)) {
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                Assert.Equal(Help.Abc, File.ReadAllText(Path.Combine(game, "a.dat")));
                // Installed though not listed here, so the published folder holds it too.
                Assert.True(File.Exists(Path.Combine(game, "Vantage.exe")));
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                // The second run finds version 1 in place and fetches nothing.
                Assert.Contains("Already up to date (1)", Help.Log(dir));
            }
            // Version 2 changes every b in a.dat and drops b.txt.
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc.Replace('b', 'X')), "2", 1024)) {
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                Assert.Equal(Help.Abc.Replace('b', 'X'), File.ReadAllText(Path.Combine(game, "a.dat")));
                // A file the new manifest no longer lists is deleted.
                Assert.False(File.Exists(Path.Combine(game, "b.txt")));
                // 1.0 KB is one 1024-byte chunk: only the chunk holding the changed bytes is
                // fetched, and the rest of a.dat and Vantage.exe are reused.
                Assert.Contains("Now on version 2 (downloaded 1.0 KB,", Help.Log(dir));
            }
        }

        [Fact]
        public void UpdateFailsWithNoAnswerOrAnotherKeyAndInstallsNothing() {
            int port = Help.FreePort();
            string dir = Help.Launcher(port);
            // Nothing listens on the fresh port yet.
            Assert.Equal(1, Help.Run(Exe(dir), "--update"));
            Assert.Contains("FAILED: Couldn't reach the update server.", Help.Log(dir));
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(1024))
                dir = Help.Launcher(port, other.ToXmlString(false));
            using (new UpdateServer(port, Help.Game("a.dat=x"), "1")) Assert.Equal(1, Help.Run(Exe(dir), "--update"));
            Assert.Contains("SIGNATURE CHECK FAILED", Help.Log(dir));
            // A refused signature leaves the game folder without the file.
            Assert.False(File.Exists(Path.Combine(dir, "Game", "a.dat")));
        }

        [Fact]
        public void RepairRebuildsADamagedFile() {
            int port = Help.FreePort();
            string dir = Help.Launcher(port), file = Path.Combine(dir, "Game", "a.dat");
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc), "1", 1024)) {
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                // A whole-second time survives being set again, and a repair adopts the file with it.
                DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(file, time);
                Assert.Equal(0, Help.Run(Exe(dir), "--repair"));
                // The same size and time, so only a repair notices.
                File.WriteAllText(file, Help.Abc.Replace('c', 'Z'));
                File.SetLastWriteTimeUtc(file, time);
                // --update trusts the matching size and time, so the altered bytes stay.
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                Assert.Equal(Help.Abc.Replace('c', 'Z'), File.ReadAllText(file));
                // --repair compares contents and puts the published a.dat back.
                Assert.Equal(0, Help.Run(Exe(dir), "--repair"));
                Assert.Equal(Help.Abc, File.ReadAllText(file));
            }
        }

        [Fact]
        public void SelfUpdateReplacesTheProgramAndServersThenRunsItOnce() {
            int port = Help.FreePort();
            string dir = Help.Launcher(port), update = Path.Combine(Help.Temp(), "VantageLauncher.exe");
            // A different program file: the built launcher with bytes after its end.
            File.Copy(Path.Combine(Help.Bin, "VantageLauncher.exe"), update);
            // The appended text changes the bytes, and so the sha that the server publishes.
            File.AppendAllText(update, "build 5");
            // Two servers separated by ';', which must appear as given in launcher.cfg's server=
            // line.
            string servers = "http://localhost:" + port + ";http://localhost:1";
            using (new UpdateServer(port, Help.Game("a.dat=x"), "1", Manifest.MaxChunk, update, 5, servers)) {
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                Assert.Equal(File.ReadAllBytes(update), File.ReadAllBytes(Exe(dir)));
                Assert.Contains("server=" + servers, File.ReadAllText(Path.Combine(dir, "launcher.cfg")));
                Assert.Equal("5", File.ReadAllText(Path.Combine(dir, "launcher.dat")));
                // The log shows update number 5 beside the program's own build 1, since the
                // appended bytes change no code.
                Assert.Contains("Launcher v1.0.5 (update 5, program build 1)", Help.Log(dir));
                // After replacing itself, the launcher still installed the game.
                Assert.True(File.Exists(Path.Combine(dir, "Game", "a.dat")));
                // The same build again changes nothing.
                File.Copy(Path.Combine(Help.Bin, "VantageLauncher.exe"), Exe(dir), true);
                Assert.Equal(0, Help.Run(Exe(dir), "--update"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Bin, "VantageLauncher.exe")), File.ReadAllBytes(Exe(dir)));
            }
        }
    }
}
