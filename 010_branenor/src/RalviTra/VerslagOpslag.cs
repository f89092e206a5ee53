/*
 * Saves one reaction (a Bevestiging) as a pdf, or a list of them as a csv overview, each behind a
 * save dialog. Een writes the pdf through ConfirmVerslagOpslaan, then may sign it with the user's
 * card via Onderteken, and reports through MapAanbieden. Exporteren writes the csv through
 * ConfirmOverzichtCsv and reports through MapAanbieden too. Every visible text comes from T, which
 * looks up a key and falls back to the given Dutch text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using TalbeNia.Signing;
using ObneVio;
using static ObneVio.Wachtwoordportaal;

namespace RalviTra
{
    /// <summary>Slaat een reactie aan het kantoor op als pdf, of het overzicht van de bevestigingen als csv.
    /// Ondertekenen mag met uw eigen kaart: wat u stuurt wordt zo aantoonbaar hetzelfde als het is.</summary>
    static class VerslagOpslag
    {
        public static void Een(IWin32Window eigenaar, Bevestiging b)
        {
            // A null reaction, or a hash that is not exactly 64 characters long, ends the call
            // silently before any dialog opens; a null hash counts as length 0.
            if (b == null || (b.Hash ?? "").Length != 64) return;
            string pad;
            using (var d = new SaveFileDialog())
            {
                d.Filter = "PDF (*.pdf)|*.pdf";
                d.FileName = ConfirmVerslagNaam(b);
                d.Title = T("SR_CONFIRM_PDF_OPSLAAN", "Pdf van deze reactie opslaan...").TrimEnd('.');
                try
                {
                    string map = "";
                    // Any exception from an unusable path leaves map empty, so the dialog starts
                    // in the Personal folder instead of the reaction's own folder.
                    try { map = Path.GetDirectoryName(b.Pad ?? ""); } catch (Exception) { }
                    d.InitialDirectory = !String.IsNullOrEmpty(map) && Directory.Exists(map)
                        ? map : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                catch (Exception) { }
                // Cancelling returns here, before anything is written.
                if (d.ShowDialog(eigenaar) != DialogResult.OK) return;
                pad = d.FileName;
            }

            string fout = null;
            // On failure fout carries the writer's message, which is shown below the warning text.
            if (!ConfirmVerslagOpslaan(b, pad, out fout))
            {
                MessageBox.Show(eigenaar, T("SR_CONFIRM_PDF_MISLUKT", "De pdf kon niet worden opgeslagen. Staat hij open in een pdf-lezer?")
                    + "\n\n" + fout, Titel(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Ondertekenen mag met uw eigen kaart: daarna laat elke pdf-lezer zien of hij
            // sinds het opslaan is veranderd. Soms staat er al een stempel op de behandelde reactie - dat
            // document wordt dan niet opnieuw ondertekend, anders raakt het eerdere stempel ongeldig.
            string melding = String.Format(T("SR_CONFIRM_PDF_KLAAR", "De pdf staat in {0}."), pad);
            var icoon = MessageBoxIcon.Information;
            string vingerafdruk = null;
            // The && chain short-circuits in order: a stamp of Behandeld skips the certificate
            // lookup and the question, and a false KantoorCertificaat skips the question, so
            // vingerafdruk stays null in both cases.
            bool teTekenen = b.Stempel != ConfirmStempelStaat.Behandeld
                && SetOndertekening.KantoorCertificaat(out vingerafdruk)
                && MessageBox.Show(eigenaar, T("SR_CONFIRM_PDF_TEKENEN_VRAAG", "De pdf ook ondertekenen met uw certificaat?\n\nDan laat elke pdf-lezer zien of hij sinds het opslaan is veranderd. Het is uw eigen handtekening; Evriza ondertekent niets.").Replace("\\n", "\n"),
                    Titel(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            // The pdf is already saved at this point, so a signing failure only adds a line to the
            // message and turns the icon into a warning.
            if (teTekenen)
            {
                string reden;
                if (Onderteken(eigenaar, pad, vingerafdruk, out reden)) melding += "\n" + T("SR_CONFIRM_PDF_GETEKEND", "Ondertekend met uw certificaat.");
                else { melding += "\n" + reden; icoon = MessageBoxIcon.Warning; }
            }
            else if (b.Stempel == ConfirmStempelStaat.Behandeld)
                melding += "\n" + T("SR_CONFIRM_PDF_AL_OPGENOMEN", "Het stempel van het kantoor stond al in de reactie; daarom hebt u hem niet ondertekend.");
            else if ((vingerafdruk ?? "").Length == 0)
                melding += "\n" + T("SR_CONFIRM_PDF_GEEN_FINGERPRINT", "Uw certificaat is niet vastgelegd; daarom niet ondertekend.");
            MapAanbieden(eigenaar, melding, pad, icoon);
        }

        public static void Exporteren(IWin32Window eigenaar, IList<Bevestiging> lijst)
        {
            // A null or empty list shows a notice and returns without opening a dialog.
            if (lijst == null || lijst.Count == 0)
            {
                MessageBox.Show(eigenaar, T("SR_CONFIRM_GEEN", "Nog geen bevestigingen."), Titel());
                return;
            }
            string pad;
            using (var d = new SaveFileDialog())
            {
                d.Filter = "CSV (*.csv)|*.csv";
                // The suggested name carries today's date in year-month-day form, so exports made
                // on different days get different default names.
                d.FileName = "Confirm " + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                d.Title = T("SR_CONFIRM_EXPORT", "Overzicht exporteren...").TrimEnd('.');
                d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (d.ShowDialog(eigenaar) != DialogResult.OK) return;
                pad = d.FileName;
            }
            try
            {
                // The count in the message is the value ConfirmOverzichtCsv returns, not
                // lijst.Count.
                int aantal = ConfirmOverzichtCsv(lijst, pad);
                MapAanbieden(eigenaar, String.Format(T("SR_CONFIRM_EXPORT_KLAAR",
                    "{0} verzending(en) opgeslagen in {1}."), aantal, pad), pad, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(eigenaar, T("SR_CONFIRM_EXPORT_MISLUKT",
                    "Het overzicht kon niet worden opgeslagen. Staat het bestand open in Excel?")
                    + "\n\n" + ex.Message, Titel(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>Ondertekent met de kaart die hoort bij uw certificaat. Geeft de reden als het niet lukt
        /// - de pdf is dan wel opgeslagen.</summary>
        static bool Onderteken(IWin32Window eigenaar, string pad, string vingerafdruk, out string reden)
        {
            // Presetting reden means every false return before the catch, such as no card or a
            // cancelled PIN, reports this generic text.
            reden = T("SR_CONFIRM_PDF_NIET_GETEKEND", "Niet ondertekend. De pdf is wel opgeslagen.");
            Pkcs11Certificaat certificaat = null;
            try
            {
                // The first candidate whose thumbprint matches, ignoring case, wins; with an empty
                // fingerprint the first candidate of any kind is taken. An exception during the
                // search leaves certificaat null, so the window below runs.
                foreach (var kandidaat in KaartOndertekening.Beschikbaar(null))
                    if (vingerafdruk.Length == 0 || (kandidaat.Certificaat != null
                        && String.Equals(kandidaat.Certificaat.Thumbprint, vingerafdruk, StringComparison.OrdinalIgnoreCase)))
                    { certificaat = kandidaat; break; }
            }
            catch (Exception) { }
            if (certificaat == null)
                certificaat = GeenKaartVenster.ZoekMetVraag(eigenaar, vingerafdruk, new KaartVraagTeksten
                {
                    Titel = T("SIGN_NOCARD_TITLE", "Certificaat niet gevonden"),
                    Uitleg = T("SR_CONFIRM_PDF_GEENKAART", "Voor het ondertekenen is de kaart of het USB-token met uw certificaat nodig."),
                    Vraag = T("SIGN_NOCARD_ASK", "Plaats het certificaat en zoek opnieuw, of ga door zonder handtekening."),
                    OpnieuwZoeken = T("SIGN_NOCARD_RETRY", "Opnieuw zoeken"),
                    Doorgaan = T("SIGN_NOCARD_SKIP", "Doorgaan zonder ondertekenen"),
                    NietsGevonden = T("SIGN_NOCARD_STILL", "Nog steeds geen kaart of certificaat gevonden.")
                });
            if (certificaat == null) return false;

            // The PIN dialog labels, including warnings for few remaining tries and a blocked
            // card, are passed to Ontgrendel.
            var teksten = new PinTeksten
            {
                Titel = T("PIN_TITLE", "Pincode van uw certificaat"),
                Uitleg = T("PIN_INTRO", "Uw handtekening wordt op de kaart gezet. De pincode blijft op deze pc en wordt nergens bewaard."),
                Kaart = T("PIN_CARD", "Kaart"), Certificaat = T("PIN_CERT", "Certificaat"), Geldig = T("PIN_VALID", "Geldig tot"),
                Pincode = T("PIN_PIN", "Pincode"), Ok = T("PIN_SIGN", "Onderteken"), Annuleren = T("PIN_CANCEL", "Annuleren"),
                Tonen = T("PIN_SHOW", "Pincode tonen"), TeKort = T("PIN_SHORT", "De pincode is te kort."),
                LaatstePoging = T("PIN_LASTTRY", "Let op: dit is de laatste poging. Bij een fout wordt de kaart geblokkeerd."),
                WeinigOver = T("PIN_FEWLEFT", "Let op: er zijn nog maar weinig pogingen over voordat de kaart blokkeert."),
                Geblokkeerd = T("PIN_BLOCKED", "De kaart is geblokkeerd. Deblokkeer hem met de PUK-code van uw uitgever."),
                ProfielVeilig = T("PIN_PROFILE_SECURE", "beveiligd profiel"),
                ProfielGewoon = T("PIN_PROFILE_COMMON", "standaardprofiel"),
                EenmaligPerStapel = ""
            };
            try
            {
                // The using block disposes the signer whether signing succeeds or throws.
                using (var ondertekenaar = new KaartOndertekening(certificaat, null))
                {
                    // A false result, for example a cancelled PIN entry, returns with the preset
                    // reden, and finally still resets the cursor.
                    if (!ondertekenaar.Ontgrendel(eigenaar, teksten)) return false;
                    Cursor.Current = Cursors.WaitCursor;
                    // Signing asks for a timestamp; a failure there, or a removed card, throws
                    // into the catch below.
                    ondertekenaar.OndertekenBestand(pad, null, new SignOptions
                    { Reason = T("SR_CONFIRM_PDF_REDEN", "Reactie op een document, opgeslagen door het kantoor"), Timestamp = true });
                    // An empty reden on success tells the caller there is nothing to report.
                    reden = "";
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                Wachtwoordportaal.Log("confirm: pdf van een reactie ondertekenen: " + ex.GetType().Name);
                reden = T("SR_CONFIRM_PDF_TEKENFOUT", "Niet ondertekend (geen tijdstempel, of is de kaart weg?). De pdf is wel opgeslagen.");
                return false;
            }
            finally { Cursor.Current = Cursors.Default; }
        }

        /// <summary>Meldt dat het bestand klaar staat, met de optie om de map te openen en het bestand geselecteerd te zien.</summary>
        static void MapAanbieden(IWin32Window eigenaar, string melding, string pad, MessageBoxIcon icoon)
        {
            // Answering anything other than Yes leaves the folder closed.
            if (MessageBox.Show(eigenaar, melding + "\n\n" + T("SR_CONFIRM_MAP_OPENEN", "Map openen?"),
                Titel(), MessageBoxButtons.YesNo, icoon) != DialogResult.Yes) return;
            // The explorer /select argument opens the folder with the file highlighted; the quotes
            // keep paths with spaces intact, and a failure to start explorer is ignored.
            try { Process.Start("explorer.exe", "/select,\"" + pad + "\""); }
            catch (Exception) { }
        }

        static string Titel() { return T("TITSENDREADY", "Evriza SendReady"); }
        /// <summary>
        /// Every text in this class goes through this lookup, keyed by sleutel with terugval as the
        /// fallback.
        /// </summary>
        static string T(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
