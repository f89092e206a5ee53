using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;
using TalbeNia.Cos;
using TalbeNia.TextExtract;

namespace TalbeNia.PdfA
{
    /// <summary>
    /// Zet een geladen document om naar PDF/A (deel 1, 2 of 3; niveau B of U). Eerst wordt
    /// gekeken of het kan (geen versleuteling, bijlagen volgens het beleid, elk lettertype in te
    /// sluiten, bij U elk lettertype met Unicode, bij deel 1 geen transparantie); zo niet, dan blijft
    /// het document onaangeroerd en zegt het resultaat waarom. Anders: verboden acties en
    /// annotatievlaggen rechtgezet, LZW/Brotli naar Flate, niet-ingesloten lettertypen vervangen
    /// door ingesloten Liberation-deelsets met de breedtes van het document, OutputIntent (sRGB)
    /// met zo nodig een standaard-CMYK-ruimte, en XMP-metadata gelijk aan de documentinfo.
    /// </summary>
    public sealed class PdfA2Converter
    {
        private readonly PdfDocument _doc;
        private readonly PdfABijlagen _beleid;
        private PdfAResultaat _r;

        public PdfA2Converter(PdfDocument doc, PdfABijlagen bijlagen)
        {
            _doc = doc;
            _beleid = bijlagen;
        }

        // ================= bijlagen =================

        private sealed class Bijlage
        {
            public string Naam;
            public PdfObject Spec;       // de bestandsspecificatie (ref of dict)
            public PdfArray Boomblad;    // Names-array van de naamboom waar hij in staat, of null
            public PdfArray Annots;      // Annots-array van de pagina bij een bijlage-annotatie, of null
            public PdfObject Annot;
        }

        /// <summary>Bijlagenamen (embedded files + attachment-annoties) in het document.</summary>
        public static List<string> BijlageNamen(PdfDocument doc)
        {
            var namen = new List<string>();
            foreach (Bijlage b in Bijlagen(doc)) namen.Add(b.Naam);
            return namen;
        }

        private static List<Bijlage> Bijlagen(PdfDocument doc)
        {
            var uit = new List<Bijlage>();
            PdfDict cat = doc.Catalog;
            PdfDict names = cat != null ? doc.ResolveDict(cat.Get("Names")) : null;
            if (names != null) Naamboom(doc, doc.ResolveDict(names.Get("EmbeddedFiles")), uit, 0);
            foreach (PdfPage p in doc.Pages)
            {
                var annots = doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                foreach (PdfObject a in annots.Items)
                {
                    PdfDict ad = doc.ResolveDict(a);
                    if (ad == null || ad.NameValue("Subtype") != "FileAttachment") continue;
                    PdfDict fs = doc.ResolveDict(ad.Get("FS"));
                    // Spec keeps the original entry, so a reference can later be deleted by its
                    // object number.
                    uit.Add(new Bijlage { Naam = SpecNaam(doc, fs, "bijlage"), Spec = ad.Get("FS"), Annots = annots, Annot = a });
                }
            }
            return uit;
        }

        private static void Naamboom(PdfDocument doc, PdfDict knoop, List<Bijlage> uit, int diepte)
        {
            // The depth limit stops recursion through cyclic or very deep Kids.
            if (knoop == null || diepte > 32) return;
            var blad = doc.Resolve(knoop.Get("Names")) as PdfArray;
            if (blad != null)
                for (int i = 0; i + 1 < blad.Count; i += 2)
                {
                    var sleutel = doc.Resolve(blad[i]) as PdfString;
                    // The spec's own UF or F name is preferred; the tree key is only the fallback.
                    uit.Add(new Bijlage { Naam = SpecNaam(doc, doc.ResolveDict(blad[i + 1]), sleutel != null ? sleutel.Text : "bijlage"),
                                          Spec = blad[i + 1], Boomblad = blad });
                }
            var kids = doc.Resolve(knoop.Get("Kids")) as PdfArray;
            if (kids != null)
                foreach (PdfObject k in kids.Items) Naamboom(doc, doc.ResolveDict(k), uit, diepte + 1);
        }

        private static string SpecNaam(PdfDocument doc, PdfDict fs, string anders)
        {
            if (fs == null) return anders;
            // UF is preferred over F, and an empty name falls back to anders.
            var s = doc.Resolve(fs.Get("UF")) as PdfString ?? doc.Resolve(fs.Get("F")) as PdfString;
            return s != null && s.Text.Length > 0 ? s.Text : anders;
        }

        // ================= de conversie =================

