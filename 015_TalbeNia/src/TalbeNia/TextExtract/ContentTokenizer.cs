/*
 * Turns a page content stream into a flat list of tokens in one forward pass, choosing a reader
 * from the first byte of each token. Literal and hex strings are decoded to raw bytes and carry
 * their start and end offsets in the input; other tokens carry none. Keywords become Operator
 * tokens except true, false and null, which get their own kinds, and BI, which makes the tokenizer
 * skip the inline image through its EI so its binary data never turns into tokens. Malformed input
 * is not rejected: each reader simply stops at the end of the data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Which field is filled depends on Type: Num for Number and for Bool (1 or 0), Str for String,
    /// Text for Name and Operator; the bracket kinds and Null carry nothing.
    /// </summary>
    public sealed class CsToken
    {
        public enum Kind { Number, String, Name, ArrayStart, ArrayEnd, DictStart, DictEnd, Operator, Bool, Null }
        public Kind Type;
        public double Num;
        public byte[] Str;
        public string Text;
        /// <summary>
        /// Set only for String tokens: Start is the offset of the opening delimiter and End the
        /// offset just past the closing one.
        /// </summary>
        public int Start, End;     // offsets in the content data
    }

    /// <summary>Tokenizer for PDF page content streams (and small standalone snippets).</summary>
    public static class ContentTokenizer
    {
        public static List<CsToken> Tokenize(byte[] d)
        {
            var list = new List<CsToken>();
            int p = 0;
            while (p < d.Length)
            {
                byte c = d[p];
                if (Lexing.IsWs(c)) { p++; continue; }
                // The comment runs to the end of the line; the line break itself is left for the
                // whitespace check.
                if (c == '%') { while (p < d.Length && d[p] != '\n' && d[p] != '\r') p++; continue; }
                if (c == '[') { list.Add(new CsToken { Type = CsToken.Kind.ArrayStart }); p++; continue; }
                if (c == ']') { list.Add(new CsToken { Type = CsToken.Kind.ArrayEnd }); p++; continue; }
                // "<<" must be tested before the single '<' below, which starts a hex string.
                if (c == '<' && p + 1 < d.Length && d[p + 1] == '<') { list.Add(new CsToken { Type = CsToken.Kind.DictStart }); p += 2; continue; }
                if (c == '>' && p + 1 < d.Length && d[p + 1] == '>') { list.Add(new CsToken { Type = CsToken.Kind.DictEnd }); p += 2; continue; }
                if (c == '(')
                {
                    int start = p;
                    var t = LiteralString(d, ref p);
                    t.Start = start; t.End = p;
                    list.Add(t); continue;
                }
                if (c == '<')
                {
                    int start = p;
                    var t = HexString(d, ref p);
                    t.Start = start; t.End = p;
                    list.Add(t); continue;
                }
                if (c == '/') { list.Add(Name(d, ref p)); continue; }
                // A sign or a dot also starts a number, so ".5" reads as 0.5.
                if (c == '+' || c == '-' || c == '.' || (c >= '0' && c <= '9'))
                {
                    list.Add(Number(d, ref p)); continue;
                }
                // Operator keyword
                int ws = p;
                while (p < d.Length && !Lexing.IsWs(d[p]) && !Lexing.IsDelim(d[p])) p++;
                string word = Encoding.ASCII.GetString(d, ws, p - ws);
                // The BI keyword itself yields no token; everything up to and including the
                // matching EI is dropped.
                if (word == "BI") { SkipInlineImage(d, ref p); continue; }
                if (word == "true") { list.Add(new CsToken { Type = CsToken.Kind.Bool, Num = 1 }); continue; }
                if (word == "false") { list.Add(new CsToken { Type = CsToken.Kind.Bool, Num = 0 }); continue; }
                if (word == "null") { list.Add(new CsToken { Type = CsToken.Kind.Null }); continue; }
                if (word.Length > 0) list.Add(new CsToken { Type = CsToken.Kind.Operator, Text = word });
                else p++; // stray delimiter
            }
            return list;
        }

        /// <summary>
        /// Finds ID, skips one whitespace byte after it, then looks for an EI with whitespace
        /// before it and whitespace, a delimiter or the end of data after it, so EI bytes inside
        /// image data without those neighbours do not end the image. Without a match p goes to the
        /// end and the rest of the stream is dropped.
        /// </summary>
        private static void SkipInlineImage(byte[] d, ref int p)
        {
            // After "BI ... ID" the binary data follows; scan to "EI" preceded by whitespace.
            while (p + 1 < d.Length && !(d[p] == 'I' && d[p + 1] == 'D')) p++;
            p += 2;
            if (p < d.Length && Lexing.IsWs(d[p])) p++;
            while (p + 1 < d.Length)
            {
                if (d[p] == 'E' && d[p + 1] == 'I' && (p + 2 >= d.Length || Lexing.IsWs(d[p + 2]) || Lexing.IsDelim(d[p + 2])))
                {
                    if (p == 0 || Lexing.IsWs(d[p - 1])) { p += 2; return; }
                }
                p++;
            }
            p = d.Length;
        }

        /// <summary>
        /// Reads digits without an exponent: "-3.25" gives -3.25 and a sign with no digits gives 0.
        /// The fraction is summed digit by digit, so the last bits can differ from double.Parse.
        /// </summary>
        private static CsToken Number(byte[] d, ref int p)
        {
            bool neg = false;
            if (d[p] == '+' || d[p] == '-') { neg = d[p] == '-'; p++; }
            double v = 0;
            while (p < d.Length && d[p] >= '0' && d[p] <= '9') v = v * 10 + (d[p++] - '0');
            if (p < d.Length && d[p] == '.')
            {
                p++;
                double f = 0.1;
                while (p < d.Length && d[p] >= '0' && d[p] <= '9') { v += (d[p++] - '0') * f; f *= 0.1; }
            }
            return new CsToken { Type = CsToken.Kind.Number, Num = neg ? -v : v };
        }

        private static CsToken Name(byte[] d, ref int p)
        {
            p++; // '/'
            var sb = new StringBuilder();
            while (p < d.Length && !Lexing.IsWs(d[p]) && !Lexing.IsDelim(d[p]))
            {
                byte ch = d[p++];
                // '#' with two hex digits is one character, e.g. "#20" gives a space; an invalid
                // '#' sequence stays as written. Each byte becomes the char with that code.
                if (ch == '#' && p + 1 < d.Length)
                {
                    int hi = Lexing.HexVal(d[p]), lo = Lexing.HexVal(d[p + 1]);
                    if (hi >= 0 && lo >= 0) { sb.Append((char)((hi << 4) | lo)); p += 2; continue; }
                }
                sb.Append((char)ch);
            }
            return new CsToken { Type = CsToken.Kind.Name, Text = sb.ToString() };
        }

        private static CsToken LiteralString(byte[] d, ref int p)
        {
            p++; // '('
            var outl = new List<byte>();
            // Unescaped parentheses nest: "(a(b)c)" gives a(b)c, and only the ')' that brings
            // depth to 0 ends the string; an unclosed string runs to the end of data.
            int depth = 1;
            while (p < d.Length)
            {
                byte c = d[p++];
                if (c == '\\')
                {
                    if (p >= d.Length) break;
                    byte e = d[p++];
                    switch ((char)e)
                    {
                        case 'n': outl.Add((byte)'\n'); break;
                        case 'r': outl.Add((byte)'\r'); break;
                        case 't': outl.Add((byte)'\t'); break;
                        case 'b': outl.Add((byte)0x08); break;
                        case 'f': outl.Add((byte)0x0C); break;
                        // A backslash before a line break joins the lines; after \r a following \n
                        // is eaten too.
                        case '\n': break;
                        case '\r': if (p < d.Length && d[p] == '\n') p++; break;
                        default:
                            if (e >= '0' && e <= '7')
                            {
                                int val = e - '0';
                                // Up to three octal digits form one byte, e.g. \101 gives 65; the
                                // byte cast keeps only the low 8 bits of larger values such as
                                // \777.
                                for (int k = 0; k < 2 && p < d.Length && d[p] >= '0' && d[p] <= '7'; k++) val = val * 8 + (d[p++] - '0');
                                outl.Add((byte)val);
                            }
                            else outl.Add(e);
                            break;
                    }
                }
                else if (c == '(') { depth++; outl.Add(c); }
                else if (c == ')') { if (--depth == 0) break; outl.Add(c); }
                else outl.Add(c);
            }
            return new CsToken { Type = CsToken.Kind.String, Str = outl.ToArray() };
        }

        private static CsToken HexString(byte[] d, ref int p)
        {
            p++; // '<'
            var outl = new List<byte>();
            int hi = -1;
            while (p < d.Length)
            {
                byte c = d[p++];
                if (c == '>') break;
                int v = Lexing.HexVal(c);
                // Whitespace and other non-hex bytes between digits are ignored.
                if (v < 0) continue;
                if (hi < 0) hi = v; else { outl.Add((byte)((hi << 4) | v)); hi = -1; }
            }
            // An odd final digit is padded with 0: <414> gives 0x41, 0x40.
            if (hi >= 0) outl.Add((byte)(hi << 4));
            return new CsToken { Type = CsToken.Kind.String, Str = outl.ToArray() };
        }
    }
}
