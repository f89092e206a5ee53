using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using PDFixer.Ui2;

namespace PDFixer
{
    /// <summary>
    /// Vraagt één keer om een beoordeling in de Store, na een aantal keer gebruik (start en opslaan tellen).
    /// Alleen voor een Store-installatie (<see cref="PackageContext"/>): daarbuiten is er geen Store-pagina.
    /// </summary>
    internal static class StoreRating
    {
        private const string Sectie = "StoreRating";
        private const int NaKeer = 10;

        public static void MaybeAsk(Form eigenaar)
        {
            try
            {
                if (!PackageContext.IsPackaged || Settings.Get(Sectie, "Gevraagd", "0") == "1") return;
                int n;
                int.TryParse(Settings.Get(Sectie, "Keer", "0"), out n);
                Settings.Set(Sectie, "Keer", (++n).ToString(CultureInfo.InvariantCulture));
                if (n < NaKeer) return;
                Settings.Set(Sectie, "Gevraagd", "1");
                Terugkoppeling.Toon(eigenaar, Terugkoppeling.Soort.Info,
                    Ui2.TekstFlyout.Vertaal("ui2_rate_title", "Bevalt PDFixer?"),
                    Ui2.TekstFlyout.Vertaal("ui2_rate_text", "Een beoordeling in de Microsoft Store helpt anderen PDFixer te vinden."),
                    Ui2.TekstFlyout.Vertaal("ui2_rate_button", "Beoordelen"),
                    () => { try { Process.Start("ms-windows-store://review/?PFN=" + PackageContext.FamilyName); } catch (Exception ex) { Ui2Log.Fout("beoordelen", ex); } },
                    20);
            }
            catch (Exception ex) { Ui2Log.Fout("om beoordeling vragen", ex); }
        }
    }
}
