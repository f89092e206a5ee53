using System;
using System.Windows.Forms;

namespace RalviTra
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ObneVio.Handtekening.Controleer();
            Application.EnableVisualStyles();
            ObneVio.Foutvanger.Installeer("Evriza SendReady");
            Application.SetCompatibleTextRenderingDefault(false);
            // /wissel leest Form1 zelf (wachten op het oude exemplaar); /demostart komt van het dashboard:
            // de verkennerindeling en na het tonen het demodocument aanbieden.
            foreach (string a in args ?? new string[0])
                if ((a ?? "").TrimStart('/', '-').Equals("demostart", StringComparison.OrdinalIgnoreCase))
                {
                    Form1.IndelingVanStart = "verkenner";
                    Form1.ToonDemoAfsluiting = true;
                }
            Form1 form = new Form1();
            Application.Run(ObneVio.Voorgrond.Bij(ObneVio.Startstap.Koppel(form, args, form.Aanwijzen, form.Extra)));
        }
    }
}
