/*
 * Builds a reduced TrueType font from a font file and a map whose values are glyph ids, returning
 * the rebuilt font bytes and a six-letter tag, or null whenever the input can't be handled. Maak
 * reads the table directory into a label-to-bytes map, gathers glyph 0, every mapped glyph and,
 * through Onderdelen, every component glyph reachable from them, then renumbers that set in
 * ascending order. Glyph copies single glyphs out of glyf via loca, Cmap builds a fresh character
 * map against the new numbers, and the finished tables go to FontCompactie.SchrijfSfnt for output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    internal static class FontSubset
    {
        /// <summary>
        /// Only the values of tekens serve as glyph ids for the kept set; Cmap later uses the keys
        /// as character codes. kenmerk stays null on every null return and depends only on the kept
        /// glyph numbers, so the same set always gives the same tag.
        /// </summary>
        public static byte[] Maak(byte[] ttf, IDictionary<int, int> tekens, out string kenmerk)
        {
            kenmerk = null;
            try
            {
                // Twelve bytes is the directory header; each of the n table records read below is
                // 16 bytes from offset 12, with the label first and offset and length at +8 and
                // +12.
                if (ttf == null || ttf.Length < 12)
                    return null;
                uint versie = U32(ttf, 0);
                if (versie != 0x00010000 && versie != 0x74727565)
                    return null;        // geen truetype-glyphdata (excl. CFF) → origineel
                int n = U16(ttf, 4);
                var tabellen = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                for (int i = 0; i < n; i++)
                {
                    int d = 12 + i * 16;
                    string label = Encoding.ASCII.GetString(ttf, d, 4);
                    // A table running past the end of the file rejects the whole font; a record
                    // lying beyond the data throws and lands in the catch. With duplicate labels
                    // the last one wins.
                    long offset = U32(ttf, d + 8), lengte = U32(ttf, d + 12);
                    if (offset + lengte > ttf.Length)
                        return null;
                    var blok = new byte[lengte];
                    Buffer.BlockCopy(ttf, (int)offset, blok, 0, (int)lengte);
                    tabellen[label] = blok;
                }
                foreach (string nodig in new[] { "head", "hhea", "maxp", "hmtx", "loca", "glyf" })
                    if (!tabellen.ContainsKey(nodig))
                        return null;

                byte[] head = tabellen["head"], maxp = tabellen["maxp"], loca = tabellen["loca"],
                       glyf = tabellen["glyf"], hmtx = tabellen["hmtx"], hhea = tabellen["hhea"];
                // These minimum sizes cover the fixed fields read later: head bytes 50–51, the
                // maxp glyph count at 4 and the hhea metric count at 34.
                if (head.Length < 54 || maxp.Length < 6 || hhea.Length < 36)
                    return null;
                if (tabellen.TryGetValue("OS/2", out byte[] os2) && os2.Length >= 10 && (U16(os2, 8) & 0x100) != 0)
                    return null;        // subsetten verboden door licentie

                int aantalOrigineel = U16(maxp, 4);
                // A value of 1 at head offset 50 selects 4-byte loca entries; anything else is
                // read as 2-byte entries holding half the offset, so loca must have glyph count
                // plus one entries of that width.
                bool lang = S16(head, 50) == 1;
                if (loca.Length < (aantalOrigineel + 1) * (lang ? 4 : 2))
                    return null;
                // aantalHor is the number of full advance/lsb pairs in hmtx; glyphs past it share
                // the last advance and have only a 2-byte lsb in the trailing array.
                int aantalHor = U16(hhea, 34);
                if (aantalHor == 0 || hmtx.Length < aantalHor * 4)
                    return null;

                // te behouden originele glyphen: notdef + alle gemapte + sub-glyphen
                var behouden = new SortedSet<int> { 0 };
                var todo = new Stack<int>();
                // Mapped ids outside 1..count−1 are skipped; Add returning false keeps a glyph
                // from being pushed twice, which also stops component cycles.
                foreach (int g in tekens.Values)
                    if (g > 0 && g < aantalOrigineel && behouden.Add(g)) todo.Push(g);
                // The stack drains transitively: components of a composite are pushed and examined
                // in turn, so nested composites are followed to the end. A component id at or
                // beyond the original glyph count rejects the font instead of being dropped.
                while (todo.Count > 0)
                {
                    byte[] gl = Glyph(glyf, loca, lang, todo.Pop());
                    if (gl == null) continue;
                    foreach (int offs in Onderdelen(gl))
                    {
                        int ref_id = U16(gl, offs + 2);
                        if (ref_id >= aantalOrigineel)
                            return null;
                        if (behouden.Add(ref_id)) todo.Push(ref_id);
                    }
                }

                // Because the set is sorted and holds 0, new numbers keep the original order and
                // notdef stays 0; keeping {0, 5, 9} gives 0→0, 5→1, 9→2.
                var nieuwNr = new Dictionary<int, int>();
                foreach (int g in behouden)
                    nieuwNr[g] = nieuwNr.Count;
                int aantalNieuw = nieuwNr.Count;

                using (var glyfNieuw = new System.IO.MemoryStream())
                {
                    // The new loca always uses 4-byte offsets, one per glyph plus a closing entry,
                    // and the new hmtx gets a full pair for every kept glyph.
                    var locaNieuw = new byte[(aantalNieuw + 1) * 4];
                    var hmtxNieuw = new byte[aantalNieuw * 4];
                    foreach (int origGlyph in behouden)
                    {
                        int nieuw = nieuwNr[origGlyph];
                        // A glyph's loca entry is the stream length before it is written; an empty
                        // or unreadable glyph writes nothing, so its entry equals the next one.
                        Write32(locaNieuw, nieuw * 4, (uint)glyfNieuw.Length);
                        byte[] gl = Glyph(glyf, loca, lang, origGlyph);
                        if (gl != null)
                        {
                            // Glyph returns a copy, so rewriting the component ids to their new
                            // numbers leaves the source glyf untouched.
                            foreach (int offs in Onderdelen(gl))
                                Write16(gl, offs + 2, nieuwNr[U16(gl, offs + 2)]);
                            glyfNieuw.Write(gl, 0, gl.Length);
                            // Each glyph is padded to a 4-byte boundary so every loca offset stays
                            // aligned.
                            while (glyfNieuw.Length % 4 != 0)
                                glyfNieuw.WriteByte(0);
                        }
                        // With aantalHor 3, glyph 5 takes its advance from the last pair at byte 8
                        // and its lsb from byte 12 + 2·2 = 16; an lsb position outside the table
                        // gives 0.
                        int adv = U16(hmtx, Math.Min(origGlyph, aantalHor - 1) * 4);
                        int offsHm = origGlyph < aantalHor ? origGlyph * 4 + 2 : aantalHor * 4 + (origGlyph - aantalHor) * 2;
                        int lsb = offsHm + 1 < hmtx.Length ? S16(hmtx, offsHm) : 0;
                        Write16(hmtxNieuw, nieuw * 4, adv);
                        Write16(hmtxNieuw, nieuw * 4 + 2, lsb);
                    }
                    // The closing entry holds the total glyf length so the size of the last glyph
                    // can be derived.
                    Write32(locaNieuw, aantalNieuw * 4, (uint)glyfNieuw.Length);

                    // Only these tables and the four rebuilt ones are written; other source tables
                    // are dropped. They are cloned so the header patches below leave the source
                    // arrays unchanged.
                    var resultaat = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
                    foreach (string kop in new[] { "OS/2", "cvt ", "fpgm", "prep", "head", "hhea", "maxp" })
                        if (tabellen.TryGetValue(kop, out byte[] b))
                            resultaat[kop] = (byte[])b.Clone();
                    resultaat["glyf"] = glyfNieuw.ToArray();
                    resultaat["loca"] = locaNieuw;
                    resultaat["hmtx"] = hmtxNieuw;
                    resultaat["cmap"] = Cmap(tekens, nieuwNr);

                    // The head flag matches the 4-byte locaNieuw; hhea and maxp get the new glyph
                    // count, which is also the hmtx pair count because every kept glyph received a
                    // full pair.
                    resultaat["head"][50] = 0; resultaat["head"][51] = 1;   // long loca-format
                    Write16(resultaat["hhea"], 34, aantalNieuw);
                    Write16(resultaat["maxp"], 4, aantalNieuw);

                    // Folds each kept glyph id into a 32-bit hash, then takes six base-26 digits
                    // of it as letters A–Z; when the hash runs out it restarts from the seed so
                    // all six letters are filled.
                    uint hash = 2166136261;
                    foreach (int g in behouden)
                        hash = (hash ^ (uint)g) * 16777619;
                    var letters = new char[6];
                    for (int i = 0; i < 6; i++)
                    {
                        letters[i] = (char)('A' + hash % 26);
                        hash /= 26;
                        if (hash == 0) hash = 2166136261;
                    }
                    kenmerk = new string(letters);

                    return FontCompactie.SchrijfSfnt(resultaat);
                }
            }
            catch (Exception)
            {
                // Any index or cast failure while parsing ends the same way as a rejected font.
                kenmerk = null;
                return null;
            }
        }

        /// <summary>
        /// Reads the start and end of glyph g from loca (short entries doubled) and returns a copy
        /// of that slice, or null when the glyph is empty, its end precedes its start, or it runs
        /// past glyf.
        /// </summary>
        private static byte[] Glyph(byte[] glyf, byte[] loca, bool lang, int g)
        {
            long van = lang ? U32(loca, g * 4) : U16(loca, g * 2) * 2L;
            long tot = lang ? U32(loca, (g + 1) * 4) : U16(loca, (g + 1) * 2) * 2L;
            if (tot <= van || tot > glyf.Length)
                return null;
            var b = new byte[tot - van];
            Buffer.BlockCopy(glyf, (int)van, b, 0, b.Length);
            return b;
        }

        // offsets (t.o.v. glyfrecord) van elk component-glyphindex-veld
        private static List<int> Onderdelen(byte[] gl)
        {
            // A non-negative contour count means a simple glyph without components; composite
            // records start after the 10-byte glyph header. Each record is flags and glyph id,
            // then 4 bytes of arguments when bit 0x0001 is set or 2 otherwise, plus 2, 4 or 8
            // transform bytes for 0x0008, 0x0040 or 0x0080; the walk stops when 0x0020 is clear or
            // the data ends.
            var lijst = new List<int>();
            if (gl.Length < 10 || S16(gl, 0) >= 0) return lijst;
            int pos = 10;
            while (pos + 4 <= gl.Length)
            {
                int vlaggen = U16(gl, pos);
                lijst.Add(pos);
                pos += 4;
                pos += (vlaggen & 0x0001) != 0 ? 4 : 2;
                if ((vlaggen & 0x0008) != 0) pos += 2;
                else if ((vlaggen & 0x0040) != 0) pos += 4;
                else if ((vlaggen & 0x0080) != 0) pos += 8;
                if ((vlaggen & 0x0020) == 0) break;
            }
            return lijst;
        }

        /// <summary>
        /// Builds a cmap with one format-4 subtable for platform 3, encoding 1. Only codes
        /// 1..0xFFFE whose glyph survives with a nonzero new number are kept. Consecutive codes
        /// mapping to consecutive glyphs share one segment and delta: codes 65, 66 → glyphs 3, 4
        /// give start 65, end 66, delta (3−65)&amp;0xFFFF = 65474.
        /// </summary>
        private static byte[] Cmap(IDictionary<int, int> tekens, Dictionary<int, int> nieuwNr)
        {
            var paren = new SortedDictionary<int, int>();
            foreach (var kv in tekens)
                if (kv.Key > 0 && kv.Key < 0xFFFF && nieuwNr.TryGetValue(kv.Value, out int n) && n != 0)
                    paren[kv.Key] = n;

            var startCodes = new List<int>();
            var eindCodes = new List<int>();
            var idDelta = new List<int>();
            int vorig = -2, vorigNw = -2;
            foreach (var kv in paren)
            {
                if (kv.Key == vorig + 1 && kv.Value == vorigNw + 1)
                    eindCodes[eindCodes.Count - 1] = kv.Key;
                else
                {
                    startCodes.Add(kv.Key);
                    eindCodes.Add(kv.Key);
                    idDelta.Add((kv.Value - kv.Key) & 0xFFFF);
                }
                vorig = kv.Key;
                vorigNw = kv.Value;
            }
            // The closing 0xFFFF segment with delta 1 sends that code to glyph 0, as 0xFFFF + 1
            // wraps.
            startCodes.Add(0xFFFF);
            eindCodes.Add(0xFFFF);
            idDelta.Add(1);

            int segCount = startCodes.Count;
            // The size is 14 header bytes, a 2-byte pad and four arrays of segCount words; the
            // idRangeOffset array is left zero, so each lookup uses only the delta.
            int subtableGrootte = 16 + segCount * 8;
            var cmap = new byte[12 + subtableGrootte];
            Write16(cmap, 0, 0);
            Write16(cmap, 2, 1);
            Write16(cmap, 4, 3);
            Write16(cmap, 6, 1);
            Write32(cmap, 8, 12);

            int st = 12;
            int k = 0;
            while ((1 << (k + 1)) <= segCount) k++;
            Write16(cmap, st, 4);
            Write16(cmap, st + 2, subtableGrootte);
            Write16(cmap, st + 4, 0);
            Write16(cmap, st + 6, segCount * 2);
            Write16(cmap, st + 8, (1 << k) * 2);
            Write16(cmap, st + 10, k);
            Write16(cmap, st + 12, segCount * 2 - (1 << k) * 2);

            int o = st + 14;
            for (int i = 0; i < segCount; i++) Write16(cmap, o + i * 2, eindCodes[i]);
            // Skips the pad word after the end codes, which stays zero.
            o += segCount * 2 + 2;
            for (int i = 0; i < segCount; i++) Write16(cmap, o + i * 2, startCodes[i]);
            o += segCount * 2;
            for (int i = 0; i < segCount; i++) Write16(cmap, o + i * 2, idDelta[i]);
            return cmap;
        }

        /// <summary>
        /// Big-endian readers and writers; the writers keep only the low 16 or 32 bits of v.
        /// </summary>
        private static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
        private static int S16(byte[] d, int o) { int v = U16(d, o); return v < 0x8000 ? v : v - 0x10000; }
        private static uint U32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }
        private static void Write16(byte[] d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }
        private static void Write32(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
    }
}
