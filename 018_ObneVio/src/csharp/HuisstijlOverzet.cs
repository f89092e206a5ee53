/*
 * Runs RensaRio.exe from the application folder with /standaard-overzetten, hidden and with no
 * window, and waits up to 20 seconds. A missing executable or any start error is ignored. After a
 * timeout the process keeps running while this method returns.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ObneVio
{
    public static class HuisstijlOverzet
    {
        // Zet de oude briefpapierinstellingen over naar de set "Standaard" van Briefpapiersets.
        public static void Standaard()
        {
            try
            {
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RensaRio.exe");
                if (!File.Exists(exe)) return;
                ProcessStartInfo psi = new ProcessStartInfo(exe, "/standaard-overzetten");
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit(20000);
                }
            }
            catch (Exception) { }
        }
    }
}
