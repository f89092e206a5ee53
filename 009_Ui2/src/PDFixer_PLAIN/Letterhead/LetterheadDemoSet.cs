/*
 * Builds a practice letterhead set: five A4 PDF sheets are drawn into the library folder, and a
 * set that uses them is saved, with its name and file list recorded in settings. EnsureCreated
 * sends each sheet through Draw. Draw opens a new document and hands a Pen, carrying the library
 * instance and two embedded fonts, to a drawing method for that sheet, then saves the file. The
 * helpers (Font, Gray, TextRight, Hairline, Mark, Wordmark, Footer) act on the library's currently
 * selected document, so they only make sense inside a Draw callback. VerversNaTaalwissel rebuilds
 * an existing demo set when the recorded language, version, file list or localized name no longer
 * match.
 */
using System;
using System.IO;

namespace PDFixer
{
    // Een demo-briefpapierset om mee te oefenen: vijf zelf getekende bladen in de
    // bibliotheekmap en een set die ze gebruikt.
    internal static class LetterheadDemoSet
    {
        // Niet de vertaalsleutel — de vaste naam van de set
        public const string SET_NAME = "Demo briefpapier";

        // Mee in de instellingen: een andere versie laat de demo-set opnieuw aanmaken
        public const string TEKEN_VERSIE = "2";

        // --- Huisstijl van de demobladen: merknaam, inktkleur, accentkleur en grijswaarden
        private const string BRAND = "MERIDIAAN";
        /// <summary>
        /// Colour components are fractions between 0 and 1. INK is used for dark text, and ACC is
        /// used for the logo, accent rules and the web address.
        /// </summary>
        private const double INK_R = 0.13, INK_G = 0.15, INK_B = 0.17;
        private const double ACC_R = 0.02, ACC_G = 0.42, ACC_B = 0.36;
        /// <summary>
        /// DIM and HAIR are single gray levels; Gray and Hairline repeat them for all three colour
        /// channels.
        /// </summary>
        private const double DIM = 0.48;
        private const double HAIR = 0.82;
        private const double PW = 595, PH = 842; // A4 in punten
        /// <summary>
        /// ML and MR bound the text column: rules run from ML to MR, and right-aligned text ends at
        /// MR.
        /// </summary>
        private const double ML = 57, MR = 538;  // marges tekstkolom

        /// <summary>
        /// These are the fallback file names for the five sheets, in the same order as the drawing
        /// calls. They also serve as the list of files to clean up when no DemoFiles entry is
        /// stored yet.
        /// </summary>
        private static readonly string[] OUDE_NAMEN =
        {
            "PDFixer-demo-briefpapier.pdf",
            "PDFixer-demo-vervolgpapier.pdf",
            "PDFixer-demo-specificatie.pdf",
            "PDFixer-demo-voorblad.pdf",
            "PDFixer-demo-voorwaarden.pdf"
        };