        public PdfAResultaat Uitvoeren(int part, string conformance)
        {
            // A null conformance means B, and the level is compared in upper case.
            _r = new PdfAResultaat { Part = part, Conformance = (conformance ?? "B").ToUpperInvariant() };
            // Part 1 has no U level, so PDF/A-1u is refused as well.
            if (part < 1 || part > 3 || (_r.Conformance != "B" && _r.Conformance != "U") || (part == 1 && _r.Conformance == "U"))
                Weiger("pdfa_level", "PDF/A-{0}{1} wordt niet ondersteund.", part, _r.Conformance.ToLowerInvariant());
            if (_doc.VersleuteltBijOpslaan)
                Weiger("pdfa_encrypted", "PDF/A staat geen versleuteling toe.");

            List<Bijlage> bijlagen = Bijlagen(_doc);
            if (bijlagen.Count > 0 && _beleid == PdfABijlagen.Weigeren)
                Weiger("pdfa_attachments", "Het document bevat bijlagen: {0}.", string.Join(", ", BijlageNamen(_doc)));
            else if (bijlagen.Count > 0 && _beleid == PdfABijlagen.Behouden && _r.Part < 3)
            {
                Waarschuw("pdfa_part3_attachments", "PDF/A-{0} staat geen bijlagen toe; het document wordt PDF/A-3, zodat de bijlagen blijven.", _r.Part);
                // The part is raised before the font and part-1 checks below, so a promoted
                // document skips the part-1 transparency check and its XMP says part 3.
                _r.Part = 3;
            }

            List<PdfDict> fonts = Lettertypen();
            foreach (PdfDict fd in fonts)
            {
                string naam = Basisnaam(fd);
                if (!Ingesloten(fd) && !Vervangbaar(fd))
                    Weiger("pdfa_font_not_embedded", "Het lettertype {0} is niet ingesloten en kan niet vervangen worden.", naam);
                else if (_r.Conformance == "U" && !HeeftUnicode(fd))
                    Weiger("pdfa_font_no_unicode", "Bij het lettertype {0} is de Unicode-tekst niet te bepalen.", naam);
            }
            if (_r.Part == 1)
            {
                string wat = Deel1Bezwaar();
                if (wat != null) Weiger("pdfa_part1_" + wat, "PDF/A-1 staat geen {0} toe.", wat);
            }
            // Every check above only records reasons through Weiger, so all objections are
            // reported together. The document is changed only when none were found; the part
            // promotion at 112 affects only the result.
            if (_r.Meldingen.Count > 0) return _r;   // niets aangeraakt

            if (bijlagen.Count > 0) Bijlagenbeleid(bijlagen);
            Opschonen();
            foreach (PdfDict fd in fonts)
            {
                // Vervang runs before ZetToUnicode, so a U-level ToUnicode table is built from the
                // encoding as Vervang leaves it.
                if (!Ingesloten(fd)) Vervang(fd);
                if (_r.Conformance == "U" && fd.Get("ToUnicode") == null) ZetToUnicode(fd);
            }
            Kleur();
            Metadata();
            _r.Gelukt = true;
            return _r;
        }

        private void Weiger(string sleutel, string nl, params object[] args)
        {
            _r.Redenen.Add(new KeyValuePair<string, object[]>(sleutel, args));
            _r.Meldingen.Add(string.Format(nl, args));
        }

        private void Waarschuw(string sleutel, string nl, params object[] args)
        {
            // Warnings are deduplicated on their formatted text, so a repeated annotation warning
            // appears once.
            if (_r.WaarschuwingenNl.Contains(string.Format(nl, args))) return;
            _r.Waarschuwingen.Add(new KeyValuePair<string, object[]>(sleutel, args));
            _r.WaarschuwingenNl.Add(string.Format(nl, args));
        }

        private void Bijlagenbeleid(List<Bijlage> bijlagen)
        {
            PdfDict cat = _doc.Catalog;
            if (_beleid == PdfABijlagen.Verwijderen)
            {
                PdfDict names = _doc.ResolveDict(cat.Get("Names"));
                if (names != null) names.Remove("EmbeddedFiles");
                cat.Remove("AF");
                foreach (Bijlage b in bijlagen)
                {
                    // The attachment annotation is taken out of the page's Annots. The name tree
                    // needs no entry removal because EmbeddedFiles is dropped whole.
                    if (b.Annots != null) b.Annots.Items.Remove(b.Annot);
                    PdfDict fs = _doc.ResolveDict(b.Spec);
                    PdfDict ef = fs != null ? _doc.ResolveDict(fs.Get("EF")) : null;
                    if (ef != null)
                        foreach (PdfObject f in ef.Items.Values)
                            if (f is PdfRef) _doc.Objects.Remove(((PdfRef)f).Num);
                    if (b.Spec is PdfRef) _doc.Objects.Remove(((PdfRef)b.Spec).Num);
                    _r.BijlagenVerwijderd.Add(b.Naam);
                }
                _r.Wijzigingen.Add(bijlagen.Count + " bijlage(n) verwijderd");
                return;
            }
            // Behouden (PDF/A-3): elke bijlage met haar relatie, MIME-type en beide namen, en in /AF.
            var af = new PdfArray();
            foreach (Bijlage b in bijlagen)
            {
                PdfDict fs = _doc.ResolveDict(b.Spec);
                if (fs == null) continue;
                if (fs.Get("AFRelationship") == null) fs.Set("AFRelationship", new PdfName("Unspecified"));
                if (fs.Get("F") == null) fs.Set("F", new PdfString(b.Naam));
                if (fs.Get("UF") == null) fs.Set("UF", new PdfString(b.Naam));
                PdfDict ef = _doc.ResolveDict(fs.Get("EF"));
                if (ef != null)
                    foreach (PdfObject f in ef.Items.Values)
                    {
                        var s = _doc.Resolve(f) as PdfStream;
                        // The embedded stream's Subtype holds a MIME type;
                        // application/octet-stream is used when none is set.
                        if (s != null && s.Dict.Get("Subtype") == null) s.Dict.Set("Subtype", new PdfName("application/octet-stream"));
                    }
                af.Add(b.Spec);
                _r.BijlagenBehouden.Add(b.Naam);
            }
            // Any previous /AF is replaced by an array of exactly the attachments kept here.
            cat.Set("AF", af);
            _r.Wijzigingen.Add(bijlagen.Count + " bijlage(n) behouden als bijbehorend bestand (AF)");
        }

        // ================= lettertypen =================

