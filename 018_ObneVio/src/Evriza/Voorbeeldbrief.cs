/*
 * Builds a three-page A4 sample letter as a PDF and turns that PDF into preview images with the
 * tutorial's labels and salutation framed. It also writes a sample mail template for a set and
 * counts a set's cover and back pages from the registry. Maak first checks whether every text fits
 * in Cp1252. If it does, the PDF gets real text; if not, each page becomes a PNG drawn with Beeld
 * and Blok. AanhefIsTekst repeats that check so that ZorgMailtekst and MarkeerLabels describe and
 * frame what Maak actually drew. A small borderless form, Wachtmelding, shows a spinner and closes
 * itself once a watched process has a window, has stopped, or 30 seconds have passed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TalbeNia;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Maakt de voorbeeldbrief die nieuwe gebruikers in de rondleiding krijgen.
    /// </summary>
    public static class Voorbeeldbrief
    {
        private const int BRIEF_TOP = 143;
        private const int GROET_Y = 172;
        private const int NAAM_Y = 262;
        private const int LABEL_Y = 250;
        private const int LABEL_REGEL = 13;

        /// <summary>
        /// Optional salutation typed by the user. Null or whitespace falls back to the VB_AANHEF
        /// translation; otherwise it is used trimmed, both in the letter and in the Cp1252 check.
        /// </summary>
        public static string EigenAanhef;

        /// <summary>
        /// 200 divided by 72 is about 2.7778, so one point becomes 2.78 pixels; a 475-point width
        /// becomes a 1319-pixel bitmap.
        /// </summary>
        private const float SCHAAL = 2.7777777f; // 200 dpi voor 72 punten
        /// <summary>
        /// Marks a mail template as generated here: ZorgMailtekst leaves a file that starts with
        /// this line alone instead of rewriting it.
        /// </summary>
        private const string MAILMARKER = "// Evriza SendReady rondleiding v1";

        public static RectangleF HandtekeningVak
        {
            get { return new RectangleF(60, 325, 200, 65); }
        }

        public static string Map
        {
            get
            {
                // Resolves to <LocalApplicationData>\Evriza\Voorbeeld. Maak() empties the PDFs in
                // this folder before writing a new letter.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evriza" + Path.DirectorySeparatorChar + "Voorbeeld");
            }
        }

        /// <summary>De vertaalde tekst; de ingebakken tekst blijft het terugvalpunt.</summary>
        private static string T(string sleutel, string terugval)
        {
            // Failures of the translation lookup are swallowed, so every caller always gets a
            // usable string.
            try
            {
                string tekst = FB.trkw(sleutel);
                // "*" is treated like a missing translation, the same as null or empty.
                if (!string.IsNullOrEmpty(tekst) && tekst != "*") return tekst;
            }
            catch (Exception) { }
            return terugval;
        }

        public static string Bestandsnaam
        {
            get
            {
                // The translated name still passes through Schoon, so a translation with invalid
                // characters or its own .pdf ending still yields a valid file name.
                return Schoon(T("VB_BESTAND", "Evriza-voorbeeldbrief"), "Evriza-voorbeeldbrief");
            }
        }

        public static string BestandsnaamVoor(string kort)
        {
            // Each known short code has its own translation key and fallback name; any other code,
            // including null, gets the general Bestandsnaam.
            switch (kort)
            {
                case "rlh": return Schoon(T("VB_BESTAND_RLH", "Evriza-voorbeeld-briefpapier"), "Evriza-voorbeeld-briefpapier");
                case "rhs": return Schoon(T("VB_BESTAND_RHS", "Evriza-voorbeeld-handtekening"), "Evriza-voorbeeld-handtekening");
                case "rsr": return Schoon(T("VB_BESTAND_RSR", "Evriza-voorbeeld-mail"), "Evriza-voorbeeld-mail");
                default: return Bestandsnaam;
            }
        }

        /// <summary>
        /// Ongeldige tekens weg en een oude .pdf-uitgang afpellen,
        /// zodat een ingetypte ".pdf" niet uitkomt op voorbeeld.pdf.pdf.
        /// </summary>
        private static string Schoon(string naam, string terugval)
        {
            // Example: " brief.PDF " is trimmed, keeps its letters, loses ".PDF" and comes back as
            // "brief.pdf"; "a/b?" becomes "ab.pdf" on Windows.
            naam = (naam ?? "").Trim();
            foreach (char c in Path.GetInvalidFileNameChars()) naam = naam.Replace(c.ToString(), "");
            if (naam.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) naam = naam.Substring(0, naam.Length - 4);
            // A name that ends up empty, such as ".pdf" alone or only invalid characters, is
            // replaced by the fallback.
            return (naam.Length == 0 ? terugval : naam) + ".pdf";
        }

        /// <summary>De hele map opnieuw: oude voorbeeldbestanden hebben hier niets te zoeken.</summary>
        public static string Maak()
        {
            try
            {
                // Creating the folder or listing it can fail; that returns null. A single locked
                // old PDF is skipped and stays behind.
                Directory.CreateDirectory(Map);
                foreach (string oud in Directory.GetFiles(Map, "*.pdf"))
                {
                    try { File.Delete(oud); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { return null; }
            // Calls the three-argument overload with no labels and a null code, so the general
            // file name is used.
            return Maak(Map);
        }

        public static string Maak(string map)
        {
            return Maak(map, null, null);
        }

        /// <summary>
        /// Returns the full path of the saved PDF, or null on any failure. All texts are fetched
        /// through T first, so a missing translation falls back to the built-in Dutch text and
        /// never aborts.
        /// </summary>
        public static string Maak(string map, string[] labels, string kort)
        {
            string titel = T("VB_TITEL", "Voorbeeldbrief");
            string aanhef = AanhefTekst();
            // Labels switch on two extras: the " <-<" marker after the salutation (text mode only)
            // and up to two grey label lines on page 1.
            bool metLabels = labels != null && labels.Length > 0;
            string tekst1 = T("VB_TEKST1", "Dit is een voorbeeldbrief van Evriza. Hij is net voor je gemaakt, zodat je kunt zien wat Evriza met een document doet zonder je eigen bestanden te gebruiken.");
            string tekst2 = T("VB_TEKST2", "Het briefpapier van de set die je in Drag & Drop hebt gekozen, is aan deze brief toegevoegd. Heb je ook een handtekeningset gekozen, dan staan je paraaf en handtekening op de plekken van die set. Zo ziet elke PDF eruit die je met Evriza maakt.");
            string titel2 = T("VB_P2_TITEL", "Pagina 2");
            string tekst3 = T("VB_P2_TEKST", "Vanaf de tweede pagina voegt de set het vervolgpapier toe, als hij dat heeft: meestal rustiger dan het briefpapier, zonder adresblok. Zo draagt een brief van meer pagina's niet op elke pagina het volle briefpapier.");
            string titel3 = T("VB_P3_TITEL", "Laatste pagina");
            string tekst4 = T("VB_P3_TEKST", "Op de laatste pagina kan een set nog een eigen laag leggen, zoals de rand van een specificatie of bijlage. Daarna kunnen er achterbladen volgen, zoals je algemene voorwaarden.");
            string groet = T("VB_GROET", "Met vriendelijke groet,");
            string naam = T("VB_NAAM", "Evriza");

            try
            {
                Directory.CreateDirectory(map);
                // The file name depends on the short code; VrijPad may later change it to a
                // numbered variant.
                string bestand = Path.Combine(map, BestandsnaamVoor(kort));

                PDFLibrary pdf = new PDFLibrary("Evriza.dll");
                pdf.UnlockKey(FB.debenukey);
                pdf.NewDocument();
                pdf.SetPageSize("A4");
                pdf.SetOrigin(1);

                // Past alle tekst in Cp1252, dan komt hij als tekst in de PDF, anders als beeld.
                bool latijnsePdf = PastInCp1252(titel + aanhef + tekst1 + tekst2 + titel2 + tekst3 + titel3 + tekst4 + groet + naam);
                if (latijnsePdf)
                {
                    // Font falls back to a built-in standard font when the Arial file is missing
                    // or cannot be loaded.
                    int lato = Font(pdf, "arial.ttf", 4);
                    int bold = Font(pdf, "arialbd.ttf", 5);
                    // 0.15 of full intensity is about 38 of 255, the same grey that Blok uses in
                    // image mode.
                    pdf.SetTextColor(0.15, 0.15, 0.15);

                    for (int blad = 1; blad <= 3; blad++)
                    {
                        // Each added page is set to A4 as well; page 1 got its size before the
                        // loop.
                        if (blad > 1) { pdf.NewPage(); pdf.SetPageSize("A4"); }
                        pdf.SelectFont(bold); pdf.SetTextSize(18); pdf.DrawText(60, 150, blad == 1 ? titel : (blad == 2 ? titel2 : titel3));
                        pdf.SelectFont(lato); pdf.SetTextSize(11);
                        if (blad == 1)
                        {
                            // In text mode the marker goes right after the salutation on the same
                            // line, which is what MarkeerLabels measures and frames.
                            pdf.DrawText(60, 200, metLabels ? aanhef + " <-<" : aanhef);
                            pdf.DrawTextBox(60, 215, 470, 70, tekst1, 0);
                            pdf.DrawTextBox(60, 283, 470, 90, tekst2, 0);
                        }
                        else if (blad == 2) pdf.DrawTextBox(60, 180, 470, 110, tekst3, 0);
                        else
                        {
                            pdf.DrawTextBox(60, 180, 470, 110, tekst4, 0);
                            pdf.DrawText(60, 315, groet);
                            pdf.SelectFont(bold); pdf.DrawText(60, 405, naam);
                        }
                    }
                }
                else
                {
                    // Used only by Beeld to choose a font family; groet and naam are not part of
                    // it.
                    string geheel = titel + aanhef + tekst1 + tekst2 + titel2 + tekst3 + titel3 + tekst4;
                    for (int blad = 1; blad <= 3; blad++)
                    {
                        if (blad > 1) { pdf.NewPage(); pdf.SetPageSize("A4"); }
                        // Copied into a local for the delegate, which Beeld calls during this same
                        // iteration.
                        int nummer = blad;
                        byte[] png = Beeld(475, 335, delegate(Graphics g, string familie)
                        {
                            if (nummer == 1)
                            {
                                // Coordinates are points inside the 475 by 335 box placed at
                                // (60,130) on the page. For example, the salutation at y 58 lands
                                // near page y 188.
                                Blok(g, familie, titel, 18, true, 0, 0, 475, 30);
                                Blok(g, familie, aanhef, 11, false, 0, 58, 475, 20);
                                Blok(g, familie, tekst1, 11, false, 0, 82, 475, 68);
                                Blok(g, familie, tekst2, 11, false, 0, 150, 475, 90);
                            }
                            else if (nummer == 2)
                            {
                                Blok(g, familie, titel2, 18, true, 0, 0, 475, 30);
                                Blok(g, familie, tekst3, 11, false, 0, 47, 475, 110);
                            }
                            else
                            {
                                Blok(g, familie, titel3, 18, true, 0, 0, 475, 30);
                                Blok(g, familie, tekst4, 11, false, 0, 47, 475, 110);
                                Blok(g, familie, groet, 11, false, 0, 174, 475, 20);
                                Blok(g, familie, naam, 11, true, 0, 264, 475, 20);
                            }
                        }, geheel);
                        // A missing image or a failed add ends the method with null, before
                        // anything is saved.
                        if (png == null || pdf.AddImageFromString(png, 0) == 0) return null;
                        pdf.DrawImage(60, 130, 475, 335);
                    }
                }

                if (metLabels)
                {
                    // The loop leaves page 3 selected, so page 1 is selected again before the
                    // labels are drawn.
                    pdf.SelectPage(1);
                    // A font is added here again because in image mode none has been added yet.
                    pdf.SelectFont(Font(pdf, "arial.ttf", 4));
                    pdf.SetTextSize(9);
                    pdf.SetTextColor(0.35, 0.35, 0.35);
                    // At most two labels are drawn, 13 points apart: y 393 and 406. MarkeerLabels
                    // frames exactly these positions.
                    for (int l = 0; l < labels.Length && l < 2; l++) pdf.DrawText(60, 393 + LABEL_REGEL * l, labels[l]);
                }

                bestand = VrijPad(bestand);
                // A save is trusted only when the call reports success and the file really exists.
                if (pdf.SaveToFile(bestand) != 1 || !File.Exists(bestand)) return null;
                return bestand;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Example: if brief.pdf exists and is locked, the method tries brief (2).pdf, then brief
        /// (3).pdf, up to (49). There is never a "(1)".
        /// </summary>
        public static string VrijPad(string pad)
        {
            string map = Path.GetDirectoryName(pad), naam = Path.GetFileNameWithoutExtension(pad), uitgang = Path.GetExtension(pad);
            for (int nr = 1; nr < 50; nr++)
            {
                string kans = nr == 1 ? pad : Path.Combine(map, naam + " (" + nr + ")" + uitgang);
                // An existing file counts as usable if it can be opened exclusively for read and
                // write. The caller then overwrites it.
                if (!File.Exists(kans)) return kans;
                try
                {
                    using (new FileStream(kans, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                    return kans; // niet in gebruik: mag overschreven worden
                }
                catch (IOException) { } // deze kans is vergrendeld, de volgende
                catch (UnauthorizedAccessException) { }
            }
            // If all 49 candidates are locked, the original path comes back unchanged and the save
            // will likely fail there.
            return pad;
        }

        /// <summary>
        /// Schrijft een mailtekst voor de set bij de voorbeeldbrief, tenzij er al een eigen tekst staat.
        /// </summary>
        public static void ZorgMailtekst(string set)
        {
            if (string.IsNullOrEmpty(set)) return;
            try
            {
                string map = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
                Directory.CreateDirectory(map);
                string tekst = Path.Combine(map, "Email_user_" + set + ".txt");
                if (File.Exists(tekst))
                {
                    // A file that already starts with MAILMARKER, ignoring leading whitespace, was
                    // written here earlier and is left as it is.
                    if (Mailsjabloon.LeesBestand(tekst).TrimStart().StartsWith(MAILMARKER)) return;
                    if (!Mailsjabloon.MagVervangen(tekst)) return; // eigen mail: niet overschrijven
                }

                string aanhef = FB.trkw("AANHEFTAG");
                // Only a translated tag enclosed in '#' on both sides is used as the salutation
                // placeholder; anything else becomes #AANHEF#.
                if (string.IsNullOrEmpty(aanhef) || aanhef == "*" || !aanhef.StartsWith("#") || !aanhef.EndsWith("#")) aanhef = "#AANHEF#";

                StringBuilder sb = new StringBuilder();
                // The first line is a "//" line, which the template's own text says stays out of
                // the mail.
                sb.AppendLine(MAILMARKER + " - " + T("RSR_MAIL_OPM", "Regels die met // beginnen, gaan niet mee in de mail."));
                sb.AppendLine("SUBJECT:" + T("RSR_MAIL_ONDERWERP", "Je eerste mail met SendReady"));
                sb.AppendLine(aanhef);
                sb.AppendLine();
                // The paragraph must match the PDF. Only when the salutation was drawn as text
                // does the letter carry the marker that the mail text talks about. The {0} slot
                // receives the :ATTACHMENT: placeholder.
                if (AanhefIsTekst()) sb.AppendLine(string.Format(T("RSR_MAIL_P1", "Het adres bij Aan en de aanhef hierboven komen uit de voorbeeldbrief: uit het label TO: in de brief, en uit de aanhef met de markering erachter. In de PDF in de bijlage ({0}) zijn het label en de markering weg en is het briefpapier van de set toegevoegd. Deze tekst hoort bij die set."), ":ATTACHMENT:"));
                else sb.AppendLine(string.Format(T("RSR_MAIL_P1_BEELD", "Het adres bij Aan komt uit de voorbeeldbrief: uit het label TO: in de brief. In de PDF in de bijlage ({0}) is het label weg en is het briefpapier van de set toegevoegd. Deze tekst hoort bij die set."), ":ATTACHMENT:"));
                sb.AppendLine();
                sb.AppendLine(T("RSR_MAIL_P2", "Zo gaat het met elk document: zet een label met het adres erin, sleep het op het mailvak of druk het af naar Evriza PDF, en lees de mail na voordat je hem verstuurt."));
                sb.AppendLine();
                sb.AppendLine(T("VB_GROET", "Met vriendelijke groet,"));
                sb.AppendLine();
                sb.AppendLine(T("VB_NAAM", "Evriza"));
                // Written as UTF-16 (Encoding.Unicode), which is why the RichTextBox below loads
                // it as UnicodePlainText.
                File.WriteAllText(tekst, sb.ToString(), Encoding.Unicode);

                try
                {
                    // A failed RTF conversion is ignored and the .txt file stays in place.
                    using (RichTextBox rtb = new RichTextBox())
                    {
                        rtb.LoadFile(tekst, RichTextBoxStreamType.UnicodePlainText);
                        rtb.SaveFile(Path.Combine(map, "Email_user_" + set + ".rtf"), RichTextBoxStreamType.RichText);
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// De eerste pagina's van een pdf als afbeeldingen, voor de voorbeeldweergaven.
        /// </summary>
        public static Image[] Beelden(string pdfPad, int max, int hoogte)
        {
            List<Image> pagina_vers = new List<Image>();
            // A unique temporary name per call, so parallel calls do not share a file. It is
            // deleted before each render and again in finally.
            string tijdelijk = Path.Combine(Path.GetTempPath(), "evriza-vb-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                PDFLibrary pdf = new PDFLibrary("Evriza.dll");
                pdf.UnlockKey(FB.debenukey);
                if (pdf.LoadFromFile(pdfPad, "") != 1) return pagina_vers.ToArray();
                pdf.SetDPLRFileName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza_render.dll"));
                pdf.SelectRenderer(3);
                int aantal = Math.Min(max, pdf.PageCount());
                for (int pagina = 1; pagina <= aantal; pagina++)
                {
                    pdf.SelectPage(pagina);
                    double breedte_pt = pdf.PageHeight();
                    // The render scale is hoogte × 72 divided by the page height in points. For
                    // example, 1600 and 841.89 give about 136.8. A page height of zero or less
                    // falls back to 20.
                    double schaal = breedte_pt > 0 ? hoogte * 72.0 / breedte_pt : 20.0;
                    try { if (File.Exists(tijdelijk)) File.Delete(tijdelijk); } catch (Exception) { }
                    if (pdf.RenderPageToFile(schaal, pagina, 1, tijdelijk) != 1 || !File.Exists(tijdelijk)) break;
                    // Een kopie als nieuwe bitmap: het bestand zelf vasthouden zou het vergrendelen.
                    using (FileStream bron = new FileStream(tijdelijk, FileMode.Open, FileAccess.Read))
                    using (Image kopie = Image.FromStream(bron)) pagina_vers.Add(new Bitmap(kopie));
                }
            }
            catch (Exception) { }
            finally { try { if (File.Exists(tijdelijk)) File.Delete(tijdelijk); } catch (Exception) { } }
            return pagina_vers.ToArray();
        }

        /// <summary>
        /// Telt de voor- en achterbladen die aan de set gekoppeld zijn.
        /// </summary>
        public static void Omslagen(string set, out int voor, out int achter)
        {
            voor = achter = 0;
            if (string.IsNullOrEmpty(set)) return;
            try
            {
                // Only value names are read, never the values. They live under
                // HKCU\<IniFile(null)>\Overlay_DB.
                string stam = FB.IniFile(null) + "\\Overlay_DB";
                Dictionary<string, int> vlaggen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (RegistryKey vertaling = Registry.CurrentUser.OpenSubKey(stam + "\\Add_pages"))
                {
                    if (vertaling != null)
                        foreach (string naam in vertaling.GetValueNames())
                        {
                            // An Add_pages name splits into at most three parts: page name,
                            // integer flag, rest. For example, "Voorwaarden;1;x" gives flag 1 for
                            // "Voorwaarden". A later duplicate name overwrites an earlier one.
                            string[] delen = naam.Split(new[] { ';' }, 3);
                            int vlag;
                            if (delen.Length == 3 && int.TryParse(delen[1], out vlag)) vlaggen[delen[0]] = vlag;
                        }
                }
                using (RegistryKey koppeling = Registry.CurrentUser.OpenSubKey(stam + "\\Add_pages_connect"))
                {
                    if (koppeling != null)
                        foreach (string naam in koppeling.GetValueNames())
                        {
                            // A connection name is "<set>;<page name>". Set and page name are both
                            // compared case-insensitively.
                            string[] delen = naam.Split(new[] { ';' }, 2);
                            if (delen.Length != 2 || !string.Equals(delen[0], set, StringComparison.OrdinalIgnoreCase)) continue;
                            int vlag;
                            if (!vlaggen.TryGetValue(delen[1], out vlag)) continue;
                            // Flag 0 counts as a cover page; any other flag counts as a back page.
                            // With "Mijnset;Voorwaarden" and the flag above, achter becomes 1.
                            if (vlag == 0) voor++; else achter++;
                        }
                }
            }
            catch (Exception) { }
        }

        /// <summary>De Arial uit het lettersysteem als die er is, anders de standaard-Helvetica.</summary>
        private static int Font(PDFLibrary pdf, string bestand, int standaard)
        {
            try
            {
                // Looks for the file in the Windows fonts folder. A missing file, a load result of
                // 0 or an exception all lead to AddStandardFont with the given number.
                string pad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), bestand);
                int font = File.Exists(pad) ? pdf.AddTrueTypeFontFromFile(pad) : 0;
                if (font != 0) return font;
            }
            catch (Exception) { }
            return pdf.AddStandardFont(standaard);
        }

        /// <summary>
        /// Of alle brieftekst en de aanhef in Cp1252 passen, zodat de aanhef als tekst in de PDF staat.
        /// </summary>
        public static bool AanhefIsTekst()
        {
            StringBuilder wat = new StringBuilder();
            // The empty fallbacks do not change the outcome, because the built-in texts that Maak
            // uses all fit in Cp1252.
            foreach (string sl in new[] { "VB_TITEL", "VB_TEKST1", "VB_TEKST2", "VB_P2_TITEL", "VB_P2_TEKST", "VB_P3_TITEL", "VB_P3_TEKST", "VB_GROET", "VB_NAAM" })
                wat.Append(T(sl, ""));
            wat.Append(string.IsNullOrWhiteSpace(EigenAanhef) ? T("VB_AANHEF", "") : EigenAanhef);
            return PastInCp1252(wat.ToString());
        }

        private static string AanhefTekst()
        {
            return string.IsNullOrWhiteSpace(EigenAanhef) ? T("VB_AANHEF", "Beste lezer,") : EigenAanhef.Trim();
        }

        /// <summary>
        /// Tekent een kader om de labels en, als de aanhef tekst is, om de aanhef met de markering erachter.
        /// </summary>
        public static void MarkeerLabels(Image pagina1, string[] labels)
        {
            if (pagina1 == null || labels == null || labels.Length == 0) return;
            try
            {
                // 841.89 points is the A4 height. For a 1600-pixel render that is about 1.90
                // pixels per point.
                float schaal = pagina1.Height / 841.89f; // hoogte van de pagina in punten
                using (Graphics g = Graphics.FromImage(pagina1))
                using (Pen boogPen = new Pen(Color.FromArgb(0x00, 0x7C, 0xC6), Math.Max(1.5f, 1.2f * schaal)))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Frames the same at most two labels that Maak draws, as wide as the widest
                    // one measured in scaled 9-point Arial.
                    int n = Math.Min(labels.Length, 2);
                    float breedte = 0;
                    using (Font f = new Font("Arial", Math.Max(1f, 9f * schaal), GraphicsUnit.Pixel))
                        for (int l = 0; l < n; l++) breedte = Math.Max(breedte, g.MeasureString(labels[l], f).Width);
                    // The frame runs from 384 points down to 3 points below the last label line:
                    // 396 for one label, 409 for two.
                    float top = 384 * schaal, onder = (393 + LABEL_REGEL * (n - 1) + 3) * schaal;
                    g.DrawRectangle(boogPen, 60 * schaal - 3, top - 2, breedte + 6, onder - top + 4);

                    // The salutation is framed only when it was drawn as text, because only then
                    // does it carry the " <-<" marker. The measured width includes that marker.
                    if (AanhefIsTekst())
                    {
                        float aanhefBreedte;
                        using (Font f = new Font("Arial", Math.Max(1f, 11f * schaal), GraphicsUnit.Pixel))
                            aanhefBreedte = g.MeasureString(AanhefTekst() + " <-<", f).Width;
                        float aanhefTop = 189 * schaal, aanhefOnder = 203 * schaal;
                        g.DrawRectangle(boogPen, 60 * schaal - 3, aanhefTop - 2, aanhefBreedte + 6, aanhefOnder - aanhefTop + 4);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Het gemarkeerde stuk van pagina 1 met de aanhef en de labels.
        /// </summary>
        public static Image Uitsnede(string pdfPad, string[] labels)
        {
            // Renders page 1 at 1600 pixels high, frames it, then crops. The full page is always
            // disposed in finally; the caller owns the crop.
            Image[] pagina = Beelden(pdfPad, 1, 1600);
            if (pagina.Length == 0) return null;
            try
            {
                MarkeerLabels(pagina[0], labels);
                float schaal = pagina[0].Height / 841.89f;
                // The crop spans 40 to 550 points across and 183 to 416 points down, which holds
                // the salutation frame and the label frame. At 1600 pixels that is x 76, y 348,
                // 969 by 443 pixels, clipped to the image.
                Rectangle kader = Rectangle.Round(new RectangleF(40 * schaal, 183 * schaal, 510 * schaal, 233 * schaal));
                kader.Intersect(new Rectangle(Point.Empty, pagina[0].Size));
                Bitmap uitsnede = new Bitmap(kader.Width, kader.Height);
                using (Graphics g = Graphics.FromImage(uitsnede))
                    g.DrawImage(pagina[0], new Rectangle(Point.Empty, kader.Size), kader, GraphicsUnit.Pixel);
                return uitsnede;
            }
            catch (Exception) { return null; }
            finally { pagina[0].Dispose(); }
        }

        /// <summary>
        /// Of de tekst zonder verlies in Cp1252 past.
        /// </summary>
        private static bool PastInCp1252(string s)
        {
            try
            {
                // With exception fallbacks, any character outside code page 1252 makes GetBytes
                // throw, which gives false. An empty string gives true.
                Encoding.GetEncoding(1252,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(s);
                return true;
            }
            catch (EncoderFallbackException) { return false; }
        }

        /// <summary>
        /// Returns PNG bytes of a transparent bitmap at b × SCHAAL by h × SCHAAL pixels at 200 dpi.
        /// For example, 475 by 335 gives 1319 by 930. Drawing is left to the delegate, which gets
        /// the chosen font family.
        /// </summary>
        private static byte[] Beeld(int b, int h, Action<Graphics, string> teken, string tekst)
        {
            string familie = "Arial";
            // A single character at U+2E80 or above switches to Microsoft YaHei. If that family is
            // not installed, constructing it throws and Arial is used instead.
            foreach (char c in tekst)
                if (c >= '\u2E80') { familie = "Microsoft YaHei"; break; } // CJK-tekens
            try { using (new FontFamily(familie)) { } }
            catch (Exception) { familie = "Arial"; }
            using (Bitmap bmp = new Bitmap((int)(b * SCHAAL), (int)(h * SCHAAL), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                bmp.SetResolution(200, 200);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // A transparent background means only the glyphs cover what lies beneath the
                    // image on the PDF page.
                    g.Clear(Color.Transparent);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    teken(g, familie);
                }
                using (MemoryStream m = new MemoryStream()) { bmp.Save(m, System.Drawing.Imaging.ImageFormat.Png); return m.ToArray(); }
            }
        }

        /// <summary>
        /// All measurements are in points and multiplied by SCHAAL. For example, 11 points becomes
        /// a font of about 30.6 pixels. The grey 38,38,38 matches the 0.15 text colour of text
        /// mode.
        /// </summary>
        private static void Blok(Graphics g, string familie, string tekst, float pt, bool vet, float x, float y, float b, float h)
        {
            using (Font f = new Font(familie, pt * SCHAAL, vet ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush kwast = new SolidBrush(Color.FromArgb(38, 38, 38)))
                g.DrawString(tekst, f, kwast, new RectangleF(x * SCHAAL, y * SCHAAL, b * SCHAAL, h * SCHAAL));
        }
    }

    /// <summary>
    /// Een klein wachtvenster terwijl een andere app start: het sluit zodra die app een venster heeft,
    /// gestopt is, of na dertig seconden.
    /// </summary>
    public sealed class Wachtmelding : Form
    {
        /// <summary>
        /// Every 200 ms the timer calls Kijk, which advances the spinner and checks whether to
        /// close.
        /// </summary>
        private readonly System.Windows.Forms.Timer _klok = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly System.Diagnostics.Process _proces;
        /// <summary>
        /// The 30-second deadline counts from when the form is constructed.
        /// </summary>
        private readonly DateTime _tot = DateTime.Now.AddSeconds(30);
        private readonly string _tekst;
        private readonly Font _font;
        private int _stip;

        /// <summary>
        /// Shows the form first, then sizes it to the text wrapped at 380 pixels: at least 300
        /// wide, with 80 pixels for the spinner and margins. It is centred horizontally on the
        /// owner and placed min(140, a third of the owner's height) below the owner's top. Any
        /// error is swallowed.
        /// </summary>
        public static void Toon(Form eigenaar, string tekst, System.Diagnostics.Process proces)
        {
            try
            {
                Wachtmelding w = new Wachtmelding(tekst, proces);
                w.Show(eigenaar);
                Size vak = TextRenderer.MeasureText(tekst, w._font, new Size(380, 200), TextFormatFlags.WordBreak);
                w.ClientSize = new Size(Math.Max(300, vak.Width + 80), vak.Height + 36);
                Rectangle bron = eigenaar.Bounds;
                w.Location = new Point(bron.Left + (bron.Width - w.Width) / 2, bron.Top + Math.Min(140, bron.Height / 3));
            }
            catch (Exception) { }
        }

        private Wachtmelding(string tekst, System.Diagnostics.Process proces)
        {
            _tekst = tekst;
            _proces = proces;
            _font = Suitestijl.Lettertype(9.5f, FontStyle.Regular);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.Alert;
            AccessibleName = tekst;
            Text = tekst;
            _klok.Tick += delegate { Kijk(); };
            _klok.Start();
            // The timer and the font belong to this form and are released when it closes.
            FormClosed += delegate { _klok.Stop(); _klok.Dispose(); _font.Dispose(); };
        }

        /// <summary>
        /// The form appears without taking focus away from the owner.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        private void Kijk()
        {
            // _stip cycles from 0 to 11, one spinner step per tick.
            _stip = (_stip + 1) % 12;
            Invalidate();
            bool klaar = DateTime.Now > _tot;
            try
            {
                _proces.Refresh();
                // Refresh is needed so that HasExited and MainWindowHandle reflect the current
                // state of the process.
                if (_proces.HasExited || _proces.MainWindowHandle != IntPtr.Zero) klaar = true;
            }
            catch (Exception) { klaar = true; }
            if (klaar) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen lijn = new Pen(Suitestijl.Accent, 1)) g.DrawRectangle(lijn, 0, 0, Width - 1, Height - 1);
            using (SolidBrush streep = new SolidBrush(Suitestijl.Accent)) g.FillRectangle(streep, 0, 0, 4, Height);

            int cx = 34, cy = Height / 2;
            for (int s = 0; s < 12; s++)
            {
                double a = s * Math.PI / 6.0;
                // The alpha runs from 40 to 255 in integer steps. With _stip 3, dot 3 has alpha 40
                // (faintest) and dot 2 has alpha 255 (fully opaque). So the brightest dot sits
                // just behind the current step.
                int helderheid = 40 + 215 * ((s - _stip + 12) % 12) / 11;
                using (SolidBrush kwast = new SolidBrush(Color.FromArgb(helderheid, Suitestijl.Accent)))
                    g.FillEllipse(kwast, (float)(cx + 9 * Math.Sin(a) - 2), (float)(cy - 9 * Math.Cos(a) - 2), 4.5f, 4.5f);
            }
            // NoPrefix shows '&' literally. The text area leaves 58 pixels on the left for the
            // spinner and 18 pixels above and below.
            TextRenderer.DrawText(g, _tekst, _font,
                new Rectangle(58, 18, Width - 72, Height - 36), Suitestijl.Inkt,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}
