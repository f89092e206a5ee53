/*
 * Recompresses the raster image streams of a PDF in place. A first pass walks each page's content
 * and any nested forms, tracking the transformation matrix, and records for each image object
 * number the largest width and height it is drawn at, in points. A second pass turns those sizes
 * into an effective dpi and, depending on the mode, downsamples and re-encodes each image. Pixels
 * move between the unpacking, averaging and encoding steps as BGRA buffers. The size dictionary is
 * the only link between the passes, so scanning finishes before any object in doc.Objects is
 * replaced; soft masks are replaced the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Beeldcompactie: her-comprimeer de rasterbeelden in het PDF, in vier standen.
    ///
    ///  0 Niet wijzigen — geen beeldcompactie.
    ///  1 Verliesvrij — beelden boven 450 dpi verkleinen tot 300 dpi.
    ///  2 Beperkt — beelden boven 170 dpi verkleinen tot 150 dpi; overige beelden zonder
    ///    palet opnieuw coderen als dat ten minste 30% kleiner wordt.
    ///  3 Geforceerd — beelden boven 2400 dpi verkleinen tot 1200 dpi.
    ///
    /// Het aantal dpi volgt uit de afmeting waarop het beeld in het document wordt getekend.
    /// Alleen 8-bits grijs-, RGB- en paletbeelden met Flate, DCT of zonder filter worden
    /// behandeld; een beeld dat niet lukt of niets oplevert blijft zoals het is.
    /// </summary>
    public static class BeeldCompactie
    {
        /// <summary>
        /// Limits how deep Scan follows Form XObjects, so a form that draws itself cannot recurse
        /// without end; content deeper than this is skipped.
        /// </summary>
        private const int MaxDiepte = 12;

        /// <summary>
        /// Counters returned to the caller. BytesVoor and BytesNa only include images that were
        /// actually replaced, so their difference is the saving on those streams.
        /// </summary>
        public sealed class Resultaat
        {
            /// <summary>
            /// Counts every image stream found by the scan, whether or not it was changed.
            /// </summary>
            public int Bekeken;
            public int Verkleind;
            public int Hercodeerd;
            public long BytesVoor;
            public long BytesNa;
            public override string ToString()
            {
                return Bekeken + " beeld(en) bekeken, " + Verkleind + " verkleind, "
                    + Hercodeerd + " opnieuw gecodeerd, " + BytesVoor + " -> " + BytesNa + " bytes";
            }
        }

        /// <summary>stand: 0 niet wijzigen, 1 verliesvrij, 2 beperkt, 3 geforceerd.</summary>
        public static Resultaat Compacteer(PdfDocument doc, int stand)
        {
            Resultaat res = new Resultaat();
            // Zero or a negative mode returns an empty result without scanning; a value above 3
            // falls through the ternaries below and behaves like mode 1.
            if (stand <= 0) return res;
            bool gecomprimeerd = stand == 2;
            // Boven de drempel wordt verkleind tot het doel; alleen stand 2 codeert
            // ook zonder verkleinen opnieuw.
            double doelDpi = stand == 3 ? 1200 : (gecomprimeerd ? 150 : 300);
            double drempelDpi = stand == 3 ? 2400 : (gecomprimeerd ? 170 : 450);
            // Quality only matters when a JPEG is produced, which happens in mode 2 or when the
            // source is already DCT.
            int kwaliteit = stand == 3 ? 92 : (gecomprimeerd ? 70 : 85);
            // Stap 1: de afmetingen waarop elk beeld in het document wordt getekend
            Dictionary<int, double[]> afmeting = new Dictionary<int, double[]>();
            // Keyed by object number, so an image shared by several pages is handled once, at the
            // largest size it is drawn anywhere.
            foreach (PdfPage pg in doc.Pages)
            {
                // Falls back to the page dictionary's own Resources entry when the page object has
                // none resolved.
                PdfDict rs = doc.ResolveDict(pg.Resources ?? pg.Dict.Get("Resources"));
                // A page whose content cannot be read or parsed is skipped; images on it are still
                // handled if another page draws them.
                try { Scan(doc, doc.PageContentBytes(pg.Dict), rs, Matrix.Eenheid, afmeting, 0); }
                catch (Exception) { }
            }
            // Stap 2: elk beeld (eenmaal per object): verkleinen en opnieuw coderen
            foreach (KeyValuePair<int, double[]> kv in afmeting)
            {
                PdfObject obj;
                // References to objects that do not exist are skipped.
                if (!doc.Objects.TryGetValue(kv.Key, out obj)) continue;
                PdfStream st = obj as PdfStream;
                if (st == null) continue;
                res.Bekeken++;
                try
                {
                    PdfStream ns = Hercodeer(doc, st, kv.Value[0], kv.Value[1], doelDpi, drempelDpi, kwaliteit, gecomprimeerd, res);
                    if (ns != null)
                    {
                        // Sizes are added only for replaced images, so unchanged images do not
                        // dilute the totals.
                        res.BytesVoor += st.Raw.Length;
                        res.BytesNa += ns.Raw.Length;
                        // The new stream goes under the same object number, so every existing
                        // reference now points to it.
                        doc.Objects[kv.Key] = ns;
                    }
                }
                catch (Exception) { }  // Vangnet: een beeld dat niet lukt blijft zoals het is
            }
            return res;
        }

        /// <summary>
        /// Geeft de opnieuw gecodeerde stream terug, of null als het beeld blijft zoals het is
        /// (niet ondersteund of geen winst).
        /// </summary>
        private static PdfStream Hercodeer(PdfDocument doc, PdfStream st, double breedtePt,
            double hoogtePt, double doelDpi, double drempelDpi, int kwaliteit, bool compact,
            Resultaat res)
        {
            PdfDict d = st.Dict;
            if (d.NameValue("Subtype") != "Image") return null;
            PdfObject imageMask = doc.Resolve(d.Get("ImageMask"));
            // Stencil masks are left alone.
            if (imageMask is PdfBool && ((PdfBool)imageMask).Value) return null;
            if (d.IntValue("BitsPerComponent", 8) != 8) return null;
            // Decode arrays and colour-key masks are not applied by the pixel conversion below, so
            // such images are skipped.
            if (d.Has("Decode") || d.Get("Mask") is PdfArray) return null; // afwijkende decodering/kleurmasker
            int breedte = d.IntValue("Width", 0), hoogte = d.IntValue("Height", 0);
            // A drawn size of zero or less would divide by zero in the dpi calculation; images
            // under 16 pixels on either side are not worth the work.
            if (breedte < 16 || hoogte < 16 || breedtePt <= 0 || hoogtePt <= 0) return null;
            // kleurruimte: alleen grijs, RGB of een palet daarvan
            PdfObject csObj = doc.Resolve(d.Get("ColorSpace"));
            byte[] palet = null;
            // Zero means the colour space is not plain grey or RGB; only then is an Indexed
            // palette tried.
            int kanalen = Kanalen(doc, csObj);
            if (kanalen == 0)
            {
                palet = Palet(doc, csObj, out kanalen);
                if (palet == null) return null; // CMYK, separaties...: onaangeraakt
            }
            // codering: Flate, DCT of ongecomprimeerd; overige filters onaangeraakt
            string filt = FilterNaam(doc, d);
            bool jpeg = filt == "DCTDecode";
            // A filter chain comes back from FilterNaam as "?" and is rejected here along with any
            // other filter.
            if (!jpeg && filt != "FlateDecode" && filt != "") return null;
            // JPEG data is decoded straight to colour, so the palette could not be applied.
            if (jpeg && palet != null) return null;
            // dpi: de laagste van beide richtingen
            double dpi = Math.Min(breedte / (breedtePt / 72.0), hoogte / (hoogtePt / 72.0));
            // verkleinen alleen boven de drempel; anders alleen opnieuw coderen bij compact en zonder palet
            bool verkleinen = dpi > drempelDpi;
            // Without downsampling only mode 2 re-encodes, and never a palette image.
            if (!verkleinen && (!compact || palet != null)) return null;
            PdfiumRenderer.RauwBeeld rb;
            // SMask: de dekking gaat mee bij verkleinen
            PdfRef maskRef = d.Get("SMask") as PdfRef;
            // The mask is resolved before decoding because its object number is needed again when
            // the new mask is written.
            PdfStream sm = maskRef != null ? doc.Resolve(maskRef) as PdfStream : null;
            byte[] dekking = null;
            if (jpeg)
            {
                rb = Beelddecoder.NaarBgra(st.Raw);
            }
            else
            {
                byte[] raw = Filters.Decode(d, st.Raw, doc.Resolve);
                int nk = (palet != null) ? 1 : kanalen;
                // A length of width × height × channels is needed; the product is taken as long so
                // large images cannot overflow the comparison.
                if (raw == null || raw.Length < (long)breedte * hoogte * nk) return null;
                rb = new PdfiumRenderer.RauwBeeld();
                rb.Breedte = breedte; rb.Hoogte = hoogte; rb.Stride = breedte * 4;
                // Pixels are written in B, G, R, A order with full opacity; alpha is filled in
                // later if a soft mask comes along.
                rb.Pixels = new byte[breedte * hoogte * 4];
                for (int i = 0; i < breedte * hoogte; i++)
                {
                    int j = i * 4;
                    if (palet != null)
                    {
                        // Each palette entry takes kanalen bytes. An index past the end falls back
                        // to entry 0. Example: an RGB palette of 4 colours is 12 bytes; index 5
                        // gives p = 15, and 15 + 3 > 12, so p becomes 0.
                        int p = raw[i] * kanalen;
                        if (p + kanalen > palet.Length) p = 0;
                        if (kanalen == 1) { rb.Pixels[j] = rb.Pixels[j + 1] = rb.Pixels[j + 2] = palet[p]; }
                        else { rb.Pixels[j] = palet[p + 2]; rb.Pixels[j + 1] = palet[p + 1]; rb.Pixels[j + 2] = palet[p]; }
                    }
                    else if (kanalen == 1)
                    {
                        byte g = raw[i]; rb.Pixels[j] = g; rb.Pixels[j + 1] = g; rb.Pixels[j + 2] = g;
                    }
                    else
                    {
                        // The RGB bytes of the source are swapped into BGR order.
                        rb.Pixels[j] = raw[i * 3 + 2]; rb.Pixels[j + 1] = raw[i * 3 + 1]; rb.Pixels[j + 2] = raw[i * 3];
                    }
                    rb.Pixels[j + 3] = 255;
                }
            }
            // Rejects a decoder result whose size differs from the Width and Height in the
            // dictionary, because the soft mask and the dpi both rely on them.
            if (rb == null || rb.Breedte != breedte || rb.Hoogte != hoogte) return null;
            // Only downsampling changes the pixel size, so only then must the mask be rebuilt;
            // otherwise the existing SMask still fits.
            if (verkleinen && d.Get("SMask") != null)
            {
                // The mask must be 8-bit, the same size as the image and without Matte, so its
                // bytes map one to one onto the pixels.
                if (sm == null || sm.Dict.Has("Matte")
                    || sm.Dict.IntValue("BitsPerComponent", 8) != 8
                    || sm.Dict.IntValue("Width", 0) != breedte
                    || sm.Dict.IntValue("Height", 0) != hoogte) return null;
                string smFilt = FilterNaam(doc, sm.Dict);
                if (smFilt != "FlateDecode" && smFilt != "") return null;
                dekking = Filters.Decode(sm.Dict, sm.Raw, doc.Resolve);
                if (dekking == null || dekking.Length < (long)breedte * hoogte) return null;
                // Alpha is stored in the pixel buffer so that Verklein averages colour and opacity
                // together.
                for (int i = 0; i < breedte * hoogte; i++) rb.Pixels[i * 4 + 3] = dekking[i];
            }
            // verkleinen tot het doel-dpi met een eenvoudig gemiddelde
            if (verkleinen)
            {
                // Example: 600 dpi down to 300 gives a factor of 0.5, so 3000 × 2000 pixels become
                // 1500 × 1000.
                double factor = doelDpi / dpi;
                rb = Verklein(rb, Math.Max(1, (int)Math.Round(breedte * factor)),
                    Math.Max(1, (int)Math.Round(hoogte * factor)), dekking != null);
            }
            // Nieuw beelddict: alle sleutels behalve lengte, filter, afmetingen en kleurruimte
            PdfDict nd = new PdfDict();
            // Every other key is kept, including SMask, whose reference stays valid because a new
            // mask is stored under the same number.
            foreach (KeyValuePair<string, PdfObject> kvp in d.Items)
                if (kvp.Key != "Length" && kvp.Key != "Filter" && kvp.Key != "DecodeParms"
                    && kvp.Key != "Width" && kvp.Key != "Height" && kvp.Key != "ColorSpace")
                    nd.Set(kvp.Key, kvp.Value);
            nd.Set("Width", new PdfNumber(rb.Breedte));
            nd.Set("Height", new PdfNumber(rb.Hoogte));
            // Verliesvrij (Flate) heeft voorrang zolang het hoogstens 30% groter is dan JPEG.
            PdfStream verliesvrij = null;
            if (!jpeg)
                verliesvrij = Verliesvrij(rb, Kopie(nd), d.Get("ColorSpace"), palet, kanalen);
            PdfStream gr = null;
            if (jpeg || compact)
            {
                byte[] jpg = Beelddecoder.NaarJpeg(rb, kwaliteit);
                PdfDict jd = Kopie(nd);
                // NaarJpeg always writes 24-bit RGB, so the JPEG is declared DeviceRGB even when
                // the source was grey.
                jd.Set("ColorSpace", new PdfName("DeviceRGB"));
                jd.Set("Filter", new PdfName("DCTDecode"));
                jd.Set("Length", new PdfNumber(jpg.Length));
                gr = new PdfStream(jd, jpg);
            }
            // Flate wins unless it is more than 30% larger than the JPEG. Example: Flate 130,000
            // bytes against JPEG 100,000 bytes keeps Flate; 131,000 bytes picks the JPEG.
            if (verliesvrij != null && (gr == null || verliesvrij.Raw.Length <= gr.Raw.Length * 1.3))
                gr = verliesvrij;
            // Re-encoding without downsampling must save at least 30%: a 100,000-byte original
            // needs a result below 70,000 bytes; a downsampled image only has to be smaller.
            double drempel = (!verkleinen && compact) ? 0.7 : 1.0;
            // Returning here leaves both the image and its soft mask untouched, because the mask
            // is only written after this check.
            if (gr.Raw.Length >= st.Raw.Length * drempel) return null;
            // verkleinde dekking als nieuw SMask
            if (dekking != null)
            {
                // The averaged alpha is taken back out of the pixel buffer at the new size.
                int nb = rb.Breedte * rb.Hoogte;
                byte[] sd = new byte[nb];
                for (int i = 0; i < nb; i++) sd[i] = rb.Pixels[(long)i * 4 + 3];
                PdfDict smd = Kopie(sm.Dict);
                smd.Remove("Filter"); smd.Remove("DecodeParms"); smd.Remove("Length");
                smd.Set("Width", new PdfNumber(rb.Breedte));
                smd.Set("Height", new PdfNumber(rb.Hoogte));
                // Stored under the existing mask's object number, so the SMask entry copied into
                // the new image dictionary points to the resized mask.
                doc.Objects[maskRef.Num] = PdfStream.FromPlain(smd, sd, true);
            }
            // Each replaced image counts once, as downsampled or as re-encoded only.
            if (verkleinen)
                res.Verkleind++;
            else
                res.Hercodeerd++;
            return gr;
        }

        /// <summary>
        /// Only the key table is new; the values are the same objects as in the source dictionary.
        /// </summary>
        private static PdfDict Kopie(PdfDict d)
        {
            PdfDict r = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in d.Items) r.Set(kv.Key, kv.Value);
            return r;
        }

        private static PdfStream Verliesvrij(PdfiumRenderer.RauwBeeld beeld, PdfDict nd,
            PdfObject origineleCs, byte[] palet, int kanalen)
        {
            // Palette images are written as plain grey or RGB because their pixels have been
            // expanded; other images keep their original colour space, ICCBased included.
            PdfObject cs = palet != null ? (PdfObject)new PdfName(kanalen == 1 ? "DeviceGray" : "DeviceRGB") : origineleCs;
            nd.Set("ColorSpace", cs);
            int npx = beeld.Breedte * beeld.Hoogte;
            byte[] raw = new byte[npx * kanalen];
            for (int i = 0; i < npx; i++)
            {
                int j = i * 4;
                // Grey is read from the green byte; for grey sources all three colour bytes are
                // equal.
                if (kanalen == 1) raw[i] = beeld.Pixels[j + 1];
                else { raw[i * 3] = beeld.Pixels[j + 2]; raw[i * 3 + 1] = beeld.Pixels[j + 1]; raw[i * 3 + 2] = beeld.Pixels[j]; }
            }
            return PdfStream.FromPlain(nd, raw, true);
        }

        /// <summary>
        /// Expects [/Indexed base hival lookup] with a grey or RGB base and the lookup as a string
        /// or stream. hival is not read; an index outside the lookup is handled by the fallback in
        /// Hercodeer.
        /// </summary>
        private static byte[] Palet(PdfDocument doc, PdfObject cs, out int kanalen)
        {
            kanalen = 0;
            PdfArray a = cs as PdfArray;
            if (a == null || a.Count != 4 || (doc.Resolve(a[0]) as PdfName)?.Value != "Indexed") return null;
            kanalen = Kanalen(doc, doc.Resolve(a[1]));
            if (kanalen != 1 && kanalen != 3) return null;
            PdfObject pObj = doc.Resolve(a[3]);
            if (pObj is PdfString) return ((PdfString)pObj).Bytes;
            // A lookup stream that cannot be decoded yields null, so the image stays as it is.
            if (pObj is PdfStream) { try { return ((PdfStream)pObj).GetDecoded(doc.Resolve); } catch (Exception) { } }
            return null;
        }

        /// <summary>
        /// Returns "" when there is no filter, and the name for a single filter, alone or in a
        /// one-element array; a chain or anything else gives "?".
        /// </summary>
        private static string FilterNaam(PdfDocument doc, PdfDict d)
        {
            PdfObject f = doc.Resolve(d.Get("Filter"));
            if (f == null) return ""; // ongecomprimeerd
            PdfName n = f as PdfName;
            if (n != null) return n.Value;
            PdfArray fa = f as PdfArray;
            if (fa != null && fa.Count == 1) { n = doc.Resolve(fa[0]) as PdfName; return n != null ? n.Value : "?"; }
            return "?";
        }

        /// <summary>
        /// Only DeviceGray, DeviceRGB and ICCBased profiles with N of 1 or 3 give a channel count;
        /// everything else gives 0.
        /// </summary>
        private static int Kanalen(PdfDocument doc, PdfObject cs)
        {
            PdfName n = cs as PdfName;
            if (n != null) return n.Value == "DeviceRGB" ? 3 : (n.Value == "DeviceGray" ? 1 : 0);
            PdfArray a = cs as PdfArray;
            if (a != null && a.Count == 2 && (doc.Resolve(a[0]) as PdfName)?.Value == "ICCBased")
            {
                PdfStream prof = doc.Resolve(a[1]) as PdfStream;
                int n2 = prof != null ? prof.Dict.IntValue("N", 0) : 0;
                if (n2 == 1 || n2 == 3) return n2;  // alleen het aantal kanalen uit het profiel telt
            }
            return 0;
        }

        /// <summary>
        /// Verkleinen met een eenvoudig gemiddelde per blok bronpixels.
        /// 'naarDekking': de kleur wordt naar dekking gewogen (R = Σ(R·A) / Σ(A)), zodat
        /// doorzichtige pixels de kleur aan de rand niet vertroebelen; de dekking zelf is
        /// het gewone gemiddelde.
        /// </summary>
        private static PdfiumRenderer.RauwBeeld Verklein(PdfiumRenderer.RauwBeeld bron, int nw, int nh)
        {
            return Verklein(bron, nw, nh, false);
        }
        /// <summary>
        /// Each target pixel averages a block of source pixels from floor(x·f) to ceil((x+1)·f).
        /// With a fractional ratio, neighbouring blocks share an edge pixel. Example: f = 2.5 gives
        /// columns 0–2 for x = 0 and 2–4 for x = 1. Max(x0 + 1) makes sure every block holds at
        /// least one pixel.
        /// </summary>
        private static PdfiumRenderer.RauwBeeld Verklein(PdfiumRenderer.RauwBeeld bron, int nw, int nh, bool naarDekking)
        {
            PdfiumRenderer.RauwBeeld nb = new PdfiumRenderer.RauwBeeld();
            nb.Breedte = nw; nb.Hoogte = nh; nb.Stride = nw * 4;
            nb.Pixels = new byte[nw * nh * 4];
            double f = (double)bron.Breedte / nw, g = (double)bron.Hoogte / nh;
            for (int y = 0; y < nh; y++)
            {
                int y0 = (int)(y * g), y1 = Math.Min(bron.Hoogte, Math.Max(y0 + 1, (int)Math.Ceiling((y + 1) * g)));
                for (int x = 0; x < nw; x++)
                {
                    int x0 = (int)(x * f), x1 = Math.Min(bron.Breedte, Math.Max(x0 + 1, (int)Math.Ceiling((x + 1) * f)));
                    long r = 0, gg = 0, b = 0, n = 0;
                    // Sums are kept as long so that colour × alpha over large blocks cannot
                    // overflow.
                    long r2 = 0, g2 = 0, b2 = 0, a2 = 0;
                    for (int v = y0; v < y1; v++)
                    {
                        int o = v * bron.Stride;
                        for (int u = x0; u < x1; u++)
                        {
                            int p = o + u * 4;
                            r += bron.Pixels[p]; gg += bron.Pixels[p + 1]; b += bron.Pixels[p + 2]; n++;
                            if (naarDekking)
                            {
                                int af = bron.Pixels[p + 3];
                                r2 += (long)bron.Pixels[p] * af;
                                g2 += (long)bron.Pixels[p + 1] * af;
                                b2 += (long)bron.Pixels[p + 2] * af;
                                a2 += af;
                            }
                        }
                    }
                    int q = (y * nw + x) * 4;
                    // In a fully transparent block a2 is 0, so the colour falls back to the plain
                    // average and alpha is 0.
                    if (naarDekking && a2 > 0)
                    {
                        nb.Pixels[q] = (byte)(r2 / a2); nb.Pixels[q + 1] = (byte)(g2 / a2);
                        // Opacity is the plain mean alpha of the block.
                        nb.Pixels[q + 2] = (byte)(b2 / a2); nb.Pixels[q + 3] = (byte)(a2 / n);
                    }
                    else
                    {
                        nb.Pixels[q] = (byte)(r / n); nb.Pixels[q + 1] = (byte)(gg / n);
                        nb.Pixels[q + 2] = (byte)(b / n); nb.Pixels[q + 3] = naarDekking ? (byte)0 : (byte)255;
                    }
                }
            }
            return nb;
        }

        /// <summary>
        /// PDF affine matrix [A B C D E F]; Maal puts the given matrix in front of the current one,
        /// which is how the cm operator concatenates onto the CTM.
        /// </summary>
        private struct Matrix
        {
            public double A, B, C, D, E, F;
            public static readonly Matrix Eenheid = new Matrix { A = 1, D = 1 };
            public Matrix Maal(double a, double b, double c, double d, double e, double f)
            {
                return new Matrix
                {
                    A = a * A + b * C, B = a * B + b * D,
                    C = c * A + d * C, D = c * B + d * D,
                    E = e * A + f * C + E, F = e * B + f * D + F
                };
            }
        }

        /// <summary>
        /// Loopt door de inhoud van een pagina of formulier, volgt de transformatiematrix en
        /// noteert per beeld de grootste getekende afmeting.
        /// </summary>
        private static void Scan(PdfDocument doc, byte[] data, PdfDict res, Matrix ctm,
            Dictionary<int, double[]> uit, int diepte)
        {
            // Light tokenizer: numbers pile up as operands, the last name read is kept for Do, and
            // the operands are cleared after every operator. Strings, hex strings and inline image
            // data are skipped so their bytes are not read as operators.
            if (data == null || diepte > MaxDiepte) return;
            Stack<Matrix> stapel = new Stack<Matrix>();
            List<double> nums = new List<double>();
            string naam = null;
            int i = 0;
            while (i < data.Length)
            {
                byte b = data[i];
                if (b <= 32) { i++; continue; }
                if (b == '%') { while (i < data.Length && data[i] != 10 && data[i] != 13) i++; continue; }
                if (b == '(')
                {
                    int diep = 1; i++;
                    while (i < data.Length && diep > 0)
                    {
                        byte x = data[i++];
                        // A backslash skips the next byte, so escaped parentheses do not change
                        // the nesting depth.
                        if (x == '\\') i++; else if (x == '(') diep++; else if (x == ')') diep--;
                    }
                    nums.Clear(); continue;
                }
                if (b == '<')
                {
                    // "<<" only opens a dictionary and is skipped as a delimiter; a single '<'
                    // starts a hex string, which is skipped up to '>'.
                    if (i + 1 < data.Length && data[i + 1] == '<') { i += 2; continue; }
                    while (i < data.Length && data[i] != '>') i++;
                    i++; nums.Clear(); continue;
                }
                if (b == '>' || b == '[' || b == ']' || b == '{' || b == '}') { i++; continue; }
                if (b == '/')
                {
                    // The name is not cleared by operators, so Do uses the most recent name read.
                    int s = ++i;
                    while (i < data.Length && !Scheiding(data[i])) i++;
                    naam = Encoding.ASCII.GetString(data, s, i - s);
                    continue;
                }
                int w = i;
                while (i < data.Length && !Scheiding(data[i])) i++;
                // Only a stray ')' gets here with an empty token; stepping one byte keeps the loop
                // moving.
                if (i == w) { i++; continue; }
                string token = Encoding.ASCII.GetString(data, w, i - w);
                double v;
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { nums.Add(v); continue; }
                switch (token)
                {
                    case "q": stapel.Push(ctm); break;
                    // An unmatched Q is ignored rather than emptying the matrix.
                    case "Q": if (stapel.Count > 0) ctm = stapel.Pop(); break;
                    case "cm":
                        if (nums.Count >= 6)
                        {
                            // Uses the last six operands, so any extra numbers in front of them
                            // are ignored.
                            int n0 = nums.Count - 6;
                            ctm = ctm.Maal(nums[n0], nums[n0 + 1], nums[n0 + 2], nums[n0 + 3], nums[n0 + 4], nums[n0 + 5]);
                        }
                        break;
                    case "Do": Do(doc, res, naam, ctm, uit, diepte); break;
                    case "BI":
                        while (i + 2 < data.Length && !(data[i] <= 32 && data[i + 1] == 'E' && data[i + 2] == 'I')) i++;
                        i += 3;
                        break;
                }
                nums.Clear();
            }
        }

        /// <summary>
        /// Only XObjects given as indirect references count, because the image key is the object
        /// number.
        /// </summary>
        private static void Do(PdfDocument doc, PdfDict res, string naam, Matrix ctm,
            Dictionary<int, double[]> uit, int diepte)
        {
            if (naam == null || res == null) return;
            PdfDict xo = doc.ResolveDict(res.Get("XObject"));
            if (xo == null) return;
            PdfRef r = xo.Get(naam) as PdfRef;
            PdfStream st = r != null ? doc.Resolve(r) as PdfStream : null;
            if (st == null) return;
            string subtype = st.Dict.NameValue("Subtype");
            if (subtype == "Image")
            {
                // The drawn size is the length of the unit square's edges after the CTM. Example:
                // "200 0 0 100 0 0 cm" gives 200 × 100 pt, and the same image rotated 90° ([0 200
                // -100 0]) gives the same sizes.
                double bx = Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B), by = Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D);
                double[] m;
                // Keeps the largest width and height over all uses, possibly taken from different
                // placements.
                if (!uit.TryGetValue(r.Num, out m)) uit[r.Num] = m = new double[2];
                if (bx > m[0]) m[0] = bx;
                if (by > m[1]) m[1] = by;
            }
            else if (subtype == "Form")
            {
                Matrix nieuw = ctm;
                PdfArray fm = doc.Resolve(st.Dict.Get("Matrix")) as PdfArray;
                // The form's Matrix is applied on top of the current CTM before its content is
                // scanned.
                if (fm != null && fm.Count == 6) nieuw = nieuw.Maal(fm.NumAt(0), fm.NumAt(1), fm.NumAt(2), fm.NumAt(3), fm.NumAt(4), fm.NumAt(5));
                // A form without its own Resources uses those of the content that draws it.
                PdfDict fr = doc.ResolveDict(st.Dict.Get("Resources")) ?? res;
                byte[] fb;
                try { fb = st.GetDecoded(doc.Resolve); } catch (Exception) { return; }
                Scan(doc, fb, fr, nieuw, uit, diepte + 1);
            }
        }

        /// <summary>
        /// Whitespace and the PDF delimiter characters end a token.
        /// </summary>
        private static bool Scheiding(byte b)
        {
            return b <= 32 || b == '/' || b == '(' || b == ')' || b == '<' || b == '>'
                || b == '[' || b == ']' || b == '{' || b == '}' || b == '%';
        }

    }
}