        private List<PdfDict> Lettertypen()
        {
            var uit = new List<PdfDict>();
            var gezien = new HashSet<PdfDict>();
            foreach (PdfObject o in _doc.Objects.Values)
            {
                PdfDict d = o as PdfDict ?? (o is PdfStream ? ((PdfStream)o).Dict : null);
                if (d == null) continue;
                // CID fonts are skipped here; they are reached through their Type0 parent, and
                // Beschrijving reads only the first descendant.
                if (d.NameValue("Type") == "Font" && d.NameValue("Subtype") != "CIDFontType0" && d.NameValue("Subtype") != "CIDFontType2")
                { if (gezien.Add(d)) uit.Add(d); continue; }
                PdfDict res = _doc.ResolveDict(d.Get("Font"));       // directe fonts in een resources-dict
                if (res == null || d.NameValue("Type") == "FontDescriptor") continue;
                foreach (PdfObject f in res.Items.Values)
                {
                    PdfDict fd = _doc.ResolveDict(f);
                    // Only resolved dictionaries with a Subtype count as fonts, and gezien keeps a
                    // font shared by several resource dicts single.
                    if (fd != null && fd.Get("Subtype") != null && gezien.Add(fd)) uit.Add(fd);
                }
            }
            return uit;
        }

        private static string Basisnaam(PdfDict fd)
        {
            string n = fd.NameValue("BaseFont") ?? fd.NameValue("Name") ?? "?";
            // Drops a six-character subset tag: "ABCDEF+Arial" becomes "Arial". The name must be
            // longer than seven characters.
            return n.Length > 7 && n[6] == '+' ? n.Substring(7) : n;
        }

        private PdfDict Beschrijving(PdfDict fd)
        {
            if (fd.NameValue("Subtype") == "Type0")
            {
                var kids = _doc.Resolve(fd.Get("DescendantFonts")) as PdfArray;
                PdfDict cid = kids != null && kids.Count > 0 ? _doc.ResolveDict(kids[0]) : null;
                return cid != null ? _doc.ResolveDict(cid.Get("FontDescriptor")) : null;
            }
            return _doc.ResolveDict(fd.Get("FontDescriptor"));
        }

        private bool Ingesloten(PdfDict fd)
        {
            // Type3 glyphs are content-stream procedures, so such a font always counts as
            // embedded.
            if (fd.NameValue("Subtype") == "Type3") return true;
            PdfDict d = Beschrijving(fd);
            return d != null && (d.Get("FontFile") != null || d.Get("FontFile2") != null || d.Get("FontFile3") != null);
        }

        private bool Vervangbaar(PdfDict fd)
        {
            string st = fd.NameValue("Subtype");
            // Only simple Type1, MMType1 and TrueType fonts can be replaced. Names containing
            // "symbol" or "dingbat" in any case are excluded.
            if (st != "Type1" && st != "MMType1" && st != "TrueType") return false;
            string n = Basisnaam(fd).ToLowerInvariant();
            return !n.Contains("symbol") && !n.Contains("dingbat");
        }

        private bool HeeftUnicode(PdfDict fd)
        {
            if (fd.Get("ToUnicode") != null) return true;
            if (fd.NameValue("Subtype") == "Type0") return false;
            // A font that is not embedded counts as having Unicode exactly when Vervang can
            // replace it, since the replacement gets an explicit encoding.
            if (!Ingesloten(fd)) return Vervangbaar(fd);
            // An embedded simple font without an /Encoding entry is treated as having no derivable
            // Unicode.
            return fd.Get("Encoding") != null;
        }

        /// <summary>Unicode per tekencode volgens de codering van een eenvoudig lettertype.</summary>
        private int[] Unicodes(PdfDict fd, out string basis, out PdfArray verschillen)
        {
            PdfObject enc = _doc.Resolve(fd.Get("Encoding"));
            basis = enc is PdfName ? ((PdfName)enc).Value : enc is PdfDict ? ((PdfDict)enc).NameValue("BaseEncoding") : null;
            verschillen = enc is PdfDict ? _doc.Resolve(((PdfDict)enc).Get("Differences")) as PdfArray : null;
            var uni = new int[256];
            for (int c = 0; c < 256; c++)
                uni[c] = c < 32 ? -1 : basis == "WinAnsiEncoding" ? AglNamen.WinAnsi(c)
                       : basis == "MacRomanEncoding" ? AglNamen.MacRoman(c) : AglNamen.Standard(c);
            if (verschillen != null)
            {
                int code = 0;
                foreach (PdfObject o in verschillen.Items)
                {
                    PdfObject v = _doc.Resolve(o);
                    // In Differences a number sets the next code and each following name fills
                    // consecutive codes. For example, [39 /a /b] sets 39 and 40. Names landing
                    // outside 0..255 are ignored until the next number.
                    if (v is PdfNumber) code = ((PdfNumber)v).Int;
                    else if (v is PdfName && code >= 0 && code < 256) uni[code++] = AglNamen.Unicode(((PdfName)v).Value);
                }
            }
            return uni;
        }

