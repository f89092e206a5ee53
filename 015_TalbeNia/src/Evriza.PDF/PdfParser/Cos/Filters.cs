/*
 * Decodes PDF stream data through its filter chain, and rewrites stream dictionaries so the data
 * is stored as Brotli or again as Flate. Decode and TranscodeerBrotli read /Filter (one name or an
 * array) and /DecodeParms or /DP into lists that share the same index. Each filter and its
 * parameter dictionary then goes to PasFilterToe, which calls the byte-level decoder and runs
 * ApplyPredictor after Flate, LZW and Brotli. Decoding stops at an image codec, so those bytes
 * come back still encoded. NaarBrotli and TranscodeerBrotli change the given dictionary in place,
 * so the bytes they return belong with that changed dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Stream-filters: Flate (incl. PNG/TIFF-predictors), ASCIIHex, ASCII85,
    /// RunLength, LZW en Brotli. Beeld-codecs (DCT/JPX/CCITT/JBIG2) worden niet gedecodeerd.
    /// </summary>
    public static class Filters
    {
        /// <summary>
        /// Filter names whose data is returned still encoded, including the abbreviations DCT and
        /// CCF; Ordinal comparison makes the lookup case-sensitive.
        /// </summary>
        private static readonly HashSet<string> ImageCodecs = new HashSet<string>(StringComparer.Ordinal)
        {
            "DCTDecode", "DCT", "JPXDecode", "CCITTFaxDecode", "CCF", "JBIG2Decode"
        };

        /// <summary>
        /// Decodes filters in chain order, from the first filter to the last, and returns raw
        /// itself when there is no filter.
        /// </summary>
        public static byte[] Decode(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            // The filter may be an indirect reference, so every value read from the dictionary or
            // from an array is passed through resolve first.
            PdfObject fo = resolve(dict.Get("Filter"));
            if (fo == null || fo is PdfNull) return raw;
            List<string> filters = new List<string>();
            if (fo is PdfName) filters.Add(((PdfName)fo).Value);
            else if (fo is PdfArray)
                foreach (PdfObject it in ((PdfArray)fo).Items) { PdfName n = resolve(it) as PdfName; if (n != null) filters.Add(n.Value); }

            // /DP is tried only when /DecodeParms resolves to null; a PdfNull value does not
            // trigger the fallback.
            PdfObject dpo = resolve(dict.Get("DecodeParms"));
            if (dpo == null) dpo = resolve(dict.Get("DP"));
            List<PdfDict> parms = new List<PdfDict>();
            // A single dictionary applies to the first filter; array items that are not
            // dictionaries become null entries, so filter i still gets parms[i].
            if (dpo is PdfDict) parms.Add((PdfDict)dpo);
            else if (dpo is PdfArray)
                foreach (PdfObject it in ((PdfArray)dpo).Items) parms.Add(resolve(it) as PdfDict);

            byte[] data = raw;
            for (int i = 0; i < filters.Count; i++)
            {
                string f = filters[i];
                // A filter without a matching parameter entry gets null, which ApplyPredictor
                // treats as no predictor.
                PdfDict p = i < parms.Count ? parms[i] : null;
                if (ImageCodecs.Contains(f)) return data; // beeld-codec: ongedecodeerd teruggeven
                // The output of each filter becomes the input of the next one.
                data = PasFilterToe(f, data, p, resolve);
            }
            return data;
        }

        /// <summary>Past één (niet-beeld)filter toe.</summary>
        private static byte[] PasFilterToe(string f, byte[] data, PdfDict p, Func<PdfObject, PdfObject> resolve)
        {
            // Long and abbreviated names map to the same decoder; a predictor is applied only
            // after Flate, LZW and Brotli, because the other filters take no such parameters here.
            switch (f)
            {
                case "FlateDecode": case "Fl":
                    data = FlateDecode(data); return ApplyPredictor(data, p, resolve);
                case "ASCIIHexDecode": case "AHx":
                    return AsciiHexDecode(data);
                case "RL": case "RunLengthDecode":
                    return RunLengthDecode(data);
                case "LZW": case "LZWDecode":
                    data = LzwDecode(data); return ApplyPredictor(data, p, resolve);
                case "A85": case "ASCII85Decode":
                    return Ascii85Decode(data);
                case "BrotliDecode":
                    data = BrotliDecode(data);
                    return ApplyPredictor(data, p, resolve);
                case "Crypt":
                    // Encrypted streams and unknown names throw PdfException instead of passing
                    // the bytes through unchanged.
                    throw new PdfException("Crypt-filter (versleutelde stream) wordt niet ondersteund");
                default:
                    throw new PdfException("Onbekend stream-filter: " + f);
            }
        }

        public static byte[] BrotliDecode(byte[] data)
        {
            // Decompresses the whole buffer in one call.
            return BrotliSharpLib.Brotli.DecompressBuffer(data, 0, data.Length, null);
        }

        public static byte[] BrotliEncode(byte[] plain)
        {
            // quality 11 = maximale compressie; window 24 = 16 MB venster.
            return BrotliSharpLib.Brotli.CompressBuffer(plain, 0, plain.Length, 11, 24, null);
        }

        /// <summary>Zet een ongefilterde of Flate-gecodeerde stream om naar Brotli-alleen.
        /// Flate-bytes worden eerst ontcodeerd (inclusief predictor) en daarna met Brotli
        /// opnieuw gecodeerd. Andere filters blijven ongewijzigd. Geeft de nieuwe ruwe bytes terug.</summary>
        public static byte[] NaarBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            // Changes dict in place: it sets /Filter and, for Flate input, removes the parameters;
            // the caller must store the returned bytes together with that dictionary.
            PdfObject fo = resolve(dict.Get("Filter"));
            // Geen filter: plain bytes.
            if (fo == null || fo is PdfNull)
            {
                if (raw.Length < 64) return raw; // minuscuul: overhead hoger dan winst
                dict.Set("Filter", new PdfName("BrotliDecode"));
                return BrotliEncode(raw);
            }
            PdfName fn = fo as PdfName;
            // Filter arrays are left as they are, so only a single-name filter is converted.
            if (fn == null) return raw; // array of onbekend — laat staan
            if (fn.Value == "BrotliDecode") return raw; // al Brotli
            if (fn.Value != "FlateDecode" && fn.Value != "Fl") return raw; // andere codecs niet aanraken

            // Flate (met ev. predictor): decodeer, daarna Brotli.
            PdfObject dpo = resolve(dict.Get("DecodeParms"));
            if (dpo == null) dpo = resolve(dict.Get("DP"));
            // The predictor is undone here because Brotli output carries no predictor, and the
            // Flate parameters are removed below for the same reason.
            byte[] d = FlateDecode(raw);
            d = ApplyPredictor(d, dpo as PdfDict, resolve);
            dict.Set("Filter", new PdfName("BrotliDecode"));
            dict.Remove("DecodeParms");
            dict.Remove("DP");
            return BrotliEncode(d);
        }

        /// <summary>True als er al een Brotli-laag in zit.</summary>
        public static bool BevatBrotli(PdfDict dict, Func<PdfObject, PdfObject> resolve)
        {
            PdfObject fo = resolve(dict.Get("Filter"));
            var n = fo as PdfName;
            if (n != null) return n.Value == "BrotliDecode";
            PdfArray arr = fo as PdfArray;
            if (arr == null) return false;
            foreach (PdfObject o in arr.Items)
            {
                PdfName nn = resolve(o) as PdfName;
                if (nn != null && nn.Value == "BrotliDecode") return true;
            }
            return false;
        }

        /// <summary>
        /// Decodeert een stream tot de eerste beeld-codec in de keten: alle leidende
        /// niet-beeld-filters worden ontcodeerd, de beeld-codec en de filters erachter blijven
        /// (met hun DecodeParms) staan. Een Brotli-laag achter de beeld-codec wordt niet ondersteund.
        /// Zit er geen beeld-codec in, dan worden de ontcodeerde bytes opnieuw met Flate gecodeerd.
        /// </summary>
        public static byte[] TranscodeerBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
        {
            // Reads the filter and parameter lists in the same way as Decode.
            PdfObject fo = resolve(dict.Get("Filter"));
            List<string> filters = new List<string>();
            if (fo is PdfName) filters.Add(((PdfName)fo).Value);
            else if (fo is PdfArray)
                foreach (PdfObject it in ((PdfArray)fo).Items) { PdfName n = resolve(it) as PdfName; if (n != null) filters.Add(n.Value); }

            PdfObject dpo = resolve(dict.Get("DecodeParms"));
            if (dpo == null) dpo = resolve(dict.Get("DP"));
            List<PdfDict> parms = new List<PdfDict>();
            if (dpo is PdfDict) parms.Add((PdfDict)dpo);
            else if (dpo is PdfArray)
                foreach (PdfObject it in ((PdfArray)dpo).Items) parms.Add(resolve(it) as PdfDict);

            byte[] data = raw;
            int codecAt = 0;
            // After the loop, codecAt is the index of the first image codec, or filters.Count when
            // there is none; only the filters before it are decoded.
            for (codecAt = 0; codecAt < filters.Count; codecAt++)
            {
                string f = filters[codecAt];
                if (ImageCodecs.Contains(f)) break;
                PdfDict p = codecAt < parms.Count ? parms[codecAt] : null;
                data = PasFilterToe(f, data, p, resolve);
            }
            // This check runs before the dictionary is edited, so the dictionary stays unchanged
            // when the exception is thrown.
            for (int j = codecAt + 1; j < filters.Count; j++)
                if (filters[j] == "BrotliDecode")
                    throw new PdfException("Brotli achter een beeldcodec wordt niet ondersteund");

            // De nieuwe keten begint bij de beeld-codec.
            dict.Remove("DecodeParms");
            // Both parameter keys are cleared first, and /DecodeParms is written again below only
            // for the filters that are kept.
            dict.Remove("DP");
            // With no image codec, all filters were decoded; the data is stored again as plain
            // Flate with no predictor, so no parameters are needed.
            if (codecAt == filters.Count)
            {
                // Geen beeld-codec: opnieuw met Flate coderen.
                dict.Set("Filter", new PdfName("FlateDecode"));
                return FlateEncode(data);
            }
            // /DecodeParms is written only if at least one kept filter has a parameter dictionary.
            bool nodigDecodeParms = false;
            for (int j = codecAt; j < filters.Count; j++) if (j < parms.Count && parms[j] != null) nodigDecodeParms = true;

            // Example: [BrotliDecode, DCTDecode] with parms [null, d] decodes the Brotli layer,
            // then sets /Filter to /DCTDecode and /DecodeParms to d.
            if (filters.Count - codecAt == 1)
            {
                dict.Set("Filter", new PdfName(filters[codecAt]));
                if (nodigDecodeParms) dict.Set("DecodeParms", parms[codecAt]);
            }
            else
            {
                PdfArray fArr = new PdfArray();
                PdfArray pArr = new PdfArray();
                for (int j = codecAt; j < filters.Count; j++)
                {
                    fArr.Add(new PdfName(filters[j]));
                    // PdfNull fills the slots of kept filters without parameters, so the parameter
                    // array stays index-aligned with the filter array.
                    pArr.Add(j < parms.Count && parms[j] != null ? (PdfObject)parms[j] : PdfNull.Instance);
                }
                dict.Set("Filter", fArr);
                if (nodigDecodeParms) dict.Set("DecodeParms", pArr);
            }
            return data;
        }

        public static byte[] FlateDecode(byte[] data)
        {
            // Empty input returns the same array.
            if (data.Length == 0) return data;
            // skip is set to 2 when the first two bytes form a valid zlib header: the low nibble
            // of CMF is 8 (deflate) and CMF*256+FLG is divisible by 31, as with 78 9C (30876 =
            // 31*996).
            int skip = 0;
            // Herken zlib-header (CMF/FLG) — sommige producers leveren raw deflate
            if (data.Length >= 2 && (data[0] & 0x0F) == 8 && (((data[0] << 8) | data[1]) % 31 == 0)) skip = 2;
            // If inflating with the guessed offset throws, the other offset is tried once; a
            // second failure propagates.
            try { return Inflate(data, skip); }
            catch (Exception) { return Inflate(data, skip == 2 ? 0 : 2); }
        }

        private static byte[] Inflate(byte[] data, int skip)
        {
            // DeflateStream reads raw deflate, so the zlib header must be skipped through the
            // offset rather than parsed.
            using (MemoryStream ms = new MemoryStream(data, skip, data.Length - skip))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream())
            { ds.CopyTo(o); return o.ToArray(); }
        }

        // ---- Encode-kant ----

        /// <summary>
        /// Codeert bytes als zlib-stream voor FlateDecode: header (78 9C), deflate en tot slot
        /// de adler32-checksum.
        /// </summary>
        public static byte[] FlateEncode(byte[] plain)
        {
            using (var ms = new System.IO.MemoryStream())
            {
                // 78 9C is a zlib header for deflate with a 32 KB window that passes the
                // divisibility-by-31 check.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                // 03 00 is an empty final fixed-Huffman deflate block, written by hand when there
                // is no input to compress.
                if (plain.Length == 0) { ms.WriteByte(0x03); ms.WriteByte(0x00); }
                else using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
                    ds.Write(plain, 0, plain.Length);
                // leaveOpen is true, so ms stays writable after the DeflateStream is disposed and
                // has flushed its final block; the checksum is appended big-endian.
                uint a = Adler32(plain);
                ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16)); ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Adler-32: a starts at 1 and sums the bytes, b sums the successive values of a, both
        /// modulo 65521; the result is b in the high 16 bits and a in the low 16 bits.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            // Reducing at every byte keeps both sums small; for the single byte 1 this gives a =
            // 2, b = 2, result 0x00020002.
            for (int i = 0; i < data.Length; i++) { a = (a + data[i]) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        /// <summary>
        /// Undoes a TIFF (2) or PNG (10 and up) predictor described by p; when p is null, or
        /// Predictor is missing or at most 1, the data is returned unchanged.
        /// </summary>
        private static byte[] ApplyPredictor(byte[] data, PdfDict p, Func<PdfObject, PdfObject> resolve)
        {
            if (p == null) return data;
            PdfNumber pn = resolve(p.Get("Predictor")) as PdfNumber;
            int pred = pn != null ? pn.Int : 1;
            if (pred <= 1) return data;
            PdfNumber cn = resolve(p.Get("Columns")) as PdfNumber;
            PdfNumber kn = resolve(p.Get("Colors")) as PdfNumber;
            PdfNumber bn = resolve(p.Get("BitsPerComponent")) as PdfNumber;
            int columns = cn != null ? cn.Int : 1;
            int colors = kn != null ? kn.Int : 1;
            int bpc = bn != null ? bn.Int : 8;
            // Bytes per pixel, at least 1: 3 colors at 8 bits give 3, while 1 color at 4 bits
            // gives 0, which is raised to 1.
            int bpp = Math.Max(1, colors * bpc / 8);
            // Row length rounded up to whole bytes: 3 columns of 1 color at 1 bit give (3+7)/8 = 1
            // byte.
            int rowLen = (columns * colors * bpc + 7) / 8;
            // TIFF prediction adds to each byte the byte bpp positions to its left within the same
            // row; a trailing partial row is copied unchanged.
            if (pred == 2)
            {
                if (bpc != 8) throw new PdfException("TIFF-predictor met bpc!=8 niet ondersteund");
                byte[] o = (byte[])data.Clone();
                for (int r = 0; r + rowLen <= o.Length; r += rowLen)
                    for (int i = bpp; i < rowLen; i++) o[r + i] = (byte)(o[r + i] + o[r + i - bpp]);
                return o;
            }
            // Any other predictor value is treated as PNG: every row starts with one filter-type
            // byte, and trailing bytes that do not fill a whole row are dropped.
            int stride = rowLen + 1;
            int rows = data.Length / stride;
            byte[] outData = new byte[rows * rowLen];
            // The row above the first row counts as all zeros.
            byte[] prev = new byte[rowLen];
            for (int row = 0; row < rows; row++)
            {
                int src = row * stride;
                int ft = data[src];
                byte[] cur = new byte[rowLen]; Array.Copy(data, src + 1, cur, 0, rowLen);
                switch (ft)
                {
                    case 0: break;
                    // Type 1 (Sub) adds the left neighbour, type 2 (Up) adds the byte above, and
                    // type 3 (Average) adds the floor of their mean, with a missing left byte
                    // taken as 0.
                    case 1: for (int i = bpp; i < rowLen; i++) cur[i] = (byte)(cur[i] + cur[i - bpp]); break;
                    case 2: for (int i = 0; i < rowLen; i++) cur[i] = (byte)(cur[i] + prev[i]); break;
                    case 3: for (int i = 0; i < rowLen; i++) { int left = i >= bpp ? cur[i - bpp] : 0; cur[i] = (byte)(cur[i] + ((left + prev[i]) >> 1)); } break;
                    case 4:
                        for (int i = 0; i < rowLen; i++)
                        {
                            int a = i >= bpp ? cur[i - bpp] : 0;
                            int b = prev[i];
                            int c = i >= bpp ? prev[i - bpp] : 0;
                            int pp = a + b - c;
                            int pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c);
                            // Paeth picks the neighbour closest to a+b-c, with ties going to a,
                            // then b: for a=10, b=20, c=5, pp=25 gives distances 15, 5, 20, so b
                            // is used.
                            int nr = (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c);
                            cur[i] = (byte)(cur[i] + nr);
                        }
                        break;
                    default: throw new PdfException("Onbekende PNG-predictor-filterbyte: " + ft);
                }
                Array.Copy(cur, 0, outData, row * rowLen, rowLen);
                // The decoded row becomes the row above for the next iteration.
                prev = cur;
            }
            return outData;
        }

        /// <summary>
        /// Pairs hex digits into bytes and skips whitespace and any other non-hex byte, so "4 1"
        /// gives 0x41.
        /// </summary>
        private static byte[] AsciiHexDecode(byte[] data)
        {
            List<byte> o = new List<byte>(data.Length / 2);
            int hi = -1;
            foreach (byte b in data)
            {
                // '>' marks the end of the data, and anything after it is ignored.
                if (b == '>') break;
                int v = Lexing.HexVal(b);
                if (v < 0) continue;
                if (hi < 0) hi = v;
                else { o.Add((byte)((hi << 4) | v)); hi = -1; }
            }
            // An odd final digit is padded with 0, so "A>" gives 0xA0.
            if (hi >= 0) o.Add((byte)(hi << 4));
            return o.ToArray();
        }

        /// <summary>
        /// Length byte 0–127 copies the next len+1 bytes, 129–255 repeats the next byte 257-len
        /// times, and 128 ends the data.
        /// </summary>
        private static byte[] RunLengthDecode(byte[] data)
        {
            List<byte> o = new List<byte>();
            int i = 0;
            while (i < data.Length)
            {
                int len = data[i++];
                if (len == 128) break;
                if (len < 128)
                {
                    // The i < data.Length check makes a truncated literal run stop at the end of
                    // the input.
                    for (int k = 0; k <= len && i < data.Length; k++) o.Add(data[i++]);
                }
                else if (i < data.Length)
                {
                    byte b = data[i++];
                    // Example: length 254 repeats the byte 257-254 = 3 times.
                    for (int k = 0; k < 257 - len; k++) o.Add(b);
                }
            }
            return o.ToArray();
        }

        /// <summary>
        /// Each group of five characters from '!' to 'u' forms a base-85 number that yields four
        /// big-endian bytes.
        /// </summary>
        private static byte[] Ascii85Decode(byte[] data)
        {
            List<byte> o = new List<byte>();
            uint val = 0; int count = 0;
            for (int i = 0; i < data.Length; i++)
            {
                byte ch = data[i];
                // '~' starts the "~>" end marker, so decoding stops there.
                if (ch == '~') break;
                // 'z' at a group boundary stands for four zero bytes.
                if (ch == 'z' && count == 0) { o.Add(0); o.Add(0); o.Add(0); o.Add(0); continue; }
                // Whitespace and any byte outside 33–117 are skipped without breaking up a group.
                if (ch < 33 || ch > 117) continue;
                val = val * 85 + (uint)(ch - 33);
                count++;
                if (count == 5)
                {
                    o.Add((byte)(val >> 24)); o.Add((byte)(val >> 16)); o.Add((byte)(val >> 8)); o.Add((byte)val);
                    val = 0; count = 0;
                }
            }
            if (count > 0)
            {
                // A final group of n characters is padded with 'u' (value 84) and gives n-1 bytes,
                // so a lone leftover character gives none.
                for (int i = count; i < 5; i++) val = val * 85 + 84;
                byte[] bytes = { (byte)(val >> 24), (byte)(val >> 16), (byte)(val >> 8), (byte)val };
                for (int i = 0; i < count - 1; i++) o.Add(bytes[i]);
            }
            return o.ToArray();
        }

        /// <summary>
        /// LZW with codes read most-significant bit first, starting at 9 bits and growing to at
        /// most 12.
        /// </summary>
        private static byte[] LzwDecode(byte[] data)
        {
            List<byte> output = new List<byte>();
            List<byte[]> table = null;
            int codeLen = 9;
            // The table holds the 256 single-byte strings, then two null slots for code 256
            // (clear) and code 257 (end), so the first new code is 258.
            Action reset = () =>
            {
                table = new List<byte[]>(4096);
                for (int i = 0; i < 256; i++) table.Add(new byte[] { (byte)i });
                table.Add(null); table.Add(null);
                codeLen = 9;
            };
            reset();
            int bitBuf = 0, bitCount = 0;
            byte[] prev = null;
            foreach (byte b in data)
            {
                // Bytes are added at the low end, and codes are read from the oldest bits at the
                // top of the valid window.
                bitBuf = (bitBuf << 8) | b; bitCount += 8;
                while (bitCount >= codeLen)
                {
                    int code = (bitBuf >> (bitCount - codeLen)) & ((1 << codeLen) - 1);
                    bitCount -= codeLen;
                    // A clear code rebuilds the table and code width, and the next code adds no
                    // table entry.
                    if (code == 256) { reset(); prev = null; continue; }
                    if (code == 257) return output.ToArray();
                    byte[] entry;
                    // A code that is not in the table yet can only be the entry about to be added,
                    // which is prev followed by prev[0]; without a previous string the stream
                    // cannot be decoded.
                    if (code < table.Count && table[code] != null) entry = table[code];
                    else if (prev != null) { entry = new byte[prev.Length + 1]; Array.Copy(prev, entry, prev.Length); entry[prev.Length] = prev[0]; }
                    else throw new PdfException("Corrupte LZW-stream");
                    output.AddRange(entry);
                    if (prev != null)
                    {
                        // Each code after the first adds prev plus the first byte of the current
                        // string.
                        byte[] newEntry = new byte[prev.Length + 1];
                        Array.Copy(prev, newEntry, prev.Length);
                        newEntry[prev.Length] = entry[0];
                        table.Add(newEntry);
                    }
                    prev = entry;
                    // The width grows one code early: once the table holds 511 entries, 511+1 >=
                    // 512 switches to 10-bit codes.
                    if (table.Count + 1 >= (1 << codeLen) && codeLen < 12) codeLen++;
                }
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// Byte-class helpers for PDF lexing; the filters here use only HexVal.
    /// </summary>
    internal static class Lexing
    {
        public static bool IsWs(byte b)
        {
            // The six PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and
            // space.
            return b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;
        }
        public static bool IsDelim(byte b)
        {
            // The ten PDF delimiter characters, which end a token even without whitespace.
            return b == '(' || b == ')' || b == '<' || b == '>' || b == '[' || b == ']' || b == '{' || b == '}' || b == '/' || b == '%';
        }
        public static bool IsDigit(byte b) { return b >= '0' && b <= '9'; }
        /// <summary>
        /// Returns 0–15 for a hex digit of either case, and -1 for any other byte so that callers
        /// can skip it.
        /// </summary>
        public static int HexVal(byte b)
        {
            if (b >= '0' && b <= '9') return b - '0';
            if (b >= 'A' && b <= 'F') return b - 'A' + 10;
            if (b >= 'a' && b <= 'f') return b - 'a' + 10;
            return -1;
        }
    }
}
