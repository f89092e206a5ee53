using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PDFixer
{
    /// <summary>
    /// Een nieuw invulveld: tekstveld, vinkje, meerlijnig veld of datumveld — met eventueel een label ernaast.
    /// </summary>
    public class FormFieldOverlayObject : PdfOverlayObject
    {
        private static readonly Color Rand = Color.FromArgb(150, 150, 150);
        private static readonly Color LabelKleur = Color.FromArgb(90, 90, 90);

        /// <summary>Soort: tekst, vink, meer (tekstgebied) of datum.</summary>
        public string Soort { get; set; } = "tekst";

        /// <summary>
        /// BestaandVeld is not copied. A copy therefore always creates a new field and never moves
        /// the existing one.
        /// </summary>
        public override PdfOverlayObject Kopie()
        {
            var k = NeemBasisOver(new FormFieldOverlayObject());
            k.Text = Text;
            k.Font = Font;
            k.Soort = Soort;
            k.Vereist = Vereist;
            k.AlleenLezen = AlleenLezen;
            k.Waarde = Waarde;
            k.Aan = Aan;
            k.LabelOpPagina = LabelOpPagina;
            return k;
        }

        /// <summary>Het label dat als tekst op de pagina staat.</summary>
        public string? Text { get; set; }

        /// <summary>Lettertype voor het label.</summary>
        public Font? Font { get; set; }

        /// <summary>
        /// A required field gets a red border on screen only when it is not also read-only. Both
        /// flags are passed to MaakVeld.
        /// </summary>
        public bool Vereist { get; set; }

        /// <summary>Het veld is alleen-lezen voor de invuller.</summary>
        public bool AlleenLezen { get; set; }

        /// <summary>Vaste waarde van het veld.</summary>
        public string Waarde { get; set; } = "";

        /// <summary>
        /// Checked state of a "vink" field. It is written into the PDF only together with
        /// AlleenLezen.
        /// </summary>
        public bool Aan { get; set; }

        /// <summary>Naam van een veld dat al in het bestand staat; dat wordt naar dit vak verplaatst in plaats van er een nieuw te maken.</summary>
        public string? BestaandVeld { get; set; }

        /// <summary>Zet het label op de pagina bij het bewaren.</summary>
        public bool LabelOpPagina { get; set; } = true;

        /// <summary>
        /// Only new checkboxes keep their aspect ratio by default. A moved existing field can be
        /// resized freely.
        /// </summary>
        public override bool KeepAspectByDefault => Soort == "vink" && string.IsNullOrEmpty(BestaandVeld);

        /// <summary>
        /// The saved state holds only bounds and font, so other properties are not restored.
        /// </summary>
        public override object? CaptureState() => (NormalizedBounds, Font);
        public override void RestoreState(object? state)
        {
            // The cast throws unless the state is the (RectangleF, Font?) tuple made by
            // CaptureState.
            var (bounds, font) = ((RectangleF, Font?))state!;
            NormalizedBounds = bounds;
            Font = font;
        }

        public override void DrawContent(Graphics g, RectangleF bounds, float pageScale)
        {
            // Het gewone veldblok op de pagina, altijd
            using (var b = new SolidBrush(Color.FromArgb(255, 252, 228)))
                g.FillRectangle(b, bounds);
            using (var pen = new Pen(Vereist && !AlleenLezen ? Color.FromArgb(215, 40, 40) : Rand, 1f))
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);

            // Een bestaand veld: alleen de eigen tekst in het vak, als die er is
            if (!string.IsNullOrEmpty(BestaandVeld))
            {
                if (Font != null && !string.IsNullOrEmpty(Text))
                {
                    // Font.Size is multiplied by pageScale in pixel units, so the text follows the
                    // zoom level.
                    using var fnt = new Font(Font.FontFamily, Font.Size * pageScale, Font.Style, GraphicsUnit.Pixel);
                    using var uitlijn = new StringFormat { LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoClip };
                    g.DrawString(Text, fnt, Brushes.Black, bounds, uitlijn);
                }
                return;
            }

            // Label size is 8 pixels per scale unit, with a minimum of 6. Scale 0.5 gives 6 and
            // scale 2 gives 16.
            float lfs = Math.Max(6, 8 * pageScale);
            using var lfont = new Font("Arial", lfs, FontStyle.Regular, GraphicsUnit.Pixel);
            using var lbrush = new SolidBrush(LabelKleur);

            // Het veldtype ingevuld: vinkje, tekst of datumvoorbeeld
            if (Soort == "vink" && Aan)
            {
                using var vinkFont = new Font("Segoe UI Symbol", Math.Max(6, bounds.Height * 0.8f), FontStyle.Regular, GraphicsUnit.Pixel);
                using var u = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("✔", vinkFont, Brushes.Black, bounds, u);
            }
            else if (!string.IsNullOrEmpty(Waarde))
            {
                // The value font is 60% of the box height, capped at 11 times the scale and at
                // least 6. For height 30 at scale 1, 18 is capped to 11.
                using var waardeFont = new Font("Arial", Math.Max(6, Math.Min(bounds.Height * 0.6f, 11 * pageScale)), FontStyle.Regular, GraphicsUnit.Pixel);
                using var u = new StringFormat { LineAlignment = Soort == "meer" ? StringAlignment.Near : StringAlignment.Center };
                g.DrawString(Waarde, waardeFont, Brushes.Black,
                    new RectangleF(bounds.X + 2 * pageScale, bounds.Y + (Soort == "meer" ? 2 * pageScale : 0), bounds.Width - 4 * pageScale, bounds.Height), u);
            }
            else if (Soort != "vink" && !LabelOpPagina && !string.IsNullOrEmpty(Text))
            {
                // Label grijs in het veld als het niet op de pagina komt
                using var br = new SolidBrush(Color.FromArgb(150, 150, 150));
                using var u = new StringFormat { LineAlignment = Soort == "meer" ? StringAlignment.Near : StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                g.DrawString(Text, lfont, br,
                    new RectangleF(bounds.X + 2 * pageScale, bounds.Y + (Soort == "meer" ? 2 * pageScale : 0), bounds.Width - 4 * pageScale, bounds.Height), u);
            }
            else if (Soort == "datum")
            {
                using var br = new SolidBrush(Color.FromArgb(170, 170, 170));
                using var u = new StringFormat { LineAlignment = StringAlignment.Center };
                g.DrawString("dd-mm-jjjj", lfont, br,
                    new RectangleF(bounds.X + 2 * pageScale, bounds.Y, bounds.Width, bounds.Height), u);
            }

            // The label sits outside the box: in a 400-pixel band to the right of a checkbox,
            // otherwise just below the field.
            if (!LabelOpPagina || string.IsNullOrEmpty(Text)) return;
            var u2 = new StringFormat { FormatFlags = StringFormatFlags.NoWrap | StringFormatFlags.NoClip };
            if (Soort == "vink")
            {
                u2.LineAlignment = StringAlignment.Center;
                g.DrawString(Text, lfont, lbrush, new RectangleF(bounds.Right + 4 * pageScale, bounds.Y, 400, bounds.Height), u2);
            }
            else
            {
                g.DrawString(Text, lfont, lbrush, bounds.X, bounds.Bottom + 1.5f * pageScale, u2);
            }
            u2.Dispose();
        }

        public override void ApplyToPdf(DebenuPDFLibraryDLL1611.PDFLibrary dpl, double pdfW, double pdfH,
            Dictionary<string, int> imgCache, List<string> fntNames, List<int> fntIds)
        {
            // top is measured from the top of the page. Field rectangles are flipped to a bottom
            // origin. For example, pdfH 842, top 100 and h 20 give 722 to 742.
            double x = NormalizedBounds.X * pdfW;
            double top = NormalizedBounds.Y * pdfH;
            double w = NormalizedBounds.Width * pdfW;
            double h = NormalizedBounds.Height * pdfH;

            // Bestaand veld: dat veld naar dit vak verplaatsen en zichtbaar maken,
            // i.p.v. er een nieuw veld overheen te plakken.
            if (!string.IsNullOrEmpty(BestaandVeld))
            {
                int nr = PDFixer.Ui2.DocumentController.VeldNummer(dpl, BestaandVeld);
                // 0 means the field was not found. The code then falls through and creates a new
                // field with an empty title, so no label is drawn.
                if (nr != 0)
                {
                    dpl.ZetVeldVak(nr, x, pdfH - top - h, x + w, pdfH - top); // zelfde plek als hier te zien is
                    dpl.VerbergVeld(nr, false);                               // zichtbaar maken
                    return;
                }
            }

            string titel = !string.IsNullOrEmpty(BestaandVeld) ? "" : (Text ?? "");
            int veld = dpl.MaakVeld(Soort ?? "tekst", titel, x, pdfH - top - h, x + w, pdfH - top, Vereist, AlleenLezen);
            // Alleen bij "alleen lezen": zet de vaste waarde (vinkje of tekst) er ook in
            if (veld != 0 && AlleenLezen)
            {
                if (Soort == "vink") { if (Aan) dpl.ZetVeldAan(veld, true); }
                else if (!string.IsNullOrEmpty(Waarde)) dpl.ZetVeldWaarde(veld, Waarde);
            }
            // Het label op de pagina: naast een vinkje, anders onder het veld
            if (LabelOpPagina && titel.Trim().Length > 0)
            {
                dpl.SelectFont(LabelFont(dpl, fntNames, fntIds));
                dpl.SetTextSize(8);
                dpl.SetTextColor(0.35, 0.35, 0.35);
                // Offsets are in points for text size 8: a small downward shift beside a checkbox,
                // and 8.5 below the bottom edge for other field types.
                if (Soort == "vink") dpl.DrawText(x + w + 4, top + h / 2 + 2.8, titel);
                else dpl.DrawText(x, top + h + 8.5, titel);
            }
        }

        /// <summary>Arial voor het label; hergebruikt als die al is toegevoegd.</summary>
        private static int LabelFont(DebenuPDFLibraryDLL1611.PDFLibrary dpl, List<string> fntNames, List<int> fntIds)
        {
            // fntNames and fntIds are parallel lists. They are appended together so their indexes
            // stay matched.
            for (int i = 0; i < fntNames.Count; i++)
                if (fntNames[i] == "Arial") return fntIds[i];
            int id = dpl.AddTrueTypeFont("Arial", 1);
            fntNames.Add("Arial");
            fntIds.Add(id);
            return id;
        }
    }
}