        /// <summary>
        /// Sluit een Liberation-lettertype in voor een niet-ingesloten eenvoudig lettertype: met de
        /// breedtes uit het document (hmtx herschreven) als die er zijn, als deelset, met een
        /// WinAnsi-basiscodering en een (3,1)-cmap zoals PDF/A dat voor TrueType vraagt.
        /// </summary>
        private void Vervang(PdfDict fd)
        {
            string naam = Basisnaam(fd);
            int std = PDFLibrary.GuessStandard(naam);
            PdfDict oudeBeschr = _doc.ResolveDict(fd.Get("FontDescriptor"));
            int vlaggen = oudeBeschr != null ? oudeBeschr.IntValue("Flags", 0) : 0;
            // Mono wins over Serif. Flag values follow the PDF font flags: 1 FixedPitch, 2 Serif,
            // 64 Italic. For example, std 9 gives Serif, style 1, bold.
            string familie = std < 4 || (vlaggen & 1) != 0 ? "Mono" : std >= 8 || (vlaggen & 2) != 0 ? "Serif" : "Sans";
            int stijl = std % 4;                                  // 0 gewoon, 1 vet, 2 vet-cursief, 3 cursief
            // Bold comes only from std, while italic also comes from the Italic flag of the old
            // descriptor.
            bool vet = stijl == 1 || stijl == 2, cursief = stijl >= 2 || (vlaggen & 64) != 0;
            string bestand = IngebouwdeBronnen.LiberationBestand(familie, vet, cursief);
            byte[] ttf = IngebouwdeBronnen.Lees(bestand);
            TrueTypeFont tt = TrueTypeFont.Load(ttf);

            string basis;
            PdfArray verschillen;
            int[] uni = Unicodes(fd, out basis, out verschillen);
            var tekens = new Dictionary<int, int>();
            var gids = new int[256];
            for (int c = 0; c < 256; c++)
            {
                // Codes below 32, codes without Unicode and characters missing from the font all
                // map to glyph 0 and stay out of the subset.
                gids[c] = uni[c] > 0 ? tt.GidOf(uni[c]) : 0;
                // Keyed by Unicode, so several codes with the same character yield one subset
                // entry.
                if (gids[c] > 0) tekens[uni[c]] = gids[c];
            }

            int eerste = 32, laatste = 255;
            var breedtes = _doc.Resolve(fd.Get("Widths")) as PdfArray;
            if (breedtes != null)
            {
                eerste = fd.IntValue("FirstChar", 0);
                laatste = eerste + breedtes.Count - 1;
                int em = EenhedenPerEm(ttf);
                var gewenst = new Dictionary<int, int>();
                // Codes outside 0..255 are clamped away, and codes without a glyph in the
                // replacement font get no width entry.
                for (int c = Math.Max(0, eerste); c <= Math.Min(255, laatste); c++)
                    if (gids[c] > 0) gewenst[gids[c]] = (int)Math.Round(breedtes.NumAt(c - eerste) * em / 1000.0);
                // If hmtx cannot be rewritten, the unmodified font program is kept.
                ttf = TrueTypeHmtx.Herschrijf(ttf, gewenst) ?? ttf;
            }
            else
            {
                breedtes = new PdfArray();
                for (int c = eerste; c <= laatste; c++)
                    breedtes.Add(new PdfNumber(gids[c] > 0 ? (int)Math.Round(tt.AdvanceOfGid(gids[c])) : 0));
            }
            string tag;
            // When subsetting yields null the whole font is embedded, and the tag stays null so
            // the name has no prefix.
            byte[] deelset = FontSubset.Maak(ttf, tekens, out tag);
            if (deelset != null) ttf = deelset;
            string psNaam = (tag != null ? tag + "+" : "") + naam;

            var bestandDict = new PdfDict();
            bestandDict.Set("Length1", new PdfNumber(ttf.Length));
            int bestandNum = _doc.AddObject(PdfStream.FromPlain(bestandDict, ttf, true));
            var beschr = new PdfDict();
            beschr.Set("Type", new PdfName("FontDescriptor"));
            beschr.Set("FontName", new PdfName(psNaam));
            // 32 is the Nonsymbolic flag, combined with FixedPitch 1, Serif 2 and Italic 64 to
            // match the chosen file.
            beschr.Set("Flags", new PdfNumber(32 | (familie == "Mono" ? 1 : 0) | (familie == "Serif" ? 2 : 0) | (cursief ? 64 : 0)));
            beschr.Set("FontBBox", new PdfArray(Math.Round(tt.FontBBox[0]), Math.Round(tt.FontBBox[1]), Math.Round(tt.FontBBox[2]), Math.Round(tt.FontBBox[3])));
            beschr.Set("ItalicAngle", new PdfNumber(tt.ItalicAngle));
            beschr.Set("Ascent", new PdfNumber(Math.Round(tt.Ascent)));
            beschr.Set("Descent", new PdfNumber(Math.Round(tt.Descent)));
            beschr.Set("CapHeight", new PdfNumber(Math.Round(tt.CapHeight)));
            beschr.Set("StemV", new PdfNumber(Math.Round(tt.StemV)));
            beschr.Set("FontFile2", new PdfRef(bestandNum, 0));
            fd.Set("FontDescriptor", new PdfRef(_doc.AddObject(beschr), 0));   // een eigen: de oude kan gedeeld zijn

            fd.Set("Subtype", new PdfName("TrueType"));
            fd.Set("BaseFont", new PdfName(psNaam));
            fd.Set("FirstChar", new PdfNumber(eerste));
            fd.Set("LastChar", new PdfNumber(laatste));
            fd.Set("Widths", breedtes);
            // With a WinAnsi or MacRoman base the existing /Encoding, including its Differences,
            // is kept. Any other base is rewritten on WinAnsi.
            if (basis != "WinAnsiEncoding" && basis != "MacRomanEncoding")
            {
                // Standaardcodering: WinAnsi als basis, met als verschillen elke code die daarin anders staat.
                var enc = new PdfDict();
                enc.Set("Type", new PdfName("Encoding"));
                enc.Set("BaseEncoding", new PdfName("WinAnsiEncoding"));
                var dif = Verschillen(uni, verschillen);
                enc.Set("Differences", dif);
                fd.Set("Encoding", enc);
            }
            _r.Wijzigingen.Add("lettertype " + naam + " ingesloten als " + bestand.Replace(".ttf", "") + " (deelset)");
        }

