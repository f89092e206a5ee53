/*
 * Builds a demo letterhead set: five A4 PDFs are drawn into the library folder and then registered
 * as one set. EnsureCreated guards Build. Build draws each file through Draw and the per-page Draw
 * methods, saves the set, and removes earlier demo files that no longer belong. It then records
 * the file names, set name, language and drawing version in the Letterhead settings.
 * VerversNaTaalwissel, BestaandeSetNaam, IsDemoBestand and MarkeerOpgeruimd all read those same
 * settings, so they only give sensible answers after a successful Build.
 */
using System;
using System.IO;
using DebenuPDFLibraryDLL1611;
using ObneVio;
using PDF = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace RensaRio
{
    /// <summary>
    /// Voorbeeld-briefpapierset: vijf pdf's (briefpapier, vervolgpapier, specificatie,
    /// voorblad en voorwaarden) in de bibliotheekmap, samengevoegd tot één set.
    /// </summary>
    internal static class LetterheadDemoSet
    {
        public const string SET_NAME = "Demo briefpapier";

        private const string BRAND = "MERIDIAAN";

        /// <summary>
        /// RGB components in the 0–1 range that SetTextColor, SetLineColor and SetFillColor take:
        /// INK is the dark text colour and ACC the accent colour.
        /// </summary>
        private const double INK_R = 0.130;
        private const double INK_G = 0.150;
        private const double INK_B = 0.170;
        private const double ACC_R = 0.020;
        private const double ACC_G = 0.420;
        private const double ACC_B = 0.360;

        private const double DIM = 0.48; // "gedempt"
        private const double HAIR = 0.82; // fijne lijn

        /// <summary>
        /// MR is an x-coordinate, not a width: 595 − 538 = 57, so the right margin equals ML and
        /// the content width is 481 pt.
        /// </summary>
        private const double PW = 595;   // A4-breedte in punten
        private const double PH = 842;   // A4-hoogte in punten
        private const double ML = 57;    // linkermarge
        private const double MR = 538;   // rechtermarge

        public static string LastError = "";

        /// <summary>
        /// These names serve as fallbacks when no translation exists, as the cleanup list when no
        /// DemoFiles setting is stored yet, and are always counted as demo files in IsDemoBestand.
        /// </summary>
        private static readonly string[] OUDE_NAMEN = new string[]
        {
            "Evriza-demo-briefpapier.pdf",
            "Evriza-demo-vervolgpapier.pdf",
            "Evriza-demo-specificatie.pdf",
            "Evriza-demo-voorblad.pdf",
            "Evriza-demo-voorwaarden.pdf"
        };

        /// <summary>Versie van de tekeningen; bij een andere waarde wordt de set opnieuw gemaakt.</summary>
        public const string TEKEN_VERSIE = "2";

        /// <summary>
        /// Translation lookup. A null or empty result from Lang.Get returns the Dutch fallback, so
        /// every drawn text and file name has a value.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>Tekent set + bestanden opnieuw. Geeft de setnaam terug, of <c>null</c> bij fout.</summary>
        public static string EnsureCreated(PDF dpl)
        {
            // Build can also return null while LastError stays "", because Draw catches its own
            // exceptions and reports only false.
            if (dpl == null)
            {
                LastError = "PDF-bibliotheek niet beschikbaar";
                return null;
            }
            try
            {
                LastError = "";
                return Build(dpl);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>Naam van de bestaande demo-set; "" als er geen is.</summary>
        public static string BestaandeSetNaam()
        {
            try
            {
                // With no stored name, this looks under the filtered default name that Build would
                // have used for a first set.
                string naam = Settings.Get("Letterhead", "DemoSetName", "");
                if (naam.Length == 0) naam = LetterheadWriter.SafeName(SET_NAME);
                return LetterheadWriter.SetNameExists(naam) ? naam : "";
            }
            catch { return ""; }
        }

        /// <summary>Is dit een blad van de demo-set: in de bibliotheekmap, onder een naam die de demo-set heeft of had?</summary>
        public static bool IsDemoBestand(string pad)
        {
            // Each name is wrapped in pipes, so "a.pdf" cannot match inside "xa.pdf". Current
            // names from the DemoFiles setting and the old defaults are both searched.
            string namen = "|" + Settings.Get("Letterhead", "DemoFiles", "") + "|" + string.Join("|", OUDE_NAMEN) + "|";
            return LetterheadStore.IsInLibraryFolder(pad) && namen.IndexOf("|" + Path.GetFileName(pad) + "|", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Markeert de demo-set als opgeruimd.</summary>
        public static void MarkeerOpgeruimd(string setName)
        {
            try
            {
                string naam = Settings.Get("Letterhead", "DemoSetName", "");
                if (naam.Length == 0) naam = LetterheadWriter.SafeName(SET_NAME);
                // The mark is only set for the current demo set, so removing some other set with a
                // different name leaves the flag unchanged.
                if (string.Equals(setName, naam, StringComparison.OrdinalIgnoreCase))
                    Settings.Set("Letterhead", "DemoOpgeruimd", "1");
            }
            catch { }
        }

        private static string Build(PDF dpl)
        {
            // The five files are all drawn first. If any Draw fails, the method returns before the
            // set or any setting is changed, though files written earlier stay on disk.
            string dir = LetterheadImport.LibraryDir;
            Directory.CreateDirectory(dir);

            string f1 = Path.Combine(dir, FileNaam("LHDEMO_FILE_PAPER1", OUDE_NAMEN[0]));
            string f2 = Path.Combine(dir, FileNaam("LHDEMO_FILE_PAPER2", OUDE_NAMEN[1]));
            string f3 = Path.Combine(dir, FileNaam("LHDEMO_FILE_PAPER3", OUDE_NAMEN[2]));
            string f4 = Path.Combine(dir, FileNaam("LHDEMO_FILE_COVER", OUDE_NAMEN[3]));
            string f5 = Path.Combine(dir, FileNaam("LHDEMO_FILE_TERMS", OUDE_NAMEN[4]));

            if (!Draw(dpl, f1, DrawBriefpapier)) return null;
            if (!Draw(dpl, f2, DrawVervolgpapier)) return null;
            if (!Draw(dpl, f3, DrawSpecificatie)) return null;
            if (!Draw(dpl, f4, DrawVoorblad)) return null;
            if (!Draw(dpl, f5, DrawVoorwaarden)) return null;

            string setName = T("LHDEMO_SETNAME", SET_NAME);
            if (setName.Trim().Length == 0) setName = SET_NAME;
            string nieuwSetNaam = LetterheadWriter.SafeName(setName);

            LetterheadSetEdit set = new LetterheadSetEdit();
            set.Name = setName;
            set.FrontBack = 1;
            set.Layers.Add(new LetterheadPaperLayer { File = f1, PageOpt = 2 });
            set.Layers.Add(new LetterheadPaperLayer { File = f2, PageOpt = 3 });
            set.Layers.Add(new LetterheadPaperLayer { File = f3, PageOpt = 8 });
            set.Covers.Add(new LetterheadCoverItem { File = f4, Function = 0 });
            set.Covers.Add(new LetterheadCoverItem { File = f5, Function = 1 });

            // Een oude demo-set onder de ongefilterde naam opruimen.
            if (SET_NAME != LetterheadWriter.SafeName(SET_NAME) && LetterheadWriter.SetNameExists(SET_NAME))
                LetterheadWriter.DeleteSet(SET_NAME);

            // Een bestaande demo-set overschrijven: eerst de bewaarde naam,
            // dan de standaardnaam, dan de nieuwe naam.
            string vorigeNaam = Settings.Get("Letterhead", "DemoSetName", "");
            // Stays "" when none of the three candidate names exists, and SaveSet receives it that
            // way.
            string schrijfNaam = "";
            if (vorigeNaam.Length > 0 && LetterheadWriter.SetNameExists(vorigeNaam))
                schrijfNaam = vorigeNaam;
            else if (LetterheadWriter.SetNameExists(LetterheadWriter.SafeName(SET_NAME)))
                schrijfNaam = LetterheadWriter.SafeName(SET_NAME);
            else if (LetterheadWriter.SetNameExists(nieuwSetNaam))
                schrijfNaam = nieuwSetNaam;

            LetterheadWriter.SaveSet(set, schrijfNaam);

            // Was de overschreven set de laatst gebruikte, dan de nieuwe naam overnemen.
            if (schrijfNaam.Length > 0 && schrijfNaam != nieuwSetNaam && Settings.Get("Run", "LastSet", "") == schrijfNaam)
                Settings.Set("Run", "LastSet", nieuwSetNaam);

            string[] paden = new string[] { f1, f2, f3, f4, f5 };

            // Vorige demo-bestanden opruimen die niet meer bij de set horen.
            string[] vorige = Settings.Get("Letterhead", "DemoFiles", "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            if (vorige.Length == 0) vorige = OUDE_NAMEN;
            // A file is kept only if its full path equals one of the five new paths, ignoring
            // case. Example: a language switch renames the first file, so the old name is deleted
            // from disk and dropped from the library list.
            foreach (string naam in vorige)
            {
                string fp = Path.Combine(dir, naam);
                bool bewaren = false;
                for (int i = 0; i < paden.Length; i++)
                    if (string.Equals(paden[i], fp, StringComparison.OrdinalIgnoreCase)) { bewaren = true; break; }
                if (bewaren) continue;

                try { if (File.Exists(fp)) File.Delete(fp); }
                catch { }
                LetterheadWriter.RemoveLibraryFile(fp);       // ook uit de bibliotheeklijst, anders blijft er een "niet gevonden" hangen
            }

            // Only bare names are stored, because IsDemoBestand compares against Path.GetFileName.
            for (int i = 0; i < paden.Length; i++) paden[i] = Path.GetFileName(paden[i]);

            Settings.Set("Letterhead", "DemoFiles", string.Join("|", paden));
            Settings.Set("Letterhead", "DemoSetName", nieuwSetNaam);
            // These values are what VerversNaTaalwissel compares against to decide whether a
            // rebuild is needed. Clearing DemoOpgeruimd marks the freshly built set as present
            // again.
            Settings.Set("Letterhead", "DemoLang", HuidigeTaal());
            Settings.Set("Letterhead", "DemoVersie", TEKEN_VERSIE);
            Settings.Set("Letterhead", "DemoOpgeruimd", "");
            return nieuwSetNaam;
        }

        /// <summary>Vertaalde bestandsnaam zonder ongeldige tekens; eindigt altijd op .pdf.</summary>
        private static string FileNaam(string key, string fallback)
        {
            // Example: a translation "Brief/papier " is trimmed and loses the invalid '/', giving
            // "Briefpapier.pdf". If stripping leaves nothing, the untranslated fallback name is
            // used instead.
            string naam = T(key, fallback).Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                naam = naam.Replace(c.ToString(), "");
            naam = naam.Replace(";", "").Replace("|", "");
            if (naam.Length == 0) naam = fallback;
            if (!naam.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) naam += ".pdf";
            return naam;
        }

        /// <summary>Ingestelde taal (landcode) uit de opties.</summary>
        private static string HuidigeTaal()
        {
            // "001" is the default both when the option is absent and when reading it throws.
            try { return FB.linivar("Opties", "Country", "001"); }
            catch { return "001"; }
        }

        /// <summary>Maakt de demo-set opnieuw als taal, tekenversie of vertaalde setnaam
        /// is gewijzigd.</summary>
        public static void VerversNaTaalwissel(PDF dpl)
        {
            try
            {
                string naam = Settings.Get("Letterhead", "DemoSetName", "");
                if (naam.Length == 0) naam = LetterheadWriter.SafeName(SET_NAME);
                // Only a set that already exists is refreshed, so a set never built, or one the
                // user removed, is not created here.
                if (!LetterheadWriter.SetNameExists(naam)) return; // nooit aangemaakt: niets te doen

                bool taalGewisseld = Settings.Get("Letterhead", "DemoLang", "") != HuidigeTaal();
                // A missing DemoFiles list also counts as a layout change. This forces a rebuild,
                // so the file list gets recorded.
                bool nieuweOpmaak  = Settings.Get("Letterhead", "DemoFiles", "").Length == 0
                                  || Settings.Get("Letterhead", "DemoVersie", "") != TEKEN_VERSIE;
                bool vertaalNaamWijzigt = false;
                try
                {
                    string huidige = LetterheadWriter.SafeName(T("LHDEMO_SETNAME", SET_NAME));
                    // Example: the stored name "Demo briefpapier" and a new translation whose
                    // filtered name differs trigger a rebuild, which renames the set through
                    // Build's overwrite logic.
                    vertaalNaamWijzigt = huidige.Length > 0 && !string.Equals(naam, huidige, StringComparison.OrdinalIgnoreCase);
                }
                catch { }

                if (taalGewisseld || nieuweOpmaak || vertaalNaamWijzigt)
                    EnsureCreated(dpl);
            }
            catch { }
        }

        // --------------------------------------------------------------- tekenhulpen

        private class Pen
        {
            /// <summary>
            /// Holds the library instance plus the two font IDs returned by AddTrueTypeFont for the
            /// current document. Because it is recreated for each document, the IDs are valid only
            /// inside one Draw call.
            /// </summary>
            public PDF D;
            public int Bold;
            public int Body;
        }

        private static bool Draw(PDF dpl, string path, Action<Pen> body)
        {
            int doc = 0;
            try
            {
                // Each file gets its own new document, selected as current by NewDocument. Page
                // setup happens before body runs, so all drawing coordinates are in points from
                // the top left.
                doc = dpl.NewDocument();
                dpl.SetPageSize("A4");
                dpl.SetOrigin(1);                               // oorsprong linksboven
                dpl.SetMeasurementUnits(0);                     // punten

                Pen p = new Pen();
                p.D    = dpl;
                p.Bold = dpl.AddTrueTypeFont("Arial-BoldMT", 1);
                p.Body = dpl.AddTrueTypeFont("ArialMT", 1);
                body(p);

                // The old file is deleted first, so the File.Exists check after saving reflects
                // this save and not a leftover. SaveToFile reports success as 1.
                try { if (File.Exists(path)) File.Delete(path); }
                catch { }
                return dpl.SaveToFile(path) == 1 && File.Exists(path);
            }
            catch { return false; }
            finally
            {
                // The document is always removed, even after a failure, so repeated rebuilds do
                // not leave documents loaded in the library.
                try { if (doc != 0) dpl.RemoveDocument(doc); }
                catch { }
            }
        }

        private static void Font(Pen p, int font, double size,
                                 double r, double g, double b, double spacing)
        {
            // Text spacing persists in the library state after this call. That is why callers
            // reset it to 0 after drawing spaced text.
            p.D.SelectFont(font);
            p.D.SetTextSize(size);
            p.D.SetTextColor(r, g, b);
            p.D.SetTextSpacing(spacing);
        }

        private static void Gray(Pen p, int font, double size, double gray, double spacing)
        {
            Font(p, font, size, gray, gray, gray, spacing);
        }

        /// <summary>Tekst eindigend op <paramref name="right"/>.</summary>
        private static void TextRight(Pen p, double right, double y, string text)
        {
            // Uses the currently selected font and size. Example: text 60 pt wide with right = 538
            // starts at x = 478.
            double w = p.D.GetTextWidth(text);
            p.D.DrawText(right - w, y, text);
        }

        private static void Hairline(Pen p, double y, double from, double to,
                                     double gray, double width)
        {
            p.D.SetLineColor(gray, gray, gray);
            p.D.SetLineWidth(width);
            p.D.DrawLine(from, y, to, y);
        }

        /// <summary>Monogram: ring met een verticale lijn en een gevulde schijf,
        /// in de accentkleur.</summary>
        private static void Mark(Pen p, double cx, double cy, double r)
        {
            // Line width scales with the radius. Example: r = 10.5 gives 1.155 pt, and the ring
            // spans x 57–78 when cx = 67.5, so its left edge sits on ML.
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(r * 0.11);
            p.D.DrawCircle(cx, cy, r, 0);                      // ring

            // verticale lijn door de ring heen
            p.D.DrawLine(cx, cy - r * 1.35, cx, cy + r * 1.35);

            // kleine gevulde schijf op de lijn
            p.D.SetFillColor(ACC_R, ACC_G, ACC_B);
            p.D.DrawCircle(cx, cy - r * ACC_G, r * INK_B, 1);
        }

        /// <summary>Merknaam met veel spatiëring.</summary>
        private static void Wordmark(Pen p, double x, double y, double size)
        {
            // Spacing is 19% of the size. Example: 13 pt gives 2.47 pt between letters, reset
            // afterwards so later text is unaffected.
            Font(p, p.Bold, size, INK_R, INK_G, INK_B, size * 0.19);
            p.D.DrawText(x, y, BRAND);
            p.D.SetTextSpacing(0);
        }

        /// <summary>De vaste adressering onderaan.</summary>
        private static void Footer(Pen p, bool full)
        {
            string[] tekst = new string[]
            {
                T("lhdemo_foot1", "Meridiaanweg 12  ·  1234 AB  Demostad"),
                T("lhdemo_foot2", "+31 (0)10 123 45 67  ·  hallo@meridiaan.example"),
                T("lhdemo_foot3", "KvK 00000000  ·  BTW NL000000000B01")
            };

            // The hairline is drawn first and the 34 pt accent is drawn on top at the same y.
            // Reversing the order would hide the accent under the grey line.
            Hairline(p, 782, ML, MR, HAIR, 0.6);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(1.4);
            p.D.DrawLine(ML, 782, ML + 34, 782);               // accentstreepje

            Gray(p, p.Body, 7, DIM, INK_G);
            if (full)
            {
                // drie teksten op één regel, gescheiden door een verticale lijn
                double x = ML;
                // Each text starts 18 pt after the previous one ends. The separator sits at x −
                // 10, which is 8 pt after the text and 10 pt before the next. It spans y 789–798
                // around the 796 baseline.
                for (int i = 0; i < tekst.Length; i++)
                {
                    p.D.DrawText(x, 796, tekst[i]);
                    double w = p.D.GetTextWidth(tekst[i]);
                    x += w + 18;
                    if (i < tekst.Length - 1)
                    {
                        p.D.SetLineColor(HAIR, HAIR, HAIR);
                        p.D.SetLineWidth(0.5);
                        p.D.DrawLine(x - 10, 789, x - 10, 798);
                    }
                }
            }
            else
            {
                // één regel
                p.D.DrawText(ML, 796, tekst[0]);
                TextRight(p, MR, 796, tekst[1]);
            }
            p.D.SetTextSpacing(0);
        }

        // --------------------------------------------------------------- papier

        private static void DrawBriefpapier(Pen p)
        {
            // Same header geometry as DrawVoorblad, so the first page and the cover line up. The
            // word mark starts 8.5 pt right of the ring's edge at 78.5.
            Mark(p, 67.5, 52, 10.5);
            Wordmark(p, 87, 57, 13);
            Gray(p, p.Body, 7.5, DIM, 1.1);
            p.D.DrawText(88, 70, T("lhdemo_tagline", "ONTWERP  ·  ADVIES  ·  REALISATIE"));
            p.D.SetTextSpacing(0);
            Gray(p, p.Body, 8, DIM, 0);
            TextRight(p, MR, 46, T("lhdemo_head1", "Meridiaanweg 12"));
            TextRight(p, MR, 57, T("lhdemo_head2", "1234 AB  Demostad"));
            Font(p, p.Body, 8, ACC_R, ACC_G, ACC_B, 0);
            TextRight(p, MR, 68, "meridiaan.example");

            Hairline(p, 88, ML, MR, HAIR, 0.6);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(1.4);
            // Repeats the footer's hairline-plus-accent pattern under the header at y 88.
            p.D.DrawLine(ML, 88, ML + 34, 88);

            Footer(p, true);
        }

        private static void DrawVervolgpapier(Pen p)
        {
            // This is a smaller header for follow-on pages. With r = 7 the ring again starts
            // exactly at ML (64 − 7 = 57).
            Mark(p, 64, 46, 7);
            Font(p, p.Bold, 8.5, INK_R, INK_G, INK_B, 1.6);
            p.D.DrawText(79, 49, BRAND);
            p.D.SetTextSpacing(0);

            Hairline(p, 64, ML, MR, HAIR, 0.5);

            Footer(p, false);
        }

        private static void DrawSpecificatie(Pen p)
        {
            p.D.SetFillColor(ACC_R, ACC_G, ACC_B);
            // A 3 pt wide filled bar from y 92 to 732, just right of MR. The rotated label is
            // anchored at its bottom end, x 546.
            p.D.DrawBox(550, 92, 3, 640, 1);               // streep rechts

            Font(p, p.Bold, 7.5, ACC_R, ACC_G, ACC_B, 2.2);
            p.D.DrawRotatedText(546, 732, 90, T("lhdemo_report", "SPECIFICATIE"));
            p.D.SetTextSpacing(0);

            Gray(p, p.Bold, 7.5, DIM, 2.2);
            p.D.DrawText(ML, 82, T("lhdemo_annex", "BIJLAGE"));
            p.D.SetTextSpacing(0);
        }

        /// <summary>
        /// The cover shares the first page's header. The title block sits lower, starting just
        /// below the 64 pt accent line at y 296.
        /// </summary>
        private static void DrawVoorblad(Pen p)
        {
            Mark(p, 67.5, 52, 10.5);
            Wordmark(p, 87, 57, 13);
            Gray(p, p.Body, 7.5, DIM, 1.1);
            p.D.DrawText(88, 70, T("lhdemo_tagline", "ONTWERP  ·  ADVIES  ·  REALISATIE"));
            p.D.SetTextSpacing(0);

            // een fijn accent boven de titel
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(2.2);
            p.D.DrawLine(ML, 296, ML + 64, 296);

            Font(p, p.Bold, 27, INK_R, INK_G, INK_B, 0);
            // Text boxes wrap long translations within the given width and height: 430 × 72 for
            // the title and 400 × 40 for the subtitle.
            p.D.DrawTextBox(ML, 306, 430, 72,
                T("lhdemo_cover_title", "Dank voor uw offerteaanvraag"),
                0);

            Gray(p, p.Body, 11.5, DIM, 0);
            p.D.DrawTextBox(ML, 392, 400, 40,
                T("lhdemo_cover_sub", "In de bijlage vindt u onze offerte en de algemene voorwaarden."),
                0);

            Footer(p, true);
        }

        private static void DrawVoorwaarden(Pen p)
        {
            Gray(p, p.Bold, 8, DIM, 2.4);
            // Uppercased here, so a translated title matches the all-caps look of the fallback.
            p.D.DrawText(ML, 52, T("lhdemo_terms_title", "ALGEMENE VOORWAARDEN").ToUpperInvariant());
            p.D.SetTextSpacing(0);

            Hairline(p, 64, ML, MR, HAIR, 0.6);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(1.4);
            p.D.DrawLine(ML, 64, ML + 34, 64);

            // Twee kolommen met afwisselend de twee voorbeeldartikelen.
            const double breedte = 227.5;

            string[] artikel0 = new string[]
            {
                T("lhdemo_terms_a", "Deze voorbeeldbepaling laat zien hoe een vaste bijlage automatisch achter elk document wordt gevoegd zodra de set wordt toegepast. De tekst is opgemaakt in twee kolommen om een echte voorwaardenpagina te benaderen."),
                T("lhdemo_terms_b", "Omslagpagina's zijn losse pagina's: ze schuiven vóór of achter het document en houden hun eigen opmaak. Briefpapier daarentegen ligt als laag onder de bestaande pagina's.")
            };

            // Twelve articles in six rows, alternating columns. Even i sits at x 57 and odd i at
            // 57 + 227.5 + 26 = 310.5, whose right edge is 538 = MR. Rows fall at y 100, 208 …
            // 640. The last text box ends at 702, above the note at 770 and the footer at 782.
            for (int i = 0; i < 12; i++)
            {
                double x = ML + (i % 2 == 0 ? 0 : breedte + 26);
                double y = 100 + (i / 2) * 108;
                Font(p, p.Bold, 8.5, INK_R, INK_G, INK_B, 0);
                p.D.DrawText(x, y, T("lhdemo_article", "Artikel") + " " + (i + 1).ToString());
                Gray(p, p.Body, 8, 0.35, 0);
                // i % 2 alternates the two sample texts, matching the column. Every left-column
                // article shows text a and every right-column article shows text b.
                p.D.DrawTextBox(x, y + 6, breedte, 56, artikel0[i % 2], 0);
            }

            Gray(p, p.Body, 7, 0.6, 0);
            p.D.DrawText(ML, 770, T("lhdemo_terms_note",
                "Demotekst — uitsluitend ter illustratie, zonder juridische waarde."));

            // The short footer is used, as on the follow-on page, leaving the note line above it
            // clear.
            Footer(p, false);
        }
    }
}
