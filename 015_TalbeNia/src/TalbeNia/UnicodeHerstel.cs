/*
 * Adds Unicode mappings to a PDF for character codes that its text really uses but whose text
 * cannot be found from the font. Herstel first walks every page, annotation appearance and nested
 * form to collect the codes shown with each font dictionary. It then builds a FontBeeld per font
 * holding the existing ToUnicode entries, encoding glyph names, glyph indices and widths. Codes
 * still lacking text are resolved from multi-part glyph names, or else by matching the font's
 * known code, glyph and width triples against installed TrueType/OpenType fonts and reading the
 * glyph's text from their cmap and GSUB tables. The results are merged with the existing mappings,
 * written back as a ToUnicode CMap stream, and summed up in a Resultaat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TalbeNia.Cos;
using TalbeNia.PdfA;
using TalbeNia.TextExtract;

namespace TalbeNia
{
    /// <summary>
    /// Herstel is the public operation and edits the document in place; the only state kept between
    /// calls is the process-wide system font list held by Systeemfonts.
    /// </summary>
    public static class UnicodeHerstel
    {
        /// <summary>Uitkomst van het herstel.</summary>
        public sealed class Resultaat
        {
            /// <summary>
            /// Fonts with at least one used code lacking text, counted whether or not anything
            /// could be recovered for them.
            /// </summary>
            public int FontsMetGat;
            /// <summary>
            /// Fonts for which at least one code was resolved and a ToUnicode stream was written.
            /// </summary>
            public int FontsHersteld;
            /// <summary>
            /// Sum of the resolved codes over all restored fonts.
            /// </summary>
            public int CodesHersteld;
            /// <summary>
            /// Used codes still without text after both resolution steps, summed over all fonts,
            /// including fonts where nothing was found.
            /// </summary>
            public int CodesOver;
            /// <summary>
            /// Elapsed time of the whole Herstel call, content scan included.
            /// </summary>
            public long Milliseconden;
            /// <summary>
            /// One line per restored font listing code=text pairs, the code as four hex digits for
            /// Type0 fonts and two for simple fonts.
            /// </summary>
            public readonly List<string> Details = new List<string>();

            public override string ToString()
            {
                // Produces a one-line summary such as "2 font(s) met codes zonder Unicode, 1
                // hersteld (3 code(s)), 4 code(s) niet te herleiden, 15 ms".
                return FontsMetGat + " font(s) met codes zonder Unicode, "
                    + FontsHersteld + " hersteld (" + CodesHersteld + " code(s)), "
                    + CodesOver + " code(s) niet te herleiden, " + Milliseconden + " ms";
            }
        }

        // Toelaatbare afwijking van een breedte (in duizendsten van een em).
        private const double Marge = 8;
        // Kandidaten die binnen deze marge van de beste afwijking liggen, tellen mee.
        private const double Rang = 2.5;
        // Minimum aantal zekere paren: onder deze grens wordt niet geraden.
        private const int MinParen = 6;

        public static Resultaat Herstel(PdfDocument doc)
        {
            Resultaat r = new Resultaat();
            Stopwatch sw = Stopwatch.StartNew();
            // All content is scanned before any font is touched, so each font dictionary is
            // handled once with the union of its codes from every page and form.
            Gebruik g = new Gebruik(doc);
            g.Lees();
            // The reference counts are built lazily when the first font with used codes appears,
            // then shared by all fonts so SchrijfToUnicode can tell whether an old ToUnicode
            // stream belongs to one font only.
            Dictionary<int, int> refs = null;
            foreach (KeyValuePair<PdfDict, HashSet<int>> kv in g.Codes)
            {
                // A font can have an empty set: Noteer registers Type0 fonts with a non-Identity
                // encoding without adding codes.
                if (kv.Value.Count == 0)
                    continue;
                // A failure inside one font is swallowed so the remaining fonts are still
                // processed; counters already raised for that font keep their values.
                try
                {
                    if (refs == null)
                        refs = TelToUnicodeRefs(doc);
                    HerstelFont(doc, kv.Key, kv.Value, r, refs);
                }
                catch (Exception) { }
            }
            // Measured after the loop, so the time covers scanning, font loading and writing.
            r.Milliseconden = sw.ElapsedMilliseconds;
            return r;
        }

        private static void HerstelFont(PdfDocument doc, PdfDict fd, HashSet<int> gebruikt,
            Resultaat r, Dictionary<int, int> refs)
        {
            // Null means the font is not handled: an unsupported subtype, a non-Identity Type0
            // encoding, a non-TrueType CID font, or an existing ToUnicode that could not be read.
            FontBeeld beeld = FontBeeld.Maak(doc, fd);
            if (beeld == null)
                return;
            // Codes waarvan de tekst al gekend is, blijven onaangeroerd.
            List<int> zonder = new List<int>();
            // A code is a gap when HuidigeTekst finds neither a valid ToUnicode entry nor, for
            // simple fonts, text from the encoding.
            foreach (int code in gebruikt)
                if (beeld.HuidigeTekst(code) == null)
                    zonder.Add(code);
            if (zonder.Count == 0)
                return;
            // Sorting fixes the order in which the gaps are processed.
            zonder.Sort();
            r.FontsMetGat++;

            Dictionary<int, string> gevonden = new Dictionary<int, string>();
            // 1. samengestelde glyphnamen (f_i, uniXXXX...).
            List<int> ander = new List<int>();
            foreach (int code in zonder)
            {
                // Koppel adds glyph and width for Type0 codes not seen in W or the old ToUnicode,
                // that is codes using the default width; for simple fonts it does nothing.
                beeld.Koppel(code);
                // Step one needs no outside data: a Differences name like f_i or uni00660069 gives
                // the text directly.
                string naam = beeld.MeerdeligeNaam(code);
                if (naam != null)
                    gevonden[code] = naam;
                else if (beeld.Gid.ContainsKey(code))
                    ander.Add(code);
            }
            // 2. overdekkende systeemfonts.
            string genoemd = null;
            if (ander.Count > 0)
            {
                // The pairs are the font's own known mappings, used as evidence that an installed
                // font is the same design.
                List<Paar> paren = beeld.Paren();
                // With fewer than MinParen known pairs no system font is tried and the codes of
                // ander stay unresolved.
                if (paren.Count >= MinParen)
                {
                    // Welke code gaat op welk glyph?
                    List<KeyValuePair<int, double>> gezocht = new List<KeyValuePair<int, double>>();
                    // Each sought glyph carries the PDF width of its code, or NaN when the PDF
                    // gives none, in which case Zoek skips the width test for that glyph.
                    foreach (int code in ander)
                    {
                        double db;
                        gezocht.Add(new KeyValuePair<int, double>(beeld.Gid[code],
                            beeld.Breedte.TryGetValue(code, out db) ? db : double.NaN));
                    }
                    // Candidates come back ordered by their largest width deviation, best first.
                    List<Systeemfont> kandidaten = Systeemfonts.Zoek(paren, gezocht);
                    foreach (int code in ander)
                    {
                        int gid = beeld.Gid[code];
                        string kies = null;
                        bool twijfel = false;
                        // A code is accepted only when every candidate that can name the glyph
                        // gives the same text; candidates returning null are ignored, and one
                        // disagreement, say "fi" against "fl", discards the code.
                        foreach (Systeemfont f in kandidaten)
                        {
                            string t = f.TekstVoorGid(gid, 0);
                            if (t == null)
                                continue;
                            if (kies == null)
                                kies = t;
                            else if (kies != t)
                            {
                                twijfel = true;
                                break;
                            }
                        }
                        // If no candidate can name the glyph, kies stays null and the code counts
                        // as unresolved.
                        if (!twijfel && kies != null && Geldig(kies))
                            gevonden[code] = kies;
                    }
                    // Naam of the best font is filled because Zoek has already called GidVoor, and
                    // so LaadCmap with its name table, for every font it returns.
                    if (kandidaten.Count > 0)
                        genoemd = kandidaten[0].Naam;
                }
            }
            // Counted before the early return so fonts where nothing was resolved still add all
            // their gaps.
            r.CodesOver += zonder.Count - gevonden.Count;
            if (gevonden.Count == 0)
                return;
            // Only fonts with at least one resolved code get a new ToUnicode stream.
            SchrijfToUnicode(doc, fd, beeld, gevonden, refs);
            r.FontsHersteld++;
            r.CodesHersteld += gevonden.Count;
            List<string> delen = new List<string>();
            foreach (KeyValuePair<int, string> kv in gevonden)
                delen.Add((beeld.Type0 ? kv.Key.ToString("X4") : kv.Key.ToString("X2")) + "=" + kv.Value);
            r.Details.Add("font " + Basis(fd) + ": Unicode-koppeling hersteld voor " + string.Join(", ", delen)
                + (genoemd != null ? " (ligaturen uit " + genoemd + " op deze pc)" : ""));
        }

        private static string Basis(PdfDict fd)
        {
            // A missing BaseFont shows as "?" in the detail line.
            string n = fd.NameValue("BaseFont") ?? "?";
            // Drops a six-character subset tag and its '+', so "ABCDEF+Serif" becomes "Serif";
            // names of seven characters or fewer, or without '+' at index 6, are kept whole.
            return n.Length > 7 && n[6] == '+' ? n.Substring(7) : n;
        }

        internal static bool Geldig(string t)
        {
            // Rejects null or empty text and any text containing NUL, U+FEFF, U+FFFE or the
            // replacement character U+FFFD; used both to judge existing mappings and to filter
            // what is written.
            if (string.IsNullOrEmpty(t))
                return false;
            foreach (char c in t)
                if (c == '\0' || c == '\uFEFF' || c == '\uFFFE' || c == '\uFFFD')
                    return false;
            return true;
        }

        /// <summary>Telt per object-nummer hoe vaak het als ToUnicode-stream wordt gebruikt.</summary>
        private static Dictionary<int, int> TelToUnicodeRefs(PdfDocument doc)
        {
            // Scans every object in the document, not only fonts met in the content, so a stream
            // shared by two font dictionaries counts 2.
            Dictionary<int, int> refs = new Dictionary<int, int>();
            foreach (PdfObject o in doc.Objects.Values)
            {
                PdfDict d = o as PdfDict;
                PdfRef r = d != null ? d.Get("ToUnicode") as PdfRef : null;
                if (r == null)
                    continue;
                int n;
                // TryGetValue leaves n at 0 for a first occurrence, so the count starts at 1.
                refs.TryGetValue(r.Num, out n);
                refs[r.Num] = n + 1;
            }
            return refs;
        }

        /// <summary>Aanvullen, nooit overschrijven: bestaande gekende paren blijven staan,
        /// ook bij een font met eigen codering (Symbol).</summary>
        private static void SchrijfToUnicode(PdfDocument doc, PdfDict fd, FontBeeld b, Dictionary<int, string> herstel,
            Dictionary<int, int> refs)
        {
            // Merge order sets precedence: old ToUnicode entries first, encoding text only where
            // those are missing or invalid and only for simple fonts, recovered text last;
            // recovered codes never had valid text, as HerstelFont only picks codes where
            // HuidigeTekst is null.
            SortedDictionary<int, string> alle = new SortedDictionary<int, string>();
            foreach (KeyValuePair<int, string> kv in b.Bestaand)
                alle[kv.Key] = kv.Value;
            if (!b.Type0)
                foreach (KeyValuePair<int, string> kv in b.UitNaam)
                    if (!alle.ContainsKey(kv.Key) || !Geldig(alle[kv.Key]))
                        alle[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, string> kv in herstel)
                alle[kv.Key] = kv.Value;

            StringBuilder sb = new StringBuilder();
            // The CMap is named Adobe-Identity-UCS; the SortedDictionary makes the entries come
            // out in ascending code order.
            sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
            // The codespace is two bytes for Type0 fonts and one byte for simple fonts, matching
            // how Noteer split the shown strings.
            sb.Append("1 begincodespacerange\n").Append(b.Type0 ? "<0000> <FFFF>" : "<00> <FF>").Append("\nendcodespacerange\n");
            List<string> regels = new List<string>();
            foreach (KeyValuePair<int, string> kv in alle)
            {
                // Invalid text kept from the old ToUnicode is dropped here, so such codes end up
                // without an entry rather than with a broken one.
                if (!Geldig(kv.Value))
                    continue;
                StringBuilder ut = new StringBuilder();
                // Text is written as UTF-16BE hex, so characters above U+FFFF become a surrogate
                // pair; "fi" gives 00660069, making code 0x1F of a simple font the line <1F>
                // <00660069>.
                foreach (byte b16 in Encoding.BigEndianUnicode.GetBytes(kv.Value))
                    ut.Append(b16.ToString("X2"));
                regels.Add("<" + (b.Type0 ? kv.Key.ToString("X4") : kv.Key.ToString("X2")) + "> <" + ut + ">");
            }
            // Entries are grouped into bfchar blocks of at most 100 lines, the size a CMap block
            // allows; 230 entries give blocks of 100, 100 and 30.
            for (int i = 0; i < regels.Count; i += 100)
            {
                int n = Math.Min(100, regels.Count - i);
                sb.Append(n).Append(" beginbfchar\n");
                for (int j = 0; j < n; j++)
                    sb.Append(regels[i + j]).Append('\n');
                sb.Append("endbfchar\n");
            }
            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");

            PdfStream ny = PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(sb.ToString()), true);
            PdfRef oud = fd.Get("ToUnicode") as PdfRef;
            int per;
            // The old stream object is replaced in place only when exactly one font dictionary
            // refers to it and the object exists; a shared stream gets a fresh object instead, so
            // other fonts keep their old mapping.
            if (oud != null && refs.TryGetValue(oud.Num, out per) && per == 1 && doc.Objects.ContainsKey(oud.Num))
                doc.Objects[oud.Num] = ny;
            else
            {
                int num = doc.AddObject(ny);
                fd.Set("ToUnicode", new PdfRef(num, 0));
            }
        }

        /// <summary>Een gekend (unicode, glyph, breedte)-paar uit het font.</summary>
        private sealed class Paar
        {
            /// <summary>
            /// Unicode is one code point, Gid is -1 when the PDF gives no glyph index for the code,
            /// and Breedte is the PDF width in thousandths of an em.
            /// </summary>
            public int Unicode;
            public int Gid;
            public double Breedte;
        }

        // ------------------------------------------------------------- het font

        private sealed class FontBeeld
        {
            /// <summary>
            /// Text from the font's own ToUnicode stream by character code, invalid entries
            /// included; HuidigeTekst filters them.
            /// </summary>
            public readonly Dictionary<int, string> Bestaand = new Dictionary<int, string>();
            /// <summary>
            /// Text derived from Differences glyph names or the WinAnsi/MacRoman base encoding;
            /// filled for simple fonts only.
            /// </summary>
            public readonly Dictionary<int, string> UitNaam = new Dictionary<int, string>();
            /// <summary>
            /// Glyph names from the Differences array, codes 0 to 255.
            /// </summary>
            public readonly Dictionary<int, string> Naam = new Dictionary<int, string>();
            /// <summary>
            /// Glyph index per code: from the CIDToGIDMap for Type0 fonts, from g-digit names for
            /// simple fonts.
            /// </summary>
            public readonly Dictionary<int, int> Gid = new Dictionary<int, int>();
            /// <summary>
            /// PDF width per code, in thousandths of an em.
            /// </summary>
            public readonly Dictionary<int, double> Breedte = new Dictionary<int, double>();
            public bool Type0;
            /// <summary>
            /// _c2g, _w and _dw are set only by Type0Font and let Koppel map further codes later on
            /// demand.
            /// </summary>
            private byte[] _c2g;
            private Dictionary<int, double> _w;
            private double _dw;
            /// <summary>
            /// Matches "g" followed by one to five digits, captured as the glyph index.
            /// </summary>
            private static readonly Regex GNaam = new Regex(@"^g(\d{1,5})$", RegexOptions.CultureInvariant);

            public static FontBeeld Maak(PdfDocument doc, PdfDict fd)
            {
                string subtype = fd.NameValue("Subtype") ?? "";
                FontBeeld b = new FontBeeld();
                // An existing ToUnicode is parsed first for every font type.
                PdfStream tu = doc.Resolve(fd.Get("ToUnicode")) as PdfStream;
                if (tu != null)
                {
                    // A stream that cannot be decoded or parsed makes the whole font null, so a
                    // mapping that could not be read is never replaced.
                    try
                    {
                        foreach (KeyValuePair<int, string> kv in TextExtractor.ParseToUnicode(tu.GetDecoded(doc.Resolve)))
                            b.Bestaand[kv.Key] = kv.Value;
                    }
                    catch (Exception) { return null; }
                }
                // Type0 and the three simple subtypes are handled; any other subtype gives null.
                if (subtype == "Type0")
                    return b.Type0Font(doc, fd) ? b : null;
                if (subtype == "Type1" || subtype == "TrueType" || subtype == "MMType1")
                    return b.Eenvoudig(doc, fd) ? b : null;
                return null;
            }

            private bool Type0Font(PdfDocument doc, PdfDict fd)
            {
                // Set before the checks so Koppel and the code formats know the font is two-byte.
                Type0 = true;
                string enc = fd.NameValue("Encoding");
                // Only Identity-H/V is handled, where the two-byte code equals the CID; any other
                // CMap makes the font unsupported.
                if (enc != "Identity-H" && enc != "Identity-V")
                    return false;
                PdfArray da = doc.Resolve(fd.Get("DescendantFonts")) as PdfArray;
                PdfDict cid = da != null && da.Count > 0 ? doc.ResolveDict(da[0]) : null;
                // Only CIDFontType2 is handled, whose CIDs map to TrueType glyph indices that can
                // be compared with installed fonts.
                if (cid == null || cid.NameValue("Subtype") != "CIDFontType2")
                    return false;
                byte[] c2g = null;
                // The map is read only as a stream; when absent or given as a name, _c2g stays
                // null and Koppel takes the CID as glyph index.
                PdfStream cg = doc.Resolve(cid.Get("CIDToGIDMap")) as PdfStream;
                if (cg != null)
                {
                    try { c2g = cg.GetDecoded(doc.Resolve); }
                    catch (Exception) { return false; }
                }
                // DW defaults to 1000 when the CID font does not give it.
                double dw = 1000;
                PdfNumber dn = doc.Resolve(cid.Get("DW")) as PdfNumber;
                if (dn != null) dw = dn.Value;
                Dictionary<int, double> w = new Dictionary<int, double>();
                PdfArray wa = doc.Resolve(cid.Get("W")) as PdfArray;
                if (wa != null)
                {
                    // The W array mixes two forms: [1 [500 600] 10 20 250] gives CID 1 width 500,
                    // CID 2 width 600 and CIDs 10 to 20 width 250.
                    int i = 0;
                    while (i < wa.Count)
                    {
                        PdfNumber start = doc.Resolve(wa[i]) as PdfNumber;
                        // A non-number where a start CID is expected is skipped one item at a
                        // time.
                        if (start == null)
                        {
                            i++;
                            continue;
                        }
                        PdfArray lijst = i + 1 < wa.Count ? doc.Resolve(wa[i + 1]) as PdfArray : null;
                        if (lijst != null)
                        {
                            for (int j = 0; j < lijst.Count; j++)
                            {
                                PdfNumber n = doc.Resolve(lijst[j]) as PdfNumber;
                                if (n != null)
                                    w[start.Int + j] = n.Value;
                            }
                            i += 2;
                        }
                        else
                        {
                            // A range needs three items; a truncated trailing range ends parsing.
                            if (i + 2 >= wa.Count)
                                break;
                            PdfNumber hoog = doc.Resolve(wa[i + 1]) as PdfNumber;
                            PdfNumber bn = doc.Resolve(wa[i + 2]) as PdfNumber;
                            if (hoog != null && bn != null)
                                for (int c = start.Int; c <= hoog.Int && c - start.Int < 65536; c++)
                                    w[c] = bn.Value;
                            i += 3;
                        }
                    }
                }
                _c2g = c2g;
                _w = w;
                _dw = dw;
                // Glyph and width are fixed in advance for every CID with an explicit width or
                // existing text, which is what Paren draws on; codes using only DW are added later
                // through Koppel.
                HashSet<int> codes = new HashSet<int>(w.Keys);
                foreach (int k in Bestaand.Keys)
                    codes.Add(k);
                foreach (int code in codes)
                    Koppel(code);
                return true;
            }

            /// <summary>Legt glyph en breedte van een Type0-code vast (ook bij standaardbreedte).</summary>
            public void Koppel(int code)
            {
                // Does nothing for simple fonts, before Type0Font has set _w, or when the code is
                // already mapped.
                if (!Type0 || _w == null || Gid.ContainsKey(code))
                    return;
                int gid = code;
                if (_c2g != null)
                    gid = 2 * code + 1 < _c2g.Length ? (_c2g[2 * code] << 8) | _c2g[2 * code + 1] : -1;
                // Glyph 0 and unmapped CIDs get no entry, which keeps them out of the system-font
                // step.
                if (gid <= 0)
                    return;
                Gid[code] = gid;
                double bw;
                // Without an explicit W entry the code takes the DW default width.
                Breedte[code] = _w.TryGetValue(code, out bw) ? bw : _dw;
            }

            private bool Eenvoudig(PdfDocument doc, PdfDict fd)
            {
                // Encoding is either a name, which is the base encoding itself, or a dictionary
                // with BaseEncoding and Differences.
                PdfObject enc = doc.Resolve(fd.Get("Encoding"));
                string basis = enc is PdfName ? ((PdfName)enc).Value : null;
                PdfDict ed = enc as PdfDict;
                if (ed != null)
                {
                    basis = ed.NameValue("BaseEncoding");
                    PdfArray diffs = doc.Resolve(ed.Get("Differences")) as PdfArray;
                    if (diffs != null)
                    {
                        // In Differences a number sets the next code and each name takes it and
                        // advances it: [32 /space /a 65 /B] gives 32 space, 33 a and 65 B; names
                        // for codes outside 0 to 255 are dropped but still advance the counter.
                        int code = 0;
                        foreach (PdfObject it in diffs.Items)
                        {
                            PdfObject o = doc.Resolve(it);
                            if (o is PdfNumber)
                                code = ((PdfNumber)o).Int;
                            else if (o is PdfName)
                            {
                                if (code >= 0 && code < 256)
                                    Naam[code] = ((PdfName)o).Value;
                                code++;
                            }
                        }
                    }
                }
                // Per byte code a Differences name wins, yielding text through the glyph-name list
                // and, for g-digit names, a glyph index; otherwise only WinAnsi or MacRoman give
                // text, and only from code 32 up.
                for (int code = 0; code < 256; code++)
                {
                    string name;
                    int cp = -1;
                    if (Naam.TryGetValue(code, out name))
                    {
                        // .notdef gives neither text nor glyph index.
                        if (name == ".notdef")
                            continue;
                        cp = AglNamen.Unicode(name);
                        Match m = GNaam.Match(name);
                        if (m.Success)
                            Gid[code] = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    }
                    else if (basis == "WinAnsiEncoding")
                        cp = code >= 32 ? AglNamen.WinAnsi(code) : -1;
                    else if (basis == "MacRomanEncoding")
                        cp = code >= 32 ? AglNamen.MacRoman(code) : -1;
                    // Only positive code points are stored; a name the list does not know leaves
                    // the code without encoding text.
                    if (cp > 0)
                        UitNaam[code] = char.ConvertFromUtf32(cp);
                }
                // Widths[i] belongs to code FirstChar + i; entries outside 0 to 255 or not numeric
                // are ignored.
                PdfNumber fc = doc.Resolve(fd.Get("FirstChar")) as PdfNumber;
                PdfArray wa = doc.Resolve(fd.Get("Widths")) as PdfArray;
                if (fc != null && wa != null)
                    for (int i = 0; i < wa.Count; i++)
                    {
                        PdfNumber wn = doc.Resolve(wa[i]) as PdfNumber;
                        if (wn != null && fc.Int + i >= 0 && fc.Int + i < 256)
                            Breedte[fc.Int + i] = wn.Value;
                    }
                // Simple fonts are always accepted, even with no names or widths at all.
                return true;
            }

            /// <summary>De door de PDF zelf vastgelegde tekst (een geldige eigen ToUnicode
            /// wordt nooit overschreven).</summary>
            public string HuidigeTekst(int code)
            {
                string t;
                // A valid own ToUnicode entry always wins.
                if (Bestaand.TryGetValue(code, out t) && Geldig(t))
                    return t;
                // For simple fonts text from the encoding counts as known too; for Type0 fonts
                // only the ToUnicode can supply text, and null marks the code as a gap.
                return (!Type0 && UitNaam.TryGetValue(code, out t)) ? t : null;
            }

            /// <summary>De tekst van een samengestelde glyphnaam (f_i, uniXXXXYYYY).</summary>
            public string MeerdeligeNaam(int code)
            {
                string naam;
                // Only simple fonts with a Differences name for the code qualify.
                if (Type0 || !Naam.TryGetValue(code, out naam))
                    return null;
                // The part from the first dot is removed, so "f_f_i.liga" becomes "f_f_i"; a dot
                // at position 0 is kept.
                int punt = naam.IndexOf('.');
                if (punt > 0)
                    naam = naam.Substring(0, punt);
                StringBuilder sb = new StringBuilder();
                // Every underscore-separated part must be a known glyph name, and the result must
                // be longer than one UTF-16 unit: "f_i" gives "fi".
                if (naam.IndexOf('_') > 0)
                {
                    foreach (string deel in naam.Split('_'))
                    {
                        int cp = AglNamen.Unicode(deel);
                        if (cp <= 0)
                            return null;
                        sb.Append(char.ConvertFromUtf32(cp));
                    }
                    return sb.Length > 1 ? sb.ToString() : null;
                }
                // uniXXXX...: de naam bevat de unicode zelf.
                if (naam.StartsWith("uni", StringComparison.Ordinal) && naam.Length > 7
                    && (naam.Length - 3) % 4 == 0)
                {
                    for (int i = 3; i < naam.Length; i += 4)
                    {
                        int cp;
                        if (!int.TryParse(naam.Substring(i, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out cp))
                            return null;
                        // Each group becomes one UTF-16 unit, so a surrogate pair written as two
                        // groups joins into one character.
                        sb.Append((char)cp);
                    }
                    // Groups such as FFFD or 0000 make the whole name rejected.
                    return Geldig(sb.ToString()) ? sb.ToString() : null;
                }
                return null;
            }

            /// <summary>De zekere (unicode, glyph, breedte)-paren uit de al gekende tekst;
            /// hetzelfde paar telt maar één keer.</summary>
            public List<Paar> Paren()
            {
                // Only codes with a width can form a pair; for Type0 fonts those are the codes
                // Koppel has mapped.
                List<Paar> uit = new List<Paar>();
                HashSet<long> gezien = new HashSet<long>();
                foreach (KeyValuePair<int, double> kv in Breedte)
                {
                    string t = HuidigeTekst(kv.Key);
                    if (t == null)
                        continue;
                    int cp;
                    // A lone surrogate makes ConvertToUtf32 throw, and that code is skipped.
                    try { cp = char.ConvertToUtf32(t, 0); }
                    catch (Exception) { continue; }
                    // Spatie en nbsp voegen niets toe: eis is minstens een zichtbare letter.
                    if (t.Length != (cp > 0xFFFF ? 2 : 1) || char.IsWhiteSpace(t, 0) || cp == '\u00A0')
                        continue;
                    int gid;
                    if (!Gid.TryGetValue(kv.Key, out gid))
                        gid = -1;
                    // The key packs code point and glyph: cp 0x61 with glyph 68 gives (0x61 << 20)
                    // | 69, and glyph -1 adds 0; two codes for the same letter and glyph count
                    // once.
                    if (!gezien.Add(((long)cp << 20) | (uint)(gid + 1)))
                        continue;
                    uit.Add(new Paar { Unicode = cp, Gid = gid, Breedte = kv.Value });
                }
                return uit;
            }
        }

        // --------------------------------------------------- verzameling + Do

        private sealed class Gebruik
        {
            private readonly PdfDocument _doc;
            /// <summary>
            /// Each form stream is scanned once per Gebruik, so a form met on several pages or
            /// twice is read only the first time, with the resources of that first use.
            /// </summary>
            private readonly HashSet<PdfStream> _gezien = new HashSet<PdfStream>();
            /// <summary>
            /// Collects, per font dictionary, every code shown with it across all content.
            /// </summary>
            public readonly Dictionary<PdfDict, HashSet<int>> Codes = new Dictionary<PdfDict, HashSet<int>>();

            public Gebruik(PdfDocument doc) { _doc = doc; }

            public void Lees()
            {
                foreach (PdfPage pagina in _doc.Pages)
                {
                    // Resources come from the page dictionary itself, or else from
                    // pagina.Resources.
                    PdfDict res = _doc.ResolveDict(pagina.Dict.Get("Resources")) ?? (pagina.Resources != null ? _doc.ResolveDict(pagina.Resources) : null);
                    // A failure in the page content is swallowed; the page's annotations are still
                    // scanned.
                    try { Inhoud(_doc.PageContentBytes(pagina.Dict), res, 0); }
                    catch (Exception) { }
                    PdfArray ann = _doc.Resolve(pagina.Dict.Get("Annots")) as PdfArray;
                    if (ann == null)
                        continue;
                    foreach (PdfObject annObj in ann.Items)
                    {
                        PdfDict a = _doc.ResolveDict(annObj);
                        PdfDict ap = a != null ? _doc.ResolveDict(a.Get("AP")) : null;
                        if (ap == null)
                            continue;
                        // Each appearance entry is a stream or a dictionary of state streams; both
                        // are scanned at depth 1 with the page resources as fallback.
                        foreach (PdfObject apObj in ap.Items.Values)
                        {
                            PdfObject gef = _doc.Resolve(apObj);
                            if (gef is PdfStream)
                                Vorm((PdfStream)gef, res, 1);
                            else if (gef is PdfDict)
                                foreach (PdfObject s in ((PdfDict)gef).Items.Values)
                                {
                                    PdfStream st = _doc.Resolve(s) as PdfStream;
                                    if (st != null)
                                        Vorm(st, res, 1);
                                }
                        }
                    }
                }
            }

            private void Vorm(PdfStream st, PdfDict ouder, int diepte)
            {
                // Nesting deeper than 12 levels is cut off, and a repeated stream is skipped,
                // which also ends form cycles.
                if (diepte > 12 || !_gezien.Add(st))
                    return;
                // A form without its own resources uses those of the content that called it.
                PdfDict res = _doc.ResolveDict(st.Dict.Get("Resources")) ?? ouder;
                try { Inhoud(st.GetDecoded(_doc.Resolve), res, diepte); }
                catch (Exception) { }
            }

            private void Inhoud(byte[] inhoud, PdfDict res, int diepte)
            {
                if (inhoud == null || inhoud.Length == 0)
                    return;
                List<CsToken> toks = ContentTokenizer.Tokenize(inhoud);
                // The current font is local to this call, so a form starts with no font until its
                // own Tf.
                PdfDict font = null;
                // begin is the first token after the previous operator, so tokens begin to i-1 are
                // the operands of operator i.
                int begin = 0;
                for (int i = 0; i < toks.Count; i++)
                {
                    if (toks[i].Type != CsToken.Kind.Operator)
                        continue;
                    string op = toks[i].Text;
                    // Tf needs a name and a size operand; an unknown font name sets font to null
                    // so following strings are not recorded.
                    if (op == "Tf" && i - begin >= 2 && toks[begin].Type == CsToken.Kind.Name && res != null)
                    {
                        PdfDict fds = _doc.ResolveDict(res.Get("Font"));
                        font = fds != null ? _doc.ResolveDict(fds.Get(toks[begin].Text)) : null;
                    }
                    else if (op == "Tj" || op == "'" || op == "\"" || op == "TJ")
                    {
                        // All string tokens among the operands count, covering the elements of a
                        // TJ array as well as the string of ' and ".
                        if (font != null)
                            for (int j = begin; j < i; j++)
                                if (toks[j].Type == CsToken.Kind.String)
                                    Noteer(font, toks[j].Str);
                    }
                    else if (op == "Do" && i - begin >= 1 && toks[i - 1].Type == CsToken.Kind.Name && res != null)
                    {
                        PdfDict xo = _doc.ResolveDict(res.Get("XObject"));
                        PdfStream f = xo != null ? _doc.Resolve(xo.Get(toks[i - 1].Text)) as PdfStream : null;
                        if (f != null && f.Dict.NameValue("Subtype") == "Form")
                            Vorm(f, res, diepte + 1);
                    }
                    // Moves the operand window past this operator, whatever it was.
                    begin = i + 1;
                }
            }

            private void Noteer(PdfDict font, byte[] s)
            {
                if (s == null)
                    return;
                HashSet<int> cs;
                // The entry is created before the encoding check, so a Type0 font with another
                // encoding still appears in Codes with an empty set, which Herstel skips.
                if (!Codes.TryGetValue(font, out cs))
                    Codes[font] = cs = new HashSet<int>();
                if (font.NameValue("Subtype") == "Type0")
                {
                    string enc = font.NameValue("Encoding");
                    if (enc != "Identity-H" && enc != "Identity-V")
                        return;
                    // Identity codes are two bytes big-endian: bytes 00 41 01 02 give 0x0041 and
                    // 0x0102; an odd trailing byte is dropped.
                    for (int i = 0; i + 1 < s.Length; i += 2)
                        cs.Add((s[i] << 8) | s[i + 1]);
                }
                else
                    foreach (byte b in s)
                        cs.Add(b);
            }
        }

        // ------------------------------------------------------- systeemfonts

        /// <summary>De geïnstalleerde systeemfonts (collecties inbegrepen), eenmalig ingelezen.</summary>
        private static class Systeemfonts
        {
            private static readonly object Slot = new object();
            /// <summary>
            /// Filled once per process under the Slot lock and reused by every later Herstel; fonts
            /// installed afterwards are not seen.
            /// </summary>
            private static List<Systeemfont> _alle;

            internal static List<Systeemfont> Alle()
            {
                lock (Slot)
                {
                    if (_alle != null)
                        return _alle;
                    List<Systeemfont> uit = new List<Systeemfont>();
                    // Paths are deduplicated case-insensitively, so a file listed via two folders
                    // is read once.
                    HashSet<string> gedaan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string map in Mappen())
                    {
                        string[] bestanden;
                        try
                        {
                            // CloudFonts folders and absolute Unix-style folders are searched
                            // recursively, all others only at top level.
                            bestanden = Directory.GetFiles(map, "*.*",
                                map.IndexOf("CloudFonts", StringComparison.OrdinalIgnoreCase) >= 0 || map.StartsWith("/", StringComparison.Ordinal)
                                    ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                        }
                        catch (Exception) { continue; }
                        foreach (string bestand in bestanden)
                        {
                            string ext = Path.GetExtension(bestand).ToLowerInvariant();
                            // Only .ttf, .otf and .ttc files are read, whatever their case.
                            if (ext != ".ttf" && ext != ".otf" && ext != ".ttc")
                                continue;
                            if (!gedaan.Add(Path.GetFullPath(bestand)))
                                continue;
                            // An unreadable font file is skipped without stopping the scan.
                            try { uit.AddRange(Systeemfont.Lees(bestand)); }
                            catch (Exception) { }
                        }
                    }
                    _alle = uit;
                    return _alle;
                }
            }

            private static IEnumerable<string> Mappen()
            {
                // Gathers the Windows system and per-user font folders and the macOS font folders;
                // failures to resolve a special folder are ignored.
                List<string> kand = new List<string>();
                try { kand.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts)); }
                catch (Exception) { }
                try
                {
                    string lap = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (!string.IsNullOrEmpty(lap))
                    {
                        kand.Add(Path.Combine(lap, "Microsoft", "Windows", "Fonts"));
                        kand.Add(Path.Combine(lap, "Microsoft", "FontCache", "4", "CloudFonts"));
                    }
                }
                catch (Exception) { }
                kand.Add("/Library/Fonts");
                kand.Add("/System/Library/Fonts");
                try
                {
                    string h = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // The user Library/Fonts folder is added only when the profile path is
                    // Unix-style.
                    if (!string.IsNullOrEmpty(h) && h.StartsWith("/", StringComparison.Ordinal))
                        kand.Add(Path.Combine(h, "Library", "Fonts"));
                }
                catch (Exception) { }
                // Directory existence is checked lazily as the caller enumerates.
                foreach (string m in kand)
                    if (!string.IsNullOrEmpty(m) && Directory.Exists(m))
                        yield return m;
            }

            /// <summary>Systeemfonts die de gezochte breedten en de gekende paren binnen
            /// <see cref="Marge"/> verklaren, gerangschikt naar hun grootste afwijking.</summary>
            public static List<Systeemfont> Zoek(List<Paar> paren, List<KeyValuePair<int, double>> gezocht)
            {
                // kleinst ends as the highest glyph index sought; a font with no more glyphs than
                // that cannot contain it.
                int kleinst = 0;
                foreach (KeyValuePair<int, double> kv in gezocht)
                    kleinst = Math.Max(kleinst, kv.Key);
                List<KeyValuePair<Systeemfont, double>> trefs = new List<KeyValuePair<Systeemfont, double>>();
                foreach (Systeemfont f in Alle())
                {
                    if (f.Glyphs <= kleinst)
                        continue;
                    bool ok = true;
                    // Every sought glyph with a PDF width must match this font's advance within
                    // Marge: PDF 500 against font 507 passes, 509 fails.
                    foreach (KeyValuePair<int, double> kv in gezocht)
                        if (!double.IsNaN(kv.Value) && Math.Abs(f.Breedte(kv.Key) - kv.Value) > Marge)
                        {
                            ok = false;
                            break;
                        }
                    if (!ok)
                        continue;
                    // Paren met een gekende glyph moeten bij de breedten van dit font passen.
                    {
                        // Pairs with a known glyph index are checked against this font's advance
                        // at that index; more than one conflict in ten rules the font out, so 2
                        // conflicts in 15 countable pairs fail because 20 exceeds 15.
                        int telbaar = 0, strijdig = 0;
                        foreach (Paar p in paren)
                        {
                            if (p.Gid < 0)
                                continue;
                            telbaar++;
                            if (p.Gid >= f.Glyphs || Math.Abs(f.Breedte(p.Gid) - p.Breedte) > Marge)
                                strijdig++;
                        }
                        if (telbaar > 0 && strijdig * 10 > telbaar)
                            continue; // te veel paren passen niet bij dit font
                    }
                    int goed = 0, fout = 0;
                    double erg = 0;
                    // Each pair is then looked up by its code point: the font's glyph must exist,
                    // agree with the PDF glyph when known, and have a width within Marge; erg
                    // keeps the largest deviation among the matches.
                    foreach (Paar p in paren)
                    {
                        int gid = f.GidVoor(p.Unicode);
                        if (gid <= 0 || (p.Gid >= 0 && gid != p.Gid))
                        {
                            fout++;
                            continue;
                        }
                        double d = Math.Abs(f.Breedte(gid) - p.Breedte);
                        if (d > Marge)
                        {
                            fout++;
                            continue;
                        }
                        goed++;
                        erg = Math.Max(erg, d);
                    }
                    // At least MinParen matches are needed, and failures may be at most one tenth
                    // of all pairs.
                    if (goed < MinParen)
                        continue;
                    if (fout * 10 > paren.Count)
                        continue;
                    trefs.Add(new KeyValuePair<Systeemfont, double>(f, erg));
                }
                // Ascending by erg: with 0.5, 2.0 and 4.0 the bound is 0.5 + 2.5 = 3.0, so the
                // first two fonts are kept; an empty list stays empty.
                trefs.Sort(delegate(KeyValuePair<Systeemfont, double> a, KeyValuePair<Systeemfont, double> b) { return a.Value.CompareTo(b.Value); });
                List<Systeemfont> uit = new List<Systeemfont>();
                foreach (KeyValuePair<Systeemfont, double> t in trefs)
                    if (t.Value <= trefs[0].Value + Rang)
                        uit.Add(t.Key);
                return uit;
            }
        }

        /// <summary>Kaartjes van een geïnstalleerd font: glyph→unicode en de GSUB-ligaturen.</summary>
        private sealed class Systeemfont
        {
            /// <summary>
            /// Pad is reopened for each lazy load of cmap, name and GSUB.
            /// </summary>
            public string Pad;
            /// <summary>
            /// Stays empty until LaadCmap has read the name table.
            /// </summary>
            public string Naam = "";
            /// <summary>
            /// Table offsets and lengths from the table directory; -1 when the table is absent.
            /// </summary>
            private long _gsubOffset = -1, _cmapOffset = -1, _nameOffset = -1;
            private int _gsubLengte, _cmapLengte, _nameLengte;
            /// <summary>
            /// Units per em from the head table, used to scale advances to thousandths of an em.
            /// </summary>
            private int _eenheden = 1000;
            /// <summary>
            /// Advance widths per horizontal metric record.
            /// </summary>
            private int[] _voortgang;
            /// <summary>
            /// Glyph count from maxp; indices at or above it are outside the font.
            /// </summary>
            public int Glyphs;
            /// <summary>
            /// _cmap maps code point to glyph; _omgekeerd maps glyph to its lowest code point
            /// outside the Private Use Area.
            /// </summary>
            private Dictionary<int, int> _cmap, _omgekeerd;
            /// <summary>
            /// _ligaturen maps a ligature glyph to its component sequences; _enkel maps a
            /// substitute glyph to the glyphs it replaces.
            /// </summary>
            private Dictionary<int, List<int[]>> _ligaturen;
            private Dictionary<int, List<int>> _enkel;

            /// <summary>Alle font-gezichten van het bestand (TTC-collecties bevatten er meerdere).</summary>
            public static List<Systeemfont> Lees(string pad)
            {
                // A file yields one face, several for a collection, or none when its header cannot
                // be read.
                List<Systeemfont> uit = new List<Systeemfont>();
                using (FileStream fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] h = Lees(fs, 0, 12);
                    if (h == null)
                        return uit;
                    // A collection begins with the tag "ttcf"; numFonts is at offset 8 and the
                    // face offsets follow from 12; at most 64 faces are read.
                    if (h[0] == 't' && h[1] == 't' && h[2] == 'c' && h[3] == 'f')
                    {
                        int aantal = (int)U32(h, 8);
                        byte[] tabel = Lees(fs, 12, 4 * Math.Min(aantal, 64));
                        for (int i = 0; tabel != null && i < Math.Min(aantal, 64); i++)
                        {
                            Systeemfont f = Gezicht(fs, pad, U32(tabel, 4 * i));
                            if (f != null)
                                uit.Add(f);
                        }
                    }
                    else
                    {
                        // A single font has its table directory at offset 0.
                        Systeemfont f = Gezicht(fs, pad, 0);
                        if (f != null)
                            uit.Add(f);
                    }
                }
                return uit;
            }

            private static Systeemfont Gezicht(FileStream fs, string pad, long basis)
            {
                byte[] sfnt = Lees(fs, basis, 12);
                if (sfnt == null)
                    return null;
                // numTables sits at offset 4 of the offset table; directory records follow from
                // offset 12.
                int aantal = U16(sfnt, 4);
                byte[] dir = Lees(fs, basis + 12, 16 * aantal);
                if (dir == null)
                    return null;
                Systeemfont f = new Systeemfont() { Pad = pad };
                long head = -1, hhea = -1, maxp = -1, hmtx = -1;
                int hmtxLengte = 0;
                for (int i = 0; i < aantal; i++)
                {
                    // Each 16-byte record holds tag, checksum, offset at 8 and length at 12.
                    string tag = Encoding.ASCII.GetString(dir, 16 * i, 4);
                    long off = U32(dir, 16 * i + 8);
                    int len = (int)U32(dir, 16 * i + 12);
                    if (tag == "head") head = off;
                    else if (tag == "hhea") hhea = off;
                    else if (tag == "maxp") maxp = off;
                    else if (tag == "hmtx") { hmtx = off; hmtxLengte = len; }
                    else if (tag == "cmap") { f._cmapOffset = off; f._cmapLengte = len; }
                    else if (tag == "GSUB") { f._gsubOffset = off; f._gsubLengte = len; }
                    else if (tag == "name") { f._nameOffset = off; f._nameLengte = len; }
                }
                // head, hhea, maxp, hmtx and cmap are required; GSUB and name are optional.
                if (head < 0 || hhea < 0 || maxp < 0 || hmtx < 0 || f._cmapOffset < 0)
                    return null;
                byte[] d = Lees(fs, head, 54), hh = Lees(fs, hhea, 36), mp = Lees(fs, maxp, 6);
                if (d == null || hh == null || mp == null)
                    return null;
                // unitsPerEm is at offset 18 of head; zero makes the face unusable.
                f._eenheden = U16(d, 18);
                if (f._eenheden <= 0)
                    return null;
                // numGlyphs is at offset 4 of maxp.
                f.Glyphs = U16(mp, 4);
                // numberOfHMetrics from hhea offset 34 is capped by the 4-byte records that fit in
                // hmtx.
                int aantalMetrieken = Math.Min(U16(hh, 34), hmtxLengte / 4);
                if (aantalMetrieken <= 0)
                    return null;
                byte[] hm = Lees(fs, hmtx, 4 * aantalMetrieken);
                if (hm == null)
                    return null;
                f._voortgang = new int[aantalMetrieken];
                // Each hmtx record is an advance followed by a side bearing; only the advance is
                // kept.
                for (int i = 0; i < aantalMetrieken; i++)
                    f._voortgang[i] = U16(hm, 4 * i);
                return f;
            }

            public double Breedte(int gid)
            {
                // Glyphs past the last metric record use its advance; scaled to thousandths of an
                // em, so 1229 units at 2048 per em give about 600.1; indices outside the font give
                // NaN.
                return gid >= 0 && gid < Glyphs ? _voortgang[gid < _voortgang.Length ? gid : _voortgang.Length - 1] * 1000.0 / _eenheden : double.NaN;
            }

            public int GidVoor(int unicode)
            {
                // The cmap is loaded on first use; an unknown code point gives -1.
                LaadCmap();
                int gid;
                return _cmap.TryGetValue(unicode, out gid) ? gid : -1;
            }

            /// <summary>De unicode-tekst van een glyph: cmap, of ligatuur via dit font zelf
            /// (c+t voor ct enz.) — alleen zekerheden, tegenstrijdigheid geeft null.</summary>
            public string TekstVoorGid(int gid, int diepte)
            {
                // Recursion through ligatures and substitutions stops after four levels.
                if (diepte > 4)
                    return null;
                LaadCmap();
                int cp;
                // A glyph reachable from the cmap directly gives its lowest non-private code
                // point.
                if (_omgekeerd.TryGetValue(gid, out cp))
                    return char.ConvertFromUtf32(cp);
                LaadGsub();
                HashSet<string> opties = new HashSet<string>(StringComparer.Ordinal);
                List<int[]> ligs;
                // Each component sequence becomes text by resolving every component recursively,
                // so a c+t ligature gives "ct"; one unresolvable component discards that sequence,
                // and a component equal to the glyph itself counts as unresolvable.
                if (_ligaturen.TryGetValue(gid, out ligs))
                    foreach (int[] keten in ligs)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (int g in keten)
                        {
                            string t = g == gid ? null : TekstVoorGid(g, diepte + 1);
                            if (t == null) { sb = null; break; }
                            sb.Append(t);
                        }
                        if (sb != null) opties.Add(sb.ToString());
                    }
                List<int> enkel;
                // Single substitutions are tried only when no ligature gave text; the glyph then
                // takes the text of the glyphs it replaces.
                if (opties.Count == 0 && _enkel.TryGetValue(gid, out enkel))
                    foreach (int g in enkel)
                    {
                        string t = g == gid ? null : TekstVoorGid(g, diepte + 1);
                        if (t != null)
                            opties.Add(t);
                    }
                // Exactly one distinct option is required; none or several give null.
                if (opties.Count != 1)
                    return null;
                foreach (string t in opties)
                    return t;
                return null;
            }

            private void LaadCmap()
            {
                // Loaded once; after a failure the maps stay as far as they were filled.
                if (_cmap != null)
                    return;
                _cmap = new Dictionary<int, int>();
                _omgekeerd = new Dictionary<int, int>();
                try
                {
                    byte[] t;
                    // The name table is read while the file is open, which is when Naam gets its
                    // value.
                    using (FileStream fs = new FileStream(Pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        t = Lees(fs, _cmapOffset, _cmapLengte);
                        if (_nameOffset >= 0)
                            Naam = LeesNaam(Lees(fs, _nameOffset, _nameLengte)) ?? "";
                    }
                    if (t == null)
                        return;
                    // numTables is at offset 2; encoding records of 8 bytes follow from offset 4.
                    int n = U16(t, 2);
                    int beste = -1, bestRang = -1;
                    for (int i = 0; i < n; i++)
                    {
                        int p = U16(t, 4 + 8 * i), e = U16(t, 6 + 8 * i);
                        // Ranks subtables: Windows full repertoire (3,10) highest, then Unicode
                        // platform encodings 4 or 6, then Windows BMP (3,1), then any other
                        // Unicode platform encoding; all others are ignored.
                        int rang = p == 3 && e == 10 ? 4 : (p == 0 && (e == 4 || e == 6) ? 3 : (p == 3 && e == 1 ? 2 : (p == 0 ? 1 : -1)));
                        if (rang > bestRang)
                        {
                            bestRang = rang;
                            beste = (int)U32(t, 8 + 8 * i);
                        }
                    }
                    if (beste < 0)
                        return;
                    // Formats 4, 12 and 6 are read; any other leaves the cmap empty.
                    int fmt = U16(t, beste);
                    if (fmt == 4)
                    {
                        // Format 4 arrays follow segCountX2 at offset 6: endCode from offset 14,
                        // then a 2-byte pad, startCode, idDelta and idRangeOffset.
                        int seg = U16(t, beste + 6) / 2;
                        int o = beste + 14;
                        int endO = o, startO = o + 2 * seg + 2, deltaO = o + 4 * seg + 2, ioO = o + 6 * seg + 2;
                        for (int s = 0; s < seg; s++)
                        {
                            int einde = U16(t, endO + 2 * s), start = U16(t, startO + 2 * s);
                            int delta = S16(t, deltaO + 2 * s), io = U16(t, ioO + 2 * s);
                            // Code 0xFFFF is the terminator and is never mapped.
                            for (int c = start; c <= einde && c != 0xFFFF; c++)
                            {
                                int gid;
                                if (io == 0)
                                    gid = (c + delta) & 0xFFFF;
                                else
                                {
                                    // A nonzero idRangeOffset is relative to its own position,
                                    // indexed by the code's distance from the segment start; an
                                    // address past the table gives glyph 0.
                                    int adres = ioO + 2 * s + io + 2 * (c - start);
                                    gid = adres + 1 < t.Length ? U16(t, adres) : 0;
                                    if (gid != 0)
                                        gid = (gid + delta) & 0xFFFF;
                                }
                                if (gid > 0)
                                    _cmap[c] = gid;
                            }
                        }
                    }
                    else if (fmt == 12)
                    {
                        // Format 12 has nGroups at offset 12 and 12-byte groups of start, end and
                        // start glyph from offset 16.
                        int groepen = (int)U32(t, beste + 12);
                        for (int g = 0; g < groepen; g++)
                        {
                            int o = beste + 16 + 12 * g;
                            long start = U32(t, o), einde = U32(t, o + 4), gid = U32(t, o + 8);
                            // Groups spanning more than 65536 code points are skipped.
                            if (einde - start > 65536)
                                continue;
                            for (long c = start; c <= einde; c++)
                                _cmap[(int)c] = (int)(gid + (c - start));
                        }
                    }
                    else if (fmt == 6)
                    {
                        // Format 6 maps a contiguous code range from firstCode, with entryCount at
                        // offset 8 and glyphs from offset 10.
                        int eerste = U16(t, beste + 6), aantal = U16(t, beste + 8);
                        for (int i = 0; i < aantal; i++)
                        {
                            int gid = U16(t, beste + 10 + 2 * i);
                            if (gid > 0)
                                _cmap[eerste + i] = gid;
                        }
                    }
                    // Private Use code points are left out of the reverse map; when several code
                    // points share a glyph the lowest wins.
                    foreach (KeyValuePair<int, int> kv in _cmap)
                        if (kv.Key < 0xE000 || kv.Key > 0xF8FF)
                        {
                            int bek;
                            if (!_omgekeerd.TryGetValue(kv.Value, out bek) || kv.Key < bek)
                                _omgekeerd[kv.Value] = kv.Key;
                        }
                }
                catch (Exception) { }
            }

            private void LaadGsub()
            {
                // Loaded once; a font without GSUB keeps empty maps.
                if (_ligaturen != null)
                    return;
                _ligaturen = new Dictionary<int, List<int[]>>();
                _enkel = new Dictionary<int, List<int>>();
                if (_gsubOffset < 0)
                    return;
                try
                {
                    byte[] d;
                    using (FileStream fs = new FileStream(Pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        d = Lees(fs, _gsubOffset, _gsubLengte);
                    if (d == null)
                        return;
                    // The LookupList offset is at offset 8 of the GSUB header; its first field is
                    // the lookup count.
                    int schedO = U16(d, 8);
                    int scripts = U16(d, schedO);
                    for (int s = 0; s < scripts; s++)
                    {
                        // Each lookup starts with its type, has its subtable count at offset 4 and
                        // subtable offsets from offset 6.
                        int scriptO = schedO + U16(d, schedO + 2 + 2 * s);
                        int dflt = U16(d, scriptO);
                        int langs = U16(d, scriptO + 4);
                        for (int l = 0; l < langs; l++)
                        {
                            int langO = scriptO + U16(d, scriptO + 6 + 2 * l);
                            int soort = dflt;
                            if (soort == 7)
                            {
                                // An extension subtable gives the real type at offset 2 and a
                                // 32-bit offset at 4, relative to the extension subtable itself.
                                soort = U16(d, langO + 2);
                                langO += (int)U32(d, langO + 4);
                            }
                            // Alleen ligaturen (type 4) en enkelvoudige vervangingen (type 1) tellen;
                            // type 7 is een extensie die naar een van beide verwijst.
                            if (soort == 4)
                                Ligaturen(d, langO);
                            else if (soort == 1) 
                                Enkel(d, langO);
                        }
                    }
                }
                catch (Exception) { }
            }

            private void Ligaturen(byte[] d, int st)
            {
                // Only ligature substitution format 1 is read.
                if (U16(d, st) != 1)
                    return;
                List<int> dek = Dekking(d, st + U16(d, st + 2));
                int sets = U16(d, st + 4);
                // Ligature set s belongs to the s-th glyph of the coverage table.
                for (int s = 0; s < sets && s < dek.Count; s++)
                {
                    int setO = st + U16(d, st + 6 + 2 * s);
                    int lig = U16(d, setO);
                    for (int l = 0; l < lig; l++)
                    {
                        int ligO = setO + U16(d, setO + 2 + 2 * l);
                        int gid = U16(d, ligO), cn = U16(d, ligO + 2);
                        // Component counts outside 1 to 16 are skipped.
                        if (cn < 1 || cn > 16)
                            continue;
                        int[] rij = new int[cn];
                        // The first component is the covered glyph; the rest follow in the
                        // ligature table, so covered f with stored i gives the sequence f, i.
                        rij[0] = dek[s];
                        for (int i = 1; i < cn; i++)
                            rij[i] = U16(d, ligO + 4 + 2 * (i - 1));
                        List<int[]> bestaand;
                        if (!_ligaturen.TryGetValue(gid, out bestaand))
                            _ligaturen[gid] = bestaand = new List<int[]>();
                        bestaand.Add(rij);
                    }
                }
            }

            private void Enkel(byte[] d, int st)
            {
                // Format 1 adds a signed delta to each covered glyph; format 2 lists the
                // substitutes in coverage order.
                int fmt = U16(d, st);
                List<int> dek = Dekking(d, st + U16(d, st + 2));
                for (int i = 0; i < dek.Count; i++)
                {
                    int gid;
                    if (fmt == 1)
                        gid = (dek[i] + S16(d, st + 4)) & 0xFFFF;
                    else if (fmt == 2)
                    {
                        // Format 2 stops at its glyph count even if the coverage lists more.
                        if (i >= U16(d, st + 4))
                            break;
                        gid = U16(d, st + 6 + 2 * i);
                    }
                    else
                        return;
                    List<int> bestaand;
                    if (!_enkel.TryGetValue(gid, out bestaand))
                        _enkel[gid] = bestaand = new List<int>();
                    // Stored in reverse, from substitute to source, so TekstVoorGid can trace a
                    // substitute back.
                    bestaand.Add(dek[i]);
                }
            }

            private static List<int> Dekking(byte[] d, int o)
            {
                List<int> uit = new List<int>();
                // Format 1 lists glyphs one by one; format 2 holds 6-byte ranges of start, end and
                // coverage index; any other format gives an empty list.
                int vorm = U16(d, o);
                int aantal = U16(d, o + 2);
                if (vorm == 1)
                {
                    for (int i = 0; i < aantal; i++)
                        uit.Add(U16(d, o + 4 + 2 * i));
                }
                else if (vorm == 2)
                {
                    for (int i = 0; i < aantal; i++)
                    {
                        int start = U16(d, o + 4 + 6 * i), einde = U16(d, o + 6 + 6 * i);
                        for (int g = start; g <= einde; g++)
                            uit.Add(g);
                    }
                }
                return uit;
            }

            private static string LeesNaam(byte[] n)
            {
                if (n == null)
                    return null;
                // count is at offset 2 and the string storage offset at 4; 12-byte records follow
                // from offset 6.
                int aantal = U16(n, 2), tekstO = U16(n, 4);
                for (int i = 0; i < aantal; i++)
                {
                    int r = 6 + 12 * i;
                    // platform 3 (Windows), naam-id 4 (volledige fontnaam)
                    if (U16(n, r) != 3 || U16(n, r + 6) != 4)
                        continue;
                    // Length and offset locate the UTF-16BE string inside the storage area; a
                    // record running past the table is skipped.
                    int len = U16(n, r + 8), off = U16(n, r + 10);
                    if (tekstO + off + len <= n.Length)
                        return Encoding.BigEndianUnicode.GetString(n, tekstO + off, len);
                }
                return null;
            }

            private static byte[] Lees(FileStream fs, long off, int len)
            {
                // Returns null for a negative offset, a non-positive length or a range past the
                // end of the file.
                if (off < 0 || len <= 0 || off + len > fs.Length)
                    return null;
                byte[] d = new byte[len];
                fs.Seek(off, SeekOrigin.Begin);
                int gelezen = 0;
                // Read can return fewer bytes than asked, so it loops; a zero return gives null.
                while (gelezen < len)
                {
                    int n = fs.Read(d, gelezen, len - gelezen);
                    if (n <= 0)
                        return null;
                    gelezen += n;
                }
                return d;
            }

            /// <summary>
            /// Big-endian reads as in all sfnt tables; S16 turns 0xFFFE into -2.
            /// </summary>
            private static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
            private static int S16(byte[] d, int o) { int v = U16(d, o); return v >= 0x8000 ? v - 0x10000 : v; }
            private static long U32(byte[] d, int o) { return ((long)d[o] << 24) | ((long)d[o + 1] << 16) | ((long)d[o + 2] << 8) | d[o + 3]; }
        }
    }
}
