using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    // Vlakke, zelf getekende knop. Vier vormen: actie-icoon, gereedschapsicoon met
    // label, icoontekst met label, of alleen tekst.
    internal class FlatKnop : Control
    {
        /// <summary>
        /// Pressing sets this and releasing or leaving clears it, so a press dragged off the button
        /// is not drawn as pressed after it leaves.
        /// </summary>
        private bool _hover, _ingedrukt;
        private bool _wijzen;
        public bool Primair { get; set; }
        public bool Naadloos { get; set; }
        // Blijvend ingedrukt, bv. het gereedschap dat geldt; de tint wisselt bij hover.
        public bool Ingedrukt { get; set; }
        // Staal: eigen achtergrondkleur met alleen een omlijning, accent bij hover.
        public bool Staal { get; set; }
        // Icoontekst, getekend in het icoonlettertype vóór het label.
        public string Icoon { get; set; }
        // Actie-pictogram, gecentreerd getekend in plaats van het label.
        public RailIcoon.Actie? ActieIcoon { get; set; }
        // Vector-gereedschapsicoon op een vaste plek links, los van de tekst.
        public Gereedschap? GereedschapIcoon { get; set; }
        // Rustige rail-stijl: zonder hover of indrukken geen vlak en geen omlijning.
        public bool Rustig { get; set; }
        // Accentkader rond de gekozen weergave-keuze.
        public bool Wijzen
        {
            get => _wijzen;
            // Repaints only on a real change, so setting the same value again costs nothing.
            set { if (_wijzen != value) { _wijzen = value; Invalidate(); } }
        }

        // Gewenste breedte op basis van icoon en tekst.
        public int GewensteBreedte
        {
            get
            {
                // Example: a tool icon with a label 60 px wide gives 12 + 25 + (60 + 8) = 105 px.
                int b = 12;
                if (GereedschapIcoon != null) b += 25;
                if (!string.IsNullOrEmpty(Icoon)) b += TextRenderer.MeasureText(Icoon, Theme.Icoon).Width + 4;
                if (!string.IsNullOrEmpty(Text)) b += TextRenderer.MeasureText(Text, Font).Width + 8;
                return b;
            }
        }

        public FlatKnop()
        {
            // The control paints everything itself in OnPaint, double buffered, with no separate
            // background erase, so hover and press changes do not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // Theme defaults; callers can override them after construction.
            Font = Theme.Normaal;
            ForeColor = Theme.Tekst;
            Cursor = Cursors.Hand;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Also clears the pressed state, so a button released outside the control does not stay
        /// drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _ingedrukt = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _ingedrukt = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _ingedrukt = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            TekenKnop(g);
            // Accentkader bij gekozen weergave.
            if (_wijzen)
            {
                // With a 2 px pen at offset 1, the size minus 3 keeps the whole frame inside the
                // control.
                using (var p = new Pen(Theme.Accent, 2f))
                    g.DrawRectangle(p, 1, 1, Width - 3, Height - 3);
            }
        }

        // Tekent vlak en omlijning volgens de gekozen stijl en daarna de inhoud.
        private void TekenKnop(Graphics g)
        {
            // One pixel less than the control, because DrawRectangle draws one pixel past the
            // given width and height; otherwise the right and bottom edges would be cut off.
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color achter, rand, tekst;
            // Staal: eigen achtergrondkleur met alleen omlijning, zonder inhoud
            if (Staal)
            {
                using (var b = new SolidBrush(BackColor))
                    g.FillRectangle(b, r);
                using (var p = new Pen(_hover ? Theme.Accent : Theme.RandDonker, _hover ? 2 : 1))
                    g.DrawRectangle(p, r);
                return;
            }
            // Vast ingedrukt: gevuld met accenttint en een dikkere accentrand.
            // Staat boven de Primair-tak zodat ook primaire knoppen van kleur verspringen.
            if (Ingedrukt)
            {
                achter = _hover ? Theme.AccentHover : Theme.AccentLicht;
                rand = Theme.Accent;
                tekst = Theme.Accent;
                using (var b = new SolidBrush(achter)) g.FillRectangle(b, r);
                using (var p = new Pen(rand, 2)) g.DrawRectangle(p, r);
                TekenInhoud(g, r, tekst);
                return;
            }
            if (Primair)
            {
                if (!Enabled)
                {
                    // Uitgeschakeld: zo rustig als de overige uitgeschakelde knoppen.
                    achter = Theme.RailBack; rand = Theme.Rand; tekst = Theme.TekstZacht;
                }
                else
                {
                    achter = _ingedrukt ? ControlPaint.Dark(Theme.Accent, 0.05f)
                           : _hover ? ControlPaint.Light(Theme.Accent, 0.08f) : Theme.Accent;
                    rand = achter; tekst = Color.White;
                }
            }
            else
            {
                // Quiet buttons at rest skip the fill and the Naadloos handling entirely and only
                // draw their content.
                if (Rustig && !_hover && !_ingedrukt)
                {
                    TekenInhoud(g, r, Enabled ? Theme.TekstZacht : Theme.Rand);
                    return;
                }
                achter = _ingedrukt ? Theme.AccentHover
                       : _hover ? Theme.AccentLicht : Theme.Vlak;
                rand = Theme.Rand;
                tekst = Enabled ? ForeColor : Theme.TekstZacht;
            }
            if (Naadloos)
            {
                // Zwevend naast een andere knop: geen eigen vlak of hairline,
                // alleen een zachte hover-tint.
                if (_hover || _ingedrukt)
                    using (var b = new SolidBrush(_ingedrukt ? Theme.AccentHover : Theme.AccentLicht))
                        g.FillRectangle(b, r);
            }
            else
            {
                using (var b = new SolidBrush(achter)) g.FillRectangle(b, r);
                using (var p = new Pen(rand)) g.DrawRectangle(p, r);
            }
            // For normal and primary buttons, disabled always wins over the text colour chosen
            // above.
            if (!Enabled) tekst = Theme.TekstZacht;
            TekenInhoud(g, r, tekst);
        }

        private void TekenInhoud(Graphics g, Rectangle r, Color tekst)
        {
            // A null Text is treated as an empty label.
            string label = Text ?? "";
            // Actie-icoon: gecentreerd, zonder label
            if (ActieIcoon != null)
            {
                // The icon fills the shorter side minus 6 px, but never below 12 px. Example: a
                // 30×24 button gives min(18, 24) = 18.
                int grootte = Math.Max(12, Math.Min(r.Height - 6, r.Width - 6));
                var icoonRect = new Rectangle(
                    r.X + (r.Width - grootte) / 2,
                    r.Y + (r.Height - grootte) / 2,
                    grootte, grootte);
                RailIcoon.TekenActie(g, ActieIcoon.Value, icoonRect, tekst);
                return;
            }
            // Gereedschapsicoon: het gereedschap staat los van de tekst, zodat de knop
            // niet breder wordt bij een lang kopje.
            if (GereedschapIcoon != null)
            {
                // Height minus 8, clamped between 12 and 20. Example: height 24 gives 16, and
                // height 40 is capped at 20.
                int grootte = Math.Max(12, Math.Min(r.Height - 8, 20));
                var iconRect = new Rectangle(r.X + 7, r.Y + (r.Height - grootte) / 2, grootte, grootte);
                RailIcoon.Teken(g, GereedschapIcoon.Value, iconRect, tekst);
                if (label.Length == 0) return;
                // The label starts 5 px right of the icon, and the ellipsis keeps a long label
                // from overrunning the right edge.
                var textRect = new Rectangle(iconRect.Right + 5, r.Y, r.Right - iconRect.Right - 9, r.Height);
                TextRenderer.DrawText(g, label, Font, textRect, tekst,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }
            // Icoon-knop: icoon links, daarna het afgekapte label.
            if (!string.IsNullOrEmpty(Icoon))
            {
                var grootte = TextRenderer.MeasureText(g, Icoon, Theme.Icoon);
                if (label.Length == 0)
                {
                    TextRenderer.DrawText(g, Icoon, Theme.Icoon, r, tekst,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    return;
                }
                // Measured from the control's own origin, 6 px from the left edge, and spanning
                // the full height for vertical centring.
                var iconRect = new Rectangle(6, 0, grootte.Width, Height);
                TextRenderer.DrawText(g, Icoon, Theme.Icoon, iconRect, tekst,
                    TextFormatFlags.VerticalCenter);
                var textRect = new Rectangle(iconRect.Right + 4, 0, Width - iconRect.Right - 8, Height);
                TextRenderer.DrawText(g, label, Font, textRect, tekst,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }
            // Tekstknop: gecentreerd label met afkapping.
            TextRenderer.DrawText(g, label, Font, r, tekst,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
