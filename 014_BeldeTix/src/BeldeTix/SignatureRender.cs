using System;
using System.Drawing;
using System.IO;
using DebenuPDFLibraryDLL1611;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// Een pagina van een PDF uitrekenen als voorbeeld voor het plaatsblad, via
    /// RenderPageToFile naar een tijdelijke JPEG.
    /// </summary>
    public class SignatureRender : IDisposable
    {
        private PDFLibrary _dpl;
        private bool _ok;
        private readonly string _tempDir;
        // Standaardformaat (A4, in punten) als er geen pagina is.
        public const double A4_W = 595.2756;
        public const double A4_H = 841.8898;

        public SignatureRender()
        {
            _tempDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evriza", "temp");
            try { Directory.CreateDirectory(_tempDir); } catch { }

            try
            {
                string installDir = AppDomain.CurrentDomain.BaseDirectory;
                _dpl = new PDFLibrary(Path.Combine(installDir, "Evriza.dll"));
                // The library is usable only when UnlockKey returns 1. Otherwise Available stays
                // false and RenderPage returns null.
                _ok = _dpl.UnlockKey(FB.debenukey) == 1;
                if (_ok)
                {
                    _dpl.SetOrigin(1);
                    // The renderer DLL is set only after a successful unlock.
                    _dpl.SetDPLRFileName(Path.Combine(installDir, "Evriza_render.dll"));
                }
            }
            catch { _dpl = null; _ok = false; }
        }

        public bool Available { get { return _ok && _dpl != null; } }

        public int PageCount { get; private set; }
        public double PageWidth { get; private set; }
        public double PageHeight { get; private set; }

        /// <summary>Een pagina uitrekenen van <paramref name="file"/>. Geeft de pagina-afmeting in
        /// <see cref="PageWidth"/>/<see cref="PageHeight"/> (punten) en het aantal pagina's in
        /// <see cref="PageCount"/>. Null als het bestand niet geopend of uitgerekend kan worden.
        /// Het document wordt na afloop weer gesloten.</summary>
        public Image RenderPage(string file, int page, int dpi)
        {
            // Defaults are reset first, so a failed call leaves A4 and zero pages rather than
            // values from an earlier file.
            PageCount = 0;
            PageWidth = A4_W;
            PageHeight = A4_H;

            if (!Available || string.IsNullOrEmpty(file)) return null;
            try { if (!File.Exists(file)) return null; } catch { return null; }

            int selIdx = 0;
            try
            {
                if (_dpl.LoadFromFile(file, "") != 1) return null;
                selIdx = _dpl.SelectedDocument();
                PageCount = _dpl.PageCount();
                // The page is clamped to 1..PageCount. For example, page 9 of a 3-page file
                // renders page 3.
                if (page < 1) page = 1;
                if (PageCount > 0 && page > PageCount) page = PageCount;
                _dpl.SelectPage(page);
                PageWidth = _dpl.PageWidth();
                PageHeight = _dpl.PageHeight();
                if (PageWidth <= 0 || PageHeight <= 0) { PageWidth = A4_W; PageHeight = A4_H; }

                string tmp = Path.Combine(_tempDir, "sign_sheet.jpg");
                // Every call writes the same temp file. Deleting it first means a failed render
                // never returns the image of an earlier call.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                _dpl.SelectRenderer(3);
                _dpl.SetJPEGQuality(85);

                if (_dpl.RenderPageToFile(dpi, page, 1, tmp) != 1) return null;
                if (!File.Exists(tmp)) return null;

                // Een losse kopie teruggeven, zodat het tijdelijke bestand niet vergrendeld blijft.
                using (FileStream fs = new FileStream(tmp, FileMode.Open, FileAccess.Read))
                using (Image img = Image.FromStream(fs))
                    return new Bitmap(img);
            }
            catch { return null; }
            finally
            {
                // selIdx stays 0 when loading failed, so only a document that was actually loaded
                // is removed. Without this, documents would pile up across calls.
                try { if (selIdx != 0) _dpl.RemoveDocument(selIdx); } catch { }
            }
        }

        /// <summary>
        /// Een leeg voorbeeldblad (wit, met grijze lijntjes als "inhoud"), getekend met GDI+.
        /// Geeft <c>null</c> als het formaat te klein is.
        /// </summary>
        public static Image BlankSheet(int width, int height)
        {
            // Below 8 pixels there is no room for the minimum 8-pixel margin.
            if (width < 8 || height < 8) return null;
            Bitmap bmp = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // For example, 400x560 gives margin 50, line height 6 and gap 18. That makes a
                // header bar 100 wide and 18 high, then grey lines every 24 pixels, with every
                // seventh line at half width.
                int m = Math.Max(8, width / 8);
                int l = Math.Max(2, height / 90);
                int gap = l * 3;
                int y = m;
                // Kop-balkje
                using (SolidBrush b = new SolidBrush(Color.FromArgb(205, 209, 214)))
                using (SolidBrush b2 = new SolidBrush(Color.FromArgb(228, 231, 234)))
                {
                    g.FillRectangle(b, m, y, (width - 2 * m) / 3, l * 3);
                    y += l * 3 + gap * 3;
                    for (int i = 0; y < height - m * 2; i++)
                    {
                        int w = width - 2 * m;
                        if (i % 7 == 6) w = w / 2;
                        g.FillRectangle(b2, m, y, w, l);
                        y += l + gap;
                    }
                }
            }
            return bmp;
        }

        public void Dispose()
        {
            // Release errors are ignored. Afterwards Available is false, so RenderPage returns
            // null.
            try { if (_dpl != null) _dpl.ReleaseLibrary(); } catch { }
            _dpl = null; _ok = false;
        }
    }
}