        /// <summary>
        /// Returns the translation for key, or fallback when the lookup gives null or an empty
        /// string.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string v = Lang.Get(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        // Maakt de vijf bladen (briefpapier, vervolgpapier, specificatie, voorblad, voorwaarden) in
        // de bibliotheekmap en bewaart er een set voor. Geeft de ID van de demo-set terug, of null
        // bij een mislukking.
        public static string EnsureCreated(DebenuPDFLibraryDLL1611.PDFLibrary dpl)
        {
            if (dpl == null)
                return null;
            try
            {
                // The folder is created first so the saves below have a destination;
                // CreateDirectory does nothing when the folder already exists.
                string map = LetterheadImport.LibraryDir;
                Directory.CreateDirectory(map);
                string briefpapier = Path.Combine(map, FileNaam("lhdemo_file_paper1", OUDE_NAMEN[0]));
                string vervolgpapier = Path.Combine(map, FileNaam("lhdemo_file_paper2", OUDE_NAMEN[1]));
                string specificatie = Path.Combine(map, FileNaam("lhdemo_file_paper3", OUDE_NAMEN[2]));
                string voorblad = Path.Combine(map, FileNaam("lhdemo_file_cover", OUDE_NAMEN[3]));
                string voorwaarden = Path.Combine(map, FileNaam("lhdemo_file_terms", OUDE_NAMEN[4]));
                // Sheets are drawn one at a time, and the first failure returns null without
                // saving the set; sheets already written stay on disk.
                if (!Draw(dpl, briefpapier, DrawBriefpapier))
                    return null;
                if (!Draw(dpl, vervolgpapier, DrawVervolgpapier))
                    return null;
                if (!Draw(dpl, specificatie, DrawSpecificatie))
                    return null;
                if (!Draw(dpl, voorblad, DrawVoorblad))
                    return null;
                if (!Draw(dpl, voorwaarden, DrawVoorwaarden))
                    return null;

                string setNaam = T("lhdemo_setname", SET_NAME);
                // The set ID is the safe form of the localized name, so a language switch can
                // change it; the lookup below still finds the earlier set.
                string setId = LetterheadWriter.SafeName(setNaam);
                LetterheadSetEdit set = new LetterheadSetEdit();
                set.Name = setNaam;
                set.FrontBack = 1;
                set.Layers.Add(new LetterheadPaperLayer { File = briefpapier, PageOpt = 2 });
                set.Layers.Add(new LetterheadPaperLayer { File = vervolgpapier, PageOpt = 3 });
                set.Layers.Add(new LetterheadPaperLayer { File = specificatie, PageOpt = 8 });
                set.Covers.Add(new LetterheadCoverItem { File = voorblad, Function = 0 });
                set.Covers.Add(new LetterheadCoverItem { File = voorwaarden, Function = 1 });

                // Een set onder de onbewerkte vaste naam ruimt plaats voor de veilige naam
                if (SET_NAME != LetterheadWriter.SafeName(SET_NAME) && LetterheadWriter.SetNameExists(SET_NAME))
                    LetterheadWriter.DeleteSet(SET_NAME);

                // Een bestaande demo-set wordt overschreven in plaats van er een naast te zetten
                string bewaard = Settings.Get("Letterhead", "DemoSetName", "");
                // Lookup order is the name recorded in settings, then the safe form of the fixed
                // name, then the ID just computed. bestaand stays empty when none of these exists.
                string bestaand = "";
                if (bewaard.Length > 0 && LetterheadWriter.SetNameExists(bewaard))
                    bestaand = bewaard;
                else if (LetterheadWriter.SetNameExists(LetterheadWriter.SafeName(SET_NAME)))
                    bestaand = LetterheadWriter.SafeName(SET_NAME);
                else if (LetterheadWriter.SetNameExists(setId))
                    bestaand = setId;

                // bestaand is passed along with the set and is empty when no earlier demo set was
                // found.
                LetterheadWriter.SaveSet(set, bestaand);

                // When the earlier set had a different name and was the last one chosen, the
                // last-set pointer moves to the new ID so the selection follows the renamed set.
                if (bestaand.Length > 0 && bestaand != setId && LetterheadStore.GetLastSet() == bestaand)
                    LetterheadStore.SetLastSet(setId);

                // Files from the previous run come from the '|'-separated DemoFiles setting; an
                // empty setting falls back to OUDE_NAMEN.
                string[] old = Settings.Get("Letterhead", "DemoFiles", "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                if (old.Length == 0)
                    old = OUDE_NAMEN;
                string[] actueel = { briefpapier, vervolgpapier, specificatie, voorblad, voorwaarden };
                // Each old name that no longer matches a current path (compared
                // case-insensitively) is deleted from disk and removed from the library. A failed
                // delete is ignored, and the library removal still runs. Example: if a language
                // switch renames the cover file, the old cover file goes while unchanged names
                // stay.
                foreach (string naam in old)
                {
                    string pad = Path.Combine(map, naam);
                    bool nog = false;
                    foreach (string fp in actueel)
                        if (string.Equals(fp, pad, StringComparison.OrdinalIgnoreCase))
                        {
                            nog = true;
                            break;
                        }
                    if (!nog)
                    {
                        try
                        {
                            if (File.Exists(pad))
                                File.Delete(pad);
                        }
                        catch
                        {
                        }
                        LetterheadWriter.RemoveLibraryFile(pad);
                    }
                }
                // Only file names, not paths, are stored, joined by '|'. FileNaam strips '|', so
                // splitting this value later gives back exactly these names.
                string namen = "";
                foreach (string fp in actueel)
                {
                    if (namen.Length > 0)
                        namen += "|";
                    namen += Path.GetFileName(fp);
                }
                // VerversNaTaalwissel compares against these four settings to decide whether to
                // rebuild.
                Settings.Set("Letterhead", "DemoFiles", namen);
                Settings.Set("Letterhead", "DemoSetName", setId);
                Settings.Set("Letterhead", "DemoLang", Lang.ActiveLang);
                Settings.Set("Letterhead", "DemoVersie", TEKEN_VERSIE);

                return setId;
            }
            catch
            {
                // Any exception, including one from the set or settings calls, ends in null.
                return null;
            }
        }

        // De bestandsnaam van een demo-blad, uit de vertaling, zonder tekens die in een
        // bestandsnaam of in de lijst van bestanden niet kunnen
        private static string FileNaam(string key, string fallback)
        {
            // Example: a translation " Brief|papier " becomes "Briefpapier.pdf". A translation
            // made only of forbidden characters falls back to the given default name.
            string schijf = T(key, fallback).Trim();
            foreach (char onmogelijk in Path.GetInvalidFileNameChars())
                schijf = schijf.Replace(onmogelijk.ToString(), "");
            schijf = schijf.Replace(";", "").Replace("|", "");
            if (schijf.Length == 0) schijf = fallback;
            if (!schijf.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                schijf += ".pdf";
            return schijf;
        }

        // Een bestaande demo-set volgt een taalwissel of een nieuwe versie: dan wordt hij
        // opnieuw aangemaakt
        public static void VerversNaTaalwissel(DebenuPDFLibraryDLL1611.PDFLibrary dpl)
        {
            try
            {
                // The set is looked up under the recorded name, or under the safe fixed name when
                // none is recorded. If no set exists, nothing happens, so this method never
                // creates the demo set on its own.
                string bewaard = Settings.Get("Letterhead", "DemoSetName", "");
                string setId = bewaard.Length > 0 ? bewaard : LetterheadWriter.SafeName(SET_NAME);
                if (!LetterheadWriter.SetNameExists(setId)) return;

                // A rebuild is needed when any of these holds: the active language differs from
                // the recorded one, the file list is missing, the drawing version changed, or the
                // set's ID differs from the safe localized name.
                bool taalwissel = Settings.Get("Letterhead", "DemoLang", "") != Lang.ActiveLang;
                bool oudOfOntbreekt = Settings.Get("Letterhead", "DemoFiles", "").Length == 0
                    || Settings.Get("Letterhead", "DemoVersie", "") != TEKEN_VERSIE;
                // Een demo-set met een andere naam dan die in de actieve taal
                bool nietLandestaal = false;
                try {
                    string overad = LetterheadWriter.SafeName(T("lhdemo_setname", SET_NAME));
                    // An empty localized name never counts as a mismatch. A failure while building
                    // the name is ignored and leaves the flag false.
                    nietLandestaal = overad.Length > 0 && !string.Equals(setId, overad, StringComparison.OrdinalIgnoreCase);
                } catch { }
                if (!taalwissel && !oudOfOntbreekt && !nietLandestaal) return;

                // The returned ID is discarded, and any exception is swallowed so a failed rebuild
                // does not reach the caller.
                EnsureCreated(dpl);
            }
            catch
            {
            }
        }

        // Tekent één A4-blad met de gegeven tekenopdracht en bewaart het als PDF
        private static bool Draw(DebenuPDFLibraryDLL1611.PDFLibrary dpl, string path, Action<Pen> body)
        {
            // doc stays 0 until NewDocument returns, so the finally block only removes a document
            // that was actually created.
            int doc = 0;
            try
            {
                doc = dpl.NewDocument();
                dpl.SetPageSize("A4");
                dpl.SetOrigin(1);
                dpl.SetMeasurementUnits(0);
                Pen pen = new Pen();
                pen.D = dpl;
                // Both fonts are added to the new document, and their IDs travel in the Pen so the
                // drawing methods can switch between them with SelectFont.
                pen.Bold = dpl.AddTrueTypeFont("Arial-BoldMT", 1);
                pen.Body = dpl.AddTrueTypeFont("ArialMT", 1);
                body(pen);
                try
                {
                    // An existing file is removed first, so File.Exists after saving confirms that
                    // this save wrote the file. A failed delete is ignored and left to SaveToFile.
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch
                {
                }
                // Success needs both a return value of 1 from SaveToFile and the file present on
                // disk.
                return dpl.SaveToFile(path) == 1 && File.Exists(path);
            }
            catch
            {
                return false;
            }
            finally
            {
                // The document is removed whatever happened, so repeated calls do not leave
                // documents open in the shared library instance.
                try
                {
                    if (doc != 0)
                        dpl.RemoveDocument(doc);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Sets font, size, colour and letter spacing in one call. The spacing stays in effect for
        /// later text, which is why callers reset it to 0 after drawing spaced text.
        /// </summary>
        private static void Font(Pen p, int font, double size, double r, double g, double b, double spacing)
        {
            p.D.SelectFont(font);
            p.D.SetTextSize(size);
            p.D.SetTextColor(r, g, b);
            p.D.SetTextSpacing(spacing);
        }

        private static void Gray(Pen p, int font, double size, double gray, double spacing)
        {
            Font(p, font, size, gray, gray, gray, spacing);
        }

        /// <summary>
        /// Right-aligns text by starting at right minus the width measured in the current font and
        /// size. Example: a text 60 points wide against MR 538 starts at x 478.
        /// </summary>
        private static void TextRight(Pen p, double right, double y, string text)
        {
            double breedte = p.D.GetTextWidth(text);
            p.D.DrawText(right - breedte, y, text);
        }

        /// <summary>
        /// Changes the current line colour and width, and later lines keep these until they are set
        /// again.
        /// </summary>
        private static void Hairline(Pen p, double y, double from, double to, double gray, double width)
        {
            p.D.SetLineColor(gray, gray, gray);
            p.D.SetLineWidth(width);
            p.D.DrawLine(from, y, to, y);
        }

        // Het logoteken: een cirkel met een verticale lijn en een gevulde stip
        private static void Mark(Pen p, double cx, double cy, double r)
        {
            // The stroke width scales with the radius: at r 10.5 it is about 1.16 points. The
            // vertical line reaches 1.35 radii above and below the centre.
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(r * 0.11);
            p.D.DrawCircle(cx, cy, r, 0);
            p.D.DrawLine(cx, cy - r * 1.35, cx, cy + r * 1.35);
            p.D.SetFillColor(ACC_R, ACC_G, ACC_B);
            // The filled dot sits on the vertical line, 0.42 radii from the centre, with a radius
            // of 0.17 r.
            p.D.DrawCircle(cx, cy - r * 0.42, r * 0.17, 1);
        }

        private static void Wordmark(Pen p, double x, double y, double size)
        {
            // Letter spacing is 19 percent of the size (2.47 at size 13) and is reset to 0
            // afterwards.
            Font(p, p.Bold, size, INK_R, INK_G, INK_B, size * 0.19);
            p.D.DrawText(x, y, BRAND);
            p.D.SetTextSpacing(0);
        }

        /// <summary>
        /// Draws a gray rule at y 782 with an accent stretch from ML to 91, then the address lines
        /// at y 796. With full, all three lines are laid out in a row; otherwise only the first
        /// line is drawn at the left and the second right-aligned at MR.
        /// </summary>
        private static void Footer(Pen p, bool full)
        {
            string[] regels =
            {
                T("lhdemo_foot1", "Meridiaanweg 12  ·  1234 AB  Demostad"),
                T("lhdemo_foot2", "+31 (0)10 123 45 67  ·  hallo@meridiaan.example"),
                T("lhdemo_foot3", "KvK 00000000  ·  BTW NL000000000B01")
            };
            Hairline(p, 782, ML, MR, HAIR, 0.6);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(1.4);
            p.D.DrawLine(ML, 782, 91, 782);
            Gray(p, p.Body, 7, DIM, 0.15);
            if (full)
            {
                double x = ML;
                for (int i = 0; i < regels.Length; i++)
                {
                    p.D.DrawText(x, 796, regels[i]);
                    double breedte = p.D.GetTextWidth(regels[i]);
                    x += breedte + 18;
                    if (i < regels.Length - 1)
                    {
                        p.D.SetLineColor(HAIR, HAIR, HAIR);
                        p.D.SetLineWidth(0.5);
                        p.D.DrawLine(x - 10, 789, x - 10, 798);
                    }
                }
            }
            else
            {
                p.D.DrawText(ML, 796, regels[0]);
                TextRight(p, MR, 796, regels[1]);
            }
            p.D.SetTextSpacing(0);
        }

        /// <summary>
        /// Full first page: logo and wordmark at top left, address and web address right-aligned,
        /// an accented rule at y 88, and the full footer.
        /// </summary>
        private static void DrawBriefpapier(Pen p)
        {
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
            p.D.DrawLine(ML, 88, 91, 88);
            Footer(p, true);
        }

        /// <summary>
        /// Follow-up sheet with a smaller logo, the brand name in spaced bold, a thinner rule at y
        /// 64, and the short footer.
        /// </summary>
        private static void DrawVervolgpapier(Pen p)
        {
            Mark(p, 64, 46, 7);
            Font(p, p.Bold, 8.5, INK_R, INK_G, INK_B, 1.6);
            p.D.DrawText(79, 49, BRAND);
            p.D.SetTextSpacing(0);
            Hairline(p, 64, ML, MR, HAIR, 0.5);
            Footer(p, false);
        }

        /// <summary>
        /// Draws an accent bar 3 points wide from y 92 to 732 near the right edge, with the report
        /// label turned 90 degrees starting at x 546, y 732, plus a gray annex label at top left.
        /// </summary>
        private static void DrawSpecificatie(Pen p)
        {
            p.D.SetFillColor(ACC_R, ACC_G, ACC_B);
            p.D.DrawBox(550, 92, 3, 640, 1);
            Font(p, p.Bold, 7.5, ACC_R, ACC_G, ACC_B, 2.2);
            p.D.DrawRotatedText(546, 732, 90, T("lhdemo_report", "SPECIFICATIE"));
            p.D.SetTextSpacing(0);
            Gray(p, p.Bold, 7.5, DIM, 2.2);
            p.D.DrawText(ML, 82, T("lhdemo_annex", "BIJLAGE"));
            p.D.SetTextSpacing(0);
        }

        /// <summary>
        /// The cover reuses the letterhead header, then adds a short accent rule at y 296 above a
        /// wrapped title box and a subtitle box.
        /// </summary>
        private static void DrawVoorblad(Pen p)
        {
            Mark(p, 67.5, 52, 10.5);
            Wordmark(p, 87, 57, 13);
            Gray(p, p.Body, 7.5, DIM, 1.1);
            p.D.DrawText(88, 70, T("lhdemo_tagline", "ONTWERP  ·  ADVIES  ·  REALISATIE"));
            p.D.SetTextSpacing(0);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(2.2);
            p.D.DrawLine(ML, 296, 121, 296);
            Font(p, p.Bold, 27, INK_R, INK_G, INK_B, 0);
            p.D.DrawTextBox(ML, 306, 430, 72, T("lhdemo_cover_title", "Dank voor uw offerteaanvraag"), 0);
            Gray(p, p.Body, 11.5, DIM, 0);
            p.D.DrawTextBox(ML, 392, 400, 40, T("lhdemo_cover_sub", "In de bijlage vindt u onze offerte en de algemene voorwaarden."), 0);
            Footer(p, true);
        }

        private static void DrawVoorwaarden(Pen p)
        {
            Gray(p, p.Bold, 8, DIM, 2.4);
            // The title is upper-cased with the invariant culture, so translated titles also
            // appear in capitals.
            p.D.DrawText(ML, 52, T("lhdemo_terms_title", "ALGEMENE VOORWAARDEN").ToUpperInvariant());
            p.D.SetTextSpacing(0);
            Hairline(p, 64, ML, MR, HAIR, 0.6);
            p.D.SetLineColor(ACC_R, ACC_G, ACC_B);
            p.D.SetLineWidth(1.4);
            p.D.DrawLine(ML, 64, 91, 64);
            string[] teksten =
            {
                T("lhdemo_terms_a", "Deze voorbeeldbepaling laat zien hoe een vaste bijlage automatisch achter elk document wordt gevoegd zodra de set wordt toegepast. De tekst is opgemaakt in twee kolommen om een echte voorwaardenpagina te benaderen."),
                T("lhdemo_terms_b", "Omslagpagina's zijn losse pagina's: ze schuiven vóór of achter het document en houden hun eigen opmaak. Briefpapier daarentegen ligt als laag onder de bestaande pagina's.")
            };
            double kolom = 227.5;
            // Twelve articles in two columns: even indexes at x ML, odd ones at ML plus the column
            // width and a 26-point gap (310.5). Each pair moves 108 points down, so index 5 sits
            // at y 316 and the last pair at 640, with its box ending at 702, above the note at
            // 770. Even articles use the first text and odd ones the second.
            for (int artikel = 0; artikel < 12; artikel++)
            {
                double x = ML + (artikel % 2 == 0 ? 0 : kolom + 26);
                double y = 100 + artikel / 2 * 108;
                Font(p, p.Bold, 8.5, INK_R, INK_G, INK_B, 0);
                p.D.DrawText(x, y, T("lhdemo_article", "Artikel") + " " + (artikel + 1).ToString());
                Gray(p, p.Body, 8, 0.35, 0);
                p.D.DrawTextBox(x, y + 6, kolom, 56, teksten[artikel % 2], 0);
            }
            Gray(p, p.Body, 7, 0.6, 0);
            p.D.DrawText(ML, 770, T("lhdemo_terms_note", "Demotekst — uitsluitend ter illustratie, zonder juridische waarde."));
            Footer(p, false);
        }

        /// <summary>
        /// Carries the library instance and the two font IDs from Draw to the drawing methods.
        /// </summary>
        private class Pen
        {
            public DebenuPDFLibraryDLL1611.PDFLibrary D;
            public int Bold;
            public int Body;
        }
    }
}
