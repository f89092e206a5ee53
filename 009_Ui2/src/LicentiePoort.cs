using System;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer.Ui2
{
    // Eén licentie-poort op de DLL: de DLL bepaalt of PDFixer mag verwerken.
    internal static class LicentiePoort
    {
        // Voor wie wil horen dat de licentie mogelijk is gewijzigd.
        public static event EventHandler LicentieMogelijkGewijzigd;

        private static void MeldGewijzigd()
        {
            // Een luisteraar die faalt, mag de aanroeper niet laten omvallen.
            EventHandler eh = LicentieMogelijkGewijzigd;
            if (eh != null)
            {
                try { eh(null, EventArgs.Empty); }
                catch { /* een luisteraar mag dit niet omverhalen */ }
            }
        }

        public static bool MagOpslaan(IWin32Window eigenaar)
        {
            try
            {
                return ObneVio.FB.Processing_Allowed(null);
            }
            catch { return false; }
        }

        // De stille variant: laat geen eigen venster zien.
        public static bool MagOpslaanStil()
        {
            try { return ObneVio.FB.Processing_Allowed(null); }
            catch { return false; }
        }

        public static string TrialTekst()
        {
            return ""; 
        }

        public static void ToonLicentieVenster(IWin32Window eigenaar)
        {
            // Geen eigen venster meer.
        }

        // Bestaat er een eigen licentievenster? Voor de knoptekst.
        public static bool HeeftEigenLicentieUi
        {
            get { return false; }
        }
    }
}
