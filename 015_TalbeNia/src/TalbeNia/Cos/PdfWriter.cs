/*
 * Turns an object table into a complete PDF file in memory: header, every written object as "num
 * gen obj … endobj", a classic cross-reference table with one fixed-width entry per number from 0
 * up to the highest, then the trailer and startxref. Write drives the layout and records each
 * object's byte offset as it goes. EncodeValue and the recursive Schrijf turn one value into PDF
 * syntax, encrypting strings and stream data with the object's number and generation when a
 * PdfCrypto is passed. Small helpers escape names and literal strings, and Ascii writes all fixed
 * text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Schrijft een compleet PDF-bestand (klassieke xref-tabel) of één waarde in PDF-syntaxis.
    /// Met een PdfCrypto worden strings en streams per object versleuteld, behalve het
    /// /Encrypt-object zelf.
    /// </summary>
    public static class PdfWriter
    {
        public static byte[] Write(IDictionary<int, PdfObject> objects, IDictionary<int, int> gens, PdfDict trailer,
                                   PdfCrypto crypto, int encNum, bool brotli)
        {
            Func<PdfObject, PdfObject> resolve = o => Refs.Deref(objects, o);
            var ms = new MemoryStream();
            Ascii(ms, brotli ? "%PDF-2.0\n" : "%PDF-1.7\n");
            // A comment line of four bytes above 127, the usual marker telling readers the file
            // holds binary data.
            ms.Write(new byte[] { (byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }, 0, 6);

            var offsets = new SortedDictionary<int, long>();
            // max grows with every key, including entries that are skipped below, so the xref
            // table spans every number in the table.
            int max = 0;
            foreach (KeyValuePair<int, PdfObject> kv in objects)
            {
                max = Math.Max(max, kv.Key);
                // Null entries are not written and end up as free entries in the xref table.
                if (kv.Value == null || kv.Value is PdfNull) continue;
                int gen;
                if (!gens.TryGetValue(kv.Key, out gen)) gen = 0;
                PdfObject o = kv.Value;
                PdfStream s = o as PdfStream;
                // oude xref- en objectstreams horen bij de indeling van het bronbestand, niet bij de inhoud
                string soort = s != null ? s.Dict.NameValue("Type") : null;
                if (soort == "XRef" || soort == "ObjStm") continue;
                if (brotli && s != null)
                {
                    // The dictionary is copied first, so whatever NaarBrotli does to it lands on
                    // the copy and not on the stream held in objects.
                    var d = new PdfDict();
                    foreach (KeyValuePair<string, PdfObject> e in s.Dict.Items) d.Set(e.Key, e.Value);
                    o = new PdfStream(d, Filters.NaarBrotli(d, s.Raw, resolve));
                }
                // The offset points at the "num gen obj" line, which is where a cross-reference
                // entry must lead.
                offsets[kv.Key] = ms.Position;
                Ascii(ms, kv.Key + " " + gen + " obj\n");
                // The object numbered encNum is written without encryption; every other object is
                // encrypted under its own number and generation.
                byte[] body = kv.Key == encNum ? EncodeValue(o) : EncodeValue(o, crypto, kv.Key, gen);
                ms.Write(body, 0, body.Length);
                Ascii(ms, "\nendobj\n");
            }

            long xref = ms.Position;
            var sb = new StringBuilder();
            // One subsection starting at 0 with max + 1 entries: with objects up to 12 this writes
            // "0 13".
            sb.Append("xref\n0 ").Append(max + 1).Append('\n');
            // Entry 0 heads the free list with generation 65535.
            sb.Append("0000000000 65535 f \n");
            for (int n = 1; n <= max; n++)
            {
                long off;
                int gen;
                if (!gens.TryGetValue(n, out gen)) gen = 0;
                // Each entry has a 10-digit offset and a 5-digit generation: offset 1234 with
                // generation 0 gives "0000001234 00000 n ". Numbers without a written object
                // become free entries with generation 1.
                if (offsets.TryGetValue(n, out off))
                    sb.Append(off.ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
                      .Append(gen.ToString("D5", CultureInfo.InvariantCulture)).Append(" n \n");
                else sb.Append("0000000000 00001 f \n");
            }
            Ascii(ms, sb.ToString());

            // Prev and XRefStm point into the source file's cross-reference layout, which this
            // single table replaces, and Size is recomputed as max + 1.
            var t = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in trailer.Items)
                if (kv.Key != "Prev" && kv.Key != "XRefStm" && kv.Key != "Size") t.Set(kv.Key, kv.Value);
            t.Set("Size", new PdfNumber(max + 1));
            Ascii(ms, "trailer\n");
            // The trailer is encoded without encryption.
            byte[] td = EncodeValue(t);
            ms.Write(td, 0, td.Length);
            // startxref gives the byte offset of the "xref" keyword recorded above.
            Ascii(ms, "\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
            return ms.ToArray();
        }

        public static byte[] EncodeValue(PdfObject o)
        {
            return EncodeValue(o, null, 0, 0);
        }

        /// <summary>De waarde in PDF-syntaxis; met <paramref name="crypto"/> versleuteld als deel van object num/gen.</summary>
        public static byte[] EncodeValue(PdfObject o, PdfCrypto crypto, int num, int gen)
        {
            var ms = new MemoryStream();
            Schrijf(ms, o, crypto, num, gen);
            return ms.ToArray();
        }

        private static void Schrijf(MemoryStream ms, PdfObject o, PdfCrypto crypto, int num, int gen)
        {
            // A C# null is written like PdfNull.
            if (o == null || o is PdfNull) { Ascii(ms, "null"); return; }
            if (o is PdfBool) { Ascii(ms, ((PdfBool)o).Value ? "true" : "false"); return; }
            if (o is PdfNumber) { Ascii(ms, Getal((PdfNumber)o)); return; }
            if (o is PdfRef) { Ascii(ms, ((PdfRef)o).Num + " " + ((PdfRef)o).Gen + " R"); return; }
            if (o is PdfName) { Naam(ms, ((PdfName)o).Value); return; }
            if (o is PdfString)
            {
                PdfString s = (PdfString)o;
                // Strings are encrypted with the number and generation of the object that contains
                // them, even when nested deep in arrays or dictionaries.
                byte[] b = crypto != null ? crypto.Encrypt(s.Bytes, num, gen) : s.Bytes;
                // Encrypted bytes can take any value, so they always go out as hex; otherwise the
                // string keeps its own hex or literal form.
                if (s.IsHex || crypto != null) Hex(ms, b); else Letterlijk(ms, b);
                return;
            }
            if (o is PdfArray)
            {
                ms.WriteByte((byte)'[');
                bool eerste = true;
                foreach (PdfObject e in ((PdfArray)o).Items)
                {
                    // Array items are separated by a single space.
                    if (!eerste) ms.WriteByte((byte)' ');
                    eerste = false;
                    Schrijf(ms, e, crypto, num, gen);
                }
                ms.WriteByte((byte)']');
                return;
            }
            if (o is PdfDict)
            {
                Ascii(ms, "<<");
                foreach (KeyValuePair<string, PdfObject> kv in ((PdfDict)o).Items)
                {
                    Naam(ms, kv.Key);
                    ms.WriteByte((byte)' ');
                    Schrijf(ms, kv.Value, crypto, num, gen);
                    // Every key/value pair ends with a newline.
                    ms.WriteByte((byte)'\n');
                }
                Ascii(ms, ">>");
                return;
            }
            if (o is PdfStream)
            {
                PdfStream s = (PdfStream)o;
                // Stream data is encrypted as a whole, and Length then takes the encrypted size;
                // this writes into the stream's own dictionary, so the object passed in is
                // changed.
                byte[] raw = crypto != null ? crypto.Encrypt(s.Raw, num, gen) : s.Raw;
                s.Dict.Set("Length", new PdfNumber(raw.Length));
                // The stream dictionary is written with the same crypto, so strings inside it are
                // encrypted too.
                Schrijf(ms, s.Dict, crypto, num, gen);
                Ascii(ms, "\nstream\n");
                ms.Write(raw, 0, raw.Length);
                Ascii(ms, "\nendstream");
                return;
            }
            // Any other PdfObject subclass cannot be written and raises a PdfException.
            throw new PdfException("onbekend objecttype " + o.GetType().Name);
        }

        private static string Getal(PdfNumber n)
        {
            // Integers, and reals with a whole value below 1e15 in magnitude, are printed without
            // decimals: a real 3.0 prints as "3".
            if (!n.IsReal || n.Value == Math.Floor(n.Value) && Math.Abs(n.Value) < 1e15)
                return n.Long.ToString(CultureInfo.InvariantCulture);
            // At most six decimals are kept, so 0.1234567 prints as "0.123457"; a tiny negative
            // value that formats as "-0" is printed as "0".
            string s = n.Value.ToString("0.######", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        private static void Naam(MemoryStream ms, string naam)
        {
            ms.WriteByte((byte)'/');
            bool latin = true;
            // Names with only characters up to 255 are written one byte per character; any higher
            // character switches the whole name to UTF-8.
            foreach (char c in naam) if (c > 255) { latin = false; break; }
            byte[] b = latin ? PdfText.Latin1.GetBytes(naam) : Encoding.UTF8.GetBytes(naam);
            foreach (byte c in b)
            {
                // Bytes outside 0x21–0x7E, '#' itself and bytes for which Lexing.IsDelim returns
                // true are written as #XX: a space becomes "#20", '#' becomes "#23".
                if (c < 0x21 || c > 0x7E || c == '#' || Lexing.IsDelim(c))
                    Ascii(ms, "#" + c.ToString("X2", CultureInfo.InvariantCulture));
                else ms.WriteByte(c);
            }
        }

        private static void Letterlijk(MemoryStream ms, byte[] b)
        {
            ms.WriteByte((byte)'(');
            foreach (byte c in b)
            {
                // Parentheses and backslash get a backslash; a carriage return becomes \r so a
                // reader does not take it for a line break inside the string.
                if (c == '(' || c == ')' || c == '\\') { ms.WriteByte((byte)'\\'); ms.WriteByte(c); }
                else if (c == '\r') Ascii(ms, "\\r");
                else ms.WriteByte(c);
            }
            ms.WriteByte((byte)')');
        }

        private static void Hex(MemoryStream ms, byte[] b)
        {
            // Two uppercase hex digits per byte between angle brackets.
            var sb = new StringBuilder(b.Length * 2 + 2);
            sb.Append('<');
            foreach (byte c in b) sb.Append(c.ToString("X2", CultureInfo.InvariantCulture));
            sb.Append('>');
            Ascii(ms, sb.ToString());
        }

        private static void Ascii(MemoryStream ms, string s)
        {
            // Fixed text goes through PdfText.Latin1, one byte per character.
            byte[] b = PdfText.Latin1.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }
    }
}
