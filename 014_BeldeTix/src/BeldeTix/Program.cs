/*
 * Starts the Windows Forms application. Handtekening.Controleer and Foutvanger.Installeer run
 * before any window is made, and the country setting is passed to FB.trinit. Then either the
 * example set is built and the sets window opens, or the home window opens. Either window goes
 * through Startstap.Koppel and Voorgrond.Bij into Application.Run.
 */
using System;
using System.Windows.Forms;
using ObneVio;

namespace BeldeTix
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Handtekening.Controleer();
            Application.EnableVisualStyles();
            Foutvanger.Installeer("Evriza Handtekeningen");
            Application.SetCompatibleTextRenderingDefault(false);
            try { FB.trinit(FB.linivar("Opties", "Country", "001")); } catch { }
            // Met /voorbeeld (het dashboard) staat de voorbeeldset meteen klaar, geopend in Vaste plekken.
            if (Array.Exists(args ?? new string[0], a => (a ?? "").TrimStart('/', '-').Equals("voorbeeld", StringComparison.OrdinalIgnoreCase)))
            {
                string naam = SignatureDemoSet.EnsureCreated();
                // A null name means the example set could not be created; the sets window still
                // opens, but the last set is left as it was.
                if (naam != null) SignatureStore.SetLastSet(naam);
                SignSetsForm sets = new SignSetsForm();
                Application.Run(Voorgrond.Bij(Startstap.Koppel(sets, args, null, sets.Extra)));
                return;
            }
            SignHomeForm form = new SignHomeForm();
            Application.Run(Voorgrond.Bij(Startstap.Koppel(form, args, null, form.Extra)));
        }
    }
}
