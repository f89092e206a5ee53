/*
 * Converts an old licence into a new key and tells the user the outcome in a message box.
 * Uitvoeren makes one takeover attempt through EvrizaCloudLicense and then shows one of four
 * messages: success with product and expiry date, server unreachable, no old licence on this
 * computer, or no new key found with an offer to mail the old code. The old code comes from
 * CryptoOverblijfsel.LeesCode. Every text goes through _T, so a missing translation falls back to
 * the built-in Dutch wording.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// Het overnamepunt van een oude licentie naar een nieuwe sleutel, met de
    /// meldingen aan de gebruiker.
    /// </summary>
    public static class Overname
    {
        /// <summary>
        /// Returns true only when the takeover succeeded. An exception from the attempt counts as a
        /// failure. With stilBijMislukken set, a failure returns false at once without any message.
        /// </summary>
        public static bool Uitvoeren(IWin32Window eigenaar, string titel, bool stilBijMislukken = false)
        {
            bool gelukt = false;
            try { gelukt = EvrizaCloudLicense.ProbeerOvernameNu(); }
            catch (Exception) { }

            // The status text is read even after a failure, because its ending decides between the
            // offline message and the other failure messages.
            string stand = EvrizaCloudLicense.OvernameStand();
            if (!gelukt && stilBijMislukken) return false;

            if (gelukt)
            {
                // Exceptions here are swallowed so the success message is still shown.
                try { FB.Get_license_info(); }
                catch (Exception) { }

                string verloopt = EvrizaCloudLicense.ExpiresAt();
                DateTime tot;
                // Only the first ten characters of the expiry value are parsed with the invariant
                // culture and shown as day-month-year. If parsing fails, those ten characters are
                // shown unchanged. A value shorter than ten characters gives an empty date, and
                // the "valid until" suffix is then left out.
                string datum = (verloopt.Length >= 10
                                && DateTime.TryParse(verloopt.Substring(0, 10), CultureInfo.InvariantCulture,
                                                     DateTimeStyles.None, out tot))
                    ? tot.ToString("dd-MM-yyyy")
                    : (verloopt.Length >= 10 ? verloopt.Substring(0, 10) : "");
                string product = EvrizaCloudLicense.ProductNaam()
                    + (datum.Length > 0 ? "   " + _T("DASHB_OVERNAME_TOT", "geldig tot") + " " + datum : "");
                MessageBox.Show(eigenaar,
                    string.Format(_T("DASHB_OVERNAME_OK",
                        "Gelukt. Uw licentie is overgezet naar het vernieuwde licentiesysteem.\n\n{0}"),
                        product.Trim()),
                    titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            else if (stand.EndsWith("geen verbinding"))
            {
                MessageBox.Show(eigenaar,
                    _T("DASHB_OVERNAME_OFFLINE",
                       "De licentieserver is nu niet bereikbaar. Evriza probeert het later vanzelf opnieuw."),
                    titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            else if (!EvrizaCloudLicense.OudeLicentieAanwezig())
            {
                MessageBox.Show(eigenaar,
                    _T("DASHB_OVERNAME_GEENRESTANT",
                       "Op deze computer is geen licentie van een vorige versie gevonden.\n\n" +
                       "Heeft u uw oude licentiesleutel nog? Voer die in bij Setup, tabblad Licentie. " +
                       "Evriza herkent hem en zet hem om naar een nieuwe sleutel.\n\n" +
                       "U kunt ondertussen gewoon doorwerken met de demo."),
                    titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            else
            {
                string tekst = _T("DASHB_OVERNAME_NIET",
                    "Voor deze licentie is geen nieuwe sleutel gevonden.\n\n" +
                    "Mail ons en voeg uw licentie of factuur toe, dan kunnen wij gericht zoeken. " +
                    "Wilt u nu een e-mail openen waarin uw licentie al is ingevuld?\n\n" +
                    "Heeft u al een nieuwe sleutel, voer die dan in via Setup, tabblad Licentie. " +
                    "U kunt ondertussen gewoon doorwerken.");
                if (MessageBox.Show(eigenaar, tekst, titel,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // LeesCode returns an empty string when no readable residue exists, so the
                    // mail can carry an empty licence line.
                    string code = CryptoOverblijfsel.LeesCode();
                    string mailkop = _T("DASHB_OVERNAME_MAILKOP",
                        "Evriza: geen nieuwe sleutel gevonden voor mijn licentie");
                    string mailbody = mailkop + "\n\nEvriza 3.0.104\nLicentie (vorige versie):\n" + code + "\n";
                    // EscapeDataString keeps the spaces and newlines of subject and body intact
                    // inside the mailto URI.
                    string mailadres = "mailto:info@evriza.example" +
                        "?subject=" + Uri.EscapeDataString(mailkop) +
                        "&body=" + Uri.EscapeDataString(mailbody);
                    // UseShellExecute makes the shell hand the mailto URI to the default mail
                    // handler instead of trying to run it as a program.
                    try { System.Diagnostics.Process.Start(
                             new System.Diagnostics.ProcessStartInfo(mailadres) { UseShellExecute = true }); }
                    catch (Exception) {
                        // If no mail handler opens, the code is copied to the clipboard, ignoring
                        // clipboard errors. The address and code are then shown so the user can
                        // send them by hand.
                        try { Clipboard.SetText(code); } catch (Exception) { }
                        MessageBox.Show(eigenaar, "info@evriza.example\n\n" + code,
                            titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Looks up the translation for sleutel. It uses terugval when the lookup throws, returns
        /// empty or "*", or returns the key itself.
        /// </summary>
        private static string _T(string sleutel, string terugval)
        {
            try
            {
                string vertaling = FB.trkw(sleutel);
                // Literal backslash-n sequences in a translation become real line breaks, matching
                // the "\n" in the fallback texts.
                return (!string.IsNullOrEmpty(vertaling) && vertaling != "*" && vertaling != sleutel)
                    ? vertaling.Replace("\\n", "\n")
                    : terugval;
            }
            catch (Exception) { return terugval; }
        }
    }
}
