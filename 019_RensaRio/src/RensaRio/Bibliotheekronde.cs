using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DebenuPDFLibraryDLL1611;
using ObneVio;

namespace RensaRio
{
    /// <summary>
    /// One pass over the shared letterhead sources. It takes in the external
    /// references, then imports the loose PDFs from the company folder and the
    /// Dropbox app folder. It refreshes the linked copies whose source changed,
    /// takes over the sets from the company folder, and last warns about copies
    /// that could not be checked for a while.
    ///
    /// A source that cannot be read is counted in Onbereikbaar. A file that will
    /// not import or update lands in Open. Nothing here throws past the guards,
    /// so a shared drive that went away does not stop the application.
    /// </summary>
    public static class Bibliotheekronde
    {
        public sealed class Resultaat
        {
            public int Bijgewerkt;
            public int Nieuw;
            public int Ongewijzigd;
            public int Onbereikbaar;
            public int SetsOvergenomen;
            public readonly List<string> Open = new List<string>();
        }

        public static Resultaat Draai(PDFLibrary dpl, string tempDir)
        {
            var res = new Resultaat();
            // A failure here is ignored. The import and update calls below still get tempDir, and
            // any failure there lands in Open through their own guards.
            try { Directory.CreateDirectory(tempDir); } catch { }

            // Every external reference taken into the library counts as updated.
            try { res.Bijgewerkt += BriefpapierBron.LijfExterneVerwijzingenIn().Count; }
            catch { }

            // The loose files. Each is imported exactly like a set the user
            // selects for import.
            bool heeftBedrijfsmap;
            string openbaar = BriefpapierBron.Bedrijfsmap(out heeftBedrijfsmap);
            string[] bronnen = { openbaar, BriefpapierBron.DropboxAppMap() };
            foreach (string map in bronnen)
            {
                if (string.IsNullOrEmpty(map)) continue;
                // Only the company folder imports as internal. It is matched on path text without
                // case, so the Dropbox folder counts as internal only when it is the same path.
                bool intern = string.Equals(map, openbaar, StringComparison.OrdinalIgnoreCase);
                bool ontsloten;
                try { ontsloten = Directory.Exists(map); }
                catch { ontsloten = false; }
                // A missing folder counts once as a whole, and its path rather than any file goes
                // into Open.
                if (!ontsloten) { res.Onbereikbaar++; res.Open.Add(map); continue; }
                foreach (string bestand in BriefpapierBron.PdfsIn(map))
                {
                    // A copy that already stands is handled by the compare below:
                    // this part owns only the loose files.
                    if (BriefpapierBron.KopieVan(bestand) != null) continue;
                    try
                    {
                        // A null result counts as unreachable. A non-null result counts as new
                        // only if a linked copy exists afterwards; otherwise the file is counted
                        // nowhere.
                        if (LetterheadImport.ImporteerStil(dpl, tempDir, bestand, intern) == null)
                        {
                            res.Onbereikbaar++; res.Open.Add(bestand);
                        }
                        else if (BriefpapierBron.KopieVan(bestand) != null) res.Nieuw++;
                    }
                    catch { res.Onbereikbaar++; res.Open.Add(bestand); }
                }
            }

            foreach (var uit in BriefpapierBron.ControleerAlles(true))
            {
                // Unreachable copies raise the count but, unlike unreachable folders and files
                // above, are not added to Open.
                if (uit.Onbereikbaar) { res.Onbereikbaar++; continue; }
                if (!uit.NieuwBeschikbaar) { res.Ongewijzigd++; continue; }

                bool ok = false;
                // A throw and a false return are handled alike: the copy goes into Open and is
                // logged with its source.
                try { ok = LetterheadImport.Bijwerken(null, dpl, tempDir, uit.LibPad); }
                catch { }
                if (ok) res.Bijgewerkt++;
                else
                {
                    res.Open.Add(uit.LibPad);
                    BriefpapierBron.Log("niet bijgewerkt: " + Path.GetFileName(uit.LibPad)
                        + " <- " + uit.Bron);
                }
            }

            // The sets the office placed in the company folder.
            if (!String.IsNullOrEmpty(openbaar)) res.SetsOvergenomen = VolgSets(openbaar);

            // This runs last, after every import, compare and set step of this pass.
            MeldVerouderd();

            return res;
        }