        private PdfArray Verschillen(int[] uni, PdfArray verschillen)
        {
            // These defaults cover the two StandardEncoding codes whose glyph names differ from
            // WinAnsi. Names from the font's own Differences override them.
            var namen = new Dictionary<int, string> { { 39, "quoteright" }, { 96, "quoteleft" } };
            if (verschillen != null)
            {
                int code = 0;
                foreach (PdfObject o in verschillen.Items)
                {
                    PdfObject v = _doc.Resolve(o);
                    if (v is PdfNumber) code = ((PdfNumber)v).Int;
                    else if (v is PdfName && code >= 0 && code < 256) namen[code++] = ((PdfName)v).Value;
                }
            }
            var dif = new PdfArray();
            for (int c = 32; c < 256; c++)
            {
                // Only codes 32..255 whose Unicode differs from WinAnsi are written, each as its
                // own number-name pair.
                if (uni[c] == AglNamen.WinAnsi(c)) continue;
                string n;
                if (!namen.TryGetValue(c, out n))
                    n = uni[c] <= 0 ? ".notdef" : uni[c] > 0xFFFF ? "u" + uni[c].ToString("X6") : "uni" + uni[c].ToString("X4");
                dif.Add(new PdfNumber(c));
                dif.Add(new PdfName(n));
            }
            return dif;
        }

        private static int EenhedenPerEm(byte[] ttf)
        {
            // numTables sits at bytes 4-5, and each 16-byte table record starts at 12 with its
            // offset at +8. unitsPerEm is at offset 18 of head. Without a head table 1000 is
            // assumed.
            int n = (ttf[4] << 8) | ttf[5];
            for (int t = 0; t < n; t++)
            {
                int o = 12 + t * 16;
                if (Encoding.ASCII.GetString(ttf, o, 4) != "head") continue;
                int head = (ttf[o + 8] << 24) | (ttf[o + 9] << 16) | (ttf[o + 10] << 8) | ttf[o + 11];
                return (ttf[head + 18] << 8) | ttf[head + 19];
            }
            return 1000;
        }

        private void ZetToUnicode(PdfDict fd)
        {
            string basis;
            PdfArray verschillen;
            int[] uni = Unicodes(fd, out basis, out verschillen);
            var regels = new List<string>();
            for (int c = 0; c < 256; c++)
                if (uni[c] > 0 && uni[c] <= 0xFFFF) regels.Add("<" + c.ToString("X2") + "> <" + uni[c].ToString("X4") + ">");
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n1 begincodespacerange\n<00> <FF>\nendcodespacerange\n");
            // bfchar blocks are limited to 100 entries, so for example 224 mappings are written as
            // 100, 100 and 24.
            for (int i = 0; i < regels.Count; i += 100)
            {
                int n = Math.Min(100, regels.Count - i);
                sb.Append(n).Append(" beginbfchar\n").Append(string.Join("\n", regels.GetRange(i, n))).Append("\nendbfchar\n");
            }
            sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            fd.Set("ToUnicode", new PdfRef(_doc.AddObject(PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(sb.ToString()), true)), 0));
            _r.Wijzigingen.Add("Unicode-tabel (ToUnicode) toegevoegd aan lettertype " + Basisnaam(fd));
        }

        // ================= deel 1: transparantie =================

        private string Deel1Bezwaar()
        {
            foreach (PdfObject o in _doc.Objects.Values)
            {
                PdfStream s = o as PdfStream;
                PdfDict d = s != null ? s.Dict : o as PdfDict;
                if (d == null) continue;
                // The first objection found is returned, so only one part-1 reason is ever
                // reported.
                if (s != null && BevatFilter(d, "JPXDecode")) return "JPEG2000";
                PdfObject sm = _doc.Resolve(d.Get("SMask"));
                // /SMask /None is allowed; any other SMask value counts as transparency.
                if (sm != null && !(sm is PdfName && ((PdfName)sm).Value == "None")) return "transparantie";
                PdfDict g = _doc.ResolveDict(d.Get("Group"));
                if (g != null && g.NameValue("S") == "Transparency") return "transparantie";
                foreach (string k in new[] { "CA", "ca" })
                {
                    var n = _doc.Resolve(d.Get(k)) as PdfNumber;
                    if (n != null && n.Value < 1) return "transparantie";
                }
                string bm = d.NameValue("BM");
                if (bm != null && bm != "Normal" && bm != "Compatible") return "transparantie";
            }
            return null;
        }

        // ================= acties, annotaties, streams, formulier =================

        private static readonly HashSet<string> VerbodenActies = new HashSet<string>(StringComparer.Ordinal)
        { "Launch", "Sound", "Movie", "ResetForm", "ImportData", "JavaScript", "Hide", "SetOCGState", "Rendition", "Trans", "GoTo3DView" };
        private static readonly HashSet<string> VerbodenAnnotaties = new HashSet<string>(StringComparer.Ordinal)
        { "3D", "Sound", "Screen", "Movie" };

