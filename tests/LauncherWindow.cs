/*
 * Drives LauncherForm in-process. Open shows a form with SkipSelfUpdate set, so only the game
 * check runs. The tests poll the private Now field by name with Help.Until, and press the button
 * by calling OnMain through Help.Call.
 */
using System.IO;
using Xunit;

namespace VL {
    // The launcher's window, in-process against the stand-in server.
    public class LauncherWindow {
        static LauncherForm Open(int port, string dir) {
            LauncherForm f = new LauncherForm(Help.Updater(port, dir)) { SkipSelfUpdate = true };
            f.Show();
            return f;
        }

        /// <summary>
        /// Gives the Phase name, such as Play or Failed.
        /// </summary>
        static string Now(LauncherForm f) { return Help.Field(f, "Now").ToString(); }

        [Fact]
        public void ItUpdatesThenPlayStartsTheGame() {
            int port = Help.FreePort();
            string dir = Help.Temp(), starts = Path.Combine(dir, "Game", "starts.txt");
            using (new UpdateServer(port, Help.Game("a.dat=" + Help.Abc), "1", 1024))
            using (LauncherForm f = Open(port, dir)) {
                Help.Until(() => Now(f) == "Play");
                Assert.Equal(Help.Abc, File.ReadAllText(Path.Combine(dir, "Game", "a.dat")));
                Help.Call(f, "OnMain");
                Help.Until(() => File.Exists(starts));
                // The game writes starts.txt once it runs; naming the game folder shows it was
                // started there.
                Assert.Contains(Path.Combine(dir, "Game"), File.ReadAllText(starts));
            }
        }

        [Fact]
        public void AFailedCheckIsShownAndTheButtonTriesAgain() {
            int port = Help.FreePort();
            string dir = Help.Temp();
            using (LauncherForm f = Open(port, dir)) {
                Help.Until(() => Now(f) == "Failed");
                Assert.Equal("Couldn't reach the update server.", Help.Field(f, "Line"));
                // Help.Game() with no named files still publishes a version, so the retry reaches
                // Play.
                using (new UpdateServer(port, Help.Game(), "1")) {
                    Help.Call(f, "OnMain");
                    Help.Until(() => Now(f) == "Play");
                }
            }
        }
    }
}
