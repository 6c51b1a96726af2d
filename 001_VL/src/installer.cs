/*
 * Carries out the per-user install and uninstall. Install writes the launcher, its config and an
 * icon from embedded resources into a folder under local app data. It also copies the running
 * executable there as Uninstall.exe, creates a Start menu shortcut and an optional desktop one,
 * and registers an uninstall entry under HKEY_CURRENT_USER. Dir, Desktop and StartMenu supply
 * every path; when VANTAGE_SETUP_TEST is non-empty they switch to a test folder and the registry
 * is left alone. Install throws messages meant for the user, while Uninstall removes the shortcuts
 * and the entry and then leaves the folder to a delayed cmd.exe process.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace VL
{
    // Everything the installer has to touch the computer for: per-user paths, the shortcuts,
    // the uninstall entry, and the uninstaller process itself.
    internal static class Installer
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Vantage";

        // Set by the test script so an install can run without touching the real profile.
        static readonly string TestRoot = Environment.GetEnvironmentVariable("VANTAGE_SETUP_TEST") ?? "";
        /// <summary>
        /// An unset variable becomes the empty string, so any non-empty value turns test mode on.
        /// </summary>
        static bool Testing { get { return TestRoot.Length > 0; } }

        public static string Dir
        {
            get
            {
                if (!Testing) return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vantage");
                return Path.Combine(TestRoot, "AppData", "Vantage");
            }
        }

        static string Desktop
        {
            get { return Testing ? Path.Combine(TestRoot, "Desktop")
                       : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        static string StartMenu
        {
            get { return Testing ? Path.Combine(TestRoot, "StartMenu")
                       : Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
        }

        public static string LauncherPath { get { return Path.Combine(Dir, "VantageLauncher.exe"); } }
        static string DesktopLink { get { return Path.Combine(Desktop, "Vantage.lnk"); } }
        static string StartLink { get { return Path.Combine(StartMenu, "Vantage.lnk"); } }

        /// <summary>
        /// A missing resource throws a message that the setup window shows as its status.
        /// </summary>
        static byte[] Res(string name)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("The installer is incomplete (" + name + " is missing).");
                var b = new byte[s.Length];
                int at = 0;
                while (at < b.Length)
                {
                    int n = s.Read(b, at, b.Length - at);
                    if (n <= 0) break;
                    at += n;
                }
                return b;
            }
        }

        /// <summary>
        /// Creates or overwrites a .lnk through the WScript.Shell COM object using late-bound
        /// reflection calls; the icon location takes index 0 of the icon file.
        /// </summary>
        static void Shortcut(string link, string target, string icon, string workDir, string description)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            object shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            Type t = shell.GetType();
            object obj = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
            Type st = obj.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, obj, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, obj, new object[] { workDir });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, obj, new object[] { icon + ",0" });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, obj, new object[] { description });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, obj, null);
        }

        public static void Install(bool desktopShortcut)
        {
            Directory.CreateDirectory(Dir);

            // Taking over the folder means taking over files that may still be in use: retry, then
            // fall back to moving the old one aside.
            string launcher = LauncherPath;
            string oldLauncher = Path.Combine(Dir, "VantageLauncher.old");
            if (File.Exists(launcher))
            {
                // A running executable cannot be deleted but can be renamed, so the fallback moves
                // it to VantageLauncher.old and the new copy takes the freed name.
                try { File.Delete(launcher); }
                catch
                {
                    try
                    {
                        // File.Move throws if the target exists, so an earlier .old file is
                        // removed first.
                        if (File.Exists(oldLauncher)) File.Delete(oldLauncher);
                        File.Move(launcher, oldLauncher);
                    }
                    catch { throw new Exception("Close the Vantage launcher first, then press INSTALL again."); }
                }
            }
            File.WriteAllBytes(launcher, Res("VantageLauncher.exe"));

            // The launcher config identifies the update server. Keep one already in place;
            // only a fresh folder gets the embedded default.
            string cfg = Path.Combine(Dir, "launcher.cfg");
            bool keep = false;
            // An existing config is kept only if it contains both key= and server=http; a missing
            // or unreadable file is replaced.
            try { keep = File.Exists(cfg) && File.ReadAllText(cfg).Contains("key=") && File.ReadAllText(cfg).Contains("server=http"); }
            catch { }
            if (!keep) File.WriteAllBytes(cfg, Res("launcher.cfg"));

            string ico = Path.Combine(Dir, "Vantage.ico");
            File.WriteAllBytes(ico, Res("app.ico"));

            // The uninstaller is this very program, kept in the app folder.
            string uninstaller = Path.Combine(Dir, "Uninstall.exe");
            string self = Assembly.GetExecutingAssembly().Location;
            try
            {
                // Skips the copy when setup already runs as Uninstall.exe, since a file cannot be
                // copied onto itself; other copy errors are ignored and the install continues.
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
                    File.Copy(self, uninstaller, true);
            }
            catch { }

            Shortcut(StartLink, launcher, ico, Dir, "Play Vantage");
            if (desktopShortcut) Shortcut(DesktopLink, launcher, ico, Dir, "Play Vantage");

            // Test mode writes no registry entry, so test runs never show up in installed apps.
            if (!Testing)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", "Vantage");
                    k.SetValue("DisplayIcon", ico);
                    k.SetValue("Publisher", "Example Games");
                    k.SetValue("InstallLocation", Dir);
                    // Quoted so that paths with spaces work; --uninstall selects the uninstall
                    // branch of SetupProgram.Main.
                    k.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                }
            }
        }

        public static bool Running()
        {
            try
            {
                return Process.GetProcessesByName("VantageLauncher").Length > 0
                    || Process.GetProcessesByName("Vantage").Length > 0
                    || Process.GetProcessesByName("Vantage-Win64-Shipping").Length > 0;
            }
            catch { return false; }
        }

        // Removing the folder this very program runs from takes a detached helper that waits for
        // the process to exit before deleting.
        public static void Uninstall()
        {
            // Each removal ignores its own errors, so a missing shortcut or key does not stop the
            // rest.
            try { File.Delete(DesktopLink); } catch { }
            try { File.Delete(StartLink); } catch { }
            if (!Testing)
            {
                try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            }
            string dir = Dir;
            // This guard comes before the recursive delete: the path must end in \Vantage and be
            // at least 12 characters long, otherwise only the shortcuts and the entry are removed.
            if (dir.Length < 12 || !dir.EndsWith(@"\Vantage", StringComparison.OrdinalIgnoreCase)) return;
            // Three pings to loopback act as a pause of about two seconds, so this process can
            // exit before rmdir /s /q deletes the folder, Uninstall.exe included.
            var psi = new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 > nul & rmdir /s /q \"" + dir + "\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            // A working directory outside the folder keeps cmd from holding that folder open while
            // it deletes it.
            psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
        }
    }
}
