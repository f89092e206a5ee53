/*
 * Splits a PDF content stream byte array into a list of operator commands. Each command carries
 * the operands that came before it and byte offsets into the source. Lees drives the loop: it
 * skips whitespace and comments, then asks LeesOperand for an operand. When no operand comes, the
 * next run of regular bytes is the operator, and it takes the collected operands. LeesOperand
 * reads nested arrays and dictionaries with its own stack and hands scalars to LeesEnkel, which
 * uses the string, hex and number readers. Operands left over at the end of one part can be passed
 * into the next call, so a stream split over several parts can be read in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using TalbeNia.Cos;

namespace TalbeNia.Bewerken
{
    /// <summary>
    /// Eén PDF-operand uit een inhoudsstream, met de byteposities in de bron.
    /// </summary>
    public sealed class Operand
    {
        public OperandSoort Soort;
        /// <summary>
        /// Holds the value for Getal operands, and 1 or 0 for Bool operands.
        /// </summary>
        public double Getal;
        /// <summary>
        /// These are the decoded bytes, with escapes and hex pairs already resolved, not the source
        /// text; Hex records which notation they came from.
        /// </summary>
        public byte[] Tekst;       // letterlijke/hex-tekst
        public bool Hex;
        public string Naam;        // /Naam (zonder de schuine streep)
        public List<Operand> Items;                                 // array
        public List<KeyValuePair<string, Operand>> Sleutels;        // woordenboek
        public int Start, Eind;    // [Start, Eind) in de bron-stream/inhoud

        /// <summary>Waarde van sleutel in een woordenboek-operand; null bij iets anders.</summary>
        public Operand Zoek(string sleutel)
        {
            if (Sleutels == null) return null;
            // Linear search; if a key appears twice, the first pair wins.
            foreach (var p in Sleutels) if (p.Key == sleutel) return p.Value;
            return null;
        }
    }

    /// <summary>
    /// Eén PDF-operator met al z'n operanden. Soortonafhankelijk: een onbekende
    /// operator wordt net zo goed als opdracht bewaard.
    /// </summary>
    public sealed class Opdracht
    {
        public string Op;
        public readonly List<Operand> Operanden = new List<Operand>();
        /// <summary>
        /// Start is the offset of the first operand in this part, or OpStart when there are no
        /// operands. OpStart is the operator token itself. Eind is just after the operator, or just
        /// after EI for an inline image.
        /// </summary>
        public int Start, OpStart, Eind;
        /// <summary>
        /// Set when leftover operands from the previous part were attached; Start is then 0 because
        /// the command begins before this buffer.
        /// </summary>
        public bool OverStroomgrens;

        /// <summary>
        /// Out-of-range indices give 0 or null instead of throwing, so callers can read operators
        /// that have too few operands.
        /// </summary>
        public double Getal(int i) { return i >= 0 && i < Operanden.Count ? Operanden[i].Getal : 0; }
        public string Naam(int i) { return i >= 0 && i < Operanden.Count ? Operanden[i].Naam : null; }
        public override string ToString() { return Op + " (" + Operanden.Count + ")"; }
    }

    /// <summary>
    /// De PDF-content-stream-tokenizer: de inhoud als een rij operand-operator-opdrachten,
    /// met de exacte byteposities.
    /// </summary>
    public static class Inhoud
    {
        /// <summary>
        /// Overload for a self-contained stream: it passes in no leftover and discards any operands
        /// left at the end.
        /// </summary>
        public static List<Opdracht> Lees(byte[] d) { List<Operand> r; return Lees(d, null, out r); }

        /// <summary>
        /// Leest een inhoudsdeel en geeft de operanden terug die na de laatste operator
        /// overbleven. <paramref name="overgebleven"/> is de overrest van het vorige deel.
        /// </summary>
        public static List<Opdracht> Lees(byte[] d, List<Operand> overgebleven, out List<Operand> rest)
        {
            var ops = new List<Opdracht>();
            var stapel = new List<Operand>();
            bool over = false;
            // over marks that the first operator of this part owns operands read in an earlier
            // part.
            if (overgebleven != null && overgebleven.Count > 0) { stapel.AddRange(overgebleven); over = true; }
            int p = 0, stapelStart = -1;
            while (true)
            {
                SlaOver(d, ref p);
                if (p >= d.Length) break;
                int start = p;
                var operand = LeesOperand(d, ref p);
                // stapelStart is also set when it is still -1 while leftover operands fill the
                // stack, so it points to the first operand inside this buffer.
                if (operand != null) { if (stapel.Count == 0 || stapelStart < 0) stapelStart = start; stapel.Add(operand); continue; }
                while (p < d.Length && !Lexing.IsWs(d[p]) && !Lexing.IsDelim(d[p])) p++;
                // A lone delimiter such as a stray ) or ] gives an empty name; it is skipped one
                // byte at a time and the collected operands stay on the stack.
                if (p == start) { p++; continue; }
                string naam = Encoding.ASCII.GetString(d, start, p - start);
                var opd = new Opdracht { Op = naam, OpStart = start, Start = stapel.Count > 0 && stapelStart >= 0 ? stapelStart : start };
                if (over) { opd.OverStroomgrens = true; opd.Start = 0; over = false; }
                opd.Operanden.AddRange(stapel);
                // Inline image data is binary, so everything from after BI through EI is skipped
                // and counted as part of this BI command; the image dictionary is not parsed into
                // operands.
                if (naam == "BI") SlaInlineBeeldOver(d, ref p);
                opd.Eind = p;
                ops.Add(opd);
                stapel.Clear(); stapelStart = -1;
            }
            // Operands with no operator after them in this part are returned, so the next call can
            // put them first.
            rest = stapel.Count > 0 ? new List<Operand>(stapel) : null;
            return ops;
        }

        /// <summary>
        /// Comments run from % up to the next CR or LF; the line break itself is then consumed as
        /// whitespace.
        /// </summary>
        private static void SlaOver(byte[] d, ref int p)
        {
            while (p < d.Length)
                if (Lexing.IsWs(d[p])) p++;
                else if (d[p] == 0x25) { while (p < d.Length && d[p] != 10 && d[p] != 13) p++; }
                else break;
        }

        /// <summary>
        /// Returns one complete operand, or null when the bytes at p are not an operand, leaving p
        /// unchanged at top level. Containers are pushed on open. Scalars and closed containers are
        /// attached to the innermost open container, so the loop returns only when nothing is open.
        /// </summary>
        private static Operand LeesOperand(byte[] d, ref int p)
        {
            // Geneste arrays en woordenboeken worden met een eigen stapel gelezen, binnenste achteraan.
            var open = new List<Operand>();
            var sleutels = new List<Operand>();   // per open woordenboek: de sleutel die op z'n waarde wacht
            for (;;)
            {
                Operand klaar = null;
                int n = open.Count - 1;
                if (n >= 0)
                {
                    var huidig = open[n];
                    SlaOver(d, ref p);
                    // Running out of data closes the innermost container with Eind at the end;
                    // later passes close the outer ones the same way, so an unterminated array
                    // still yields an operand.
                    bool sluit = p >= d.Length;
                    // A dictionary closes on >> only when no key is waiting for its value.
                    if (!sluit && huidig.Soort == OperandSoort.Array && d[p] == ']') { p++; sluit = true; }
                    else if (!sluit && huidig.Soort == OperandSoort.Dict && sleutels[n] == null && d[p] == '>' && p + 1 < d.Length && d[p + 1] == '>') { p += 2; sluit = true; }
                    if (sluit) { huidig.Eind = p; open.RemoveAt(n); sleutels.RemoveAt(n); klaar = huidig; }
                }
                if (klaar == null)
                {
                    // p is in range here: the caller checks it at top level, and inside a
                    // container the end of data has already triggered a close.
                    int start = p; byte b = d[p];
                    if (b == '<' && p + 1 < d.Length && d[p + 1] == '<')
                    {
                        p += 2;
                        // Woordenboek: alle sleutel-operand-paren; paren zonder naam als sleutel vallen weg.
                        open.Add(new Operand { Soort = OperandSoort.Dict, Sleutels = new List<KeyValuePair<string, Operand>>(), Start = start });
                        sleutels.Add(null);
                        continue;
                    }
                    if (b == '[')
                    {
                        p++;
                        open.Add(new Operand { Soort = OperandSoort.Array, Items = new List<Operand>(), Start = start });
                        sleutels.Add(null);
                        continue;
                    }
                    // Reads strings, names, numbers, booleans and null; anything else returns null
                    // without moving p.
                    klaar = LeesEnkel(d, ref p);
                    if (klaar == null)
                    {
                        // At top level a non-operand ends the read, so Lees can take it as an
                        // operator.
                        if (n < 0) return null;
                        // Inside a container an operator-like token is dropped and any pending
                        // dictionary key is forgotten, so the next operand starts a new key.
                        SlaTokenOver(d, ref p);
                        sleutels[n] = null;
                        continue;
                    }
                }
                n = open.Count - 1;
                if (n < 0) return klaar;
                var ouder = open[n];
                // In a dictionary, operands alternate: the first becomes the pending key and the
                // next its value, so << /W 5 >> stores key W with value 5.
                if (ouder.Soort == OperandSoort.Array) ouder.Items.Add(klaar);
                else if (sleutels[n] == null) sleutels[n] = klaar;
                else
                {
                    if (sleutels[n].Soort == OperandSoort.Naam) ouder.Sleutels.Add(new KeyValuePair<string, Operand>(sleutels[n].Naam, klaar));
                    sleutels[n] = null;
                }
            }
        }

        private static Operand LeesEnkel(byte[] d, ref int p)
        {
            int start = p; byte b = d[p];
            if (b == '(') { var o = LetterlijkeTekst(d, ref p); o.Start = start; o.Eind = p; return o; }
            if (b == '<') { var o = HexTekst(d, ref p); o.Start = start; o.Eind = p; return o; }
            if (b == '/')
            {
                p++;
                var naam = new StringBuilder();
                while (p < d.Length && !Lexing.IsWs(d[p]) && !Lexing.IsDelim(d[p]))
                {
                    byte c = d[p++];
                    if (c == '#' && p + 1 < d.Length)
                    {
                        // Each #xx escape decodes to one character, so /A#20B gives the name "A
                        // B"; a # without two hex digits after it is kept as is.
                        int hi = Lexing.HexVal(d[p]), lo = Lexing.HexVal(d[p + 1]);
                        if (hi >= 0 && lo >= 0) { naam.Append((char)((hi << 4) | lo)); p += 2; continue; }
                    }
                    naam.Append((char)c);
                }
                return new Operand { Soort = OperandSoort.Naam, Naam = naam.ToString(), Start = start, Eind = p };
            }
            // A sign or a dot starts a number even when no digits follow, so a lone "-" reads as
            // zero.
            if (b == '+' || b == '-' || b == '.' || (b >= '0' && b <= '9'))
            {
                var o = Getal(d, ref p);
                o.Start = start; o.Eind = p; return o;
            }
            int e = p;
            while (e < d.Length && !Lexing.IsWs(d[e]) && !Lexing.IsDelim(d[e])) e++;
            string sleutelwoord = Encoding.ASCII.GetString(d, p, e - p);
            // true and false become Bool operands; p only moves when one of these keywords
            // matched.
            if (sleutelwoord == "true" || sleutelwoord == "false") { p = e; return new Operand { Soort = OperandSoort.Bool, Getal = sleutelwoord == "true" ? 1 : 0, Start = start, Eind = e }; }
            if (sleutelwoord == "null") { p = e; return new Operand { Soort = OperandSoort.Null, Start = start, Eind = e }; }
            return null; // geen operand — de aanroeper leest het token als operator
        }

        private static void SlaTokenOver(byte[] d, ref int p)
        {
            // Moves past one regular token, or past a single byte when p is at a delimiter, so the
            // caller always makes progress.
            int begin = p;
            while (p < d.Length && !Lexing.IsWs(d[p]) && !Lexing.IsDelim(d[p])) p++;
            if (p == begin) p++;
        }

        /// <summary>
        /// Finds an ID token that has the start of data, whitespace or a delimiter before it and
        /// whitespace or the end after it. It skips ID and one whitespace byte, then looks for an
        /// EI that has whitespace before it and whitespace, a delimiter or the end after it. p ends
        /// just after EI, or at the end of d when no EI is found.
        /// </summary>
        private static void SlaInlineBeeldOver(byte[] d, ref int p)
        {
            while (p + 1 < d.Length && !(d[p] == 'I' && d[p + 1] == 'D' && (p == 0 || Lexing.IsWs(d[p - 1]) || Lexing.IsDelim(d[p - 1])) && (p + 2 >= d.Length || Lexing.IsWs(d[p + 2])))) p++;
            p += 2;
            // Only one whitespace byte after ID is skipped; any further bytes are treated as image
            // data.
            if (p < d.Length && Lexing.IsWs(d[p])) p++;
            while (p + 1 < d.Length)
            {
                if (d[p] == 'E' && d[p + 1] == 'I' && (p + 2 >= d.Length || Lexing.IsWs(d[p + 2]) || Lexing.IsDelim(d[p + 2])) && (p == 0 || Lexing.IsWs(d[p - 1]))) { p += 2; return; }
                p++;
            }
            p = d.Length;
        }

        private static Operand Getal(byte[] d, ref int p)
        {
            bool neg = false;
            // Only the first sign counts and any extra signs are skipped, so "--5" reads as -5 and
            // "+-5" as 5.
            if (d[p] == '+' || d[p] == '-') { neg = d[p] == '-'; p++; while (p < d.Length && (d[p] == '-' || d[p] == '+')) p++; }
            double v = 0;
            while (p < d.Length && d[p] >= '0' && d[p] <= '9') v = v * 10 + (d[p++] - '0');
            if (p < d.Length && d[p] == '.')
            {
                p++; double f = 0.1;
                while (p < d.Length && d[p] >= '0' && d[p] <= '9') { v += (d[p++] - '0') * f; f *= .1; }
            }
            return new Operand { Soort = OperandSoort.Getal, Getal = neg ? -v : v };
        }

        private static Operand LetterlijkeTekst(byte[] d, ref int p)
        {
            p++;
            var buf = new List<byte>();
            // diepte counts unescaped parentheses, so balanced pairs inside the string stay as
            // text. The string ends at the ) that brings diepte to zero, or at the end of data.
            int diepte = 1;
            while (p < d.Length)
            {
                byte c = d[p++];
                if (c == '\\')
                {
                    if (p >= d.Length) break;
                    byte e = d[p++];
                    switch (e)
                    {
                        // A backslash before a line break joins the lines: LF, CR or CRLF adds
                        // nothing.
                        case 10: break;
                        case (byte)'n': buf.Add(10); break;
                        case (byte)'r': buf.Add(13); break;
                        case (byte)'t': buf.Add(9); break;
                        case (byte)'b': buf.Add(8); break;
                        case (byte)'f': buf.Add(12); break;
                        case 13: if (p < d.Length && d[p] == 10) p++; break;
                        default:
                            // Up to three octal digits form one byte, so \101 gives 65; any other
                            // escaped byte, such as \( or \\, is kept as itself.
                            if (e >= '0' && e <= '7')
                            {
                                int val = e - '0';
                                for (int k = 0; k < 2 && p < d.Length && d[p] >= '0' && d[p] <= '7'; k++) val = val * 8 + (d[p++] - '0');
                                buf.Add((byte)val);
                            }
                            else buf.Add(e);
                            break;
                    }
                    continue;
                }
                if (c == '(') { diepte++; buf.Add(c); continue; }
                if (c == ')') { if (--diepte == 0) break; buf.Add(c); continue; }
                // An unescaped CR or CRLF inside the string is stored as a single LF.
                if (c == 13) { if (p < d.Length && d[p] == 10) p++; buf.Add(10); continue; }
                buf.Add(c);
            }
            return new Operand { Soort = OperandSoort.Tekst, Tekst = buf.ToArray() };
        }

        private static Operand HexTekst(byte[] d, ref int p)
        {
            p++;
            var buf = new List<byte>();
            // hoog holds a pending high nibble, or -1 when there is none.
            int hoog = -1;
            while (p < d.Length)
            {
                byte c = d[p++];
                if (c == '>') break;
                int v = Lexing.HexVal(c);
                // Whitespace and other non-hex bytes are ignored.
                if (v < 0) continue;
                if (hoog < 0) hoog = v; else { buf.Add((byte)((hoog << 4) | v)); hoog = -1; }
            }
            // An odd final digit is padded with 0, so <414> gives the bytes 0x41 and 0x40.
            if (hoog >= 0) buf.Add((byte)(hoog << 4));
            return new Operand { Soort = OperandSoort.Tekst, Tekst = buf.ToArray(), Hex = true };
        }
    }
}
