using System;
using System.Collections.Generic;
using System.Drawing;
using DebenuPDFLibraryDLL1611;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Een witvlak: een gevulde rechthoek in de kleur van het papier, die tekst of een
    /// afbeelding op de pagina afdekt ("Verbergen"). De kleur komt uit het paneel of de pipet.
    /// </summary>
    public class WhiteoutOverlayObject : PdfOverlayObject
    {
        public Color FillColor { get; set; } = Color.White;

        public override PdfOverlayObject Kopie()
        {
            var k = NeemBasisOver(new WhiteoutOverlayObject());
            k.FillColor = FillColor;
            return k;
        }

        // Ongedaan maken moet ook een andere kleur terugzetten (de kleurknop in de contextbalk).
        public override object CaptureState()
        {
            return new ValueTuple<RectangleF, Color>(NormalizedBounds, FillColor);
        }

        public override void RestoreState(object state)
        {
            if (!(state is ValueTuple<RectangleF, Color>)) { base.RestoreState(state); return; }
            var (bounds, kleur) = (ValueTuple<RectangleF, Color>)state;
            NormalizedBounds = bounds;
            FillColor = kleur;
        }

        public override void DrawContent(Graphics g, RectangleF bounds, float pageScale)
        {
            using (var kwast = new SolidBrush(Color.FromArgb(255, FillColor)))
                g.FillRectangle(kwast, bounds);
        }

        public override void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
                                        Dictionary<string, int> imgCache,
                                        List<string> fntNames, List<int> fntIds)
        {
            double l = NormalizedBounds.X * pdfW;
            double t = NormalizedBounds.Y * pdfH;
            double breedte = NormalizedBounds.Width * pdfW;
            double hoogte = NormalizedBounds.Height * pdfH;
            if (breedte <= 0 || hoogte <= 0) return;
            dpl.SetFillColor(FillColor.R / 255.0, FillColor.G / 255.0, FillColor.B / 255.0);
            dpl.DrawBox(l, t, breedte, hoogte, 1);   // 1 = alleen vullen, geen rand
        }
    }
}
