/*
 * Builds an editing model of a PDF font dictionary. Maak reads Subtype, BaseFont and an optional
 * ToUnicode map, then hands off to LeesSimpel for single-byte fonts or LeesType0 for composite
 * fonts; those two fill the private width, encoding and CMap tables. Once built, Codes splits a
 * string's bytes into character codes, Breedte turns a code into a width scaled down from glyph
 * units, and Unicode maps a code to text through ToUnicode, Differences, a base encoding or the
 * embedded TrueType cmap. For Type0 fonts, NaarCid is shared by the width and Unicode lookups.
 * AlleCodes builds the reverse map only for plain WinAnsi standard-14 fonts.
 */
using System;
using System.Collections.Generic;
using TalbeNia.Cos;
using TalbeNia.TextExtract;
using TalbeNia.PdfA;

namespace TalbeNia.Bewerken
{
    /// <summary>Lettertype-model voor het bewerken: de standaard-14, enkelbyte-coderingen met
    /// een Widths-array, Type3, en Type0 (CIDFont) met zijn CMap.</summary>
    public sealed class Lettertype
    {
        // Enkelbyte-lettertypen: FirstChar + Widths. Type0 (CIDFont) is de tweede vorm.
        public string Subtype = "", BaseFont = "";
        public PdfDict Dict;
        public bool Type3;
        public bool Type0;
        /// <summary>
        /// Widths[i] belongs to code _eersteCode + i; for example, with FirstChar 32, _breedtes[1]
        /// is the width of code 33.
        /// </summary>
        private int _eersteCode;
        private double[] _breedtes;
        /// <summary>
        /// MissingWidth from the descriptor. It stays 0 when absent and is used for any code
        /// outside the Widths array.
        /// </summary>
        private double _ontbrekend;
        /// <summary>
        /// CID to width in thousandths, filled from the W array by LeesW. When null, every CID gets
        /// _cidStandaard.
        /// </summary>
        private Dictionary<int, double> _cidBreedte;
        /// <summary>
        /// Set only for Type3 fonts. Breedte reads element 0 and LeesSimpel reads element 3 for the
        /// height.
        /// </summary>
        private double[] _fontMatrix;
        /// <summary>
        /// Code to text from the ToUnicode stream. It is null when absent or when parsing threw,
        /// and Unicode checks it before anything else.
        /// </summary>
        private Dictionary<int, string> _naarUnicode;
        /// <summary>
        /// 256 glyph names from Differences, with null for codes the array does not name.
        /// </summary>
        private string[] _codering;
        /// <summary>
        /// _basisCodering is 0 WinAnsi, 1 MacRoman, 2 Standard, 3 no table. _std is the Standaard14
        /// index and stays -1 for Type0 fonts and non-standard names.
        /// </summary>
        private int _basisCodering, _std = -1;
        private double _cidStandaard = 1000;
        /// <summary>
        /// Each entry is {byte length, low, high} from a codespace range. It is null unless
        /// Encoding is an embedded CMap stream.
        /// </summary>
        private List<int[]> _codeRuimte;
        /// <summary>
        /// Single code to CID pairs from cidchar blocks. NaarCid checks these before the _cidBereik
        /// ranges.
        /// </summary>
        private Dictionary<int, int> _cid;
        /// <summary>
        /// Entries are {low code, high code, first CID}.
        /// </summary>
        private List<int[]> _cidBereik;
        private Dictionary<int, int> _glyphUnicode;
        /// <summary>
        /// From a CIDToGIDMap stream. When null, the CID is used as the GID.
        /// </summary>
        private int[] _cidNaarGid;
        /// <summary>
        /// When true, the code is the CID. A named non-Identity CMap clears it without loading
        /// tables, so NaarCid then returns 0 for every code.
        /// </summary>
        private bool _identiteit = true;

