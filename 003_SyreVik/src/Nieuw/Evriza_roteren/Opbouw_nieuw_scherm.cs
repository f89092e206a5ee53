/*
 * Three overlay types each draw a preview on a WinForms Graphics surface and then apply their
 * effect to a PDF page through the Debenu PDF library. On export, each type multiplies its
 * NormalizedBounds by the page width and height to get page coordinates. The text-block and image
 * types draw a translucent dashed rectangle on screen, or a plain white box once hidden. On export
 * they touch the page only when hidden or, for images, when replaced, painting white over the
 * area. The form-field type draws a light-yellow box and adds a new form field on every export.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SyreVik
{
    /// <summary>
    /// Detected text block overlay rectangle (yellow).
    /// </summary>
    public class DetectedTextBlockObject : PdfOverlayObject
    {
        private static readonly Color _fillColor   = Color.FromArgb(60, 255, 200, 0);
        private static readonly Color _borderColor = Color.FromArgb(200, 160, 110, 0);

        public string Text     { get; set; }
        public string FontName { get; set; }
        public double FontSize { get; set; }
        /// <summary>
        /// When set, the screen shows a white box and the export paints white over the block;
        /// otherwise the export leaves the page untouched.
        /// </summary>
        public bool IsHidden   { get; set; }

        public override void DrawContent(Graphics g, RectangleF bounds)
        {
            if (IsHidden)
            {
                g.FillRectangle(Brushes.White, bounds);
                // The silver outline is drawn only when the object is not selected.
                if (!IsSelected)
                    using (var p = new Pen(Color.Silver))
                        g.DrawRectangle(p, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                return;
            }

            using (var b = new SolidBrush(_fillColor))
                g.FillRectangle(b, bounds);

            using (var p = new Pen(_borderColor, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, bounds.X, bounds.Y, bounds.Width, bounds.Height);

            // A text preview is drawn only when there is text and the box is wider than 12 and
            // taller than 8 pixels, so tiny boxes stay unlabelled.
            if (!string.IsNullOrEmpty(Text) && bounds.Width > 12f && bounds.Height > 8f)
            {
                // Text longer than 60 characters is cut to 57 plus an ellipsis: a 100-character
                // text shows as 58 characters. The NoWrap and EllipsisCharacter settings trim it
                // further to fit the box.
                string preview = Text.Length > 60 ? Text.Substring(0, 57) + "…" : Text;
                using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
                                                    FormatFlags = StringFormatFlags.NoWrap })
                using (var tb = new SolidBrush(Color.FromArgb(200, 100, 60, 0)))
                    g.DrawString(preview, SystemFonts.SmallCaptionFont, tb, bounds, sf);
            }
        }

        public override void ApplyToPdf(DebenuPDFLibraryDLL1611.PDFLibrary dpl, double pdfW, double pdfH,
                                         Dictionary<string, int> imgCache,
                                         List<string> fntNames, List<int> fntIds)
        {
            // A visible text block adds nothing to the PDF; only a hidden one is covered.
            if (!IsHidden) return;
            // Cover original text with white
            double x = NormalizedBounds.X      * pdfW;
            // Example: a Y of 0.1 on a page height of 800 gives y = 80.
            double y = NormalizedBounds.Y      * pdfH;
            double w = NormalizedBounds.Width  * pdfW;
            double h = NormalizedBounds.Height * pdfH;
            dpl.SetFillColor(1.0, 1.0, 1.0);
            dpl.DrawBox(x, y, w, h, 1);
        }
    }
    /// <summary>
    /// Detected image XObject overlay rectangle.
    /// </summary>
    public class DetectedImageObject : PdfOverlayObject
    {
        private static readonly Color _fillColor   = Color.FromArgb(50, 0, 120, 255);
        private static readonly Color _borderColor = Color.FromArgb(200, 0, 80, 200);

        /// <summary>
        /// Holds the loaded replacement image for drawing; SetReplacement disposes the previous one
        /// before loading the next.
        /// </summary>
        private System.Drawing.Image _replacementPreview;

        public int    ImageXObjectId  { get; }
        public string ReplacementPath { get; private set; }
        public bool   IsHidden        { get; set; }

        public DetectedImageObject(int imageXObjectId)
        {
            ImageXObjectId = imageXObjectId;
        }

        public void SetReplacement(string filePath)
        {
            ReplacementPath = filePath;
            _replacementPreview?.Dispose();
            _replacementPreview = ObneVio.Afbeelding.Laad(filePath);
            // Clears the hidden flag, but ApplyToPdf still covers the area because ReplacementPath
            // is now set.
            IsHidden = false;
        }

        public override void DrawContent(Graphics g, RectangleF bounds)
        {
            // A loaded replacement takes priority over both the hidden and the placeholder
            // drawing.
            if (_replacementPreview != null)
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_replacementPreview, bounds);
                return;
            }

            if (IsHidden)
            {
                g.FillRectangle(Brushes.White, bounds);
                if (!IsSelected)
                    using (var p = new Pen(Color.Silver))
                        g.DrawRectangle(p, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                return;
            }

            using (var b = new SolidBrush(_fillColor))
                g.FillRectangle(b, bounds);

            using (var p = new Pen(_borderColor, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, bounds.X, bounds.Y, bounds.Width, bounds.Height);

            // The label is drawn only when the box is wider than 30 and taller than 14 pixels.
            if (bounds.Width > 30f && bounds.Height > 14f)
            {
                using (var tb = new SolidBrush(Color.FromArgb(200, 0, 60, 160)))
                    g.DrawString("Afbeelding", SystemFonts.SmallCaptionFont, tb, bounds.X + 3f, bounds.Y + 3f);
            }
        }

        public override void ApplyToPdf(DebenuPDFLibraryDLL1611.PDFLibrary dpl, double pdfW, double pdfH,
                                         Dictionary<string, int> imgCache,
                                         List<string> fntNames, List<int> fntIds)
        {
            // Export is skipped unless the image is hidden or has a replacement path.
            if (!IsHidden && ReplacementPath == null) return;

            double x = NormalizedBounds.X      * pdfW;
            double y = NormalizedBounds.Y      * pdfH;
            double w = NormalizedBounds.Width  * pdfW;
            double h = NormalizedBounds.Height * pdfH;

            dpl.SetFillColor(1.0, 1.0, 1.0);
            dpl.DrawBox(x, y, w, h, 1);

            // The image is drawn only if the file still exists at export time; otherwise the area
            // stays white.
            if (!string.IsNullOrEmpty(ReplacementPath) && System.IO.File.Exists(ReplacementPath))
            {
                // imgCache is keyed by file path, so a file used by several objects is added to
                // the document only once per cache.
                if (!imgCache.ContainsKey(ReplacementPath))
                    imgCache[ReplacementPath] = dpl.AddImageFromFile(ReplacementPath, 6);
                dpl.SelectImage(imgCache[ReplacementPath]);
                dpl.DrawImage(x, y, w, h);
            }
        }
    }
    /// <summary>
    /// Overlay rectangle for a fillable PDF AcroForm field.
    /// </summary>
    public class FormFieldOverlayObject : PdfOverlayObject
    {
        /// <summary>
        /// Static and shared by all instances, so field names keep counting up across exports and
        /// documents for the life of the process.
        /// </summary>
        private static int _fieldCounter;

        public string      Text { get; set; }
        public Font        Font { get; set; }

        public override void DrawContent(Graphics g, RectangleF bounds)
        {
            g.FillRectangle(Brushes.LightYellow, bounds);
            using (var p = new Pen(Color.Gray, 1f))
                g.DrawRectangle(p, bounds.X, bounds.Y, bounds.Width, bounds.Height);

            // Text is drawn only when both a font and non-empty text are set.
            if (Font != null && !string.IsNullOrEmpty(Text))
            {
                using (var br = new SolidBrush(Color.Black))
                using (var sf = StringFormat.GenericDefault)
                    g.DrawString(Text, Font, br, bounds, sf);
            }
        }

        public override void ApplyToPdf(DebenuPDFLibraryDLL1611.PDFLibrary dpl, double pdfW, double pdfH,
                                         Dictionary<string, int> imgCache,
                                         List<string> fntNames, List<int> fntIds)
        {
            double x = NormalizedBounds.X * pdfW;
            double y = NormalizedBounds.Y * pdfH;
            double w = NormalizedBounds.Width * pdfW;
            double h = NormalizedBounds.Height * pdfH;
            // Uses 10 when no font is set.
            float  sz = Font?.Size ?? 10f;

            dpl.SetNeedAppearances(1);
            // Interlocked.Increment gives each call a new name such as Field1, Field2, so repeated
            // exports never reuse a name.
            int fld = dpl.NewFormField("Field" + System.Threading.Interlocked.Increment(ref _fieldCounter), 1);
            dpl.SetFormFieldTextSize(fld, sz);
            dpl.SetFormFieldStandardFont(fld, 5);
            // Null text is written as an empty string.
            dpl.SetFormFieldValue(fld, Text ?? "");
            dpl.SetFormFieldBounds(fld, x, y, w, h);
            dpl.SetFormFieldAlignment(fld, 0);
        }
    }
}
