/*
 * Draws its own hint card. The static Toon clamps x so the card fits, and removes an older hint at
 * exactly the same spot. It then creates the card and measures its height from the wrapped title
 * and text, before adding it to the owner and, if asked, starting its timer. Verdwijn is the
 * single way out: the timer tick, a click and a replacing hint all use it. MeetHoogte and OnPaint
 * use the same margins and fonts, so the painted text fits the measured height.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Een korte wenk in het venster zelf: een kaartje met een titel en een zin, dat na een
    /// tijdje vanzelf verdwijnt, of bij een klik erop.
    /// </summary>
    internal class Wenk : Control
    {
        /// <summary>
        /// With the 4 px stripe and two margins, the text area is 300 − 20 − 4 = 276 px wide.
        /// </summary>
        private const int Breedte = 300;
        private const int Marge = 10;
        private readonly string _titel;
        private readonly string _tekst;
        /// <summary>
        /// This timer belongs to the hint and is released in Dispose(bool).
        /// </summary>
        private readonly Timer _klok = new Timer();

        private Wenk(string titel, string tekst)
        {
            _titel = titel ?? "";
            _tekst = tekst ?? "";
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Vlak;
            Cursor = Cursors.Hand;
            AccessibleName = _titel;
            AccessibleDescription = _tekst;
            // Verdwijn stops the timer before disposing, so each hint's tick removes it at most
            // once.
            _klok.Tick += (s, e) => Verdwijn();
        }

        /// <summary>
        /// Een wenk tonen op het punt (x, y) in het venster van de eigenaar, voor zoveel
        /// milliseconden (0 of minder: tot erop geklikt wordt). Een oudere wenk op dezelfde
        /// plek maakt plaats.
        /// </summary>
        public static Wenk Toon(Control eigenaar, int x, int y, string titel, string tekst, int ms)
        {
            if (eigenaar == null || eigenaar.IsDisposed) return null;
            // Example: with a 500 px client and x = 400, links = min(400, 196) = 196. A client
            // narrower than 304 px gives 0.
            int links = Math.Max(0, Math.Min(x, eigenaar.ClientSize.Width - Breedte - 4));
            foreach (Control c in eigenaar.Controls)
            {
                var oud = c as Wenk;
                // A match means the exact clamped point (links, y), not any overlap. The break is
                // needed because Verdwijn removes the control from the collection being
                // enumerated, and it leaves only the first match to be replaced.
                if (oud != null && oud.Location == new Point(links, y)) { oud.Verdwijn(); break; }
            }

            var w = new Wenk(titel, tekst);
            // The height is measured before the card is added, from the fonts in Theme.
            int hoogte = w.MeetHoogte();
            w.SetBounds(links, y, Breedte, hoogte);
            eigenaar.Controls.Add(w);
            w.BringToFront();
            // With ms at 0 or below the timer never starts, so only a click removes the hint.
            if (ms > 0)
            {
                w._klok.Interval = ms;
                w._klok.Start();
            }
            // The caller can keep the hint to remove it early. It gets null when the owner was
            // null or disposed.
            return w;
        }

        /// <summary>De wenk weghalen.</summary>
        public void Verdwijn()
        {
            // Stopping first, and returning when already disposed, lets Verdwijn be called more
            // than once.
            _klok.Stop();
            if (IsDisposed) return;
            if (Parent != null) Parent.Controls.Remove(this);
            Dispose();
        }

        private int MeetHoogte()
        {
            // 300 − 2 × 10 − 4 = 276, the same width OnPaint computes as Width − 14 − 10 for a 300
            // px hint.
            int breed = Breedte - 2 * Marge - 4;
            int h = Marge;
            if (_titel.Length > 0)
                h += TextRenderer.MeasureText(_titel, Theme.Vet, new Size(breed, 0), TextFormatFlags.WordBreak).Height + 4;
            if (_tekst.Length > 0)
                h += TextRenderer.MeasureText(_tekst, Theme.Normaal, new Size(breed, 0), TextFormatFlags.WordBreak).Height;
            // Example: an empty title and an empty text give 10 + 10 = 20 px.
            return h + Marge;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Verdwijn();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Een accentstreep links, zoals bij het gekozen gereedschap in de rail.
            using (var b = new SolidBrush(Theme.Accent))
                g.FillRectangle(b, 0, 0, 4, Height);
            using (var p = new Pen(Theme.RandDonker))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);

            // Text starts after the 4 px stripe plus the margin.
            int x = 4 + Marge, y = Marge, breed = Width - x - Marge;
            if (_titel.Length > 0)
            {
                Size t = TextRenderer.MeasureText(g, _titel, Theme.Vet, new Size(breed, 0), TextFormatFlags.WordBreak);
                TextRenderer.DrawText(g, _titel, Theme.Vet, new Rectangle(x, y, breed, t.Height), Theme.Tekst, TextFormatFlags.WordBreak);
                y += t.Height + 4;
            }
            if (_tekst.Length > 0)
                TextRenderer.DrawText(g, _tekst, Theme.Normaal, new Rectangle(x, y, breed, Height - y), Theme.TekstZacht, TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is released only on an explicit dispose.
            if (disposing) _klok.Dispose();
            base.Dispose(disposing);
        }
    }
}