        // Niet-ingebed standaard-14-lettertype met WinAnsi-codering en zonder Differences.
        public bool VrijStandaardfont { get; private set; }
        /// <summary>Eén byte-code per Unicode-teken (codes 32…255 met een breedte) – voor het
        /// uitschrijven van nieuwe tekst in een vrij standaardfont.</summary>
        public Dictionary<int, byte[]> AlleCodes()
        {
            // Keyed by the first UTF-16 char of Unicode(code). The map is empty unless
            // VrijStandaardfont holds.
            var m = new Dictionary<int, byte[]>();
            if (!VrijStandaardfont) return m;
            for (int code = 32; code <= 255; code++)
            {
                // Code 32 is kept even with zero width so a space stays writable. Other codes
                // without a positive width are skipped.
                if (code != 32 && Breedte(code) <= 0) continue;
                var un = Unicode(code);
                // Empty and surrogate results are skipped. When two codes give the same character,
                // the lower code wins because later ones are not stored.
                if (un.Length > 0 && !char.IsSurrogate(un, 0) && !m.ContainsKey(un[0]))
                    m[un[0]] = new byte[] { (byte)code };
            }
            return m;
        }
        /// <summary>
        /// Ascent and descent as fractions of the em. LeesSimpel treats a Stijging still at 0.718
        /// as not set by the descriptor.
        /// </summary>
        public double Stijging = 0.718, Daling = -0.207;
        public bool CodesOnzeker, SymboolMetEigenCodering, UnicodeUitProgramma, UnicodeGeraden, Verticaal;

        public static Lettertype Maak(PdfDocument doc, PdfDict fd)
        {
            // The ToUnicode parse must come before LeesSimpel and LeesType0, because both test
            // _naarUnicode to decide on fallbacks.
            var lt = new Lettertype { Dict = fd };
            lt.Subtype = fd.NameValue("Subtype") ?? "";
            lt.BaseFont = fd.NameValue("BaseFont") ?? "";
            lt.Type3 = lt.Subtype == "Type3";
            lt.Type0 = lt.Subtype == "Type0";
            var tu = doc.Resolve(fd.Get("ToUnicode")) as PdfStream;
            // A parse failure is swallowed and leaves _naarUnicode null, so the font falls back to
            // its encodings.
            if (tu != null) try { lt._naarUnicode = TextExtractor.ParseToUnicode(tu.GetDecoded(doc.Resolve)); } catch (Exception) { }
            if (lt.Type0) lt.LeesType0(doc, fd); else lt.LeesSimpel(doc, fd);
            return lt;
        }

