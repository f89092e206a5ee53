/*
 * Renders single PDF pages through a natively loaded PDFium library into BGRA pixel buffers or
 * GDI+ bitmaps, and saves bitmaps in a format chosen by file extension. Beschikbaar finds and
 * loads the native library once, and it must succeed before any PDFium call. RenderPageRaw calls
 * it and then, under the shared PdfiumSlot lock, turns Brotli streams into Flate, pins the bytes,
 * and opens the document and the page. It renders the page and its form layer into a managed
 * buffer and releases the native handles innermost first. RenderPage turns that buffer into a
 * Bitmap via NaarBitmap, while the load outcome and the last Brotli conversion live in static
 * fields shared by every caller.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace TalbeNia
{
    /// <summary>
    /// PDF-paginaweergave via de PDFium-bibliotheek (pdfium.dll).
    /// Bitmap: BGRA onder PDFium, dus 32bppArgb onder .NET.
    /// </summary>
    public static class PdfiumRenderer
    {
        /// <summary>
        /// Serialises the one-time library search; _initialized and _loadError are read and written
        /// only inside this lock.
        /// </summary>
        private static readonly object InitLock = new object();
        private static bool _initialized;
        /// <summary>
        /// Once set, every later Beschikbaar call returns this message at once without searching
        /// the disk again.
        /// </summary>
        private static string _loadError;

        /// <summary>
        /// RenderPageRaw holds this for the whole load-render-close sequence, and it also guards
        /// the _brotliBron/_brotliUit cache.
        /// </summary>
        internal static readonly object PdfiumSlot = new object(); // PDFium is niet threadsafe: één document tegelijk

        /// <summary>
        /// PDFium format code for four bytes per pixel stored B,G,R,A, the same byte order GDI+
        /// uses for Format32bppArgb, so no channel swapping is needed.
        /// </summary>
        private const int FPDFBitmap_BGRA = 4;
        /// <summary>
        /// Render flag that includes annotations; it is passed to both the page render and the
        /// form-layer draw.
        /// </summary>
        private const int FPDF_ANNOT = 0x01;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);

        // Buiten Windows: dlopen (RTLD_NOW | RTLD_GLOBAL); Mono zelf vindt "pdfium.dll" via de dllmap in TalbeNia.dll.config.
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string path, int flags);

        /// <summary>
        /// Every platform other than Win32NT takes the dlopen branch and looks for libpdfium.so.
        /// </summary>
        private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        // ---------- PDFium kernbibliotheek (pdfium.dll: doc/page/bitmap/render) ----------

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_InitLibrary();

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_CloseDocument(IntPtr doc);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FPDF_GetPageCount(IntPtr doc);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadPage(IntPtr doc, int pageIndex);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_ClosePage(IntPtr page);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageWidthF(IntPtr page);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern float FPDF_GetPageHeightF(IntPtr page);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY,
            int sizeX, int sizeY, int rotate, int flags);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        // ---------- Formulieromgeving (pdfium.dll, FPDF_FORMFILL) ----------

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr formInfo);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr formHandle);

        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_FFLDraw(IntPtr formHandle, IntPtr bitmap, IntPtr page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        /// <summary>
        /// Welke PDFium-bibliotheek dit proces moet laden (x86 of x64) — hetzelfde
        /// platform als het proces zelf.
        /// </summary>
        private static string Architectuur()
        {
            // Off Windows the OS architecture names the subfolder (Architecture.Arm64 becomes
            // "arm64"); on Windows the process bitness decides, so a 32-bit process gets "x86"
            // even on a 64-bit OS.
            if (!Windows) return RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(); // x64, arm64
            return IntPtr.Size == 8 ? "x64" : "x86";
        }

        /// <summary>
        /// Bibliotheeknamen van de PDF-render-runtime.
        /// </summary>
        private static string[] Bibliotheeknamen()
        {
            // A single name per platform, so the candidate list holds the environment variable
            // plus six paths.
            return new[] { Windows ? "pdfium.dll" : "libpdfium.so" };
        }

        /// <summary>
        /// Both branches yield IntPtr.Zero on failure, which Beschikbaar treats as "try the next
        /// candidate".
        /// </summary>
        private static IntPtr Laad(string pad) { return Windows ? LoadLibrary(pad) : dlopen(pad, 0x102); }

        /// <summary>
        /// Laadt pdfium.dll en roept FPDF_InitLibrary aan.
        /// Resolutievolgorde: ${TALBENIAIUM}, naast de assembly, arch\, pdfium\arch\bin\,
        /// ..\pdfium\arch\bin\, ..\..\pdfium\arch\bin\, ..\Frameworks\.
        /// </summary>
        public static bool Beschikbaar(out string reden)
        {
            lock (InitLock)
            {
                // Success is sticky: a second call neither reloads nor re-initialises PDFium.
                if (_initialized) { reden = null; return true; }
                if (_loadError != null) { reden = _loadError; return false; }

                string arch = Architectuur();
                string baseDir = Path.GetDirectoryName(typeof(PdfiumRenderer).Assembly.Location);
                // When Location yields no directory, the application base directory is used, and
                // "." only as a last resort.
                if (string.IsNullOrEmpty(baseDir)) baseDir = AppContext.BaseDirectory ?? ".";

                var kandidaten = new System.Collections.Generic.List<string>();
                // The environment variable is tried first so an explicit path wins; when unset it
                // adds null, which the loop skips.
                kandidaten.Add(Environment.GetEnvironmentVariable("TALBENIAIUM"));
                foreach (string naam in Bibliotheeknamen())
                {
                    kandidaten.Add(Path.Combine(baseDir, naam));                       // naast de exe
                    kandidaten.Add(Path.Combine(baseDir, arch, naam));                 // x64\ of x86\
                    kandidaten.Add(Path.Combine(new[] { baseDir, "pdfium", arch, "bin", naam }));
                    kandidaten.Add(Path.Combine(new[] { baseDir, "..", "pdfium", arch, "bin", naam }));
                    kandidaten.Add(Path.Combine(new[] { baseDir, "..", "..", "pdfium", arch, "bin", naam }));
                    kandidaten.Add(Path.Combine(baseDir, "..", "Frameworks", naam));    // macOS-bundle
                }

                foreach (string pad in kandidaten)
                {
                    if (string.IsNullOrEmpty(pad)) continue;
                    if (!File.Exists(pad)) continue;
                    // The full path makes the loader take exactly this file; an existing file that
                    // fails to load does not stop the search.
                    var h = Laad(Path.GetFullPath(pad));
                    if (h == IntPtr.Zero) continue;
                    // Runs only after a native module was loaded, so the pdfium.dll entry points
                    // can bind; it runs at most once per process because _initialized
                    // short-circuits later calls.
                    FPDF_InitLibrary();
                    _initialized = true;
                    reden = null;
                    return true;
                }

                // Names the first library and the architecture, e.g. "pdfium.dll (x64) niet
                // gevonden of niet laadbaar".
                _loadError = Bibliotheeknamen()[0] + " (" + arch + ") niet gevonden of niet laadbaar";
                reden = _loadError;
                return false;
            }
        }

        /// <summary>PDFium kent geen /BrotliDecode (PDF 2.0, "Opslaan als PDF 2.0"): zulke streams gaan voor de
        /// weergave eerst naar Flate, zoals bij de PDF/A-omzetting. Lukt dat niet, dan het document zoals het is.
        /// De editor rendert pagina na pagina uit dezelfde bytes: de laatste uitkomst blijft bewaard (onder PdfiumSlot).</summary>
        private static byte[] ZonderBrotli(byte[] pdf)
        {
            // The cache compares the array reference, not its contents, so a different array with
            // identical bytes is scanned again.
            if (!ReferenceEquals(pdf, _brotliBron))
            {
                _brotliBron = pdf;
                // A plain byte scan decides first, so documents without Brotli are never parsed
                // and are returned as the same array.
                _brotliUit = Signing.OndertekeningScan.Bevat(pdf, "/BrotliDecode") ? BrotliNaarFlate(pdf) : pdf;
            }
            return _brotliUit;
        }

        private static byte[] _brotliBron, _brotliUit;

        private static byte[] BrotliNaarFlate(byte[] pdf)
        {
            try
            {
                PdfDocument doc = PdfDocument.Load(pdf);
                bool omgezet = false;
                foreach (var s in doc.Objects.Values)
                {
                    var st = s as Cos.PdfStream;
                    // Skips non-stream objects and streams whose filter chain has no Brotli;
                    // doc.Resolve lets indirect filter entries be followed.
                    if (st == null || !Cos.Filters.BevatBrotli(st.Dict, doc.Resolve)) continue;
                    st.Raw = Cos.Filters.TranscodeerBrotli(st.Dict, st.Raw, doc.Resolve);
                    // Length must match the new raw bytes, or the saved stream would be read with
                    // the old size.
                    st.Dict.Set("Length", new Cos.PdfNumber(st.Raw.Length));
                    omgezet = true;
                }
                // The document is re-serialised only when at least one stream changed; otherwise
                // the caller gets its own array back.
                return omgezet ? doc.Save(false) : pdf;
            }
            catch (Exception) { return pdf; }
        }

        /// <summary>Rauwe pagina: ongemanipuleerde BGRA-pixels (voor beeldvergelijking).</summary>
        public static RauwBeeld RenderPageRaw(byte[] pdf, int pageNumber, double dpi)
        {
            string reden;
            // Every PDFium call below needs the library loaded, so an unavailable library surfaces
            // as InvalidOperationException carrying the load reason.
            if (!Beschikbaar(out reden))
                throw new InvalidOperationException(reden);

            lock (PdfiumSlot)
            {
                pdf = ZonderBrotli(pdf);
                // PDFium reads straight from this memory while the document is open, so the array
                // stays pinned until the outermost finally, after FPDF_CloseDocument.
                var gc = GCHandle.Alloc(pdf, GCHandleType.Pinned);
                try
                {
                    IntPtr doc = FPDF_LoadMemDocument(gc.AddrOfPinnedObject(), pdf.Length, null);
                    if (doc == IntPtr.Zero)
                        throw new InvalidOperationException("PDFium kan het document niet lezen");
                    try
                    {
                        // Page numbers are 1-based and checked against the page count before
                        // loading: for a 3-page file, 1..3 pass and map to indices 0..2.
                        if (pageNumber < 1 || pageNumber > FPDF_GetPageCount(doc))
                            throw new ArgumentOutOfRangeException("pageNumber");
                        IntPtr page = FPDF_LoadPage(doc, pageNumber - 1);
                        if (page == IntPtr.Zero)
                            throw new InvalidOperationException("PDFium kan de pagina niet laden");
                        try
                        {
                            float w = FPDF_GetPageWidthF(page), h = FPDF_GetPageHeightF(page);
                            // Points become pixels at 72 points per inch; A4 width 595.276 pt at
                            // 150 dpi gives 1240.16, ceiling 1241. The small subtraction keeps an
                            // exact result such as 612 pt at 72 dpi at 612 instead of rounding
                            // float noise up to 613.
                            int wpx = Math.Max(1, (int)Math.Ceiling(w * dpi / 72.0 - 0.0001));
                            int hpx = Math.Max(1, (int)Math.Ceiling(h * dpi / 72.0 - 0.0001));
                            int stride = wpx * 4;
                            // For A4 at 150 dpi this is 4964 bytes per row times 1754 rows.
                            var pixels = new byte[stride * hpx];
                            var gp = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                            try
                            {
                                // The bitmap uses the pinned managed array as its backing store,
                                // so PDFium writes pixels directly into pixels.
                                IntPtr bmp = FPDFBitmap_CreateEx(wpx, hpx, FPDFBitmap_BGRA,
                                    gp.AddrOfPinnedObject(), stride);
                                if (bmp == IntPtr.Zero)
                                    throw new InvalidOperationException("PDFium-bitmap mislukt");
                                // Opaque white background first, since rendering only paints
                                // content and unpainted areas would otherwise stay transparent
                                // black.
                                FPDFBitmap_FillRect(bmp, 0, 0, wpx, hpx, 0xFFFFFFFF);
                                FPDF_RenderPageBitmap(bmp, page, 0, 0, wpx, hpx, /*rotate*/ 0, FPDF_ANNOT);
                                // Drawn after the page so form-field appearances land on top of
                                // the page content.
                                TekenFormulierlaag(doc, page, bmp, wpx, hpx); // formuliervelden
                                // Destroyed before gp.Free because the bitmap points into the
                                // pinned buffer; the pixel data survives because the managed array
                                // owns it.
                                FPDFBitmap_Destroy(bmp);
                            }
                            finally { gp.Free(); }
                            // Returned only after the enclosing finally blocks have closed the
                            // page, document and pin.
                            return new RauwBeeld { Breedte = wpx, Hoogte = hpx, Stride = stride, Pixels = pixels };
                        }
                        finally { FPDF_ClosePage(page); }
                    }
                    finally { FPDF_CloseDocument(doc); }
                }
                finally { gc.Free(); }
            }
        }

        /// <summary>
        /// Top-down rows of BGRA pixels; Stride is Breedte * 4 with no padding, as produced by
        /// RenderPageRaw.
        /// </summary>
        public sealed class RauwBeeld
        {
            public int Breedte;
            public int Hoogte;
            public int Stride;
            public byte[] Pixels;
        }

        /// <summary>
        /// Rendert pagina pageNumber (1-based) van het document pdf op dpi.
        /// </summary>
        public static Bitmap RenderPage(byte[] pdf, int pageNumber, double dpi)
        {
            return NaarBitmap(RenderPageRaw(pdf, pageNumber, dpi));
        }

        /// <summary>
        /// Converteert de rauwe BGRA-buffer naar een .NET-bitmap (32bppArgb); de
        /// BGRA-geheugenlay-out komt overeen met Format32bppArgb.
        /// </summary>
        public static Bitmap NaarBitmap(RauwBeeld r)
        {
            var bmp = new Bitmap(r.Breedte, r.Hoogte, PixelFormat.Format32bppArgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, r.Breedte, r.Hoogte), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < r.Hoogte; y++)
                    Marshal.Copy(r.Pixels, y * r.Stride, new IntPtr(bd.Scan0.ToInt64() + (long)y * bd.Stride), r.Stride);
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        /// <summary>
        /// Tekent de formulierlaag boven de al getekende pagina.
        /// </summary>
        private static void TekenFormulierlaag(IntPtr doc, IntPtr page, IntPtr bitmap, int wpx, int hpx)
        {
            IntPtr foi = IntPtr.Zero;
            IntPtr form = IntPtr.Zero;
            try
            {
                // AllocHGlobal does not zero memory, so every byte is cleared before the version
                // is written.
                foi = Marshal.AllocHGlobal(256); // FPDF_FORMFILLINFO: version=2 rest nul
                for (int i = 0; i < 256; i++) Marshal.WriteByte(foi, i, 0);
                // Version 2 is written into the first int; with all callback slots zero, the
                // environment can draw but has no application callbacks.
                Marshal.WriteInt32(foi, 0, 2);
                form = FPDFDOC_InitFormFillEnvironment(doc, foi);
                if (form == IntPtr.Zero) return;
                FPDF_FFLDraw(form, bitmap, page, 0, 0, wpx, hpx, 0, FPDF_ANNOT);
            }
            catch (Exception) { /* formulierlaag is decoratief; render houdt stand */ }
            finally
            {
                // The form environment is exited before the info block is freed, since that block
                // was passed to it at init.
                if (form != IntPtr.Zero)
                {
                    try { FPDFDOC_ExitFormFillEnvironment(form); } catch (Exception) { }
                }
                if (foi != IntPtr.Zero) Marshal.FreeHGlobal(foi);
            }
        }

        /// <summary>
        /// Slaat bmp op in het formaat dat de bestandsextensie aangeeft
        /// (.png/.bmp/.tif/.tiff/.gif, anders jpeg met jpegQuality).
        /// </summary>
        public static void BewaarBitmap(Bitmap bmp, string fileName, int jpegQuality)
        {
            // A name without extension gives "" and falls through to JPEG.
            string ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            if (ext == ".png") { bmp.Save(fileName, ImageFormat.Png); return; }
            if (ext == ".bmp") { bmp.Save(fileName, ImageFormat.Bmp); return; }
            if (ext == ".tif" || ext == ".tiff") { bmp.Save(fileName, ImageFormat.Tiff); return; }
            if (ext == ".gif") { bmp.Save(fileName, ImageFormat.Gif); return; }
            ImageCodecInfo jpeg = null;
            // Scans all encoders for JPEG; if several match, the last one is used.
            foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                if (c.FormatID == ImageFormat.Jpeg.Guid) jpeg = c;
            // Without a JPEG encoder object the quality setting cannot be passed, so the default
            // JPEG save is used.
            if (jpeg == null) { bmp.Save(fileName, ImageFormat.Jpeg); return; }
            using (var prm = new EncoderParameters(1))
            {
                // Quality is clamped to 1..100: 0 becomes 1, 150 becomes 100.
                prm.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Max(1, Math.Min(100, jpegQuality)));
                bmp.Save(fileName, jpeg, prm);
            }
        }
    }
}
