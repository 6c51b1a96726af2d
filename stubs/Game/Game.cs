// Stand-in for the game, Vantage.exe, the program that the published manifest names and PLAY
// starts. It only records each start (time, arguments, working folder) in starts.txt beside it.
using System;
using System.IO;
using System.Reflection;

namespace VL {
    static class Game {
        static void Main(string[] args) {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            File.AppendAllText(Path.Combine(dir, "starts.txt"),
                DateTime.Now.ToString("s") + "\t" + string.Join(" ", args) + "\t" + Environment.CurrentDirectory + "\n");
        }
    }
}