        private void LeesSimpel(PdfDocument doc, PdfDict fd)
        {
            // _std must be known before the base encoding is chosen and the height defaults are
            // applied.
            _std = Standaard14(BaseFont);
            _eersteCode = fd.IntValue("FirstChar", 0);
            var widths = doc.Resolve(fd.Get("Widths")) as PdfArray;
            if (widths != null)
            {
                _breedtes = new double[widths.Count];
                for (int i = 0; i < widths.Count; i++)
                {
                    // Width entries that are not numbers become 0.
                    var n = doc.Resolve(widths.Items[i]) as PdfNumber;
                    _breedtes[i] = n != null ? n.Value : 0;
                }
            }
            var fdesc = doc.ResolveDict(fd.Get("FontDescriptor"));
            if (fdesc != null)
            {
                var mw = doc.Resolve(fdesc.Get("MissingWidth")) as PdfNumber;
                if (mw != null) _ontbrekend = mw.Value;
            }
            if (Type3)
            {
                var fm = doc.Resolve(fd.Get("FontMatrix")) as PdfArray;
                // A missing FontMatrix, or one without exactly six entries, gets the default 0.001
                // scale.
                _fontMatrix = fm != null && fm.Count == 6
                    ? new[] { fm.NumAt(0), fm.NumAt(1), fm.NumAt(2), fm.NumAt(3), fm.NumAt(4), fm.NumAt(5) }
                    : new[] { 0.001, 0, 0, 0.001, 0, 0 };
            }

            // Basiscodering: symbolisch (zonder Nonsymbolic) of Symbol/ZapfDingbats ⇒ de eigen
            // codering van het programma; ingebed Type1 ⇒ Standard; anders WinAnsi.
            // Een /BaseEncoding gaat voor.
            bool symbolisch = fdesc != null && (fdesc.IntValue("Flags", 0) & 4) != 0
                              && (fdesc.IntValue("Flags", 0) & 32) == 0;
            // Examples: Symbol (_std 12) gives 3; an embedded Type1 with FontFile gives 2; a
            // non-symbolic TrueType gives 0. Only FontFile counts here, not FontFile2 or
            // FontFile3.
            _basisCodering = symbolisch || _std >= 12 ? 3
                : Subtype == "Type1" && fdesc != null && Heeft(fdesc, "FontFile") ? 2 : 0;
            var enc = doc.Resolve(fd.Get("Encoding"));
            string base_ = enc is PdfName ? ((PdfName)enc).Value : null;
            var encDict = enc as PdfDict;
            // In an Encoding dictionary only BaseEncoding names the base, so base_ is null when
            // that key is absent.
            if (encDict != null) base_ = encDict.NameValue("BaseEncoding");
            // Symbol/ZapfDingbats met een eigen Encoding
            if (_std >= 12 && (base_ != null || encDict != null)) SymboolMetEigenCodering = true;
            // Only these three names override the default; any other name leaves _basisCodering as
            // chosen above.
            if (base_ == "WinAnsiEncoding") _basisCodering = 0;
            else if (base_ == "MacRomanEncoding") _basisCodering = 1;
            else if (base_ == "StandardEncoding") _basisCodering = 2;
            if (encDict != null)
            {
                var diffs = doc.Resolve(encDict.Get("Differences")) as PdfArray;
                if (diffs != null)
                {
                    // A number sets the current code and each following name fills it and
                    // advances. For example, [65 /A /B 128 /x] gives 65=A, 66=B, 128=x. Names
                    // outside 0–255 are dropped without advancing.
                    _codering = new string[256];
                    int cur = 0;
                    foreach (var it in diffs.Items)
                    {
                        var o = doc.Resolve(it);
                        if (o is PdfNumber) cur = ((PdfNumber)o).Int;
                        else if (o is PdfName && cur >= 0 && cur < 256) _codering[cur++] = ((PdfName)o).Value;
                    }
                }
            }
            // Symbolisch, geen standaard-14 en zonder Encoding/ToUnicode: de gedrukte code
            // wordt als WinAnsi-codepunt gelezen.
            if (_basisCodering == 3 && _std < 0 && _codering == null && base_ == null
                && _naarUnicode == null && !Type3) UnicodeGeraden = true;

            // Vrij standaardfont: geen ingebed programma, geen Differences, WinAnsi
            bool embed = fdesc != null && (Heeft(fdesc, "FontFile") || Heeft(fdesc, "FontFile2") || Heeft(fdesc, "FontFile3"));
            // Requires the WinAnsiEncoding name, either as Encoding or as BaseEncoding without
            // Differences. A font with no Encoding at all is not counted.
            VrijStandaardfont = _std >= 0 && _std < 12 && !embed && !Type3 && _codering == null && base_ == "WinAnsiEncoding";
            // Runs before the defaults below, so the 0.718 check can tell whether the descriptor
            // supplied an Ascent.
            LeesHoogte(doc, fdesc);

            // Standaard-14 zonder descriptor of zonder eigen hoogte: vaste stijging en
            // daling per lettertype.
            if (_std >= 0 && (fdesc == null || Stijging == 0.718))
            {
                // Both tables are indexed by _std and given in thousandths. A descriptor Ascent of
                // exactly 718 is also replaced.
                var a = new double[] { 629, 629, 629, 629, 718, 718, 718, 718, 683, 676, 683, 699, 693, 820 };
                var d = new double[] { -157, -157, -157, -157, -207, -207, -207, -207, -217, -205, -205, -205, -216, -143 };
                Stijging = a[_std] / 1000; Daling = d[_std] / 1000;
            }
            if (Type3)
            {
                // Type3: stijging en daling uit de FontBBox, geschaald met de FontMatrix.
                var bb = doc.Resolve(fd.Get("FontBBox")) as PdfArray;
                // FontBBox y values are scaled by the FontMatrix d entry. For example, [0 -200 0
                // 800] with 0.001 gives 0.8 and -0.2; Max and Min keep the order right for a
                // negative scale.
                if (bb != null && bb.Count == 4 && _fontMatrix[3] != 0)
                {
                    double boven = bb.NumAt(3) * _fontMatrix[3], onder = bb.NumAt(1) * _fontMatrix[3];
                    if (boven != onder) { Stijging = Math.Max(boven, onder); Daling = Math.Min(boven, onder); }
                }
            }
        }
        private static bool Heeft(PdfDict d, string sleutel) { return d.Has(sleutel); }

