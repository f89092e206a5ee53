/*
 * Wraps a set of open PDF documents behind an integer-returning API and acts on whichever one is
 * currently selected. Each document lives in a Slot with an ID, its PdfDocument, a 1-based
 * selected page, its own units and origin, and drawing state. Most calls dereference `_sel`, so a
 * document must be selected; the constructor and RemoveDocument create one whenever none would
 * remain. Page edits change the page tree dictionaries directly and then call InvalidatePages so
 * the cached page list is rebuilt. Pending drawing is written with FlushDrawing before saving,
 * merging, normalizing or capturing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalbeNia.Cos;
using System.Drawing.Imaging;

namespace TalbeNia
{
    /// <summary>Vervanging van het PDFLibrary COM-object.</summary>
    public partial class PDFLibrary
    {
        // Eenheden en oorsprong horen bij het geselecteerde document.
        private int _units { get { return _sel != null ? _sel.Units : 0; } set { if (_sel != null) _sel.Units = value; } }
        private int _origin { get { return _sel != null ? _sel.Origin : 0; } set { if (_sel != null) _sel.Origin = value; } }

        private readonly Dictionary<int, Analysis> _analyses = new Dictionary<int, Analysis>();
        private int _nextAnalysis = 1;
        private string _printTitle = "";

        // Documentslots (DocumentID's, meerdere documenten per instantie)
        private readonly List<Slot> _docs = new List<Slot>();
        /// <summary>
        /// Document IDs count up from this fixed start and are never reused within an instance;
        /// GetDocumentID returns 0 for a bad index, so 0 never names a document.
        /// </summary>
        private int _nextId = 0x58000000;

        private int _jpegQuality = 80;
        private double _textSize = 12.0;
        private double _lineWidth = 1.0;
        private int _opacityPct = 100;

        private readonly List<FormField> _formFields = new List<FormField>();
        private readonly List<string> _foundFonts = new List<string>();
        private readonly Dictionary<int, TextBlockList> _textLists = new Dictionary<int, TextBlockList>();
        private int _nextTextList = 1;
        private readonly Dictionary<int, SignProcess> _signProcesses = new Dictionary<int, SignProcess>();
        private int _nextSignProcess = 1;
        public bool SignProcessTimestamp = true;
        public string SignProcessTsaUrl = "http://tsa.certum.pl";

        public PDFLibrary()
        {
            // The per-instance Brotli flag starts from the static default, and NewDocument then
            // guarantees a selected document before any other call.
            OutputPdf20Brotli = StandaardPdf20Brotli;
            NewDocument();
        }

        /// <summary>Constructor met DLL-pad (parameter wordt genegeerd).</summary>
        public PDFLibrary(string dllPath) : this() { }

        // -------- Licentie / bestandsnaam --------

        public int UnlockKey(string licenseKey) { return 1; } // alle functies beschikbaar
        public bool LibraryLoaded() { return true; }
        public string LicenseInfo() { return "TalbeNia"; }
        /// <summary>
        /// `_lastError` is set only by some calls (load, save, merge); others leave the previous
        /// value in place.
        /// </summary>
        public int LastErrorCode() { return _lastError; }
        public int SetDPLRFileName(string fileName) { return 1; } // toleranteer/negeer
        public int SelectRenderer(int rendererId) { return 1; }   // toleranteer/negeer
        /// <summary>
        /// The value is stored without a range check.
        /// </summary>
        public int SetJPEGQuality(int quality) { _jpegQuality = quality; return 1; }
        public int SetPrecision(int precision) { return 1; }
        /// <summary>
        /// Afterwards `_sel` is null, so NewDocument or LoadFromFile must run before calls such as
        /// PageCount or SaveToFile that dereference it.
        /// </summary>
        public int ReleaseLibrary() { _docs.Clear(); _sel = null; return 1; }

        // -------- Kleur- en scheidingshulpen --------

        private static bool Nul4(List<double> n)
        {
            // Tests only the last four entries, so the list needs at least four; each must be
            // below 0.02.
            return n[n.Count - 4] < 0.02 && n[n.Count - 3] < 0.02
                && n[n.Count - 2] < 0.02 && n[n.Count - 1] < 0.02;
        }

        private static bool WitUitSc(List<double> n)
        {
            // One entry counts when above 0.98 and three when all are above 0.98, while four count
            // when all are below 0.02; any other count gives false. Example: {1.0} and {0,0,0,0}
            // pass, {0.5} fails.
            if (n.Count == 1) return n[0] > 0.98;
            if (n.Count == 3) return n[0] > 0.98 && n[1] > 0.98 && n[2] > 0.98;
            return n.Count == 4 && n[0] < 0.02 && n[1] < 0.02 && n[2] < 0.02 && n[3] < 0.02;
        }

        private static bool IsDekWit(byte c)
        {
            return c == 32 || c == 10 || c == 13 || c == 9 || c == 0 || c == 12;
        }

        private static bool IsDekScheiding(byte c)
        {
            // Accepts every byte IsDekWit accepts plus eight further values.
            return IsDekWit(c) || c == 40 || c == 41 || c == 60 || c == 62
                || c == 91 || c == 93 || c == 47 || c == 37;
        }

        // -------- Bestand --------

        public int NewDocument()
        {
            // The new empty document becomes the selection; its ID is returned, unlike
            // LoadFromFile, which returns 1.
            Slot s = new Slot { Id = _nextId++, Doc = PdfDocument.CreateNew(DefaultPageWidth, DefaultPageHeight) };
            _docs.Add(s);
            _sel = s;
            return s.Id;
        }

        /// <summary>
        /// On success the loaded document is added and selected and 1 is returned; its ID is then
        /// read with SelectedDocument.
        /// </summary>
        public int LoadFromFile(string fileName, string password)
        {
            try
            {
                // A null password is passed on as an empty string.
                PdfDocument d = PdfDocument.LoadFile(fileName, password ?? "");
                Slot s = new Slot { Id = _nextId++, Doc = d };
                _docs.Add(s);
                _sel = s;
                _lastError = 0;
                return 1;
            }
            catch (PdfPasswordException) { _lastError = 404; return 0; }
            catch (Exception) { _lastError = 401; return 0; }
        }

        public bool OutputPdf20Brotli { get; set; }

        /// <summary>Procesbrede default: nieuwe instanties starten met deze Brotli-keuze.</summary>
        public static bool StandaardPdf20Brotli { get; set; }

        /// <summary>true als het PDF-bestand een Brotli-filter (/BrotliDecode) bevat.</summary>
        public static bool BestandHeeftBrotli(string fileName)
        {
            // The marker is 13 bytes, and that length drives the overlap kept between reads below.
            byte[] needle = System.Text.Encoding.ASCII.GetBytes("/BrotliDecode");
            try
            {
                using (var fs = File.OpenRead(fileName))
                {
                // Brotli hoort bij PDF 2.0; een oudere versiekop volstaat om te stoppen.
                byte[] head = new byte[8]; int hn = fs.Read(head, 0, 8);
                string hstr = System.Text.Encoding.ASCII.GetString(head, 0, Math.Max(0, hn));
                // A header starting "%PDF-" with any version other than 2 ends the check at once;
                // a file without that header is still scanned.
                if (hstr.StartsWith("%PDF-") && !hstr.StartsWith("%PDF-2")) return false;
                }
                using (var fs = File.OpenRead(fileName))
                {
                // Scans in 64 KiB chunks instead of loading the whole file.
                var buf = new byte[1 << 16];
                int carry = 0;
                while (true)
                {
                    // New data is read after the carried bytes; Read may return fewer bytes than
                    // asked, so `avail` counts what is actually valid.
                    int r = fs.Read(buf, carry, buf.Length - carry);
                    if (r <= 0) return false;
                    int avail = carry + r;
                    for (int i = 0; i + needle.Length <= avail; i++)
                    {
                        int j = 0;
                        while (j < needle.Length && buf[i + j] == needle[j]) j++;
                        if (j == needle.Length) return true;
                    }
                    // The last 12 bytes move to the front so a marker split across two reads is
                    // still found. Example: after a full 65536-byte read, bytes 65524..65535 go to
                    // positions 0..11 and the next read fills from 12. Twelve bytes alone can
                    // never hold the full marker, so no false repeat match arises.
                    carry = needle.Length - 1;
                    if (carry > avail) carry = avail;
                    Buffer.BlockCopy(buf, avail - carry, buf, 0, carry);
                }
                }
            }
            catch (Exception) { return false; }
        }

        public int SaveToFile(string fileName)
        {
            try
            {
                // Pending drawing must be written into the content streams before saving, or it
                // would be lost from the file.
                FlushDrawing(_sel);
                BewaakPdfAClaim();
                // Brotli output is suppressed whenever HeeftPdfAClaim reports true, even if
                // OutputPdf20Brotli is on.
                bool brotli = OutputPdf20Brotli && !HeeftPdfAClaim();
                _sel.Doc.SaveFile(fileName, brotli);
                _lastError = 0;
                return 1;
            }
            catch (Exception ex)
            {
                // With the environment variable set to "1", the full exception is written to
                // standard error; the call still returns 0 with code 403.
                if (Environment.GetEnvironmentVariable("TALBENIA_DIAG") == "1")
                    Console.Error.WriteLine("[diag] SaveToFile: " + ex);
                _lastError = 403;
                return 0;
            }
        }

        public int SelectDocument(int documentId)
        {
            for (int i = 0; i < _docs.Count; i++)
                if (_docs[i].Id == documentId) { _sel = _docs[i]; return 1; }
            return 0;
        }

        public int SelectedDocument() { return _sel.Id; }

        public int GetDocumentID(int index)
        {
            // The index is 1-based in list order; removals shift later documents down by one.
            return (index >= 1 && index <= _docs.Count) ? _docs[index - 1].Id : 0;
        }

        /// <summary>Sluit het gegeven document zonder opslaan.</summary>
        public int RemoveDocument(int documentId)
        {
            for (int i = 0; i < _docs.Count; i++)
            {
                if (_docs[i].Id == documentId)
                {
                    bool was = ReferenceEquals(_docs[i], _sel);
                    _docs.RemoveAt(i);
                    // Removing the only document creates a fresh empty one so `_sel` never becomes
                    // null; removing the selected one selects the first remaining document.
                    if (_docs.Count == 0) NewDocument(); else if (was) _sel = _docs[0];
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>Voegt de pagina's van het gegeven document achteraan het huidige toe
        /// en sluit het brondocument.</summary>
        public int MergeDocument(int documentId)
        {
            Slot src = null;
            foreach (Slot s in _docs) if (s.Id == documentId) src = s;
            // Merging the selected document into itself is refused with 0.
            if (src == null || ReferenceEquals(src, _sel)) return 0;
            try
            {
                // Both sides are flushed so drawing still buffered in either document is part of
                // the copied pages.
                FlushDrawing(src);
                FlushDrawing(_sel);
                AppendSelectedPages(_sel.Doc, src.Doc, AllPageNumbers(src.Doc));
                // The source slot disappears only after the copy succeeded; on failure it stays
                // open and `_lastError` becomes 3.
                _docs.Remove(src);
                _sel.Doc.InvalidatePages();
                return 1;
            }
            catch (Exception) { _lastError = 3; return 0; }
        }

        // -------- Pagina's --------

        public int PageCount() { return _sel.Doc.PageCount; }

        public int SelectPage(int pageNumber)
        {
            // Page numbers are 1-based and must exist in the selected document.
            if (pageNumber < 1 || pageNumber > _sel.Doc.PageCount) return 0;
            _sel.Page = pageNumber;
            return 1;
        }

        public int SelectedPage() { return _sel.Page; }

        private PdfPage Cur()
        {
            List<PdfPage> pages = _sel.Doc.Pages;
            int i = _sel.Page - 1;
            // Returns null when the stored page number no longer falls inside the page list.
            return (i < 0 || i >= pages.Count) ? null : pages[i];
        }

        // punten → weergave-eenheid (0=punten 1=mm 2=duim)
        private double ToUnits(double points)
        {
            // 72 points make an inch and 25.4 mm make an inch; example: 595 pt gives 595 × 25.4 /
            // 72 ≈ 209.9 mm.
            if (_units == 1) return points * 25.4 / 72.0;
            if (_units == 2) return points / 72.0;
            return points;
        }

        private double FromUnits(double v)
        {
            // Inverse of ToUnits; example: 210 mm gives 210 × 72 / 25.4 ≈ 595.3 pt.
            if (_units == 1) return v * 72.0 / 25.4;
            if (_units == 2) return v * 72.0;
            return v;
        }

        public double PageWidth() { PdfPage p = Cur(); return p != null ? ToUnits(p.WidthPoints) : 0; }
        public double PageHeight() { PdfPage p = Cur(); return p != null ? ToUnits(p.HeightPoints) : 0; }

        public int PageRotation()
        {
            PdfPage p = Cur();
            return p != null ? p.Rotate : 0;
        }

        public int RotatePage(int angle)
        {
            PdfPage p = Cur();
            if (p == null) return 0;
            // Folds any integer into 0..359, so -90 becomes 270 and 450 becomes 90; the result
            // replaces the rotation rather than adding to it.
            int a = ((angle % 360) + 360) % 360;
            // Only multiples of 90 are accepted; 45 returns 0 and leaves the page untouched.
            if (a % 90 != 0) return 0;
            p.Dict.Set("Rotate", new PdfNumber(a));
            _sel.Doc.InvalidatePages();
            return 1;
        }

        public int SetPageDimensions(double width, double height)
        {
            PdfPage p = Cur();
            if (p == null) return 0;
            // Width and height are taken in the current units and the box starts at (0,0).
            p.Dict.Set("MediaBox", new PdfArray(0, 0, FromUnits(width), FromUnits(height)));
            // With CropBox removed, the visible area falls back to the new MediaBox as PDF
            // defines.
            p.Dict.Remove("CropBox");
            _sel.Doc.InvalidatePages();
            return 1;
        }

        public int NewPages(int count)
        {
            if (count < 1) return 0;
            PdfDocument d = _sel.Doc;
            PdfPage cur = Cur();
            // New pages copy the current page size, or the default size when no page is selected.
            double w = cur != null ? cur.WidthPoints : DefaultPageWidth;
            double h = cur != null ? cur.HeightPoints : DefaultPageHeight;
            PdfDict cat = d.Catalog;
            if (cat == null) return 0;
            PdfObject pagesObj = cat.Get("Pages");
            PdfDict pages = d.ResolveDict(pagesObj);
            if (pages == null) return 0;
            PdfArray kids = d.Resolve(pages.Get("Kids")) as PdfArray;
            if (kids == null) return 0;
            // The new pages are appended at the end, so the first of them gets number PageCount +
            // 1.
            int inserted = d.PageCount + 1; // eerste nieuwe pagina
            for (int i = 0; i < count; i++)
            {
                PdfDict page = new PdfDict();
                page.Set("Type", new PdfName("Page"));
                page.Set("MediaBox", new PdfArray(0, 0, w, h));
                page.Set("Resources", new PdfDict());
                // Parent takes the Pages entry exactly as the catalog holds it, and the page is
                // placed in the root Kids array, not in a deeper node.
                page.Set("Parent", pagesObj);
                kids.Items.Add(new PdfRef(d.AddObject(page), 0));
            }
            // Count is raised on the root and on any ancestors so the tree totals match the added
            // Kids.
            BumpCount(d, pages, count);
            d.InvalidatePages();
            // Example: with 3 pages, NewPages(2) adds pages 4 and 5, selects page 4 and returns 5.
            _sel.Page = inserted;
            return d.PageCount;
        }

        public int NewPage() { return NewPages(1); }

        public int DeletePages(int startPage, int pageCount)
        {
            PdfDocument d = _sel.Doc;
            int n = d.PageCount;
            if (startPage < 1 || pageCount < 1 || startPage > n) return 0;
            // Deletes from the last page to the first so lower page numbers still point at the
            // same pages. Example: with 5 pages, DeletePages(4, 10) clamps the end to 5 and
            // deletes pages 5 then 4.
            for (int i = Math.Min(n, startPage + pageCount - 1); i >= startPage; i--)
            {
                PdfPage page = d.Pages[i - 1];
                // Each page is unlinked from its own parent, which need not be the root node.
                PdfDict parent = d.ResolveDict(page.Dict.Get("Parent"));
                // A missing parent or Kids array ends the call with 0, but pages deleted earlier
                // in the loop stay deleted.
                if (parent == null) return 0;
                PdfArray kids = d.Resolve(parent.Get("Kids")) as PdfArray;
                if (kids == null) return 0;
                for (int k = 0; k < kids.Count; k++)
                {
                    PdfRef r = kids[k] as PdfRef;
                    if (r != null && r.Num == page.ObjNum) { kids.Items.RemoveAt(k); break; }
                }
                BumpCount(d, parent, -1);
                // The page cache must be rebuilt each round because the next round reads `d.Pages`
                // by number.
                d.InvalidatePages();
            }
            // The selection is clamped to the new last page, and it stays at 1 even when no page
            // is left.
            if (_sel.Page > d.PageCount) _sel.Page = Math.Max(1, d.PageCount);
            return d.PageCount;
        }

        internal static void BumpCount(PdfDocument doc, PdfDict node, int delta)
        {
            int guard = 0;
            // Walks up the Parent chain, adding delta to each Count; the 64-step limit stops a
            // cyclic Parent chain from looping forever.
            while (node != null && guard++ < 64)
            {
                node.Set("Count", new PdfNumber(node.IntValue("Count", 0) + delta));
                node = doc.ResolveDict(node.Get("Parent"));
            }
        }

        // -------- Kerngegevens --------

        public int SetInformation(int key, string newValue)
        {
            // Key 0 is excluded, so only entries 1 to InfoKeys.Length − 1 can be written; the
            // value goes into the dictionary from EnsureInfo.
            if (key < 1 || key >= InfoKeys.Length) return 0;
            _sel.Doc.EnsureInfo().Set(InfoKeys[key], new PdfString(newValue));
            return 1;
        }

        public string GetInformation(int key)
        {
            // Key 0 always reports the fixed string "1.7", whatever the document contains.
            if (key == 0) return "1.7"; // PDFVersion
            if (key < 1 || key >= InfoKeys.Length) return "";
            PdfDict info = _sel.Doc.ResolveDict(_sel.Doc.Trailer.Get("Info"));
            if (info == null) return "";
            PdfString s = _sel.Doc.Resolve(info.Get(InfoKeys[key])) as PdfString;
            // A missing Info dictionary, a missing entry or a non-string value all give an empty
            // string.
            return s != null ? s.Text : "";
        }

        // -------- Weergave --------

        public int SetMeasurementUnits(int units)
        {
            // 0, 1 and 2 match the unit choices handled in ToUnits and FromUnits; other values
            // return 0.
            if (units < 0 || units > 2) return 0;
            _units = units;
            return 1;
        }

        public int SetOrigin(int origin)
        {
            if (origin < 0 || origin > 1) return 0;
            _origin = origin;
            return 1;
        }

        public int GetOrigin() { return _origin; }

        // -------- Contentstream / paginaoverschrijving --------

        public int ContentStreamCount()
        {
            PdfPage p = Cur();
            if (p == null) return 0;
            PdfObject c = _sel.Doc.Resolve(p.Dict.Get("Contents"));
            // Contents may be an array of streams or one stream; anything else, including a
            // missing entry, counts as 0.
            if (c is PdfArray) return ((PdfArray)c).Count;
            if (c is PdfStream) return 1;
            return 0;
        }

        public int NewContentStream()
        {
            PdfPage p = Cur();
            if (p == null || p.ObjNum == 0) return 0; // paginasjabloon heeft geen eigen stream
            PageDraw d = PageDrawOf(p);
            // EnsureWrapped runs before the new stream is added, so the new stream comes after
            // anything EnsureWrapped places in the array.
            EnsureWrapped(p, d);
            PdfArray arr = ContentsArray(p);
            PdfStream s = new PdfStream(new PdfDict(), new byte[0]);
            arr.Add(new PdfRef(_sel.Doc.AddObject(s), 0));
            d.Active = s;
            // The new empty stream becomes the active drawing target, and its 1-based position is
            // returned.
            return arr.Count;
        }

        public int SelectContentStream(int newIndex)
        {
            PdfPage p = Cur();
            if (p == null || p.ObjNum == 0) return 0;
            PageDraw d = PageDrawOf(p);
            // An index of 0 or below clears the active stream instead of failing.
            if (newIndex <= 0) { d.Active = null; return 1; }
            PdfArray arr = ContentsArray(p);
            if (newIndex > arr.Count) return 0;
            PdfStream s = _sel.Doc.Resolve(arr[newIndex - 1]) as PdfStream;
            if (s == null) return 0;
            d.Active = s;
            StreamBuf b = BufOf(d, s);
            // The stored content is decoded once into Prefix, only while the buffer is still
            // empty, so later drawing is appended after the existing operators rather than
            // replacing them.
            if (b.Prefix.Length == 0 && b.Sb.Length == 0 && s.Raw.Length != 0)
            {
                try { b.Prefix = s.GetDecoded(_sel.Doc.Resolve); }
                catch (Exception) { b.Prefix = s.Raw; }
            }
            return 1;
        }

        public int MoveContentStream(int fromPosition, int toPosition)
        {
            PdfPage p = Cur();
            if (p == null) return 0;
            PdfArray arr = ContentsArray(p);
            if (fromPosition < 1 || fromPosition > arr.Count || toPosition < 1 || toPosition > arr.Count) return 0;
            PdfObject o = arr[fromPosition - 1];
            // `toPosition` counts in the list after removal; example: [A,B,C] moved from 1 to 3
            // becomes [B,C,A].
            arr.Items.RemoveAt(fromPosition - 1);
            arr.Items.Insert(toPosition - 1, o);
            return 1;
        }

        public byte[] GetContentStreamToString()
        {
            PdfPage p = Cur();
            if (p == null) return new byte[0];
            PageDraw d = PageDrawOf(p);
            if (d.Active == null) return new byte[0];
            StreamBuf b = BufOf(d, d.Active);
            // Latin-1 turns each character of the builder into one byte, so the text maps back
            // byte for byte behind the prefix.
            byte[] sl = PdfText.Latin1.GetBytes(b.Sb.ToString());
            byte[] o = new byte[b.Prefix.Length + sl.Length];
            Array.Copy(b.Prefix, 0, o, 0, b.Prefix.Length);
            Array.Copy(sl, 0, o, b.Prefix.Length, sl.Length);
            return o;
        }

        public int SetContentStreamFromString(byte[] source)
        {
            PdfPage p = Cur();
            if (p == null || source == null) return 0;
            PageDraw d = PageDrawOf(p);
            // Fails with 0 only when there is neither an active stream nor a buffer from Buf.
            if (d.Active == null && Buf() == null) return 0;
            StreamBuf b = BufOf(d, d.Active);
            // The given bytes replace the whole content, and the text builder is emptied so no
            // older drawing is added after them.
            b.Prefix = source; b.Sb.Length = 0;
            return 1;
        }

        /// <summary>
        /// Both calls report success without changing the document.
        /// </summary>
        public int CompressContent() { return 1; }

        public int CompressImages(int compress) { return 1; }

        /// <summary>Compacteert de beelden van het geselecteerde document volgens het compress-niveau.</summary>
        public int CompacteerBeelden(int compress)
        {
            // A level of 0 or below, or no selected document, returns 1 without doing anything.
            if (compress <= 0 || _sel == null) return 1;
            // On an exception, 0 is returned and LaatsteBeeldCompactie keeps its earlier value.
            try { LaatsteBeeldCompactie = BeeldCompactie.Compacteer(_sel.Doc, compress); return 1; }
            catch (Exception) { return 0; }
        }

        public BeeldCompactie.Resultaat LaatsteBeeldCompactie { get; private set; }

        /// <summary>Lettertype-compactie (niveau 1=veilig, 2 of hoger=agressief). Wijzigt het document.</summary>
        public int CompressFonts(int compress)
        {
            // Only 0 skips the work; any level of 2 or more selects the aggressive mode, and
            // negative levels run the non-aggressive one.
            if (compress == 0 || _sel == null) return 1;
            try { LaatsteFontCompactie = FontCompactie.Compacteer(_sel.Doc, compress >= 2); return 1; }
            catch (Exception) { return 0; }
        }

        public FontCompactie.Resultaat LaatsteFontCompactie { get; private set; }

        /// <summary>Tekstkoppeling herstellen (unicodeHerstel).</summary>
        public int HerstelTekstkoppeling()
        {
            if (_sel == null) return 0;
            // The result is kept in LaatsteUnicodeHerstel; a failure returns 0 and leaves the
            // earlier result in place.
            try { LaatsteUnicodeHerstel = TalbeNia.UnicodeHerstel.Herstel(_sel.Doc); return 1; }
            catch (Exception) { return 0; }
        }

        public TalbeNia.UnicodeHerstel.Resultaat LaatsteUnicodeHerstel { get; private set; }

        public int NormalizePage(int normalizeOptions)
        {
            PdfPage page = Cur();
            if (page == null) return 0;
            PdfDocument doc = _sel.Doc;
            double x0 = page.MediaBox.NumAt(0), y0 = page.MediaBox.NumAt(1);
            double x1 = page.MediaBox.NumAt(2), y1 = page.MediaBox.NumAt(3);
            // W and H are the MediaBox sides, so a reversed box such as [612 792 0 0] still gives
            // positive sizes.
            double W = Math.Abs(x1 - x0), H = Math.Abs(y1 - y0);
            int rot = page.Rotate;
            // A page with no rotation and a box that already starts at (0,0) needs no change.
            if (rot == 0 && x0 == 0 && y0 == 0) return 1; // al genormaliseerd
            FlushDrawing(_sel);
            PageDraw pd = PageDrawOf(page);
            pd.Active = null;
            // Drawing is flushed first and all buffers are dropped, because the content array is
            // about to change under them.
            pd.Bufs.Clear();
            PdfArray parts = ContentsArray(page);
            if (parts.Count > 0)
            {
                // Rotatiematrix volgens /Rotate; de MediaBox-verschuiving brengt
                // het beginpunt naar (0,0).
                double a, b, c, d, e, f;
                // Any other value, including 0, uses the identity matrix, so only the box shift
                // applies.
                switch (rot)
                {
                    // For 90 the matrix maps (x,y) to (y, W − x); example: MediaBox [0 0 612 792]
                    // gives W=612, so (612,0) lands at (0,0) and (0,0) at (0,612).
                    case 90: a = 0; b = -1; c = 1; d = 0; e = 0; f = W; break;
                    case 180: a = -1; b = 0; c = 0; d = -1; e = W; f = H; break;
                    case 270: a = 0; b = 1; c = -1; d = 0; e = H; f = 0; break;
                    default: a = 1; b = 0; c = 0; d = 1; e = 0; f = 0; break;
                }
                // The shift cm comes after the rotation cm, so points are first moved by (−x0,−y0)
                // and then rotated.
                string pre = "q\n" + N(a) + " " + N(b) + " " + N(c) + " " + N(d) + " "
                             + N(e) + " " + N(f) + " cm\n"
                             + "1 0 0 1 " + N(-x0) + " " + N(-y0) + " cm\n";
                PdfStream pre_s = PdfStream.FromPlain(new PdfDict(), System.Text.Encoding.ASCII.GetBytes(pre), true);
                PdfStream post_s = PdfStream.FromPlain(new PdfDict(), System.Text.Encoding.ASCII.GetBytes("\nQ\n"), true);
                // The q stream goes first and the Q stream last, so the added transform covers
                // every original stream and ends with them.
                parts.Items.Insert(0, new PdfRef(doc.AddObject(pre_s), 0));
                parts.Add(new PdfRef(doc.AddObject(post_s), 0));
            }
            bool quarter = rot == 90 || rot == 270;
            // For quarter turns the sides swap; example: 612×792 rotated 90 becomes a MediaBox of
            // [0 0 792 612].
            page.Dict.Set("MediaBox", new PdfArray(0, 0, quarter ? H : W, quarter ? W : H));
            page.Dict.Remove("Rotate");
            // The other boxes are removed because they are in the old coordinate system.
            page.Dict.Remove("CropBox"); page.Dict.Remove("TrimBox");
            page.Dict.Remove("ArtBox"); page.Dict.Remove("BleedBox");
            // Marks the page as already wrapped by the q/Q streams added here.
            pd.Wrapped = true;
            doc.InvalidatePages();
            return 1;
        }

        // -------- Capturen / plaatsen (pagina als formulier-xobject) --------

        public int CapturePage(int page)
        {
            PdfDocument doc = _sel.Doc;
            if (page < 1 || page > doc.PageCount) return 0;
            FlushDrawing(_sel);
            PdfPage p = doc.Pages[page - 1];
            // The page content is read after FlushDrawing, so pending drawing on it becomes part
            // of the form.
            byte[] content = doc.PageContentBytes(p.Dict);
            PdfDict fd = new PdfDict();
            fd.Set("Type", new PdfName("XObject"));
            fd.Set("Subtype", new PdfName("Form"));
            // The form's BBox copies the MediaBox, so TekenCapture can scale it from the box's
            // origin.
            fd.Set("BBox", new PdfArray(p.MediaBox.NumAt(0), p.MediaBox.NumAt(1), p.MediaBox.NumAt(2), p.MediaBox.NumAt(3)));
            // The page's own Resources entry is preferred; otherwise the Resources value from
            // PdfPage is used.
            PdfObject res = p.Dict.Get("Resources") ?? p.Resources;
            if (res != null) fd.Set("Resources", res);
            PdfStream fs = PdfStream.FromPlain(fd, content, true);
            int num = doc.AddObject(fs);
            // Capture IDs are 1-based positions within this document's capture list.
            CapRes cr = new CapRes { Id = _sel.Draw.Captured.Count + 1, ObjNum = num,
                                     WidthPt = p.WidthPoints, HeightPt = p.HeightPoints };
            _sel.Draw.Captured.Add(cr);
            // Capturen verwijdert de bronpagina uit het document.
            int keep = _sel.Page;
            _sel.Page = page;
            DeletePages(page, 1);
            // The previous page number is restored, clamped to the shorter document; example: page
            // 3 selected in a 3-page document, capturing page 1 leaves page 2 selected.
            _sel.Page = Math.Min(keep, Math.Max(1, doc.PageCount));
            return cr.Id;
        }

        public int MarkeerCaptureAlsBriefpapier(int captureID)
        {
            foreach (CapRes cr in _sel.Draw.Captured)
            {
                if (cr.Id != captureID) continue;
                PdfStream fs = _sel.Doc.Resolve(new PdfRef(cr.ObjNum, 0)) as PdfStream;
                if (fs == null) return 0;
                // Marks the form stream with a custom name key; 0 is returned for an unknown ID or
                // when the object is not a stream.
                fs.Dict.Set("EvrizaRol", new PdfName("Briefpapier"));
                return 1;
            }
            return 0;
        }

        public int DrawCapturedPage(int captureID, double left, double top,
                                    double width, double height)
        {
            return TekenCapture(captureID, left, top, width, height, false);
        }

        public int TekenCaptureInVerhouding(int captureID, double left, double top,
                                            double width, double height)
        {
            return TekenCapture(captureID, left, top, width, height, true);
        }

        private int TekenCapture(int captureID, double left, double top, double width,
                                 double height, bool inVerhouding)
        {
            CapRes cr = null;
            foreach (CapRes x in _sel.Draw.Captured)
                if (x.Id == captureID) cr = x;
            StringBuilder sb = Buf();
            if (cr == null || sb == null) return 0;
            // The target size is turned into points, and y0 is the bottom edge: top minus height.
            double wpt = FromUnits(width), hpt = FromUnits(height);
            double x0 = Xpt(left), y0 = Ypt(top) - hpt;
            PdfPage page = Cur();
            PdfDocument doc = _sel.Doc;
            PdfStream fs = doc.Resolve(new PdfRef(cr.ObjNum, 0)) as PdfStream;
            // The captured page size is used unless the stream carries a 4-entry BBox.
            double bx = 0, by = 0, bw = cr.WidthPt, bh = cr.HeightPt;
            if (fs != null)
            {
                PdfArray bb = doc.Resolve(fs.Dict.Get("BBox")) as PdfArray;
                if (bb != null && bb.Count == 4)
                {
                    bx = bb.NumAt(0); by = bb.NumAt(1);
                    bw = Math.Abs(bb.NumAt(2) - bb.NumAt(0));
                    bh = Math.Abs(bb.NumAt(3) - bb.NumAt(1));
                }
            }
            if (bw <= 0 || bh <= 0) return 0;
            double sx = wpt / bw, sy = hpt / bh;
            // Proportional mode uses the smaller scale and centers the result, but only when the
            // scales differ by more than 1% of the smaller one. Example: BBox 595×842 into 300×300
            // pt gives sx≈0.504, sy≈0.356; m≈0.356, drawn width ≈212, so x0 moves by ≈44.
            if (inVerhouding && Math.Abs(sx - sy) > 0.01 * Math.Min(sx, sy))
            {
                double m = Math.Min(sx, sy);
                x0 += (wpt - bw * m) / 2; y0 += (hpt - bh * m) / 2;
                sx = sy = m;
            }
            // The resource name is derived from the object number, so repeated draws of one
            // capture share the same name.
            string rn = EnsurePageResource("XObject", "FBcp" + cr.ObjNum, new PdfRef(cr.ObjNum, 0));
            OpenGraphics(sb);
            sb.Append(N(sx)).Append(" 0 0 ").Append(N(sy)).Append(' ')
                .Append(N(x0 - bx * sx)).Append(' ').Append(N(y0 - by * sy))
                .Append(" cm\n/").Append(rn).Append(" Do\nQ\n");
            return 1;
        }

        public int SetPageBox(int boxType, double left, double top, double width, double height)
        {
            PdfPage page = Cur();
            if (page == null || boxType < 0 || boxType > 4) return 0;
            string[] keys = { "MediaBox", "CropBox", "TrimBox", "ArtBox", "BleedBox" };
            double x0 = FromUnits(left), y0 = FromUnits(top);
            double wd = FromUnits(width), ht = FromUnits(height);
            // `top` is the upper edge, and the lower edge is top minus height, clamped at 0.
            // Example in points: left 0, top 792, width 612, height 792 gives [0 0 612 792]. The
            // origin setting is not consulted here.
            page.Dict.Set(keys[boxType], new PdfArray(x0, y0 - ht < 0 ? 0 : y0 - ht, x0 + wd, y0));
            _sel.Doc.InvalidatePages();
            return 1;
        }

        private static PdfObject CopyGraph(PdfDocument src, PdfObject o,
                                           PdfDocument dst, Dictionary<int, int> map)
        {
            if (o == null) return PdfNull.Instance;
            PdfRef r = o as PdfRef;
            if (r != null)
            {
                int m;
                // An object already copied is referenced through the map, so shared objects are
                // copied only once.
                if (map.TryGetValue(r.Num, out m)) return new PdfRef(m, 0);
                PdfObject raw;
                // A reference to a missing source object becomes null in the copy.
                if (!src.Objects.TryGetValue(r.Num, out raw)) return PdfNull.Instance;
                // The target number is reserved and mapped before recursion, so cycles resolve to
                // the reserved number instead of recursing forever.
                int nn = dst.AddObject(PdfNull.Instance);
                map[r.Num] = nn;
                dst.Objects[nn] = CopyGraph(src, raw, dst, map);
                return new PdfRef(nn, 0);
            }
            PdfDict d = o as PdfDict;
            if (d != null) return CopyDict(src, d, dst, map);
            PdfStream s = o as PdfStream;
            // Stream bytes keep their stored encoding; only the dictionary is copied deeply.
            if (s != null) return new PdfStream(CopyDict(src, s.Dict, dst, map), s.Raw);
            PdfArray a = o as PdfArray;
            if (a != null)
            {
                PdfArray na = new PdfArray();
                foreach (PdfObject it in a.Items) na.Add(CopyGraph(src, it, dst, map));
                return na;
            }
            // Plain values such as numbers, names and strings are returned as the same instance.
            return o;
        }

        private static PdfDict CopyDict(PdfDocument src, PdfDict d, PdfDocument dst,
                                        Dictionary<int, int> map)
        {
            PdfDict nd = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in d.Items)
            {
                if (kv.Key == "Parent") continue; // de nieuwe paginaboom zet Parent zelf
                if (kv.Key == "P" && kv.Value is PdfRef)
                {
                    PdfDict pd = src.ResolveDict(kv.Value);
                    // Copying this reference would pull the source page object into the target
                    // through CopyGraph.
                    if (pd != null && pd.NameValue("Type") == "Page") continue; // verwijzing naar bronpagina niet meekopiëren
                }
                nd.Set(kv.Key, CopyGraph(src, kv.Value, dst, map));
            }
            return nd;
        }
    }
}