        private void Opschonen()
        {
            int acties = 0, vlaggen = 0, streams = 0, beelden = 0, weg = 0;
            PdfDict cat = _doc.Catalog;
            PdfDict names = _doc.ResolveDict(cat.Get("Names"));
            if (names != null && names.Get("JavaScript") != null) { names.Remove("JavaScript"); acties++; }
            // Iterates a snapshot, so objects added or removed by calls in the loop do not disturb
            // the enumeration.
            foreach (PdfObject o in new List<PdfObject>(_doc.Objects.Values))
            {
                PdfStream s = o as PdfStream;
                PdfDict d = s != null ? s.Dict : o as PdfDict;
                if (d == null) continue;
                if (d.Get("AA") != null) { d.Remove("AA"); acties++; }
                foreach (string k in new[] { "A", "OpenAction" })
                {
                    PdfDict a = _doc.ResolveDict(d.Get(k));
                    string soort = a != null ? a.NameValue("S") : null;
                    // Named actions are allowed only for the four page-navigation names in
                    // Toegestaan.
                    if (soort != null && (VerbodenActies.Contains(soort) || (soort == "Named" && !Toegestaan(a.NameValue("N")))))
                    { d.Remove(k); acties++; }
                }
                string sub = d.NameValue("Subtype");
                var annots = _doc.Resolve(d.Get("Annots")) as PdfArray;
                if (annots != null)
                    weg += annots.Items.RemoveAll(a => { PdfDict ad = _doc.ResolveDict(a); return ad != null && VerbodenAnnotaties.Contains(ad.NameValue("Subtype") ?? ""); });
                // Annotations may omit /Type, so a non-stream dictionary with Rect and Subtype is
                // also treated as one.
                if (d.NameValue("Type") == "Annot" || (d.Get("Rect") != null && d.Get("Subtype") != null && s == null))
                {
                    // Sets Print (4) and clears Invisible (1), Hidden (2) and NoView (32); Popups
                    // keep their flags. For example, F 36 becomes 4.
                    int f = d.IntValue("F", 0), nieuw = sub == "Popup" ? f : (f | 4) & ~(1 | 2 | 32);
                    if (nieuw != f) { d.Set("F", new PdfNumber(nieuw)); vlaggen++; }
                    PdfArray r = _doc.Resolve(d.Get("Rect")) as PdfArray;
                    // A zero-width or zero-height Rect is exempt from the missing-appearance
                    // warning.
                    bool vlak = r != null && r.Count == 4 && (r.NumAt(2) == r.NumAt(0) || r.NumAt(3) == r.NumAt(1));
                    if (sub != "Popup" && sub != "Link" && !vlak && d.Get("AP") == null)
                        Waarschuw("pdfa_annot_appearance", "Een annotatie ({0}) heeft geen weergave.", sub);
                }
                if (d.NameValue("Type") == "ExtGState")
                {
                    d.Remove("TR");
                    if (d.Get("TR2") != null) d.Set("TR2", new PdfName("Default"));
                }
                if (s == null) continue;
                // After re-encoding, Length is set from the new raw bytes so the stored length
                // matches.
                if (BevatFilter(d, "LZWDecode") || BevatFilter(d, "LZW") || Filters.BevatBrotli(d, _doc.Resolve))
                {
                    s.Raw = Filters.TranscodeerBrotli(d, s.Raw, _doc.Resolve);
                    d.Set("Length", new PdfNumber(s.Raw.Length));
                    streams++;
                }
                // External-file stream keys are removed from every stream, not only converted
                // ones.
                foreach (string k in new[] { "F", "FFilter", "FDecodeParms" }) d.Remove(k);
                if (sub == "Image" || sub == "Form")
                {
                    var ip = _doc.Resolve(d.Get("Interpolate")) as PdfBool;
                    // Counted once per object even when several of these entries change.
                    if ((ip != null && ip.Value) || d.Get("Alternates") != null || d.Get("OPI") != null) beelden++;
                    if (ip != null && ip.Value) d.Set("Interpolate", PdfBool.False);
                    d.Remove("Alternates");
                    d.Remove("OPI");
                }
            }
            PdfDict acro = _doc.ResolveDict(cat.Get("AcroForm"));
            if (acro != null)
            {
                if (acro.Get("XFA") != null) { acro.Remove("XFA"); _r.Wijzigingen.Add("XFA-formulier verwijderd"); }
                var na = _doc.Resolve(acro.Get("NeedAppearances")) as PdfBool;
                if (na != null && na.Value) { acro.Remove("NeedAppearances"); Waarschuw("pdfa_need_appearances", "De formuliervelden worden niet meer door de lezer opnieuw opgebouwd."); }
            }
            PdfDict oc = _doc.ResolveDict(cat.Get("OCProperties"));
            if (oc != null)
            {
                var configs = new List<PdfDict> { _doc.ResolveDict(oc.Get("D")) };
                var extra = _doc.Resolve(oc.Get("Configs")) as PdfArray;
                if (extra != null) foreach (PdfObject c in extra.Items) configs.Add(_doc.ResolveDict(c));
                int i = 0;
                foreach (PdfDict c in configs)
                {
                    if (c == null) continue;
                    // Only unnamed configurations are numbered, so they become "Laag 1", "Laag 2"
                    // in order; a null default D is skipped.
                    if (c.Get("Name") == null) c.Set("Name", new PdfString("Laag " + ++i));
                    c.Remove("AS");
                }
            }
            if (acties > 0) _r.Wijzigingen.Add(acties + " niet toegestane actie(s) of script(s) verwijderd");
            if (weg > 0) _r.Wijzigingen.Add(weg + " niet toegestane annotatie(s) (3D, geluid, film) verwijderd");
            if (vlaggen > 0) _r.Wijzigingen.Add(vlaggen + " annotatie(s) zichtbaar en afdrukbaar gemaakt");
            if (streams > 0) _r.Wijzigingen.Add(streams + " stream(s) met LZW of Brotli opnieuw met Flate gecomprimeerd");
            if (beelden > 0) _r.Wijzigingen.Add(beelden + " afbeelding(en) zonder interpolatie of alternatieven");
        }

        private bool BevatFilter(PdfDict d, string naam)
        {
            PdfObject f = _doc.Resolve(d.Get("Filter"));
            if (f is PdfName) return ((PdfName)f).Value == naam;
            if (f is PdfArray) foreach (PdfObject e in ((PdfArray)f).Items) if (BevatNaam(_doc.Resolve(e), naam, 0)) return true;
            return false;
        }

        private static bool Toegestaan(string benoemd)
        {
            return benoemd == "NextPage" || benoemd == "PrevPage" || benoemd == "FirstPage" || benoemd == "LastPage";
        }

        // ================= kleur =================

