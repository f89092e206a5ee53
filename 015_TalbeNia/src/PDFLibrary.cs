/*
 * Turns drawing calls into PDF content. It keeps the current text size, colours, line width,
 * spacing, underline and transparency, registers standard and TrueType fonts as document objects,
 * and writes text, lines, boxes, circles and shapes as content-stream operators for the current
 * page of the selected slot. Coordinates pass through FromUnits and, for origin 1, are flipped
 * from the top of the page. The first drawing call on a page wraps that page's existing content in
 * q/Q and appends a new stream, and the operators for that stream collect in a StringBuilder.
 * FlushDrawing later builds TrueType subsets from the characters recorded by Onthoud and writes
 * every buffer, compressed, into its stream. Text is encoded as WinAnsi bytes, which drive width
 * measurement, string output and subset recording alike.
 */
using System.IO;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// The PDF drawing library. All coordinates the caller passes are in
    /// "eenheden"; they are converted to PDF points by the active document's
    /// units and origin.
    /// </summary>
    public partial class PDFLibrary
    {
        // ---------- helpers ----------
        private static string N(double v)
        {
            // Rounds to four decimals and formats with the invariant culture, so content-stream
            // numbers always use a dot and drop trailing zeros; for example 12.50004 becomes
            // "12.5" and 3.0 becomes "3".
            return System.Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }

        // -------------------------------------------------------------------
        // Tekstopties
        // -------------------------------------------------------------------

        public int SetTextSize(double textSize)
        {
            // A zero or negative size is refused with 0 and the previous size stays in force; the
            // size is used as points, since it goes straight into Tf and is multiplied into glyph
            // widths.
            if (textSize <= 0) return 0;
            _textSize = textSize;
            return 1;
        }

        /// <summary>
        /// Components are stored unchanged and later written as rg or RG operands, so they are
        /// expected in the PDF range 0 to 1.
        /// </summary>
        public int SetTextColor(double red, double green, double blue)
        { _tcR = red; _tcG = green; _tcB = blue; return 1; }

        public int SetLineColor(double red, double green, double blue)
        { _lcR = red; _lcG = green; _lcB = blue; return 1; }

        public int SetFillColor(double red, double green, double blue)
        { _fcR = red; _fcG = green; _fcB = blue; return 1; }

        public int SetLineWidth(double lineWidth)
        { _lineWidth = lineWidth; return 1; }

        /// <summary>
        /// The spacing is converted to points now and stored as such; DrawTextInternal writes it as
        /// the Tc operand only when it is not zero.
        /// </summary>
        public int SetTextSpacing(double spacing)
        { _textSpacingPt = FromUnits(spacing); return 1; }

        public int SetTextUnderline(int underline)
        { _underline = underline != 0; return 1; }

        public int SetTransparency(int transparency)
        {
            // Clamped to 0..100 and stored inverted as opacity: transparency 30 gives _opacityPct
            // 70, which OpenGraphics later writes as alpha 0.7.
            if (transparency < 0) transparency = 0;
            if (transparency > 100) transparency = 100;
            _opacityPct = 100 - transparency;   // transparantie: 0 dekkend, 100 onzichtbaar
            return 1;
        }

        // -------------------------------------------------------------------
        // Lettertypes
        // -------------------------------------------------------------------

        public int AddStandardFont(int standardFontID)
        {
            // Only indexes 0 to 13 of StdFontMetrics.BaseNames are accepted; anything else returns
            // 0, which is never a valid font id because ids start at 1.
            if (standardFontID < 0 || standardFontID > 13) return 0;
            var dict = new PdfDict();
            dict.Set("Type", new PdfName("Font"));
            dict.Set("Subtype", new PdfName("Type1"));
            dict.Set("BaseFont", new PdfName(StdFontMetrics.BaseNames[standardFontID]));
            // Indexes 12 and 13 get no Encoding entry and so use the font's built-in encoding.
            if (standardFontID < 12)
                dict.Set("Encoding", new PdfName("WinAnsiEncoding"));
            // The font dictionary becomes an indirect object; the text methods later name the page
            // resource "FB" plus this object number.
            int num = _sel.Doc.AddObject(dict);
            var res = new DocDraw.FontRes
            {
                Id = _sel.Draw.Fonts.Count + 1,
                StdId = standardFontID,
                ObjNum = num,
                Name = StdFontMetrics.BaseNames[standardFontID]
            };
            // Ids are the list position plus one, since fonts are only appended; the new font also
            // becomes the selected one.
            _sel.Draw.Fonts.Add(res);
            _sel.Draw.SelectedFont = res.Id;
            return res.Id;
        }

        /// <summary>
        /// Voegt een TrueType-lettertype op naam toe. Wordt het niet gevonden,
        /// dan wordt het best passende standaardlettertype gebruikt.
        /// </summary>
        public int AddTrueTypeFont(string fontName, int embed)
        {
            // When no font data is found by name, a standard font is chosen from words in the name
            // instead, so an unknown name still yields a font id.
            byte[] data = TrueTypeFont.FindByName(fontName);
            if (data == null)
                return AddStandardFont(GuessStandard(fontName));
            return EmbedTrueType(TrueTypeFont.Load(data), embed != 0);
        }

        public int AddTrueTypeFontFromFile(string fileName)
        {
            try
            {
                // Any exception from reading or parsing the file, such as a missing file, ends in
                // 0. This path always embeds, and unlike EmbedTrueType it returns 0 for a CFF font
                // instead of falling back to a standard font.
                var t = TrueTypeFont.Load(File.ReadAllBytes(fileName));
                if (t.IsCff) return 0; // OpenType-CFF wordt niet ondersteund.
                return EmbedTrueType(t, true);
            }
            catch { return 0; }
        }

        /// <summary>
        /// Kiest het best passende standaardlettertype bij een lettertypenaam.
        /// </summary>
        internal static int GuessStandard(string name)
        {
            // Null counts as an empty name. The checks run in order, so "courier" and "mono" win
            // over serif words, and "sans-serif" contains "serif" and lands in the 8 to 11 group.
            // Traces: "MyFont Bold Italic" gives 6, "Courier Bold" gives 1, null gives 4.
            string n = (name ?? "").ToLowerInvariant();
            bool bold = n.Contains("bold");
            bool italic = n.Contains("italic") || n.Contains("oblique");
            if (n.Contains("courier") || n.Contains("mono"))
                return bold ? (italic ? 2 : 1) : (italic ? 3 : 0);
            if (n.Contains("times") || n.Contains("serif") || n.Contains("georgia") || n.Contains("roman"))
                return bold ? (italic ? 11 : 9) : (italic ? 10 : 8);
            return bold ? (italic ? 6 : 5) : (italic ? 7 : 4);
        }

        private int EmbedTrueType(TrueTypeFont t, bool embed)
        {
            // A CFF font falls back to a standard font picked from its family name.
            if (t.IsCff)
                return AddStandardFont(GuessStandard(t.FamilyName));
            var doc = _sel.Doc;

            // One rounded width for each WinAnsi code from 32 to 255, 224 entries in all, matching
            // FirstChar and LastChar below; WinAnsiWidths is indexed from code 32.
            var widths = new PdfArray();
            for (int c = 32; c < 256; c++)
                widths.Add(new PdfNumber((int)System.Math.Round(t.WinAnsiWidths[c - 32])));
            int widthsNum = doc.AddObject(widths);

            var descriptor = new PdfDict();
            descriptor.Set("Type", new PdfName("FontDescriptor"));
            descriptor.Set("FontName", new PdfName(t.PostScriptName));
            descriptor.Set("Flags", new PdfNumber(t.Flags));
            descriptor.Set("FontBBox", new PdfArray(new double[]
            {
                t.FontBBox[0], t.FontBBox[1], t.FontBBox[2], t.FontBBox[3]
            }));
            descriptor.Set("ItalicAngle", new PdfNumber(t.ItalicAngle));
            descriptor.Set("Ascent", new PdfNumber(t.Ascent));
            descriptor.Set("Descent", new PdfNumber(t.Descent));
            descriptor.Set("CapHeight", new PdfNumber(t.CapHeight));
            descriptor.Set("StemV", new PdfNumber(t.StemV));

            // fileNum stays 0 when not embedding, which leaves the descriptor without FontFile2
            // and turns off subsetting for this font.
            int fileNum = 0;
            if (embed)
            {
                var fileDict = new PdfDict();
                // Length1 is the uncompressed length of the font program, set before the stream is
                // Flate-compressed.
                fileDict.Set("Length1", new PdfNumber(t.Data.Length));
                var file = PdfStream.FromPlain(fileDict, t.Data, flate: true);
                fileNum = doc.AddObject(file);
                descriptor.Set("FontFile2", new PdfRef(fileNum, 0));
            }
            int descrNum = doc.AddObject(descriptor);

            var fontDict = new PdfDict();
            fontDict.Set("Type", new PdfName("Font"));
            fontDict.Set("Subtype", new PdfName("TrueType"));
            fontDict.Set("BaseFont", new PdfName(t.PostScriptName));
            fontDict.Set("FirstChar", new PdfNumber(32));
            fontDict.Set("LastChar", new PdfNumber(255));
            fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
            fontDict.Set("Widths", new PdfRef(widthsNum, 0));
            fontDict.Set("FontDescriptor", new PdfRef(descrNum, 0));
            int fontNum = doc.AddObject(fontDict);

            // Height holds (Ascent - Descent) / 1000, which GetTextHeight multiplies by the text
            // size. Ttf is kept only for an embedded font whose Flags lack the Symbolic bit (value
            // 4), and only then does MaakDeelsets swap in a subset. DeelsetVerouderd starts true
            // so the first flush subsets. FontDict, Descriptor and FontFileNum are kept so that
            // subset can be installed in place.
            var res = new DocDraw.FontRes
            {
                Id = _sel.Draw.Fonts.Count + 1,
                StdId = -1,
                ObjNum = fontNum,
                Name = t.PostScriptName,
                Widths = t.WinAnsiWidths,
                Height = (t.Ascent - t.Descent) / 1000.0,
                Ttf = fileNum != 0 && (t.Flags & 4) == 0 ? t : null, // deelset: alleen voor niet-symbolisch
                FontDict = fontDict,
                Descriptor = descriptor,
                FontFileNum = fileNum,
                DeelsetVerouderd = fileNum != 0
            };
            _sel.Draw.Fonts.Add(res);
            _sel.Draw.SelectedFont = res.Id;
            return res.Id;
        }

        public int SelectFont(int fontID)
        {
            // Ids of 100000 and up address _foundFonts with a one-based index, so 100001 is its
            // first entry. Selecting one only sets the name FontName reports; CurFont and all
            // drawing keep using SelectedFont.
            if (fontID >= 100000)
            {
                int index = fontID - 100000;
                if (index >= 1 && index <= _foundFonts.Count)
                {
                    _foundSelected = _foundFonts[index - 1];
                    return 1;
                }
                return 0;
            }
            // A normal id clears the found-font choice first, even when the id turns out not to
            // exist and 0 is returned.
            _foundSelected = null;
            foreach (var f in _sel.Draw.Fonts)
                if (f.Id == fontID)
                {
                    _sel.Draw.SelectedFont = fontID;
                    return 1;
                }
            return 0;
        }

        /// <summary>
        /// Geeft de naam van het geselecteerde lettertype.
        /// </summary>
        public string FontName()
        {
            // A chosen found font's name wins. Otherwise the current font's stored name is used,
            // falling back to its standard base name, or "Font" for a font with no standard index.
            if (_foundSelected != null)
                return _foundSelected;
            var f = CurFont();
            string n = f.Name;
            if (n == null)
            {
                if (f.StdId < 0) return "Font";
                n = StdFontMetrics.BaseNames[f.StdId];
            }
            return n;
        }

        private DocDraw.FontRes CurFont()
        {
            var draw = _sel.Draw;
            // With no font selected, or a selected id not in the list, a standard font at index 4
            // is added, selected by AddStandardFont and returned. Every drawing call therefore has
            // a font, at the cost of a new document object.
            if (draw.SelectedFont != 0)
                foreach (var f in draw.Fonts)
                    if (f.Id == draw.SelectedFont)
                        return f;
            AddStandardFont(4);
            return draw.Fonts[draw.Fonts.Count - 1];
        }

        // -------------------------------------------------------------------
        // Lettermetingen
        // -------------------------------------------------------------------

        /// <summary>
        /// Geeft de breedte van het teken in het huidige lettertype, uitgedrukt
        /// in 1/1000 van de lettergrootte.
        /// </summary>
        /// <param name="charCode">Tekencode 32-255 in WinAnsiEncoding (Windows Latin 1).</param>
        /// <returns>Tekenbreedte; 0 als de code buiten 32-255 valt.</returns>
        public int CharWidth(int charCode)
        {
            // Codes outside 32..255 give 0. A TrueType width of 556.4 is returned as 556; standard
            // fonts read their integer table for StdId.
            if (charCode < 32 || charCode > 255) return 0;
            var f = CurFont();
            if (f.Widths != null) return (int)System.Math.Round(f.Widths[charCode - 32]);
            return StdFontMetrics.Widths[f.StdId][charCode - 32];
        }

        private double GlyphWidth(DocDraw.FontRes f, byte b)
        {
            // Bytes below 32 have no width entry and count as 0, so control characters in measured
            // text add nothing.
            if (b < 32) return 0;
            if (f.Widths != null) return f.Widths[b - 32];
            return StdFontMetrics.Widths[f.StdId][b - 32];
        }

        public double GetTextWidth(string text)
        {
            // Null or empty text returns 0 without calling CurFont, so no default font is added
            // for it.
            if (string.IsNullOrEmpty(text)) return 0;
            return ToUnits(WidthPt(text, CurFont()));
        }

        public double GetTextHeight()
        {
            var f = CurFont();
            /* Hoogte van het lettertype bij de huidige tekstgrootte. */
            double hPt;
            // Example: a TrueType font with Ascent 900 and Descent -200 has Height 1.1, so size 10
            // gives 11 points before conversion back to units; standard fonts use their
            // bounding-box height from StdFontMetrics.
            if (f.Widths != null)
                hPt = f.Height * 1000 / 1000.0 * _textSize;
            else
                hPt = StdFontMetrics.BBoxHeight[f.StdId] / 1000.0 * _textSize;
            return ToUnits(hPt);
        }

        private static byte[] EncodeWinAnsi(string text)
        {
            // These bytes are the character codes used for width lookups, for the written string
            // and for subset recording alike.
            return PdfText.WinAnsi.GetBytes(text);
        }

        // -------------------------------------------------------------------
        // Coördinaten
        // -------------------------------------------------------------------

        private double PageHeightPt()
        {
            // Without a current page DefaultPageHeight is used, so coordinate conversion still
            // works before a page exists.
            var p = Cur();
            return p != null ? p.HeightPoints : DefaultPageHeight;
        }

        private double Xpt(double x) => FromUnits(x);

        /// <summary>
        /// Zet een y-waarde om naar PDF (oorsprong linksonder); bij oorsprong 1 wordt vanaf linksboven gemeten.
        /// </summary>
        private double OriginY(double yPt, double pageHeightPt)
        {
            // Origin 1 measures from the top: on an 842-point page, y 100 becomes 742. Any other
            // origin keeps the PDF bottom-up value.
            return _origin == 1 ? pageHeightPt - yPt : yPt;
        }

        /// <summary>
        /// Geeft de onderkant van een rechthoek in PDF-coördinaten.
        /// </summary>
        private double RectBottomY(double topPt, double heightPt, double pageHeightPt)
        {
            // With origin 1, a rectangle with its top at 100 and height 50 on an 842-point page
            // has its bottom at 692; otherwise the given top is returned unchanged as the bottom.
            return _origin == 1 ? pageHeightPt - topPt - heightPt : topPt;
        }

        /// <summary>
        /// Units are converted to points before flipping, because the page height is in points.
        /// </summary>
        private double Ypt(double y) => OriginY(FromUnits(y), PageHeightPt());

        // -------------------------------------------------------------------
        // Paginainhoud
        // -------------------------------------------------------------------

        private PageDraw PageDrawOf(PdfPage page)
        {
            // Drawing state is keyed by the page's object number, so it carries over between calls
            // for the same page within this slot.
            var draw = _sel.Draw;
            PageDraw pd;
            if (!draw.PageDraws.TryGetValue(page.ObjNum, out pd))
            {
                pd = new PageDraw();
                draw.PageDraws[page.ObjNum] = pd;
            }
            return pd;
        }

        /// <summary>
        /// Returns the page's Contents as a direct array: an indirect array is
        /// copied into the page, a single stream is wrapped in a new array and
        /// absent contents give an empty array.
        /// </summary>
        private PdfArray ContentsArray(PdfPage page)
        {
            var doc = _sel.Doc;
            PdfObject raw = page.Dict.Get("Contents");
            PdfObject resolved = doc.Resolve(raw);
            // An array held by reference is copied into the page, so later appends change only
            // this page's content list and not the shared array object.
            if (resolved is PdfArray && raw is PdfRef)
            {
                var copy = new PdfArray();
                foreach (var item in ((PdfArray)resolved).Items) copy.Add(item);
                page.Dict.Set("Contents", copy);
                return copy;
            }
            // A direct array is used in place, so appends go straight into the page.
            if (resolved is PdfArray) return (PdfArray)resolved;

            // Otherwise a new array replaces the entry. A lone stream keeps its original reference
            // inside it, and missing or non-stream contents give an empty array.
            var arr = new PdfArray();
            if (resolved is PdfStream) arr.Add(raw);
            page.Dict.Set("Contents", arr);
            return arr;
        }

        /// <summary>
        /// The first time a page is drawn on, wraps its existing content in
        /// q ... Q so its graphics state does not affect the new content.
        /// </summary>
        private void EnsureWrapped(PdfPage page, PageDraw pd)
        {
            // The flag is set before the work, so a page is wrapped at most once per drawing
            // state, even when there was nothing to wrap.
            if (pd.Wrapped) return;
            pd.Wrapped = true;
            PdfArray arr = ContentsArray(page);
            // No existing content means nothing to isolate.
            if (arr.Count == 0) return;

            // Prefix "q\n" to the first stream, append "\nQ\n" to the last.
            ReplaceWithCopy(arr, 0, "q\n", "");
            // With a single stream both calls hit index 0; the second resolves the copy made by
            // the first, giving "q\n" + data + "\nQ\n" in one stream.
            ReplaceWithCopy(arr, arr.Count - 1, "", "\nQ\n");
        }

        /// <summary>
        /// Replaces the stream at the index by a new object holding its decoded
        /// data with the prefix and suffix added.
        /// </summary>
        private void ReplaceWithCopy(PdfArray arr, int index, string prefix, string suffix)
        {
            var doc = _sel.Doc;
            var stream = doc.Resolve(arr[index]) as PdfStream;
            // A non-stream entry is left alone.
            if (stream == null) return;
            byte[] data;
            // If decoding throws, the original stream is kept. The prefix or suffix then goes into
            // its own small stream, inserted before the index for a prefix and after it for a
            // suffix, so q still comes before the old content and Q after it.
            try { data = stream.GetDecoded(doc.Resolve); }
            catch
            {
                // Leave the stream as it is and put the text in its own stream beside it.
                arr.Items.Insert(suffix.Length > 0 ? index + 1 : index, new PdfRef(doc.AddObject(PdfStream.FromPlain(new PdfDict(),
                    Encoding.ASCII.GetBytes(prefix + suffix), flate: true)), 0));
                return;
            }
            byte[] pre = Encoding.ASCII.GetBytes(prefix);
            byte[] post = Encoding.ASCII.GetBytes(suffix);
            byte[] combined = new byte[pre.Length + data.Length + post.Length];
            System.Array.Copy(pre, 0, combined, 0, pre.Length);
            System.Array.Copy(data, 0, combined, pre.Length, data.Length);
            System.Array.Copy(post, 0, combined, pre.Length + data.Length, post.Length);
            // A new object is made rather than changing the old stream, so the old object stays as
            // it was; the array slot now points to the copy.
            var newStream = PdfStream.FromPlain(new PdfDict(), combined, flate: true);
            int num = doc.AddObject(newStream);
            arr[index] = new PdfRef(num, 0);
        }

        /// <summary>
        /// Returns the buffer for the current page's drawing stream, creating
        /// that stream on first use. Returns null when there is no current page.
        /// </summary>
        private StringBuilder Buf()
        {
            var page = Cur();
            // A page without an object number gets no drawing stream; callers return 0 when this
            // yields null.
            if (page == null || page.ObjNum == 0) return null;
            var pd = PageDrawOf(page);
            if (pd.Active == null)
            {
                // Wrapping happens before the new stream is appended, so the closing Q lands ahead
                // of the new content and that content starts from the default graphics state.
                EnsureWrapped(page, pd);
                PdfArray arr = ContentsArray(page);
                // The stream starts empty and its bytes are filled only by FlushDrawing from the
                // buffer, so drawing does not show in the document until a flush.
                var stream = new PdfStream(new PdfDict(), new byte[0]);
                int num = _sel.Doc.AddObject(stream);
                arr.Add(new PdfRef(num, 0));
                pd.Active = stream;
            }
            return BufOf(pd, pd.Active).Sb;
        }

        /// <summary>
        /// Finds or creates the buffer belonging to a stream.
        /// </summary>
        private StreamBuf BufOf(PageDraw pd, PdfStream stream)
        {
            // Buffers are matched by the stream's reference identity, not by object number.
            foreach (var b in pd.Bufs)
                if (ReferenceEquals(b.Stream, stream)) return b;
            var nb = new StreamBuf { Stream = stream };
            pd.Bufs.Add(nb);
            return nb;
        }

        /// <summary>
        /// Writes all collected drawing into the document's streams, Flate-compressed.
        /// </summary>
        private void FlushDrawing(Slot s)
        {
            // Subsets are built first, so the font objects are brought up to date in the same
            // flush.
            MaakDeelsets(s);
            foreach (var kv in s.Draw.PageDraws)
                foreach (var b in kv.Value.Bufs)
                {
                    // Latin1 turns each char back into the byte AppendPdfString stored, so WinAnsi
                    // bytes above 127 reach the stream unchanged. The builder is not cleared, so
                    // each flush rewrites the stream with everything drawn so far, after its
                    // Prefix bytes.
                    byte[] body = PdfText.Latin1.GetBytes(b.Sb.ToString());
                    byte[] all = new byte[b.Prefix.Length + body.Length];
                    System.Array.Copy(b.Prefix, 0, all, 0, b.Prefix.Length);
                    System.Array.Copy(body, 0, all, b.Prefix.Length, body.Length);
                    // Raw holds the compressed bytes and Length is set to their count, matching
                    // the FlateDecode filter.
                    b.Stream.Raw = Filters.FlateEncode(all);
                    b.Stream.Dict.Set("Filter", new PdfName("FlateDecode"));
                    b.Stream.Dict.Set("Length", new PdfNumber(b.Stream.Raw.Length));
                }
        }

        /// <summary>
        /// Vervangt voor elk gewijzigd ingesloten TrueType-lettertype het
        /// lettertypebestand door een deelset met de gebruikte tekens en geeft
        /// het lettertype de bijbehorende deelsetnaam.
        /// </summary>
        private void MaakDeelsets(Slot s)
        {
            foreach (var f in s.Draw.Fonts)
            {
                // The flag is cleared before trying, so a failed subset is not retried until
                // Onthoud records a new character.
                if (f.Ttf == null || !f.DeelsetVerouderd) continue;
                f.DeelsetVerouderd = false;
                try
                {
                    var gidMap = new System.Collections.Generic.Dictionary<int, int>();
                    foreach (int cp in f.Gebruikt)
                    {
                        // Characters without a glyph (gid 0) are left out of the map.
                        int gid = f.Ttf.GidOf(cp);
                        if (gid > 0) gidMap[cp] = gid;
                    }
                    string tag;
                    byte[] sub = FontSubset.Maak(f.Ttf.Data, gidMap, out tag);
                    // When no subset is produced or the font file object is gone, the full
                    // embedded file stays.
                    if (sub == null || !s.Doc.Objects.ContainsKey(f.FontFileNum)) continue;
                    var fileDict = new PdfDict();
                    fileDict.Set("Length1", new PdfNumber(sub.Length));
                    // The subset replaces the object under the same number, so the descriptor's
                    // FontFile2 reference stays valid.
                    s.Doc.Objects[f.FontFileNum] = PdfStream.FromPlain(fileDict, sub, flate: true);
                    // The tag followed by "+" marks a subset font in PDF naming, and the same name
                    // is set in both BaseFont and FontName.
                    var pdfName = new PdfName(tag + "+" + f.Ttf.PostScriptName);
                    f.FontDict.Set("BaseFont", pdfName);
                    f.Descriptor.Set("FontName", pdfName);
                }
                catch { }
            }
        }

        /// <summary>
        /// Onthoudt de tekens die met een ingesloten TrueType-lettertype gebruikt worden, voor de deelset.
        /// </summary>
        private static void Onthoud(DocDraw.FontRes f, string text)
        {
            // Only fonts that kept a Ttf record characters; standard and non-embedded fonts skip
            // this.
            if (f == null || f.Ttf == null || string.IsNullOrEmpty(text)) return;
            byte[] bytes = EncodeWinAnsi(text);
            int aantal = f.Gebruikt.Count;
            // Decoding the encoded bytes again records what will really be shown, so a character
            // the encoder replaced is recorded as its replacement.
            string uni = PdfText.WinAnsi.GetString(bytes);
            for (int k = 0; k < uni.Length; k++)
            {
                char hoofdletter = uni[k];
                f.Gebruikt.Add((int)hoofdletter);
            }
            /* Harde spatie en zacht afbreekstreepje gebruiken ook de spatie en het streepje. */
            foreach (byte b in bytes)
                if (b == 160) f.Gebruikt.Add(32);
                else if (b == 173) f.Gebruikt.Add(45);
                /* Codes die in WinAnsi niet bestaan worden als opsommingsteken getoond. */
                else if (b == 127 || b == 129 || b == 141 || b == 143 || b == 144 || b == 157) f.Gebruikt.Add(8226);
            // Comparing counts marks the font stale only when Gebruikt took on a new entry, so
            // repeated text does not trigger a new subset.
            if (f.Gebruikt.Count != aantal) f.DeelsetVerouderd = true;
        }

        /// <summary>
        /// Zorgt dat de resources van de huidige pagina in de categorie (Font,
        /// ExtGState) een item met deze naam hebben; geeft de naam terug.
        /// </summary>
        private string EnsurePageResource(string category, string name, PdfObject value)
        {
            var page = Cur();
            var doc = _sel.Doc;
            // The page's own Resources entry is tried first. When it is absent, page.Resources is
            // used and stored in the page dictionary, or else a new empty dictionary.
            PdfDict res = doc.ResolveDict(page.Dict.Get("Resources"));
            if (res == null)
            {
                res = page.Resources != null ? doc.ResolveDict(page.Resources) : null;
                if (res == null) res = new PdfDict();
                page.Dict.Set("Resources", res);
            }
            PdfDict cat = doc.ResolveDict(res.Get(category));
            if (cat == null) { cat = new PdfDict(); res.Set(category, cat); }
            // An existing entry of that name is kept and the new value is not stored; the name is
            // returned either way.
            if (!cat.Has(name)) cat.Set(name, value);
            return name;
        }

        /// <summary>
        /// Opens a graphics state (q; the caller closes it with Q) and applies
        /// any transparency through an ExtGState.
        /// </summary>
        private void OpenGraphics(StringBuilder sb)
        {
            // The caller must append the matching Q; every drawing method here ends with one.
            sb.Append("q\n");
            if (_opacityPct < 100)
            {
                var gs = new PdfDict();
                // Example: opacity 70 gives 0.7 for both ca (fill) and CA (stroke) under the name
                // FBgs70. Full opacity adds no ExtGState at all.
                double a = _opacityPct / 100.0;
                gs.Set("Type", new PdfName("ExtGState"));
                gs.Set("ca", new PdfNumber(a));   // vulling
                gs.Set("CA", new PdfNumber(a));   // lijn
                int num = _sel.Doc.AddObject(gs);
                string name = EnsurePageResource("ExtGState", "FBgs" + _opacityPct.ToString(), new PdfRef(num, 0));
                sb.Append("/").Append(name).Append(" gs\n");
            }
        }

        // -------------------------------------------------------------------
        // Tekenen: lijnen en vlakken
        // -------------------------------------------------------------------

        public int DrawLine(double startX, double startY, double endX, double endY)
        {
            // Returns 0 when there is no current page. Each line sits in its own q/Q, so its width
            // and colour do not leak into later drawing.
            var sb = Buf();
            if (sb == null) return 0;
            OpenGraphics(sb);
            sb.Append(N(_lineWidth)).Append(" w ").Append(N(_lcR)).Append(' ').Append(N(_lcG)).Append(' ')
                .Append(N(_lcB)).Append(" RG\n");
            sb.Append(N(Xpt(startX))).Append(' ').Append(N(Ypt(startY))).Append(" m ")
                .Append(N(Xpt(endX))).Append(' ').Append(N(Ypt(endY))).Append(" l S\n");
            sb.Append("Q\n");
            return 1;
        }

        /// <summary>
        /// Tekent een vlak. DrawOptions: 0 = alleen lijn, 1 = alleen vlak, 2 = vlak + lijn.
        /// </summary>
        public int DrawBox(double left, double top, double width, double height, int drawOptions)
        {
            var sb = Buf();
            if (sb == null) return 0;
            // In the bottom-up space the rectangle's lower edge is Ypt(top) - h. With origin 1 on
            // an 842-point page, top 100 and height 50 give a rectangle from 692 up to 742.
            double w = FromUnits(width), h = FromUnits(height);
            double x = Xpt(left), y = Ypt(top) - h;
            OpenGraphics(sb);
            // AppendPaint sets colours for the chosen option and PaintOp picks the matching
            // operator. Any value other than 1 or 2 strokes with S, but only 0 also sets the line
            // colour and width.
            AppendPaint(sb, drawOptions);
            sb.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ')
                .Append(N(h)).Append(" re ");
            sb.Append(PaintOp(drawOptions)).Append("\nQ\n");
            return 1;
        }

        /// <summary>
        /// Tekent een cirkel met middelpunt XPos/YPos.
        /// </summary>
        public int DrawCircle(double xPos, double yPos, double radius, int drawOptions)
        {
            var sb = Buf();
            if (sb == null) return 0;
            double r = FromUnits(radius);
            double cx = Xpt(xPos), cy = Ypt(yPos);
            // This is the usual factor for approximating a quarter circle with one cubic Bézier;
            // for radius 10 the control points sit 5.52 points from the axis points.
            const double k = 0.5522847498;
            OpenGraphics(sb);
            AppendPaint(sb, drawOptions);
            // The path starts at the rightmost point and runs counter-clockwise through the top,
            // left and bottom points back to the start.
            sb.Append(N(cx + r)).Append(' ').Append(N(cy)).Append(" m\n");
            Curve(sb, cx + r, cy + r * k, cx + r * k, cy + r, cx, cy + r);
            Curve(sb, cx - r * k, cy + r, cx - r, cy + r * k, cx - r, cy);
            Curve(sb, cx - r, cy - r * k, cx - r * k, cy - r, cx, cy - r);
            Curve(sb, cx + r * k, cy - r, cx + r, cy - r * k, cx + r, cy);
            sb.Append(PaintOp(drawOptions)).Append("\nQ\n");
            return 1;
        }

        /// <summary>
        /// Vult een vorm die uit deelvormen bestaat. Elke deelvorm is een array
        /// met X,Y-paren (minstens drie punten); er wordt gevuld met de even-oneven-regel.
        /// </summary>
        public int FillShape(System.Collections.Generic.IList<double[]> deelvormen)
        {
            var sb = Buf();
            // Null or empty input returns 0 before any graphics state is opened.
            if (sb == null || deelvormen == null || deelvormen.Count == 0) return 0;
            OpenGraphics(sb);
            // Only the fill colour is set; the shape is filled and never stroked.
            sb.Append(N(_fcR)).Append(' ').Append(N(_fcG)).Append(' ').Append(N(_fcB)).Append(" rg\n");
            bool any = false;
            foreach (var deel in deelvormen)
            {
                // Arrays shorter than six values (three points) are skipped, and an odd trailing
                // value is ignored by the loop bound.
                if (deel == null || deel.Length < 6) continue;
                for (int i = 0; i + 1 < deel.Length; i += 2)
                    sb.Append(N(Xpt(deel[i]))).Append(' ').Append(N(Ypt(deel[i + 1])))
                        .Append(i == 0 ? " m\n" : " l\n");
                // Each part is closed with h, and all parts go into one path, so f* leaves holes
                // where parts overlap.
                sb.Append("h\n");
                any = true;
            }
            // With no usable part, the opened graphics state is closed at once and 0 is returned.
            if (!any) { sb.Append("Q\n"); return 0; }
            sb.Append("f*\nQ\n");
            return 1;
        }

        private static void Curve(StringBuilder sb, double c1x, double c1y, double c2x, double c2y,
            double x, double y)
        {
            sb.Append(N(c1x)).Append(' ').Append(N(c1y)).Append(' ').Append(N(c2x)).Append(' ')
                .Append(N(c2y)).Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" c\n");
        }

        private void AppendPaint(StringBuilder sb, int drawOptions)
        {
            if (drawOptions == 0 || drawOptions == 2)   // lijn
                sb.Append(N(_lineWidth)).Append(" w ").Append(N(_lcR)).Append(' ').Append(N(_lcG)).Append(' ')
                    .Append(N(_lcB)).Append(" RG\n");
            if (drawOptions == 1 || drawOptions == 2)   // vlak
                sb.Append(N(_fcR)).Append(' ').Append(N(_fcG)).Append(' ').Append(N(_fcB)).Append(" rg\n");
        }

        private static string PaintOp(int drawOptions)
        {
            return drawOptions == 1 ? "f" : (drawOptions == 2 ? "B" : "S");
        }

        // -------------------------------------------------------------------
        // Tekst
        // -------------------------------------------------------------------

        /// <summary>
        /// Tekent tekst op de pagina. XPos/YPos is het beginpunt op de basislijn.
        /// </summary>
        public int DrawText(double xPos, double yPos, string text)
        {
            // Angle 0 gives the identity rotation in DrawTextInternal.
            return DrawTextInternal(Xpt(xPos), Ypt(yPos), 0, text);
        }

        /// <summary>
        /// Gelijk aan DrawText, maar over Angle graden gedraaid.
        /// </summary>
        public int DrawRotatedText(double xPos, double yPos, double angle, string text)
        {
            return DrawTextInternal(Xpt(xPos), Ypt(yPos), angle, text);
        }

        /// <summary>
        /// Tekent onzichtbare tekst, horizontaal geschaald tot de opgegeven
        /// breedte, zodat de tekst te zoeken en te selecteren is.
        /// XPos/YPos is het beginpunt op de basislijn.
        /// </summary>
        public int DrawInvisibleText(double xPos, double yPos, double width, string text)
        {
            // Empty text is refused, since it has no width to scale.
            if (string.IsNullOrEmpty(text)) return 0;
            var sb = Buf();
            if (sb == null) return 0;
            var f = CurFont();
            // The resource name is "FB" plus the font object number, the same as in
            // DrawTextInternal, so both reuse one entry.
            string fontName = EnsurePageResource("Font", "FB" + f.ObjNum.ToString(),
                new PdfRef(f.ObjNum, 0));
            double wPt = FromUnits(width);
            double natural = WidthPt(text, f);
            /* Horizontale schaal in procenten, begrensd tot 5..2000 */
            double stretch = natural > 0.01 ? 100.0 * wPt / natural : 100.0;
            if (stretch < 5) stretch = 5;
            if (stretch > 2000) stretch = 2000;
            OpenGraphics(sb);
            sb.Append("BT\n/").Append(fontName).Append(' ').Append(N(_textSize)).Append(" Tf\n");
            // Render mode 3 paints nothing but leaves the text selectable and searchable; no
            // colour or spacing is set because nothing is painted.
            sb.Append("3 Tr\n");                 /* onzichtbare weergave */
            sb.Append(N(stretch)).Append(" Tz\n");           /* horizontale schaal */
            // The matrix only translates; the horizontal stretch comes from Tz.
            sb.Append("1 0 0 1 ").Append(N(Xpt(xPos))).Append(' ').Append(N(Ypt(yPos))).Append(" Tm\n");
            AppendPdfString(sb, text);
            // Recording the characters keeps them in the font subset even though the text is
            // invisible.
            Onthoud(f, text);
            sb.Append(" Tj\nET\nQ\n");
            return 1;
        }

        private int DrawTextInternal(double xPt, double yPt, double angleDeg, string text)
        {
            // Null is refused, but an empty string still writes an empty text object.
            if (text == null) return 0;
            var sb = Buf();
            if (sb == null) return 0;
            var f = CurFont();
            string fontName = EnsurePageResource("Font", "FB" + f.ObjNum.ToString(),
                new PdfRef(f.ObjNum, 0));
            OpenGraphics(sb);
            sb.Append("BT\n/").Append(fontName).Append(' ').Append(N(_textSize)).Append(" Tf\n");
            // Character spacing is written only when set, in the points stored by SetTextSpacing.
            if (_textSpacingPt != 0) sb.Append(N(_textSpacingPt)).Append(" Tc\n");
            sb.Append(N(_tcR)).Append(' ').Append(N(_tcG)).Append(' ').Append(N(_tcB)).Append(" rg\n");
            /* Tekstmatrix: draaiing en verplaatsing naar het beginpunt */
            double rad = angleDeg * System.Math.PI / 180.0;
            // Example: angle 90 gives the matrix 0 1 -1 0 x y, so the baseline runs upward from
            // the start point.
            double c = System.Math.Cos(rad), s = System.Math.Sin(rad);
            sb.Append(N(c)).Append(' ').Append(N(s)).Append(' ').Append(N(-s)).Append(' ')
                .Append(N(c)).Append(' ').Append(N(xPt)).Append(' ').Append(N(yPt)).Append(" Tm\n");
            AppendPdfString(sb, text);
            // Each drawn string is recorded here so that the subset built at flush time contains
            // its glyphs.
            Onthoud(f, text);
            sb.Append(" Tj\nET\n");
            if (_underline)
            {
                // The underline length is the measured glyph width, without character spacing. At
                // size 12 the line is 1.2 points below the baseline and 0.6 points thick, in the
                // text colour.
                double w = WidthPt(text, f);
                double uy = -0.1 * _textSize; // onder de basislijn
                /* Alleen onstgedraaide tekst wordt onderstreept. */
                double ux = xPt, uyy = yPt + uy;
                if (angleDeg == 0)
                {
                    sb.Append(N(0.05 * _textSize)).Append(" w ").Append(N(_tcR)).Append(' ').Append(N(_tcG)).Append(' ')
                        .Append(N(_tcB)).Append(" RG\n");
                    sb.Append(N(ux)).Append(' ').Append(N(uyy)).Append(" m ").Append(N(ux + w)).Append(' ')
                        .Append(N(uyy)).Append(" l S\n");
                }
            }
            // Closes the q from OpenGraphics after the underline, so the underline's width and
            // stroke colour are discarded too.
            sb.Append("Q\n");
            return 1;
        }

        /// <summary>
        /// Tekent tekst in een vak; regels lopen om op de breedte van het vak,
        /// gemeten met het geselecteerde lettertype. Options: 0 = links,
        /// 1 = midden, 2 = rechts. Na een regel waarvan de volgende basislijn
        /// onder het vak valt wordt gestopt.
        /// </summary>
        public int DrawTextBox(double left, double top, double width, double height, string text,
            int options)
        {
            if (text == null) return 0;
            var sb = Buf();
            if (sb == null) return 0;
            // Box width and position are converted once to points; the bottom limit is later ytop
            // minus the height in points, in the bottom-up space.
            double w = FromUnits(width);
            double x = Xpt(left), ytop = Ypt(top);
            var f = CurFont();
            var lines = new System.Collections.Generic.List<string>();
            // CRLF is folded to LF, then each paragraph is wrapped at single spaces; an empty
            // paragraph yields an empty line that still takes up a line of height.
            foreach (string para in text.Replace("\r\n", "\n").Split('\n'))
            {
                string cur = "";
                foreach (string word in para.Split(' '))
                {
                    string test = cur.Length == 0 ? word : cur + " " + word;
                    // A word moves to a new line only when the current line already holds
                    // something, so a single word wider than the box stays whole on its own line
                    // and overflows.
                    if (cur.Length > 0 && WidthPt(test, f) > w)
                    {
                        lines.Add(cur);
                        cur = word;
                    }
                    else
                    {
                        cur = test;
                    }
                }
                lines.Add(cur);
            }
            double fs = _textSize;
            // Line pitch is 1.2 times the text size; size 10 gives 12 points between baselines.
            double linep = fs * 1.2;
            // DEK_ALFA times the size drops the first baseline below the box top.
            double y = ytop - fs * DEK_ALFA; // basislijn van de eerste regel
            foreach (string line in lines)
            {
                double lw = WidthPt(line, f);
                double lx = x;
                // Centre and right alignment use the measured line width; a line wider than the
                // box gets a negative offset and starts left of the box.
                if (options == 1) lx = x + (w - lw) / 2;
                else if (options == 2) lx = x + w - lw;
                // Each line is drawn by DrawTextInternal in its own graphics state, with the
                // current colour, spacing and underline.
                DrawTextInternal(lx, y, 0, line);
                y -= linep;
                // The check follows the drawing, so a line is drawn first and the loop stops once
                // the next baseline would fall below the box bottom; 1 is returned even when lines
                // were cut off.
                if (y < ytop - FromUnits(height)) break;
            }
            return 1;
        }

        /// <summary>
        /// De breedte van de tekst in punten, in het opgegeven lettertype.
        /// </summary>
        private double WidthPt(string text, DocDraw.FontRes f)
        {
            // Example: two glyphs of width 500 at size 12 give 1000 / 1000 * 12 = 12 points.
            // Spacing from SetTextSpacing is not included.
            double w = 0;
            foreach (byte b in EncodeWinAnsi(text))
                w += GlyphWidth(f, b);
            return w / 1000.0 * _textSize;
        }

        private static void AppendPdfString(StringBuilder sb, string text)
        {
            // Parentheses and backslash are escaped with a backslash, so "a(b" becomes (a\(b).
            // Other bytes go in as single chars, and FlushDrawing turns them back into the same
            // bytes.
            sb.Append('(');
            foreach (byte b in EncodeWinAnsi(text))
            {
                if (b == 40 || b == 41 || b == 92) sb.Append('\\');
                sb.Append((char)b);
            }
            sb.Append(')');
        }
        // -------------------------------------------------------------------
        // Formulieren (AcroForm)
        // -------------------------------------------------------------------

        private PdfDict AcroForm(bool create)
        {
            var doc = _sel.Doc;
            PdfDict cat = doc.Catalog;
            // Without a catalog there is no form, and with create false a missing AcroForm gives
            // null.
            if (cat == null) return null;
            PdfDict acro = doc.ResolveDict(cat.Get("AcroForm"));
            if (acro == null && create)
            {
                // A new form starts with an empty Fields array and the default appearance "/Helv 0
                // Tf 0 g", and it is stored as an indirect object referenced from the catalog.
                acro = new PdfDict();
                acro.Set("Fields", new PdfArray());
                acro.Set("DA", new PdfString("/Helv 0 Tf 0 g"));
                int num = doc.AddObject(acro);
                cat.Set("AcroForm", new PdfRef(num, 0));
            }
            return acro;
        }
    }
}
