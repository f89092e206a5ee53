/*
 * Represents an image placed on a PDF page. The constructor loads the file once for on-screen
 * drawing, while export reads the file again through the PDF library. On screen the bitmap is
 * stretched into the given bounds, with a grey box and red warning sign when nothing was loaded.
 * Export scales the normalized bounds by the page size, and a shared cache adds each file path to
 * the document once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DebenuPDFLibraryDLL1611;
using TalbeNia;
using ObneVio;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace SyreVik
{
    /// <summary>
    /// Overlay-object voor een afbeelding.
    /// Laadt de bitmap via ObneVio.Afbeelding.Laad() — gebruikt GDI alleen voor laden/tekenen.
    /// </summary>
    public class ImageOverlayObject : PdfOverlayObject
    {
        private readonly Image _image;
        public string FilePath { get; }

        public ImageOverlayObject(string filePath)
        {
            FilePath = filePath;
            // When the file is missing, _image stays null, so AspectRatio falls back to 1 and
            // DrawContent draws the placeholder.
            if (File.Exists(filePath))
                _image = ObneVio.Afbeelding.Laad(filePath);
        }

        /// <summary>
        /// Width over height: for example, 800x400 gives 2. Returns 1 when there is no image or the
        /// height is zero, so callers never divide by zero.
        /// </summary>
        public float AspectRatio =>
            _image != null && _image.Height > 0 ? (float)_image.Width / _image.Height : 1f;

        public override void DrawContent(Graphics g, RectangleF bounds)
        {
            if (_image != null)
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_image, bounds);
            }
            else
            {
                g.FillRectangle(Brushes.LightGray, bounds);
                using (var sf = StringFormat.GenericDefault)
                    g.DrawString("⚠", SystemFonts.DefaultFont, Brushes.Red, bounds, sf);
            }
        }

        public override void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
            Dictionary<string, int> imgCache,
            System.Collections.Generic.List<string> fntNames, System.Collections.Generic.List<int> fntIds)
        {
            if (!File.Exists(FilePath)) return;

            // imgCache is shared by all objects in one export, so a second overlay with the same
            // path reuses the stored image id.
            if (!imgCache.ContainsKey(FilePath))
                imgCache[FilePath] = dpl.AddImageFromFile(FilePath, 6);

            dpl.SelectImage(imgCache[FilePath]);

            // Normalized fractions times page size: for example, X 0.25 on a 600-wide page gives
            // 150.
            double x = NormalizedBounds.X * pdfW;
            double y = NormalizedBounds.Y * pdfH;
            double w = NormalizedBounds.Width * pdfW;
            double h = NormalizedBounds.Height * pdfH;
            dpl.DrawImage(x, y, w, h);
        }

        ~ImageOverlayObject() { _image?.Dispose(); }
    }
}
