/*
 * Finds the TrueType font programs (FontFile2 streams) used by CIDFontType2 fonts that map CIDs to
 * glyphs by identity, and parses each one into its tables, glyphs and metrics. It groups the
 * programs by a key built from the glyph count and fields of the head table, and places each
 * program in the first list whose members all fit with it. It rebuilds each list as a single sfnt
 * and points every descriptor at that new stream, but only when the stream's compressed size is
 * below the combined size of the originals. Old streams that nothing refers to any more are then
 * deleted, and a Type 1 pass runs afterwards on the same result. A thread-static flag, set for
 * each call, decides whether hinting is removed while merging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Deelt de TrueType-fontprogramma's die een document meermaals meelevert.
    /// Programma's die onderling passen worden samengevoegd tot één, dat alleen
    /// in de plaats komt als het kleiner is.
    /// </summary>
    public static class FontCompactie
    {
        /// <summary>
        /// Of de hinting weg moet. Wordt per aanroep gezet door
        /// Compacteer(doc, zonderHinting).
        /// </summary>
        [ThreadStatic] private static bool _zonderHinting;

        /// <summary>
        /// Counters filled by CompacteerCid and then handed to Type1Compactie.Compacteer. The byte
        /// counts are raw stream lengths, meaning the stored and possibly compressed size, not the
        /// decoded size.
        /// </summary>
        public sealed class Resultaat
        {
            public int Descriptors;
            public int ProgrammasVoor;
            public int ProgrammasNa;
            public long BytesVoor;
            public long BytesNa;

            /// <summary>
            /// For example: "3 fontbeschrijving(en), 2 -&gt; 1 fontprogramma('s), 58000 -&gt; 31000
            /// bytes".
            /// </summary>
            public override string ToString()
            {
                return Descriptors + " fontbeschrijving(en), " +
                       ProgrammasVoor + " -> " + ProgrammasNa + " fontprogramma('s), " +
                       BytesVoor + " -> " + BytesNa + " bytes";
            }
        }

        /// <summary>
        /// Compacteert de fontprogramma's: eerst de TrueType-programma's van
        /// CID-fonts, daarna de Type 1-programma's.
        /// </summary>
        public static Resultaat Compacteer(PdfDocument doc)
        {
            // The default keeps hinting: instructions and the fpgm, prep and cvt tables stay in
            // merged programs.
            return Compacteer(doc, false);
        }

        public static Resultaat Compacteer(PdfDocument doc, bool zonderHinting)
        {
            // The flag is thread-static, so concurrent calls on other threads keep their own
            // value. The finally resets it, so a later call on the same thread starts without
            // stripping even if this one throws.
            _zonderHinting = zonderHinting;
            try { return CompacteerIntern(doc); }
            finally { _zonderHinting = false; }
        }

        private static Resultaat CompacteerIntern(PdfDocument doc)
        {
            // Exceptions from the CID pass propagate to the caller. Only the Type 1 pass below is
            // wrapped, and it adds to the same Resultaat.
            var res = CompacteerCid(doc);
            try { Type1Compactie.Compacteer(doc, res); }
            // Nooit breken, dit is een optimalisatie.
            catch (Exception) { }
            return res;
        }

        private static Resultaat CompacteerCid(PdfDocument doc)
        {
            var res = new Resultaat();

            // De FontFile2-programma's van CIDFontType2-fonts, en de fontbeschrijvingen waaraan zij hangen.
            var per = new Dictionary<int, List<PdfDict>>();
            // Reference equality means each object instance is visited once, which also ends
            // cycles through shared dictionaries.
            var bezocht = new HashSet<PdfObject>(ReferentieGelijkheid.Instantie);
            foreach (var o in new List<PdfObject>(doc.Objects.Values))
                Zoek(doc, o, bezocht, per);
            // With no candidates, the result has all counters at zero.
            if (per.Count == 0) return res;

            // Gegroepeerd op een sleutel uit het aantal glyphs en de head-tabel,
            // en per sleutel in lijsten van programma's die onderling passen.
            var groepen = new Dictionary<string, List<List<Programma>>>(StringComparer.Ordinal);
            // Alle lijsten, in volgorde van aanmaak.
            var lijsten = new List<List<Programma>>();

            // The key is the object number of a FontFile2 stream; the value is the list of font
            // descriptors that point to it.
            foreach (var kv in per)
            {
                PdfStream s;
                // Numbers that are missing, or that name a non-stream object, are skipped and not
                // counted in any total.
                if (!doc.Objects.TryGetValue(kv.Key, out PdfObject obj) || (s = obj as PdfStream) == null) continue;
                // Programs that Lees rejects (unreadable, not TrueType, tables missing or out of
                // range) are skipped and left out of the counts.
                var prog = Programma.Lees(s, doc, kv.Key);
                if (prog == null) continue;
                prog.Descriptors = kv.Value;

                if (!groepen.TryGetValue(prog.Sleutel, out List<List<Programma>> groep))
                    groepen[prog.Sleutel] = groep = new List<List<Programma>>();

                // First fit: the program joins the first list in its key group where it fits every
                // member, checked pairwise. If A and B fit but C conflicts with A, C starts a new
                // list even when it fits B.
                var passend = groep.Find(delen => delen.TrueForAll(p => p.Past(prog)));
                if (passend == null)
                {
                    passend = new List<Programma>();
                    groep.Add(passend);
                    // lijsten keeps the order in which lists were created, so merging does not
                    // depend on the iteration order of groepen.
                    lijsten.Add(passend);
                }
                passend.Add(prog);
                res.ProgrammasVoor++;
                res.BytesVoor += s.Raw.Length;
                res.Descriptors += kv.Value.Count;
            }

            // Elke lijst samenvoegen tot één programma; alleen vervangen als dat kleiner is.
            var verlaten = new HashSet<int>();
            foreach (var delen in lijsten)
            {
                // Single-program lists are rebuilt as well. The rebuilt font keeps only the Houden
                // tables and may replace the original when that makes it smaller.
                var nieuw = Samenvoegen(delen);
                long vorig = 0;
                foreach (var p in delen) vorig += p.Stroom.Raw.Length;

                // A failed merge leaves the originals in place, and they count unchanged in the Na
                // totals.
                if (nieuw == null)
                {
                    res.ProgrammasNa += delen.Count;
                    res.BytesNa += vorig;
                    continue;
                }

                // The new stream dictionary holds only Length1, the uncompressed sfnt length. No
                // other entries from the original streams are carried over.
                var schoon = new PdfDict();
                schoon.Set("Length1", new PdfNumber(nieuw.Length));

                // Het samengevoegde programma, gecomprimeerd.
                var vnieuw = PdfStream.FromPlain(schoon, nieuw, true);
                // Replacement needs a strict gain. For originals of 30000 + 28000 = 58000 raw
                // bytes, a merged stream of 31000 replaces them; 58000 or more keeps them.
                if (vnieuw.Raw.Length >= vorig)
                {
                    res.ProgrammasNa += delen.Count;
                    res.BytesNa += vorig;
                    continue;
                }

                // The merged stream gets a new object number. Every descriptor of every member is
                // repointed to it with generation 0.
                var nr = doc.AddObject(vnieuw);
                foreach (var p in delen)
                {
                    foreach (var d in p.Descriptors) d.Set("FontFile2", new PdfRef(nr, 0));
                    // A program is only marked as abandoned here; deletion below still depends on
                    // whether other references exist.
                    verlaten.Add(p.Nummer);
                }
                res.ProgrammasNa++;
                res.BytesNa += vnieuw.Raw.Length;
            }

            // De verlaten programma's waarnaar niets meer verwijst, weg.
            if (verlaten.Count > 0)
            {
                // All objects and the trailer are scanned for references. An abandoned number that
                // is still referenced from anywhere stays in the document.
                var benut = new HashSet<int>();
                var gezien = new HashSet<PdfObject>(ReferentieGelijkheid.Instantie);
                foreach (var o in doc.Objects.Values) Verwijzingen(o, benut, gezien);
                foreach (var o in doc.Trailer.Items.Values) Verwijzingen(o, benut, gezien);
                foreach (var n in verlaten)
                    if (!benut.Contains(n)) { doc.Objects.Remove(n); doc.Gens.Remove(n); }
            }

            return res;
        }

        // ----------------------------------------------------------------
        // Zoeken
        // ----------------------------------------------------------------

        private static void Zoek(PdfDocument doc, PdfObject o, HashSet<PdfObject> bezocht, Dictionary<int, List<PdfDict>> uit)
        {
            // References are not followed here. The caller already walks every object in
            // doc.Objects, so indirect objects are reached that way.
            if (o == null || o is PdfRef) return;
            if (!bezocht.Add(o)) return;
            PdfStream s;
            // For a stream, only its dictionary is searched; the data is not.
            if ((s = o as PdfStream) != null) { Zoek(doc, s.Dict, bezocht, uit); return; }
            PdfArray a;
            if ((a = o as PdfArray) != null)
            {
                foreach (var x in a.Items) Zoek(doc, x, bezocht, uit);
                return;
            }
            PdfDict d;
            if ((d = o as PdfDict) == null) return;

            if (d.NameValue("Subtype") == "CIDFontType2")
            {
                // Qualifies only when CIDToGIDMap is absent, null or the name Identity. A map
                // stream or any other name excludes the font.
                var cid = doc.Resolve(d.Get("CIDToGIDMap"));

                // Alleen bij een identieke afbeelding van CID op glyph.
                var ident = cid == null || cid is PdfNull
                         || cid is PdfName n && n.Value == "Identity";
                var desc = doc.ResolveDict(d.Get("FontDescriptor"));
                // FontFile2 must be an indirect reference. A direct value, or a missing
                // descriptor, leaves the font out.
                var ff = desc == null ? null : desc.Get("FontFile2") as PdfRef;
                if (ident && ff != null)
                {
                    if (!uit.TryGetValue(ff.Num, out List<PdfDict> lijst))
                        uit[ff.Num] = lijst = new List<PdfDict>();
                    if (!lijst.Contains(desc)) lijst.Add(desc);
                }
            }

            // The search continues into the dictionary's values even after a match, so nested
            // fonts are found too.
            foreach (var x in d.Items.Values) Zoek(doc, x, bezocht, uit);
        }

        // Verzamelt de objectnummers waarnaar vanuit o verwezen wordt.
        private static void Verwijzingen(PdfObject o, HashSet<int> uit, HashSet<PdfObject> gezien)
        {
            // Collects reference numbers without resolving them. gezien keeps a shared or cyclic
            // structure from being walked twice.
            if (o == null) return;
            PdfRef r;
            if ((r = o as PdfRef) != null) { uit.Add(r.Num); return; }
            if (!gezien.Add(o)) return;
            PdfStream s;
            if ((s = o as PdfStream) != null) { Verwijzingen(s.Dict, uit, gezien); return; }
            PdfArray a;
            if ((a = o as PdfArray) != null) { foreach (var x in a.Items) Verwijzingen(x, uit, gezien); return; }
            PdfDict d;
            if ((d = o as PdfDict) != null)
                foreach (var x in d.Items.Values) Verwijzingen(x, uit, gezien);
        }

        // ----------------------------------------------------------------
        // Samenvoegen
        // ----------------------------------------------------------------

        // De tabellen die in het samengevoegde programma blijven.
        private static readonly string[] Houden = { "OS/2", "cvt ", "fpgm", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "prep" };

        /// <summary>
        /// Parsed view of one font program. Glyphs holds the glyf slice of each glyph index, or
        /// null for empty ones. Adv and Lsb are expanded to one entry per glyph, and Sleutel is the
        /// grouping key.
        /// </summary>
        private sealed class Programma
        {
            public int Nummer;
            public PdfStream Stroom;
            public List<PdfDict> Descriptors;
            public Dictionary<string, byte[]> Tabellen;
            public byte[][] Glyphs;
            public int[] Adv, Lsb;
            public string Sleutel;

            /// <summary>
            /// Of ander met dit programma samen kan: evenveel glyphs, en waar
            /// beide een glyph hebben is die gelijk, met dezelfde breedte.
            /// </summary>
            public bool Past(Programma ander)
            {
                // Different glyph counts never fit. A null glyph on either side acts as a
                // wildcard. Only advance widths are compared, not left side bearings.
                if (ander.Glyphs.Length != Glyphs.Length) return false;
                for (int i = 0; i < Glyphs.Length; i++)
                {
                    var g = Glyphs[i];
                    var o = ander.Glyphs[i];
                    if (g != null && o != null)
                    {
                        if (g.Length != o.Length || Adv[i] != ander.Adv[i]) return false;
                        for (int j = 0; j < g.Length; j++)
                            if (g[j] != o[j]) return false;
                    }
                }
                return true;
            }

            public static Programma Lees(PdfStream s, PdfDocument doc, int nummer)
            {
                try
                {
                    // Decoded through the stream filters, with indirect filter parameters resolved
                    // through doc.Resolve.
                    var b = s.GetDecoded(doc.Resolve);
                    if (b.Length < 12) return null;

                    var mv = U32(b, 0);
                    // Only the TrueType sfnt version or the 'true' tag is accepted; any other
                    // version tag returns null.
                    if (mv != 0x00010000 && mv != 0x74727565) return null; // sfnt, TrueType

                    int n = U16(b, 4);
                    var tabellen = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    for (int i = 0; i < n; i++)
                    {
                        // Each 16-byte directory entry after the 12-byte header holds tag,
                        // checksum, offset and length. The stored checksums are ignored. Reading
                        // past the buffer throws, and the catch turns that into null.
                        int e = 12 + i * 16;
                        string naam = Encoding.ASCII.GetString(b, e, 4);
                        int o = (int)U32(b, e + 8), l = (int)U32(b, e + 12);
                        if (o < 0 || l < 0 || o + l > b.Length) return null;
                        var t = new byte[l];
                        Buffer.BlockCopy(b, o, t, 0, l);
                        tabellen[naam] = t;
                    }

                    foreach (var k in new[] { "head", "hhea", "maxp", "hmtx", "loca", "glyf" })
                        if (!tabellen.ContainsKey(k)) return null;

                    var head = tabellen["head"];
                    var maxp = tabellen["maxp"];
                    var loca = tabellen["loca"];
                    var glyf = tabellen["glyf"];
                    // head must reach indexToLocFormat at offset 50, and maxp must reach numGlyphs
                    // at offset 4.
                    if (head.Length < 54 || maxp.Length < 6) return null;

                    int glyfen = U16(maxp, 4);
                    // indexToLocFormat 1 means 32-bit loca offsets. Otherwise the offsets are
                    // 16-bit values stored halved, hence the * 2 below.
                    bool lang = S16(head, 50) == 1;
                    int z = lang ? 4 : 2;
                    // loca needs numGlyphs + 1 entries, because each glyph ends where the next one
                    // starts.
                    if (loca.Length < (glyfen + 1) * z) return null;

                    var glyphs = new byte[glyfen][];
                    for (int i = 0; i < glyfen; i++)
                    {
                        long a = lang ? U32(loca, i * 4) : U16(loca, i * 2) * 2L;
                        long e = lang ? U32(loca, (i + 1) * 4) : U16(loca, (i + 1) * 2) * 2L;
                        // Empty or out-of-range glyphs stay null. For example, loca entries 100
                        // and 100 give an empty glyph.
                        if (e <= a || e > glyf.Length) continue;
                        var g = new byte[e - a];
                        Buffer.BlockCopy(glyf, (int)a, g, 0, g.Length);
                        glyphs[i] = g;
                    }

                    var hmtx = tabellen["hmtx"];
                    var hhea = tabellen["hhea"];
                    // numberOfHMetrics sits at hhea offset 34. If it is zero or hmtx is too short
                    // for its pairs, the program is rejected.
                    int sham = hhea.Length >= 36 ? U16(hhea, 34) : 0;
                    if (sham == 0 || hmtx.Length < sham * 4) return null;
                    var adv = new int[glyfen];
                    var lsb = new int[glyfen];
                    int laatste = 0;
                    // Glyphs past the last full pair reuse the last advance and read their bearing
                    // from the trailing array, or 0 if it is too short. With sham = 3, glyph 5
                    // takes glyph 2's advance and its bearing from hmtx offset 16.
                    for (int i = 0; i < glyfen; i++)
                    {
                        if (i < sham)
                        {
                            laatste = U16(hmtx, i * 4);
                            lsb[i] = S16(hmtx, i * 4 + 2);
                        }
                        else
                        {
                            int o = sham * 4 + (i - sham) * 2;
                            lsb[i] = o + 1 < hmtx.Length ? S16(hmtx, o) : 0;
                        }
                        adv[i] = laatste;
                    }

                    // The key combines the glyph count, unitsPerEm (head offset 18), the created
                    // timestamp (offset 20, 8 bytes) and the bounding box (offset 36, 8 bytes).
                    return new Programma
                    {
                        Nummer = nummer,
                        Stroom = s,
                        Tabellen = tabellen,
                        Glyphs = glyphs,
                        Adv = adv,
                        Lsb = lsb,
                        Sleutel = glyfen + "|" + U16(head, 18) + "|" + BitConverter.ToString(head, 20, 8) + "|" + BitConverter.ToString(head, 36, 8),
                    };
                }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Maakt één programma van de lijst, glyph voor glyph: per glyph het
        /// eerste programma dat hem heeft, met diens breedte en linkerrand.
        /// Zonder hinting gaan ook de instructies eruit. Null als het niet lukt.
        /// </summary>
        private static byte[] Samenvoegen(List<Programma> groep)
        {
            try
            {
                // Tables that are not rebuilt are copied from the first program of the list.
                var eerste = groep[0];
                int n = eerste.Glyphs.Length;

                var glyphs = new byte[n][];
                // hmtx: breedte en linkerrand per glyph.
                var metrisch = new byte[n * 4];

                for (int i = 0; i < n; i++)
                {
                    Programma bron = null;
                    // Each glyph comes from the first member with a non-empty glyph at that index.
                    // Past guarantees all such members hold identical bytes and advances.
                    foreach (var p in groep)
                        if (p.Glyphs[i] != null && p.Glyphs[i].Length != 0)
                        { glyphs[i] = p.Glyphs[i]; bron = p; break; }
                    // For an empty glyph, the metrics come from the first member with a positive
                    // advance, or else from the first member.
                    if (bron == null)
                        // Anders het eerste met een breedte.
                        foreach (var p in groep)
                            if (p.Adv[i] > 0) { bron = p; break; }
                    if (bron == null) bron = eerste;

                    // Every glyph gets its own advance and bearing pair, which is why
                    // numberOfHMetrics is later set to n. A negative bearing is written as its low
                    // 16 bits.
                    W16(metrisch, i * 4, bron.Adv[i]);
                    W16(metrisch, i * 4 + 2, bron.Lsb[i]);

                    if (_zonderHinting && glyphs[i] != null)
                        glyphs[i] = ZonderInstructies(glyphs[i]);
                }

                // loca in het lange formaat, glyphs op vier bytes uitgelijnd.
                var locs = new MemoryStream();
                // loca is written in the long format with n + 1 offsets. A null glyph gets the
                // same offset as the next glyph, giving it zero length.
                var loca = new byte[(n + 1) * 4];
                for (int i = 0; i < n; i++)
                {
                    W32(loca, i * 4, (uint)locs.Length);
                    if (glyphs[i] != null)
                    {
                        locs.Write(glyphs[i], 0, glyphs[i].Length);
                        while (locs.Length % 4 != 0) locs.WriteByte(0);
                    }
                }
                W32(loca, n * 4, (uint)locs.Length);
                // If every glyph is empty, there is nothing to merge and the caller keeps the
                // originals.
                if (locs.Length == 0) return null;

                // Tabellen in het sfnt, alfabetisch op label.
                var tabellen = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (var k in Houden)
                {
                    // When stripping hinting, the tables used by instructions are left out.
                    if (_zonderHinting && (k == "fpgm" || k == "prep" || k == "cvt ")) continue;
                    if (k == "glyf") tabellen[k] = locs.ToArray();
                    else if (k == "loca") tabellen[k] = loca;
                    else if (k == "hmtx") tabellen[k] = metrisch;
                    else
                    {
                        // Cloned so that the head and hhea edits below do not alter the first
                        // program's parsed bytes. An optional table that is absent, such as OS/2,
                        // is simply omitted.
                        if (eerste.Tabellen.TryGetValue(k, out byte[] t)) tabellen[k] = (byte[])t.Clone();
                    }
                }

                var head = tabellen["head"];
                // Must match the long loca built above.
                head[50] = 0; head[51] = 1;                 // indexToLocFormat: lang
                head[8] = head[9] = head[10] = head[11] = 0; // checkSumAdjustment
                var hhea = tabellen["hhea"];
                // Matches the n full pairs written into metrisch.
                W16(hhea, 34, n);                           // numberOfHMetrics

                return SchrijfSfnt(tabellen);
            }
            catch (Exception) { return null; }
        }

        internal static byte[] SchrijfSfnt(SortedDictionary<string, byte[]> tabellen)
        {
            // Zeroed before any checksum is taken, because the file checksum below is computed
            // with this field at zero.
            var head = tabellen["head"];
            head[8] = head[9] = head[10] = head[11] = 0; // checkSumAdjustment

            // searchRange, entrySelector and rangeShift as the sfnt header defines them. For 9
            // tables: se = 3, ss = 128, and rangeShift = 144 - 128 = 16.
            int t = tabellen.Count, se = 0;
            while ((1 << (se + 1)) <= t) se++;
            int ss = (1 << se) * 16;

            int kop = 12 + t * 16, o = kop;
            // Each table is padded to a multiple of 4 bytes; a 53-byte table takes 56.
            foreach (var tab in tabellen.Values) o += (tab.Length + 3) & ~3;

            var bron = new byte[o];
            W32(bron, 0, 0x00010000); // TrueType
            W16(bron, 4, t);
            W16(bron, 6, ss);
            W16(bron, 8, se);
            W16(bron, 10, t * 16 - ss);

            int pad = kop;
            int teller = 0;
            int hkOffset = -1;
            // The ordinal SortedDictionary yields tags in ascending byte order, as the directory
            // requires. "OS/2" therefore comes before the lowercase tags.
            foreach (var kv in tabellen)
            {
                int e = 12 + teller * 16;
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(kv.Key), 0, bron, e, 4);
                // The checksum covers the unpadded length. Checksum pads the last word with zeros,
                // so the result equals that of the padded table.
                W32(bron, e + 4, Checksum(kv.Value, 0, kv.Value.Length));
                W32(bron, e + 8, (uint)pad);
                W32(bron, e + 12, (uint)kv.Value.Length);
                Buffer.BlockCopy(kv.Value, 0, bron, pad, kv.Value.Length);
                if (kv.Key == "head") hkOffset = pad;
                pad += (kv.Value.Length + 3) & ~3;
                teller++;
            }

            // checkSumAdjustment is 0xB1B0AFBA minus the whole-file sum, with uint wrap-around.
            // head is always present, so hkOffset is set.
            uint somhele = Checksum(bron, 0, bron.Length);
            W32(bron, hkOffset + 8, 0xB1B0AFBA - somhele);
            return bron;
        }

        /// <summary>
        /// Haalt de instructies uit een glyph. Bij een enkelvoudige glyph valt
        /// het instructieblok weg en wordt de lengte nul; bij een samengestelde
        /// glyph gaan de instructies na de laatste component eraf en gaat de
        /// vlag voor instructies uit.
        /// </summary>
        private static byte[] ZonderInstructies(byte[] g)
        {
            try
            {
                // Anything shorter than the 10-byte glyph header (contour count and bounding box)
                // is returned unchanged.
                if (g.Length < 10) return g;
                int n = S16(g, 0);

                // Simple glyph: after the n endPts words comes instructionLength. The new array
                // keeps the 2-byte length field, which stays zero in the fresh array. Example n =
                // 2, lengte = 20, 100 bytes: instr = 14, result 80 bytes, and the copy resumes
                // from byte 36.
                if (n > 0)
                {
                    int instr = 10 + n * 2;
                    if (instr + 2 > g.Length) return g;
                    int lengte = U16(g, instr);
                    if (lengte == 0 || instr + 2 + lengte > g.Length) return g;
                    var nieuw = new byte[g.Length - lengte];
                    Buffer.BlockCopy(g, 0, nieuw, 0, instr);
                    Buffer.BlockCopy(g, instr + 2 + lengte, nieuw, instr + 2, g.Length - instr - 2 - lengte);
                    return nieuw;
                }

                // Samengesteld: de componenten doorlopen tot de laatste.
                if (n < 0)
                {
                    // These are the composite-glyph flags: words as arguments, one scale, separate
                    // x and y scales, a 2x2 matrix, instructions present, and more components.
                    const int ARGS = 0x0001, MEET = 0x0008, SCHIET = 0x0040, MATRIX = 0x0080, INSTR = 0x0100;
                    const int MEER = 0x0020;

                    int o = 10;
                    int vlag = -1;
                    bool meer = true;
                    while (meer)
                    {
                        if (o + 4 > g.Length) return g;
                        int f = U16(g, o);
                        vlag = o;
                        // Each component record has flags and glyph index (4 bytes), arguments (4
                        // or 2 bytes) and an optional transform of 2, 4 or 8 bytes.
                        o += 4;
                        o += (f & ARGS) != 0 ? 4 : 2;
                        if ((f & MEET) != 0) o += 2;
                        else if ((f & SCHIET) != 0) o += 4;
                        else if ((f & MATRIX) != 0) o += 8;
                        meer = (f & MEER) != 0;
                    }
                    // o now points just past the last component record. Everything after it, which
                    // is the instruction block, is dropped.
                    if (o > g.Length) return g;
                    int vlaginhoud = U16(g, vlag);
                    // Only the last component's flags say whether instructions follow; without
                    // that flag the glyph is kept as is.
                    if ((vlaginhoud & INSTR) == 0) return g;

                    var nieuw = new byte[o];
                    Buffer.BlockCopy(g, 0, nieuw, 0, o);
                    // vlag holds the offset of the last record's flags, which is the only place
                    // the instruction flag is cleared.
                    W16(nieuw, vlag, vlaginhoud & ~INSTR);
                    return nieuw;
                }

                return g;
            }
            catch (Exception) { return g; }
        }

        /// <summary>
        /// Sums big-endian 32-bit words with wrap-around, treating bytes past len as zero. Bytes 01
        /// 02 03 04 05 sum to 0x01020304 + 0x05000000.
        /// </summary>
        private static uint Checksum(byte[] d, int start, int len)
        {
            uint som = 0;
            for (int i = 0; i < len; i += 4)
            {
                uint w = 0;
                for (int j = 0; j < 4; j++)
                {
                    uint w2 = w << 8;
                    int waarde;
                    if (i + j >= len)
                    {
                        waarde = 0;
                    }
                    else
                    {
                        waarde = d[start + i + j];
                    }
                    w = w2 | (uint)waarde;
                }
                som += w;
            }
            return som;
        }

        /// <summary>
        /// Big-endian readers and writers without bounds checks. An overrun throws, and the
        /// callers' catch blocks handle it.
        /// </summary>
        private static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
        private static int S16(byte[] d, int o) { int v = U16(d, o); return v >= 0x8000 ? v - 0x10000 : v; }
        private static uint U32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }
        private static void W16(byte[] d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }
        private static void W32(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }

        /// <summary>
        /// Compares object instances, so the visited sets track identity and never depend on any
        /// value equality PdfObject may define.
        /// </summary>
        private sealed class ReferentieGelijkheid : IEqualityComparer<PdfObject>
        {
            public static readonly ReferentieGelijkheid Instantie = new ReferentieGelijkheid();
            public bool Equals(PdfObject x, PdfObject y) { return ReferenceEquals(x, y); }
            public int GetHashCode(PdfObject o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }
    }
}
