using System.Drawing;
using System.Drawing.Drawing2D;

namespace PDFixer
{
    /// <summary>
    /// Een tekstblok dat PDFixer heeft gevonden op een pagina.
    ///
    /// Een verborgen blok wordt bij het bewaren wit overgeschilderd.
    /// </summary>
    public class DetectedTextBlockObject : PdfOverlayObject
    {
        /// <summary>
        /// Alpha 60 keeps the underlying text readable through the yellow marker.
        /// </summary>
        private static readonly Color _fillColor = Color.FromArgb(60, 255, 200, 0);
        private static readonly Color _borderColor = Color.FromArgb(200, 160, 110, 0);

        /// <summary>De tekst die in dit blok staat.</summary>
        public string? Text { get; set; }

        /// <summary>Naam van het lettertype.</summary>
        public string? FontName { get; set; }

        /// <summary>Lettergrootte in PDF-punten.</summary>
        public double FontSize { get; set; }

        /// <summary>Verborgen: het vak wordt leeggemaakt bij het bewaren.</summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// A hidden block shows as a white box. The silver outline is left out while the block is
        /// selected.
        /// </summary>
        public override void DrawContent(Graphics g, RectangleF bounds, float pageScale)
        {
            if (IsHidden)
            {
                g.FillRectangle(Brushes.White, bounds);
                if (!IsSelected)
                    using (var pen = new Pen(Color.Silver))
                        g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
                return;
            }

            using (var b = new SolidBrush(_fillColor))
                g.FillRectangle(b, bounds);
            using (var pen = new Pen(_borderColor, 1.5F))
            {
                pen.DashStyle = DashStyle.Dash;
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }

            // Toont de begintekst meteen als het vak groot genoeg is
            if (!string.IsNullOrEmpty(Text) && bounds.Width > 12 && bounds.Height > 8)
            {
                // Long text is cut to 57 characters plus an ellipsis. Text of up to 60 characters
                // is shown whole.
                string preview = Text.Length > 60 ? Text.Substring(0, 57) + "…" : Text;
                using var fmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                using var br = new SolidBrush(Color.FromArgb(200, 100, 60, 0));
                g.DrawString(preview, SystemFonts.SmallCaptionFont, br, bounds, fmt);
            }
        }

        public override void ApplyToPdf(
            DebenuPDFLibraryDLL1611.PDFLibrary dpl,
            double pdfW, double pdfH,
            System.Collections.Generic.Dictionary<string, int> imgCache,
            System.Collections.Generic.List<string> fntNames,
            System.Collections.Generic.List<int> fntIds)
        {
            // Only hidden blocks change the PDF. Text, FontName and FontSize are never written
            // from here.
            if (!IsHidden) return;

            // Y is passed to DrawBox without flipping, the same way DetectedImageObject does it.
            double px = NormalizedBounds.X * pdfW;
            double py = NormalizedBounds.Y * pdfH;
            double pw = NormalizedBounds.Width * pdfW;
            double ph = NormalizedBounds.Height * pdfH;

            // Overschilder het vak met wit
            dpl.SetFillColor(1, 1, 1);
            dpl.DrawBox(px, py, pw, ph, 1);
        }
    }
}
