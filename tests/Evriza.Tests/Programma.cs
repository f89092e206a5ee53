using System;
using System.Diagnostics;
using System.IO;

namespace Evriza.Tests
{
    /// <summary>Starts a program of the suite from bin/, as the run script does, and waits for it.</summary>
    static class Programma
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static int Start(string exe, string argumenten, string map)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bin, exe), argumenten)
            {
                UseShellExecute = false,
                WorkingDirectory = map,
            };
            using (Process p = Process.Start(info))
            {
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + argumenten); }
                return p.ExitCode;
            }
        }

        public static string TijdelijkeMap()
        {
            string map = Path.Combine(Path.GetTempPath(), "evriza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            return map;
        }
    }
}