        private void LeesHoogte(PdfDocument doc, PdfDict desc)
        {
            if (desc == null) return;
            var asc = doc.Resolve(desc.Get("Ascent")) as PdfNumber;
            var des = doc.Resolve(desc.Get("Descent")) as PdfNumber;
            // Ascent/Descent hebben voorrang
            if (asc != null && asc.Value != 0) Stijging = asc.Value / 1000.0;
            // A positive Descent is negated so Daling is never above 0; for example, 200 becomes
            // -0.2.
            if (des != null && des.Value != 0) Daling = (des.Value > 0 ? -des.Value : des.Value) / 1000.0;
            // Zonder Ascent: de FontBBox
            if (asc == null || asc.Value == 0)
            {
                // Used when Ascent is missing or 0. The lower edge is clamped to at most 0.
                var bb = doc.Resolve(desc.Get("FontBBox")) as PdfArray;
                if (bb != null && bb.Count == 4 && bb.NumAt(3) != 0)
                { Stijging = bb.NumAt(3) / 1000.0; Daling = Math.Min(0, bb.NumAt(1)) / 1000.0; }
            }
        }

        private void LeesType0(PdfDocument doc, PdfDict fd)
        {
            var enc = doc.Resolve(fd.Get("Encoding"));
            if (enc is PdfName)
            {
                var name = ((PdfName)enc).Value;
                // Only the -V suffix marks vertical writing for named CMaps.
                Verticaal = name.EndsWith("-V", StringComparison.Ordinal);
                if (name != "Identity-H" && name != "Identity-V") { _identiteit = false; CodesOnzeker = true; }
            }
            else if (enc is PdfStream)
            {
                var s = (PdfStream)enc;
                // A parse failure marks the codes uncertain, and any tables already filled stay in
                // place.
                try { LeesCMap(System.Text.Encoding.ASCII.GetString(s.GetDecoded(doc.Resolve))); }
                catch (Exception) { CodesOnzeker = true; }
                var wm = doc.Resolve(s.Dict.Get("WMode")) as PdfNumber;
                if (wm != null && wm.Int == 1) Verticaal = true;
            }
            var descenders = doc.Resolve(fd.Get("DescendantFonts")) as PdfArray;
            // Only the first descendant font is read.
            var cidFont = descenders != null && descenders.Count > 0 ? doc.ResolveDict(descenders.Items[0]) : null;
            if (cidFont == null) return;
            var dw = doc.Resolve(cidFont.Get("DW")) as PdfNumber;
            if (dw != null) _cidStandaard = dw.Value;
            var w = doc.Resolve(cidFont.Get("W")) as PdfArray;
            if (w != null) _cidBreedte = LeesW(doc, w);
            var desc = doc.ResolveDict(cidFont.Get("FontDescriptor"));
            LeesHoogte(doc, desc);
            // Zonder ToUnicode: Unicode per glyph uit de cmap van het ingebedde
            // TrueType-programma.
            if (_naarUnicode == null && desc != null)
            {
                var ff = doc.Resolve(desc.Get("FontFile2")) as PdfStream;
                if (ff != null) try
                {
                    // The glyph id to code point map comes from the embedded TrueType program. Any
                    // exception here drops it to null.
                    _glyphUnicode = TrueTypeFont.Load(ff.GetDecoded(doc.Resolve)).UnicodePerGlyph();
                    // CIDToGIDMap als stream; anders is de CID de GID
                    var map = doc.Resolve(cidFont.Get("CIDToGIDMap")) as PdfStream;
                    if (map != null)
                    {
                        // Two big-endian bytes per CID; a trailing odd byte is ignored. For
                        // example, bytes 00 03 map CID 0 to GID 3.
                        var b = map.GetDecoded(doc.Resolve);
                        _cidNaarGid = new int[b.Length / 2];
                        for (int i = 0; i < _cidNaarGid.Length; i++) _cidNaarGid[i] = (b[2 * i] << 8) | b[2 * i + 1];
                    }
                    // An empty map is discarded so Unicode returns "" rather than searching it.
                    UnicodeUitProgramma = _glyphUnicode.Count > 0;
                    if (!UnicodeUitProgramma) _glyphUnicode = null;
                }
                catch (Exception) { _glyphUnicode = null; }
                // Zonder bruikbaar programma en met alleen 1-byte-codes: de gedrukte code
                // als WinAnsi-codepunt
                if (_glyphUnicode == null && _codeRuimte != null && _codeRuimte.Count > 0)
                {
                    // Reached only without ToUnicode and with a descriptor. It requires every
                    // codespace range to be one byte long.
                    if (_codeRuimte.TrueForAll(r => r[0] == 1)) UnicodeGeraden = true;
                }
            }
        }

