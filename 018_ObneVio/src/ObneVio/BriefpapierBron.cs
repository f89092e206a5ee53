using System;
using System.Diagnostics;
using System.IO;

namespace ObneVio
{
    public static partial class BriefpapierBron
    {
        /// <summary>
        /// Start de ronde langs de gekoppelde briefpapierbronnen: RensaRio.exe /bibliotheek-bijwerken (die houdt er
        /// zelf een tegelijk). Met wachten blijft de aanroeper hoogstens twee minuten tot de ronde klaar is.
        /// </summary>
        public static void StartRonde(bool wachten)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RensaRio.exe");
            if (!File.Exists(exe)) return;
            using (Process p = Process.Start(new ProcessStartInfo(exe, "/bibliotheek-bijwerken") { UseShellExecute = false, CreateNoWindow = true }))
                if (wachten) p.WaitForExit(120000);
        }
    }
}
