/*
 * Finds images and text on one PDF page and returns them as detected overlay objects with
 * normalized bounds. The content stream of the page currently selected in the library is decoded
 * with code page 1252 and split into tokens. One pass over the tokens tracks the transformation
 * matrix and treats each Do as an image placed by it. A second pass follows the text operators to
 * collect positioned strings, which are then merged into blocks by baseline. If no text block
 * comes out of the parsing, the library's text-block extraction on the file is appended instead.
 * DiagnoseImages runs the same first steps and reports operator counts as a string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using DebenuPDFLibraryDLL1611;
using TalbeNia;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace SyreVik
{
    public static class PdfPageScanner
    {
        // ═══ PUBLIEKE SCAN-METHODE ════════════════════════════════════════

        public static List<PdfOverlayObject> ScanPage(PDFLibrary dpl, string filePath,
            int pageNum, double pdfW, double pdfH)
        {
            // pageNum plays no part here; it is only used by the fallback extraction. Code page
            // 1252 is single-byte, so each byte becomes exactly one character.
            byte[] rawBytes = dpl.GetPageContentToString();
            string content  = (rawBytes != null && rawBytes.Length > 0)
                ? Encoding.GetEncoding(1252).GetString(rawBytes) : "";

            var result = new List<PdfOverlayObject>();
            if (content.Length > 0)
            {
                // Both parsers read the same token list, and each keeps its own operand list.
                List<string> tokens = Tokenize(content);
                result.AddRange(ParseImages(tokens, pdfW, pdfH));
                result.AddRange(ParseTextBlocks(tokens, pdfW, pdfH));
            }

            // Fallback naar ExtractFilePageTextBlocks als native token-parser geen tekst vindt
            if (result.Count == 0 || !HasTextBlocks(result))
                result.AddRange(ScanTextBlocksFromFile(dpl, filePath, pageNum, pdfW, pdfH));

            // Parsed images stay in the result when fallback text blocks are appended, so it can
            // mix both sources.
            return result;
        }

        // ═══ DIAGNOSE-METHODE ─────────────────────────────────────────────

        public static string DiagnoseImages(PDFLibrary dpl, string filePath,
            int pageNum, double pdfW, double pdfH)
        {
            // Repeats ScanPage's decoding and counts the Do and BT tokens, then asks the library
            // for text blocks directly. A count of -1 in the report means the extraction returned
            // list id 0.
            byte[] raw   = dpl.GetPageContentToString();
            int    bytes = raw != null ? raw.Length : 0;
            string c     = bytes > 0 ? Encoding.GetEncoding(1252).GetString(raw) : "";
            var    tok   = bytes > 0 ? Tokenize(c) : new List<string>();

            int doOperators = 0;
            foreach (string t in tok) if (t == "Do") doOperators++;
            int btOperators = 0;
            foreach (string t in tok) if (t == "BT") btOperators++;

            int tbList  = dpl.ExtractFilePageTextBlocks(filePath, "", pageNum, 0);
            int tbCount = tbList != 0 ? dpl.GetTextBlockCount(tbList) : -1;
            // Only the count is needed, so the list is released straight away.
            if (tbList != 0) dpl.ReleaseTextBlocks(tbList);

            return $"ContentStream: {bytes} bytes | Do={doOperators} BT={btOperators}\r\n" +
                   $"ExtractFilePageTextBlocks: listID={tbList} count={tbCount}";
        }

        // ═══ HELPERS ══════════════════════════════════════════════════════

        private static bool HasTextBlocks(List<PdfOverlayObject> list)
        {
            foreach (var obj in list)
                if (obj is DetectedTextBlockObject) return true;
            return false;
        }

        // ═══ MATRIX OPERATOR PARSER (q/Q/cm/Do) ═══════════════════════════

        private static List<DetectedImageObject> ParseImages(
            List<string> tokens, double pdfW, double pdfH)
        {
            // The matrix starts as the identity; q saves a copy and Q restores it, following the
            // save and restore nesting of the stream.
            var result = new List<DetectedImageObject>();
            var stateStack = new Stack<double[]>();
            double[] ctm = { 1, 0, 0, 1, 0, 0 };
            // Collects the numbers seen since the last operator; every operator either uses them
            // or throws them away.
            var nums = new List<double>();

            foreach (string tok in tokens)
            {
                if (TryNum(tok, out double v)) { nums.Add(v); continue; }

                switch (tok)
                {
                    case "q":
                        stateStack.Push((double[])ctm.Clone());
                        nums.Clear();
                        break;
                    case "Q":
                        // An unmatched Q is ignored rather than popping an empty stack.
                        if (stateStack.Count > 0) ctm = stateStack.Pop();
                        nums.Clear();
                        break;
                    case "cm":
                        // Only the last six numbers are used; with fewer than six, the matrix
                        // stays as it is.
                        if (nums.Count >= 6)
                        {
                            int n = nums.Count;
                            // Concat multiplies the new matrix in front of the current one, using
                            // the [a b c d e f] layout. For example, a translate by (10,20)
                            // applied to the identity yields [1 0 0 1 10 20], and the result's
                            // translation also includes the current e and f.
                            ctm = Concat(ctm,
                                nums[n - 6], nums[n - 5], nums[n - 4],
                                nums[n - 3], nums[n - 2], nums[n - 1]);
                        }
                        nums.Clear();
                        break;
                    case "Do":
                        // Every Do counts as an image filling the unit square under the current
                        // matrix; the name token before it is not checked.
                        AddImageFromCTM(ctm, pdfW, pdfH, result);
                        nums.Clear();
                        break;
                    default:
                        // Names and other operators reset the pending numbers, but string tokens
                        // leave them in place.
                        if (!IsStringTok(tok)) nums.Clear();
                        break;
                }
            }
            return result;
        }

        private static void AddImageFromCTM(double[] ctm,
            double pdfW, double pdfH, List<DetectedImageObject> list)
        {
            // The corners of the unit square are transformed, and the box around them becomes the
            // bounds. For example, a=200, d=100, tx=50, ty=600 gives x 50..250 and y 600..700.
            double a = ctm[0], b = ctm[1], c = ctm[2], d = ctm[3], tx = ctm[4], ty = ctm[5];
            double[] xs = { tx, a + tx, c + tx, a + c + tx };
            double[] ys = { ty, b + ty, d + ty, b + d + ty };
            double minX = Min(xs), maxX = Max(xs);
            double minY = Min(ys), maxY = Max(ys);
            double pdfBboxW = maxX - minX;
            double pdfBboxH = maxY - minY;
            // Boxes narrower or lower than 2 units are skipped.
            if (pdfBboxW < 2 || pdfBboxH < 2) return;   // te klein

            double normX = minX / pdfW;
            // PDF y grows upward, so the top edge is measured from the page top. With pdfH 792 and
            // maxY 700, normY = 92/792 ≈ 0.116.
            double normY = (pdfH - maxY) / pdfH;
            double normW = pdfBboxW / pdfW;
            double normH = pdfBboxH / pdfH;

            // Boxes whose origin lies more than 5% outside the page are dropped. A small overhang
            // is kept, with X and Y clamped to 0 while width and height stay as computed.
            if (normX < -0.05 || normX > 1.05) return;
            if (normY < -0.05 || normY > 1.05) return;

            list.Add(new DetectedImageObject(0)
            {
                NormalizedBounds = new RectangleF(
                    (float)Math.Max(0, normX), (float)Math.Max(0, normY),
                    (float)normW, (float)normH)
            });
        }

        // ═══ TEXT BLOCK PARSER ════════════════════════════════════════════

        private static List<DetectedTextBlockObject> ParseTextBlocks(
            List<string> tokens, double pdfW, double pdfH)
        {
            // Each item is one shown string with its line start position and font size, in PDF
            // units with y pointing up.
            var rawItems = new List<(double x, double y, double fs, string text)>();

            bool inBT = false;
            // lm is the position recorded for each string, and td is the running Td origin; BT
            // resets both to 0.
            double lmX = 0, lmY = 0, tdX = 0, tdY = 0;
            // The font size stays at 12 until Tf or Tm sets one.
            double curFont = 12;
            string pendingText = "";
            bool inArray = false;
            var arrayText = new StringBuilder();
            var nums = new List<double>();

            foreach (string tok in tokens)
            {
                if (TryNum(tok, out double v)) { nums.Add(v); continue; }

                // Strings are handled before the operator switch, so they never clear nums. Inside
                // an array their parts are joined; outside one, the last string wins.
                if (IsStringTok(tok))
                {
                    string decoded = ExtractString(tok);
                    if (inArray) arrayText.Append(decoded);
                    else pendingText = decoded;
                    continue;
                }

                switch (tok)
                {
                    case "BT":
                        inBT = true;
                        lmX = lmY = tdX = tdY = 0;
                        pendingText = "";
                        nums.Clear();
                        break;

                    case "ET":
                        inBT = false;
                        nums.Clear();
                        break;

                    case "Tf":
                        if (inBT && nums.Count >= 1)
                        {
                            // The last operand of Tf is the size. The absolute value with a floor
                            // of 1 keeps it positive, so -0.5 becomes 1.
                            double fs = Math.Abs(nums[nums.Count - 1]);
                            curFont = Math.Max(1, fs);
                        }
                        nums.Clear();
                        break;

                    case "Tm":
                        if (inBT && nums.Count >= 6)
                        {
                            int n = nums.Count;
                            // e and f of Tm set the line start directly. The matrix's a value
                            // replaces the font size only when it lies in [4, 200).
                            tdX = lmX = nums[n - 2];
                            tdY = lmY = nums[n - 1];
                            double scaleY = Math.Abs(nums[n - 6]);
                            if (scaleY >= 4 && scaleY < 200) curFont = scaleY;
                        }
                        nums.Clear();
                        break;

                    case "Td":
                    case "TD":
                        if (inBT && nums.Count >= 2)
                        {
                            // The move is relative to the previous line start: for example,
                            // (72,700) followed by 0 -14 Td gives (72,686). TD is treated the same
                            // way.
                            tdX += nums[nums.Count - 2];
                            tdY += nums[nums.Count - 1];
                            lmX = tdX;
                            lmY = tdY;
                        }
                        nums.Clear();
                        break;

                    case "T*":
                        if (inBT)
                        {
                            // Line spacing is taken as 1.2 times the font size, so at 12 the line
                            // moves down 14.4.
                            lmY -= curFont * 1.2;
                            tdY = lmY;
                        }
                        nums.Clear();
                        break;

                    case "[":
                        // Arrays only open inside BT; outside BT, strings keep going to
                        // pendingText.
                        if (inBT) { inArray = true; arrayText.Clear(); }
                        nums.Clear();
                        break;

                    case "]":
                        inArray = false;
                        // The joined array text also becomes pendingText, while TJ reads arrayText
                        // itself.
                        pendingText = arrayText.ToString();
                        nums.Clear();
                        break;

                    case "Tj":
                        // Blank strings are skipped. The position is the line start, so several
                        // strings on one line share the same x.
                        if (inBT && !string.IsNullOrWhiteSpace(pendingText))
                            rawItems.Add((lmX, lmY, curFont, pendingText));
                        pendingText = "";
                        nums.Clear();
                        break;

                    case "TJ":
                        if (inBT && arrayText.Length > 0)
                            rawItems.Add((lmX, lmY, curFont, arrayText.ToString()));
                        arrayText.Clear(); inArray = false; pendingText = "";
                        nums.Clear();
                        break;

                    default:
                        if (!IsStringTok(tok)) nums.Clear();
                        break;
                }
            }

            return GroupIntoBlocks(rawItems, pdfW, pdfH);
        }

        private static List<DetectedTextBlockObject> GroupIntoBlocks(
            List<(double x, double y, double fs, string text)> items,
            double pdfW, double pdfH)
        {
            var result = new List<DetectedTextBlockObject>();
            if (items.Count == 0) return result;

            // Sorteer: hoogste Y eerst (= bovenaan in PDF-pagina), dan naar X
            items.Sort((a, b) =>
            {
                // Items are sorted top of page first (larger y), then left to right. For example,
                // (40,700) comes before (100,700), which comes before (50,680).
                int cmp = b.y.CompareTo(a.y);
                return cmp != 0 ? cmp : a.x.CompareTo(b.x);
            });

            // Marks items that are already merged, so each item lands in exactly one block.
            var used = new bool[items.Count];

            for (int i = 0; i < items.Count; i++)
            {
                if (used[i]) continue;

                double minX  = items[i].x;
                double maxY  = items[i].y;
                double maxFs = items[i].fs;
                // The seed item opens the box: estimated width, a bottom 0.2 times the size below
                // the baseline, and the top (maY) one size above it.
                double maxX  = minX + EstimateWidth(items[i].text, maxFs);
                double minY  = maxY - maxFs * 0.2;
                double maY   = maxY + maxFs;

                used[i] = true;
                var sb  = new StringBuilder(items[i].text);

                for (int j = i + 1; j < items.Count; j++)
                {
                    if (used[j]) continue;

                    // The distance is measured from the seed item only, within 0.6 of the larger
                    // of the seed's and the candidate's size. With sizes 12 and 10 the tolerance
                    // is 7.2, so baselines 700 and 694 merge but 700 and 690 do not. x is not
                    // compared at all.
                    double verticalDist = Math.Abs(items[j].y - items[i].y);
                    if (verticalDist > Math.Max(maxFs, items[j].fs) * 0.6) continue;

                    // Voeg toe aan dit tekstblok
                    double jFs   = items[j].fs;
                    double jMaxX = items[j].x + EstimateWidth(items[j].text, jFs);
                    double jMinY = items[j].y - jFs * 0.2;
                    double jMaY  = items[j].y + jFs;

                    minX = Math.Min(minX, items[j].x);
                    maxX = Math.Max(maxX, jMaxX);
                    minY = Math.Min(minY, jMinY);
                    maY  = Math.Max(maY,  jMaY);

                    // Texts are joined with spaces in sort order. The block keeps the seed item's
                    // font size.
                    sb.Append(" ");
                    sb.Append(items[j].text);
                    used[j] = true;
                }

                // PDF(minX,minY)-(maxX,maY) → genormaliseerd naar [0,1]
                double pdfBW = maxX - minX;
                double pdfBH = maY - minY;
                if (pdfBW < 1 || pdfBH < 1) continue;

                double normX = minX / pdfW;
                // The top edge maY is flipped to a distance from the page top, as with images.
                double normY = (pdfH - maY) / pdfH;
                double normW = pdfBW / pdfW;
                double normH = pdfBH / pdfH;

                // Filter compleet off-page items
                if (normX < -0.05 || normX > 1.05) continue;
                if (normY < -0.05 || normY > 1.05) continue;

                string combined = sb.ToString().Trim();
                // A block whose joined text is blank gets the text Tekst; TJ items are accepted
                // when non-empty, even if they contain only spaces.
                if (string.IsNullOrWhiteSpace(combined)) combined = "Tekst";

                result.Add(new DetectedTextBlockObject
                {
                    Text             = combined,
                    FontSize         = maxFs,
                    NormalizedBounds = new RectangleF(
                        (float)Math.Max(0, normX), (float)Math.Max(0, normY),
                        (float)normW,              (float)normH)
                });
            }

            return result;
        }

        /// <summary>
        /// A rough width of 0.55 times the font size per character: for example, 10 characters at
        /// 12 come to 66.
        /// </summary>
        private static double EstimateWidth(string text, double fs)
            => text.Length * fs * 0.55;

        // ═══ TEXTBLOCK API FALLBACK ═══════════════════════════════════════

        private static List<DetectedTextBlockObject> ScanTextBlocksFromFile(
            PDFLibrary dpl, string filePath, int pageNum, double pdfW, double pdfH)
        {
            var result = new List<DetectedTextBlockObject>();
            // A list id of 0 means there are no blocks, and an empty list is returned.
            int listID = dpl.ExtractFilePageTextBlocks(filePath, "", pageNum, 0);
            if (listID == 0) return result;

            try
            {
                int count = dpl.GetTextBlockCount(listID);
                // Block indices run from 1 to count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    // Bound values 1,2 and 5,6 are used as x and y of two corners; Min and Max
                    // then order them, so either corner order works.
                    double x1 = dpl.GetTextBlockBound(listID, i, 1);
                    double y1 = dpl.GetTextBlockBound(listID, i, 2);
                    double x2 = dpl.GetTextBlockBound(listID, i, 5);
                    double y2 = dpl.GetTextBlockBound(listID, i, 6);

                    double minX = Math.Min(x1, x2), maxX = Math.Max(x1, x2);
                    double minY = Math.Min(y1, y2), maxY = Math.Max(y1, y2);
                    string text = dpl.GetTextBlockText(listID, i);
                    // Empty boxes and blank texts are skipped.
                    if (maxX <= minX || maxY <= minY || string.IsNullOrWhiteSpace(text))
                        continue;

                    result.Add(new DetectedTextBlockObject
                    {
                        Text             = text,
                        FontName         = dpl.GetTextBlockFontName(listID, i),
                        FontSize         = dpl.GetTextBlockFontSize(listID, i),
                        NormalizedBounds = new RectangleF(
                            (float)(minX  / pdfW), (float)(minY  / pdfH),
                            (float)((maxX - minX) / pdfW), (float)((maxY - minY) / pdfH))
                    });
                }
            }
            finally
            {
                // The list is released even when one of the reads throws.
                dpl.ReleaseTextBlocks(listID);
            }
            return result;
        }

        // ═══ MATRIX MATH + TOKEN-PARSER ═══════════════════════════════════

        private static double[] Concat(double[] m,
            double na, double nb, double nc, double nd, double ne, double nf) =>
            new[] {
                na*m[0] + nb*m[2],  na*m[1] + nb*m[3],
                nc*m[0] + nd*m[2],  nc*m[1] + nd*m[3],
                ne*m[0] + nf*m[2] + m[4],
                ne*m[1] + nf*m[3] + m[5]
            };

        private static double Min(double[] v)
        {
            double m = v[0];
            foreach (double x in v) if (x < m) m = x;
            return m;
        }

        private static double Max(double[] v)
        {
            double m = v[0];
            foreach (double x in v) if (x > m) m = x;
            return m;
        }

        /// <summary>
        /// The invariant culture keeps '.' as the decimal point whatever the user's locale, so ".5"
        /// and "-3" parse while names such as /F1 do not.
        /// </summary>
        private static bool TryNum(string s, out double v)
            => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        /// <summary>
        /// Literal (...) and hex &lt;...&gt; tokens count as strings. The tokens "&lt;&lt;" and
        /// "&gt;&gt;" fail this test because their first and last characters don't form a pair.
        /// </summary>
        private static bool IsStringTok(string s)
            => (s.Length >= 2 && s[0] == '(' && s[s.Length - 1] == ')') ||
               (s.Length >= 2 && s[0] == '<' && s[s.Length - 1] == '>');

        private static string ExtractString(string tok)
        {
            if (tok.StartsWith("(") && tok.EndsWith(")"))
            {
                string inner = tok.Substring(1, tok.Length - 2);
                var sb = new StringBuilder();
                int k = 0;
                while (k < inner.Length)
                {
                    // \n, \r and \t become control characters, and any other escaped character is
                    // kept as is, so \( gives ( and \\ gives \.
                    if (inner[k] == '\\' && k + 1 < inner.Length)
                    {
                        char c = inner[++k];
                        switch (c)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            default:  sb.Append(c);    break;
                        }
                        k++;
                    }
                    else
                    {
                        char c = inner[k++];
                        // Raw control characters below 32, such as line breaks, are dropped.
                        if (c >= 32) sb.Append(c);
                    }
                }
                return sb.ToString();
            }
            if (tok.StartsWith("<") && tok.EndsWith(">"))
            {
                var hexSb = new StringBuilder();
                foreach (char hc in tok.Substring(1, tok.Length - 2))
                    if (!char.IsWhiteSpace(hc)) hexSb.Append(hc);
                string hex = hexSb.ToString();
                // An odd number of hex digits is padded with 0, so <4> is read as 40.
                if (hex.Length % 2 != 0) hex += "0";
                byte[] b = new byte[hex.Length / 2];
                for (int j = 0; j < b.Length; j++)
                    b[j] = Convert.ToByte(hex.Substring(j * 2, 2), 16);
                return Encoding.GetEncoding(1252).GetString(b);
            }
            return "";
        }

        private static List<string> Tokenize(string content)
        {
            var tokens = new List<string>();
            int i = 0, len = content.Length;

            while (i < len)
            {
                // % starts a comment running to the end of the line. Inside a string it is
                // consumed by the string branch, and it ends a word.
                char c = content[i];

                // PDF-kommentaar
                if (c == '%') { while (i < len && content[i] != '\n' && content[i] != '\r') i++; continue; }
                // Witruimte
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // PDF string ( )
                if (c == '(')
                {
                    var sb = new StringBuilder("("); i++;
                    // The depth counter tracks balanced parentheses, and a backslash copies the
                    // next character unchanged, so (a \) b) stays one token with its escape intact
                    // for ExtractString.
                    int depth = 1;
                    while (i < len && depth > 0)
                    {
                        char ch = content[i];
                        if (ch == '\\' && i + 1 < len) { sb.Append(ch); sb.Append(content[++i]); i++; continue; }
                        if (ch == '(') depth++;
                        else if (ch == ')') { depth--; if (depth == 0) { i++; sb.Append(')'); break; } }
                        sb.Append(ch); i++;
                    }
                    tokens.Add(sb.ToString());
                    continue;
                }

                // PDF hex-string < > — alleen als het GEEN dictionary-opener << is
                if (c == '<')
                {
                    // << becomes its own token so that a dictionary opener is not read as a hex
                    // string.
                    if (i + 1 < len && content[i + 1] == '<')
                    {
                        // Dictionary opener << → apart token
                        tokens.Add("<<");
                        i += 2;
                        continue;
                    }
                    // Hex-string <AABBCC...>
                    var sb = new StringBuilder("<"); i++;
                    while (i < len && content[i] != '>') sb.Append(content[i++]);
                    // The closing > is appended even when the input ends first, so IsStringTok
                    // still recognises the token.
                    sb.Append('>');
                    if (i < len) i++;
                    tokens.Add(sb.ToString());
                    continue;
                }
                // PDF dictionary sluiter >> → apart token
                if (c == '>' && i + 1 < len && content[i + 1] == '>')
                {
                    tokens.Add(">>");
                    i += 2;
                    continue;
                }

                if (c == '[') { tokens.Add("["); i++; continue; }
                if (c == ']') { tokens.Add("]"); i++; continue; }
                if (c == '{') { tokens.Add("{"); i++; continue; }
                if (c == '}') { tokens.Add("}"); i++; continue; }

                // Woord
                int start = i;
                // A word runs until whitespace or a delimiter. A lone ')' or '>' produces no word,
                // and the else branch steps past it so the loop always advances.
                while (i < len && !char.IsWhiteSpace(content[i])
                    && content[i] != '(' && content[i] != ')'
                    && content[i] != '<' && content[i] != '>'
                    && content[i] != '[' && content[i] != ']'
                    && content[i] != '{' && content[i] != '}'
                    && content[i] != '%') i++;
                if (i > start) tokens.Add(content.Substring(start, i - start));
                else i++;
            }
            return tokens;
        }
    }
}