        private void LeesCMap(string s)
        {
            // Codelengtes uit de codespace-ranges
            _codeRuimte = new List<int[]>();
            // The offset 19 skips the keyword. Hex strings are taken in low/high pairs, and the
            // length is digits/2. For example, <8140> <9FFC> gives {2, 0x8140, 0x9FFC}; a trailing
            // unpaired string is ignored.
            int p = 0;
            while ((p = s.IndexOf("begincodespacerange", p, StringComparison.Ordinal)) >= 0)
            {
                int e = s.IndexOf("endcodespacerange", p, StringComparison.Ordinal);
                if (e < 0) break;
                var rh = HexStukken(s.Substring(p + 19, e - p - 19));
                for (int i = 0; i + 1 < rh.Count; i += 2)
                    _codeRuimte.Add(new[] { rh[i].Length / 2, Convert.ToInt32(rh[i], 16), Convert.ToInt32(rh[i + 1], 16) });
                // The next search starts at the end keyword, so a block is never read twice.
                p = e;
            }
            _cid = new Dictionary<int, int>();
            _cidBereik = new List<int[]>();
            p = 0;
            while ((p = s.IndexOf("begincidrange", p, StringComparison.Ordinal)) >= 0)
            {
                int e = s.IndexOf("endcidrange", p, StringComparison.Ordinal);
                if (e < 0) break;
                var body = s.Substring(p + 13, e - p - 13);
                int q = 0;
                while (true)
                {
                    int a = body.IndexOf('<', q); if (a < 0) break;
                    int b = body.IndexOf('>', a); int c = body.IndexOf('<', b); int f = body.IndexOf('>', c);
                    if (b < 0 || c < 0 || f < 0) break;
                    // Each entry is <lo> <hi> followed by a decimal CID. For example, <0020>
                    // <007E> 1 gives {0x20, 0x7E, 1}; an entry whose CID has no digits is skipped.
                    int lo = Convert.ToInt32(body.Substring(a + 1, b - a - 1).Trim(), 16);
                    int hi = Convert.ToInt32(body.Substring(c + 1, f - c - 1).Trim(), 16);
                    q = f + 1;
                    int j = q; while (j < body.Length && char.IsWhiteSpace(body[j])) j++;
                    int k = j; while (k < body.Length && char.IsDigit(body[k])) k++;
                    int cid;
                    if (k > j && int.TryParse(body.Substring(j, k - j), out cid)) _cidBereik.Add(new[] { lo, hi, cid });
                    q = k;
                }
                p = e;
            }
            p = 0;
            while ((p = s.IndexOf("begincidchar", p, StringComparison.Ordinal)) >= 0)
            {
                int e = s.IndexOf("endcidchar", p, StringComparison.Ordinal);
                if (e < 0) break;
                var body = s.Substring(p + 12, e - p - 12);
                int q = 0;
                while (true)
                {
                    int a = body.IndexOf('<', q); if (a < 0) break;
                    int b = body.IndexOf('>', a); if (b < 0) break;
                    // An entry is <code> followed by a decimal CID; a later duplicate code
                    // overwrites the earlier one.
                    int code = Convert.ToInt32(body.Substring(a + 1, b - a - 1).Trim(), 16);
                    int j = b + 1; while (j < body.Length && char.IsWhiteSpace(body[j])) j++;
                    int k = j; while (k < body.Length && char.IsDigit(body[k])) k++;
                    int cid;
                    if (k > j && int.TryParse(body.Substring(j, k - j), out cid)) _cid[code] = cid;
                    q = k;
                }
                p = e;
            }
            // Any cidchar or cidrange mapping switches NaarCid from identity to table lookup.
            _identiteit = _cid.Count == 0 && _cidBereik.Count == 0;
            // Without codespace ranges, CodeLengte falls back to two bytes per code.
            if (_codeRuimte.Count == 0) CodesOnzeker = true;
        }

        private static List<string> HexStukken(string body)
        {
            var r = new List<string>();
            int q = 0;
            while (true)
            {
                // Returns the trimmed text between each < > pair in order, and stops at an
                // unmatched <.
                int a = body.IndexOf('<', q); if (a < 0) break;
                int b = body.IndexOf('>', a); if (b < 0) break;
                r.Add(body.Substring(a + 1, b - a - 1).Trim());
                q = b + 1;
            }
            return r;
        }

