using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Evriza.Tests
{
    /// <summary>Starts a program of the suite from bin/, as the run script does, and waits for it.</summary>
    static class Programma
    {
        /// <summary>
        /// Programs are resolved against the test assembly's own folder, which is where the suite's
        /// executables sit beside it.
        /// </summary>
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static int Start(string exe, string argumenten, string map)
        {
            // UseShellExecute false makes WorkingDirectory the child's current folder, so relative
            // file arguments such as in.ps resolve inside map.
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bin, exe), argumenten)
            {
                UseShellExecute = false,
                WorkingDirectory = map,
            };
            using (Process p = Process.Start(info))
            {
                // 120000 ms is two minutes. A hung program is killed and reported with its command
                // line, so the test run itself never hangs.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(exe + " " + argumenten); }
                return p.ExitCode;
            }
        }

        /// <summary>
        /// As Start, but answers the dialogs (message boxes) whose title contains <paramref name="venster"/> with Enter,
        /// through xdotool on the test's X display; the titles answered end up in <paramref name="beantwoord"/>.
        /// </summary>
        public static int StartEnBeantwoord(string exe, string argumenten, string map, string venster, List<string> beantwoord)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Bin, exe), argumenten)
            {
                UseShellExecute = false,
                WorkingDirectory = map,
            };
            using (Process p = Process.Start(info))
            {
                // This polls once a second and checks for dialogs on every tick. Since i > 120
                // ends it, the limit is about 121 seconds, close to Start's two minutes.
                for (int i = 0; !p.WaitForExit(1000); i++)
                {
                    if (i > 120) { p.Kill(); throw new TimeoutException(exe + " " + argumenten); }
                    // xdotool prints one window id per line and nothing when no window matches.
                    // RemoveEmptyEntries then leaves no ids.
                    foreach (string id in Xdotool("search --name \"" + venster + "\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The title is read before Enter is sent, because the window is gone once
                        // it is answered.
                        beantwoord.Add(Xdotool("getwindowname " + id).Trim());
                        Xdotool("key --window " + id + " Return");
                    }
                }
                // PelroRen's rounds start the library round (RensaRio.exe of this bin/) without waiting: it runs on into no other test
                string rensaRio = Path.Combine(Bin, "RensaRio.exe");
                // Waits at most 300 × 200 ms = 60 s. Entries of /proc that are not processes, or
                // that vanish meanwhile, throw on reading cmdline and count as no match.
                for (int i = 0; i < 300 && Directory.GetDirectories("/proc").Any(d => { try { return File.ReadAllText(d + "/cmdline").Contains(rensaRio); } catch (Exception) { return false; } }); i++)
                    System.Threading.Thread.Sleep(200);
                return p.ExitCode;
            }
        }

        static string Xdotool(string argumenten)
        {
            using (Process x = Process.Start(new ProcessStartInfo("xdotool", argumenten) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Standard output is read to the end before WaitForExit, so the child never blocks
                // on a full pipe while the test waits for it.
                string uit = x.StandardOutput.ReadToEnd();
                x.WaitForExit();
                return uit;
            }
        }

        /// <summary>As on a new user (a clean HKCU and LocalAppData) with the built-in trial started by NortaVio.exe /INSTALL;
        /// gives a new temp folder.</summary>
        public static string MetProef()
        {
            // The clean state comes before the install, so the trial starts as it would for a new
            // user.
            Ini.Schoon();
            string map = TijdelijkeMap();
            // A failing /INSTALL stops the test here rather than in a later, less clear assertion.
            Xunit.Assert.Equal(0, Start("NortaVio.exe", "/INSTALL", map));
            return map;
        }

        public static string TijdelijkeMap()
        {
            // The "N" format gives 32 hex digits with no dashes. Every call gets its own folder,
            // so tests never share files.
            string map = Path.Combine(Path.GetTempPath(), "evriza-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(map);
            return map;
        }
    }
}
