/*
 * Manages the confirmation feature around a document, from settings and the onboarding checklist
 * to report output. Records from ConfirmLijst are matched to a file by SHA-256 hash or by file
 * name, sorted newest first, and can be written out as a PDF report or a CSV overview.
 * ConfirmPdfNaastDocument finds records by token, derives a target path and goes through
 * ConfirmVerslagOpslaan to ConfirmVerslagPdf, which lays out text with the blok and veld helpers
 * and wraps it with Afbreken. Checklist and trial progress is kept as string flags through ReadReg
 * and WriteReg, where only the value "1" counts as set. StartMeld reports each named event at most
 * once.
 */
namespace ObneVio
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    public static partial class Wachtwoordportaal
    {
        public const string SLUG = "wachtwoordportaal";

        private const string REG_SECTION = "LicProcCloud";
        private const string REG_SLEUTEL = "WwpSleutel";
        private const string BESTAND = "wachtwoordportaal.dat";
        private const string MERK = "portaal";
        private const int TIMEOUT_MS = 8000;

        private const string TimeFmt = "yyyy-MM-dd HH.mm.ss";

        public const string VERWACHT_PLUGIN = "4.15.42";

        /// <summary>
        /// ThreadStatic gives each thread its own copy, so a value set on one thread is not seen on
        /// another and each copy starts at the type default.
        /// </summary>
        [ThreadStatic] private static int timeoutDraad;
        [ThreadStatic] private static bool haast;

        private const int STORING_MIN = 2;
        private static bool laatsteWasStoring;

        [ThreadStatic] private static bool inWachtrij;
        public static bool LaatsteUitgesteld;
        private const string REG_ORG = "WwpOrgSleutel";
        private const string ORG_BESTAND = "organisatiesleutel.dat";
        private static System.Security.Cryptography.RSA _org;
        private static byte[] _orgBewijs;
        public const string RESERVE_EXT = ".fbrk";
        private const string RESERVE_VORM = "FBRK1";
        private static string logAfzender;
        public static string LaatsteElders;
        private static readonly Dictionary<string, string> namen = new Dictionary<string, string>();
        public static int LaatsteTeruggezet;
        public static int LaatsteWachtwoorden;
        public static int LaatsteWeg;
        private static int ophaalBezig;
        private static readonly Random Spreiding = new Random();
        private static readonly object ophaalSlot = new object();
        private static readonly object plekgeheimSlot = new object();
        private static DateTime plekgeheimGevraagd = DateTime.MinValue;
        private const int PLEKGEHEIM_HOOGUIT_PER_SEC = 60;
        private static string laatsteFout;
        public const string CONFIRM_SLUG = "confirm";
        /// <summary>
        /// Built from PORTAAL on each read, so it follows any change to that value.
        /// </summary>
        private static string CONFIRM_API { get { return Wachtwoordportaal.PORTAAL + "confirm/confirm.php"; } }
        private static readonly string[] TagJa = { "akkoord" }; // goedgekeurd
        /// <summary>
        /// Both underscore and hyphen spellings are listed; Gereageerd and PdfStatus compare only
        /// against the underscore form.
        /// </summary>
        private static readonly string[] TagNee = { "niet_akkoord", "niet-akkoord", "afgewezen" };   // niet goedgekeurd

        /// <summary>
        /// Being thread-static, the reason is only visible on the thread that made the failed
        /// registration; ProefritMaken reads it right after ConfirmRegistreer on the same thread.
        /// </summary>
        [ThreadStatic] public static string ConfirmGeenLinkReden; // waarom geen reactielink

        private static string _leesbaarPad;
        private static string _leesbaarWachtwoord;
        /// <summary>
        /// English base texts, keyed by resource name. PdfTeksten builds its dictionary from these
        /// keys, and PdfStatus and ConfirmVerslagPdf index that dictionary directly, so every key
        /// they use must be in this table or a KeyNotFoundException follows.
        /// </summary>
        private static readonly string[,] PdfTekstEngels = new string[,] {
            { "SR_CPDF_TITEL", "Confirmation report" },
            { "SR_CPDF_OPGESLAGEN", "Saved on {0} (UTC)." },
            { "SR_CPDF_DOC", "Document" },
            { "SR_CPDF_VERSIE", "Version" },
            { "SR_CPDF_HASH", "Hash (SHA-256)" },
            { "SR_CPDF_DOOR", "Created by" },
            { "SR_CPDF_OP", "Created on" },
            { "SR_CPDF_ADRES", "Confirmation link sent to" },
            { "SR_CPDF_STAND", "Status" },
            { "SR_CPDF_REACTIE", "Response received on" },
            { "SR_CPDF_SERVER", "received on the Evriza server" },
            { "SR_CPDF_OPM", "Comment" },
            { "SR_CPDF_INGETROKKEN", "Link withdrawn on" },
            { "SR_CPDF_VOORBEHOUD", "Only the sent document matters: compare the hash shown above with that of the document. With a matching hash the customer responded to exactly this file; with a different hash that is not the case." },
            { "SR_CONFIRM_ST_AKKOORD", "Approved" },
            { "SR_CONFIRM_ST_NIET_AKKOORD", "Not approved" },
            { "SR_CONFIRM_ST_AFGEWEZEN", "Declined" },
            { "SR_CONFIRM_ST_VERVANGEN", "Superseded" },
            { "SR_CONFIRM_ST_INGETROKKEN", "Canceled" },
            { "SR_CONFIRM_ST_NIET_GEREGISTREERD", "Not registered" },
            { "SR_CONFIRM_ST_OPEN", "Awaiting response" },
        };

        // Reacties op precies dit bestand, herkend aan de hashwaarde; de nieuwste eerst.
        public static List<Bevestiging> ConfirmZoekVingerafdruk(string documentPad, out string hash)
        {
            // Loads the full record list through ConfirmLijst and hands it to the overload that
            // does the matching.
            return ConfirmZoekVingerafdruk(documentPad, ConfirmLijst(), out hash);
        }

        internal static List<Bevestiging> ConfirmZoekVingerafdruk(string documentPad, IList<Bevestiging> lijst, out string hash)
        {
            // Set first so the out value is defined on every return path, including a missing
            // file.
            hash = "";
            List<Bevestiging> treffers = new List<Bevestiging>();
            // A failed hash is logged by exception type name only and leaves hash empty, which the
            // length check below turns into an empty result.
            try { if (!string.IsNullOrEmpty(documentPad) && System.IO.File.Exists(documentPad)) hash = ConfirmHash(documentPad); }
            catch (Exception any) { Log("confirm: hashwaarde: " + any.GetType().Name); }
            // Only a 64-character value, the length of a hex SHA-256 digest, is accepted; a
            // missing file or failed hash returns no matches and an empty hash.
            if (hash.Length != 64) { hash = ""; return treffers; }
            // A null list is treated as empty; the hash comparison ignores case, so upper- and
            // lower-case hex both match.
            foreach (Bevestiging b in lijst ?? new List<Bevestiging>())
                if (string.Equals(b.Hash, hash, StringComparison.OrdinalIgnoreCase)) treffers.Add(b);
            // The comparator takes c before a, which gives descending ordinal order of Verzonden.
            // That is newest first for timestamps written as "yyyy-MM-dd HH:mm" text, and a null
            // Verzonden counts as "" and ends up last.
            treffers.Sort(delegate (Bevestiging a, Bevestiging c) { return string.CompareOrdinal(c.Verzonden ?? "", a.Verzonden ?? ""); });
            Log("confirm: hashwaarde vergeleken, " + treffers.Count + " reactie(s) op dit bestand");
            return treffers;
        }

        // Wel dezelfde bestandsnaam maar een andere vingerafdruk: een andere versie van het document.
        public static List<Bevestiging> ConfirmZoekZelfdeNaam(string documentPad, string hash)
        {
            return ConfirmZoekZelfdeNaam(documentPad, hash, ConfirmLijst());
        }

        internal static List<Bevestiging> ConfirmZoekZelfdeNaam(string documentPad, string hash, IList<Bevestiging> lijst)
        {
            List<Bevestiging> treffers = new List<Bevestiging>();
            // Only the file name is compared, so the same name in another folder still counts as a
            // match.
            string naam = System.IO.Path.GetFileName(documentPad ?? "");
            if (naam.Length == 0) return treffers;
            // A record qualifies when its file name matches and its hash differs. A null hash is
            // compared as "", so with no hash every record with the same name is returned.
            foreach (Bevestiging b in lijst ?? new List<Bevestiging>())
                if (string.Equals(System.IO.Path.GetFileName(b.Bestand ?? ""), naam, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(b.Hash, hash ?? "", StringComparison.OrdinalIgnoreCase)) treffers.Add(b);
            // Same newest-first ordering as ConfirmZoekVingerafdruk.
            treffers.Sort(delegate (Bevestiging a, Bevestiging c) { return string.CompareOrdinal(c.Verzonden ?? "", a.Verzonden ?? ""); });
            return treffers;
        }

        // ----- pdf-verslag -----
        // Reactie op de link: akkoord, niet akkoord of afgewezen.
        private static bool Gereageerd(string status)
        {
            // Only these three statuses count as a response; "vervangen", "ingetrokken",
            // "niet_geregistreerd" and an open link do not.
            return status == "akkoord" || status == "niet_akkoord" || status == "afgewezen";
        }
        private static string Veilig(string naam)
        {
            StringBuilder sb = new StringBuilder();
            string s = naam ?? "";
            // Each character that is not allowed in a file name becomes '_', so the result can be
            // used as a file name.
            for (int i = 0; i < s.Length; i++) { char c = s[i]; sb.Append(Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c); }
            string r = sb.ToString().Trim();
            // The result is trimmed and capped at 150 characters. ConfirmVerslagNaam adds ".pdf"
            // afterwards, so a report name has at most 154 characters.
            return r.Length > 150 ? r.Substring(0, 150) : r;
        }

        public static bool ConfirmVerslagOpslaan(Bevestiging b, string pdfPad, out string melding)
        {
            melding = "";
            try
            {
                // A null record or a hash that is not 64 characters is refused with a message. A
                // null Hash throws inside the try and ends up in the catch with that exception's
                // message.
                if (b == null || b.Hash.Length != 64) { melding = "geen hashwaarde bekend"; return false; }
                ConfirmVerslagPdf(b, pdfPad);
                // Success is judged by the file existing afterwards. A failed save already throws
                // in ConfirmVerslagPdf, and the catch turns that into melding.
                return System.IO.File.Exists(pdfPad);
            }
            catch (Exception any) { melding = any.Message; return false; }
        }

        // Het verslag vanzelf naast het document bewaren. Standaard uit.
        public static bool ConfirmPdfAutomatisch()
        {
            // Only the exact value "1" turns this on; a missing or different value means off.
            return ReadReg("ConfirmPdfAuto") == "1";
        }

        // De instelling pdf_auto uit de licentie overnemen.
        private static void ConfirmPdfAutoBewaar(string kop)
        {
            string v = EvrizaCloudLicense.JsonWaarde(kop, "pdf_auto");
            // Only "0" or "1" from the license is accepted, and the setting is written only when
            // it changes, so the log line appears once per change.
            if ((v == "0" || v == "1") && ReadReg("ConfirmPdfAuto") != v)
            {
                WriteReg("ConfirmPdfAuto", v);
                Log("confirm: pdf naast het document " + (v == "1" ? "aan" : "uit") + " (instelling van de licentie)");
            }
        }
        // Naast welk document de pdf hoort; "" als het verslag daar niet hoort (geen reactie, geen
        // hashwaarde of pad, of de map bestaat niet of is tijdelijk).
        public static string ConfirmPdfNaastDocumentPad(Bevestiging b)
        {
            // These checks match ConfirmPdfNaastDocument's own filter and add the 64-character
            // hash rule, so a report is only placed next to a document that has a real response.
            if (b == null || !Gereageerd(b.Status) || (b.Hash ?? "").Length != 64 || (b.Pad ?? "").Length == 0) return "";
            string map;
            // GetFullPath throws on malformed paths; that case is treated as having no place for
            // the report.
            try { map = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(b.Pad)); }
            catch (Exception) { return ""; }
            // A folder that is gone or lies under a temporary location gives "", which the caller
            // counts as skipped.
            if (string.IsNullOrEmpty(map) || !System.IO.Directory.Exists(map) || InTijdelijkeMap(map)) return "";
            return System.IO.Path.Combine(map, ConfirmVerslagNaam(b));
        }

        // Tijdelijke mappen: %TEMP% en de INetCache van Windows.
        internal static bool InTijdelijkeMap(string map)
        {
            // The trailing backslash makes the prefix test match whole folder names. For example,
            // "C:\Temp2" becomes "C:\Temp2\" and does not start with "C:\Temp\", so it is not
            // taken for the temp folder.
            string pad = System.IO.Path.GetFullPath(map).TrimEnd('\\') + "\\";
            List<string> waar = new List<string>();
            waar.Add(System.IO.Path.GetTempPath());
            string lokaal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Added only when the local application data folder resolves to a non-empty path.
            if (lokaal.Length > 0) waar.Add(System.IO.Path.Combine(lokaal, "Microsoft", "Windows", "INetCache"));
            foreach (string t in waar)
            {
                string w;
                // A location that cannot be resolved is skipped rather than stopping the check.
                try { w = System.IO.Path.GetFullPath(t).TrimEnd('\\') + "\\"; }
                catch (Exception) { continue; }
                if (pad.StartsWith(w, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // tokens: de bevestigingen waarvoor een verslag naast het document gemaakt wordt.
        public static int ConfirmPdfNaastDocument(IEnumerable<string> tokens, IList<Bevestiging> lijst)
        {
            int gemaakt = 0, overgeslagen = 0, fout = 0;
            foreach (string token in tokens ?? new List<string>())
            {
                Bevestiging gevonden = null;
                // Linear search; the first record with a matching token is used.
                foreach (Bevestiging b in lijst ?? new List<Bevestiging>()) if (b.Token == token) { gevonden = b; break; }
                // Unknown tokens, records without a response and records without a path are left
                // out silently and are not counted in any total.
                if (gevonden == null || !Gereageerd(gevonden.Status) || (gevonden.Pad ?? "").Length == 0) continue;
                string doel = ConfirmPdfNaastDocumentPad(gevonden);
                // An empty target means the folder is missing or temporary; this is counted as
                // skipped, not as a failure.
                if (doel.Length == 0) { overgeslagen++; continue; }
                string melding;
                // A failure is logged with the message from ConfirmVerslagOpslaan and processing
                // continues with the next token.
                if (ConfirmVerslagOpslaan(gevonden, doel, out melding)) gemaakt++; else { fout++; Log("confirm: pdf naast het document mislukt: " + melding); }
            }
            // The summary is logged only when at least one token reached the counting stage.
            if (gemaakt + overgeslagen + fout > 0) Log("confirm: pdf naast het document: " + gemaakt + " gemaakt, " + overgeslagen + " overgeslagen (map weg of tijdelijk), " + fout + " mislukt");
            return gemaakt;
        }

        public static string ConfirmVerslagNaam(Bevestiging b)
        {
            // With an empty name the report is called "Document". For example, Bestand
            // "Offerte.docx" with Versie 2 gives "Offerte v2 - Confirm " followed by the email,
            // passed through Veilig, plus ".pdf".
            string basis = System.IO.Path.GetFileNameWithoutExtension(b.Bestand ?? "");
            if (basis.Length == 0) basis = "Document";
            return Veilig(basis + " v" + b.Versie.ToString(CultureInfo.InvariantCulture) + " - Confirm " + b.Email) + ".pdf";
        }

        // ----- overzicht -----
        // Alle bevestigingen in een csv-bestand dat in Excel opent.
        public static int ConfirmOverzichtCsv(IEnumerable<Bevestiging> lijst, string pad)
        {
            StringBuilder regels = new StringBuilder();
            // The columns are separated by semicolons and rows end with CRLF; the columns below
            // are written in this same order.
            regels.Append("Document;Versie;Hashwaarde (SHA-256);Klant;Stand;Link aangemaakt (UTC);Door;Reactie (UTC);Opmerking;Ingetrokken (UTC)\r\n");
            int aantal = 0;
            foreach (Bevestiging b in lijst ?? new List<Bevestiging>())
            {
                // Null entries are skipped and are not counted in the returned total.
                if (b == null) continue;
                regels.Append(Csv(b.Bestand)).Append(';').Append(b.Versie.ToString(CultureInfo.InvariantCulture)).Append(';')
                    .Append(Csv(b.Hash)).Append(';').Append(Csv(b.Email)).Append(';').Append(Csv(b.Status)).Append(';')
                    .Append(Csv(b.Verzonden)).Append(';').Append(Csv(b.Gebruiker)).Append(';').Append(Csv(b.Gereageerd)).Append(';')
                    .Append(Csv(b.Opmerking)).Append(';').Append(Csv(b.Ingetrokken)).Append("\r\n");
                aantal++;
            }
            // UTF8Encoding(true) writes a byte-order mark, which lets Excel detect UTF-8. An
            // existing file at the path is overwritten.
            System.IO.File.WriteAllText(pad, regels.ToString(), new UTF8Encoding(true));
            Log("confirm: overzicht met " + aantal + " regel(s) geexporteerd");
            return aantal;
        }
        private static string Csv(string s)
        {
            // Line breaks become spaces, so each record stays on one CSV line.
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            // A value starting with =, +, - or @ gets a leading apostrophe, so Excel shows it as
            // text instead of evaluating it as a formula; "-5" is written as "'-5".
            if (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0) s = "'" + s;
            // Values containing a semicolon or quote are wrapped in quotes with inner quotes
            // doubled; a"b becomes "a""b".
            return s.IndexOfAny(new char[] { ';', '"' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        }
        // Vertaalde teksten alleen als ze allemaal in CP1252 passen (de standaardlettertypen van de pdf);
        // anders het Engels.
        internal static Dictionary<string, string> PdfTeksten()
        {
            Dictionary<string, string> t = new Dictionary<string, string>();
            // Starts from the English table so that every key is present.
            for (int i = 0; i < PdfTekstEngels.GetLength(0); i++) t[PdfTekstEngels[i, 0]] = PdfTekstEngels[i, 1];
            Dictionary<string, string> ansi = new Dictionary<string, string>();
            // With exception fallbacks, a character that is missing from code page 1252 throws
            // instead of being replaced silently with '?'.
            System.Text.Encoding ansiCodering = System.Text.Encoding.GetEncoding(1252,
                System.Text.EncoderFallback.ExceptionFallback, System.Text.DecoderFallback.ExceptionFallback);
            try
            {
                // Tekst returns the translation, or the English default. A single text that does
                // not encode makes the whole set fall back to English, so one report never mixes
                // languages.
                foreach (KeyValuePair<string, string> p in t) { string v = Tekst(p.Key, p.Value); ansiCodering.GetBytes(v); ansi[p.Key] = v; }
            }
            catch (System.Text.EncoderFallbackException)
            {
                return t; // het programma staat op een andere taal: het verslag in het Engels
            }
            return ansi;
        }
        private static string PdfStatus(Dictionary<string, string> t, string s)
        {
            // Any status not listed, including an empty one, is shown as awaiting a response.
            switch (s)
            {
                case "akkoord": return t["SR_CONFIRM_ST_AKKOORD"];
                case "niet_akkoord": return t["SR_CONFIRM_ST_NIET_AKKOORD"];
                case "afgewezen": return t["SR_CONFIRM_ST_AFGEWEZEN"];
                case "vervangen": return t["SR_CONFIRM_ST_VERVANGEN"];
                case "ingetrokken": return t["SR_CONFIRM_ST_INGETROKKEN"];
                case "niet_geregistreerd": return t["SR_CONFIRM_ST_NIET_GEREGISTREERD"];
                default: return t["SR_CONFIRM_ST_OPEN"];
            }
        }
        internal static void ConfirmVerslagPdf(Bevestiging b, string pad)
        {
            // Declared outside the try so that the finally block can release the library even when
            // building the page fails.
            TalbeNia.PDFLibrary pdf = null;
            try
            {
                Dictionary<string, string> t = PdfTeksten();
                pdf = new TalbeNia.PDFLibrary();
                pdf.UnlockKey(FB.debenukey);
                pdf.SetMeasurementUnits(0);
                pdf.SetOrigin(1);
                // 595.28 by 841.89 points is the A4 page size; the same size is set again on every
                // new page.
                pdf.SetPageDimensions(595.28, 841.89);
                int gewoon = pdf.AddStandardFont(4), vet = pdf.AddStandardFont(5);
                double y = 64;
                // A new page resets the size and puts y back at the top margin of 64.
                Action nieuwePagina = delegate { pdf.NewPage(); pdf.SetPageDimensions(595.28, 841.89); y = 64; };
                // blok wraps text to 483 points minus the indent and advances by 1.35 times the
                // font size per line; at size 8.5 each line moves y down 11.475.
                Action<int, double, string, double> blok = delegate (int font, double grootte, string tekst, double inspring)
                {
                    pdf.SelectFont(font); pdf.SetTextSize(grootte);
                    foreach (string regel in Afbreken(pdf, tekst, 483 - inspring))
                    {
                        // The page check runs before each line, so a long block continues on a new
                        // page.
                        if (y > 800) nieuwePagina();
                        pdf.DrawText(56 + inspring, y, regel);
                        y += grootte * 1.35;
                    }
                };
                // veld draws a bold label at x 56, wrapped to 142 points, and its value at x 206,
                // wrapped to 333. lijf tracks the label column and y tracks the value column.
                Action<string, string> veld = delegate (string label, string waarde)
                {
                    // The lower threshold of 790 moves a field that starts near the bottom to a
                    // new page before its label is drawn.
                    if (y > 790) nieuwePagina();
                    double vanaf = y, lijf = y;
                    pdf.SelectFont(vet); pdf.SetTextSize(9);
                    foreach (string regel in Afbreken(pdf, label, 142)) { pdf.DrawText(56, lijf, regel); lijf += 12.5; }
                    pdf.SelectFont(gewoon);
                    foreach (string regel in Afbreken(pdf, waarde, 333))
                    {
                        // When the value continues on a new page, the label position is reset so
                        // that its old height does not push y further down.
                        if (y > 800) { nieuwePagina(); lijf = y; }
                        pdf.DrawText(206, y, regel); y += 12.5;
                    }
                    // An empty value wraps to no lines, so one line height is still added to keep
                    // the rows apart.
                    if (y == vanaf) y += 12.5;
                    // When the label needs more lines than the value, y moves past the label; for
                    // example, a 2-line label and a 1-line value end 25 below the start, then 2
                    // more are added as spacing.
                    if (lijf > y) y = lijf;
                    y += 2;
                };
                pdf.SetTextColor(0.1, 0.1, 0.1);
                blok(vet, 16, t["SR_CPDF_TITEL"], 0);
                blok(gewoon, 11, "SendReady Confirm", 0);
                y += 4;
                pdf.SetTextColor(0.35, 0.35, 0.35);
                blok(gewoon, 8.5, string.Format(t["SR_CPDF_OPGESLAGEN"], DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)), 0);
                pdf.SetTextColor(0.1, 0.1, 0.1);
                y += 10;
                veld(t["SR_CPDF_DOC"], b.Bestand);
                veld(t["SR_CPDF_VERSIE"], b.Versie.ToString(CultureInfo.InvariantCulture));
                veld(t["SR_CPDF_HASH"], b.Hash);
                veld(t["SR_CPDF_DOOR"], b.Gebruiker);
                veld(t["SR_CPDF_OP"], b.Verzonden + " (UTC)");
                veld(t["SR_CPDF_ADRES"], b.Email);
                veld(t["SR_CPDF_STAND"], PdfStatus(t, b.Status));
                // The optional rows are drawn only when their text is non-empty.
                if (b.Gereageerd.Length > 0) veld(t["SR_CPDF_REACTIE"], b.Gereageerd + " (" + t["SR_CPDF_SERVER"] + ")");
                if (b.Opmerking.Length > 0) veld(t["SR_CPDF_OPM"], b.Opmerking);
                if (b.Ingetrokken.Length > 0) veld(t["SR_CPDF_INGETROKKEN"], b.Ingetrokken + " (UTC)" + (b.IngetrokkenDoor.Length > 0 ? ", " + b.IngetrokkenDoor : ""));
                y += 8;
                pdf.SetTextColor(0.35, 0.35, 0.35);
                blok(gewoon, 8.5, t["SR_CPDF_VOORBEHOUD"], 0);
                pdf.SetTextColor(0.1, 0.1, 0.1);
                pdf.SetInformation(2, "Confirm " + b.Bestand + " - " + b.Email);
                pdf.SetInformation(5, "Evriza SendReady");
                // Any save result other than 1 becomes an IOException, which ConfirmVerslagOpslaan
                // turns into its message.
                if (pdf.SaveToFile(pad) != 1) throw new System.IO.IOException("de pdf kon niet worden bewaard (staat hij open?): " + System.IO.Path.GetFileName(pad));
            }
            finally { try { if (pdf != null) pdf.ReleaseLibrary(); } catch (Exception) { } }
        }
        /// <summary>
        /// Greedy word wrap measured with the font and size currently selected on pdf, so callers
        /// select the font first. A word wider than the line is split by character.
        /// </summary>
        private static List<string> Afbreken(TalbeNia.PDFLibrary pdf, string tekst, double breedte)
        {
            List<string> regels = new List<string>();
            string s = (tekst ?? "").Replace("\r", " ").Replace("\n", " ");
            string regel = "";
            // Splitting on single spaces keeps empty entries for repeated spaces, so those spaces
            // stay in the line.
            foreach (string woord in s.Split(' '))
            {
                string kandidaat = regel.Length == 0 ? woord : regel + " " + woord;
                if (pdf.GetTextWidth(kandidaat) <= breedte) { regel = kandidaat; continue; }
                // The current line is finished before the word that did not fit is placed.
                if (regel.Length > 0) { regels.Add(regel); regel = ""; }
                string rest = woord;
                while (pdf.GetTextWidth(rest) > breedte && rest.Length > 1)
                {
                    // Starts from at most 400 characters and drops one at a time until the piece
                    // fits. n stops at 1, so every pass takes at least one character and the loop
                    // always ends.
                    int n = Math.Min(rest.Length, 400);
                    while (n > 1 && pdf.GetTextWidth(rest.Substring(0, n)) > breedte) n--;
                    regels.Add(rest.Substring(0, n));
                    rest = rest.Substring(n);
                }
                // What remains of the word, fitting or a single character, starts the next line.
                regel = rest;
            }
            if (regel.Length > 0) regels.Add(regel);
            return regels;
        }

        // ================================================================
        //  Starten
        // ================================================================

        public static bool StartNodig()
        {
            // Starting is offered only when either the FB flag or the cloud license feature
            // "confirm" is present.
            if (!FB.license_feature11 && !EvrizaCloudLicense.HeeftFeature(CONFIRM_SLUG)) return false;
            if (ReadReg("StartGesloten") == "1") return false;
            return !StartKlaar();
        }

        public static Wachtwoordportaal.PcStand Stand()
        {
            // The checks run in order: an unavailable portal or missing agreement gives Klaar,
            // pending approval gives Wacht, and only then is a missing organisation key checked.
            if (!Beschikbaar() || !VwoAkkoord()) return Wachtwoordportaal.PcStand.Klaar;
            if (WachtOpGoedkeuring) return Wachtwoordportaal.PcStand.Wacht;
            if (!OrgAanwezig() && OrgAansluiten()) return Wachtwoordportaal.PcStand.OrgNodig;
            return Wachtwoordportaal.PcStand.Klaar;
        }

        // Een portaalregel buiten de persoonlijke laag wacht op de organisatiesleutel als die hier ontbreekt.
        public static bool WachtOpOrgSleutel(string regel, bool orgHier)
        {
            // Personal-layer entries and entries that are not portal entries never wait for the
            // organisation key.
            return !orgHier && IsPortaal(regel) && Gegevens(regel).Laag != "persoon";
        }

        // Hoeveel adressen er op de organisatiesleutel wachten en hoeveel er zichtbaar zijn.
        public static void OrgAdressenTelling(out int verborgen, out int zichtbaar)
        {
            verborgen = 0; zichtbaar = 0;
            bool org = OrgAanwezig();
            foreach (string t in LokaleAdressen())
            {
                string r = Regel(t);
                // Personal and non-portal entries are counted in neither total.
                if (!IsPortaal(r) || Gegevens(r).Laag == "persoon") continue;
                if (WachtOpOrgSleutel(r, org)) verborgen++; else zichtbaar++;
            }
        }

        public static bool ChecklistVanzelf()
        {
            // The checklist opens by itself at most three times, counted by StartGetoond, and not
            // when the key came from a colleague or approval is pending.
            return StartNodig() && StartGetoond() < 3 && !OrgVanCollega() && !WachtOpGoedkeuring;
        }
        public static bool OrgVanCollega()
        {
            return OrgAansluiten() || (OrgAanwezig() && ReadReg("OrgHierGemaakt") != "1");
        }

        public static bool StartKlaar()
        {
            // Every value of StartStap must be done. A value with no case in StapKlaar falls to
            // default and returns false, so Starten would never count as finished.
            foreach (StartStap s in Enum.GetValues(typeof(StartStap)))
                if (!StapKlaar(s)) return false;
            return true;
        }

        public static bool StapKlaar(StartStap s)
        {
            switch (s)
            {
                case StartStap.Overeenkomst: return VwoAkkoord() && ConfirmAkkoord();
                // The key step is done when the key is present and it either came from a colleague
                // or, if it was made here, the emergency card is confirmed as stored.
                case StartStap.Sleutel: return OrgAanwezig() && (ReadReg("OrgHierGemaakt") != "1" || ReadReg("OrgNoodkaart") == "1");
                // The stored ProefritRond flag keeps the step done even if the trial record later
                // leaves the list or changes status.
                case StartStap.Proefrit: return ReadReg("ProefritRond") == "1" || (ProefritStatus().Length > 0 && Gereageerd(ProefritStatus()));
                case StartStap.CollegasKlanten: return ReadReg("StartCollegasKlanten") == "1";
                // Done once a trial has been sent and its response has been shown for that token.
                case StartStap.Bevestigingen: return ProefritToken().Length > 0 && !ProefritNogTonen();
                default: return false;
            }
        }

        public static void StartSluiten()
        {
            WriteReg("StartGesloten", "1");
            StartMeld("gesloten");
        }

        public static void StartHeropenen()
        {
            // Clearing the value reopens Starten, since only "1" closes it.
            WriteReg("StartGesloten", "");
        }

        // Hoe vaak Starten getoond is.
        public static int StartGetoond()
        {
            // A missing or non-numeric value reads as 0.
            int n; int.TryParse(ReadReg("StartGetoond"), out n); return n;
        }
        public static void StartIsGetoond()
        {
            WriteReg("StartGetoond", (StartGetoond() + 1).ToString(CultureInfo.InvariantCulture));
            StartMeld("getoond");
        }

        public static void ZetCollegasKlanten()
        {
            WriteReg("StartCollegasKlanten", "1");
        }
        public static void ZetStartCollegas()
        {
            WriteReg("StartCollegas", "1");
            StartMeld("collegas");
        }
        public static void ZetStartAankondiging()
        {
            WriteReg("StartAankondiging", "1");
            // Marking the announcement also completes the colleagues-and-customers step.
            ZetCollegasKlanten();
            StartMeld("aankondiging");
        }

        // Iedere gebeurtenis wordt maar één keer gemeld.
        public static void StartMeld(string wat)
        {
            try
            {
                // The flag is written before the event is sent, so a send that fails is not tried
                // again. Any exception is swallowed and Starten carries on.
                if (ReadReg("StartGemeld_" + wat) == "1") return;
                WriteReg("StartGemeld_" + wat, "1");
                AanbodOphalen.Gebeurtenis("onboarding-confirm", wat);
                Log("start: " + wat);
            }
            catch (Exception) { }
        }
        // De bestaande stukken erbij halen: wie Confirm al gebruikt, had voor Starten de overeenkomst
        // gelezen en het portaal gekoppeld.
        public static void StartBijwerken()
        {
            if (VwoAkkoord()) StartMeld("vwo");
            if (ConfirmAkkoord()) StartMeld("confirm_akkoord");
            if (OrgAanwezig()) StartMeld("org");
            if (ReadReg("OrgNoodkaart") == "1") StartMeld("noodkaart");
            if (ReadReg("ProefritToken").Length > 0) StartMeld("proefrit_verzonden");
            // Storing ProefritRond here fixes the step as done from now on.
            if (StapKlaar(StartStap.Proefrit)) { WriteReg("ProefritRond", "1"); StartMeld("proefrit_rond"); }
            if (ReadReg("StartCollegas") == "1") StartMeld("collegas");
            if (ReadReg("StartAankondiging") == "1") StartMeld("aankondiging");
            string eigen = ReadReg("ProefritToken");
            foreach (Bevestiging b in ConfirmLijst())
                if (b.Token != eigen && Gereageerd(b.Status)) { StartMeld("eerste_klant"); break; }
        }

        // ================================================================
        //  Proefrit
        // ================================================================

        public static string ProefritToken()
        {
            return ReadReg("ProefritToken");
        }

        public static string ProefritPad()
        {
            return ReadReg("ProefritPad");
        }

        public static bool ProefritReactieBinnen()
        {
            string st = ProefritStatus();
            return st.Length > 0 && Gereageerd(st);
        }

        public static bool ProefritNogTonen()
        {
            string token = ReadReg("ProefritToken");
            // ProefritGetoond holds the token whose response was shown, so a newer trial makes
            // this true again.
            return token.Length > 0 && ReadReg("ProefritGetoond") != token;
        }

        public static void ZetProefritGetoond()
        {
            WriteReg("ProefritGetoond", ReadReg("ProefritToken"));
            Log("proefrit: reactie getoond in Bevestigingen");
        }

        // De proefrit is in het afgelopen etmaal verzonden.
        public static bool ProefritRecent()
        {
            string token = ReadReg("ProefritToken");
            if (token.Length == 0) return false;
            Bevestiging b = ConfirmLijst().Find(delegate (Bevestiging x) { return x.Token == token; });
            DateTime moment;
            // The first 16 characters are parsed as UTC in "yyyy-MM-dd HH:mm" form. A shorter or
            // unparseable value, or a missing record, gives false; otherwise the send must be less
            // than 24 hours ago.
            return b != null && b.Verzonden.Length >= 16
                && DateTime.TryParseExact(b.Verzonden.Substring(0, 16), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out moment)
                && moment > DateTime.UtcNow.AddDays(-1);
        }

        public static string ProefritStatus()
        {
            string token = ReadReg("ProefritToken");
            if (token.Length == 0) return "";
            Bevestiging b = ConfirmLijst().Find(delegate (Bevestiging x) { return x.Token == token; });
            return b == null ? "" : b.Status;
        }

        public static bool ProefritMaken(string email, out string link, out string melding)
        {
            link = "";
            melding = "";
            try
            {
                email = (email ?? "").Trim();
                // The only address check: an '@' must be present and not the first character.
                if (email.IndexOf('@') < 1) { melding = Tekst("SR_START_PROEF_ADRESFOUT", "Vul een geldig e-mailadres in."); return false; }
                if (!ConfirmAan())
                {
                    melding = Tekst("SR_PORTAAL_NIETBESCHIKBAAR", "Het wachtwoordportaal is niet beschikbaar.");
                    return false;
                }
                string map = System.IO.Path.Combine(ProefritMap(), "Evriza Confirm proefrit");
                System.IO.Directory.CreateDirectory(map);
                // The name uses local time to the minute, so two trials in the same minute write
                // to the same file.
                string pad = System.IO.Path.Combine(map, "Voorbeeldbrief " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ".pdf");
                VoorbeeldbriefPdf(pad);
                // The file is hashed after it is written, so the registered hash belongs to
                // exactly this sample letter.
                link = ConfirmRegistreer(email, System.IO.Path.GetFileName(pad), ConfirmHash(pad),
                    ConfirmCodeGewenst("", "", 1), pad);
                if (link.Length == 0)
                {
                    melding = Tekst("SR_START_PROEF_MISLUKT", "De proefrit kon niet worden klaargezet.");
                    if (!string.IsNullOrEmpty(ConfirmGeenLinkReden)) melding += " " + ConfirmGeenLinkReden;
                    return false;
                }
                // The token is everything after the first "c=" in the link; a link ending in
                // "?c=abc" stores "abc", and a link without "c=" stores "".
                int p = link.IndexOf("c=", StringComparison.Ordinal);
                WriteReg("ProefritToken", p >= 0 ? link.Substring(p + 2) : "");
                WriteReg("ProefritPad", pad);
                WriteReg("ProefritRond", ""); // ook na een eerdere proefrit telt alleen de reactie op deze
                StartMeld("proefrit_verzonden");
                return true;
            }
            catch (Exception any) { melding = any.Message; Log("start: proefrit: " + any.Message); return false; }
        }

        // Mijn documenten; als die er niet is, de roaming-map.
        private static string ProefritMap()
        {
            string eigen = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // Falls back to Opslagplek.Roaming when the personal documents folder is empty or does
            // not exist.
            return !string.IsNullOrEmpty(eigen) && System.IO.Directory.Exists(eigen) ? eigen : Opslagplek.Roaming;
        }

        private static void VoorbeeldbriefPdf(string pad)
        {
            TalbeNia.PDFLibrary pdf = null;
            try
            {
                pdf = new TalbeNia.PDFLibrary();
                pdf.UnlockKey(FB.debenukey);
                pdf.SetMeasurementUnits(0);
                pdf.SetOrigin(1);
                pdf.SetPageDimensions(595.28, 841.89);
                int gewoon = pdf.AddStandardFont(4), vet = pdf.AddStandardFont(5);
                pdf.SelectFont(vet);
                pdf.SetTextSize(18);
                pdf.DrawText(64, 90, Tekst("SR_START_VB_KOP", "Voorbeeldbrief"));
                pdf.SelectFont(gewoon);
                pdf.SetTextSize(11);
                double y = 130;
                // Wrapped to 467 points with 16 points per line; the text comes from Tekst with a
                // Dutch default.
                foreach (string regel in Afbreken(pdf, Tekst("SR_START_VB_TEKST", "Dit is een proefrit van SendReady Confirm. Open de link in de mail op uw telefoon, kies een reactie en geef die door. Daarna ziet u die in SendReady, bij Bevestigingen."), 467))
                {
                    pdf.DrawText(64, y, regel);
                    y += 16;
                }
                pdf.SaveToFile(pad);
            }
            finally { try { if (pdf != null) pdf.ReleaseLibrary(); } catch (Exception) { } }
        }

        // ================================================================
        //  Stap 2: de persoonlijke sleutel (het mapwachtwoord)
        // ================================================================

        // Dit toestel was de eerste: het eigen exemplaar is geen "sleutel van een collega".
        internal static void OrgIsHierGemaakt()
        {
            // Clearing OrgNoodkaart means a key made on this device needs the emergency card
            // confirmed again before the key step counts as done.
            WriteReg("OrgHierGemaakt", "1");
            WriteReg("OrgNoodkaart", "");
        }

        // De eigenaar heeft een uitdraai gemaakt en zegt dat hij op een veilige plek ligt.
        public static void ZetNoodkaartBewaard()
        {
            WriteReg("OrgNoodkaart", "1");
            StartMeld("noodkaart");
        }

        // De overgetypte code moet gelijk zijn aan de laatste vier letters en cijfers van het wachtwoord.
        public static bool NoodkaartControle(string wachtwoord, string overgetypt)
        {
            // Normalises by keeping only letters and digits, lower-cased, so spaces, dashes and
            // case do not matter.
            Func<string, string> groot = delegate (string s) { StringBuilder q = new StringBuilder(); string v = s ?? ""; for (int i = 0; i < v.Length; i++) { char c = v[i]; if (char.IsLetterOrDigit(c)) q.Append(char.ToLowerInvariant(c)); } return q.ToString(); };
            string w = groot(wachtwoord), t = groot(overgetypt);
            // The typed code must normalise to exactly four characters that end the password. For
            // example, password "Ab-12 cD9x" becomes "ab12cd9x", and typed "CD 9X" becomes "cd9x",
            // which matches.
            return w.Length >= 4 && t.Length == 4 && w.EndsWith(t, StringComparison.Ordinal);
        }
    }
}