        private static Dictionary<int, double> LeesW(PdfDocument doc, PdfArray w)
        {
            var r = new Dictionary<int, double>();
            int i = 0;
            // W has two forms: c [w1 w2 …] for consecutive CIDs, and c1 c2 w for a range. For
            // example, [1 [500 600] 10 12 250] gives 1:500, 2:600, 10–12:250. Later entries
            // overwrite earlier ones.
            while (i < w.Count)
            {
                var a = doc.Resolve(w.Items[i]) as PdfNumber;
                // A non-number where a start CID is expected is skipped one item at a time.
                if (a == null) { i++; continue; }
                var b = i + 1 < w.Count ? doc.Resolve(w.Items[i + 1]) : null;
                if (b is PdfArray)
                {
                    var arr = (PdfArray)b;
                    for (int j = 0; j < arr.Count; j++)
                    { var n = doc.Resolve(arr.Items[j]) as PdfNumber; if (n != null) r[a.Int + j] = n.Value; }
                    i += 2;
                }
                else
                {
                    // An incomplete trailing range ends the parse.
                    if (i + 2 >= w.Count) break;
                    var hi = b as PdfNumber;
                    var breed = doc.Resolve(w.Items[i + 2]) as PdfNumber;
                    if (hi != null && breed != null)
                        for (int j = a.Int; j <= hi.Int && j - a.Int < 65536; j++) r[j] = breed.Value;
                    i += 3;
                }
            }
            return r;
        }

        public List<Code> Codes(byte[] s)
        {
            var r = new List<Code>();
            if (!Type0)
            {
                // Simple fonts use one byte per code with no lookup.
                for (int i = 0; i < s.Length; i++) r.Add(new Code { Waarde = s[i], Offset = i, Lengte = 1 });
                return r;
            }
            int p = 0;
            while (p < s.Length)
            {
                // With code space {2,0x8140,0x9FFC} and {1,0,0x80}, bytes 81 40 41 yield 0x8140
                // (0x81 alone matches no one-byte range) and then 0x41.
                int len = CodeLengte(s, p);
                // A code cut off at the end of the string is shortened to the bytes that remain.
                if (p + len > s.Length) len = s.Length - p;
                int v = 0;
                for (int i = 0; i < len; i++) v = (v << 8) | s[p + i];
                r.Add(new Code { Waarde = v, Offset = p, Lengte = len });
                p += len;
            }
            return r;
        }

        private int CodeLengte(byte[] s, int p)
        {
            // Without codespace ranges, codes are two bytes.
            if (_codeRuimte == null || _codeRuimte.Count == 0) return 2;
            // The shortest length whose value falls in a range of that length wins. If nothing
            // matches, one byte is consumed so Codes always advances.
            for (int n = 1; n <= 4; n++)
            {
                if (p + n > s.Length) break;
                int v = 0;
                for (int i = 0; i < n; i++) v = (v << 8) | s[p + i];
                foreach (var r in _codeRuimte)
                    if (r[0] == n && v >= r[1] && v <= r[2]) return n;
            }
            return 1;
        }

        private int NaarCid(int code)
        {
            if (_identiteit) return code;
            int cid;
            // Single-code mappings come first, then the first range that contains the code; with
            // no match the code becomes CID 0.
            if (_cid != null && _cid.TryGetValue(code, out cid)) return cid;
            if (_cidBereik != null)
                foreach (var r in _cidBereik)
                    if (code >= r[0] && code <= r[1]) return r[2] + (code - r[0]);
            return 0;
        }

        public double Breedte(int code)
        {
            double w;
            if (Type0)
            {
                double v;
                int cid = NaarCid(code);
                // W widths are in thousandths and DW is the fallback, so the default DW of 1000
                // gives 1.0.
                if (_cidBreedte != null && _cidBreedte.TryGetValue(cid, out v)) return v / 1000.0;
                return _cidStandaard / 1000.0;
            }
            // For example, with FirstChar 32, code 65 reads _breedtes[33].
            int i = code - _eersteCode;
            // Standaard-14 zonder Widths: de standaardbreedte per code
            if (_breedtes != null && i >= 0 && i < _breedtes.Length) w = _breedtes[i];
            else if (_breedtes == null && _std >= 0 && code >= 32 && code <= 255)
                w = StdFontMetrics.Widths[_std][code - 32];
            else w = _ontbrekend;
            // Type3 widths are in glyph space, so they are scaled by the FontMatrix; 500 × 0.001
            // gives 0.5.
            if (Type3) return w * _fontMatrix[0];
            return w / 1000.0;
        }