        /// <summary>
        /// Takes over the letterhead sets from the company folder and re-reads
        /// every set that was written. It tells the user which sets changed and
        /// returns how many sets were taken over.
        /// </summary>
        private static int VolgSets(string map)
        {
            Setpakket.Volgresultaat res;
            try { res = Setpakket.VolgBedrijfsmap(Setpakket.Plek.Hier(), map); }
            catch (Exception ex)
            {
                BriefpapierBron.Log("sets uit de bedrijfsmap: " + ex.Message);
                return 0;
            }
            // Every message is logged, even when nothing was taken over.
            foreach (string mld in res.Meldingen) BriefpapierBron.Log(mld);

            foreach (string naam in res.Geschreven)
            {
                // Each written set is re-read on its own, so one failing re-read does not stop the
                // others.
                try { LetterheadWriter.NaInlezen(naam); } catch { }
            }

            // The count is new plus updated names. With 2 new and 1 updated it returns 3; a name
            // in both lists counts twice.
            var overgenomen = new List<string>(res.Nieuw);
            overgenomen.AddRange(res.Bijgewerkt);
            if (overgenomen.Count == 0) return 0;

            // Only a set that was taken over gets a note. A missing password or
            // signing that was switched off makes it an important one.
            var sjabloon = Lang.Get("LH_RONDE_SETS");
            // The fallback is used when the key is missing or empty. {0} receives the comma-joined
            // set names.
            if (String.IsNullOrEmpty(sjabloon)) sjabloon = "Briefpapiersets bijgewerkt uit de bedrijfsmap: {0}";
            string melding = String.Format(sjabloon, String.Join(", ", overgenomen));
            if (res.Hernoemd.Count > 0)
            {
                var s = Lang.Get("LH_RONDE_HERNOEMD");
                if (String.IsNullOrEmpty(s)) s = "Je eigen set met dezelfde naam heet nu: {0}";
                melding += " " + String.Format(s, String.Join(", ", res.Hernoemd));
            }
            if (res.WachtwoordNodig.Count > 0)
            {
                var s = Lang.Get("LH_RONDE_WW");
                if (String.IsNullOrEmpty(s)) s = "Vul het wachtwoord in bij {0} (Briefpapiersets, Geavanceerd).";
                melding += " " + String.Format(s, String.Join(", ", res.WachtwoordNodig));
            }
            if (res.OndertekenenUit.Count > 0)
            {
                var s = Lang.Get("LH_RONDE_TEKENEN");
                if (String.IsNullOrEmpty(s)) s = "Kies je eigen certificaat bij {0}; ondertekenen staat daar nu uit.";
                melding += " " + String.Format(s, String.Join(", ", res.OndertekenenUit));
            }
            bool belangrijk = res.WachtwoordNodig.Count > 0 || res.OndertekenenUit.Count > 0;
            try
            {
                if (belangrijk) FB.Show_toastBelangrijk(melding);
                else FB.Show_toast(melding);
            }
            catch { }
            return overgenomen.Count;
        }

        /// <summary>
        /// Shows a warning when linked copies could not be compared with the
        /// shared folder for too long. The warning gives the oldest date one of
        /// them was last seen. A copy that was reported is not reported again
        /// for a week. Its report stamp is refreshed each time it is reported.
        /// </summary>
        private static void MeldVerouderd()
        {
            // One timestamp serves the whole pass, so the age check and the stored report stamp
            // agree.
            var nu = DateTime.UtcNow;
            DateTime oudste = DateTime.MaxValue;
            var open = new List<string>();
            foreach (var libPad in BriefpapierBron.GekoppeldeKopieen())
            {
                var kop = BriefpapierBron.Lees(libPad);
                if (!BriefpapierBron.Verouderd(kop, nu)) continue;
                // MinValue means never reported. A copy reported 6.5 days ago is skipped; at 7
                // days or more it is reported again.
                if (kop.Gemeld != DateTime.MinValue && (nu - kop.Gemeld).TotalDays < 7) continue;
                open.Add(libPad);
                // Open is non-empty past the return below, so oudste then holds the earliest
                // Gezien among the reported copies and never MaxValue.
                if (kop.Gezien < oudste) oudste = kop.Gezien;
            }
            if (open.Count == 0) return;

            var sjabloon = Lang.Get("LH_BRON_VEROUDERD");
            if (String.IsNullOrEmpty(sjabloon))
                sjabloon = "Het briefpapier kon sinds {0} niet met de gedeelde map worden vergeleken. Evriza gebruikt de laatste versie die er was. Controleer de verbinding of OneDrive.";
            try
            {
                // The date is shown in local time as day-month-year without leading zeros,
                // independent of the user's culture.
                FB.Show_toastBelangrijk(String.Format(sjabloon,
                    oudste.ToLocalTime().ToString("d-M-yyyy", CultureInfo.InvariantCulture)));
            }
            catch { }

            // The stamps are written even when the toast threw, so a failing toast still holds the
            // next report back for a week.
            foreach (var libPad in open)
            {
                var kop = BriefpapierBron.Lees(libPad);
                if (kop == null) continue;
                kop.Gemeld = nu;
                BriefpapierBron.Schrijf(libPad, kop);
            }
            BriefpapierBron.Log("gemeld: " + open.Count + " vel(len) sinds "
                + oudste.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + " niet gecontroleerd");
        }

    }
}