        private void Kleur()
        {
            PdfDict cat = _doc.Catalog;
            int n = 0;
            var intents = _doc.Resolve(cat.Get("OutputIntents")) as PdfArray;
            if (intents != null)
                foreach (PdfObject i in intents.Items)
                {
                    PdfDict oi = _doc.ResolveDict(i);
                    // Only GTS_PDFA1 intents with a profile stream count. The first wins, and its
                    // N is the profile's component count.
                    PdfStream p = oi != null && oi.NameValue("S") == "GTS_PDFA1" ? _doc.Resolve(oi.Get("DestOutputProfile")) as PdfStream : null;
                    if (p != null) { n = p.Dict.IntValue("N", 0); break; }
                }
            // Also reached when that profile lacks N. The new array then replaces the whole
            // OutputIntents entry.
            if (n == 0)
            {
                var oi = new PdfDict();
                oi.Set("Type", new PdfName("OutputIntent"));
                oi.Set("S", new PdfName("GTS_PDFA1"));
                oi.Set("OutputConditionIdentifier", new PdfString("sRGB IEC61966-2.1"));
                oi.Set("Info", new PdfString("sRGB IEC61966-2.1"));
                oi.Set("DestOutputProfile", Profiel(IngebouwdeBronnen.SrgbProfiel(), 3));
                cat.Set("OutputIntents", new PdfArray(new PdfRef(_doc.AddObject(oi), 0)));
                n = 3;
                _r.Wijzigingen.Add("OutputIntent (sRGB) toegevoegd");
            }
            // Een apparaatkleurruimte die niet bij het profiel van de OutputIntent past, krijgt een eigen profiel.
            string ruimte = n == 3 ? "DeviceCMYK" : n == 4 ? "DeviceRGB" : null;
            if (ruimte == null || !Gebruikt(ruimte)) return;
            string sleutel = n == 3 ? "DefaultCMYK" : "DefaultRGB";
            var eigenaars = new List<KeyValuePair<PdfDict, PdfObject>>();
            foreach (PdfPage p in _doc.Pages) eigenaars.Add(new KeyValuePair<PdfDict, PdfObject>(p.Dict, p.Resources));
            foreach (PdfObject o in _doc.Objects.Values)
            {
                PdfStream s = o as PdfStream;
                if (s != null && s.Dict.NameValue("Subtype") == "Form") eigenaars.Add(new KeyValuePair<PdfDict, PdfObject>(s.Dict, s.Dict.Get("Resources")));
            }
            PdfArray standaard = null;
            var gedaan = new HashSet<PdfDict>();
            int gezet = 0;
            foreach (var e in eigenaars)
            {
                PdfDict res = _doc.ResolveDict(e.Value);
                // An owner without resources gets a fresh dictionary so the default can be
                // attached.
                if (res == null) { res = new PdfDict(); e.Key.Set("Resources", res); }
                // Shared resource dictionaries are handled once.
                if (!gedaan.Add(res)) continue;
                PdfDict cs = _doc.ResolveDict(res.Get("ColorSpace"));
                if (cs == null) { cs = new PdfDict(); res.Set("ColorSpace", cs); }
                // An existing default space is left as it is.
                if (cs.Get(sleutel) != null) continue;
                // One ICCBased array is shared by all owners and created only on first need, so at
                // most one extra profile stream is added.
                standaard = standaard ?? new PdfArray(new PdfName("ICCBased"),
                    n == 3 ? Profiel(IngebouwdeBronnen.CmykProfiel(), 4) : Profiel(IngebouwdeBronnen.SrgbProfiel(), 3));
                cs.Set(sleutel, standaard);
                gezet++;
            }
            if (gezet > 0) _r.Wijzigingen.Add(ruimte + " gekoppeld aan een ICC-profiel (" + sleutel + ")");
        }

        private PdfRef Profiel(byte[] icc, int n)
        {
            var d = new PdfDict();
            d.Set("N", new PdfNumber(n));
            return new PdfRef(_doc.AddObject(PdfStream.FromPlain(d, icc, true)), 0);
        }

        /// <summary>Komt de apparaatkleurruimte voor: als naam in een object, of als operator (k/K of rg/RG) in een inhoud.</summary>
        private bool Gebruikt(string ruimte)
        {
            string kort = ruimte == "DeviceCMYK" ? "k" : "rg", lang = ruimte == "DeviceCMYK" ? "K" : "RG";
            var inhoud = new List<byte[]>();
            foreach (PdfPage p in _doc.Pages) inhoud.Add(_doc.PageContentBytes(p.Dict));
            foreach (PdfObject o in _doc.Objects.Values)
            {
                PdfStream s = o as PdfStream;
                if (s != null && (s.Dict.NameValue("Subtype") == "Form" || s.Dict.Get("PatternType") != null))
                    try { inhoud.Add(s.GetDecoded(_doc.Resolve)); } catch (Exception) { }
                // A matching name anywhere in an object, up to the depth limit of BevatNaam,
                // already counts as use.
                if (BevatNaam(s != null ? s.Dict : o, ruimte, 0)) return true;
            }
            foreach (byte[] b in inhoud)
                foreach (CsToken t in ContentTokenizer.Tokenize(b))
                    if ((t.Type == CsToken.Kind.Operator && (t.Text == kort || t.Text == lang))
                        || (t.Type == CsToken.Kind.Name && (t.Text == ruimte || t.Text == "/" + ruimte)))
                        return true;
            return false;
        }

        private static bool BevatNaam(PdfObject o, string naam, int diepte)
        {
            // Names nested deeper than eight levels are not seen.
            if (diepte > 8) return false;
            if (o is PdfName) return ((PdfName)o).Value == naam;
            if (o is PdfArray) { foreach (PdfObject e in ((PdfArray)o).Items) if (BevatNaam(e, naam, diepte + 1)) return true; }
            if (o is PdfDict) { foreach (PdfObject e in ((PdfDict)o).Items.Values) if (BevatNaam(e, naam, diepte + 1)) return true; }
            return false;
        }

