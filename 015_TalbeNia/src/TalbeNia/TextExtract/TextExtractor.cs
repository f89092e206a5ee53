/*
 * Runs a PDF content stream, or an already tokenized one, through a small interpreter of graphics
 * and text state, and turns each text-showing operator into one TextRun with text, mapped font
 * name, size, fill colour, start and end x, baseline, ascent and descent, space-separated pieces
 * with their x ranges and, in source mode, a byte reference per output character. Extract
 * tokenizes the page content and descends into Form XObjects. ExtractMetBron takes caller tokens,
 * records sources and does not follow Do. Fonts are built once per font dictionary and cached.
 * Character codes map to text through a ToUnicode CMap, or WinAnsi for simple fonts. q/Q save and
 * restore state on a stack whose floor keeps a form from popping its caller's states.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Verwerkt de content-stream van een pagina en levert <see cref="TextRun"/>s op
    /// (woord-eenheden met positie, maat en opmaak).
    /// </summary>
    public sealed class TextExtractor
    {
        private readonly PdfDocument _doc;
        private readonly List<TextRun> _runs = new List<TextRun>();
        /// <summary>
        /// Keyed by the font dictionary object, so repeated Tf selections of the same font reuse
        /// one parsed ExtFont with its widths and ToUnicode map.
        /// </summary>
        private readonly Dictionary<PdfDict, ExtFont> _fontCache = new Dictionary<PdfDict, ExtFont>();
        /// <summary>
        /// Holds q snapshots; DoXObject also pushes one around each form so the caller's state
        /// returns afterwards.
        /// </summary>
        private readonly Stack<GState> _gsStack = new Stack<GState>();
        private int _gsBodem;                 // stapeldiepte die Q niet mag onderschrijden
        /// <summary>
        /// All matrices are 6-element arrays [a b c d e f] standing for the 3x3 matrix [a b 0; c d
        /// 0; e f 1], combined with Mul.
        /// </summary>
        private double[] _ctm;               // inhoudsmatrix
        private double[] _tm;                // tekstmatrix
        /// <summary>
        /// The text and line matrices are not part of GState, so q/Q leave the text position
        /// unchanged; both are null outside BT/ET.
        /// </summary>
        private double[] _tlm;               // tekstregelmatrix
        private ExtFont _font;
        private double _tfs = 12;             // Tf-grootte
        private double _tc;                   // Tc: letterafstand
        private double _tw;                   // Tw: woordafstand
        private double _tl;                   // TL: regelafstand
        private double _th = 1.0;             // Tz: horizontale schaal
        private double _ts;                   // Ts: stijging
        /// <summary>
        /// Starts black; set by rg, g, k, sc and scn.
        /// </summary>
        private double _fr, _fg, _fb = 0.0;  // vulkleur (RGB, 0..1)
        /// <summary>
        /// When true, ShowText records a TekenBron per output character and Do is ignored.
        /// </summary>
        private bool _metBron;

        /// <summary>
        /// Copies the CTM array so later cm operators cannot alter the saved state; font and scalar
        /// text state are copied as they are.
        /// </summary>
        private GState Snapshot()
        {
            return new GState
            {
                Ctm = (double[])_ctm.Clone(),
                Font = _font, Tfs = _tfs, Tc = _tc, Tw = _tw, Tl = _tl,
                Th = _th, Ts = _ts, Fr = _fr, Fg = _fg, Fb = _fb
            };
        }

        /// <summary>
        /// Reinstates every field that Snapshot saved.
        /// </summary>
        private void Restore(GState g)
        {
            _ctm = g.Ctm;
            _font = g.Font; _tfs = g.Tfs; _tc = g.Tc; _tw = g.Tw; _tl = g.Tl;
            _th = g.Th; _ts = g.Ts; _fr = g.Fr; _fg = g.Fg; _fb = g.Fb;
        }

        /// <summary>
        /// Leaves _ctm null; Run or ExtractMetBron must set it before any tokens run.
        /// </summary>
        public TextExtractor(PdfDocument doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// Uses a fresh extractor per call, so font cache, state stack and runs are never shared
        /// between pages.
        /// </summary>
        public static List<TextRun> Extract(PdfDocument doc, PdfPage page)
        {
            var ex = new TextExtractor(doc);
            ex.Run(page);
            return ex._runs;
        }

        public static List<TextRun> ExtractMetBron(PdfDocument doc, PdfPage page,
                                                   List<CsToken> toks)
        {
            return ExtractMetBron(doc, page, toks, null);
        }

        /// <summary>
        /// Runs caller-supplied tokens from an identity CTM with source recording on, so each run's
        /// Bron points back into the string bytes of those tokens.
        /// </summary>
        public static List<TextRun> ExtractMetBron(PdfDocument doc, PdfPage page,
                                                   List<CsToken> toks,
                                                   PdfDict resources)
        {
            var ex = new TextExtractor(doc) { _metBron = true, _ctm = Identity() };
            // Resource lookup order: the explicit argument, then the page's /Resources entry, then
            // page.Resources; if all are null, fonts fall back to the default.
            PdfDict r = resources ??
                doc.ResolveDict(page.Dict.Get("Resources")) ??
                (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
            ex.ExecuteTokens(toks, r, 0);
            return ex._runs;
        }

        private void Run(PdfPage page)
        {
            // Resets the CTM before the page content starts; the page's own resources serve its
            // top-level operators.
            _ctm = Identity();
            byte[] content = _doc.PageContentBytes(page.Dict);
            PdfDict resources = _doc.ResolveDict(page.Dict.Get("Resources"))
                                  ?? (page.Resources != null ? _doc.ResolveDict(page.Resources) : null);
            Execute(content, resources, 0);
        }

        private void Execute(byte[] content, PdfDict resources, int depth)
        {
            // Form XObjects nested more than eight levels deep are not run.
            if (depth > 8) return;
            ExecuteTokens(ContentTokenizer.Tokenize(content), resources, depth);
        }

        /// <summary>
        /// Collects operands until an operator token arrives, then acts on the trailing operands;
        /// every operator clears the list, unknown ones included, so operands never carry over to
        /// the next operator.
        /// </summary>
        private void ExecuteTokens(List<CsToken> toks, PdfDict resources, int depth)
        {
            if (depth > 8) return;

            var operands = new List<CsToken>();
            for (int i = 0; i < toks.Count; i++)
            {
                CsToken t = toks[i];
                if (t.Type != CsToken.Kind.Operator) { operands.Add(t); continue; }

                string op = t.Text;
                switch (op)
                {
                    case "q": _gsStack.Push(Snapshot()); break;
                    case "Q":
                    {
                        // A Q that would pop below the floor is ignored, which keeps a form from
                        // restoring states its caller pushed.
                        if (_gsStack.Count <= _gsBodem) break;
                        var popped = _gsStack.Pop();
                        Restore(popped);
                        break;
                    }
                    case "cm":
                    {
                        if (operands.Count < 6) break;
                        // Pre-multiplies the new matrix, as PDF requires: the cm matrix applies
                        // first and the existing CTM after.
                        _ctm = Mul(M6(operands, operands.Count - 6), _ctm);
                        break;
                    }
                    // BT starts the text and line matrices at identity; after ET, ShowText finds
                    // _tm null and shows nothing.
                    case "BT": _tm = Identity(); _tlm = Identity(); break;
                    case "ET": _tm = null; _tlm = null; break;
                    case "Tf":
                    {
                        if (operands.Count < 2) break;
                        // Tf operands are a font name then a size; the size is the last operand
                        // and the name the one before it.
                        _tfs = operands[operands.Count - 1].Num;
                        string fname = operands[operands.Count - 2].Text;
                        _font = LookupFont(resources, fname);
                        break;
                    }
                    case "Td":
                    {
                        if (operands.Count < 2) break;
                        double tx = operands[operands.Count - 2].Num, ty = operands[operands.Count - 1].Num;
                        // Moves the line start in text space (translation pre-multiplied) and
                        // resets the text matrix to it; a Td outside BT starts from identity.
                        _tlm = Mul(Translate(tx, ty), _tlm ?? Identity());
                        _tm = (double[])_tlm.Clone();
                        break;
                    }
                    case "TD":
                    {
                        if (operands.Count < 2) break;
                        double tx = operands[operands.Count - 2].Num, ty = operands[operands.Count - 1].Num;
                        // TD also sets the leading to minus ty, so TD 0 -14 gives _tl = 14 and a
                        // later T* moves down 14 units.
                        _tl = -ty;
                        _tlm = Mul(Translate(tx, ty), _tlm ?? Identity());
                        _tm = (double[])_tlm.Clone();
                        break;
                    }
                    case "Tm":
                    {
                        if (operands.Count < 6) break;
                        _tlm = M6(operands, operands.Count - 6);
                        _tm = (double[])_tlm.Clone();
                        break;
                    }
                    case "T*":
                    {
                        // Moves to the next line by the current leading.
                        _tlm = Mul(Translate(0, -_tl), _tlm ?? Identity());
                        _tm = (double[])_tlm.Clone();
                        break;
                    }
                    case "TL": if (operands.Count >= 1) _tl = operands[operands.Count - 1].Num; break;
                    case "Tc": if (operands.Count >= 1) _tc = operands[operands.Count - 1].Num; break;
                    case "Tw": if (operands.Count >= 1) _tw = operands[operands.Count - 1].Num; break;
                    // Tz is a percentage, so Tz 80 scales horizontal advances by 0.8.
                    case "Tz": if (operands.Count >= 1) _th = operands[operands.Count - 1].Num / 100.0; break;
                    case "Ts": if (operands.Count >= 1) _ts = operands[operands.Count - 1].Num; break;
                    case "Tj":
                    case "'":
                    case "\"":
                    {
                        // The " operator takes word spacing, character spacing and string, in that
                        // order, so the word spacing sits three operands from the end.
                        if (t.Text == "\"" && operands.Count >= 3) { _tw = operands[operands.Count - 3].Num; _tc = operands[operands.Count - 2].Num; }
                        // Both ' and " move to the next line before showing their string; Tj shows
                        // in place.
                        if (t.Text != "Tj") { _tlm = Mul(Translate(0, -_tl), _tlm ?? Identity()); _tm = (double[])_tlm.Clone(); }
                        CsToken sTok = operands.Count > 0 ? operands[operands.Count - 1] : null;
                        // Only a string token as the last operand is shown; anything else shows
                        // nothing.
                        if (sTok == null || sTok.Type != CsToken.Kind.String) break;
                        ShowText(new object[] { sTok.Str });
                        break;
                    }
                    case "TJ":
                    {
                        // Every string and number operand before TJ is kept in order; the numbers
                        // are kerning adjustments that ShowText subtracts from the pen.
                        var parts = new List<object>();
                        foreach (var o in operands)
                        {
                            if (o.Type == CsToken.Kind.String) parts.Add(o.Str);
                            else if (o.Type == CsToken.Kind.Number) parts.Add(o.Num);
                        }
                        ShowText(parts.ToArray());
                        break;
                    }
                    case "rg":
                    {
                        if (operands.Count < 3) break;
                        SetFill(operands, 3);
                        break;
                    }
                    case "g":
                    {
                        if (operands.Count < 1) break;
                        // Gray sets all three RGB components to the same value.
                        _fr = _fg = _fb = operands[operands.Count - 1].Num;
                        break;
                    }
                    case "k":
                    {
                        if (operands.Count < 4) break;
                        double c = operands[operands.Count - 4].Num, m = operands[operands.Count - 3].Num,
                               jj = operands[operands.Count - 2].Num, k = operands[operands.Count - 1].Num;
                        // Converts CMYK per channel as 1 - min(1, colour + black); for example c =
                        // 0.2 and k = 0.5 give red 0.3.
                        _fr = 1 - Math.Min(1, c + k); _fg = 1 - Math.Min(1, m + k); _fb = 1 - Math.Min(1, jj + k);
                        break;
                    }
                    case "sc":
                    case "scn":
                    {
                        // na het aantal componenten bepalen
                        int nums = 0;
                        // Three or more numeric operands are read as RGB from the last three
                        // numbers; one or two are read as a gray level from the last operand.
                        foreach (var o in operands) if (o.Type == CsToken.Kind.Number) nums++;
                        if (nums >= 3) SetFill(operands, 3);
                        else if (nums >= 1) { double g = operands[operands.Count - 1].Num; _fr = _fg = _fb = g; }
                        break;
                    }
                    case "Do":
                    {
                        // In source mode the caller's tokens alone are interpreted, so forms are
                        // not entered.
                        if (!_metBron && operands.Count >= 1 && operands[operands.Count - 1].Type == CsToken.Kind.Name)
                        {
                            DoXObject(resources, operands[operands.Count - 1].Text, depth);
                        }
                        break;
                    }
                }
                operands.Clear();
            }
        }

        /// <summary>
        /// Takes the last three numeric operands, skipping other token kinds, as red, green and
        /// blue.
        /// </summary>
        private void SetFill(List<CsToken> operands, int n)
        {
            var nums = new List<double>();
            foreach (var o in operands) if (o.Type == CsToken.Kind.Number) nums.Add(o.Num);
            if (nums.Count >= 3)
            {
                _fr = nums[nums.Count - 3]; _fg = nums[nums.Count - 2]; _fb = nums[nums.Count - 1];
            }
        }

        /// <summary>Een XObject met Subtype /Form naar binnen.</summary>
        private void DoXObject(PdfDict resources, string name, int depth)
        {
            // Returns without effect if resources, the XObject dictionary or a Form stream are
            // missing; image and other subtypes are skipped.
            if (resources == null) return;
            PdfDict xobjects = _doc.ResolveDict(resources.Get("XObject"));
            if (xobjects == null) return;
            var st = _doc.Resolve(xobjects.Get(name)) as PdfStream;
            if (st == null || st.Dict.NameValue("Subtype") != "Form") return;
            // Saves the caller's state and raises the stack floor to the new depth; a Q inside the
            // form can then pop only states the form pushed itself.
            _gsStack.Push(Snapshot());
            int oudBodem = _gsBodem;
            _gsBodem = _gsStack.Count;
            // A six-number /Matrix is pre-multiplied onto the CTM, mapping form space into the
            // current user space.
            var mps = _doc.Resolve(st.Dict.Get("Matrix")) as PdfArray;
            if (mps != null && mps.Count == 6)
            {
                var mtx = new double[] { mps.NumAt(0), mps.NumAt(1), mps.NumAt(2), mps.NumAt(3), mps.NumAt(4), mps.NumAt(5) };
                _ctm = Mul(mtx, _ctm);
            }
            // A form without its own /Resources uses the resources of the content that invoked it.
            PdfDict inner = _doc.ResolveDict(st.Dict.Get("Resources")) ?? resources;
            byte[] data;
            // A stream that fails to decode is run as empty content, so the restore steps below
            // still run.
            try { data = st.GetDecoded(_doc.Resolve); }
            catch (Exception) { data = new byte[0]; }
            // Afterwards, states the form left open are popped down to the floor, the caller's
            // floor returns and the snapshot pushed on entry is restored. Example: caller depth 2,
            // push gives 3 and floor 3, the form does q q Q (depth 4), cleanup pops to 3, then the
            // final pop returns to 2.
            Execute(data, inner, depth + 1);
            while (_gsStack.Count > _gsBodem) _gsStack.Pop();
            _gsBodem = oudBodem;
            Restore(_gsStack.Pop());
        }

        /// <summary>
        /// Turns one shown string or TJ array into a TextRun: glyph advances move a pen along the
        /// baseline in unscaled text-space units, and the run's positions map that pen through Tm
        /// times CTM into user space.
        /// </summary>
        private void ShowText(object[] items)
        {
            // Without BT nothing is shown; without Tf the fallback font is kept in _font for later
            // strings too.
            if (_tm == null || (_font == null && (_font = FallbackFont()) == null)) return;

            // Combines text and content matrices; a[0] and a[1] carry the pen into x and y, a[4]
            // and a[5] give the origin.
            double[] a = Mul(_tm, _ctm);
            // The size is the length of the matrix's vertical axis times Tfs; Tm = [2 0 0 2 100
            // 700] with Tfs 12 gives 24. A degenerate matrix falls back to Tfs itself.
            double unitPerPx = Math.Sqrt(a[2] * a[2] + a[3] * a[3]);
            double sizePx = _tfs * unitPerPx;
            if (sizePx < 0.01) sizePx = _tfs;

            double pen = 0;
            double penD = 0;
            var text = new System.Text.StringBuilder();
            var pieces = new List<string>();
            var pieceX = new List<double>();
            var curPiece = new System.Text.StringBuilder();
            double pieceStart = 0;
            // Stays null unless in source mode.
            List<TekenBron> bron = _metBron ? new List<TekenBron>() : null;

            foreach (object item in items)
            {
                // A number from a TJ array moves the pen back by thousandths of the font size,
                // scaled horizontally; with Tfs 10 and Tz 100, a value of 100 moves the pen left 1
                // unit.
                if (!(item is byte[]) && item is double d)
                {
                    pen -= (d / 1000.0) * _tfs * _th;
                    continue;
                }
                byte[] bytes = item as byte[];
                if (_font.Type0)
                {
                    // Type0 fonts read two-byte big-endian codes, so bytes 0x00 0x41 give code 65;
                    // a trailing odd byte is skipped.
                    for (int i = 0; i + 1 < bytes.Length; i += 2)
                    {
                        int code = (bytes[i] << 8) | bytes[i + 1];
                        string u = Decode(code); double w = CidWidth(code);
                        // One source entry is added per output character, so a code decoding to
                        // "fi" gives two entries with the same offset; a code decoding to nothing
                        // gives none.
                        if (bron != null) for (int x = 0; x < u.Length; x++) bron.Add(new TekenBron { Blok = bytes, Offset = i, Lengte = 2 });
                        Verwerk(u, w, ref pen, text, pieces, pieceX, curPiece, ref pieceStart, code == 32);
                    }
                }
                else
                {
                    // Simple fonts use one byte per code; byte value 32 counts as a space and
                    // takes word spacing.
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        int b = bytes[i];
                        string u = Decode(b); double w = SimpleWidth(b);
                        if (bron != null) for (int x = 0; x < u.Length; x++) bron.Add(new TekenBron { Blok = bytes, Offset = i, Lengte = 1 });
                        Verwerk(u, w, ref pen, text, pieces, pieceX, curPiece, ref pieceStart, b == 32);
                    }
                }
            }
            // Closes the last piece; PieceX holds start and end pairs, two values per piece.
            if (curPiece.Length > 0) { pieces.Add(curPiece.ToString()); pieceX.Add(pieceStart); pieceX.Add(pen); }

            // The text matrix advances by the full pen even when nothing decoded, so the next
            // string starts after these glyphs.
            _tm = Mul(Translate(pen, 0), _tm);

            // No run is emitted for a string that decoded to no text.
            if (text.Length == 0) return;

            double x0 = a[4] + penD * a[0];
            // Text rise is applied along the vertical axis of the combined matrix.
            double y0 = a[5] + penD * a[1] + _ts * a[3];
            // With a = [2 0 0 2 100 700] and pen 30, the run spans x 100 to 160.
            double xEnd = a[4] + pen * a[0];
            var run = new TextRun
            {
                Text = text.ToString(),
                FontName = _font.Mapped,
                Size = Rond(sizePx),
                ColorR = _fr, ColorG = _fg, ColorB = _fb,
                XStart = x0, XEnd = xEnd,
                Baseline = y0,
                Ascent = _font.Ascent * sizePx, Descent = _font.Descent * sizePx,
                Pieces = pieces,
                PieceX = new List<double>(),
                Bron = bron,
            };
            // Piece boundaries are mapped to user-space x the same way as the run's ends.
            foreach (double px in pieceX) run.PieceX.Add(a[4] + px * a[0]);
            _runs.Add(run);
        }

        /// <summary>
        /// Adds one decoded character to the run text and its advance to the pen, splitting pieces
        /// at spaces.
        /// </summary>
        private void Verwerk(string u, double wGlyph, ref double pen, StringBuilder text,
                             List<string> pieces, List<double> pieceX, StringBuilder curPiece,
                             ref double pieceStart, bool isSpace)
        {
            // Advance is (width/1000 · Tfs + Tc + Tw for spaces) · Th; width 500 at Tfs 10 gives
            // 5, and a width-278 space with Tw 2 gives 4.78.
            double adv = ((wGlyph / 1000.0) * _tfs + _tc + (isSpace ? _tw : 0)) * _th;
            // A glyph decoding to " " also ends a piece, but word spacing is added only for code
            // 32.
            if (isSpace || u == " ")
            {
                if (curPiece.Length > 0)
                {
                    pieces.Add(curPiece.ToString()); pieceX.Add(pieceStart); pieceX.Add(pen);
                    curPiece.Length = 0;
                }
                // The next piece starts after the space, so pieces carry no leading blank.
                pieceStart = pen + adv;
            }
            else
            {
                // An empty decoded string does not grow the piece, so it sets the start but leaves
                // no piece behind.
                if (curPiece.Length == 0) pieceStart = pen;
                curPiece.Append(u);
            }
            text.Append(u);
            pen += adv;
        }

        /// <summary>
        /// Rounds the reported size to four decimals.
        /// </summary>
        private static double Rond(double v) { return Math.Round(v, 4); }

        /// <summary>
        /// The font's ToUnicode entry wins; otherwise Type0 codes yield empty text and simple codes
        /// 32..255 decode as WinAnsi, anything lower yielding empty text.
        /// </summary>
        private string Decode(int code)
        {
            string u;
            if (_font.ToUni != null && _font.ToUni.TryGetValue(code, out u)) return u;
            if (_font.Type0) return "";
            if (code >= 32 && code <= 255) return PdfText.WinAnsi.GetString(new byte[] { (byte)code });
            return "";
        }

        /// <summary>
        /// Width per 1000 em: the /Widths entry at code minus FirstChar if positive, else the
        /// standard-font table when the font is one of the standard names, else DefaultWidth. With
        /// FirstChar 32, code 65 reads index 33.
        /// </summary>
        private double SimpleWidth(int code)
        {
            if (_font.Widths != null)
            {
                int i = code - _font.FirstChar;
                if (i >= 0 && i < _font.Widths.Length && _font.Widths[i] > 0) return _font.Widths[i];
            }
            if (_font.StdId >= 0 && code >= 32 && code <= 255)
                return StdFontMetrics.Widths[_font.StdId][code - 32];
            return _font.DefaultWidth;
        }

        /// <summary>
        /// Uses the /W entry for the code, else DefaultWidth (1000 unless the descendant sets /DW).
        /// </summary>
        private double CidWidth(int cid)
        {
            double w;
            if (_font.CidW != null && _font.CidW.TryGetValue(cid, out w)) return w;
            return _font.DefaultWidth;
        }

        /// <summary>
        /// Uses the Helvetica metrics entry and reports the name Arial; a new uncached object each
        /// time.
        /// </summary>
        private ExtFont FallbackFont()
        {
            return new ExtFont { Mapped = "Arial", StdId = 4 };
        }

        /// <summary>
        /// Missing resources, Font dictionary or named entry all give the fallback font.
        /// </summary>
        private ExtFont LookupFont(PdfDict resources, string name)
        {
            if (resources == null) return FallbackFont();
            PdfDict fonts = _doc.ResolveDict(resources.Get("Font"));
            PdfDict fd = fonts != null ? _doc.ResolveDict(fonts.Get(name)) : null;
            if (fd == null) return FallbackFont();
            ExtFont ef;
            if (_fontCache.TryGetValue(fd, out ef)) return ef;
            ef = BuildFont(fd);
            _fontCache[fd] = ef;
            return ef;
        }

        /// <summary>
        /// Builds name mapping and ToUnicode for every font, then widths and metrics by font kind:
        /// Type0 from its first descendant, simple fonts from /FirstChar, /Widths and the
        /// descriptor.
        /// </summary>
        private ExtFont BuildFont(PdfDict fd)
        {
            var ef = new ExtFont();
            string baseFont = fd.NameValue("BaseFont") ?? "";
            // Also sets StdId when the base name is a standard font.
            ef.Mapped = MapNaam(baseFont, out ef.StdId);

            PdfStream tu = _doc.Resolve(fd.Get("ToUnicode")) as PdfStream;
            if (tu != null)
            {
                // A ToUnicode stream that fails to decode or parse leaves ToUni null, so codes
                // fall back to the steps in Decode.
                try { ef.ToUni = ParseToUnicode(tu.GetDecoded(_doc.Resolve)); }
                catch (Exception) { }
            }

            if (fd.NameValue("Subtype") == "Type0")
            {
                ef.Type0 = true;
                PdfArray df = _doc.Resolve(fd.Get("DescendantFonts")) as PdfArray;
                PdfDict desc = df != null && df.Count > 0 ? _doc.ResolveDict(df[0]) : null;
                if (desc != null)
                {
                    // A Type0 font returns before the standard ascent table is applied, so its
                    // metrics come only from the descendant's descriptor.
                    ef.DefaultWidth = 1000;
                    var dwObj = _doc.Resolve(desc.Get("DW")) as PdfNumber;
                    if (dwObj != null) ef.DefaultWidth = dwObj.Value;
                    PdfArray w = _doc.Resolve(desc.Get("W")) as PdfArray;
                    if (w != null) ef.CidW = ParseW(w);
                    LeesDescriptor(_doc.ResolveDict(desc.Get("FontDescriptor")), ef);
                }
                return ef;
            }

            ef.FirstChar = fd.IntValue("FirstChar", 0);
            PdfArray widths = _doc.Resolve(fd.Get("Widths")) as PdfArray;
            if (widths != null)
            {
                ef.Widths = new double[widths.Count];
                for (int i = 0; i < widths.Count; i++)
                {
                    var n = _doc.Resolve(widths[i]) as PdfNumber;
                    // Non-numeric entries become 0, which SimpleWidth treats as missing.
                    ef.Widths[i] = n != null ? n.Value : 0;
                }
            }
            LeesDescriptor(_doc.ResolveDict(fd.Get("FontDescriptor")), ef);
            // For standard fonts the per-font tables, in thousandths of an em, replace any
            // descriptor values read just before.
            if (ef.StdId >= 0)
            {
                double[] asc = { 629, 629, 629, 629, 718, 718, 718, 718, 683, 676, 683, 699, 693, 820 };
                double[] desc = { -157, -157, -157, -157, -207, -207, -207, -207, -217, -205, -205, -205, -216, -143 };
                ef.Ascent = asc[ef.StdId] / 1000.0; ef.Descent = desc[ef.StdId] / 1000.0;
            }
            return ef;
        }

        /// <summary>
        /// Stores ascent and descent as em fractions; zero values keep the defaults, and a positive
        /// Descent is negated, so 212 becomes -0.212.
        /// </summary>
        private void LeesDescriptor(PdfDict d, ExtFont f)
        {
            if (d == null) return;
            var a = _doc.Resolve(d.Get("Ascent")) as PdfNumber;
            var de = _doc.Resolve(d.Get("Descent")) as PdfNumber;
            if (a != null && a.Value != 0) f.Ascent = a.Value / 1000.0;
            if (de != null && de.Value != 0) f.Descent = (de.Value > 0 ? -de.Value : de.Value) / 1000.0;
        }

        /// <summary>
        /// Reads the CID width array, which mixes "first [w1 w2 ...]" and "first last w" entries:
        /// [1 [500 600] 10 12 250] gives 1:500, 2:600 and 10 to 12:250. A non-number start entry is
        /// skipped, an incomplete tail ends parsing, and ranges stop after 65536 codes.
        /// </summary>
        private static Dictionary<int, double> ParseW(PdfArray w)
        {
            var m = new Dictionary<int, double>();
            int i = 0;
            while (i < w.Count)
            {
                var a = w[i] as PdfNumber;
                if (a == null) { i++; continue; }
                if (i + 1 < w.Count && w[i + 1] is PdfArray arr)
                {
                    for (int k = 0; k < arr.Count; k++)
                        if (arr[k] is PdfNumber nm) m[a.Int + k] = nm.Value;
                    i += 2;
                }
                else if (i + 2 < w.Count)
                {
                    if (w[i + 1] is PdfNumber b && w[i + 2] is PdfNumber wn)
                        for (int k = a.Int; k <= b.Int && k - a.Int < 65536; k++) m[k] = wn.Value;
                    i += 3;
                }
                else break;
            }
            return m;
        }

        /// <summary>
        /// Scans the CMap text as ASCII and handles bfchar and bfrange blocks in the order they
        /// appear; the constants 11, 12, 9 and 10 are the keyword lengths. A block without its end
        /// keyword stops the scan, and later entries overwrite earlier ones.
        /// </summary>
        internal static Dictionary<int, string> ParseToUnicode(byte[] data)
        {
            var map = new Dictionary<int, string>();
            string s = Encoding.ASCII.GetString(data);
            int p = 0;
            while (true)
            {
                int bfc = s.IndexOf("beginbfchar", p, StringComparison.Ordinal);
                int bfr = s.IndexOf("beginbfrange", p, StringComparison.Ordinal);
                if (bfc < 0 && bfr < 0) break;
                if (bfc >= 0 && (bfr < 0 || bfc < bfr))
                {
                    int end = s.IndexOf("endbfchar", bfc, StringComparison.Ordinal);
                    if (end < 0) break;
                    ParseBfChar(s.Substring(bfc + 11, end - bfc - 11), map);
                    p = end + 9;
                }
                else
                {
                    int end = s.IndexOf("endbfrange", bfr, StringComparison.Ordinal);
                    if (end < 0) break;
                    ParseBfRange(s.Substring(bfr + 12, end - bfr - 12), map);
                    p = end + 10;
                }
            }
            return map;
        }

        /// <summary>
        /// Reads hex tokens in source and destination pairs; an unpaired final token is ignored.
        /// </summary>
        private static void ParseBfChar(string body, Dictionary<int, string> m)
        {
            var hex = HexTokens(body);
            for (int i = 0; i + 1 < hex.Count; i += 2)
                m[Convert.ToInt32(hex[i], 16)] = HexNaarTekst(hex[i + 1]);
        }

        /// <summary>
        /// Each entry is a low and high code followed either by an array of destinations, one per
        /// code from low upward, or by one destination that increases with the code.
        /// </summary>
        private static void ParseBfRange(string body, Dictionary<int, string> m)
        {
            int p = 0;
            while (p < body.Length)
            {
                string lo = VolgendeHex(body, ref p); if (lo == null) break;
                string hi = VolgendeHex(body, ref p); if (hi == null) break;
                while (p < body.Length && char.IsWhiteSpace(body[p])) p++;
                if (p < body.Length && body[p] == '[')
                {
                    int e = body.IndexOf(']', p); if (e < 0) break;
                    var arr = HexTokens(body.Substring(p, e - p));
                    int start = Convert.ToInt32(lo, 16);
                    for (int i = 0; i < arr.Count; i++) m[start + i] = HexNaarTekst(arr[i]);
                    p = e + 1;
                }
                else
                {
                    string dest = VolgendeHex(body, ref p); if (dest == null) break;
                    int a = Convert.ToInt32(lo, 16), b = Convert.ToInt32(hi, 16);
                    // The destination value is incremented and formatted back at its original hex
                    // width, so <0041> <0043> <0061> maps 0x41, 0x42, 0x43 to "a", "b", "c";
                    // ranges stop after 65536 codes.
                    long d = Convert.ToInt64(dest, 16);
                    int width = dest.Length;
                    for (int c = a; c <= b && c - a < 65536; c++)
                        m[c] = HexNaarTekst((d + (c - a)).ToString("X" + width));
                }
            }
        }

        /// <summary>
        /// Collects the contents of every &lt;...&gt; group in order.
        /// </summary>
        private static List<string> HexTokens(string body)
        {
            var l = new List<string>();
            int p = 0;
            while (true) { string t = VolgendeHex(body, ref p); if (t == null) break; l.Add(t); }
            return l;
        }

        /// <summary>
        /// Returns the trimmed text between the next &lt; and its &gt;, advancing p past it, or
        /// null when no complete group remains.
        /// </summary>
        private static string VolgendeHex(string body, ref int p)
        {
            int a = body.IndexOf('<', p); if (a < 0) return null;
            int b = body.IndexOf('>', a); if (b < 0) return null;
            p = b + 1;
            return body.Substring(a + 1, b - a - 1).Trim();
        }

        /// <summary>
        /// Reads the hex as 16-bit UTF-16 code units, so a surrogate pair like D83D DE00 yields one
        /// two-char code point; digits left over after the last group of four are dropped.
        /// </summary>
        private static string HexNaarTekst(string hex)
        {
            // A two-digit value such as 41 is padded to 0041 so it still forms one code unit.
            if (hex.Length % 4 != 0 && hex.Length % 2 == 0 && hex.Length < 4) hex = hex.PadLeft(4, '0');
            var sb = new StringBuilder();
            for (int i = 0; i + 3 < hex.Length; i += 4)
            {
                int cp = Convert.ToInt32(hex.Substring(i, 4), 16);
                sb.Append((char)cp);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips a subset prefix such as ABCDEF+ and maps the 14 standard font names to a system
        /// font name and a metrics index; any other name is returned unchanged, prefix included,
        /// with StdId -1.
        /// </summary>
        private static string MapNaam(string baseFont, out int stdId)
        {
            string n = baseFont;
            int plus = n.IndexOf('+');
            string kaal = plus > 0 ? n.Substring(plus + 1) : n;
            stdId = -1;
            switch (kaal)
            {
                case "Courier": stdId = 0; return "CourierNew";
                case "Courier-Bold": stdId = 1; return "CourierNew,Bold";
                case "Courier-BoldOblique": stdId = 2; return "CourierNew,BoldItalic";
                case "Courier-Oblique": stdId = 3; return "CourierNew,Italic";
                case "Helvetica": stdId = 4; return "Arial";
                case "Helvetica-Bold": stdId = 5; return "Arial,Bold";
                case "Helvetica-BoldOblique": stdId = 6; return "Arial,BoldItalic";
                case "Helvetica-Oblique": stdId = 7; return "Arial,Italic";
                case "Times-Roman": stdId = 8; return "TimesNewRoman";
                case "Times-Bold": stdId = 9; return "TimesNewRoman,Bold";
                case "Times-Italic": stdId = 10; return "TimesNewRoman,Italic";
                case "Times-BoldItalic": stdId = 11; return "TimesNewRoman,BoldItalic";
                case "Symbol": stdId = 12; return "Symbol";
                case "ZapfDingbats": stdId = 13; return "ZapfDingbats";
            }
            return n;
        }

        private static double[] Identity() { return new double[] { 1, 0, 0, 1, 0, 0 }; }
        private static double[] Translate(double x, double y) { return new double[] { 1, 0, 0, 1, x, y }; }
        private static double[] M6(List<CsToken> o, int start)
        {
            return new double[] { o[start].Num, o[start + 1].Num, o[start + 2].Num, o[start + 3].Num, o[start + 4].Num, o[start + 5].Num };
        }

        /// <summary>
        /// Returns a times b for the [a b c d e f] form, so Mul(Translate(tx, ty), m) moves in m's
        /// space and Mul(m, ctm) applies m first.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            return new double[]
            {
                a[0] * b[0] + a[1] * b[2],
                a[0] * b[1] + a[1] * b[3],
                a[2] * b[0] + a[3] * b[2],
                a[2] * b[1] + a[3] * b[3],
                a[4] * b[0] + a[5] * b[2] + b[4],
                a[4] * b[1] + a[5] * b[3] + b[5],
            };
        }

        /// <summary>
        /// Font data needed for decoding and measuring; widths are per 1000 em units, ascent and
        /// descent are em fractions.
        /// </summary>
        private sealed class ExtFont
        {
            public bool Type0;
            public string Mapped = "";
            public int FirstChar;
            public double[] Widths;           // simpel: /Widths
            public double DefaultWidth = 500; // 1000/em
            public Dictionary<int, double> CidW; // Type0: /W
            public Dictionary<int, string> ToUni;
            public double Ascent = 0.718, Descent = -0.207;
            /// <summary>
            /// Row index into StdFontMetrics.Widths and the ascent tables, or -1 for a non-standard
            /// font.
            /// </summary>
            public int StdId = -1;
        }

        /// <summary>
        /// A value type, so each pushed snapshot is independent apart from the shared font
        /// reference.
        /// </summary>
        private struct GState
        {
            public double[] Ctm;
            public ExtFont Font;
            public double Tfs, Tc, Tw, Tl, Th, Ts, Fr, Fg, Fb;
        }
    }
}
