/*
 * Parses TrueType and OpenType font bytes into the values a PDF font descriptor needs: names,
 * metrics in 1/1000 em, descriptor flags, per-glyph advances and a code point to glyph map. Load
 * runs the full parse. The static lookup builds a lazy, process-wide index of installed .ttf and
 * .otf files by reading only their names and style bits. It then matches a PDF font name against
 * that index by PostScript or full name, then by family and style, then by a Liberation
 * substitute. Every read goes through the big-endian helpers at the end, at offsets taken from the
 * table directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TalbeNia
{
    /// <summary>
    /// Een TrueType- of OpenType-lettertype: namen, maten (in 1/1000 em) en de cmap
    /// (Unicode naar glyph). Zoekt geïnstalleerde lettertypes op naam in de fontmap van
    /// Windows en in de fontmappen van Linux.
    /// </summary>
    internal sealed class TrueTypeFont
    {
        /// <summary>
        /// The whole font file; every table offset in the directory map is an absolute index into
        /// this array.
        /// </summary>
        public byte[] Data;
        public string PostScriptName, FamilyName, FullName;
        public int Flags;
        public double ItalicAngle, Ascent, Descent, CapHeight, StemV;
        public double[] FontBBox;
        public bool IsCff, InbeddenToegestaan = true;
        /// <summary>Breedtes van de WinAnsi-codes 32..255.</summary>
        public double[] WinAnsiWidths;

        /// <summary>
        /// 1000 divided by unitsPerEm, so a 2048-unit font gives about 0.488, and an advance of
        /// 1229 units becomes about 600.
        /// </summary>
        private double _schaal;
        private int[] _breedte;                 // advance per glyph, in eenheden van het lettertype
        /// <summary>
        /// Key is a code point, value a glyph id; with a symbol cmap the keys are the font's own
        /// codes, often in the 0xF000 range.
        /// </summary>
        private readonly Dictionary<int, int> _cmap = new Dictionary<int, int>();
        /// <summary>
        /// _unicodeCmap is true when the chosen cmap ranked above the symbol one; _vet and _cursief
        /// merge head macStyle with the OS/2 weight and fsSelection.
        /// </summary>
        private bool _unicodeCmap, _vet, _cursief;

        /// <summary>
        /// Throws InvalidDataException when head or hhea is missing; a truncated table surfaces as
        /// IndexOutOfRangeException from the byte readers.
        /// </summary>
        public static TrueTypeFont Load(byte[] data)
        {
            var t = new TrueTypeFont { Data = data };
            t.Lees(true);
            return t;
        }

        /// <summary>
        /// With alles false only IsCff, style, embedding permission and names are read, which is
        /// all the installed-font index needs; true adds bounding box, metrics, advances, cmap,
        /// Flags and WinAnsiWidths.
        /// </summary>
        private void Lees(bool alles)
        {
            var tab = Tabellen(Data);
            IsCff = U32(Data, 0) == 0x4F54544F || tab.ContainsKey("CFF ");   // 'OTTO'
            int head, hhea, os2, post, maxp, hmtx, cmap, naam;
            if (!tab.TryGetValue("head", out head) || !tab.TryGetValue("hhea", out hhea))
                throw new InvalidDataException("geen TrueType-lettertype");
            // unitsPerEm sits at offset 18 of head; macStyle at offset 44 has bit 0 for bold and
            // bit 1 for italic.
            _schaal = 1000.0 / U16(Data, head + 18);
            int macStyle = U16(Data, head + 44);
            _vet = (macStyle & 1) != 0;
            _cursief = (macStyle & 2) != 0;
            int gewicht = 400;
            if (tab.TryGetValue("OS/2", out os2))
            {
                gewicht = U16(Data, os2 + 4);
                int fsType = U16(Data, os2 + 8);
                // An fsType low nibble of 2 (restricted licence) or bit 0x200 (bitmap embedding
                // only) forbids embedding; a font without OS/2 keeps the default true.
                InbeddenToegestaan = (fsType & 0xF) != 2 && (fsType & 0x200) == 0;
                // A weight class of 600 or more counts as bold, and fsSelection bit 0 adds italic.
                _vet |= gewicht >= 600;
                _cursief |= (U16(Data, os2 + 62) & 1) != 0;
            }
            if (tab.TryGetValue("name", out naam)) LeesNamen(naam);
            if (!alles) return;

            // head stores xMin, yMin, xMax and yMax as signed values at offsets 36 to 42.
            FontBBox = new[] { S16(Data, head + 36) * _schaal, S16(Data, head + 38) * _schaal,
                               S16(Data, head + 40) * _schaal, S16(Data, head + 42) * _schaal };
            Ascent = S16(Data, hhea + 4) * _schaal;
            Descent = S16(Data, hhea + 6) * _schaal;
            // Without OS/2, TryGetValue leaves os2 at 0, an offset no table can have, so 0 tests
            // absence; sCapHeight exists only from OS/2 version 2, otherwise Ascent stands in.
            CapHeight = os2 != 0 && U16(Data, os2) >= 2 ? S16(Data, os2 + 88) * _schaal : Ascent;
            // StemV is estimated from the weight alone, not measured from glyphs.
            StemV = gewicht >= 600 ? 120 : 80;
            bool vastePas = false;
            if (tab.TryGetValue("post", out post))
            {
                // italicAngle is 16.16 fixed point, so 0xFFF40000 reads as -786432 and divides to
                // -12.0; a non-zero isFixedPitch at post+12 marks a monospaced font.
                ItalicAngle = Math.Round(S32(Data, post + 4) / 65536.0, 2);
                vastePas = U32(Data, post + 12) != 0;
            }
            int glyphs = tab.TryGetValue("maxp", out maxp) ? U16(Data, maxp + 4) : 0;
            int lang = U16(Data, hhea + 34);
            // Sized to the larger of numGlyphs and numberOfHMetrics. hmtx entries are 4 bytes with
            // the advance first, and glyphs past numberOfHMetrics repeat the last advance: with 3
            // metrics and 5 glyphs, glyphs 3 and 4 get glyph 2's width.
            _breedte = new int[Math.Max(glyphs, lang)];
            if (tab.TryGetValue("hmtx", out hmtx))
                for (int g = 0, laatste = 0; g < _breedte.Length; g++)
                    _breedte[g] = g < lang ? (laatste = U16(Data, hmtx + g * 4)) : laatste;
            bool symbool = tab.TryGetValue("cmap", out cmap) && LeesCmap(cmap);

            // The class byte of sFamilyClass at OS/2 offset 30 in 1..7, except 6, is taken as a
            // serif design.
            bool serif = os2 != 0 && (Data[os2 + 30] >= 1 && Data[os2 + 30] <= 7 && Data[os2 + 30] != 6);
            // PDF font descriptor bits: 1 fixed pitch, 2 serif, 4 symbolic or else 32 nonsymbolic,
            // 64 italic.
            Flags = (vastePas ? 1 : 0) | (serif ? 2 : 0) | (symbool ? 4 : 32)
                  | (_cursief || ItalicAngle != 0 ? 64 : 0);
            // The fallback drops spaces, so a full name "Foo Sans Bold" becomes "FooSansBold".
            if (PostScriptName == null)
                PostScriptName = (FullName ?? FamilyName ?? "Font").Replace(" ", "");
            // One slot for each code 32..255; a code the font lacks maps to glyph 0 and so gets
            // the .notdef advance rather than 0.
            WinAnsiWidths = new double[224];
            for (int c = 32; c < 256; c++)
                WinAnsiWidths[c - 32] = AdvanceOfGid(GidOf(AglNamen.WinAnsi(c)));
        }

        /// <summary>
        /// Reads numTables at offset 4 and the 16-byte records from offset 12 (tag, checksum,
        /// offset, length). Records whose range runs past the data are dropped, and a repeated tag
        /// keeps the later offset.
        /// </summary>
        private static Dictionary<string, int> Tabellen(byte[] d)
        {
            var t = new Dictionary<string, int>(StringComparer.Ordinal);
            int n = U16(d, 4);
            for (int i = 0; i < n; i++)
            {
                int e = 12 + i * 16;
                long o = U32(d, e + 8), l = U32(d, e + 12);
                if (o + l <= d.Length) t[Encoding.ASCII.GetString(d, e, 4)] = (int)o;
            }
            return t;
        }

        /// <summary>
        /// Name records are 12 bytes from naam+6, and their strings sit at naam plus the storage
        /// offset. Only family (1), full (4) and PostScript (6) names from Macintosh (ASCII) or
        /// Windows US English (UTF-16BE) records are used. A Windows string overwrites an earlier
        /// value; a Macintosh string only fills an empty one.
        /// </summary>
        private void LeesNamen(int naam)
        {
            int n = U16(Data, naam + 2), opslag = naam + U16(Data, naam + 4);
            for (int i = 0; i < n; i++)
            {
                int r = naam + 6 + i * 12;
                int platform = U16(Data, r), taal = U16(Data, r + 4), id = U16(Data, r + 6);
                int lengte = U16(Data, r + 8), o = opslag + U16(Data, r + 10);
                if (o + lengte > Data.Length || (platform != 1 && platform != 3) || (id != 1 && id != 4 && id != 6)) continue;
                bool windows = platform == 3;
                if (windows && taal != 0x409) continue;
                string s = windows ? Encoding.BigEndianUnicode.GetString(Data, o, lengte) : Encoding.ASCII.GetString(Data, o, lengte);
                // Windows-namen gaan voor Mac-namen.
                if (id == 1 && (FamilyName == null || windows)) FamilyName = s;
                else if (id == 4 && (FullName == null || windows)) FullName = s;
                else if (id == 6 && (PostScriptName == null || windows)) PostScriptName = s;
            }
        }

        /// <summary>Leest de Unicode-cmap (3,10 / 3,1 / 0,x), anders de symbool-cmap (3,0); true bij alleen een symbool-cmap.</summary>
        private bool LeesCmap(int cmap)
        {
            // Ranks each subtable: Windows UCS-4 format 12 is 4, Windows BMP format 4 is 3,
            // Unicode platform format 4 or 12 is 2, Windows symbol format 4 is 1. On a tie the
            // first subtable stays.
            int n = U16(Data, cmap + 2), beste = -1, rang = 0;
            for (int i = 0; i < n; i++)
            {
                int r = cmap + 4 + i * 8, platform = U16(Data, r), codering = U16(Data, r + 2);
                int o = cmap + (int)U32(Data, r + 4), formaat = U16(Data, o);
                int wr = platform == 3 && codering == 10 && formaat == 12 ? 4
                       : platform == 3 && codering == 1 && formaat == 4 ? 3
                       : platform == 0 && (formaat == 4 || formaat == 12) ? 2
                       : platform == 3 && codering == 0 && formaat == 4 ? 1 : 0;
                if (wr > rang) { rang = wr; beste = o; }
            }
            if (beste < 0) return false;
            if (U16(Data, beste) == 12)
            {
                // Format 12 groups are 12 bytes (start, end, start glyph); a group 0x41..0x43 with
                // start glyph 10 maps A, B and C to glyphs 10, 11 and 12. Code points beyond
                // 0x10FFFF are skipped.
                long groepen = U32(Data, beste + 12);
                for (int g = 0; g < groepen; g++)
                {
                    int r = beste + 16 + g * 12;
                    long van = U32(Data, r), tot = U32(Data, r + 4), gid = U32(Data, r + 8);
                    for (long c = van; c <= tot && c <= 0x10FFFF; c++) _cmap[(int)c] = (int)(gid + c - van);
                }
            }
            else
            {
                // Format 4 holds segCountX2 at +6 and endCode from +14, then a 2-byte pad, then
                // the startCode, idDelta and idRangeOffset arrays of seg entries each.
                int seg = U16(Data, beste + 6) / 2;
                int eind = beste + 14, start = eind + seg * 2 + 2, delta = start + seg * 2, bereik = delta + seg * 2;
                for (int s = 0; s < seg; s++)
                {
                    int van = U16(Data, start + s * 2), tot = U16(Data, eind + s * 2);
                    int d = U16(Data, delta + s * 2), ro = U16(Data, bereik + s * 2);
                    for (int c = van; c <= tot && c != 0xFFFF; c++)
                    {
                        int gid;
                        // Without a range offset the glyph is the code plus idDelta modulo 65536:
                        // code 0x41 with delta 0xFFE3 gives 0x24.
                        if (ro == 0) gid = (c + d) & 0xFFFF;
                        else
                        {
                            // A range offset counts in bytes from its own array slot, so the glyph
                            // id lies at that slot plus ro plus twice the distance from the
                            // segment start; a zero there means .notdef and is not stored.
                            int p = bereik + s * 2 + ro + (c - van) * 2;
                            gid = p + 1 < Data.Length ? U16(Data, p) : 0;
                            if (gid != 0) gid = (gid + d) & 0xFFFF;
                        }
                        if (gid != 0) _cmap[c] = gid;
                    }
                }
            }
            // Any rank above 1 counts as a Unicode cmap; the return value reports a symbol-only
            // cmap for the Symbolic flag.
            _unicodeCmap = rang > 1;
            return rang == 1;
        }

        /// <summary>De glyph van een Unicode-teken; 0 als het lettertype hem niet heeft.</summary>
        public int GidOf(int cp)
        {
            int gid;
            if (_cmap.TryGetValue(cp, out gid)) return gid;
            // Symbol fonts put their byte codes at 0xF000..0xF0FF, so with no Unicode cmap the
            // code 0x41 is also tried as 0xF041.
            if (!_unicodeCmap && cp >= 0 && cp < 256 && _cmap.TryGetValue(0xF000 + cp, out gid)) return gid;
            return 0;
        }

        /// <summary>
        /// Glyph 0 is .notdef, so it counts as absent.
        /// </summary>
        public bool HasGlyph(int cp) { return GidOf(cp) > 0; }

        /// <summary>Breedte van een teken in 1/1000 em; -1 als het lettertype het teken niet heeft.</summary>
        public double WidthOf(int cp)
        {
            int gid = GidOf(cp);
            return gid > 0 ? AdvanceOfGid(gid) : -1;
        }

        public double AdvanceOfGid(int gid)
        {
            // A glyph id outside the advance table gives 0.
            return gid >= 0 && gid < _breedte.Length ? _breedte[gid] * _schaal : 0;
        }

        /// <summary>Het (laagste) Unicode-teken per glyph, uit een Unicode-cmap.</summary>
        public Dictionary<int, int> UnicodePerGlyph()
        {
            // Several code points can share a glyph, and the lowest one is kept; the result is
            // empty for a symbol cmap.
            var uit = new Dictionary<int, int>();
            if (!_unicodeCmap) return uit;
            foreach (var kv in _cmap)
            {
                int bestaand;
                if (!uit.TryGetValue(kv.Value, out bestaand) || kv.Key < bestaand) uit[kv.Value] = kv.Key;
            }
            return uit;
        }

        // ---------------- zoeken in de fontmappen ----------------

        private sealed class Ingang { public string Pad, Familie, Vol, PostScript; public bool Vet, Cursief; }

        /// <summary>
        /// Filled on first use under IndexSlot and then returned unchanged, so fonts installed
        /// later are not seen.
        /// </summary>
        private static List<Ingang> _index;
        private static readonly object IndexSlot = new object();

        /// <summary>Metrisch gelijke vervangers zoals Linux ze kent (fontconfig): familie → vervanger.</summary>
        private static readonly Dictionary<string, string> Vervangers = new Dictionary<string, string>
        {
            { "arial", "liberationsans" }, { "helvetica", "liberationsans" },
            { "timesnewroman", "liberationserif" }, { "times", "liberationserif" }, { "timesroman", "liberationserif" },
            { "couriernew", "liberationmono" }, { "courier", "liberationmono" },
        };

        /// <summary>
        /// Style suffixes that are stripped repeatedly from the end of a normalised name to reach a
        /// family name.
        /// </summary>
        private static readonly string[] Standen = { "mt", "psmt", "ps", "regular", "roman", "bold", "italic", "oblique" };

        /// <summary>De bytes van het geïnstalleerde lettertype met deze naam ("Arial", "Arial-BoldMT", "Times New Roman Bold"); null als het er niet is.</summary>
        public static byte[] FindByName(string name)
        {
            string pad;
            return FindByPdfName(name, false, false, out pad);
        }

        /// <summary>
        /// Het geïnstalleerde lettertype bij een PDF-lettertypenaam (met of zonder deelsetprefix
        /// ABCDEF+) en stand: eerst op PostScript- of volledige naam, dan op familie met precies die
        /// stand (ook de stand die de naam zelf noemt), dan de metrisch gelijke vervanger. Null als er geen is.
        /// </summary>
        public static byte[] FindByPdfName(string fam, bool bold, bool italic, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(fam)) return null;
            // Only a '+' at index 6 is taken as a subset prefix: "ABCDEF+Arial-BoldMT" becomes
            // "Arial-BoldMT" and normalises to "arialboldmt".
            int plus = fam.IndexOf('+');
            if (plus == 6) fam = fam.Substring(7);
            string sleutel = Norm(fam);
            var index = Index();
            // The first pass matches PostScript or full name exactly; a requested style must be
            // present, while an unrequested style is still accepted.
            Ingang gevonden = index.Find(e => (Norm(e.PostScript) == sleutel || Norm(e.Vol) == sleutel)
                                              && (e.Vet || !bold) && (e.Cursief || !italic));
            if (gevonden == null)
            {
                // Style words in the name raise the requested style for the family passes.
                bold |= sleutel.Contains("bold") || sleutel.Contains("black") || sleutel.Contains("heavy");
                italic |= sleutel.Contains("italic") || sleutel.Contains("oblique");
                var families = new List<string> { sleutel };
                // Suffixes are stripped until none applies: "arialboldmt" loses "mt" and then
                // "bold", giving arialboldmt, arialbold and arial, and the substitute table then
                // adds liberationsans.
                for (bool korter = true; korter; )
                {
                    korter = false;
                    foreach (string s in Standen)
                        if (sleutel.Length > s.Length && sleutel.EndsWith(s, StringComparison.Ordinal))
                        { sleutel = sleutel.Substring(0, sleutel.Length - s.Length); families.Add(sleutel); korter = true; }
                }
                foreach (string f in families.ToArray())
                {
                    string v;
                    if (Vervangers.TryGetValue(f, out v)) families.Add(v);
                }
                foreach (string f in families)
                {
                    // The family passes need the style to match exactly, and go in candidate
                    // order.
                    gevonden = index.Find(e => Norm(e.Familie) == f && e.Vet == bold && e.Cursief == italic);
                    if (gevonden != null) break;
                }
            }
            if (gevonden == null) return null;
            path = gevonden.Pad;
            // The file is read again on each successful lookup.
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Keeps letters and digits in lower case, so "Times New Roman" and "TimesNewRoman" both
        /// give "timesnewroman"; null gives an empty string.
        /// </summary>
        private static string Norm(string s)
        {
            var b = new StringBuilder();
            foreach (char c in s ?? "") if (char.IsLetterOrDigit(c)) b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        private static List<Ingang> Index()
        {
            // The lock stops two first callers from scanning the folders at the same time.
            lock (IndexSlot)
            {
                if (_index != null) return _index;
                var index = new List<Ingang>();
                string thuis = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var mappen = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    "/usr/share/fonts", "/usr/local/share/fonts",
                    Path.Combine(thuis, ".fonts"), Path.Combine(thuis, ".local", "share", "fonts") };
                foreach (string map in mappen)
                {
                    if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) continue;
                    // Folders are scanned recursively; only .ttf and .otf files are parsed, with
                    // Lees(false), and a file that fails to read or parse is skipped.
                    foreach (string pad in Directory.EnumerateFiles(map, "*.*", SearchOption.AllDirectories))
                    {
                        string ext = Path.GetExtension(pad).ToLowerInvariant();
                        if (ext != ".ttf" && ext != ".otf") continue;
                        try
                        {
                            var t = new TrueTypeFont { Data = File.ReadAllBytes(pad) };
                            t.Lees(false);
                            index.Add(new Ingang { Pad = pad, Familie = t.FamilyName, Vol = t.FullName,
                                PostScript = t.PostScriptName, Vet = t._vet, Cursief = t._cursief });
                        }
                        catch (Exception) { }
                    }
                }
                return _index = index;
            }
        }

        /// <summary>
        /// Big-endian readers, as the font format requires; an offset past the end throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
        private static int S16(byte[] d, int o) { return (short)U16(d, o); }
        private static uint U32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }
        private static int S32(byte[] d, int o) { return (int)U32(d, o); }
    }
}
