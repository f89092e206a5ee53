/*
 * Loads an image file into a copy held in memory and paints it scaled to fit, keeping its aspect
 * ratio, centred over a checkerboard of 8-pixel squares. Setting File swaps in the new image,
 * disposes the old one and repaints. OnPaint reads only the in-memory copy, so a missing or
 * unreadable file shows just the checkerboard.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BeldeTix
{
    /// <summary>
    /// Voorvertoning van een handtekeningbestand, passend en gecentreerd op een dambord.
    /// </summary>
    public class SignThumb : Control
    {
        Image _img;
        string _file = "";

        public SignThumb()
        {
            // OnPaint repaints the whole client area, checkerboard included, so double buffering
            // and painting only in WM_PAINT keep resizes from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public string File
        {
            get { return _file; }
            set
            {
                _file = value ?? "";
                // The old image is kept until the load attempt has finished so it is disposed
                // exactly once; if the load fails or the name is empty, _img stays null and Loaded
                // reports false.
                Image oud = _img;
                _img = null;
                try
                {
                    // Een kopie in het geheugen, zodat het bestand niet op slot blijft.
                    if (_file.Length > 0 && System.IO.File.Exists(_file))
                    {
                        // A Bitmap made from a file keeps that file open while it lives, so it is
                        // copied and the original is disposed at once.
                        using (Bitmap b = new Bitmap(_file))
                            _img = new Bitmap(b);
                    }
                }
                catch { _img = null; }
                if (oud != null) oud.Dispose();
                Invalidate();
            }
        }

        /// <summary>Of het bestand daadwerkelijk is ingelezen.</summary>
        public bool Loaded { get { return _img != null; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Een dambord erachter, zodat doorzichtige delen te zien zijn.
            PaintChecker(e.Graphics, ClientRectangle);

            if (_img == null) return;

            // Het passend krijgen, zonder het te vervormen, en gecentreerd.
            float ratio = (float)ClientSize.Width / _img.Width;
            float verh = (float)ClientSize.Height / _img.Height;
            // Example: a 200x100 client and a 400x100 image give ratio 0.5 and verh 1.0, so fact
            // is 0.5 and the image is drawn at 200x50, 25 pixels from the top.
            float fact = Math.Min(ratio, verh);
            // A zero-width or zero-height client gives a factor of zero, and there is nothing to
            // draw.
            if (fact <= 0) return;

            float w = _img.Width * fact, h = _img.Height * fact;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            e.Graphics.DrawImage(_img, (ClientSize.Width - w) / 2f, (ClientSize.Height - h) / 2f, w, h);
        }

        public static void PaintChecker(Graphics g, Rectangle r)
        {
            using (SolidBrush wit = new SolidBrush(Color.White))
            using (SolidBrush grijs = new SolidBrush(Color.FromArgb(238, 238, 238)))
            {
                g.FillRectangle(wit, r);
                // A cell is grey when its column plus row index is odd: (x=8, y=0) gives 1+0=1,
                // grey; (0,0) and (8,8) stay white.
                for (int y = 0; y < r.Height; y += 8)
                    for (int x = 0; x < r.Width; x += 8)
                        if ((x / 8 + y / 8) % 2 == 1) g.FillRectangle(grijs, r.X + x, r.Y + y, 8, 8);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the in-memory copy that the File setter made.
            if (disposing && _img != null) { _img.Dispose(); _img = null; }
            base.Dispose(disposing);
        }
    }
}
