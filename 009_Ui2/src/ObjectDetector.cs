/*
 * Turns a PDF page into editable overlay objects, and defines an image overlay that can be drawn,
 * rotated, undone and written back to a PDF. PdfPageScanner.ScanPage decodes the bytes from
 * dpl.GetPageContentToString and tokenizes them once. The same token list feeds two passes: an
 * image pass that tracks the graphics matrix, and a text pass that tracks text position and font
 * size and then merges fragments line by line into blocks. When that yields no text block, the
 * library's own text-block extraction on the file is used. Detected bounds are stored as fractions
 * of the page width and height. ImageOverlayObject holds a bitmap, straightens it by its EXIF
 * orientation, and saves each rotated state as a temporary PNG that ApplyToPdf places on the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using DebenuPDFLibraryDLL1611;

namespace PDFixer
{
    /// <summary>
    /// Inspecteert de content stream van een PDF-pagina en detecteert
    /// afbeeldingen (XObject Do-operators) en tekstblokken (BT/ET + Tj/TJ)
    /// als bewerkbare objecten.
    /// </summary>
    public static class PdfPageScanner
    {
        public static List<PdfOverlayObject> ScanPage(
            PDFLibrary dpl, string filePath, int pageNum,
            double pdfW, double pdfH)
        {
            // The content bytes are decoded as Windows-1252 text so that the ASCII operators,
            // numbers and string delimiters can be tokenized; a null or empty result gives an
            // empty string and skips both passes.
            byte[] contentBytes = dpl.GetPageContentToString();
            string raw = (contentBytes != null && contentBytes.Length > 0)
                ? Encoding.GetEncoding(1252).GetString(contentBytes) : "";
            var objs = new List<PdfOverlayObject>();
            if (raw.Length > 0)
            {
                // Tokenizing once and sharing the list keeps both passes in step with the same
                // operator sequence.
                var tokens = Tokenize(raw);
                objs.AddRange(ParseImages(tokens, pdfW, pdfH));
                objs.AddRange(ParseTextBlocks(tokens, pdfW, pdfH));
            }
            // The file-based fallback runs whenever no DetectedTextBlockObject was found. Its
            // blocks are added after any images already detected, so images found in the stream
            // are kept.
            if (objs.Count == 0 || !HasTextBlocks(objs))
            {
                var nieuw = ScanTextBlocksFromFile(dpl, filePath, pageNum, pdfW, pdfH);
                objs.AddRange(nieuw);
            }
            return objs;
        }

        /// <summary>
        /// Builds a two-line diagnostic string that counts Do and BT tokens in the content stream
        /// and reports what the library's text-block extraction returns for the same page.
        /// </summary>
        public static string DiagnoseImages(PDFLibrary dpl, string filePath, int pageNum, double pdfW, double pdfH)
        {
            byte[] contentBytes = dpl.GetPageContentToString();
            int aantalBytes = contentBytes?.Length ?? 0;
            string raw = aantalBytes > 0
                ? Encoding.GetEncoding(1252).GetString(contentBytes) : "";
            var tokens = aantalBytes > 0 ? Tokenize(raw) : new List<string>();
            // Counts exact token matches only, so a Do or BT inside a string token is not counted,
            // because the tokenizer keeps whole strings as single tokens.
            int aantalDo = 0; foreach (var t in tokens) if (t == "Do") aantalDo++;
            int aantalBT = 0; foreach (var t in tokens) if (t == "BT") aantalBT++;

            // Test ook de tekst-extractie
            int tbList = dpl.ExtractFilePageTextBlocks(filePath, "", pageNum, 0);
            // A list id of 0 means extraction produced nothing; the count is then reported as -1
            // so it can be told apart from an empty list.
            int tbCount = tbList != 0 ? dpl.GetTextBlockCount(tbList) : -1;
            // The text-block list is released right after counting because only the number is
            // needed here.
            if (tbList != 0) dpl.ReleaseTextBlocks(tbList);

            return $"ContentStream: {aantalBytes} bytes | Do={aantalDo} BT={aantalBT}\r\n" +
                   $"ExtractFilePageTextBlocks: listID={tbList} count={tbCount}";
        }

        /// <summary>
        /// Reports whether any entry is a detected text block, which decides in ScanPage whether
        /// the file-based text extraction is needed.
        /// </summary>
        private static bool HasTextBlocks(List<PdfOverlayObject> list)
        {
            foreach (var o in list) if (o is DetectedTextBlockObject) return true;
            return false;
        }

        // ---- image CTM scan ----
        private static List<DetectedImageObject> ParseImages(List<string> tokens, double pdfW, double pdfH)
        {
            // Walks the operators like a small interpreter: numbers queue up as operands, q and Q
            // save and restore the current transformation matrix, cm multiplies into it, and each
            // Do records the unit square mapped through the matrix in force at that moment.
            var list = new List<DetectedImageObject>();
            var stack = new Stack<double[]>();
            // The matrix is held as the six PDF values a b c d e f, starting as the identity.
            var ctm = new double[] { 1, 0, 0, 1, 0, 0 };
            var numBuf = new List<double>();
            foreach (var tok in tokens)
            {
                double v;
                // Numeric tokens only accumulate here; they are consumed by the next operator that
                // needs them.
                if (TryNum(tok, out v)) { numBuf.Add(v); continue; }
                // A copy is pushed so the saved state does not follow later changes to the current
                // matrix.
                if (tok == "q") { stack.Push((double[])ctm.Clone()); numBuf.Clear(); continue; }
                // A Q without a matching q leaves the current matrix as it is instead of throwing
                // on an empty stack.
                if (tok == "Q") { if (stack.Count > 0) ctm = stack.Pop(); numBuf.Clear(); continue; }
                if (tok == "cm")
                {
                    // Only the last six operands are used, so extra numbers left before cm are
                    // ignored; with fewer than six, the matrix stays unchanged.
                    if (numBuf.Count >= 6)
                    {
                        int n = numBuf.Count;
                        ctm = Concat(ctm, numBuf[n - 6], numBuf[n - 5], numBuf[n - 4],
                                          numBuf[n - 3], numBuf[n - 2], numBuf[n - 1]);
                    }
                    numBuf.Clear(); continue;
                }
                if (tok == "Do") { AddImageFromCTM(ctm, pdfW, pdfH, list); numBuf.Clear(); continue; }
                // Any other operator clears the operand queue so its numbers cannot leak into a
                // later cm. String tokens do not clear it.
                if (!IsStringTok(tok)) numBuf.Clear();
            }
            return list;
        }

        private static void AddImageFromCTM(double[] ctm, double pdfW, double pdfH,
                                            List<DetectedImageObject> list)
        {
            // An image fills the unit square (0,0)-(1,1) in its own space, so its corners on the
            // page are the origin (e,f), origin+u, origin+v and origin+u+v. Taking the min and max
            // of these gives an axis-aligned box even when the matrix rotates or skews.
            double ux = ctm[0], uy = ctm[1], vx = ctm[2], vy = ctm[3], ox = ctm[4], oy = ctm[5];
            // Apply rotation: bounding box van 4 hoeken in de bestaande rechthoek (0,0)-(1,1)
            double[] xs = new double[] { ox, ux + ox, vx + ox, ux + vx + ox };
            double[] ys = new double[] { oy, uy + oy, vy + oy, uy + vy + oy };
            double rMinX = Min(xs), rMaxX = Max(xs);
            double rMinY = Min(ys), rMaxY = Max(ys);
            double w = rMaxX - rMinX, h = rMaxY - rMinY;
            // Boxes narrower or lower than 2 units are dropped as too small to edit.
            if (w < 2 || h < 2) return;
            double px1 = rMinX / pdfW;
            // The y value is flipped: PDF y grows upward, so the top edge rMaxY becomes the
            // distance from the page top. Example on a 600x800 page with cm 100 0 0 50 20 30: x
            // runs 20..120 and y runs 30..80, giving 0.033, (800-80)/800 = 0.9, width 0.167 and
            // height 0.0625.
            double py1n = (pdfH - rMaxY) / pdfH;
            double pw = w / pdfW;
            double ph = h / pdfH;
            // Boxes whose top-left corner lies more than 5% outside the page are dropped; corners
            // slightly outside are kept and clamped to 0 below.
            if (px1 < -0.05 || px1 > 1.05 || py1n < -0.05 || py1n > 1.05) return;
            list.Add(new DetectedImageObject(0)
            {
                NormalizedBounds = new RectangleF(
                    (float)Math.Max(0, px1), (float)Math.Max(0, py1n),
                    (float)pw, (float)ph)
            });
        }

        // ---- text block scan ----
        private static List<DetectedTextBlockObject> ParseTextBlocks(List<string> tokens, double pdfW, double pdfH)
        {
            // Collects text fragments as (x, y, font size, text) tuples. Each tuple's position is
            // the start of the current text line as set by Tm, Td, TD or T*, not the running glyph
            // position.
            var parts = new List<(double x, double y, double fs, string txt)>();
            var numBuf = new List<double>();
            bool inBT = false;
            double posX = 0, posY = 0, txtRegelX = 0, txtRegelY = 0;
            // The font size carries over between BT/ET blocks and starts at 12 until a Tf or a
            // usable Tm sets it.
            double fs = 12;
            string singleString = "";
            bool inTJ = false;
            var tjBuf = new StringBuilder();

            foreach (var tok in tokens)
            {
                if (TryNum(tok, out double v)) { numBuf.Add(v); continue; }

                if (IsStringTok(tok))
                {
                    string s = ExtractString(tok);
                    // Inside a [ ... ] array, string pieces are concatenated; the numbers between
                    // them (kerning) are queued and discarded, not added as spacing.
                    if (inTJ) tjBuf.Append(s);
                    else singleString = s;
                    continue;
                }

                switch (tok)
                {
                    case "BT":
                        // BT resets the position and line start to the origin and forgets any
                        // pending string, so text from a previous block is not reused.
                        inBT = true; posX = posY = txtRegelX = txtRegelY = 0;
                        singleString = ""; numBuf.Clear(); break;
                    case "ET":
                        inBT = false; numBuf.Clear(); break;

                    case "Tf":
                        // The last operand of Tf is the size; its absolute value is taken and
                        // raised to at least 1, so negative or zero sizes still give a usable
                        // height.
                        if (inBT && numBuf.Count >= 1)
                            fs = Math.Max(1, Math.Abs(numBuf[numBuf.Count - 1]));
                        numBuf.Clear(); break;

                    case "Tm":
                        if (inBT && numBuf.Count >= 6)
                        {
                            int n = numBuf.Count;
                            posX = txtRegelX = numBuf[n - 2];
                            posY = txtRegelY = numBuf[n - 1];
                            // estimate font from Tm x-scale
                            double xm = Math.Abs(numBuf[n - 6]);
                            // The Tm a component overrides the Tf size only when it lies between 4
                            // and 200. Example: Tf size 1 followed by 12 0 0 12 x y Tm gives fs =
                            // 12, whereas an a of 1 keeps the Tf value.
                            if (xm >= 4 && xm < 200) fs = xm;
                        }
                        numBuf.Clear(); break;

                    case "Td": case "TD":
                        if (inBT && numBuf.Count >= 2)
                        {
                            // Td and TD move relative to the current position, and the new point
                            // also becomes the start of the line.
                            posX += numBuf[numBuf.Count - 2];
                            posY += numBuf[numBuf.Count - 1];
                            txtRegelX = posX; txtRegelY = posY;
                        }
                        numBuf.Clear(); break;

                    case "T*":
                        // Without a tracked leading, T* moves down by 1.2 times the font size.
                        // Example: fs 10 lowers the line by 12 units.
                        if (inBT) { posY -= fs * 1.2; txtRegelY = posY; }
                        numBuf.Clear(); break;

                    case "[":
                        if (inBT) { inTJ = true; tjBuf.Clear(); }
                        numBuf.Clear(); break;

                    case "]":
                        // Closing the array also copies its text into singleString, so a Tj that
                        // follows can still use it; TJ itself reads tjBuf directly.
                        inTJ = false; singleString = tjBuf.ToString(); numBuf.Clear(); break;

                    case "Tj":
                        // Whitespace-only strings are skipped, and strings shown outside BT/ET are
                        // never recorded.
                        if (inBT && !string.IsNullOrWhiteSpace(singleString))
                            parts.Add((txtRegelX, txtRegelY, fs, singleString));
                        singleString = ""; numBuf.Clear(); break;

                    case "TJ":
                        if (inBT && tjBuf.Length > 0)
                            parts.Add((txtRegelX, txtRegelY, fs, tjBuf.ToString()));
                        // After TJ, all string state is cleared so the next show operator starts
                        // empty.
                        tjBuf.Clear(); inTJ = false; singleString = ""; numBuf.Clear(); break;

                    default:
                        if (!IsStringTok(tok)) numBuf.Clear();
                        break;
                }
            }

            // All fragments of the page go through a single grouping step after the whole stream
            // has been read.
            return GroupIntoBlocks(parts, pdfW, pdfH);
        }

        private static List<DetectedTextBlockObject> GroupIntoBlocks(
            List<(double x, double y, double fs, string txt)> items,
            double pdfW, double pdfH)
        {
            // Merges fragments whose baselines are close into one block per line and converts each
            // block's box to page fractions with y measured from the top.
            var result = new List<DetectedTextBlockObject>();
            if (items.Count == 0) return result;

            // Sorteer: eerst op PDF-y aflopend (bovenaan), dan op x
            items.Sort((a, b) =>
            {
                int cmp = b.y.CompareTo(a.y);
                if (cmp == 0) return a.x.CompareTo(b.x);
                return cmp;
            });

            var used = new bool[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                if (used[i]) continue;
                var seed = items[i];
                // Begin block met zaadje-item
                double minX = seed.x, maxX = seed.x + EstimateWidth(seed.txt, seed.fs);
                double minY = seed.y - seed.fs * 0.2, maxY = seed.y + seed.fs;
                var sb = new StringBuilder(seed.txt);
                used[i] = true;

                for (int j = i + 1; j < items.Count; j++)
                {
                    if (used[j]) continue;
                    var other = items[j];
                    // Zelfde of nabije baseline?
                    if (Math.Abs(other.y - seed.y) > Math.Max(seed.fs, other.fs) * 0.6) continue;
                    minX = Math.Min(minX, other.x);
                    maxX = Math.Max(maxX, other.x + EstimateWidth(other.txt, other.fs));
                    minY = Math.Min(minY, other.y - other.fs * 0.2);
                    maxY = Math.Max(maxY, other.y + other.fs);
                    // Fragments are joined with one space, whatever the actual gap between them.
                    sb.Append(" ");
                    sb.Append(other.txt);
                    used[j] = true;
                }

                double px1 = minX, py1 = maxY;
                double pw = maxX - minX, ph = maxY - minY;
                // A block is skipped when it is less than 1 unit wide or high, but its fragments
                // stay marked as used.
                if (pw < 1 || ph < 1) continue;

                double nx = px1 / pdfW;
                // As with images, the block's top edge maxY is flipped into a distance from the
                // page top before dividing.
                double ny = (pdfH - py1) / pdfH;
                double nw = pw / pdfW;
                double nh = ph / pdfH;
                if (nx < -0.05 || nx > 1.05 || ny < -0.05 || ny > 1.05) continue;

                string text = sb.ToString().Trim();
                // A placeholder text is used if the joined text ends up blank after trimming.
                if (string.IsNullOrWhiteSpace(text)) text = "Tekst";

                result.Add(new DetectedTextBlockObject
                {
                    Text = text,
                    FontSize = seed.fs,
                    NormalizedBounds = new RectangleF(
                        (float)Math.Max(0, nx), (float)Math.Max(0, ny),
                        (float)nw, (float)nh)
                });
            }
            return result;
        }

        /// <summary>
        /// Assumes an average glyph is 0.55 of the font size wide. Example: "Hello" at size 10 is
        /// estimated at 5 x 10 x 0.55 = 27.5 units.
        /// </summary>
        private static double EstimateWidth(string text, double fs) => text.Length * fs * 0.55;

        private static List<DetectedTextBlockObject> ScanTextBlocksFromFile(
            PDFLibrary dpl, string filePath, int pageNum,
            double pdfW, double pdfH)
        {
            var list = new List<DetectedTextBlockObject>();
            // Asks the library to extract text blocks straight from the file for this page number;
            // a returned id of 0 means there is nothing to release and the list stays empty.
            int tbList = dpl.ExtractFilePageTextBlocks(filePath, "", pageNum, 0);
            if (tbList == 0) return list;
            // The try/finally releases the library's text-block list even if reading a block
            // throws.
            try
            {
                int count = dpl.GetTextBlockCount(tbList);
                // Blocks are numbered from 1 to count in the library's API.
                for (int i = 1; i <= count; i++)
                {
                    // Bound indices 1,2 and 5,6 give two opposite corners of the block. Taking min
                    // and max makes the box independent of which corner comes first.
                    double x1 = dpl.GetTextBlockBound(tbList, i, 1);
                    double y1 = dpl.GetTextBlockBound(tbList, i, 2);
                    double x3 = dpl.GetTextBlockBound(tbList, i, 5);
                    double y3 = dpl.GetTextBlockBound(tbList, i, 6);
                    double pdfX = Math.Min(x1, x3);
                    double pdfW2 = Math.Max(x1, x3) - pdfX;
                    double pdfY = Math.Min(y1, y3);
                    double pdfH2 = Math.Max(y1, y3) - pdfY;
                    // Degenerate blocks with zero or negative size, and blocks with blank text,
                    // are skipped.
                    if (pdfW2 <= 0 || pdfH2 <= 0) continue;
                    string text = dpl.GetTextBlockText(tbList, i);
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    list.Add(new DetectedTextBlockObject
                    {
                        Text = text,
                        FontName = dpl.GetTextBlockFontName(tbList, i),
                        FontSize = dpl.GetTextBlockFontSize(tbList, i),
                        NormalizedBounds = new RectangleF(
                            (float)(pdfX / pdfW), (float)(pdfY / pdfH),
                            (float)(pdfW2 / pdfW), (float)(pdfH2 / pdfH))
                    });
                }
            }
            finally { dpl.ReleaseTextBlocks(tbList); }
            return list;
        }

        /// <summary>
        /// Returns the new cm matrix multiplied in front of the current one (new x current), the
        /// order PDF uses for cm. Example: identity followed by cm 2 0 0 2 10 20 gives 2 0 0 2 10
        /// 20; a second cm 1 0 0 1 5 5 then moves the origin to 20, 30 because the offset is scaled
        /// by 2.
        /// </summary>
        private static double[] Concat(double[] m, double na, double nb, double nc,
                                       double nd, double ne, double nf)
            => new double[]
            {
                na*m[0]+nb*m[2], na*m[1]+nb*m[3],
                nc*m[0]+nd*m[2], nc*m[1]+nd*m[3],
                ne*m[0]+nf*m[2]+m[4], ne*m[1]+nf*m[3]+m[5]
            };

        /// <summary>
        /// Both helpers expect a non-empty array; here they always receive the four corner values.
        /// </summary>
        private static double Min(double[] v) { double m = v[0]; foreach (double x in v) if (x < m) m = x; return m; }
        private static double Max(double[] v) { double m = v[0]; foreach (double x in v) if (x > m) m = x; return m; }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" reads as a half whatever the user's locale.
        /// NumberStyles.Float accepts a leading sign, a decimal point and an exponent; any other
        /// token fails.
        /// </summary>
        private static bool TryNum(string s, out double v)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// A string token is one the tokenizer built as (...) or &lt;...&gt;; dictionary markers
        /// &lt;&lt; and &gt;&gt; are separate tokens.
        /// </summary>
        private static bool IsStringTok(string s)
        {
            if (s.Length < 2) return false;
            return (s[0] == '(' && s[s.Length - 1] == ')')
                || (s[0] == '<' && s[s.Length - 1] == '>');
        }

        private static string ExtractString(string tok)
        {
            // Literal strings keep their raw escapes from the tokenizer. Here \n, \r and \t become
            // control characters, and any other escaped character is taken as is, so \( gives (
            // and \\ gives \.
            if (tok.StartsWith("(") && tok.EndsWith(")"))
            {
                string inner = tok.Substring(1, tok.Length - 2);
                var sb = new StringBuilder();
                for (int i = 0; i < inner.Length; i++)
                {
                    if (inner[i] == '\\' && i + 1 < inner.Length)
                    {
                        char c = inner[++i];
                        switch (c)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            default: sb.Append(c); break;
                        }
                    }
                    else
                    {
                        char c = inner[i];
                        // Unescaped characters below 32 are dropped, so raw line breaks inside a
                        // literal do not reach the text.
                        if (c >= 32) sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            if (tok.StartsWith("<") && tok.EndsWith(">"))
            {
                // Hex strings have whitespace removed first. An odd digit count is padded with a
                // trailing 0, as the PDF format prescribes, so <414> is read as 41 40. The bytes
                // are then decoded as Windows-1252.
                string hex = new string(Array.FindAll(tok.Substring(1, tok.Length - 2).ToCharArray(), c => !char.IsWhiteSpace(c)));
                if (hex.Length % 2 != 0) hex += "0";
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return Encoding.GetEncoding(1252).GetString(bytes);
            }
            // Any other token yields an empty string.
            return "";
        }

        // ---- tokenizer ----
        private static List<string> Tokenize(string content)
        {
            // Splits content into PDF lexical tokens: comments are skipped, and literal and hex
            // strings, << >>, brackets and braces each become one token. Everything else runs up
            // to the next whitespace or delimiter.
            var tok = new List<string>();
            int i = 0, n = content.Length;
            while (i < n)
            {
                char ch = content[i];
                // A % comment runs to the end of the line and produces no token.
                if (ch == '%') { while (i < n && content[i] != '\n' && content[i] != '\r') i++; continue; }
                if (char.IsWhiteSpace(ch)) { i++; continue; }

                if (ch == '(')
                {
                    var sb = new StringBuilder("(");
                    i++; int depth = 1;
                    while (i < n && depth > 0)
                    {
                        char c = content[i];
                        // A backslash and the character after it are copied together, so an
                        // escaped parenthesis does not change the nesting depth.
                        if (c == '\\' && i + 1 < n) { sb.Append(c); sb.Append(content[++i]); i++; continue; }
                        if (c == '(') depth++;
                        else if (c == ')') { depth--; if (depth == 0) { i++; sb.Append(')'); break; } }
                        sb.Append(c); i++;
                    }
                    tok.Add(sb.ToString()); continue;
                }
                if (ch == '<')
                {
                    // << is checked before hex strings so dictionaries are not read as hex data.
                    if (i + 1 < n && content[i + 1] == '<') { tok.Add("<<"); i += 2; continue; }
                    var sb = new StringBuilder("<"); i++;
                    while (i < n && content[i] != '>') sb.Append(content[i++]);
                    // The closing > is appended even when the input ends first, so IsStringTok
                    // still sees a hex string.
                    sb.Append('>'); if (i < n) i++;
                    tok.Add(sb.ToString()); continue;
                }
                if (ch == '>' && i + 1 < n && content[i + 1] == '>') { tok.Add(">>"); i += 2; continue; }
                if (ch == '[') { tok.Add("["); i++; continue; }
                if (ch == ']') { tok.Add("]"); i++; continue; }
                if (ch == '{') { tok.Add("{"); i++; continue; }
                if (ch == '}') { tok.Add("}"); i++; continue; }

                int s = i;
                while (i < n && !char.IsWhiteSpace(content[i])
                    && content[i] != '(' && content[i] != ')'
                    && content[i] != '<' && content[i] != '>'
                    && content[i] != '[' && content[i] != ']'
                    && content[i] != '{' && content[i] != '}' && content[i] != '%') i++;
                if (i > s) tok.Add(content.Substring(s, i - s));
                else i++;
            }
            return tok;
        }
    }

    /// <summary>
    /// PDF-afbeelding als bewerkbaar object: verplaatsbaar, resizebaar en roteerbaar.
    /// </summary>
    public class ImageOverlayObject : PdfOverlayObject
    {
        /// <summary>
        /// The in-memory bitmap used for drawing and rotating; it stays null when the file did not
        /// exist at construction.
        /// </summary>
        private readonly System.Drawing.Image _image;
        private string _bewerktPad; // pad van de (eventueel gedraaide) afbeelding op schijf

        /// <summary>
        /// The path given to the constructor; it is never replaced, even after rotation.
        /// </summary>
        public string FilePath { get; }

        /// <summary>Het huidige draaistand van de afbeelding in graden (0/90/180/270).</summary>
        public int Draaiing { get; private set; }

        /// <summary>Of dit een achtergrondafbeelding is (staat dan helemaal onderaan).</summary>
        public bool Achter { get; set; }

        // Afbeeldingspad in de PDF: de eventueel roteerde versie, anders het origineel.
        public string PdfPad => _bewerktPad ?? FilePath;

        /// <summary>
        /// Creates a new object from PdfPad, so the copy reads the rotated pixels from disk and
        /// starts with rotation 0. The background flag is copied, and null is returned if building
        /// the copy throws.
        /// </summary>
        public override PdfOverlayObject Kopie()
        {
            try
            {
                var k = NeemBasisOver(new ImageOverlayObject(this.PdfPad));
                k.Achter = this.Achter;
                return k;
            }
            catch (Exception) { return null; }
        }

        public string StampId;
        public ImageOverlayObject(string filePath)
        {
            // A missing file leaves _image null; the object is then drawn as a placeholder and
            // skipped when written to the PDF.
            FilePath = filePath;
            if (System.IO.File.Exists(filePath))
            {
                using (var org = new System.Drawing.Bitmap(filePath))
                {
                    // Telefoonfoto's bewaren hun stand vaak alleen als EXIF-oriëntatie,
                    // dan ligt het beeld scheef op de pagina. Draai het op basis van EXIF.
                    bool gedraaid = ZetRechtVolgensExif(org);
                    // The pixels are copied into a new bitmap so the one read from the file can be
                    // disposed at the end of the using block. The EXIF correction is applied
                    // before the copy.
                    _image = new System.Drawing.Bitmap(org);
                    if (gedraaid)
                        BewaarBewerkt();
                }
            }
        }

        // Draai de afbeelding zodat EXIF-oriëntatie 1.
        // Geeft true als er gedraaid is (dan moet het bestand opnieuw worden opgeslagen).
        private static bool ZetRechtVolgensExif(System.Drawing.Image beeld)
        {
            // Reads the EXIF orientation tag and applies the matching RotateFlip. Values 2 to 8
            // each map to one flip or rotation; 1, unknown values or a missing tag return false.
            // Any error while reading counts as "no EXIF".
            try
            {
                const int oriëntatieTag = 0x0112; // 274
                foreach (int tagId in beeld.PropertyIdList)
                {
                    if (tagId != oriëntatieTag) continue;
                    var item = beeld.GetPropertyItem(oriëntatieTag);
                    // The tag value is read as a 16-bit number from its first two bytes; a shorter
                    // value counts as orientation 1.
                    int waarde = (item.Value != null && item.Value.Length >= 2)
                        ? BitConverter.ToUInt16(item.Value, 0) : 1;
                    System.Drawing.RotateFlipType draai;
                    switch (waarde)
                    {
                        case 2: draai = System.Drawing.RotateFlipType.RotateNoneFlipX; break;
                        case 3: draai = System.Drawing.RotateFlipType.Rotate180FlipNone; break;
                        case 4: draai = System.Drawing.RotateFlipType.Rotate180FlipX; break;
                        case 5: draai = System.Drawing.RotateFlipType.Rotate90FlipX; break;
                        case 6: draai = System.Drawing.RotateFlipType.Rotate90FlipNone; break;
                        case 7: draai = System.Drawing.RotateFlipType.Rotate270FlipX; break;
                        case 8: draai = System.Drawing.RotateFlipType.Rotate270FlipNone; break;
                        default: return false; // al in orde
                    }
                    beeld.RotateFlip(draai);
                    // Verwijder de EXIF, anders draait een toepassing het OPNIEUW.
                    beeld.RemovePropertyItem(oriëntatieTag);
                    return true;
                }
            }
            catch { /* geen EXIF of niet uitleesbaar */ }
            return false;
        }

        // ---- Ongedaan maken: vastleggen en terugzetten van een afbeelding ----
        // We leggen de afbeelding zelf niet vast (die blijft op schijf), alleen positie,
        // grootte, draaistand en achtergrond- of voorgrondstatus.
        public override object CaptureState()
        {
            // Stores bounds, rotation and background flag as a three-item array; RestoreState
            // reads them back by position.
            return new object[] { NormalizedBounds, Draaiing, Achter };
        }

        public override void RestoreState(object state)
        {
            var onderdelen = state as object[];
            // Any other state shape is passed on to the base class.
            if (onderdelen == null) { base.RestoreState(state); return; }
            NormalizedBounds = (System.Drawing.RectangleF)onderdelen[0];

            // Zet de draaistand terug door het afbeeldingsbestand passend te draaien.
            int gewenst = (int)onderdelen[1];
            // Rotation is restored by turning the image on disk in 90-degree steps. Example: from
            // 270 to 90 takes two calls, 270 to 0 to 90. The cap of four calls ends the loop if
            // Roteer90 cannot change Draaiing, for example when there is no image.
            for (int i = 0; i < 4 && this.Draaiing != gewenst; i++)
                Roteer90();

            // Arrays with only two entries leave Achter unchanged.
            if (onderdelen.Length > 2) Achter = (bool)onderdelen[2];
        }

        // Draai de afbeelding zelf 90 graden. We slaan de gedraaide versie op schijf op
        // en gebruiken die in de PDF en weergave, in tegenstelling tot het draaien van de hele pagina.
        public void Roteer90()
        {
            if (_image == null) return;
            try
            {
                // The in-memory image is rotated clockwise first; Draaiing is updated only if that
                // succeeds, then the new state is saved to disk.
                _image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                Draaiing = (Draaiing + 90) % 360; // houd de werkelijke draaistand bij
                BewaarBewerkt();
            }
            catch { }
        }

        // Schrijf de huidige (gedraaide) afbeelding als PNG naar het tijdelijk bestand,
        // maak een tijdelijk pad als dat er nog niet is.
        private void BewaarBewerkt()
        {
            try
            {
                if (_bewerktPad == null)
                {
                    // The temporary file lives under the temp folder in PDFixer\objecten. Its name
                    // is the original base name, an underscore, eight hex digits from a new GUID
                    // and .png. The path is created once per object and overwritten on later
                    // rotations.
                    var map = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "PDFixer", "objecten");
                    System.IO.Directory.CreateDirectory(map);
                    _bewerktPad = System.IO.Path.Combine(map,
                        System.IO.Path.GetFileNameWithoutExtension(FilePath) + "_" +
                        System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
                }
                _image.Save(_bewerktPad, System.Drawing.Imaging.ImageFormat.Png);
            }
            catch { _bewerktPad = null; }
        }

        // Beeldverhouding van de afbeelding (gebruikt bij toevoegen, behoud beeldverhouding).
        public float AspectRatio
        {
            // Width divided by height, 1 when there is no image. Example: 4000x3000 gives 1.333.
            get { return (_image != null && _image.Height > 0) ? (float)_image.Width / _image.Height : 1f; }
        }

        public override bool KeepAspectByDefault { get { return true; } }

        public override void DrawContent(System.Drawing.Graphics g, System.Drawing.RectangleF bounds, float pageScale)
        {
            if (_image != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The image is stretched to fill the given bounds, so its proportions depend on
                // the bounds.
                g.DrawImage(_image, bounds);
            }
            else
            {
                // Without a bitmap, a grey box with a red question mark marks the missing image.
                g.FillRectangle(System.Drawing.Brushes.LightGray, bounds);
                using (var fmt = System.Drawing.StringFormat.GenericDefault)
                    g.DrawString("?", System.Drawing.SystemFonts.DefaultFont, System.Drawing.Brushes.Red, bounds, fmt);
            }
        }

        public override void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
            Dictionary<string, int> imgCache, List<string> fntNames, List<int> fntIds)
        {
            // Gebruik het bewerkte pad (eventueel gedraaid) - zo draait de afbeelding echt mee.
            string padInPdf = PdfPad;
            if (!System.IO.File.Exists(padInPdf)) return;
            // The cache maps a file path to the library's image id, so an image used several times
            // is added to the document only once per cache.
            if (!imgCache.ContainsKey(padInPdf))
                imgCache[padInPdf] = dpl.AddImageFromFile(padInPdf, 6);
            dpl.SelectImage(imgCache[padInPdf]);

            // Normalized bounds are scaled back to page units by the page size, with no y flip
            // here.
            double pdfX = NormalizedBounds.X * pdfW;
            double pdfY = NormalizedBounds.Y * pdfH;
            double destW = NormalizedBounds.Width * pdfW;
            double destH = NormalizedBounds.Height * pdfH;
            dpl.DrawImage(pdfX, pdfY, destW, destH);
        }

        ~ImageOverlayObject()
        {
            // The finalizer disposes the bitmap; the class has no other cleanup path in this code.
            _image?.Dispose();
        }
    }
}
