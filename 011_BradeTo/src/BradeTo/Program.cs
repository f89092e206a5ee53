using System;
using System.Windows.Forms;

namespace BradeTo
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            ObneVio.Handtekening.Controleer();
            Application.EnableVisualStyles();
            ObneVio.Foutvanger.Installeer("Evriza Dashboard");
            // SetCompatibleTextRenderingDefault must run before the first control is created, so
            // it has to stay ahead of new DashboardForm() on the last line.
            Application.SetCompatibleTextRenderingDefault(false);
            // Met /sendreadyproef start het dashboard bij het tonen meteen het SendReady-aanbod van de kaart.
            foreach (string a in args ?? new string[0])
                if ((a ?? "").TrimStart('/', '-').ToLowerInvariant() == "sendreadyproef")
                    DashboardForm.SendReadyProefBijStart = true;
            Application.Run(ObneVio.Voorgrond.Bij(new DashboardForm()));
        }
    }
}
