/*
 * Lets the user edit a text block in place on the rendered page image, and manages the floating
 * input boxes and their caret. Page positions are in page points; the editing style (EersteBasis,
 * Boven, Onder) measures heights from the page bottom, so the code turns them into top-down values
 * with paginaH minus the value, and EbTeken scales to screen with sx and sy in pixels per point.
 * While a block is edited, the caret and selection live in the text box _ebVakje. NaarModel and
 * NaarVak convert between its positions and indices in the model text EbTekst. EbToets moves that
 * caret, EbTeken paints the model character by character, and EbGebied and EbGrepen give the frame
 * and handles used both for painting and for hit testing in EbGreepOp. EbToepassen copies the edit
 * state into locals, calls EbSluiten to clear it, and then writes the text back through
 * _doc.ZetBlok.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using ObneVio;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het weergave-paneel: toont de pagina als afbeelding. Een tekstblok kan
    /// op de pagina zelf worden bewerkt.
    /// </summary>
    internal partial class CanvasHost : Panel
    {
        /// <summary>Begint het slepen van een heel tekstblok: de regels van het blok worden de selectie.</summary>
        private bool StartBlokSlepen(DocumentController.BlokTreffer blok, Point overlayPunt)
        {
            // Returns false before any state is touched when there is no block or it has no lines.
            if (blok == null || blok.Regels.Count == 0) return false;
            // The block's lines become the selection after WisSelectie, and the start point and a
            // zero delta are stored so later drag movement is measured from overlayPunt.
            WisSelectie();
            _selRegels.AddRange(blok.Regels);
            _groepStart = overlayPunt;
            _groepDelta = PointF.Empty;
            // The block's first line serves as the hit line, and _groepIsBlok records that the
            // group came from a whole block rather than from single lines.
            _groepGeraakt = blok.Regels[0];
            _groepIsBlok = true;
            return true;
        }

        /// <summary>Welke greep van het bewerkte blok zit op dit paginapunt? De waarde van een greep, -1 links, 1 rechts, 0 geen.</summary>
        private int EbGreepOp(PointF p)
        {
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            // Returns 0 when either width is not positive, which also keeps the division on the
            // next line from using a zero width.
            if (maat.Width <= 0 || _overlay.Width <= 0) return 0;
            // The margin is 6 overlay pixels expressed in page points: a page 595 points wide
            // shown 1190 pixels wide gives marge = 3.
            float marge = 6f * maat.Width / _overlay.Width;
            // Eerst de grepen.
            foreach (var sleuteel in EbGrepen())
            {
                // A handle is hit when the point lies within marge of it in both directions; the
                // first match in EbGrepen wins and its value is returned.
                if (Math.Abs(p.X - sleuteel.Key.X) <= marge && Math.Abs(p.Y - sleuteel.Key.Y) <= marge)
                    return sleuteel.Value;
            }
            // Without a handle hit, only the left or right edge of the frame counts, within half
            // the margin (1.5 points when marge is 3) and only between the frame's top and bottom.
            var v = EbGebied();
            if (p.Y < v.Top || p.Y > v.Bottom) return 0;
            if (Math.Abs(p.X - v.Left) <= marge / 2) return -1;
            if (Math.Abs(p.X - v.Right) <= marge / 2) return 1;
            return 0;
        }

        /// <summary>Rechterlijn van het kader: de hendel, of verder als de langste regel daar uitsteekt.</summary>
        private double EbRechts()
        {
            // The start value keeps the frame at least 20 points wide even when every line is
            // empty.
            double uitRegels = _ebStijl.Links + 20;
            string model = EbTekst;
            foreach (BlokRegel r in EbRegels())
                if (r.Lengte > 0)
                    uitRegels = Math.Max(uitRegels, _ebStijl.Links + EbMeet(model.Substring(r.Start, r.Lengte)));
            // Each non-empty line may push the edge past the handle position: with Links 50,
            // Rechts 200 and a longest line measuring 180, the result is 230.
            return Math.Max(_ebStijl.Rechts, uitRegels);
        }

        /// <summary>Het kader rond een bewerkt blok, in paginapunten.</summary>
        private RectangleF EbGebied()
        {
            double paginaH = _doc.PaginaMaat(_paginaNr).Height;
            // At least one line is assumed, so an empty block still gets a frame one line high.
            int aantal = Math.Max(1, EbRegels().Count);
            // Baseline of the last line: with EersteBasis 700, Afstand 14 and 3 lines this is 672.
            double basis = _ebStijl.EersteBasis - (aantal - 1) * _ebStijl.Afstand;
            double bodem = _ebStijl.Korps * 0.25;
            // The bottom leaves a quarter of the point size for descenders below the last baseline
            // (Korps 12 gives 669 in the example), unless the style's Onder is lower still.
            double onder = Math.Min(_ebStijl.Onder, basis - bodem);
            // The top is at least 0.95 of the point size above the first baseline, so with Korps
            // 12 it is at least 711.4.
            double boven = Math.Max(_ebStijl.Boven, _ebStijl.EersteBasis + _ebStijl.Korps * 0.95);
            // Heights are measured from the page bottom, so subtracting them from the page height
            // gives the top-down rectangle the overlay uses.
            var f = RectangleF.FromLTRB((float)_ebStijl.Links, (float)(paginaH - boven),
                (float)EbRechts(), (float)(paginaH - onder));
            // Two points of padding on every side keep the frame clear of the glyphs.
            f.Inflate(2f, 2f);
            return f;
        }

        private void EbToets(object sender, KeyEventArgs e)
        {
            // Any key makes the painted caret visible again.
            _ebCursorAan = true;
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                // Escape applies the edit rather than discarding it; BeginInvoke runs EbToepassen
                // only after this key handler has returned, and the key itself is swallowed.
                BeginInvoke((Action)EbToepassen);
                return;
            }
            // Only Up, Down, Home and End are handled here; every other key goes to the text box
            // unchanged.
            if (e.KeyCode != Keys.Up && e.KeyCode != Keys.Down && e.KeyCode != Keys.Home && e.KeyCode != Keys.End)
                return;

            // Cursor omhoog/omlaag: op hetzelfde punt in de regel erboven of eronder.
            if (e.Control) return;
            string model = EbTekst;
            var regels = EbRegels();
            // Finds the moving end of the selection: when the anchor sits at SelectionStart, the
            // caret is at the far end. For example, an anchor at 5 with a selection of 5 and
            // length 3 gives the box position 8, converted to a model index.
            int pos = NaarModel(_ebVakje.SelectionStart + (_ebAnker >= 0 && NaarVak(_ebAnker) == _ebVakje.SelectionStart ? _ebVakje.SelectionLength : 0));
            int ri = RegelVan(regels, pos);
            int nieuw = pos;
            // Home and End go to the start and end of the visual line in the model, not of the
            // paragraph in the box.
            if (e.KeyCode == Keys.Home) nieuw = regels[ri].Start;
            else if (e.KeyCode == Keys.End) nieuw = regels[ri].Eind;
            else
            {
                int dr = ri + (e.KeyCode == Keys.Down ? 1 : -1);
                // Up from the first line goes to the start of the text, and Down from the last
                // line goes to its end.
                if (dr < 0) nieuw = 0;
                else if (dr >= regels.Count) nieuw = model.Length;
                else
                {
                    double x = XVan(model, regels[ri], pos);         // waar staat de cursor nú
                    BlokRegel doel = regels[dr];
                    double beste = double.MaxValue;
                    // Every position of the target line, both ends included, is measured; the
                    // strict comparison keeps the leftmost of equally close positions.
                    for (int p = doel.Start; p <= doel.Eind; p++)
                    {
                        double afstand = Math.Abs(XVan(model, doel, p) - x);
                        if (afstand < beste) { beste = afstand; nieuw = p; }
                    }
                }
            }
            if (e.Shift)
            {
                // Shift extends the selection: the anchor is taken from SelectionStart the first
                // time, and then the selection runs from the anchor to the new position.
                if (_ebAnker < 0) _ebAnker = NaarModel(_ebVakje.SelectionStart);
                ZetSelectie(_ebAnker, nieuw);
            }
            else
            {
                // Without Shift the selection collapses to the caret and the anchor is dropped.
                _ebVakje.Select(NaarVak(nieuw), 0);
                _ebAnker = -1;
            }
            // The key is swallowed so the text box does not move its own caret as well, and the
            // panel repaints because EbTeken draws the caret and selection.
            e.SuppressKeyPress = true;
            e.Handled = true;
            Invalidate();
        }


        #region tekenen

        /// <summary>
        /// bx, by, bw and bh are the page image's rectangle on screen; sx and sy below are screen
        /// pixels per page point.
        /// </summary>
        private void EbTeken(Graphics g, int bx, int by, int bw, int bh)
        {
            if (!_doc.IsOpen) return;
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            if (maat.Width <= 0 || maat.Height <= 0) return;
            float sx = (float)(bw / maat.Width), sy = (float)(bh / maat.Height);

            // Gestippelde kaders om de tekstblokken, behalve om het blok in bewerking.
            if (_blokZicht)
            {
                using (var stip = new Pen(Color.FromArgb(170, 70, 110, 170)) { DashStyle = DashStyle.Dot })
                {
                    foreach (var tb in _doc.Tekstblokken(_paginaNr))
                    {
                        // The block being edited is left out here because its own frame is drawn
                        // further on.
                        if (EbActief && ReferenceEquals(tb, _ebBlok)) continue;
                        // WeergaveVak is already top-down in page points; every side is at least 4
                        // pixels so very small blocks stay visible, and Inflate widens the frame
                        // by 3 by 2 pixels.
                        var rk = new Rectangle(bx + (int)(tb.WeergaveVak.X * sx), by + (int)(tb.WeergaveVak.Y * sy),
                            Math.Max(4, (int)(tb.WeergaveVak.Width * sx)), Math.Max(4, (int)(tb.WeergaveVak.Height * sy)));
                        rk.Inflate(3, 2);
                        g.DrawRectangle(stip, rk);
                    }
                }
            }

            // Everything below is painted only while a block is being edited.
            if (!EbActief) return;
            double paginaH = maat.Height;

            // Het beeld van het blok, overleggend.
            if (_ebAchter != null && _ebBlok != null)
            {
                RectangleF van = _ebBlok.WeergaveVak;
                van.Inflate(2, 2);
                // _ebAchter is scaled to page points separately: a bitmap 1190 pixels wide on a
                // 595-point page gives psx = 2. The block's area, 2 points wider on each side, is
                // copied from it onto the same area on screen.
                float psx = (float)(_ebAchter.Width / maat.Width), psy = (float)(_ebAchter.Height / maat.Height);
                RectangleF deel = new RectangleF(van.X * psx, van.Y * psy, van.Width * psx, van.Height * psy);
                RectangleF waar = new RectangleF(bx + van.X * sx, by + van.Y * sy, van.Width * sx, van.Height * sy);
                var oud = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_ebAchter, waar, deel, GraphicsUnit.Pixel);
                // The previous interpolation mode is restored so later drawing is not affected.
                g.InterpolationMode = oud;
            }

            string model = EbTekst;
            var r = EbRegels();
            // Font size in screen pixels, at least 1.
            float korps = Math.Max(1f, (float)(_ebStijl.Korps * sy));
            // Ascent in pixels from the family's metrics; drawing at scherm - afTop puts the glyph
            // baseline exactly on scherm.
            float afTop = korps * _ebFamilie.GetCellAscent(_ebStijlFont) / _ebFamilie.GetEmHeight(_ebStijlFont);
            // Selection bounds as model indices, so they can be compared with the line starts and
            // ends.
            int selA = NaarModel(_ebVakje.SelectionStart), selB = NaarModel(_ebVakje.SelectionStart + _ebVakje.SelectionLength);

            var oldHint = g.TextRenderingHint;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            using (var font = new Font(_ebFamilie, korps, _ebStijlFont, GraphicsUnit.Pixel))
            using (var pen = new SolidBrush(Color.FromArgb((int)(_ebStijl.R * 255), (int)(_ebStijl.G * 255), (int)(_ebStijl.B * 255))))
            using (var selBrush = new SolidBrush(Color.FromArgb(90, 0x33, 0x99, 0xFF)))
            using (var sf = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                // A typographic format without padding, which also counts trailing spaces.
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                for (int i = 0; i < r.Count; i++)
                {
                    BlokRegel reg = r[i];
                    double basis = _ebStijl.EersteBasis - i * _ebStijl.Afstand;
                    // Baseline of line i: it drops by Afstand per line from EersteBasis and is
                    // turned top-down before scaling.
                    float scherm = by + (float)((paginaH - basis) * sy);
                    int volgendeStart = i + 1 < r.Count ? r[i + 1].Start : model.Length;

                    // de selectie op dit deel van de regel
                    int a = Math.Max(selA, reg.Start);
                    // The selected part may run past the line end up to one character before the
                    // next line's start, so selected break characters between two lines are
                    // highlighted on the line they end; on the last line it may reach the end of
                    // the text.
                    int b = Math.Min(selB, Math.Max(reg.Eind, volgendeStart == model.Length ? model.Length : volgendeStart - 1));
                    if (selB > selA && b > a)
                    {
                        float x1 = bx + (float)(XVan(model, reg, a) * sx);
                        float x2 = bx + (float)(XVan(model, reg, b) * sx);
                        // The highlight starts at the ascent top, is 1.2 times the point size high
                        // and at least 2 pixels wide.
                        g.FillRectangle(selBrush, x1, scherm - afTop, Math.Max(2, x2 - x1), korps * 1.2f);
                    }

                    // tekst, kerning staat uit
                    double x = _ebStijl.Links;
                    // Each character is drawn on its own at an x built from EbMeet, so the painted
                    // positions match XVan and the hit testing. Spaces only advance x.
                    for (int p = reg.Start; p < reg.Eind; p++)
                    {
                        char tk = model[p];
                        if (tk != ' ')
                            g.DrawString(tk.ToString(), font, pen, bx + (float)(x * sx), scherm - afTop, sf);
                        x += EbMeet(tk.ToString());
                    }
                }
                // knipperende cursor bij een lege selectie
                if (_ebCursorAan && selA == selB)
                {
                    int ri = RegelVan(r, selA);
                    float scherm = by + (float)((paginaH - (_ebStijl.EersteBasis - ri * _ebStijl.Afstand)) * sy);
                    float x = bx + (float)(XVan(model, r[ri], selA) * sx);
                    using (var pen2 = new Pen(pen.Color, 1f))
                        g.DrawLine(pen2, x, scherm - afTop, x, scherm + korps * 0.22f);
                }
            }
            g.TextRenderingHint = oldHint;

            // Het kader van het blok.
            var vak = EbGebied();
            using (var kader = new Pen(Color.FromArgb(200, 0x33, 0x78, 0xDC)))
                g.DrawRectangle(kader, bx + vak.X * sx, by + vak.Y * sy, vak.Width * sx, vak.Height * sy);

            // De grepen.
            using (var vul = new SolidBrush(Color.White))
            using (var rand = new Pen(Color.FromArgb(230, 0x33, 0x78, 0xDC)))
            {
                foreach (var sleuteel in EbGrepen())
                {
                    var p = sleuteel.Key;
                    // Each handle is a 7-pixel square centred on its page point.
                    var rh = new RectangleF(bx + p.X * sx - 3.5f, by + p.Y * sy - 3.5f, 7, 7);
                    g.FillRectangle(vul, rh);
                    g.DrawRectangle(rand, rh.X, rh.Y, rh.Width, rh.Height);
                }
            }

            // De verplaatsgreep.
            var tab = EbVerplaatsGreep();
            // A zero width means there is no move handle to draw.
            if (tab.Width > 0)
                TekenVerplaatsTab(g, new RectangleF(bx + tab.X * sx, by + tab.Y * sy, tab.Width * sx, tab.Height * sy));

            // Regels waar het blok overheen loopt.
            var over = EbOverlapt();   // de al gemelde doen niet mee, die zijn oud nieuws
            if (over.Count > 0)
                TekenOverlap(g, over, vak,
                    TekstFlyout.Vertaal("ui2_blok_overlap",
                        "Dit blok loopt over andere tekst heen. Maak het breder, of schuif de tekst eronder op."),
                    bx, by, sx, sy);
        }

        /// <summary>De kruispijl: vier pijlpunten met een plus-vorm ertussen.</summary>
        private static GraphicsPath Kruispijl(RectangleF tab)
        {
            // Sizes are fractions of the smaller side. With mm = 20, the tips lie 8 from the
            // centre, the arrowheads start at 4, their half-width is 3.4 and the shaft half-width
            // is 1.1.
            float mm = Math.Min(tab.Width, tab.Height);
            float cx = tab.X + tab.Width / 2, cy = tab.Y + tab.Height / 2;
            float lang = mm * 0.40f, kort = mm * 0.20f, koop = mm * 0.17f, staaf = mm * 0.055f;
            float tot = lang - kort;
            var p = new PointF[]
            {
                new PointF(cx + staaf, cy - staaf), new PointF(cx + tot, cy - staaf), new PointF(cx + tot, cy - koop),
                new PointF(cx + lang, cy), new PointF(cx + tot, cy + koop), new PointF(cx + tot, cy + staaf),
                new PointF(cx + staaf, cy + staaf), new PointF(cx + staaf, cy + tot), new PointF(cx + koop, cy + tot),
                new PointF(cx, cy + lang), new PointF(cx - koop, cy + tot), new PointF(cx - staaf, cy + tot),
                new PointF(cx - staaf, cy + staaf), new PointF(cx - tot, cy + staaf), new PointF(cx - tot, cy + koop),
                new PointF(cx - lang, cy), new PointF(cx - tot, cy - koop), new PointF(cx - tot, cy - staaf),
                new PointF(cx - staaf, cy - staaf), new PointF(cx - staaf, cy - tot), new PointF(cx - koop, cy - tot),
                new PointF(cx, cy - lang), new PointF(cx + koop, cy - tot), new PointF(cx + staaf, cy - tot),
            };
            // The 24 points form one closed outline going round the centre; the caller receives
            // the path and must dispose of it.
            var gp = new GraphicsPath();
            gp.AddPolygon(p);
            return gp;
        }

        /// <summary>Kleurt de overlapte regels rood en zet onder het kader een melding.</summary>
        private void TekenOverlap(Graphics g, List<RectangleF> over, RectangleF vak, string melding,
            int bx, int by, float sx, float sy)
        {
            using (var vul = new SolidBrush(Color.FromArgb(60, 220, 40, 40)))
            using (var rand = new Pen(Color.FromArgb(220, 200, 30, 30)))
            {
                foreach (var o in over)
                {
                    // Each overlapped line is marked one pixel wider on every side than its own
                    // box.
                    var r = new RectangleF(bx + o.X * sx - 1, by + o.Y * sy - 1, o.Width * sx + 2, o.Height * sy + 2);
                    g.FillRectangle(vul, r);
                    g.DrawRectangle(rand, r.X, r.Y, r.Width, r.Height);
                }
            }

            // The message sits 4 pixels under the frame and is at least 220 pixels wide; the
            // starting height of 34 is replaced below.
            var t = new RectangleF(bx + vak.X * sx, by + vak.Bottom * sy + 4,
                Math.Max(220, vak.Width * sx), 34);
            using (var vul2 = new SolidBrush(Color.FromArgb(235, 255, 236, 236)))
            using (var rand2 = new Pen(Color.FromArgb(200, 200, 30, 30)))
            using (var pen = new SolidBrush(Color.FromArgb(170, 20, 20)))
            using (var tsf = new StringFormat { Trimming = StringTrimming.EllipsisWord })
            {
                // The height follows the wrapped text, measured at the inner width (8 pixels of
                // padding less) plus 6.
                t.Height = g.MeasureString(melding, Theme.Klein,
                    (int)t.Width - 8, tsf).Height + 6;
                g.FillRectangle(vul2, t);
                g.DrawRectangle(rand2, t.X, t.Y, t.Width, t.Height);
                g.DrawString(melding, Theme.Klein, pen,
                    new RectangleF(t.X + 4, t.Y + 3, t.Width - 8, t.Height - 4), tsf);
            }
        }

        /// <summary>Vakken van de regels waar het blok overheen loopt, zonder de al gemelde (in paginapunten).</summary>
        private List<RectangleF> EbOverlapt()
        {
            var lijst = new List<RectangleF>();
            // A null _ebAlOverlap means nothing has been reported yet, so every overlapped line is
            // listed.
            foreach (var reg in EbOverlapRegels())
                if (_ebAlOverlap == null || !_ebAlOverlap.Contains(reg))          // al eerder gemeld
                    lijst.Add(reg.WeergaveVak);
            return lijst;
        }

        private List<DocumentController.RegelTreffer> EbOverlapRegels()
        {
            var lijst = new List<DocumentController.RegelTreffer>();
            if (!EbActief) return lijst;
            double paginaH = _doc.PaginaMaat(_paginaNr).Height;
            string model = EbTekst;
            var regels = EbRegels();

            // de vakken van de regels van het bewerkte blok
            var eigen = new List<RectangleF>();
            for (int i = 0; i < regels.Count; i++)
            {
                // Empty lines take up no room and are skipped.
                if (regels[i].Lengte == 0) continue;
                double basis = _ebStijl.EersteBasis - i * _ebStijl.Afstand;
                // Trailing spaces are trimmed so they do not widen the line's box.
                double breedte = EbMeet(model.Substring(regels[i].Start, regels[i].Lengte).TrimEnd());
                // The line box runs from 0.8 times the point size above the baseline to 0.2 below
                // it, turned top-down like the page lines.
                eigen.Add(RectangleF.FromLTRB((float)_ebStijl.Links,
                    (float)(paginaH - (basis + _ebStijl.Korps * 0.8)),
                    (float)(_ebStijl.Links + breedte), (float)(paginaH - (basis - _ebStijl.Korps * 0.2))));
            }

            foreach (var reg in _doc.Tekstregels(_paginaNr))
            {
                // Lines of the edited block itself, or lines lying wholly inside its original box,
                // never count as overlapped.
                if (_ebBlok != null && ReferenceEquals(reg.Blok, _ebBlok)) continue;
                if (_ebBlok != null && _ebBlok.WeergaveVak.Contains(reg.WeergaveVak)) continue;
                // The page line is shrunk by half a point sideways and one point in height, so
                // lines that only touch do not count; break lists each page line at most once.
                RectangleF r = RectangleF.Inflate(reg.WeergaveVak, -0.5f, -1);
                foreach (RectangleF en in eigen)
                    if (en.IntersectsWith(r)) { lijst.Add(reg); break; }
            }
            return lijst;
        }

        #endregion

        #region toepassen en sluiten
        private void EbToepassen()
        {
            if (!EbActief) return;
            // The edit state is copied into locals first because EbSluiten, called below, clears
            // _ebStijl and _ebBlok.
            var blok = _ebBlok;
            RectangleF vak = _ebVak;
            string tekst = EbTekst;
            string origineel = _ebOrigineel;
            // No block means new text is being placed rather than an existing block changed.
            bool nieuw = blok == null;
            double links = _ebStijl.Links, rechts = _ebStijl.Rechts;
            // An edge counts as moved only when it has shifted by more than 0.1 point.
            bool randenGewijzigd = Math.Abs(links - _ebOrigLinks) > 0.1 || Math.Abs(rechts - _ebOrigRechts) > 0.1;
            bool akkoord = _ebVervangingAkkoord;
            EbSluiten();

            if (!nieuw && tekst == origineel && !randenGewijzigd) return;       // niets gewijzigd
            if (nieuw && tekst.Trim().Length == 0) return;                      // niets geschreven

            BlokOpmaak opmaak = nieuw ? NieuweBlokOpmaak() : new BlokOpmaak();
            if (randenGewijzigd)
            {
                // For new text the edges reshape the target rectangle; for an existing block they
                // are passed on in the formatting.
                if (nieuw) vak = RectangleF.FromLTRB((float)links, vak.Top, (float)rechts, vak.Bottom);
                else { opmaak.NieuwLinks = links; opmaak.NieuwRechts = rechts; }
            }

            string wijze = "", fout = "";
            bool ok = false;
            // ZetBlok runs inside MetBehoudVanScroll and returns how the text was set in wijze and
            // any error in fout.
            MetBehoudVanScroll(() => ok = _doc.ZetBlok(_paginaNr, blok, vak, tekst, opmaak, out wijze, out fout));
            if (!ok)
            {
                // The error "ocr" gets its own message; any other error gets the general one, with
                // the detail on a new line when there is one.
                string melding = fout == "ocr"
                    ? TekstFlyout.Vertaal("ui2_edit_ocr", "Dit is de onzichtbare tekstlaag van een scan; het beeld verandert niet mee. Gebruik Verberg tekst en Tekst toevoegen.")
                    : TekstFlyout.Vertaal("ui2_blok_fout", "Dit tekstblok kan hier niet bewerkt worden.") + (string.IsNullOrEmpty(fout) ? "" : Environment.NewLine + fout);
                MessageBox.Show(this, melding, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MarkeerHintGezien();                 // een gebruiker die het ontdekt, hoeft geen hulp meer
                // The font note is given only for an existing block whose replacement was not
                // already accepted.
                if (!nieuw && !akkoord) MeldVervangenFont(wijze);
            }
        }

        /// <summary>Meldt eenmalig dat de tekst in een standaardlettertype is gezet.</summary>
        private void MeldVervangenFont(string wijze)
        {
            // Shown at most once, because _standaardFontGemeld stays set.
            if (!wijze.Contains("font=standaard:") || _standaardFontGemeld) return;
            _standaardFontGemeld = true;
            // The name runs from after the 15-character key to the next semicolon or the end:
            // "a;font=standaard:Foo;b" gives "Foo".
            int i = wijze.IndexOf("font=standaard:") + 15;
            int j = wijze.IndexOf(';', i);
            string naam = j > i ? wijze.Substring(i, j - i) : wijze.Substring(i);
            MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_blok_standaardfont",
                "Het lettertype van dit blok staat niet op deze computer (of mag niet worden ingesloten); de tekst is gezet in {0}."), naam),
                "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Sluit het bewerken zonder toepassen.</summary>
        private void EbSluiten()
        {
            _ebStijl = null;
            _ebBlok = null;
            _ebSleep = false;
            _ebAnker = -1;
            if (_ebKnipper != null) _ebKnipper.Stop();
            // The copied page bitmap is disposed and the reference dropped.
            if (_ebAchter != null) { _ebAchter.Dispose(); _ebAchter = null; }
            // When the hidden edit box has focus, focus returns to the panel so later keys go to
            // the panel.
            if (_ebVakje != null && _ebVakje.Focused) Focus();
            _overlay.RustCursor = Cursors.Default;
            Invalidate();
        }
        #endregion

        #region los bewegend tekstvak

        private void MaakBewerkVak()
        {
            // The box is created once, hidden, and reused afterwards.
            if (_bewerkVak != null) return;
            _bewerkVak = new TextBox();
            _bewerkVak.Visible = false;
            KoppelVakGedrag(_bewerkVak);
            Controls.Add(_bewerkVak);
        }

        private void MaakRijkVak()
        {
            if (_rijkVak != null) return;
            _rijkVak = new RichTextBox();
            _rijkVak.Visible = false;
            // A single-line rich box with no border, scrollbars or link detection; every change of
            // selection reads the formatting there.
            _rijkVak.Multiline = false;
            _rijkVak.BorderStyle = BorderStyle.None;
            _rijkVak.ScrollBars = RichTextBoxScrollBars.None;
            _rijkVak.DetectUrls = false;
            _rijkVak.ShortcutsEnabled = true;      // Ctrl+C/V/X/Z/A werken standaard
            KoppelVakGedrag(_rijkVak);
            _rijkVak.SelectionChanged += delegate { LeesOpmaakUitSelectie(); };
            Controls.Add(_rijkVak);
        }

        /// <summary>Gedrag van de invoervakken: Enter/Escape, Ctrl+; voor de datum, driedubbele klik om alles te selecteren.</summary>
        private void KoppelVakGedrag(TextBoxBase vak)
        {
            // The empty state is updated after every text change.
            vak.TextChanged += delegate { WerkLegeStandBij(); };
            vak.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;                       // geen pieptoon
                    // Enter places new text when _nieuwTekstPunt has a value, and otherwise
                    // applies the edit.
                    if (_nieuwTekstPunt.HasValue) NieuweTekstToepassen();
                    else BewerkToepassen();
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    BewerkSluiten();
                }
                else if (e.Control && e.KeyCode == Keys.OemSemicolon)        // Ctrl+;
                {
                    e.SuppressKeyPress = true;
                    // The date form comes from the settings and is "kort" when none is stored.
                    VoegDatumIn(vak, DatumTekst(Settings.Get("Opties", "DatumVorm", "kort")));
                }
            };
            // Een klik binnen de dubbelkliktijd na een dubbelklik selecteert alle tekst.
            vak.MouseDown += delegate(object s, MouseEventArgs e)
            {
                // A double click only records its time; a single click within the system
                // double-click time after it selects everything.
                if (e.Clicks >= 2) { _dubbelklikTijd = DateTime.UtcNow; return; }      // alleen een dubbelklik
                if ((DateTime.UtcNow - _dubbelklikTijd).TotalMilliseconds > SystemInformation.DoubleClickTime) return;
                // The time is reset so a fourth click does not select all again.
                _dubbelklikTijd = DateTime.MinValue;
                vak.SelectAll();
            };
            // Losing focus may close the box.
            vak.LostFocus += delegate { SluitAlsFocusWeg(); };
        }

        /// <summary>
        /// Eigen knipperend streepje bij het rijke invoervak; de caret van Windows wordt daarbij verborgen.
        /// </summary>
        private void ZetEigenCursor(bool aan)
        {
            // The own caret is used only while the rich box is visible; otherwise the off path
            // runs.
            if (aan && (_rijkVak == null || !_rijkVak.Visible)) aan = false;
            if (!aan)
            {
                if (_cursorKlop != null) _cursorKlop.Stop();
                if (_cursorBalk != null) _cursorBalk.Visible = false;
                // The off path stops the blinking, hides the bar and shows the Windows caret
                // again; errors from that call are ignored.
                try { if (_rijkVak != null && _rijkVak.IsHandleCreated) ShowCaret(_rijkVak.Handle); } catch { }
                return;
            }
            if (_cursorBalk == null)
            {
                // The 2-pixel bar is created once and reused.
                _cursorBalk = new Panel();
                _cursorBalk.Width = 2;
                _cursorBalk.Visible = false;
                Controls.Add(_cursorBalk);
            }
            if (_cursorKlop == null)
            {
                _cursorKlop = new Timer();
                // Blinks at the system caret rate, but never faster than every 200 ms.
                _cursorKlop.Interval = Math.Max(200, SystemInformation.CaretBlinkTime);
                _cursorKlop.Tick += delegate
                {
                    if (_cursorBalk == null) return;
                    _cursorBalk.Visible = !_cursorBalk.Visible;
                    if (_cursorBalk.Visible) _cursorBalk.BringToFront();
                    // De caret van Windows kan terugkomen; die wordt elke keer weer verborgen.
                    try { if (_rijkVak != null && _rijkVak.IsHandleCreated) HideCaret(_rijkVak.Handle); } catch { }
                };
            }
            // The bar takes its colour from _atKleur's background when that control exists, and is
            // black otherwise.
            _cursorBalk.BackColor = _atKleur != null ? _atKleur.BackColor : Color.Black;
            PlaatsEigenCursor();
            _cursorBalk.Visible = true;
            _cursorBalk.BringToFront();
            // _rijkVak is known to be visible here, since the check at the top turned the cursor
            // off otherwise.
            try { if (_rijkVak.IsHandleCreated) HideCaret(_rijkVak.Handle); } catch { }
            _cursorKlop.Start();
        }

        private void PlaatsEigenCursor()
        {
            if (_cursorBalk == null || _rijkVak == null || !_rijkVak.Visible) return;
            // The bar is at least 10 pixels long, 3 pixels below the box's top, and sits at the
            // box's left edge.
            int lengte = Math.Max(10, _rijkVak.Height - 6);
            _cursorBalk.SetBounds(_rijkVak.Left, _rijkVak.Top + 3, 2, lengte);
        }

        private TextBoxBase ActiefVak
        {
            // The rich box wins when both boxes are visible; null means neither is visible.
            get { return (_rijkVak != null && _rijkVak.Visible) ? _rijkVak : ((_bewerkVak != null && _bewerkVak.Visible) ? (TextBoxBase)_bewerkVak : null); }
        }

        /// <summary>Of er een van Ctrl+C/V/X/Z aan een invoervak toekomt.</summary>
        internal bool BewerkVakActief { get { return ActiefVak != null || EbActief || _veldVak != null; } }
        #endregion

        #region datum

        /// <summary>De datum van vandaag, zoals de gekozen voorkeur hem wil hebben (Ctrl+;).</summary>
        internal static string DatumTekst(string vorm)
        {
            DateTime d = DateTime.Today;
            var cul = System.Globalization.CultureInfo.CurrentCulture;
            // "lang" gives the long date of the current culture and "iso" gives yyyy-MM-dd
            // independent of culture; any other value gives the short date.
            if (vorm == "lang") return d.ToString("D", cul);
            if (vorm == "iso") return d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return d.ToString("d", cul);
        }

        /// <summary>Zet tekst in het actieve invoervak, op de plaats van de cursor; zonder selectie wordt er ingevoegd.</summary>
        internal static void VoegDatumIn(TextBoxBase vak, string tekst)
        {
            if (vak == null || string.IsNullOrEmpty(tekst)) return;
            // Setting SelectedText replaces a selection, or inserts at the caret when nothing is
            // selected; focus then returns to the box.
            vak.SelectedText = tekst;
            vak.Focus();
        }

        #endregion
    }
}
