/*
 * Holds objects that sit on top of a PDF page: a base class, a multi-part text object and a symbol
 * object that draws a cross, a checkmark or a font glyph. Each object stores its position as a
 * normalized 0..1 rectangle. For the screen, a caller converts that rectangle with GetScreenBounds
 * and SetFromScreenBounds against the current canvas size. It picks a handle with HitTest and
 * GetCursor, computes new screen bounds with ApplyResize, and paints with DrawContent and
 * DrawSelectionHandles. Saving multiplies the same rectangle by the PDF page size in ApplyToPdf,
 * where text objects share a font cache held in two parallel name/id lists owned by the caller.
 * CaptureState/RestoreState and Kopie produce snapshots and copies.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DebenuPDFLibraryDLL1611;

namespace PDFixer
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
        /// Side length in screen pixels of each square handle. GetHandleRect uses it for both
        /// drawing and hit testing, so the clickable area equals the drawn square.
        /// </summary>
        private const int HandleSize = 8;
        /// <summary>
        /// Screen-pixel width or height below which GetHandleRect moves the handles fully outside
        /// the box.
        /// </summary>
        private const float KleinVoorGrepen = 30f;

        /// <summary>
        /// Shared order for hit testing and drawing. In HitTest the first handle that contains the
        /// point wins, so corners are tested before the edge handles next to them.
        /// </summary>
        private static readonly ResizeHandle[] _handleOrder =
        {
            ResizeHandle.NW, ResizeHandle.N, ResizeHandle.NE, ResizeHandle.W,
            ResizeHandle.E, ResizeHandle.SW, ResizeHandle.S, ResizeHandle.SE
        };

        /// <summary>
        /// Fractions of the displayed bitmap, with X and Y as the top-left corner. For example, X =
        /// 0.5 means halfway across, whatever the zoom.
        /// </summary>
        public RectangleF NormalizedBounds { get; set; }
        /// <summary>
        /// Copied onto copies by NeemBasisOver. The shown code does not otherwise read it.
        /// </summary>
        public int PageNumber { get; set; }
        /// <summary>
        /// HitTest only checks the handle squares while this is true; otherwise only the body
        /// counts.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// bounds is in screen pixels. The text object multiplies its point sizes by pageScale to
        /// get pixel sizes; the symbol object scales from bounds alone.
        /// </summary>
        public abstract void DrawContent(Graphics g, RectangleF bounds, float pageScale);

        /// <summary>
        /// pdfW and pdfH multiply the normalized bounds, with y still measured from the top.
        /// fntNames and fntIds are parallel lists kept by the caller across calls, so each
        /// font/style key is added to the document once. imgCache is not read by the two subclasses
        /// shown.
        /// </summary>
        public abstract void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
                                        Dictionary<string, int> imgCache,
                                        List<string> fntNames, List<int> fntIds);

        /// <summary>
        /// Example: normalized (0.1, 0.2, 0.3, 0.05) on an 800x1000 canvas gives the screen
        /// rectangle (80, 200, 240, 50).
        /// </summary>
        public RectangleF GetScreenBounds(SizeF canvas) =>
            new RectangleF(
                NormalizedBounds.X * canvas.Width,
                NormalizedBounds.Y * canvas.Height,
                NormalizedBounds.Width * canvas.Width,
                NormalizedBounds.Height * canvas.Height);

        public void SetFromScreenBounds(RectangleF screen, SizeF canvas)
        {
            // A zero or negative canvas size would divide by zero, so the bounds stay unchanged.
            if (canvas.Width <= 0 || canvas.Height <= 0) return;
            // Width and height are floored at 4 screen pixels before normalizing. For example, a
            // 1-pixel-wide drag on an 800-pixel canvas stores 4/800 = 0.005.
            NormalizedBounds = new RectangleF(
                screen.X / canvas.Width,
                screen.Y / canvas.Height,
                Math.Max(screen.Width, 4) / canvas.Width,
                Math.Max(screen.Height, 4) / canvas.Height);
        }

        /// <summary>
        /// Reports whether resizing should keep the width/height ratio by default; among the shown
        /// classes only the symbol object returns true.
        /// </summary>
        public virtual bool KeepAspectByDefault => false;

        /// <summary>
        /// The base snapshot is just the bounds, boxed as a RectangleF value. Subclasses that hold
        /// more state override both this and RestoreState.
        /// </summary>
        public virtual object CaptureState() => NormalizedBounds;

        /// <summary>
        /// The cast expects the object CaptureState of the same class produced; any other type
        /// throws InvalidCastException.
        /// </summary>
        public virtual void RestoreState(object state) => NormalizedBounds = (RectangleF)state;

        // Kopie van het object, bv. voor de knip/plak/kopieer-knoppen.
        public virtual PdfOverlayObject Kopie() => null;

        /// <summary>
        /// Copies only bounds and page onto a fresh object. IsSelected is not copied, so the copy
        /// starts unselected. Subclass Kopie methods call this first and then copy their own
        /// fields.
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
            // Handles are tested before the body, so a handle lying over the box edge takes the
            // click. Handles shifted outside a small box are still hittable even though the point
            // is outside the bounds.
            var b = GetScreenBounds(canvas);
            if (IsSelected && ToonGrepen)
            {
                foreach (var h in _handleOrder)
                    if (GetHandleRect(h, b).Contains(pt))
                        return h;
            }
            // Body for any point inside the box; None otherwise, including clicks outside a
            // selected object that miss its handles.
            return b.Contains(pt) ? ResizeHandle.Body : ResizeHandle.None;
        }

        /// <summary>Tekent de selectie-omlijning (en, indien <see cref="ToonGrepen"/>, de handvatten) op scherm.</summary>
        public void DrawSelectionHandles(Graphics g, RectangleF bounds)
        {
            // The dashed outline is drawn for every selected object, including those with
            // ToonGrepen false, which get no squares.
            using (var pen = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            // Objects without handles stop after the outline, matching HitTest, which then reports
            // only Body or None.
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
            // Normally each square is centred on its corner or edge midpoint, for example left =
            // b.Left - 4. For a box 10 px wide at X = 100 that gives left 96..104 and middle
            // 101..109, which overlap. The small-box branch moves them to 91..99 and 111..119,
            // with a 1 px gap outside the edge.
            float s = HandleSize;
            float xCenter = b.X + b.Width / 2f - s / 2f;
            float yCenter = b.Y + b.Height / 2f - s / 2f;
            float left = b.Left - s / 2f;
            float right = b.Right - s / 2f;
            float top = b.Top - s / 2f;
            float bottom = b.Bottom - s / 2f;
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
                // Body, None and any other value get an empty rectangle, which contains no point,
                // so they are never hit or visibly drawn as handles.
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
            // The offset is the total movement since the drag started, applied to orig each time,
            // so the result does not depend on how many intermediate calls were made.
            float dx = current.X - start.X;
            float dy = current.Y - start.Y;
            float x = orig.X;
            float y = orig.Y;
            float w = orig.Width;
            float ht = orig.Height;
            // West and north handles move the origin and shrink the size by the same amount, which
            // keeps the opposite edge fixed. Example: NW with dx = 10 gives x + 10 and w - 10.
            switch (h)
            {
                case ResizeHandle.Body: x += dx; y += dy; break;
                case ResizeHandle.NW: x += dx; y += dy; w -= dx; ht -= dy; break;
                case ResizeHandle.N: y += dy; ht -= dy; break;
                case ResizeHandle.NE: y += dy; w += dx; ht -= dy; break;
                case ResizeHandle.W: x += dx; w -= dx; break;
                case ResizeHandle.E: w += dx; break;
                case ResizeHandle.SW: x += dx; w -= dx; ht += dy; break;
                case ResizeHandle.S: ht += dy; break;
                case ResizeHandle.SE: w += dx; ht += dy; break;
            }

            // Moving the whole body never changes the size, so the aspect rule is skipped for it.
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
                            // Corners scale by the original rectangle's own ratio, not by
                            // lockAspect. Example: orig 100x50 dragged by SE to 130x55 gives k =
                            // max(1.3, 1.1) = 1.3, so the result is 130x65.
                            w = orig.Width * k;
                            ht = orig.Height * k;
                            // Re-anchors to the opposite corner: NW and SW keep the right edge,
                            // and NW and NE keep the bottom edge, since w and ht changed after x
                            // and y were moved.
                            if (h == ResizeHandle.NW || h == ResizeHandle.SW) x = orig.Right - w;
                            if (h == ResizeHandle.NW || h == ResizeHandle.NE) y = orig.Bottom - ht;
                            break;
                        }
                    case ResizeHandle.W:
                    case ResizeHandle.E:
                        // Side handles derive height from the new width and re-centre vertically.
                        // Example: lockAspect 2, w = 120 gives ht = 60; with orig Y = 10 and
                        // height 50, y = 10 + (50 - 60) / 2 = 5.
                        ht = w / lockAspect; y = orig.Y + (orig.Height - ht) / 2f; break;
                    case ResizeHandle.N:
                    case ResizeHandle.S:
                        // Top and bottom handles derive width from the new height and re-centre
                        // horizontally around the original middle.
                        w = ht * lockAspect; x = orig.X + (orig.Width - w) / 2f; break;
                }
            }
            // Width and height are floored at 8 screen pixels after any aspect correction; x and y
            // are returned as computed above.
            return new RectangleF(x, y, Math.Max(8f, w), Math.Max(8f, ht));
        }

        /// <summary>
        /// Diagonal cursors for corners, straight cursors for edges, a move cursor for the body and
        /// a cross for None or anything else.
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

    /// <summary>
    /// Text drawn as one or more runs, each with its own font and colour, placed left to right on a
    /// shared baseline. The same layout is used on screen and in the PDF.
    /// </summary>
    public class TextOverlayObject : PdfOverlayObject
    {
        /// <summary>
        /// When parts are set, this holds their concatenation; Delen keeps it in sync.
        /// </summary>
        private string _text;
        private Font _font;
        private Color _kleur = Color.Black;

        /// <summary>
        /// One run of text. Kopie makes a new Deel that shares the same Font reference.
        /// </summary>
        public class Deel
        {
            public string Tekst;
            public Font Font;
            public Color Kleur;

            public Deel Kopie() => new Deel { Tekst = Tekst, Font = Font, Kleur = Kleur };
        }

        /// <summary>
        /// Null means single-run mode using _text, _font and _kleur. The setter never stores an
        /// empty list.
        /// </summary>
        private List<Deel> _delen;

        /// <summary>
        /// Het object kan uit meerdere stukjes bestaan met eigen lettertype
        /// en kleur. Null = alles in de losse Text/Font/ForeColor.
        /// </summary>
        public List<Deel> Delen
        {
            get { return _delen; }
            set
            {
                // An empty list is treated as null. Setting null leaves the text, font and colour
                // as they were.
                _delen = (value != null && value.Count > 0) ? value : null;
                if (_delen == null) return;
                // Mirrors the parts into the object-wide values. Example: parts "Ab" and "cd" give
                // _text "Abcd". The first part's colour, and its font if not null, become the
                // defaults.
                var s = new System.Text.StringBuilder();
                foreach (var d in _delen) s.Append(d.Tekst);
                _text = s.ToString();
                if (_delen[0].Font != null)
                    _font = _delen[0].Font;
                _kleur = _delen[0].Kleur;
            }
        }

        /// <summary>De delen, of anders één deel uit de losse waarden.</summary>
        public List<Deel> DelenOfGeheel()
        {
            // Returns the live list, so changes to those parts change the object. In single-run
            // mode the one-part list is new, and editing it has no effect.
            if (_delen != null)
                return _delen;
            return new List<Deel>
            {
                new Deel { Tekst = _text ?? "", Font = _font, Kleur = _kleur }
            };
        }

        public string Text
        {
            get { return _text; }
            set
            {
                // Assigning the same text keeps the formatted parts. Delen writes _text directly
                // rather than through this setter, so it does not clear itself.
                if (_text != value)
                    _delen = null; // tekst wijzigt: opmaakdelen vervallen
                _text = value;
            }
        }
        /// <summary>
        /// Lettertype voor het hele object; opgemaakte delen krijgen dezelfde
        /// familie en grootte, maar houden hun eigen stijl.
        /// </summary>
        public Font Font
        {
            get { return _font; }
            set
            {
                // Each part is rebuilt with the new family and size but keeps its own style; a
                // part without a font takes the style of value. If the Font constructor throws,
                // for example when the family lacks that style, the part gets value itself.
                _font = value;
                if (_delen == null || value == null)
                    return;
                foreach (var d in _delen)
                {
                    FontStyle stijl = d.Font != null ? d.Font.Style : value.Style;
                    try
                    {
                        d.Font = new Font(value.FontFamily, value.Size, stijl);
                    }
                    catch
                    {
                        d.Font = value;
                    }
                }
            }
        }
        /// <summary>
        /// Standaardkleur. Setter zet ook alle delen.
        /// </summary>
        public Color ForeColor
        {
            get { return _kleur; }
            set
            {
                // Overwrites the colour of every part, so per-part colours are lost.
                _kleur = value;
                if (_delen == null)
                    return;
                foreach (var d in _delen)
                    d.Kleur = value;
            }
        }

        /// <summary>
        /// Text is moved and resized with the dashed outline and body dragging only.
        /// </summary>
        public override bool ToonGrepen => false;

        public override PdfOverlayObject Kopie()
        {
            // Text, Font and ForeColor are set while the copy has no parts, so their setters only
            // assign. Delen is set last, which recomputes the text and takes the first part's font
            // and colour.
            var k = NeemBasisOver(new TextOverlayObject());
            k.Text = _text;
            k.Font = _font;
            k.ForeColor = _kleur;
            if (_delen != null)
            {
                // Each part is copied so edits on the copy's parts leave the source untouched;
                // Font objects stay shared.
                var nest = new List<Deel>(_delen.Count);
                foreach (var d in _delen)
                    nest.Add(d.Kopie());
                k.Delen = nest;
            }
            return k;
        }

        /// <summary>
        /// Parts are copied one by one because the Font and ForeColor setters change fields of
        /// existing Deel objects, which would otherwise alter the snapshot.
        /// </summary>
        public override object CaptureState()
        {
            List<Deel> d = null;
            if (_delen != null)
            {
                d = new List<Deel>(_delen.Count);
                foreach (var x in _delen)
                    d.Add(x.Kopie());
            }
            return new ValueTuple<RectangleF, string, Font, Color, List<Deel>>(NormalizedBounds, _text, _font, _kleur, d);
        }
        public override void RestoreState(object state)
        {
            // Fields are written directly, bypassing the setters. That way Text does not clear the
            // restored parts, and Font and ForeColor do not rewrite them.
            var (bounds, text, font, kleur, dlen) = (ValueTuple<RectangleF, string, Font, Color, List<Deel>>)state;
            NormalizedBounds = bounds;
            _text = text;
            _font = font;
            _kleur = kleur;
            _delen = dlen;
        }

        public override void DrawContent(Graphics g, RectangleF bounds, float pageScale)
        {
            // Alle delen op één basislijn: de grootste klimhoogte vanaf de bovenkant.
            float basis = BasislijnVanafBoven(pageScale);
            // Only parts with a font and non-empty text are drawn; with none, nothing is drawn.
            var delen = TekenbareDelen();
            // The caller's rendering hint is saved and restored in finally, even if drawing
            // throws.
            var filter = g.TextRenderingHint;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            try
            {
                using (var opmaak = Opmaak())
                {
                    float x = bounds.X;
                    for (int i = 0; i < delen.Count; i++)
                    {
                        var d = delen[i];
                        // Example: a 12 pt part at pageScale 1.5 is drawn with an 18 px font.
                        float size = d.Font.Size * pageScale; // in beeldschermpixels
                        using (var font = new Font(d.Font.FontFamily, size, d.Font.Style, GraphicsUnit.Pixel))
                        using (var brush = new SolidBrush(d.Kleur))
                        {
                            // Each part's top is the shared baseline minus its own ascent, so
                            // smaller parts move down. Example: basis 20 and ascent 12 put the
                            // part at bounds.Y + 8.
                            float top = bounds.Y + basis - Klimhoogte(d.Font, pageScale);
                            g.DrawString(d.Tekst, font, brush, new PointF(x, top), opmaak);
                            // Advances by the measured width using the typographic format, so no
                            // GDI+ padding adds gaps between parts.
                            x += g.MeasureString(d.Tekst, font, PointF.Empty, opmaak).Width;
                        }
                        // The correction is in points, so it is scaled to pixels like the font
                        // sizes.
                        x += CursiefCorrectie(d, i + 1 < delen.Count ? delen[i + 1] : null) * pageScale;
                    }
                }
            }
            finally
            {
                g.TextRenderingHint = filter;
            }
        }

        // Lege delen en delen zonder lettertype overslaan.
        private List<Deel> TekenbareDelen()
        {
            // Same filter as BasislijnVanafBoven, so the baseline is based only on parts that are
            // actually drawn.
            var r = new List<Deel>();
            foreach (var d in DelenOfGeheel())
                if (d.Font != null && !string.IsNullOrEmpty(d.Tekst))
                    r.Add(d);
            return r;
        }

        // Na een cursief deel dat door een niet-cursief deel wordt gevolgd
        // 20% van de lettergrootte extra ruimte, zodat de overhang van het
        // cursief niet tegen het volgende deel aan komt.
        private static float CursiefCorrectie(Deel huidig, Deel volgend)
        {
            // Only an italic part followed by a non-italic part gets extra space; the last part
            // never does. Example: 10 pt italic gives 2 pt.
            if (huidig == null || huidig.Font == null || !huidig.Font.Italic)
                return 0f;
            if (volgend == null || volgend.Font == null || volgend.Font.Italic)
                return 0f;
            return huidig.Font.Size * 0.2f;
        }

        /// <summary>
        /// Hoogte van een font vanaf de bovenkant van de tekst tot de baseline,
        /// gebaseerd op de ascent-metrics.
        /// </summary>
        internal static float Klimhoogte(Font font, float schaal)
        {
            try
            {
                // Ascent is size times scale times cell ascent over em height. Example: ascent 900
                // of em 1000 at 12 pt and scale 2 gives 21.6. If the family metrics throw, 0.8 of
                // the scaled size is used.
                return font.Size * schaal * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
            }
            catch
            {
                return font.Size * schaal * 0.8f;
            }
        }

        private float BasislijnVanafBoven(float schaal)
        {
            // The tallest ascent among drawable parts, or 0 when there are none. ApplyToPdf calls
            // this with scale 1 to get points.
            float max = 0f;
            foreach (var d in DelenOfGeheel())
                if (d.Font != null && !string.IsNullOrEmpty(d.Tekst))
                {
                    float k = Klimhoogte(d.Font, schaal);
                    if (k > max)
                        max = k;
                }
            return max;
        }
        // GDI+ voegt standaard extra namarge toe: dat maakt meten en in-place
        // plaatsen van het tekstvak te groot.
        private static StringFormat Opmaak()
        {
            // Starts from the typographic format, which has no extra leading or trailing margin.
            var f = StringFormat.GenericTypographic;
            // NoClip: tekst die buiten het vak steekt wordt gewoon mee getekend.
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
            f.Trimming = StringTrimming.None;
            return f;
        }

        /// <summary>Tekstgrootte in PDF-punten.</summary>
        public SizeF MeetPunten(Graphics g)
        {
            // Fonts are created in points and measured in device pixels, then converted assuming
            // 96 pixels per inch. Example: 96 px gives 72 pt. Width sums the parts; height is the
            // tallest part, since the text is one unwrapped line.
            float breedte = 0f, hoogte = 0f;
            var delen = TekenbareDelen();
            using (var opmaak = Opmaak())
            {
                for (int i = 0; i < delen.Count; i++)
                {
                    var d = delen[i];
                    using (var font = new Font(d.Font.FontFamily, d.Font.Size, d.Font.Style, GraphicsUnit.Point))
                    {
                        var m = g.MeasureString(d.Tekst, font, PointF.Empty, opmaak);
                        breedte += m.Width * 72f / 96f; // pixels -> punten
                        hoogte = Math.Max(hoogte, m.Height * 72f / 96f);
                    }
                    // The italic correction is already in points, so it is added without
                    // conversion.
                    breedte += CursiefCorrectie(d, i + 1 < delen.Count ? delen[i + 1] : null);
                }
            }
            return new SizeF(breedte, hoogte);
        }

        public override void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
                                        Dictionary<string, int> imgCache,
                                        List<string> fntNames, List<int> fntIds)
        {
            // Left edge and visual top in PDF units, measured from the top of the page like the
            // normalized bounds.
            double l = NormalizedBounds.X * pdfW;
            double visueel = NormalizedBounds.Y * pdfH;            // visuele top
            // Adds the largest ascent at scale 1, the same baseline DrawContent uses scaled by
            // pageScale, so DrawText receives the baseline position.
            double top = visueel + BasislijnVanafBoven(1f);        // baseline, gemeten vanaf de bovenkant
            // Elk deel met eigen kleur/font; de breedte komt uit de PDF-bibliotheek.
            var delen = TekenbareDelen();
            for (int i = 0; i < delen.Count; i++)
            {
                var d = delen[i];
                // GDI colour channels 0..255 are converted to the 0..1 range passed to the
                // library.
                dpl.SetTextColor(d.Kleur.R / 255.0, d.Kleur.G / 255.0, d.Kleur.B / 255.0);
                // TekenbareDelen already dropped parts without a font, so every part here selects
                // a font.
                if (d.Font != null)
                    ZetFont(dpl, d.Font, fntNames, fntIds);
                dpl.DrawText(l, top, d.Tekst);
                // Advances by the library's width of the text in the selected font rather than the
                // GDI+ measurement, so PDF spacing follows the font actually used there.
                l += dpl.GetTextWidth(d.Tekst);
                l += CursiefCorrectie(d, i + 1 < delen.Count ? delen[i + 1] : null);
            }
        }

        // Font selecteren (met cache per naam en stijl); voor vet/cursief eerst
        // het exacte TrueType-bestand zoeken via het register.
        private static void ZetFont(PDFLibrary dpl, Font font, List<string> fntNames, List<int> fntIds)
        {
            // Cache key is the font name plus " Bold" and/or " Italic", for example "Arial Bold
            // Italic". Index i in fntNames matches index i in fntIds.
            int bold = (font.Style & FontStyle.Bold) != 0 ? 1 : 0;
            int italic = (font.Style & FontStyle.Italic) != 0 ? 1 : 0;
            string sleutel = font.Name;
            if (bold == 1) sleutel += " Bold";
            if (italic == 1) sleutel += " Italic";
            int fonId = -1;
            for (int i = 0; i < fntNames.Count; i++)
            {
                if (fntNames[i] == sleutel)
                {
                    fonId = fntIds[i];
                    break;
                }
            }
            // On a cache miss, styled variants first try the exact file from FindFontFile. A
            // result of zero or less, or no file, falls back to adding the font by name. Whatever
            // id results is cached under the key.
            if (fonId < 0)
            {
                // Vette/cursieve variant: eerst het exacte TrueType-bestand zoeken
                // (arialbd.ttf etc.); anders het basisfont, met stijl via de fontvlaggen.
                if (bold == 1 || italic == 1)
                {
                    string fontBestand = FindFontFile(sleutel);
                    if (fontBestand != null)
                        fonId = dpl.AddTrueTypeFontFromFile(fontBestand);
                }
                if (fonId <= 0)
                    fonId = dpl.AddTrueTypeFont(font.Name, 1);
                fntNames.Add(sleutel);
                fntIds.Add(fonId);
            }
            // Selection, style flags, size and underline are set on every call, cached or not,
            // because consecutive parts can differ in size and style.
            dpl.SelectFont(fonId);
            dpl.SetFontFlags(0, 0, 0, 0, italic, 0, 0, bold);
            dpl.SetTextSize(font.Size);
            dpl.SetTextUnderline((font.Style & FontStyle.Underline) != 0 ? 2 : 0);
        }

        // Zoekt het TrueType-bestand behorend bij een styled fontnaam (bv.
        // "Arial Narrow Bold") via het Windows-fonts-register; parse van
        // "DisplayNaam (File Type)"-sleutels, zonder regexp.
        private static string FindFontFile(string styledName)
        {
            try
            {
                // Searches the machine-wide fonts key, then the per-user one. Value names look
                // like "Name (TrueType)" and map to a file name or full path.
                var hkcu = Microsoft.Win32.Registry.CurrentUser;
                var hklm = Microsoft.Win32.Registry.LocalMachine;
                foreach (var root in new[] { hklm, hkcu })
                {
                    using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"))
                    {
                        if (key == null) continue;
                        foreach (var naam in key.GetValueNames())
                        {
                            string display = naam;
                            int haak = display.IndexOf(" (");
                            // Only the text before " (" is compared, case-insensitively. Names
                            // without that marker are compared whole.
                            if (haak > 0) display = display.Substring(0, haak);
                            if (!display.Equals(styledName, StringComparison.OrdinalIgnoreCase)) continue;
                            string file = key.GetValue(naam) as string;
                            if (string.IsNullOrEmpty(file)) continue;
                            // Relative entries are resolved in the system Fonts folder, and the
                            // file must exist to count as a match.
                            if (!System.IO.Path.IsPathRooted(file))
                                file = System.IO.Path.Combine(
                                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file);
                            if (System.IO.File.Exists(file)) return file;
                        }
                    }
                }
            }
            catch { /* geen toegang tot register: geen exact bestand */ }
            // Reached when nothing matched or the registry threw; the result of this call is
            // returned as is.
            return TalbeNia.Zetwerk.InbedbaarFontBestand(styledName); // geen register (Mono): op naam en stijl
        }
    }

    /// <summary>
    /// A stamp drawn either as a stroked cross or checkmark, or as the filled outline of one font
    /// character. Sizes are relative to the box, so screen and PDF output share the same
    /// proportions.
    /// </summary>
    public class SymbolOverlayObject : PdfOverlayObject
    {
        public enum SymbolKind { Cross, Checkmark }

        /// <summary>
        /// Lettertype waarmee een teken wordt getekend als er geen
        /// <see cref="Lettertype"/> is opgegeven.
        /// </summary>
        public const string StandaardLettertype = "Segoe UI Symbol";

        /// <summary>Geen handvatten: alleen het teken zelf is te verplaatsen.</summary>
        public override bool ToonGrepen => false;

        public override PdfOverlayObject Kopie()
        {
            // Copies all symbol fields after the base bounds and page.
            var k = NeemBasisOver(new SymbolOverlayObject());
            k.Symbol = Symbol;
            k.Color = Color;
            k.Teken = Teken;
            k.Lettertype = Lettertype;
            return k;
        }

        public SymbolKind Symbol { get; set; }

        public Color Color { get; set; }

        /// <summary>
        /// Als gezet (en niet leeg): dit Unicode-teken als vectoromtrek uit het
        /// lettertype tekenen i.p.v. de eigen vorm in <see cref="Symbol"/>.
        /// </summary>
        public string Teken { get; set; }

        public string Lettertype { get; set; }

        /// <summary>
        /// True when a character is set; DrawContent and ApplyToPdf then ignore Symbol.
        /// </summary>
        public bool IsTeken => !string.IsNullOrEmpty(Teken);

        // Schalen met vaste verhouding.
        public override bool KeepAspectByDefault => true;

        /// <summary>
        /// pageScale is not used; pen width and margin derive from the box width.
        /// </summary>
        public override void DrawContent(Graphics g, RectangleF b, float pageScale)
        {
            if (IsTeken)
            {
                TekenTeken(g, b);
                return;
            }
            // Pennedikte/marge relatief aan de breedte, als het object schaalt
            float pennedikte = Math.Max(2f, b.Width * 0.1f);
            // Example: a box 50 px wide gives a 5 px pen and a 7 px margin. The same width-based
            // margin also insets the top and bottom.
            float marge = b.Width * 0.14f;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color, pennedikte) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                if (Symbol == SymbolKind.Cross)
                {
                    // Two diagonals inset by the margin, crossing at the centre of the box.
                    g.DrawLine(pen, b.Left + marge, b.Top + marge, b.Right - marge, b.Bottom - marge);
                    g.DrawLine(pen, b.Right - marge, b.Top + marge, b.Left + marge, b.Bottom - marge);
                }
                else // Checkmark
                {
                    // Three points: left at 55% of the height, the lowest point at 42% of the
                    // width, and the upper-right corner inset by the margin.
                    var punten = new[]
                    {
                        new PointF(b.Left + marge, b.Top + b.Height * 0.55f),
                        new PointF(b.Left + b.Width * 0.42f, b.Bottom - marge),
                        new PointF(b.Right - marge, b.Top + marge)
                    };
                    g.DrawLines(pen, punten);
                }
            }
        }

        // Teken op scherm: de omtrek uit VormVanTeken als gevuld pad.
        // Lege omtrek (bv. lettertype ontbreekt): niets tekenen.
        private void TekenTeken(Graphics g, RectangleF b)
        {
            // Boxes under 2 px in either direction are not drawn.
            if (b.Width < 2f || b.Height < 2f) return;
            var vorm = VormVanTeken(b.X, b.Y, b.Width, b.Height);
            if (vorm == null || vorm.Count == 0) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pad = new GraphicsPath())
            using (var kwast = new SolidBrush(Color))
            {
                // Alternate fill makes nested contours, such as the inside of a ring, into holes.
                pad.FillMode = FillMode.Alternate;
                foreach (var poly in vorm)
                {
                    // Each array holds x,y pairs, so fewer than 6 numbers means fewer than three
                    // points, which is not a polygon.
                    if (poly == null || poly.Length < 6) continue;
                    var punten = new PointF[poly.Length / 2];
                    for (int i = 0; i < punten.Length; i++)
                        punten[i] = new PointF((float)poly[i * 2], (float)poly[i * 2 + 1]);
                    pad.AddPolygon(punten);
                }
                if (pad.PointCount > 0)
                    g.FillPath(kwast, pad);
            }
        }

        // Teken in de PDF schrijven als gevulde vorm; bij lege vorm niets.
        private void SchrijfTeken(PDFLibrary dpl, double l, double t, double w, double h,
            List<string> fntNames, List<int> fntIds)
        {
            // Uses the same outline as the screen, computed in PDF units, filled with the object
            // colour.
            var vorm = VormVanTeken(l, t, w, h);
            if (vorm == null || vorm.Count == 0) return;
            dpl.SetFillColor(Color.R / 255.0, Color.G / 255.0, Color.B / 255.0);
            dpl.FillShape(vorm);
        }

        // De vector-omtrek van het teken, passend in het vak (l, t; w, h;
        // linksboven-oorsprong): de letteromtrek wordt afgevlakt tot rechte
        // stukken, geschaald met behoud van verhouding en gecentreerd.
        // Gedeeld door scherm- en PDF-schrijven. Leeg bij ontbrekend/ongeldig
        // lettertype.
        private List<double[]> VormVanTeken(double l, double t, double w, double h)
        {
            // Returns polygons as flat x,y arrays in the coordinate space of (l, t, w, h). Empty
            // text or a non-positive size gives an empty list.
            var resultaat = new List<double[]>();
            if (string.IsNullOrEmpty(Teken) || w <= 0 || h <= 0)
                return resultaat;
            string naam = Lettertype ?? StandaardLettertype;
            try
            {
                using (var path = new GraphicsPath())
                using (var familie = new FontFamily(naam))
                using (var formaat = new StringFormat(StringFormat.GenericTypographic))
                {
                    formaat.FormatFlags |= StringFormatFlags.NoClip; // stukjes buiten de cel niet weglaten
                    // The glyph is laid out at 256 units at the origin so flattening has enough
                    // detail. Its real position does not matter, since bounds are normalized
                    // afterwards.
                    path.AddString(Teken, familie, (int)FontStyle.Regular, 256f, new PointF(0f, 0f), formaat);
                    path.Flatten(null, 0.15f); // bochten -> rechte stukken
                    if (path.PointCount == 0)
                        return resultaat;
                    var grenzen = path.GetBounds();
                    if (grenzen.Width <= 0f || grenzen.Height <= 0f)
                        return resultaat;
                    // Uniform scale that fits the glyph and centres it. Example: glyph 200x100 in
                    // a 50x50 box gives scale 0.25, shape 50x25, top offset (50 - 25) / 2 = 12.5.
                    double schaal = Math.Min(w / grenzen.Width, h / grenzen.Height);
                    double xl = l + (w - grenzen.Width * schaal) / 2.0;
                    double xt = t + (h - grenzen.Height * schaal) / 2.0;
                    var punten = path.PathPoints;
                    var soorten = path.PathTypes;
                    var poly = new List<double>();
                    for (int i = 0; i < punten.Length; i++)
                    {
                        // Low three type bits equal to zero mark the start of a new figure. The
                        // previous polygon is kept only if it has three or more points; otherwise
                        // it is discarded.
                        bool nieuw = (soorten[i] & 7) == 0; // PathPointTypeStart
                        if (nieuw && poly.Count >= 6) { resultaat.Add(poly.ToArray()); poly = new List<double>(); }
                        else if (nieuw) poly.Clear();
                        poly.Add(xl + (punten[i].X - grenzen.X) * schaal);
                        poly.Add(xt + (punten[i].Y - grenzen.Y) * schaal);
                        // The close-subpath flag ends the current polygon immediately.
                        if ((soorten[i] & 0x80) != 0 && poly.Count >= 6) // PathPointTypeCloseSubpath
                        { resultaat.Add(poly.ToArray()); poly = new List<double>(); }
                    }
                    // A final figure without a close flag is kept if it has three or more points.
                    if (poly.Count >= 6)
                        resultaat.Add(poly.ToArray());
                }
            }
            catch (Exception)
            {
                // Any failure, for example an unknown font family making the FontFamily
                // constructor throw, yields an empty list, so the callers draw nothing.
                resultaat.Clear();
            }
            return resultaat;
        }

        public override void ApplyToPdf(PDFLibrary dpl, double pdfW, double pdfH,
                                        Dictionary<string, int> imgCache,
                                        List<string> fntNames, List<int> fntIds)
        {
            // Same box in PDF units; proportions match DrawContent, but the pen minimum is 1 unit
            // here instead of 2 pixels.
            double l = NormalizedBounds.X * pdfW;
            double t = NormalizedBounds.Y * pdfH;
            double breedte = NormalizedBounds.Width * pdfW;
            double hoogte = NormalizedBounds.Height * pdfH;
            if (IsTeken)
            {
                SchrijfTeken(dpl, l, t, breedte, hoogte, fntNames, fntIds);
                return;
            }
            // Example: a 20-unit-wide box gives margin 2.8 and pen width 2.
            double marge = breedte * 0.14;
            double pennedikte = Math.Max(1.0, breedte * 0.1);
            dpl.SetLineColor(Color.R / 255.0, Color.G / 255.0, Color.B / 255.0);
            dpl.SetLineWidth(pennedikte);
            if (Symbol == SymbolKind.Cross)
            {
                // Same two inset diagonals as on screen.
                dpl.DrawLine(l + marge, t + marge, l + breedte - marge, t + hoogte - marge);
                dpl.DrawLine(l + breedte - marge, t + marge, l + marge, t + hoogte - marge);
            }
            else // Checkmark
            {
                // Two segments that share the point at 42% width and the bottom margin, forming
                // the same checkmark as the screen polyline.
                dpl.DrawLine(l + marge, t + hoogte * 0.55, l + breedte * 0.42, t + hoogte - marge);
                dpl.DrawLine(l + breedte * 0.42, t + hoogte - marge, l + breedte - marge, t + marge);
            }
        }
    }
}
