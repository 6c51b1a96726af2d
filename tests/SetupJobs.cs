/*
 * Runs the built setup as a child process with VANTAGE_SETUP_TEST pointing at a temp root, under
 * which it places the AppData, Desktop and StartMenu folders that App, DesktopLink and StartLink
 * assume. Help.Run's trailing NAME=value arguments set such variables. The links are read as text
 * and must name the installed launcher as TargetPath.
 */
using System;
using System.IO;
using Xunit;

namespace VL {
    // The setup's jobs, through the built VantageSetup.exe and its installed Uninstall.exe.
    public class SetupJobs {
        static readonly string Setup = Path.Combine(Help.Bin, "VantageSetup.exe");

        static string App(string root, string name) { return Path.Combine(root, "AppData", "Vantage", name); }
        static string DesktopLink(string root) { return Path.Combine(root, "Desktop", "Vantage.lnk"); }
        static string StartLink(string root) { return Path.Combine(root, "StartMenu", "Vantage.lnk"); }

        [Fact]
        public void SilentInstallPutsEverythingInPlaceAndKeepsAMarkedConfig() {
            string root = Help.Temp();
            Assert.Equal(0, Help.Run(Setup, "--silent", "VANTAGE_SETUP_TEST=" + root));
            // The installed launcher is the built one, byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Help.Bin, "VantageLauncher.exe")), File.ReadAllBytes(App(root, "VantageLauncher.exe")));
            Assert.Contains("key=" + Help.PublicKey, File.ReadAllText(App(root, "launcher.cfg")));
            Assert.True(File.Exists(App(root, "Vantage.ico")) && File.Exists(App(root, "Uninstall.exe")));
            foreach (string link in new[] { DesktopLink(root), StartLink(root) })
                Assert.Contains("TargetPath=" + App(root, "VantageLauncher.exe"), File.ReadAllText(link));

            // A config with its own server= and key= lines survives a reinstall unchanged.
            File.WriteAllText(App(root, "launcher.cfg"), "server=http://example.invalid\nkey=mine\n");
            Assert.Equal(0, Help.Run(Setup, "--silent", "VANTAGE_SETUP_TEST=" + root));
            Assert.Equal("server=http://example.invalid\nkey=mine\n", File.ReadAllText(App(root, "launcher.cfg")));
            // Without a server= line it is rewritten with the default local server.
            File.WriteAllText(App(root, "launcher.cfg"), "key=mine\n");
            Assert.Equal(0, Help.Run(Setup, "--silent", "VANTAGE_SETUP_TEST=" + root));
            Assert.Contains("server=http://localhost", File.ReadAllText(App(root, "launcher.cfg")));
        }

        [Fact]
        public void AFailedSilentInstallExitsOneWithALog() {
            string root = Help.Temp(), tmp = Help.Temp();
            // A file where the app folder's parent should be.
            File.WriteAllText(Path.Combine(root, "AppData"), "");
            // TMPDIR decides where the failure log lands.
            Assert.Equal(1, Help.Run(Setup, "--silent", "VANTAGE_SETUP_TEST=" + root, "TMPDIR=" + tmp));
            Assert.True(File.Exists(Path.Combine(tmp, "VantageSetup.log")));
        }

        [Fact]
        public void QuietUninstallRemovesTheLinks() {
            string root = Help.Temp();
            Assert.Equal(0, Help.Run(Setup, "--silent", "VANTAGE_SETUP_TEST=" + root));
            // The uninstaller reads the same variable to find the links.
            Assert.Equal(0, Help.Run(App(root, "Uninstall.exe"), "--uninstall --quiet", "VANTAGE_SETUP_TEST=" + root));
            Assert.False(File.Exists(DesktopLink(root)) || File.Exists(StartLink(root)));
        }

        [Fact]
        public void ShotsArePngPictures() {
            string dir = Help.Temp();
            // The setup's default and done pages and the launcher's error page; each file must
            // start with the PNG signature bytes.
            Assert.Equal(0, Help.Run(Setup, "--shot " + Path.Combine(dir, "a.png")));
            Assert.Equal(0, Help.Run(Setup, "--shot " + Path.Combine(dir, "b.png") + " done"));
            string launcher = Help.Launcher(Help.FreePort());
            Assert.Equal(0, Help.Run(Path.Combine(launcher, "VantageLauncher.exe"), "--shot " + Path.Combine(dir, "c.png") + " error"));
            foreach (string f in new[] { "a.png", "b.png", "c.png" })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new ArraySegment<byte>(File.ReadAllBytes(Path.Combine(dir, f)), 0, 4));
        }

        [Fact]
        public void TheWindowsInstallReachesItsDoneScreen() {
            string root = Help.Temp();
            // Set for the whole test process, since the form runs in-process.
            Environment.SetEnvironmentVariable("VANTAGE_SETUP_TEST", root);
            using (SetupForm f = new SetupForm()) {
                f.Show();
                Help.Call(f, "OnMain");
                // OnMain must finish the install before returning, because Done is read right
                // after with no wait.
                Assert.True((bool)Help.Field(f, "Done"));
                Assert.Equal("PLAY", ((System.Windows.Forms.Button)Help.Field(f, "Main")).Text);
            }
            Assert.True(File.Exists(App(root, "VantageLauncher.exe")) && File.Exists(DesktopLink(root)));
        }
    }
}
