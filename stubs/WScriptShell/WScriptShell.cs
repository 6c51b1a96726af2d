// Stand-in for Windows' WScript.Shell COM object, which makes the setup's shortcut files.
// Under Mono, Interaction.CreateObject("WScript.Shell") creates this class from the program's
// folder; Save() writes the link as plain text of its values instead of a binary .lnk.
using System.IO;
using System.Runtime.InteropServices;

namespace VL {
    [ProgId("WScript.Shell")]
    public class WScriptShell {
        public WScriptShortcut CreateShortcut(string path) { return new WScriptShortcut { FullName = path }; }
    }

    public class WScriptShortcut {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save() {
            File.WriteAllText(FullName, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory
                + "\nIconLocation=" + IconLocation + "\nDescription=" + Description + "\n");
        }
    }
}
