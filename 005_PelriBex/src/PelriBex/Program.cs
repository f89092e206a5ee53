/*
 * Sets up and starts the Windows Forms application: calls the ObneVio setup steps, then picks the
 * start form from the command-line flags and runs it through ObneVio.Voorgrond.Bij.
 */
using System;
using System.Windows.Forms;

namespace PelriBex
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ObneVio.Handtekening.Controleer();
            Application.EnableVisualStyles();
            ObneVio.Foutvanger.Installeer("Evriza Samenvoegen");
            Application.SetCompatibleTextRenderingDefault(false);
            // Standaard start het samenvoeg-programma in SamenvoegForm.
            // Met de vlag /klassiek of -klassiek (of classic) start het in Form1.
            bool klassiek = false;
            foreach (string a in args ?? new string[0])
            {
                // A null argument becomes empty, leading slashes or dashes are stripped and case
                // is ignored, so "/Klassiek", "--classic" and "-KLASSIEK" all match.
                string s = (a ?? "").TrimStart('/', '-').ToLowerInvariant();
                if (s == "klassiek" || s == "classic") klassiek = true;
            }
            if (klassiek)
                Application.Run(ObneVio.Voorgrond.Bij(new Form1()));
            else
                Application.Run(ObneVio.Voorgrond.Bij(new SamenvoegForm()));
        }
    }
}
