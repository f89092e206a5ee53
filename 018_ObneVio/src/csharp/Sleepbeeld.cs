/*
 * Flies a small borderless, partly transparent window, showing a thumbnail and a name label, from
 * one screen point to another, then calls a completion callback once. Vlieg is the only way in. It
 * calls klaar right away, with no window, when EVRIZA_GEEN_ANIMATIE is "1" or creating the window
 * fails. A 15 ms timer moves the window along Plek for 1100 ms, pauses 250 ms at the target and
 * closes it. FormClosed then releases the timer and font and calls Klaar, which ignores any second
 * call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObneVio
{
    public sealed class Sleepbeeld : Form
    {
        /// <summary>
        /// Progress comes from elapsed wall time, not from counting ticks, so slow or missed ticks
        /// do not stretch the 1100 ms.
        /// </summary>
        private const int DUUR = 1100;
        private const int STAP = 15;

        private readonly Image _beeld;
        private readonly string _naam;
        private readonly Point _van;
        private readonly Point _naar;
        private readonly Action _klaar;
        private readonly Font _font;
        private readonly Timer _klok = new Timer { Interval = STAP };
        /// <summary>
        /// The clock starts in the constructor, so any delay before Show already counts toward the
        /// animation.
        /// </summary>
        private readonly DateTime _begin = DateTime.Now;
        /// <summary>
        /// This is set by the first Klaar call so the callback cannot run twice.
        /// </summary>
        private bool _gedaan;

        public static void Vlieg(Image beeld, string naam, Point van, Point naar, Action klaar)
        {
            if (Environment.GetEnvironmentVariable("EVRIZA_GEEN_ANIMATIE") == "1")
            {
                if (klaar != null) klaar();
                return;
            }
            try
            {
                new Sleepbeeld(beeld, naam, van, naar, klaar).Show();
            }
            catch (Exception)
            {
                if (klaar != null) klaar();
            }
        }

        private Sleepbeeld(Image beeld, string naam, Point van, Point naar, Action klaar)
        {
            _beeld = beeld;
            _naam = naam ?? "";
            _van = van;
            _naar = naar;
            _klaar = klaar;
            _font = Suitestijl.Lettertype(8f, FontStyle.Regular);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            // Magenta is the transparency key, so only what OnPaint draws is visible and the rest
            // of the window is see-through.
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            Opacity = 0.9;

            int b = 74;
            // The thumbnail is 74 px wide with its height kept in proportion, e.g. a 210x297 image
            // gives 74*297/210 = 104. With no image, or width 0, the height is 104. The window is
            // at least 150 wide for the label and 24 px taller for the name bar.
            int h = (beeld != null && beeld.Width > 0) ? (b * beeld.Height / beeld.Width) : 104;
            Size = new Size(Math.Max(b, 150), h + 24);
            Location = Plek(0);

            _klok.Tick += (s, e) => Verder();
            _klok.Start();

            // Hoe de animatie ook eindigt, Klaar() roept de afronding. Niet alleen bij het normale
            // eind: ook als het venster dicht gaat terwijl de animatie nog loopt.
            FormClosed += (s, e) => { _klok.Stop(); _klok.Dispose(); _font.Dispose(); Klaar(); };
        }

        // Staat open zonder zelf de focus te pakken, dus het actieve venster blijft actief.
        protected override bool ShowWithoutActivation { get { return true; } }

        // easeOutCubic: vliegt met vaart en bedaart bij het plekje. De kromme eronder is puur visueel.
        private Point Plek(double t)
        {
            // t runs from 0 to 1 and f = 1-(1-t)^3, so at t=0.5 f is 0.875 and most of the
            // distance is covered early. The sine term lifts the path by up to 40 px at t=0.5 and
            // is 0 at both ends. Subtracting half the size makes the window's centre follow the
            // path.
            double f = 1 - Math.Pow(1 - t, 3);
            double x = _van.X + (_naar.X - _van.X) * f;
            double y = _van.Y + (_naar.Y - _van.Y) * f - Math.Sin(Math.PI * t) * 40;
            return new Point((int)x - Width / 2, (int)y - Height / 2);
        }

        private void Verder()
        {
            // This is capped at 1 so the last position is exactly _naar.
            double t = Math.Min(1.0, (DateTime.Now - _begin).TotalMilliseconds / DUUR);
            Location = Plek(t);
            if (t >= 1.0)
            {
                _klok.Stop();
                // A separate one-shot timer keeps the window at its target for 250 ms, then stops,
                // disposes itself and closes the form.
                Timer na = new Timer { Interval = 250 };
                na.Tick += (s, e) => { na.Stop(); na.Dispose(); Close(); };
                na.Start();
            }
        }

        private void Klaar()
        {
            if (_gedaan) return;
            _gedaan = true;
            // Exceptions from the callback are swallowed so they cannot escape the FormClosed
            // handler.
            try { if (_klaar != null) _klaar(); } catch (Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            int b = 74;
            int x = (Width - b) / 2;
            int h = Height - 24;
            Rectangle kader = new Rectangle(x, 0, b, h);

            using (SolidBrush wit = new SolidBrush(Color.White))
            {
                g.FillRectangle(wit, kader);
            }
            if (_beeld != null) g.DrawImage(_beeld, kader);
            using (Pen lijn = new Pen(Suitestijl.Accent, 2))
            {
                g.DrawRectangle(lijn, x + 1, 1, b - 2, h - 2);
            }

            Size tekst = TextRenderer.MeasureText(_naam, _font);
            // The label bar is the text width plus 10 px, centred, starting at x 0 or more and no
            // wider than the window. EndEllipsis shortens names that do not fit.
            Rectangle rand = new Rectangle(Math.Max(0, (Width - tekst.Width - 10) / 2), h + 4, Math.Min(Width, tekst.Width + 10), 18);
            using (SolidBrush balk = new SolidBrush(Suitestijl.Accent))
            {
                g.FillRectangle(balk, rand);
            }
            TextRenderer.DrawText(g, _naam, _font, rand, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }
}