        // ================= metadata =================

        private void Metadata()
        {
            PdfDict info = _doc.EnsureInfo();
            _doc.StempelProducent();                           // zoals bij opslaan, zodat XMP en info gelijk blijven
            DateTimeOffset nu = DateTimeOffset.Now;
            DateTimeOffset gemaakt;
            var cd = _doc.Resolve(info.Get("CreationDate")) as PdfString;
            // A CreationDate that parses is kept. Otherwise it is set to now, so info and XMP
            // CreateDate agree.
            if (cd == null || !LeesDatum(cd.Text, out gemaakt)) { gemaakt = nu; info.Set("CreationDate", new PdfString(PdfDatum(nu))); }
            // ModDate, ModifyDate and MetadataDate all come from the same nu, so info and XMP
            // match.
            info.Set("ModDate", new PdfString(PdfDatum(nu)));
            // Trapped has no counterpart in the XMP written below.
            info.Remove("Trapped");

            var x = new StringBuilder();
            x.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
            x.Append("<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
            x.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n");
            x.Append("<pdfaid:part>").Append(_r.Part).Append("</pdfaid:part>\n<pdfaid:conformance>").Append(_r.Conformance).Append("</pdfaid:conformance>\n</rdf:Description>\n");
            x.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n<dc:format>application/pdf</dc:format>\n");
            string t;
            if ((t = InfoTekst(info, "Title")) != null) x.Append("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(t).Append("</rdf:li></rdf:Alt></dc:title>\n");
            if ((t = InfoTekst(info, "Author")) != null) x.Append("<dc:creator><rdf:Seq><rdf:li>").Append(t).Append("</rdf:li></rdf:Seq></dc:creator>\n");
            if ((t = InfoTekst(info, "Subject")) != null) x.Append("<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(t).Append("</rdf:li></rdf:Alt></dc:description>\n");
            x.Append("</rdf:Description>\n<rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">\n");
            x.Append("<xmp:CreateDate>").Append(XmpDatum(gemaakt)).Append("</xmp:CreateDate>\n");
            x.Append("<xmp:ModifyDate>").Append(XmpDatum(nu)).Append("</xmp:ModifyDate>\n<xmp:MetadataDate>").Append(XmpDatum(nu)).Append("</xmp:MetadataDate>\n");
            if ((t = InfoTekst(info, "Creator")) != null) x.Append("<xmp:CreatorTool>").Append(t).Append("</xmp:CreatorTool>\n");
            x.Append("</rdf:Description>\n<rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n");
            if ((t = InfoTekst(info, "Producer")) != null) x.Append("<pdf:Producer>").Append(t).Append("</pdf:Producer>\n");
            if ((t = InfoTekst(info, "Keywords")) != null) x.Append("<pdf:Keywords>").Append(t).Append("</pdf:Keywords>\n");
            x.Append("</rdf:Description>\n</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");

            var md = new PdfDict();
            md.Set("Type", new PdfName("Metadata"));
            md.Set("Subtype", new PdfName("XML"));
            PdfStream stroom = PdfStream.FromPlain(md, Encoding.UTF8.GetBytes(x.ToString()), false);
            PdfDict cat = _doc.Catalog;
            PdfRef oud = cat.Get("Metadata") as PdfRef;
            // An existing metadata object is replaced under its own number, so other references to
            // it stay valid.
            if (oud != null && _doc.Objects.ContainsKey(oud.Num)) _doc.Objects[oud.Num] = stroom;
            else cat.Set("Metadata", new PdfRef(_doc.AddObject(stroom), 0));
            _r.Wijzigingen.Add("XMP-metadata geschreven (PDF/A-" + _r.Part + _r.Conformance + ")");
        }

        private string InfoTekst(PdfDict info, string sleutel)
        {
            var s = _doc.Resolve(info.Get(sleutel)) as PdfString;
            // Text is XML-escaped because it is inserted into the XMP as is; empty values are
            // omitted.
            return s != null && s.Text.Length > 0 ? SecurityElement.Escape(s.Text) : null;
        }

        private static string PdfDatum(DateTimeOffset t)
        {
            TimeSpan o = t.Offset;
            // An offset of -03:30 gives "-03'30'"; the sign is taken from the offset and both
            // parts are made positive.
            return "D:" + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + (o < TimeSpan.Zero ? "-" : "+")
                + Math.Abs(o.Hours).ToString("D2") + "'" + Math.Abs(o.Minutes).ToString("D2") + "'";
        }

        private static string XmpDatum(DateTimeOffset t)
        {
            // "zzz" writes the offset as, for example, "+02:00".
            return t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + t.ToString("zzz", CultureInfo.InvariantCulture);
        }

        private static bool LeesDatum(string s, out DateTimeOffset t)
        {
            t = default(DateTimeOffset);
            var m = System.Text.RegularExpressions.Regex.Match(s ?? "",
                @"^(?:D:)?(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(?:([Zz])|([+-])(\d{2})'?(\d{2})?'?)?");
            if (!m.Success) return false;
            Func<int, int, int> deel = (i, d) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : d;
            TimeSpan off = m.Groups[8].Success
                ? TimeSpan.FromMinutes((m.Groups[8].Value == "-" ? -1 : 1) * (deel(9, 0) * 60 + deel(10, 0)))
                : TimeSpan.Zero;
            // Out-of-range parts such as month 13, or an offset beyond 14 hours, throw, and the
            // date then counts as unreadable.
            try { t = new DateTimeOffset(deel(1, 1), deel(2, 1), deel(3, 1), deel(4, 0), deel(5, 0), deel(6, 0), off); return true; }
            catch (ArgumentException) { return false; }
        }
    }
}
