/*
 * Picks a TrueType font that covers a given text, measures text in it, and writes it into a PDF as
 * an embedded glyph subset. Kies walks an ordered list of candidate families, loading each through
 * TrueTypeFont and rejecting CFF, non-embeddable or incomplete fonts; it returns a NieuwFont, or
 * null with a reason. Callers then register every string with Gebruik, call Schrijf to subset the
 * font and emit its objects, and only then call Codes, which reads the codepoint-to-glyph map that
 * Schrijf builds. Breedte, Stijging and Daling read the full font and need no such order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.Bewerken
{
    /// <summary>Subset-ingebed TrueType-font voor nieuwe tekst.</summary>
    public sealed class NieuwFont
    {
        public readonly string       Bestand;
        public readonly string       PostScriptNaam;
        public readonly bool         Vet, Cursief;
        readonly byte[]              _ttf;
        readonly TrueTypeFont        _tt;
        /// <summary>
        /// Sorted set of every codepoint passed to Gebruik; repeats collapse, and it decides which
        /// glyphs Schrijf puts into the subset.
        /// </summary>
        readonly SortedSet<int>      _gebruikt = new SortedSet<int>();
        /// <summary>
        /// Filled only by Schrijf, with glyph ids from the font that is actually embedded: the
        /// subset, or the full font when subsetting gave nothing.
        /// </summary>
        Dictionary<int, int>         _nieuweGid;             // codepunt → gid (nieuwe subset)
        public PdfRef                Ref;

        NieuwFont(string bestand, byte[] ttf, TrueTypeFont tt, bool vet, bool cursief)
        {
            Bestand = bestand; _ttf = ttf; _tt = tt; Vet = vet; Cursief = cursief;
            // Keeps only printable ASCII above space and drops PDF delimiters and '#', so the name
            // can sit inside a PDF name object; for example "My Font(1)" becomes "MyFont1", and a
            // font without a PostScript name gives "Font".
            PostScriptNaam = new string((tt.PostScriptName ?? "Font")
                .Where(c => c > 0x20 && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0).ToArray());
        }

        /// <summary>
        /// Divided by 1000 to give fractions of the font size, the same scaling Breedte uses for
        /// advance widths.
        /// </summary>
        public double Stijging => _tt.Ascent  / 1000.0;
        public double Daling   => _tt.Descent / 1000.0;

        /// <summary>
        /// Tekens uit schriften die vorming (shaping) vragen: Hebreeuws, Arabisch, Indische
        /// schriften, Thai, Tibetaans en de presentatievormen.</summary>
        public static bool VraagtVorming(int cp)
            => (cp >= 0x0590 && cp <= 0x08FF) || (cp >= 0x0900 && cp <= 0x0DFF)
            || (cp >= 0x0E00 && cp <= 0x0FFF) || (cp >= 0xFB1D && cp <= 0xFDFF)
            || (cp >= 0xFE70 && cp <= 0xFEFF);

        /// <summary>Codepunten van de tekst, zonder regeleinden.</summary>
        public static IEnumerable<int> Codepunten(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                // A surrogate pair is joined into one codepoint and i++ skips its low half; CR and
                // LF are dropped, so "a\r\nb" yields only 'a' and 'b'.
                int cp = char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i++) : s[i];
                if (cp == '\n' || cp == '\r') continue;
                yield return cp;
            }
        }

        /// <summary>Heeft dit font voor al de tekens van 'tekst' een glyf? 'ontbrekend' noemt de
        /// tekens die ontbreken.</summary>
        public bool HeeftAlles(string tekst, out string ontbrekend)
        {
            var miste = new List<int>();
            foreach (var cp in Codepunten(tekst))
                if (cp != 0x20 && !_tt.HasGlyph(cp)) miste.Add(cp);
            // Null when nothing is missing; otherwise each missing character once, in the order
            // first seen.
            ontbrekend = miste.Count == 0 ? null
                       : string.Concat(miste.Distinct().Select(c => char.ConvertFromUtf32(c)));
            return miste.Count == 0;
        }

        /// <summary>Het eerste bruikbare font dat alle tekens van de tekst heeft: eerst de eigen
        /// familie, dan een font van dezelfde soort (serif, mono), dan Arial en Segoe UI.</summary>
        public static NieuwFont Kies(string familie, bool vet, bool cursief, string tekst,
                                     out string vervanging, out string reden)
        {
            vervanging = null; reden = null;
            // schriften die vorming vragen kunnen niet gezet worden
            foreach (var cp in Codepunten(tekst))
                if (VraagtVorming(cp))
                {
                    reden = "tekst in dit schrift (bv. '" + char.ConvertFromUtf32(cp)
                          + "') kan PDFixer nog niet zetten";
                    return null;
                }
            string soort = Soort(familie);
            var k = new List<string> { familie };
            if (soort == "serif") k.Add("Times New Roman");
            else if (soort == "mono") k.Add("Courier New");
            k.Add("Arial"); k.Add("Segoe UI");
            // Holds the missing characters of the last candidate rejected for coverage, so the
            // final reason can name them.
            string bezaaid = null;
            foreach (var naam in k.Where(x => !string.IsNullOrEmpty(x)).Distinct())
            {
                string pad; byte[] bt; bool splits = false;
                try
                {
                    bt = TrueTypeFont.FindByPdfName(naam, vet, cursief, out pad);
                    if (bt == null && (vet || cursief))
                    {
                        // geen vette of schuine variant gevonden: de gewone stand proberen
                        bt = TrueTypeFont.FindByPdfName(naam, false, false, out pad);
                        // Records that the bold or italic request was dropped, which forces
                        // vervanging to be reported below even for the requested family.
                        splits = bt != null;
                    }
                }
                catch (Exception) { continue; }
                if (bt == null) continue;
                TrueTypeFont tt;
                try { tt = TrueTypeFont.Load(bt); } catch (Exception) { continue; }
                // CFF-glyfen schrijven we niet in /FontFile2
                if (tt.IsCff || !tt.InbeddenToegestaan) continue;
                var nf = new NieuwFont(pad, bt, tt, vet, cursief);
                string ont;
                if (!nf.HeeftAlles(tekst, out ont)) { bezaaid = ont; continue; }

                // The full name is reported when only the regular face was found; the family name
                // when another family was chosen that is not the usual counterpart of the
                // requested standard family.
                if (splits)
                    vervanging = tt.FullName ?? tt.FamilyName ?? naam;
                else if (!string.Equals(naam, familie, StringComparison.OrdinalIgnoreCase)
                         && !Tegenhanger(familie, naam))
                    vervanging = tt.FamilyName ?? naam;
                return nf;
            }
            reden = bezaaid != null
                  ? "geen geïnstalleerd font heeft deze tekens: " + bezaaid
                  : "geen bruikbaar font gevonden";
            return null;
        }

        /// <summary>Is de kandidaat het Windows-font dat bij deze standaardfamilie hoort:
        /// Helvetica↔Arial, Times↔Times New Roman, Courier↔Courier New.</summary>
        static bool Tegenhanger(string familie, string kandidaat)
        {
            // The requested family matches by prefix, but the candidate must equal the counterpart
            // name exactly, case included.
            string f = (familie ?? "").ToLowerInvariant();
            if (f.StartsWith("helvetica")) return kandidaat == "Arial";
            if (f.StartsWith("times")) return kandidaat == "Times New Roman";
            if (f.StartsWith("courier")) return kandidaat == "Courier New";
            return false;
        }

        /// <summary>Globale categorie van een familienaam: mono, serif of sans.</summary>
        static string Soort(string familie)
        {
            // Mono is tested first, so "Courier Serif" counts as mono; "sans serif" is kept out of
            // serif, while any name containing "book" counts as serif.
            string f = (familie ?? "").ToLowerInvariant();
            if (f.Contains("courier") || f.Contains("mono") || f.Contains("consol")) return "mono";
            if (f.Contains("times") || (f.Contains("serif") && !f.Contains("sans"))
                || f.Contains("georgia") || f.Contains("garamond") || f.Contains("cambria")
                || f.Contains("minion") || f.Contains("palatino") || f.Contains("book")) return "serif";
            return "sans";
        }

        public double Breedte(string tekst, double korps)
        {
            double raw = 0;
            foreach (int c in Codepunten(tekst))
            {
                // A negative width marks a missing glyph and is replaced by the space width; each
                // advance is rounded before summing, like the rounded /W entries. Widths 556 and
                // 278 at size 12 give 834/1000×12 = 10.008.
                double a = _tt.WidthOf(c);
                raw += Math.Round(a < 0 ? _tt.WidthOf(32) : a);
            }
            return raw / 1000.0 * korps;
        }

        // ───── bewaren ─────

        public void Gebruik(string tekst)
        {
            // Must cover every string later passed to Codes, and be called before Schrijf; calling
            // twice with the same text changes nothing.
            foreach (int cp in Codepunten(tekst)) _gebruikt.Add(cp);
        }

        /// <summary>Subset-font + Type0/CIDFontType2 + ToUnicode als indirecte objecten; geeft de
        /// Font-referentie. Roep pas aan nadat alle tekst via Gebruik is aangemeld.</summary>
        public PdfRef Schrijf(PdfDocument doc)
        {
            // Maps codepoints to glyph ids of the original font; gid 0 is left out, so characters
            // the font lacks are not requested from the subsetter.
            var wens = new Dictionary<int, int>();
            foreach (int cp in _gebruikt)
            {
                int gid = _tt.GidOf(cp);
                if (gid > 0) wens[cp] = gid;
            }

            string prifix;
            // When FontSubset.Maak returns null, the whole original font is embedded under a fixed
            // tag instead.
            var subset = FontSubset.Maak(_ttf, wens, out prifix);
            byte[] ttf; TrueTypeFont tt; string naam;
            if (subset != null)
            {
                ttf = subset; naam = prifix;
                tt = TrueTypeFont.Load(subset);
            }
            else { ttf = _ttf; tt = _tt; naam = "FBEWRK"; }
            // Glyph ids are read again from the embedded font, because the subset may number
            // glyphs differently; these ids are the codes Codes writes and ToUnicode maps.
            _nieuweGid = new Dictionary<int, int>();
            foreach (int cp in _gebruikt)
            {
                int gid = tt.GidOf(cp);
                if (gid > 0) _nieuweGid[cp] = gid;
            }

            string postscript = naam + "+" + PostScriptNaam;

            // 1. fontbestand
            var ffile = PdfStream.FromPlain(new PdfDict(), ttf, flate: true);
            // The stream is flate-compressed, so Length1 records the uncompressed font size.
            ffile.Dict.Set("Length1", new PdfNumber(ttf.Length));
            var refFile = new PdfRef(doc.AddObject(ffile));

            // 2. font descriptor
            var desc = new PdfDict();
            desc.Set("Type",        new PdfName("FontDescriptor"));
            desc.Set("FontName",    new PdfName(postscript));
            int flags = 32 | (Cursief ? 64 : 0);                 // Nonsymbolic, Italic
            desc.Set("Flags",       new PdfNumber(flags));
            // Descriptor metrics come from the original font even when a subset is embedded.
            desc.Set("FontBBox",    new PdfArray(_tt.FontBBox.Select(v => Math.Round(v)).ToArray()));
            desc.Set("ItalicAngle", new PdfNumber(_tt.ItalicAngle));
            desc.Set("Ascent",      new PdfNumber(Math.Round(_tt.Ascent)));
            desc.Set("Descent",     new PdfNumber(Math.Round(_tt.Descent)));
            desc.Set("CapHeight",   new PdfNumber(Math.Round(_tt.CapHeight)));
            desc.Set("StemV",       new PdfNumber(Math.Round(_tt.StemV)));
            desc.Set("FontFile2",   refFile);
            var refDesc = new PdfRef(doc.AddObject(desc));

            // 3a. breedtes (/W) per nieuwe gid
            var www = new PdfArray();                           // /W: [gid [breedte] gid [breedte] ...]
            // One /W entry per glyph id in ascending order, with widths from the embedded font;
            // codepoints sharing a glyph give a single entry, e.g. gids 3 and 7 give [3 [556] 7
            // [278]].
            foreach (var g in _nieuweGid.OrderBy(x => x.Value).GroupBy(x => x.Value)
                                        .Select(h => h.First()))
            {
                www.Add(new PdfNumber(g.Value));
                www.Add(new PdfArray(new PdfNumber(Math.Round(tt.AdvanceOfGid(g.Value)))));
            }

            // 3. CIDFontType2
            var cfont = new PdfDict();
            cfont.Set("Type",     new PdfName("Font"));
            cfont.Set("Subtype",  new PdfName("CIDFontType2"));
            cfont.Set("BaseFont", new PdfName(postscript));
            var csi = new PdfDict();
            csi.Set("Registry",   new PdfString("Adobe"));
            csi.Set("Ordering",   new PdfString("Identity"));
            csi.Set("Supplement", new PdfNumber(0));
            cfont.Set("CIDSystemInfo", csi);
            cfont.Set("FontDescriptor", refDesc);
            // Glyphs without a /W entry get width 1000; with an identity CID-to-GID map and
            // Identity-H, each two-byte code is the glyph id itself.
            cfont.Set("DW",       new PdfNumber(1000));
            cfont.Set("W",        www);
            cfont.Set("CIDToGIDMap", new PdfName("Identity"));
            var refCf = new PdfRef(doc.AddObject(cfont));

            // 4. ToUnicode
            var tstream = PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(ToUnicode()), flate: true);
            var refUni = new PdfRef(doc.AddObject(tstream));

            // 5. Type0-font
            var f0 = new PdfDict();
            f0.Set("Type",            new PdfName("Font"));
            f0.Set("Subtype",         new PdfName("Type0"));
            f0.Set("BaseFont",        new PdfName(postscript));
            f0.Set("Encoding",        new PdfName("Identity-H"));
            f0.Set("DescendantFonts", new PdfArray(refCf));
            f0.Set("ToUnicode",       refUni);
            // Each call adds a complete new set of objects to doc; Ref keeps the latest Type0
            // font.
            Ref = new PdfRef(doc.AddObject(f0));
            return Ref;
        }

        /// <summary>ToUnicode-CMap, Identity-H: code (= nieuwe gid) → unicode</summary>
        string ToUnicode()
        {
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
            sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // One mapping per glyph id, sorted by id; when several codepoints share a glyph, the
            // lowest codepoint wins.
            var paren = _nieuweGid.GroupBy(kv => kv.Value).Select(g => g.OrderBy(x => x.Key).First())
                                  .OrderBy(kv => kv.Value).ToList();
            // bfchar sections hold at most 100 entries in a CMap, so 230 pairs are written as
            // sections of 100, 100 and 30.
            for (int i = 0; i < paren.Count; i += 100)
            {
                var blok = paren.Skip(i).Take(100).ToList();
                sb.Append(blok.Count).Append(" beginbfchar\n");
                foreach (var kv in blok)
                {
                    // The source is the glyph id as four hex digits; the target is written as
                    // UTF-16 units, so a codepoint above FFFF becomes two four-digit groups.
                    string tek = char.ConvertFromUtf32(kv.Key);
                    sb.Append('<').Append(kv.Value.ToString("X4")).Append("> <");
                    foreach (char c in tek) sb.Append(((int)c).ToString("X4"));
                    sb.Append(">\n");
                }
                sb.Append("endbfchar\n");
            }
            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return sb.ToString();
        }

        /// <summary>De tekst in codes van dit font (nieuwe gids). Missende tekens → spatie-gid.</summary>
        public byte[] Codes(string tekst)
        {
            var b = new List<byte>();
            foreach (int cp in Codepunten(tekst))
            {
                int g;
                // A character without a glyph becomes the space glyph, or glyph 0 when space is
                // also absent; each code is written high byte first, so gid 0x0104 gives bytes 01
                // 04.
                if (!_nieuweGid.TryGetValue(cp, out g)) g = _nieuweGid.ContainsKey(32) ? _nieuweGid[32] : 0;
                b.Add((byte)(g >> 8)); b.Add((byte)(g & 0xFF));
            }
            return b.ToArray();
        }
    }
}
