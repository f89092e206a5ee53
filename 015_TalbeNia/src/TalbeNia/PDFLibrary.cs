/*
 * Holds several parts of the PDF library: file analysis, page-coverage detection, a page-wide
 * blend mode and printing. AnalyseFile loads a PDF and fills a fixed-size string record, which is
 * stored under a new integer id; GetAnalysisInfo reads one slot and DeleteAnalysis drops the
 * record. AnalyzePageCoverage hands the current page's content bytes to the ScanDekking tokenizer,
 * which may recurse through BehandelDo into Form XObjects. It can blank white fills that cover the
 * page and writes any changed bytes back as new stream objects. The page-level methods and
 * PrintDocument work on the selected slot _sel and call FlushDrawing first, so pending drawing is
 * part of what they read. PrintOptions stores the title that PrintDocument later uses as the print
 * job name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using TalbeNia.Cos;


namespace TalbeNia
{
    public partial class PDFLibrary
    {
        /// <summary>
        /// A full-page image must have its clipped unit square cover at least this share of the
        /// page area. On a 612×792 page (area 484704) that is at least 411998.4.
        /// </summary>
        private const double DEK_DEEL  = 0.85; // vak dat een pagina afdekt ≥ dit deel
        /// <summary>
        /// A fill counts as covering only if both its clipped bounding box and its shoelace area
        /// reach half the page area. On a 612×792 page that is 242352.
        /// </summary>
        private const double DEK_WIT   = 0.5;  // som |opp.| van wit gevulde vakken
        /// <summary>
        /// Fills whose ExtGState fill alpha (ca) is below this value are treated as transparent and
        /// never count as covering.
        /// </summary>
        private const double DEK_ALFA  = 0.9;  // witte vulling niet transparant
        /// <summary>
        /// BehandelDo refuses when diepte + 1 &gt;= 3. The page content (depth 0) and forms at
        /// depths 1 and 2 are scanned, and deeper forms are not.
        /// </summary>
        private const int    MAX_DIEPTE = 3;   // max formuliergeneratie meegetekend

        /// <summary>
        /// The selected slot; its Doc and Draw members supply the document and the pending page
        /// drawings used by the page-level methods.
        /// </summary>
        private Slot _sel;
        private int _lastError;
        private double _tcR, _tcG, _tcB;
        private double _lcR, _lcG, _lcB;
        private double _fcR, _fcG, _fcB;
        private double _textSpacingPt;
        private bool _underline;

        private string _foundSelected;

        // Acro-FormFieldFlags (PDF-spec).
        private const int FfAlleenLezen = 1 << 0;
        /// <summary>
        /// The PDF spec numbers field-flag bits from 1, so each shift is one less than the spec
        /// position; 1 &lt;&lt; 12 is bit 13, value 4096.
        /// </summary>
        private const int FfMeerregelig = 1 << 12;
        private const int FfWachtwoord = 1 << 13;
        private const int FfRondje = 1 << 15;
        private const int FfKnop = 1 << 16;
        private const int FfKeuzelijst = 1 << 17;

        private bool _alleenWaarden;
    }

    /// <summary>
    /// Documentanalyse en printopties.
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>
        /// Always returns a new analysis id, even when loading fails. In that case the record holds
        /// the file name in slot 0, keeps any slots already set, and has "" in the rest.
        /// </summary>
        public int AnalyseFile(string inputFileName, string password)
        {
            var a = new Analysis();
            try
            {
                var bytes = File.ReadAllBytes(inputFileName);
                // A null password is passed on as the empty string.
                PdfDocument d = PdfDocument.Load(bytes, password ?? "");
                a.Info[0] = inputFileName;
                a.Info[1] = bytes.Length.ToString(CultureInfo.InvariantCulture);
                // Without an Info dictionary in the trailer, ResolveDict yields null and InfoStr
                // turns every metadata slot into "".
                var info = d.ResolveDict(d.Trailer.Get("Info"));
                a.Info[2] = InfoStr(d, info, "Author");
                a.Info[3] = InfoStr(d, info, "Title");
                a.Info[4] = InfoStr(d, info, "Subject");
                a.Info[5] = InfoStr(d, info, "Keywords");
                a.Info[6] = InfoStr(d, info, "Creator");
                a.Info[7] = InfoStr(d, info, "Producer");
                // The version slot is always filled with "1.7"; the file header is not read for
                // it.
                a.Info[8] = "1.7";
                a.Info[9] = d.PageCount.ToString(CultureInfo.InvariantCulture);
                a.Info[10] = InfoStr(d, info, "CreationDate");
                a.Info[11] = InfoStr(d, info, "ModDate");

                var crypt = d.SourceCrypto;
                a.Info[20] = (crypt != null) ? "1" : "0";
                // Slots 21 and 22 hold 2 when the file is unencrypted or lacks that password, and
                // 3 when the password is present.
                a.Info[21] = (crypt == null ? 2 : (crypt.HasUserPassword ? 3 : 2)).ToString();
                a.Info[22] = (crypt == null ? 2 : (crypt.HasOwnerPassword ? 3 : 2)).ToString();
                // The masks 4, 8, 16, 32, 256, 512 and 1024 are the permission bit values of the
                // encryption P entry. Each gives its own state slot, 23 through 29.
                a.Info[23] = PdfCrypto.PermissionState(crypt, 4).ToString();
                a.Info[24] = PdfCrypto.PermissionState(crypt, 8).ToString();
                a.Info[25] = PdfCrypto.PermissionState(crypt, 16).ToString();
                a.Info[26] = PdfCrypto.PermissionState(crypt, 32).ToString();
                a.Info[27] = PdfCrypto.PermissionState(crypt, 256).ToString();
                a.Info[28] = PdfCrypto.PermissionState(crypt, 512).ToString();
                a.Info[29] = PdfCrypto.PermissionState(crypt, 1024).ToString();
                a.Info[30] = PdfCrypto.EncryptionLevel(crypt).ToString();
            }
            catch (Exception)
            {
                // Both loops assume Info has at least 40 entries.
                for (int i = 0; i < 40; i++)
                {
                    if (a.Info[i] == null) a.Info[i] = "";
                }
                a.Info[0] = inputFileName;
            }
            // Also runs after a successful load, so no slot up to 39 is ever null when read back.
            for (int i = 0; i < 40; i++)
            {
                if (a.Info[i] == null) a.Info[i] = "";
            }

            // Ids only grow and are never handed out again after DeleteAnalysis.
            int id = _nextAnalysis++;
            _analyses[id] = a;
            return id;
        }

        /// <summary>
        /// Any value that is missing or does not resolve to a PDF string, such as a number, gives
        /// "".
        /// </summary>
        private static string InfoStr(PdfDocument doc, PdfDict info, string key)
        {
            if (info == null) return "";
            var s = doc.Resolve(info.Get(key)) as PdfString;
            return s == null ? "" : s.Text;
        }

        /// <summary>
        /// An unknown id or an item outside the array gives "" rather than an error.
        /// </summary>
        public string GetAnalysisInfo(int analysisID, int analysisItem)
        {
            Analysis a;
            if (!_analyses.TryGetValue(analysisID, out a)) return "";
            if (analysisItem < 0 || analysisItem >= a.Info.Length) return "";
            return a.Info[analysisItem] ?? "";
        }

        /// <summary>
        /// Returns 1 when the record existed and 0 for an unknown id.
        /// </summary>
        public int DeleteAnalysis(int analysisID)
        {
            return _analyses.Remove(analysisID) ? 1 : 0;
        }

        /// <summary>
        /// Only the title is kept; the scaling and rotation arguments are not read here, and the
        /// result is always 1.
        /// </summary>
        public int PrintOptions(int pageScaling, int autoRotateCenter, string title)
        {
            _printTitle = title ?? "";
            return 1;
        }
    }

    /// <summary>
    /// Resultaatcodes bij het signeren.
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>
        /// Result codes for signing; the values are not consecutive.
        /// </summary>
        private const int SignOk = 1;
        private const int SignInputNotFound = 2;
        private const int SignInputInvalid = 3;
        private const int SignPasswordWrong = 4;
        private const int SignPfxProblem = 6;
        private const int SignOutputProblem = 8;
        private const int SignGeneralError = 10;
    }

    /// <summary>
    /// Pagina-dekkingsanalyse en een mengmodus om de paginatekening.
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>
        /// Same as the two-argument overload, with the count of removed fills discarded.
        /// </summary>
        public PageCoverage AnalyzePageCoverage(bool removeWhiteFills)
        {
            int removed;
            return AnalyzePageCoverage(removeWhiteFills, out removed);
        }

        /// <summary>
        /// Returns the flags found for the current page and, in removed, how many covering fills
        /// were blanked. A missing page or a zero-area MediaBox gives None with removed = 0.
        /// </summary>
        public PageCoverage AnalyzePageCoverage(bool removeWhiteFills, out int removed)
        {
            removed = 0;
            var page = Cur();
            if (page == null) return PageCoverage.None;
            var doc = _sel.Doc;
            var mb = page.MediaBox;
            var pagina = DekRect.Van(
                mb.NumAt(0), mb.NumAt(1), mb.NumAt(2), mb.NumAt(3));
            if (pagina.Oppervlak <= 0) return PageCoverage.None;

            try
            {
                // Pending drawing is flushed first, so the scanned bytes include it.
                FlushDrawing(_sel);
                var ctx = new DekCtx();
                ctx.Doc = doc;
                ctx.Pagina = pagina;
                ctx.Verwijder = removeWhiteFills;
                // The page's own Resources entry wins; page.Resources serves when the page
                // dictionary has none.
                var res = doc.ResolveDict(page.Dict.Get("Resources"))
                    ?? (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
                byte[] inhoud = doc.PageContentBytes(page.Dict);
                byte[] uit;
                // ScanDekking blanks fills in the given array itself and returns true only when it
                // blanked something at this level. Only then is the page given a single new
                // unfiltered Contents stream.
                if (ScanDekking(ctx, inhoud, res, DekState.Basis(pagina), 0, out uit))
                {
                    var str = PdfStream.FromPlain(new PdfDict(), uit, true);
                    page.Dict.Set("Contents",
                        new PdfRef(doc.AddObject(str), 0));
                    // The page's pending drawing record is dropped because the content it refers
                    // to has just been replaced.
                    _sel.Draw.PageDraws.Remove(page.ObjNum);
                }
                removed = ctx.Weggehaald;
                _lastError = 0;
                return ctx.Gevonden;
            }
            catch (Exception)
            {
                _lastError = 104;
                return PageCoverage.None;
            }
        }

        /// <summary>
        /// Wraps the whole page content in q ... Q with a new ExtGState that sets BM to blendMode.
        /// Returns 0 when there is no page, no mode or no content stream.
        /// </summary>
        public int SetPageContentBlendMode(string blendMode)
        {
            var page = Cur();
            if (page == null || string.IsNullOrEmpty(blendMode)) return 0;
            var doc = _sel.Doc;
            try
            {
                FlushDrawing(_sel);
                var arr = ContentsArray(page);
                if (arr.Count == 0) return 0;

                var eg = new PdfDict();
                eg.Set("Type", new PdfName("ExtGState"));
                eg.Set("BM", new PdfName(blendMode));
                // Each call adds a fresh ExtGState object; the resource name depends only on the
                // mode, e.g. "Multiply" gives FBbmMultiply.
                int objNum = doc.AddObject(eg);
                string naam = EnsurePageResource("ExtGState", "FBbm" + blendMode,
                    new PdfRef(objNum, 0));

                // The prefix goes on the first stream and the suffix on the last, which may be the
                // same stream. The q/Q pair then brackets all content in order.
                ReplaceWithCopy(arr, 0, "q /" + naam + " gs\n", "");
                ReplaceWithCopy(arr, arr.Count - 1, "", "\nQ\n");
                // The page drawing is marked wrapped and its buffers are cleared, so new drawing
                // starts from this wrapped state.
                var pd = PageDrawOf(page);
                pd.Active = null;
                pd.Bufs.Clear();
                pd.Wrapped = true;
                _lastError = 0;
                return 1;
            }
            catch (Exception)
            {
                _lastError = 104;
                return 0;
            }
        }
    }

    /// <summary>
    /// Contentstroomscan voor de dekkingsanalyse: bijhouden van vul- en
    /// lijnkleur, paden, tekenopdrachten, inline afbeeldingen, vormen,
    /// matrices, transparantie en Form-XObjecten met recursie-begrenzing.
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>
        /// A small tokenizer over one content stream. Numbers are collected with their start
        /// offsets, the last name seen is kept in naam, and each operator consumes the numbers
        /// gathered since the previous operator. Graphics state (matrix, clip, fill/stroke
        /// whiteness, fill alpha) is tracked in g. Paths are collected in page coordinates so that
        /// painted fills can be checked against the page. Returns true when bytes were blanked in
        /// this stream.
        /// </summary>
        private bool ScanDekking(DekCtx ctx, byte[] data, PdfDict res,
            DekState g, int diepte, out byte[] uit)
        {
            // uit is the same array as data: removal overwrites the caller's bytes rather than
            // making a copy.
            uit = data;
            bool gewijzigd = false;
            if (data == null || data.Length == 0) return false;

            var toestandStapel = new Stack<DekState>();
            var getallen = new List<double>();
            // Start offsets of the numbers, needed so the blanked range can begin at the first
            // operand of a path.
            var getSppen = new List<int>();
            string naam = null;
            var padX = new List<double>();
            var padY = new List<double>();
            // Offset of the first operand of the current path's first m or re; -1 while no path
            // has been started.
            int padStart = -1;
            int subpaden = 0;
            bool krommen = false;
            bool klem = false;             // W: bij het volgende tekenen wordt het pad als klemgebied gebruikt
            int i = 0;
            while (i < data.Length)
            {
                byte c = data[i];

                if (IsDekWit(c)) { i++; continue; }

                // A comment runs to the end of the line and is skipped.
                if (c == '%')
                {
                    while (i < data.Length && data[i] != '\n' && data[i] != '\r') i++;
                    continue;
                }
                // A literal string is skipped with its nesting tracked: a backslash skips the next
                // byte, so \( and \) do not change the depth.
                if (c == '(')
                {
                    i++;
                    int diep = 1;
                    while (i < data.Length && diep > 0)
                    {
                        byte b = data[i++];
                        if (b == '\\') { if (i < data.Length) i++; }
                        else if (b == '(') diep++;
                        else if (b == ')') diep--;
                    }
                    getallen.Clear(); getSppen.Clear();
                    continue;
                }
                if (c == '<')
                {
                    // "<<" only opens a dictionary and is stepped over; a single '<' starts a hex
                    // string that runs to the next '>'.
                    if (i + 1 < data.Length && data[i + 1] == '<') { i += 2; continue; }
                    i++;
                    while (i < data.Length && data[i] != '>') i++;
                    i++;
                    getallen.Clear(); getSppen.Clear();
                    continue;
                }
                if (c == '>') { i += (i + 1 < data.Length && data[i + 1] == '>') ? 2 : 1; continue; }
                // Array brackets are ignored, so numbers inside an array stay queued for the next
                // operator, for example the dash array before d.
                if (c == '[' || c == ']') { i++; continue; }

                // The name is not cleared after operators, so gs and Do use the most recent name
                // before them.
                if (c == '/')
                {
                    int startSep = i;
                    i++;
                    while (i < data.Length && !IsDekScheiding(data[i])) i++;
                    naam = Encoding.ASCII.GetString(data, startSep + 1, i - startSep - 1);
                    continue;
                }

                int start = i;
                while (i < data.Length && !IsDekScheiding(data[i])) i++;
                // A delimiter byte not handled above is skipped on its own.
                if (i == start) { i++; continue; }
                string tok = Encoding.ASCII.GetString(data, start, i - start);
                double getal;
                if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out getal))
                {
                    getallen.Add(getal); getSppen.Add(start);
                    continue;
                }

                switch (tok)
                {
                    // Grafiektoestand:
                    case "q":
                        // q saves the whole tracked state, including the clip; Q on an empty stack
                        // leaves the state as is.
                        toestandStapel.Push(g);
                        break;
                    case "Q":
                        if (toestandStapel.Count > 0) g = toestandStapel.Pop();
                        break;
                    case "cm":
                        // cm uses the last six numbers, so extra leading operands are ignored.
                        if (getallen.Count >= 6)
                            g = g.Maal(getallen[getallen.Count - 6], getallen[getallen.Count - 5],
                                getallen[getallen.Count - 4], getallen[getallen.Count - 3],
                                getallen[getallen.Count - 2], getallen[getallen.Count - 1]);
                        break;
                    case "gs":
                        g.VulAlfa = LeesVulAlfa(ctx, res, naam, g.VulAlfa);
                        break;

                    // Vulkleur:
                    case "g":
                        if (getallen.Count >= 1) g.VulWit = getallen[getallen.Count - 1] > 0.98;
                        break;
                    case "rg":
                        // For example 1 1 0.99 rg counts as white, while 1 1 0.9 rg does not.
                        if (getallen.Count >= 3) g.VulWit = Wit3(getallen);
                        break;
                    case "k":
                        if (getallen.Count >= 4) g.VulWit = Nul4(getallen);
                        break;
                    // sc/scn decide whiteness from the numbers alone. cs and CS mark the new
                    // colour space as not white until a colour is set.
                    case "sc": case "scn":
                        g.VulWit = WitUitSc(getallen);
                        break;
                    case "cs":
                        g.VulWit = false; // nieuwe kleurruimte: niet herkend/bekend wit
                        break;

                    // Lijnkleur:
                    case "G":
                        if (getallen.Count >= 1) g.LijnWit = getallen[getallen.Count - 1] > 0.98;
                        break;
                    case "RG":
                        if (getallen.Count >= 3) g.LijnWit = Wit3(getallen);
                        break;
                    case "K":
                        if (getallen.Count >= 4) g.LijnWit = Nul4(getallen);
                        break;
                    case "SC": case "SCN":
                        g.LijnWit = WitUitSc(getallen);
                        break;
                    case "CS":
                        g.LijnWit = false;
                        break;

                    // Paden:
                    case "m":
                        if (getallen.Count >= 2)
                        {
                            // Only the first subpath sets padStart, so blanking covers every
                            // subpath of the path.
                            if (padStart < 0) padStart = getSppen[getSppen.Count - 2];
                            subpaden++;
                            VoegPunt(padX, padY, g, getallen[getallen.Count - 2], getallen[getallen.Count - 1]);
                        }
                        break;
                    case "l":
                        if (getallen.Count >= 2)
                            VoegPunt(padX, padY, g, getallen[getallen.Count - 2], getallen[getallen.Count - 1]);
                        break;
                    // For curves only the end point is added, and the flag makes the path unusable
                    // as a covering fill.
                    case "c": case "v": case "y":
                        krommen = true;
                        if (getallen.Count >= 2)
                            VoegPunt(padX, padY, g, getallen[getallen.Count - 2], getallen[getallen.Count - 1]);
                        break;
                    case "re":
                        if (getallen.Count >= 4)
                        {
                            if (padStart < 0) padStart = getSppen[getSppen.Count - 4];
                            subpaden++;
                            double vx = getallen[getallen.Count - 4], vy = getallen[getallen.Count - 3];
                            double vw = getallen[getallen.Count - 2], vh = getallen[getallen.Count - 1];
                            // A rectangle adds its four corners through the current matrix, so a
                            // rotated re still yields its true corners in page space.
                            VoegPunt(padX, padY, g, vx, vy);
                            VoegPunt(padX, padY, g, vx + vw, vy);
                            VoegPunt(padX, padY, g, vx + vw, vy + vh);
                            VoegPunt(padX, padY, g, vx, vy + vh);
                        }
                        break;
                    case "W": case "W*":
                        klem = true;
                        break;
                    case "f": case "F": case "f*": case "b": case "b*": case "B": case "B*":
                    case "S": case "s": case "n":
                        // The clip is narrowed to the bounding box of the path, not its exact
                        // shape. n paints nothing but still applies the clip and ends the path.
                        if (klem && padX.Count > 0)
                            g.Klem = g.Klem.Snijd(PadRect(padX, padY));
                        bool vul = tok == "f" || tok == "F" || tok == "f*" || tok == "b" || tok == "b*"
                            || tok == "B" || tok == "B*";
                        bool rand = tok == "S" || tok == "s" || tok == "b" || tok == "b*" || tok == "B" || tok == "B*";
                        if (vul || rand)
                        {
                            if (vul && DektPaginaAf(ctx, g, padX, padY, subpaden, krommen))
                            {
                                ctx.Gevonden |= PageCoverage.WhiteFill;
                                // Removal is allowed only when the stroke is absent or also white,
                                // since then nothing visible is lost.
                                bool wegTekenend = !rand || g.LijnWit;
                                if (ctx.Verwijder && wegTekenend && padStart >= 0)
                                {
                                    // Bytes from the first path operand up to the end of the
                                    // painting operator become spaces. For "0 0 612 792 re f" the
                                    // whole run, operands through f, is blanked.
                                    for (int t = padStart; t < i && t < data.Length; t++)
                                        data[t] = (byte)' ';
                                    gewijzigd = true;
                                    ctx.Weggehaald++;
                                }
                                else if (!wegTekenend)
                                {
                                    // A non-white stroke around the fill is visible drawing, so
                                    // later white fills no longer qualify.
                                    ctx.Getekend = true;
                                }
                            }
                            else
                            {
                                ctx.Getekend = true; // zichtbaar getekend, maar geen wit dekkend vak
                            }
                        }
                        // Every painting operator ends the path: points, start offset, subpath
                        // count, curve flag and clip request all reset.
                        padX.Clear(); padY.Clear();
                        padStart = -1; subpaden = 0; krommen = false; klem = false;
                        break;

                    // Overig tekenen:
                    case "Tj": case "TJ": case "'": case "\"":
                    case "sh":
                        ctx.Getekend = true;
                        break;
                    case "Do":
                        // BehandelDo returns false in every path. A changed form is written by
                        // replacing its XObject entry, so this stream itself needs no rewrite for
                        // it.
                        gewijzigd |= BehandelDo(ctx, res, g, diepte, naam);
                        break;
                    case "BI":
                    {
                        // Inline image data can contain any bytes, so it is stepped over until
                        // whitespace followed by the bytes 'E' 'I'; scanning resumes right after
                        // them.
                        ctx.Getekend = true;
                        // Inline-afbeelding: doorlopen tot witruimte gevolgd door EI.
                        int n = i;
                        while (n + 2 < data.Length
                            && !(IsDekWit(data[n]) && data[n + 1] == 0x45 && data[n + 2] == 0x49))
                            n++;
                        i = Math.Min(data.Length, n + 3);
                        break;
                    }
                    default:
                        break;
                }

                // Operands are cleared after every operator, so numbers only ever feed the
                // operator that follows them.
                getallen.Clear(); getSppen.Clear();
            }
            return gewijzigd;
        }

        /// <summary>
        /// Handles Do for the name last seen. Images may set FullPageImage; Form XObjects are
        /// scanned recursively and replaced by a new object when blanking changed their bytes.
        /// </summary>
        private bool BehandelDo(DekCtx ctx, PdfDict res, DekState g, int diepte, string naam)
        {
            if (naam == null || res == null) return false;
            var xobjs = ctx.Doc.ResolveDict(res.Get("XObject"));
            if (xobjs == null) return false;
            var o = xobjs.Get(naam);
            var stream = ctx.Doc.Resolve(o) as PdfStream;
            if (stream == null || stream.Dict == null) return false;
            string subtype = stream.Dict.NameValue("Subtype");

            // Images occupy the unit square of the current matrix. With cm 612 0 0 792 0 0 on a
            // 612×792 page the square maps to the whole page, which is 100% coverage.
            var dekking = VierkantRect(g);
            dekking = dekking.Snijd(g.Klem);
            var gedekt = dekking.Snijd(ctx.Pagina);

            if (subtype == "Image")
            {
                ctx.Getekend = true;
                if (gedekt.Oppervlak >= DEK_DEEL * ctx.Pagina.Oppervlak)
                    ctx.Gevonden |= PageCoverage.FullPageImage;
                return false;
            }
            if (subtype != "Form") return false;

            // Forms given directly rather than by reference have number 0 and escape both the
            // cycle check and the once-only check.
            if (diepte + 1 >= MAX_DIEPTE) return false;
            var o2 = o as PdfRef;
            int xNum = o2 == null ? 0 : o2.Num;
            if (xNum != 0 && ctx.Bezig.ContainsKey(xNum)) return false;
            // A form drawn a second time on the page is skipped entirely and does not set Getekend
            // again.
            if (xNum != 0 && ctx.Gedaan.ContainsKey(xNum)) return false; // elk Form-object maar één keer

            byte[] inhoud;
            try { inhoud = stream.GetDecoded(ctx.Doc.Resolve); }
            catch (Exception) { return false; }
            if (inhoud == null || inhoud.Length == 0) return false;

            var g2 = g;
            var m = ctx.Doc.Resolve(stream.Dict.Get("Matrix")) as PdfArray;
            if (m != null && m.Count == 6)
                g2 = g2.Maal(m.NumAt(0), m.NumAt(1), m.NumAt(2), m.NumAt(3), m.NumAt(4), m.NumAt(5));
            var bb = ctx.Doc.Resolve(stream.Dict.Get("BBox")) as PdfArray;
            if (bb != null && bb.Count == 4)
                g2.Klem = g2.Klem.Snijd(HoekenRect(g2, bb.NumAt(0), bb.NumAt(1), bb.NumAt(2), bb.NumAt(3)));

            // A form without its own Resources uses those of the calling stream.
            var res2 = ctx.Doc.ResolveDict(stream.Dict.Get("Resources")) ?? res;

            if (xNum != 0) ctx.Bezig[xNum] = true;
            bool gewijzigdDeep;
            byte[] uitDeep;
            // Bezig marks the form as in progress during the recursion, and finally clears it even
            // when the scan throws.
            try { gewijzigdDeep = ScanDekking(ctx, inhoud, res2, g2, diepte + 1, out uitDeep); }
            finally { if (xNum != 0) ctx.Bezig.Remove(xNum); }
            if (xNum != 0) ctx.Gedaan[xNum] = true;

            if (!gewijzigdDeep) return false; // we wijzigen niets → Form-object niet dupliceren
            var d2 = new PdfDict();
            // Length, Filter and DecodeParms are dropped because the new stream holds the decoded
            // bytes without a filter.
            foreach (var kv in stream.Dict.Items)
            {
                if (kv.Key != "Length" && kv.Key != "Filter" && kv.Key != "DecodeParms")
                    d2.Set(kv.Key, kv.Value);
            }
            var str2 = PdfStream.FromPlain(d2, uitDeep, true);
            // Only this XObject entry is pointed at the new object; the old form object itself is
            // left unchanged.
            xobjs.Set(naam, new PdfRef(ctx.Doc.AddObject(str2), 0));
            return false;
        }

        // Wit, dekkend vak (één subpad zonder krommen) dat minstens de helft van de
        // pagina bedekt, terwijl er nog niets anders getekend is.
        private bool DektPaginaAf(DekCtx ctx, DekState g, List<double> padX, List<double> padY,
            int subpaden, bool krommen)
        {
            if (!g.VulWit) return false;           // niet witte vulling
            if (g.VulAlfa < DEK_ALFA) return false; // (half)transparante vulling
            if (ctx.Getekend) return false;         // er is al eerder iets getekend
            if (subpaden != 1 || krommen) return false; // alleen één eenvoudig subpad zonder krommen
            if (padX.Count < 3) return false;

            // Example on a 612×792 page: the required area is 242352, so a white 0 0 612 400 re
            // with area 244800 passes.
            double vereist = DEK_WIT * ctx.Pagina.Oppervlak;
            // The bounding box is clipped before the test, but the shoelace area that follows uses
            // the unclipped polygon.
            var paddRect = PadRect(padX, padY);
            paddRect = paddRect.Snijd(g.Klem);
            var gedekt = paddRect.Snijd(ctx.Pagina);
            if (gedekt.Oppervlak < vereist) return false;
            var som = Schoenveter(padX, padY);   // oppervlak volgens de schoenveterformule
            return som >= vereist;
        }

        /// <summary>
        /// Shoelace area of the closed polygon. For (0,0),(2,0),(2,2),(0,2) the terms are 0, 4, 4
        /// and 0, giving 8 / 2 = 4; Abs makes the winding direction irrelevant.
        /// </summary>
        private static double Schoenveter(List<double> xs, List<double> ys)
        {
            double som = 0;
            int n = xs.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                som += xs[i] * ys[j] - xs[j] * ys[i];
            }
            return Math.Abs(som) / 2;
        }

        /// <summary>
        /// Maps a user-space point through the tracked matrix, so all path points are in page
        /// space.
        /// </summary>
        private static void VoegPunt(List<double> xs, List<double> ys, DekState g, double x, double y)
        {
            xs.Add(g.Px(x, y));
            ys.Add(g.Py(x, y));
        }

        /// <summary>
        /// Axis-aligned bounds of the points; needs at least one point, which the callers check
        /// first.
        /// </summary>
        private static DekRect PadRect(List<double> xs, List<double> ys)
        {
            double minX = xs[0], maxX = xs[0], minY = ys[0], maxY = ys[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (xs[i] < minX) minX = xs[i]; else if (xs[i] > maxX) maxX = xs[i];
                if (ys[i] < minY) minY = ys[i]; else if (ys[i] > maxY) maxY = ys[i];
            }
            return DekRect.Van(minX, minY, maxX, maxY);
        }

        private static DekRect VierkantRect(DekState g)
        {
            return HoekenRect(g, 0, 0, 1, 1);
        }

        /// <summary>
        /// All four corners are mapped, so a rotated or skewed box still gets bounds that enclose
        /// it.
        /// </summary>
        private static DekRect HoekenRect(DekState g, double x0, double y0, double x1, double y1)
        {
            double[] mx = { g.Px(x0, y0), g.Px(x1, y0), g.Px(x1, y1), g.Px(x0, y1) };
            double[] my = { g.Py(x0, y0), g.Py(x1, y0), g.Py(x1, y1), g.Py(x0, y1) };
            double minX = mx[0], maxX = mx[0], minY = my[0], maxY = my[0];
            for (int i = 1; i < 4; i++)
            {
                if (mx[i] < minX) minX = mx[i]; else if (mx[i] > maxX) maxX = mx[i];
                if (my[i] < minY) minY = my[i]; else if (my[i] > maxY) maxY = my[i];
            }
            return DekRect.Van(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Only the fill alpha ca is read. A missing resource, entry or value, or any exception,
        /// keeps the current alpha.
        /// </summary>
        private double LeesVulAlfa(DekCtx ctx, PdfDict res, string naam, double huidig)
        {
            if (naam == null || res == null) return huidig;
            try
            {
                var egs = ctx.Doc.ResolveDict(res.Get("ExtGState"));
                if (egs == null) return huidig;
                var eg = ctx.Doc.ResolveDict(egs.Get(naam));
                if (eg == null) return huidig;
                var ca = ctx.Doc.Resolve(eg.Get("ca")) as PdfNumber;
                if (ca != null) return ca.Value;
            }
            catch (Exception) { }
            return huidig;
        }

        /// <summary>
        /// Each of the last three numbers must exceed 0.98; earlier numbers are ignored.
        /// </summary>
        private static bool Wit3(List<double> n)
        {
            return n[n.Count - 3] > 0.98 && n[n.Count - 2] > 0.98
                && n[n.Count - 1] > 0.98;
        }
    }

    /// <summary>
    /// Printen: rasteriseren naar de printer via Bitmap/pdfium.
    /// </summary>
    public partial class PDFLibrary
    {
        /// <summary>
        /// Prints pages startPage..endPage, with endPage clamped to the page count and startPage
        /// raised to at least 1. An empty range or invalid printer gives 0, and any exception gives
        /// 0 with error code 9.
        /// </summary>
        public int PrintDocument(string printerName, int startPage, int endPage, int options)
        {
            try
            {
                FlushDrawing(_sel);
                // The document is saved to bytes once, and each printed page is rendered from that
                // copy.
                byte[] pdf = _sel.Doc.SaveVoorWeergave();
                int last = Math.Min(endPage, _sel.Doc.PageCount);
                if (startPage < 1) startPage = 1;
                if (startPage > last) return 0;

                using (var doc = new System.Drawing.Printing.PrintDocument())
                {
                    if (!string.IsNullOrEmpty(printerName))
                        doc.PrinterSettings.PrinterName = printerName;
                    if (!doc.PrinterSettings.IsValid) return 0;
                    doc.DocumentName = string.IsNullOrEmpty(_printTitle)
                        ? "TalbeNia" : _printTitle;
                    int cur = startPage;
                    // The handler prints one page per call and advances the captured cur.
                    // HasMorePages stops the job after the last page.
                    doc.PrintPage += (s, e) =>
                    {
                        using (var bmp = PdfiumRenderer.RenderPage(pdf, cur, 200))
                        {
                            var b = e.MarginBounds;
                            // Fits the bitmap into the margins while keeping its aspect ratio and
                            // centres it. Example: margins 650×900 and bitmap 1700×2200 give scale
                            // 0.382, a 650×841 image and a top offset of 29.
                            double schaal = Math.Min(b.Width / (double)bmp.Width,
                                b.Height / (double)bmp.Height);
                            int bw = (int)(bmp.Width * schaal), bh = (int)(bmp.Height * schaal);
                            int dx = b.Left + (b.Width - bw) / 2, dy = b.Top + (b.Height - bh) / 2;
                            e.Graphics.DrawImage(bmp, dx, dy, bw, bh);
                        }
                        cur++;
                        e.HasMorePages = cur <= last;
                    };
                    doc.Print();
                }
                return 1;
            }
            catch (Exception)
            {
                _lastError = 9;
                return 0;
            }
        }
    }
}
