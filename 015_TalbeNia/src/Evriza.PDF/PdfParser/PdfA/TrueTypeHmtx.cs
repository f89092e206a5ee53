/*
 * Rebuilds a TrueType font so that its horizontal advance widths match requested per-glyph values.
 * Herschrijf reads the table directory, takes the long-metric count from hhea and the glyph count
 * from maxp, and expands hmtx so each glyph has its own advance and left side bearing. It then
 * applies the requested widths and lays every table out again in directory order, with fresh
 * offsets, lengths and checksums. Any failure, including reads past the end of a malformed font,
 * ends in null instead of an exception.
 */
using System;
using System.Collections.Generic;

namespace TalbeNia.PdfA
{
    /// <summary>
    /// Schrijft de horizontale advance-breedtes (hmtx) van een TrueType-lettertype om naar de
    /// gewenste breedtes per glyph. Alle glyphs krijgen daarbij een lange hmtx-regel
    /// (advance, lsb); hhea en de tabelmap worden daarop aangepast.
    /// </summary>
    public static class TrueTypeHmtx
    {
        /// <summary>Nieuw lettertype (bytes) met gecorrigeerde hmtx, of null als het niet lukt.</summary>
        public static byte[] Herschrijf(byte[] font, IDictionary<int, int> gewenst)
        {
            try
            {
                // numTables sits at offset 4 of the 12-byte offset table, and each 16-byte
                // directory record holds tag, checksum, offset and length.
                int tabelAantal = U16(font, 4);
                var tabellen = new List<Tabel>();
                for (int t = 0; t < tabelAantal; t++)
                {
                    int o = 12 + t * 16;
                    tabellen.Add(new Tabel { Tag = System.Text.Encoding.ASCII.GetString(font, o, 4),
                        Offset = (int)U32(font, o + 8), Lengte = (int)U32(font, o + 12) });
                }
                Tabel hhea = tabellen.Find(x => x.Tag == "hhea");
                Tabel hmtx = tabellen.Find(x => x.Tag == "hmtx");
                Tabel maxp = tabellen.Find(x => x.Tag == "maxp");
                if (hhea == null || hmtx == null || maxp == null) return null;

                // numberOfHMetrics is read at byte 34 of hhea, and numGlyphs at byte 4 of maxp.
                int aantalLanghm = U16(font, hhea.Offset + 34);
                int aantalGlyfen = U16(font, maxp.Offset + 4);
                if (aantalLanghm == 0 || aantalGlyfen == 0) return null;

                var advance = new int[aantalGlyfen];
                var lsb = new int[aantalGlyfen];
                int laatste = 0;
                // Glyphs past the long metrics reuse the last long advance, and take their lsb
                // from the short array that follows, or 0 if that array ends early.
                for (int g = 0; g < aantalGlyfen; g++)
                {
                    if (g < aantalLanghm)
                    {
                        laatste = U16(font, hmtx.Offset + g * 4);
                        lsb[g] = S16(font, hmtx.Offset + g * 4 + 2);
                    }
                    else
                    {
                        int lo = hmtx.Offset + aantalLanghm * 4 + (g - aantalLanghm) * 2;
                        lsb[g] = lo + 1 < hmtx.Offset + hmtx.Lengte ? S16(font, lo) : 0;
                    }
                    advance[g] = laatste;
                }

                // Requests for glyph ids outside the font, or widths outside 0–65535, are ignored.
                foreach (var p in gewenst)
                    if (p.Key >= 0 && p.Key < aantalGlyfen && p.Value >= 0 && p.Value <= 0xFFFF)
                        advance[p.Key] = p.Value;

                // Herschrijf tot lange hmtx: (advance, lsb) per glyph.
                var er = new byte[aantalGlyfen * 4];
                for (int g = 0; g < aantalGlyfen; g++)
                {
                    er[g * 4] = (byte)(advance[g] >> 8); er[g * 4 + 1] = (byte)advance[g];
                    // Values are written big-endian; a negative lsb keeps its two's-complement
                    // form through the byte casts.
                    er[g * 4 + 2] = (byte)(lsb[g] >> 8); er[g * 4 + 3] = (byte)lsb[g];
                }
                var hheaNieuw = new byte[hhea.Lengte];
                Array.Copy(font, hhea.Offset, hheaNieuw, 0, hhea.Lengte);
                // Sets numberOfHMetrics to the glyph count so that it matches the new hmtx, in
                // which every glyph has a long record; a hhea shorter than 36 bytes throws and
                // ends in null.
                hheaNieuw[34] = (byte)(aantalGlyfen >> 8);
                hheaNieuw[35] = (byte)aantalGlyfen;

                var delen = new List<KeyValuePair<Tabel, byte[]>>();
                foreach (var tab in tabellen)
                {
                    byte[] d;
                    if (tab.Tag == "hmtx") d = er;
                    else if (tab.Tag == "hhea") d = hheaNieuw;
                    else
                    {
                        d = new byte[tab.Lengte];
                        // Bytes beyond the end of the file are left as zeros.
                        Array.Copy(font, tab.Offset, d, 0, Math.Min(tab.Lengte, font.Length - tab.Offset));
                    }
                    // Clears the head table's checkSumAdjustment field at offset 8.
                    if (tab.Tag == "head" && d.Length >= 12) { d[8] = d[9] = d[10] = d[11] = 0; }
                    delen.Add(new KeyValuePair<Tabel, byte[]>(tab, d));
                }

                int dataStart = 12 + tabelAantal * 16;
                int totaal = dataStart;
                // Each table starts on a 4-byte boundary, so a 5-byte table takes 8 bytes.
                foreach (var kv in delen) totaal += (kv.Value.Length + 3) & ~3;
                var resultaat = new byte[totaal];
                // The offset table is copied unchanged, which holds because the number of tables
                // stays the same.
                Array.Copy(font, 0, resultaat, 0, 12);
                int pos = dataStart;
                int i = 0;
                foreach (var kv in delen)
                {
                    int rec = 12 + i * 16;
                    Array.Copy(System.Text.Encoding.ASCII.GetBytes(kv.Key.Tag), 0, resultaat, rec, 4);
                    // The checksum is computed over the unpadded bytes; Checksum pads the last
                    // word with zeros itself.
                    uint cs = Checksum(kv.Value);
                    Wr32(resultaat, rec + 4, cs);
                    Wr32(resultaat, rec + 8, (uint)pos);
                    Wr32(resultaat, rec + 12, (uint)kv.Value.Length);
                    Array.Copy(kv.Value, 0, resultaat, pos, kv.Value.Length);
                    pos += (kv.Value.Length + 3) & ~3;
                    i++;
                }
                return resultaat;
            }
            catch (Exception)
            {
                return null; // fail-safe: aanroeper houdt het originele lettertype
            }
        }

        private sealed class Tabel { public string Tag; public int Offset; public int Lengte; }

        /// <summary>
        /// Sums the data as big-endian 32-bit words, wrapping modulo 2^32, with the last word
        /// zero-padded: 00 00 00 01 00 02 gives 1 + 0x00020000 = 0x00020001.
        /// </summary>
        private static uint Checksum(byte[] d)
        {
            uint som = 0;
            for (int i = 0; i < d.Length; i += 4)
            {
                uint v = 0;
                for (int j = 0; j < 4; j++) v = (v << 8) | (i + j < d.Length ? d[i + j] : (byte)0);
                som += v;
            }
            return som;
        }

        private static int U16(byte[] d, int o) { return (d[o] << 8) | d[o + 1]; }
        /// <summary>
        /// Maps values of 0x8000 and above to negatives, so 0xFFFF gives -1.
        /// </summary>
        private static int S16(byte[] d, int o) { int v = U16(d, o); return v >= 0x8000 ? v - 65536 : v; }
        private static uint U32(byte[] d, int o) { return ((uint)d[o] << 24) | ((uint)d[o + 1] << 16) | ((uint)d[o + 2] << 8) | d[o + 3]; }
        private static void Wr32(byte[] d, int o, uint v) { d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v; }
    }
}
