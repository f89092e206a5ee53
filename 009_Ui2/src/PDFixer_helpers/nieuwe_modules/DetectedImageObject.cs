/*
 * Represents an image found on a page as an overlay that can be hidden or replaced. In the editor
 * it draws a dashed translucent blue box, a white box when hidden, or a preview of the chosen
 * replacement file. On save, ApplyToPdf paints the box white in the PDF and draws the replacement
 * over it. SetReplacement loads a detached bitmap copy for the preview and clears the hidden flag.
 * The caller's cache gives one image id per file path.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace PDFixer
{
    /// <summary>
    /// Een afbeelding die PDFixer heeft gevonden op een pagina.
    ///
    /// De afbeelding kan verborgen worden (het vak wordt wit) of vervangen.
    /// </summary>
    public class DetectedImageObject : PdfOverlayObject
    {
        /// <summary>
        /// Alpha 50 of 255 keeps the fill translucent, so the image underneath stays visible in the
        /// editor.
        /// </summary>
        private static readonly Color _fillColor = Color.FromArgb(50, 0, 120, 255);
        private static readonly Color _borderColor = Color.FromArgb(200, 0, 80, 200);

        /// <summary>
        /// Owned bitmap used only for drawing; each SetReplacement disposes it and loads a new one.
        /// </summary>
        private Image? _replacementPreview;

        /// <summary>Het object-nummer van de afbeelding in de PDF.</summary>
        public int ImageXObjectId { get; }

        /// <summary>De vervangende afbeelding, als die is gekozen.</summary>
        public string? ReplacementPath { get; private set; }

        /// <summary>Volledig verborgen (vak wordt leeggemaakt).</summary>
        public bool IsHidden { get; set; }

        public DetectedImageObject(int imageXObjectId)
        {
            ImageXObjectId = imageXObjectId;
        }

        /// <summary>
        /// If loading fails, the preview becomes null while ReplacementPath still holds the path,
        /// so the editor shows the plain box but ApplyToPdf still draws the file if it exists.
        /// </summary>
        public void SetReplacement(string filePath)
        {
            ReplacementPath = filePath;
            _replacementPreview?.Dispose();
            _replacementPreview = LaadLos(filePath);
            IsHidden = false;
        }

        /// <summary>
        /// Kopie van het bestand, zodat het niet vergrendeld blijft door GDI+.
        /// </summary>
        private static Image? LaadLos(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return null;
            try
            {
                if (!File.Exists(pad)) return null;
                // FileShare.ReadWrite allows opening a file another process has open for writing.
                // Copying into a new Bitmap, then disposing the stream, leaves no handle on the
                // file afterwards.
                using var stream = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var bron = Image.FromStream(stream, false, true);
                return new Bitmap(bron);
            }
            catch { return null; }
        }

        public override void DrawContent(Graphics g, RectangleF bounds, float pageScale)
        {
            // A replacement preview takes priority over the hidden look; SetReplacement also
            // clears IsHidden.
            if (_replacementPreview != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_replacementPreview, bounds);
                return;
            }

            if (IsHidden)
            {
                // Wit vak als preview van de verborgen staat
                g.FillRectangle(Brushes.White, bounds);
                if (!IsSelected)
                    using (var pen = new Pen(Color.Silver))
                        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                return;
            }

            // Halfdoorzichtig blauw vak met label
            using (var b = new SolidBrush(_fillColor))
                g.FillRectangle(b, bounds);
            using (var pen = new Pen(_borderColor, 1.5F))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
            // The label is only drawn in boxes wider than 30 and taller than 14 pixels; smaller
            // boxes show just the frame.
            if (bounds.Width > 30 && bounds.Height > 14)
            {
                using var br = new SolidBrush(Color.FromArgb(200, 0, 60, 160));
                g.DrawString("Afbeelding", SystemFonts.SmallCaptionFont, br, bounds.X + 3, bounds.Y + 3);
            }
        }

        public override void ApplyToPdf(
            DebenuPDFLibraryDLL1611.PDFLibrary dpl,
            double pdfW, double pdfH,
            System.Collections.Generic.Dictionary<string, int> imgCache,
            System.Collections.Generic.List<string> fntNames,
            System.Collections.Generic.List<int> fntIds)
        {
            // An untouched image leaves the PDF unchanged.
            if (!IsHidden && ReplacementPath == null) return;

            // Bounds are fractions of the page: X 0.25 on a page 600 wide gives px 150.
            double px = NormalizedBounds.X * pdfW;
            double py = NormalizedBounds.Y * pdfH;
            double pw = NormalizedBounds.Width * pdfW;
            double ph = NormalizedBounds.Height * pdfH;

            // Eerst wit overschilderen
            dpl.SetFillColor(1, 1, 1);
            // The white box covers the old image; for a hidden image this is the whole change.
            dpl.DrawBox(px, py, pw, ph, 1);

            // Dan eventuele nieuwe afbeelding
            if (!string.IsNullOrEmpty(ReplacementPath) && System.IO.File.Exists(ReplacementPath))
            {
                // The file path is the key, so a file used in several boxes is added to the
                // document once and then reused by id.
                if (!imgCache.ContainsKey(ReplacementPath))
                    imgCache[ReplacementPath] = dpl.AddImageFromFile(ReplacementPath, 6);

                dpl.SelectImage(imgCache[ReplacementPath]);
                dpl.DrawImage(px, py, pw, ph);
            }
        }
    }
}
