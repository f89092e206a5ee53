/*
 * Holds one object placed over a PDF page, with its position kept as fractions of the shown canvas
 * rather than as pixels. GetScreenBounds turns those fractions into pixels, and
 * SetFromScreenBounds turns pixels back into fractions. Between the two sit the screen-side
 * helpers: HitTest finds the handle or body under a point, GetCursor picks the matching cursor,
 * ApplyResize computes a new screen rectangle from a drag, and DrawSelectionHandles paints the
 * frame. Subclasses supply drawing, writing into the PDF, copying and, if they carry more than
 * bounds, their own undo state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DebenuPDFLibraryDLL1611;

namespace SyreVik
{
    /// <summary>
    /// Basisklasse voor een object dat je over een PDF-pagina kunt plaatsen
    /// (tekst of symbool). Het object kent
    /// zowel tekenen in de preview (bitmap-schaal, in-place bewerken) als
    /// opslaan in de PDF (DPL-aanroepen).
    ///
    /// Coördinaten zijn genormaliseerd (0..1, linksboven-oorsprong) t.o.v.
    /// het momenteel getoonde bitmap-met-rotatie, zodat zoomen/sleepen op
    /// de preview en het opslaan in de PDF overeenkomen, ook voor
    /// geroteerde pagina's.
    /// </summary>
    public abstract class PdfOverlayObject
    {
        /// <summary>
        /// Side length of each square handle in screen pixels; normally the square is centred on
        /// the frame edge, so half of it lies outside the bounds.
        /// </summary>
        private const int HandleSize = 8;
        private const float KleinVoorGrepen = 30f;

        /// <summary>
        /// HitTest checks handles in this order and returns the first hit, so where small boxes
        /// make handles overlap, corners and earlier sides win.
        /// </summary>
        private static readonly ResizeHandle[] _handleOrder =
        {
            ResizeHandle.NW, ResizeHandle.N, ResizeHandle.NE, ResizeHandle.W,
            ResizeHandle.E, ResizeHandle.SW, ResizeHandle.S, ResizeHandle.SE
        };

        /// <summary>
        /// Fractions of the canvas, origin top left: X = 0.25 on an 800 px wide canvas means 200 px
        /// from the left.
        /// </summary>
        public RectangleF NormalizedBounds { get; set; }
        public int PageNumber { get; set; }
        public bool IsSelected { get; set; }

        public abstract void DrawContent(Graphics g, RectangleF bounds);

        public abstract void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
                                        Dictionary<string, int> imgCache,
                                        List<string> fntNames, List<int> fntIds);

        /// <summary>
        /// Example: bounds (0.1, 0.2, 0.5, 0.25) on an 800×600 canvas give (80, 120, 400, 150) in
        /// pixels.
        /// </summary>
        public RectangleF GetScreenBounds(SizeF canvas) =>
            new RectangleF(
                NormalizedBounds.X * canvas.Width,
                NormalizedBounds.Y * canvas.Height,
                NormalizedBounds.Width * canvas.Width,
                NormalizedBounds.Height * canvas.Height);

        public void SetFromScreenBounds(RectangleF screen, SizeF canvas)
        {
            // A zero or negative canvas would divide by zero, so the bounds are left unchanged.
            if (canvas.Width <= 0 || canvas.Height <= 0) return;
            // Width and height get a floor of 4 px before dividing, e.g. a 2 px wide drag on an
            // 800 px canvas stores 4/800 = 0.005; X and Y are not clamped and may fall outside
            // 0..1.
            NormalizedBounds = new RectangleF(
                screen.X / canvas.Width,
                screen.Y / canvas.Height,
                Math.Max(screen.Width, 4) / canvas.Width,
                Math.Max(screen.Height, 4) / canvas.Height);
        }

        /// <summary>
        /// Subclasses return true to ask for aspect-locked resizing; the base never does.
        /// </summary>
        public virtual bool KeepAspectByDefault => false;

        /// <summary>
        /// The base snapshot is only the bounds, boxed as a value; RestoreState casts it back, so
        /// it must receive what CaptureState of the same type returned, or the cast throws.
        /// </summary>
        public virtual object CaptureState() => NormalizedBounds;

        public virtual void RestoreState(object state) => NormalizedBounds = (RectangleF)state;

        // Kopie van het object, bv. voor de knip/plak/kopieer-knoppen.
        public virtual PdfOverlayObject Kopie() => null;

        /// <summary>
        /// Copies only bounds and page onto the new instance; IsSelected and any subclass fields
        /// are left to the caller, typically a Kopie override.
        /// </summary>
        protected T NeemBasisOver<T>(T doel) where T : PdfOverlayObject
        {
            doel.NormalizedBounds = NormalizedBounds;
            doel.PageNumber = PageNumber;
            return doel;
        }

        // Sommige vormen (bv. het tekstvak) krijgen geen vierkantjes: dragen+resize
        // is genoeg, meer handvatten maakt ze klein en vol.
        public virtual bool ToonGrepen => true;

        // Welk handvat een muis-positie raakt, of Body/None.
        public ResizeHandle HitTest(PointF pt, SizeF canvas)
        {
            var b = GetScreenBounds(canvas);
            // Handles count only on a selected object that shows them; otherwise only the body can
            // be hit.
            if (IsSelected && ToonGrepen)
            {
                // Because handles stick out past the frame, a point just outside the bounds can
                // still return a handle here.
                foreach (var h in _handleOrder)
                    if (GetHandleRect(h, b).Contains(pt))
                        return h;
            }
            return b.Contains(pt) ? ResizeHandle.Body : ResizeHandle.None;
        }

        /// <summary>Tekent de selectie-omlijning (en, indien <see cref="ToonGrepen"/>, de handvatten) op scherm.</summary>
        public void DrawSelectionHandles(Graphics g, RectangleF bounds)
        {
            // The dashed frame is drawn whether or not ToonGrepen is set; IsSelected is not
            // checked, so the caller decides when to call this.
            using (var pen = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            if (!ToonGrepen) return;
            foreach (var h in _handleOrder)
            {
                var r = GetHandleRect(h, bounds);
                g.FillRectangle(Brushes.White, r);
                g.DrawRectangle(Pens.DodgerBlue, r.X, r.Y, r.Width, r.Height);
            }
        }

        // Bij een smal of laag vak (kleiner dan KleinVoorGrepen) komen de
        // handvatten buiten de rand te liggen, anders overlappen ze elkaar.
        private static RectangleF GetHandleRect(ResizeHandle h, RectangleF b)
        {
            float s = HandleSize;
            // Centre positions, e.g. X = 100 and width 200 give 196, so an 8 px handle spans
            // 196..204 around the midpoint 200.
            float xCenter = b.X + b.Width / 2f - s / 2f;
            float yCenter = b.Y + b.Height / 2f - s / 2f;
            float left = b.Left - s / 2f;
            float right = b.Right - s / 2f;
            float top = b.Top - s / 2f;
            float bottom = b.Bottom - s / 2f;
            // Example: width 20 < 30 puts the west handle at X − 9 and the east one at Right + 1,
            // fully outside the frame with a 1 px gap.
            if (b.Width < KleinVoorGrepen) { left = b.Left - s - 1f; right = b.Right + 1f; }
            if (b.Height < KleinVoorGrepen) { top = b.Top - s - 1f; bottom = b.Bottom + 1f; }
            switch (h)
            {
                case ResizeHandle.NW: return new RectangleF(left, top, s, s);
                case ResizeHandle.N: return new RectangleF(xCenter, top, s, s);
                case ResizeHandle.NE: return new RectangleF(right, top, s, s);
                case ResizeHandle.W: return new RectangleF(left, yCenter, s, s);
                case ResizeHandle.E: return new RectangleF(right, yCenter, s, s);
                case ResizeHandle.SW: return new RectangleF(left, bottom, s, s);
                case ResizeHandle.S: return new RectangleF(xCenter, bottom, s, s);
                case ResizeHandle.SE: return new RectangleF(right, bottom, s, s);
                default: return RectangleF.Empty;
            }
        }

        /// <summary>
        /// Schalen via een handvat. Met <paramref name="lockAspect"/> wordt
        /// de eigen breedte/hoogte-verhouding (&gt; 0) bewaard (bv. een
        /// symbool schaalt niet vervormend).
        /// </summary>
        public static RectangleF ApplyResize(ResizeHandle h, PointF start, PointF current,
                                             RectangleF orig, float lockAspect = 0f)
        {
            // The offset is measured from the drag start and applied to the original rectangle
            // each time, so repeated calls during one drag do not accumulate.
            float dx = current.X - start.X;
            float dy = current.Y - start.Y;
            float x = orig.X;
            float y = orig.Y;
            float w = orig.Width;
            float ht = orig.Height;
            switch (h)
            {
                case ResizeHandle.Body: x += dx; y += dy; break;
                // The opposite corner stays put: dragging NW by (10, 5) on (100, 100, 200, 100)
                // gives (110, 105, 190, 95).
                case ResizeHandle.NW: x += dx; y += dy; w -= dx; ht -= dy; break;
                case ResizeHandle.N: y += dy; ht -= dy; break;
                case ResizeHandle.NE: y += dy; w += dx; ht -= dy; break;
                case ResizeHandle.W: x += dx; w -= dx; break;
                case ResizeHandle.E: w += dx; break;
                case ResizeHandle.SW: x += dx; w -= dx; ht += dy; break;
                case ResizeHandle.S: ht += dy; break;
                case ResizeHandle.SE: w += dx; ht += dy; break;
            }

            // A lock only applies with a positive ratio, and moving the whole body never changes
            // the shape.
            if (lockAspect > 0f && h != ResizeHandle.Body)
            {
                switch (h)
                {
                    case ResizeHandle.SE:
                    case ResizeHandle.NW:
                    case ResizeHandle.NE:
                    case ResizeHandle.SW:
                        {
                            // Hoekhandvat: de grotere relatieve schaal wint,
                            // vast aan het gekozen hoekpunt.
                            float k = Math.Max(w / orig.Width, ht / orig.Height);
                            // Example: a 200×100 box dragged SE by (40, 0) gives scales 1.2 and
                            // 1.0; k = 1.2 makes it 240×120. Corners use the original ratio, not
                            // lockAspect.
                            w = orig.Width * k;
                            ht = orig.Height * k;
                            // For west and north corners the size changed, so the position is
                            // recomputed to keep the opposite edge fixed.
                            if (h == ResizeHandle.NW || h == ResizeHandle.SW) x = orig.Right - w;
                            if (h == ResizeHandle.NW || h == ResizeHandle.NE) y = orig.Bottom - ht;
                            break;
                        }
                    case ResizeHandle.W:
                    case ResizeHandle.E:
                        // A side handle drives one dimension and derives the other from
                        // lockAspect, centred on the old middle: ratio 2, E by 40 on 200×100 at Y
                        // 100 gives 240×120 at Y 90.
                        ht = w / lockAspect; y = orig.Y + (orig.Height - ht) / 2f; break;
                    case ResizeHandle.N:
                    case ResizeHandle.S:
                        w = ht * lockAspect; x = orig.X + (orig.Width - w) / 2f; break;
                }
            }
            // Each dimension is floored at 8 px, also when a drag crosses the opposite edge; the
            // box never flips.
            return new RectangleF(x, y, Math.Max(8f, w), Math.Max(8f, ht));
        }

        /// <summary>
        /// None and any other value fall through to the crosshair.
        /// </summary>
        public static Cursor GetCursor(ResizeHandle h)
        {
            switch (h)
            {
                case ResizeHandle.NW:
                case ResizeHandle.SE: return Cursors.SizeNWSE;
                case ResizeHandle.NE:
                case ResizeHandle.SW: return Cursors.SizeNESW;
                case ResizeHandle.N:
                case ResizeHandle.S: return Cursors.SizeNS;
                case ResizeHandle.W:
                case ResizeHandle.E: return Cursors.SizeWE;
                case ResizeHandle.Body: return Cursors.SizeAll;
                default: return Cursors.Cross;
            }
        }
    }
}