        public string Unicode(int code)
        {
            string s;
            // ToUnicode takes precedence over every other source for all font kinds.
            if (_naarUnicode != null && _naarUnicode.TryGetValue(code, out s)) return s;
            if (Type0)
            {
                // Zonder ToUnicode: bij UnicodeGeraden de code als WinAnsi-codepunt, anders
                // de cmap van het ingebedde programma
                if (UnicodeGeraden) { int wa = AglNamen.WinAnsi(code); return wa > 0 ? char.ConvertFromUtf32(wa) : ""; }
                if (_glyphUnicode == null) return "";
                int cid = NaarCid(code);
                // A CID beyond the CIDToGIDMap is treated as GID 0.
                int gid = _cidNaarGid == null ? cid : (cid < _cidNaarGid.Length ? _cidNaarGid[cid] : 0);
                int u;
                return _glyphUnicode.TryGetValue(gid, out u) ? char.ConvertFromUtf32(u) : "";
            }
            // Coderingsketen: /Differences ⇒ glyphnaam; daarna de basiscodering WinAnsi /
            // MacRoman / Standard.
            if (_codering != null && code >= 0 && code < 256 && _codering[code] != null)
            { int u = AglNamen.Unicode(_codering[code]); return u > 0 ? char.ConvertFromUtf32(u) : ""; }
            if (UnicodeGeraden) { int wa = AglNamen.WinAnsi(code); return wa > 0 ? char.ConvertFromUtf32(wa) : ""; }
            // _basisCodering 3 has no table and gives -1.
            int un = _basisCodering == 0 ? AglNamen.WinAnsi(code)
                : (_basisCodering == 1 ? AglNamen.MacRoman(code) : (_basisCodering == 2 ? AglNamen.Standard(code) : -1));
            // Standaard-14 (behalve Symbol/ZapfDingbats) zonder basiscodering: WinAnsi
            if (un < 0 && _std >= 0 && _std < 12) un = AglNamen.WinAnsi(code);
            return un > 0 ? char.ConvertFromUtf32(un) : "";
        }

        /// <summary>Een eenbyte-code 32 geldt als woordspatie.</summary>
        public static bool IsWoordSpatie(Code c) { return c.Lengte == 1 && c.Waarde == 32; }

        /// <summary>Index van het standaard-14-lettertype (0–13), met een subsetprefix
        /// genegeerd; -1 voor andere lettertypen.</summary>
        private static int Standaard14(string naam)
        {
            string b = naam ?? "";
            // A six-character subset prefix before '+' is dropped; for example, ABCDEF+Helvetica
            // becomes Helvetica.
            if (b.IndexOf('+') == 6) b = b.Substring(7);
            // The match is exact and case-sensitive. The indices also select rows in
            // StdFontMetrics.Widths and in the height tables in LeesSimpel, so their order must
            // stay in step with those.
            switch (b)
            {
                case "Courier": case "CourierNew": case "CourierNewPSMT": return 0;
                case "Courier-Bold": case "CourierNew,Bold": case "CourierNewPS-BoldMT": return 1;
                case "Courier-BoldOblique": case "CourierNew,BoldItalic": return 2;
                case "Courier-Oblique": case "CourierNew,Italic": return 3;
                case "ArialMT": case "Helvetica": case "Arial": return 4;
                case "Arial,Bold": case "Helvetica-Bold": case "Arial-BoldMT": return 5;
                case "Helvetica-BoldOblique": case "Arial,BoldItalic": case "Arial-BoldItalicMT": return 6;
                case "Arial-ItalicMT": case "Arial,Italic": case "Helvetica-Oblique": return 7;
                case "TimesNewRomanPSMT": case "Times-Roman": case "TimesNewRoman": return 8;
                case "Times-Bold": case "TimesNewRoman,Bold": case "TimesNewRomanPS-BoldMT": return 9;
                case "Times-Italic": case "TimesNewRoman,Italic": case "TimesNewRomanPS-ItalicMT": return 10;
                case "Times-BoldItalic": case "TimesNewRoman,BoldItalic": case "TimesNewRomanPS-BoldItalicMT": return 11;
                case "Symbol": return 12;
                case "ZapfDingbats": return 13;
                default: return -1;
            }
        }
    }
}
