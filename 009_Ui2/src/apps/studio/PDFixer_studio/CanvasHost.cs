/*
 * Manages selection and direct editing on the current page of the canvas. The selection is made of
 * text lines (_selRegels), overlay objects (_selObjecten) and an optional area rectangle
 * (_selGebied). Supported actions are group moves, reselecting lines after the document rebuilds
 * them, warnings when a moved line now overlaps other text, deletion, select-all, the context
 * menu, the floating alignment bar, drawing the selection, dragging a single image by its handle,
 * replacing an image, and text search. Lines use display rectangles in page units, while overlay
 * objects use bounds normalized to the page size. Every edit follows the same pattern:
 * BewerkenToegestaan, then a _doc call inside MetBehoudVanScroll, then telemetry on success or a
 * message box on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    internal partial class CanvasHost : Panel
    {
        /// <summary>
        /// Applies a finished group drag. regelDeltas must line up index by index with _selRegels,
        /// and objVakken with _selObjecten. The selections are copied first because HerSelecteer
        /// clears them later in this method.
        /// </summary>
        private void PasToe(List<PointF> regelDeltas, List<RectangleF> objVakken)
        {
            var regels = new List<DocumentController.RegelTreffer>(_selRegels);
            var objecten = new List<PdfOverlayObject>(_selObjecten);
            // Collects the unselected lines at their positions before the move, so
            // MarkeerNieuweOverlap can compare them against the moved lines.
            var rest = new List<RectangleF>();
            foreach (var r in _doc.Tekstregels(_paginaNr))
                if (!regels.Contains(r)) rest.Add(r.WeergaveVak);

            // The object bounds are compared first so that a single undo step covers all changed
            // objects, and no step is pushed when nothing moved.
            bool objVerplaatst = false;
            for (int i = 0; i < objecten.Count; i++)
                if (objecten[i].NormalizedBounds != objVakken[i]) objVerplaatst = true;
            if (objVerplaatst)
            {
                _overlay.PushUndoStep();
                for (int i = 0; i < objecten.Count; i++)
                    objecten[i].NormalizedBounds = objVakken[i];
                _doc.OverlaysGewijzigd();
                _overlay.Invalidate();
            }

            // nieuw gets the expected rectangle of every selected line, but only lines that moved
            // at least 0.05 page units on either axis are sent to the document. For example, a
            // delta of (0.03, 0.04) is skipped, while (0.06, 0) is sent.
            var nieuw = new List<RectangleF>();
            var mee = new List<DocumentController.RegelTreffer>();
            var deltas = new List<PointF>();
            for (int i = 0; i < regels.Count; i++)
            {
                var v = regels[i].WeergaveVak;
                v.Offset(regelDeltas[i]);
                nieuw.Add(v);
                if (Math.Abs(regelDeltas[i].X) >= 0.05f || Math.Abs(regelDeltas[i].Y) >= 0.05f)
                {
                    mee.Add(regels[i]);
                    deltas.Add(regelDeltas[i]);
                }
            }

            // The signature prompt comes only when lines actually move. If it is refused, the
            // lines stay put, and HerSelecteer still finds them because it also accepts the old
            // position.
            if (mee.Count > 0 && BewerkenToegestaan())
            {
                int vast = 0; string fout = "";
                bool ok = false;
                // The false flag with real deltas asks for a move. VerwijderSelectie uses the same
                // call with true and null deltas.
                MetBehoudVanScroll(() => { ok = _doc.VerschuifRegels(_paginaNr, mee, deltas, false, out vast, out fout); });
                if (ok) { Telemetry.EditorObjectMove(); MarkeerHintGezien(); }
                // A "vast" error means none of the lines moved, so the whole count is reported.
                // Any other failure shows the error, and a success with vast > 0 reports a partial
                // move.
                if (fout == "vast") MeldVast(mee.Count, mee.Count);
                else if (!ok) ObjectFout(fout, TekstFlyout.Vertaal("ui2_obj_move_fail", "Dit kan niet verplaatst worden."));
                else if (vast > 0) MeldVast(vast, mee.Count);
            }
            HerSelecteer(regels, nieuw, objecten);

            // regels still holds the old line objects, and their rectangles were only copied,
            // never offset, so voor holds the positions from before the move.
            var voor = new List<RectangleF>();
            foreach (var r in regels) voor.Add(r.WeergaveVak);
            MarkeerNieuweOverlap(rest, voor, nieuw);
        }

        /// <summary>
        /// Flags only unselected lines that touch a moved line now but touched none before.
        /// Overlaps that already existed stay silent. _selOverlapVak becomes the union of all moved
        /// rectangles, and stays empty when nothing overlaps.
        /// </summary>
        private void MarkeerNieuweOverlap(List<RectangleF> rest, List<RectangleF> voor, List<RectangleF> na)
        {
            _selOverlap.Clear();
            _selOverlapVak = RectangleF.Empty;
            foreach (var r in rest)
                if (Raakt(r, na) && !Raakt(r, voor)) _selOverlap.Add(r);

            if (_selOverlap.Count > 0)
                foreach (var v in na)
                    _selOverlapVak = _selOverlapVak.IsEmpty ? v : RectangleF.Union(_selOverlapVak, v);
            Invalidate();
        }

        /// <summary>
        /// Both rectangles shrink by 0.5 on each side horizontally and by 1 vertically before the
        /// test, so small contacts are ignored. For example, a line ending at x=100 and one
        /// starting at x=99.2 overlap by 0.8, but after shrinking they end at 99.5 and start at
        /// 99.7, so they do not touch.
        /// </summary>
        private static bool Raakt(RectangleF regel, List<RectangleF> vakken)
        {
            // Voor- en naschoten lopen over. Dat is gewoon een naastliggende woordgrens.
            var r = RectangleF.Inflate(regel, -0.5f, -1f);
            foreach (var v in vakken)
                if (RectangleF.Inflate(v, -0.5f, -1f).IntersectsWith(r)) return true;
            return false;
        }

        /// <summary>
        /// Na het verschuiven staan de regels op nieuwe vakken. Het is dezelfde tekst op een andere plek,
        /// dus de beste overeenkomst is de regel die op de verwachte plek ligt. Met de tekst zelf zou er
        /// iets fout zijn: twee regels met dezelfde tekst zouden de selectie dan ruilen.
        /// </summary>
        private void HerSelecteer(List<DocumentController.RegelTreffer> oud, List<RectangleF> verwacht,
                                  List<PdfOverlayObject> objecten)
        {
            // For each old line, the candidate must have the same text and must not already be
            // picked. Its score is the smaller corner distance to the expected spot or to the old
            // spot, which covers refused or partial moves. A match counts only under 6 units: a
            // line expected at (100, 200) and found at (102, 203) scores 5 and is kept, while a
            // score of 7 drops it from the selection. Matching is greedy, in the order of oud.
            _selRegels.Clear();
            _selObjecten.Clear();
            _selGebied = RectangleF.Empty;

            var huidige = _doc.Tekstregels(_paginaNr);
            for (int i = 0; i < oud.Count; i++)
            {
                DocumentController.RegelTreffer beste = null;
                double bestAfst = double.MaxValue;
                foreach (var r in huidige)
                {
                    if (r.Tekst != oud[i].Tekst || _selRegels.Contains(r)) continue;
                    double afst = Math.Min(HoekAfstand(r.WeergaveVak, verwacht[i]),
                                           HoekAfstand(r.WeergaveVak, oud[i].WeergaveVak));
                    if (afst < bestAfst) { bestAfst = afst; beste = r; }
                }
                if (beste != null && bestAfst < 6) _selRegels.Add(beste);
            }

            // Objects are kept only while the overlay still holds them, for example after an undo
            // removed them.
            var alle = _overlay.GetObjects();
            foreach (var o in objecten)
            {
                if (!alle.Contains(o)) continue;
                _selObjecten.Add(o);
            }
            WerkUitlijnBalkBij();
            Invalidate();
        }

        /// <summary>
        /// Sum of the horizontal and vertical gaps between the top-left corners. Sizes are ignored.
        /// </summary>
        private static double HoekAfstand(RectangleF a, RectangleF b)
        {
            return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
        }

        /// <summary>
        /// Shows how many of the lines did not move, followed by the document's last refusal reason
        /// when there is one.
        /// </summary>
        private void MeldVast(int vast, int totaal)
        {
            MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_sel_vast",
                               "{0} van de {1} regels bleven staan."), vast, totaal) +
                           (string.IsNullOrEmpty(_doc.LaatsteWeigering) ? "" : Environment.NewLine + _doc.LaatsteWeigering),
                           "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Verwijdert de geselecteerde tekstregels en overlays.
        /// </summary>
        internal bool VerwijderSelectie()
        {
            // Returns true whenever there was a selection, even if the signature prompt is refused
            // or the delete fails. The selection is cleared before anything is removed, and
            // overlay objects are removed without the signature prompt.
            if (!HeeftSelectie) return false;

            var regels = new List<DocumentController.RegelTreffer>(_selRegels);
            var objs = new List<PdfOverlayObject>(_selObjecten);
            WisSelectie();
            if (objs.Count > 0) _overlay.RemoveObjects(objs);

            if (regels.Count > 0 && BewerkenToegestaan())
            {
                int vast = 0; string fout = "";
                bool ok = false;
                MetBehoudVanScroll(() => { ok = _doc.VerschuifRegels(_paginaNr, regels, null, true, out vast, out fout); });

                if (ok) { Telemetry.EditorObjectWeg(); MarkeerHintGezien(); }

                if (fout == "vast") MeldVast(regels.Count, regels.Count);
                else if (!ok) ObjectFout(fout);
                else if (vast > 0) MeldVast(vast, regels.Count);
            }
            return true;
        }

        /// <summary>Selecteert alles op de huidige pagina.</summary>
        internal bool SelecteerAlles()
        {
            // Refuses when no document is open, the cover is in view, or the page number is below
            // 1. The return value is false on a page with no lines and no objects.
            if (!_doc.IsOpen || _doc.OmslagInBeeld || _paginaNr < 1) return false;
            EbToepassen();
            _overlay.Deselect();

            _selRegels.Clear();
            _selRegels.AddRange(_doc.Tekstregels(_paginaNr));

            _selObjecten.Clear();
            _selObjecten.AddRange(_overlay.GetObjects());

            _selGebied = RectangleF.Empty;
            WerkUitlijnBalkBij();
            Invalidate();
            return HeeftSelectie;
        }

        /// <summary>
        /// Returns false when the click is neither on a selected item nor inside the area
        /// rectangle, so the caller can handle it differently. Alignment codes are 0 for left, 1
        /// for center and 2 for right, and 3 distributes vertically.
        /// </summary>
        private bool SelectieMenuOp(Point overlayPunt)
        {
            var p = OverlayNaarWeergave(overlayPunt);
            bool opTekst = SelectieOnder(overlayPunt) != null;
            bool opGebied = !_selGebied.IsEmpty && _selGebied.Contains(p);
            if (!opTekst && !opGebied) return false;

            var m = new ContextMenuStrip();

            int aantal = _selRegels.Count + _selObjecten.Count;

            if (aantal >= 2)
            {
                m.Items.Add(TekstFlyout.Vertaal("ui2_uitl_links", "Links uitlijnen"), null, (s, e) => LijnSelectieUit(0));
                m.Items.Add(TekstFlyout.Vertaal("ui2_uitl_midden", "Centreren"), null, (s, e) => LijnSelectieUit(1));
                m.Items.Add(TekstFlyout.Vertaal("ui2_uitl_rechts", "Rechts uitlijnen"), null, (s, e) => LijnSelectieUit(2));

                // Verdelen kan alleen met drie of meer. Twee laat niets over.
                if (aantal >= 3)
                    m.Items.Add(TekstFlyout.Vertaal("ui2_sel_verdeel_v", "Gelijke tussenruimte, van boven naar beneden"),
                                null, (s, e) => LijnSelectieUit(3));
                m.Items.Add(new ToolStripSeparator());
            }
            if (aantal > 0)
                m.Items.Add(TekstFlyout.Vertaal("ui2_sel_weg", "Selectie verwijderen"),
                            null, (s, e) => VerwijderSelectie());

            if (!_selGebied.IsEmpty)
            {
                // The rectangle is copied into a local so the handlers keep it after WisSelectie
                // resets the selection. Hovering over an item previews the area through _objKader,
                // and closing the menu clears it. Code 1 deletes only text, and code 0 deletes
                // everything.
                var gebied = _selGebied;
                if (m.Items.Count > 0) m.Items.Add(new ToolStripSeparator());

                var wisTekst = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_gebied_tekst", "Tekst in het kader verwijderen"));
                wisTekst.MouseEnter += (s, e) => { _objKader = gebied; Invalidate(); };
                wisTekst.Click += (s, e) => { WisSelectie(); SelectieVerwijder(gebied, 1); };
                m.Items.Add(wisTekst);

                var wisAlles = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_gebied_alles", "Alles in het kader verwijderen"));
                wisAlles.MouseEnter += (s, e) => { _objKader = gebied; Invalidate(); };
                wisAlles.Click += (s, e) => { WisSelectie(); SelectieVerwijder(gebied, 0); };
                m.Items.Add(wisAlles);
            }

            // The menu can end up empty, for example when the click is on text but nothing is
            // selected and there is no area. In that case it is disposed and the click is left to
            // the caller.
            if (m.Items.Count == 0) { m.Dispose(); return false; }

            m.Closed += (s, e) => { _objKader = RectangleF.Empty; Invalidate(); };
            m.Show(_overlay, overlayPunt);
            return true;
        }

        /// <summary>
        /// The bar appears only for two or more selected items. It is created once and kept. Its
        /// choice codes 4 and 5 mean delete and same size, and any other code is passed on as an
        /// alignment code.
        /// </summary>
        private void WerkUitlijnBalkBij()
        {
            int aantal = _selRegels.Count + _selObjecten.Count;
            if (aantal < 2)
            {
                if (_uitlijnBalk != null && _uitlijnBalk.Visible)
                    _uitlijnBalk.Visible = false;
                return;
            }
            if (_uitlijnBalk == null)
            {
                _uitlijnBalk = new UitlijnBalk();
                _uitlijnBalk.Gekozen += keuze =>
                {
                    if (keuze == 4) VerwijderSelectie();
                    else if (keuze == 5) ZelfdeMaat();
                    else LijnSelectieUit(keuze);
                };
                Controls.Add(_uitlijnBalk);
            }
            _uitlijnBalk.ZetAantal(aantal, _selObjecten.Count);
            _uitlijnBalk.Visible = true;
            PlaatsUitlijnBalk();
            _uitlijnBalk.BringToFront();
        }

        /// <summary>
        /// Converts the selection extent from page units to panel pixels using the overlay's
        /// position and scale. The bar is centered horizontally over the selection and placed 8 px
        /// above it. If that would come within 4 px of the top, it goes 8 px below instead. For
        /// example, with the selection top at 30 px and a bar 28 px high, 30-28-8 = -6, so it goes
        /// below. Both positions are then clamped to the client area.
        /// </summary>
        private void PlaatsUitlijnBalk()
        {
            if (_uitlijnBalk == null || !_uitlijnBalk.Visible) return;
            var raam = SelectieOmvang();
            if (raam.IsEmpty) return;

            var paginaMaat = _doc.PaginaMaat(_paginaNr);
            if (paginaMaat.Width <= 0 || _overlay.Width <= 0) return;
            float schaal = _overlay.Width / paginaMaat.Width;
            float schaalY = _overlay.Height / paginaMaat.Height;

            int x = _overlay.Left + (int)(raam.X * schaal);
            int y = _overlay.Top + (int)(raam.Y * schaalY);
            int yOnder = _overlay.Top + (int)(raam.Bottom * schaalY);
            int breedte = (int)(raam.Width * schaal);

            int left = x + breedte / 2 - _uitlijnBalk.Width / 2;

            // Liever boven de selectie; past dat niet, dan eronder.
            int top = y - _uitlijnBalk.Height - 8;
            if (top < 4) top = yOnder + 8;
            if (top + _uitlijnBalk.Height > ClientSize.Height - 4)
                top = Math.Max(4, ClientSize.Height - _uitlijnBalk.Height - 4);
            left = Math.Max(4, Math.Min(left, ClientSize.Width - _uitlijnBalk.Width - 4));

            var pos = new Point(left, top);
            // Location is assigned only when it changes, which avoids repeated moves of the child
            // control.
            if (_uitlijnBalk.Location != pos) _uitlijnBalk.Location = pos;
        }

        /// <summary>
        /// Union of all selected rectangles. It is Empty when nothing is selected.
        /// </summary>
        private RectangleF SelectieOmvang()
        {
            var h = RectangleF.Empty;
            foreach (var r in SelectieVakken(PointF.Empty))
                h = h.IsEmpty ? r : RectangleF.Union(h, r);
            return h;
        }

        /// <summary>
        /// Lines are already in page units. Object bounds are scaled by the page size, so (0.1,
        /// 0.2, 0.5, 0.1) on a 600x800 page becomes (60, 160, 300, 80). delta shifts both kinds,
        /// which is used for the drag preview.
        /// </summary>
        private List<RectangleF> SelectieVakken(PointF delta)
        {
            var lijst = new List<RectangleF>();
            var formaat = _doc.PaginaMaat(_paginaNr);
            foreach (var r in _selRegels)
            {
                var v = r.WeergaveVak;
                v.Offset(delta);
                lijst.Add(v);
            }
            foreach (var o in _selObjecten)
            {
                var v = o.NormalizedBounds;
                var weergave = new RectangleF(v.X * formaat.Width, v.Y * formaat.Height,
                                              v.Width * formaat.Width, v.Height * formaat.Height);
                weergave.Offset(delta);
                lijst.Add(weergave);
            }
            return lijst;
        }

        /// <summary>
        /// bx, by, bw and bh give the page box on screen. Every rectangle is at least 3 px wide and
        /// high so very thin items remain visible.
        /// </summary>
        private void TekenSelectie(Graphics g, int bx, int by, int bw, int bh)
        {
            var paginaMaat = _doc.PaginaMaat(_paginaNr);
            if (paginaMaat.Width <= 0 || paginaMaat.Height <= 0) return;
            float schaal = bw / paginaMaat.Width;
            float schaalY = bh / paginaMaat.Height;

            Func<RectangleF, Rectangle> naarScherm = v => new Rectangle(
                bx + (int)(v.X * schaal), by + (int)(v.Y * schaalY),
                Math.Max(3, (int)(v.Width * schaal)), Math.Max(3, (int)(v.Height * schaalY)));

            // The area frame is hidden while a new area is being dragged, because the live
            // rectangle at the end of this method is drawn instead.
            if (!_selGebied.IsEmpty && !_selectieStart.HasValue)
                using (var pen = new Pen(Color.FromArgb(110, 51, 120, 220)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, naarScherm(_selGebied));

            if (HeeftSelectie)
            {
                using (var vul = new SolidBrush(Color.FromArgb(40, 51, 153, 255)))
                using (var kader = new Pen(Color.FromArgb(200, 51, 120, 220)))
                {
                    foreach (var vak in SelectieVakken(PointF.Empty))
                    {
                        var scherm = naarScherm(vak);
                        scherm.Inflate(2, 1);
                        g.FillRectangle(vul, scherm);
                        g.DrawRectangle(kader, scherm);
                    }
                }

                // Tijdens het verplaatsen laten alle geselecteerde vakken de nieuwe plek zien.
                if (_groepStart.HasValue && (_groepDelta.X != 0 || _groepDelta.Y != 0))
                {
                    using (var stip = new Pen(Color.FromArgb(220, 51, 120, 220)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    {
                        foreach (var vak in SelectieVakken(_groepDelta))
                        {
                            var scherm = naarScherm(vak);
                            scherm.Inflate(2, 1);
                            g.DrawRectangle(stip, scherm);
                        }
                    }
                }
            }

            // The overlap warning is suppressed during a group drag, because the positions it
            // refers to are about to change.
            if (_selOverlap.Count > 0 && !_groepStart.HasValue)
                TekenOverlap(g, _selOverlap, _selOverlapVak,
                             TekstFlyout.Vertaal("ui2_sel_overlap", "Een verschoven regel ligt nu over andere tekst. Ctrl+Z draait het terug."),
                             bx, by, schaal, schaalY);

            // De rechthoek waar de muis nu over heen gaat.
            if (_selectieStart.HasValue && !_selectieVak.IsEmpty)
            {
                var scherm = naarScherm(_selectieVak);
                using (var vul = new SolidBrush(Color.FromArgb(25, 51, 120, 220)))
                    g.FillRectangle(vul, scherm);
                using (var pen = new Pen(Color.FromArgb(220, 51, 120, 220))
                       { DashStyle = _tekstvakModus ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, scherm);
            }
        }

        /// <summary>
        /// soort is passed through unchanged. The context menu uses 1 for text only and 0 for
        /// everything.
        /// </summary>
        private void SelectieVerwijder(RectangleF vak, int soort)
        {
            if (!BewerkenToegestaan()) return;
            int aantal = 0;
            string fout = "";
            bool ok = false;
            MetBehoudVanScroll(() => { ok = _doc.VerwijderInVak(_paginaNr, vak, soort, out aantal, out fout); });
            if (ok) { Telemetry.EditorObjectWeg(); MarkeerHintGezien(); }
            else ObjectFout(fout);
        }


        /// <summary>Houdt de scrollpositie vast rond een bewerking die de hele pagina herberekent.</summary>
        private void MetBehoudVanScroll(Action bewerk)
        {
            // AutoScrollPosition reads back as negative offsets but must be set with positive
            // ones, hence the negation. The restore is posted with BeginInvoke so it runs after
            // the layout triggered by the edit, and it is skipped if the panel has been disposed.
            var scroll = AutoScrollPosition;
            bewerk();
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;
                AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
                Invalidate();
            }));
        }


        /// <summary>
        /// Unsigned or already confirmed documents pass straight through. Otherwise the user is
        /// asked, and a Yes is remembered on the document so later edits do not ask again.
        /// </summary>
        private bool BewerkenToegestaan()
        {
            if (!_doc.DocumentOndertekend || _doc.OndertekendBevestigd) return true;
            if (MessageBox.Show(this, TekstFlyout.Vertaal("ui2_edit_sig",
                    "Dit document is digitaal ondertekend. Bewerken maakt de handtekening ongeldig. Wil je toch doorgaan?"),
                    "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            _doc.OndertekendBevestigd = true;
            return true;
        }


        /// <summary>
        /// Default heading for a failed delete. The overload below appends the detail text when
        /// there is any.
        /// </summary>
        private void ObjectFout(string fout) { ObjectFout(fout, TekstFlyout.Vertaal("ui2_obj_fail", "Dit object kan niet verwijderd worden.")); }

        private void ObjectFout(string fout, string kop)
        {
            MessageBox.Show(this, kop + (string.IsNullOrEmpty(fout) ? "" : Environment.NewLine + fout),
                            "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Enters single-object drag mode. _verplaatsMuis is cleared so the next mouse event only
        /// records the anchor point, and _afbHover is cleared so the handle is not drawn during the
        /// drag.
        /// </summary>
        private void StartVerplaatsen(DocumentController.ObjectTreffer t)
        {
            _verplaats = t;
            _verplaatsDelta = PointF.Empty;
            _verplaatsMuis = null;
            _objKader = t.WeergaveVak;
            _afbHover = null;
            Cursor = Cursors.SizeAll;
            _overlay.RustCursor = Cursors.SizeAll;
            Invalidate();
        }


        /// <summary>
        /// De afbeelding op de plek waar de muis staat. Een full-page scan dekt nagenoeg de hele
        /// pagina af; die weg te halen zou betekenen de scan te wissen, zodat de pagina wit wordt.
        /// </summary>
        private DocumentController.ObjectTreffer AfbeeldingOp(Point overlayPunt)
        {
            // Only the first image hit decides the result. If it covers more than 60% of the page
            // area, null is returned instead of searching further. For example, on a 600x800 page
            // the limit is 288000, so a 500x600 image (300000) is rejected.
            if (!_doc.IsOpen) return null;
            var paginaMaat = _doc.PaginaMaat(_paginaNr);
            if (paginaMaat.Width <= 0 || _overlay.Width <= 0) return null;
            foreach (var t in _doc.ObjectenOp(_paginaNr, OverlayNaarWeergave(overlayPunt)))
            {
                if (t.Soort != 3) continue;
                return (Opp(t.WeergaveVak) > paginaMaat.Width * paginaMaat.Height * 0.6) ? null : t;
            }
            return null;
        }

        private static float Opp(RectangleF r) { return r.Width * r.Height; }

        /// <summary>
        /// De afbeelding onder de muis, behalve als het tekstblok op die plek kleiner is.
        /// </summary>
        private DocumentController.ObjectTreffer SleepbareAfbeelding(Point overlayPunt, DocumentController.BlokTreffer blok)
        {
            // Net bij de pijl blijft dezelfde afbeelding verkozen: gaat de muis richting de pijl,
            // dan springt de keuze niet naar een ander beeld op weg ernaar toe.
            if (_afbHover != null && VerplaatsTab(_afbHover.WeergaveVak).Contains(OverlayNaarWeergave(overlayPunt)))
                return _afbHover;
            // The image wins only if it is strictly smaller than the text block at that point.
            // When the areas are equal, the block wins.
            var afb = AfbeeldingOp(overlayPunt);
            if (afb == null) return null;
            return (blok == null || Opp(afb.WeergaveVak) < Opp(blok.WeergaveVak)) ? afb : null;
        }

        /// <summary>
        /// Image hover is skipped in color-pick mode, text-box mode, while Eb is active, while an
        /// object is pending, or over overlay and placed objects. A repaint happens only when hover
        /// starts, ends, or moves to another rectangle. The rest cursor is set here but not reset.
        /// </summary>
        private void AfbeeldingHover(Point overlayPunt)
        {
            DocumentController.ObjectTreffer nieuw = null;
            if (_doc.IsOpen && !_overlay.ColorPickMode && !_tekstvakModus && !EbActief
                && _wachtendObject == null && !RaaktOverlayObject(overlayPunt)
                && GeplaatstObjectOp(overlayPunt) == null)
                nieuw = SleepbareAfbeelding(overlayPunt, _doc.BlokOp(_paginaNr, OverlayNaarWeergave(overlayPunt)));
            if (nieuw != null && _overlay.RustCursor != Cursors.SizeAll) _overlay.RustCursor = Cursors.SizeAll;
            bool veranderd = (nieuw == null) != (_afbHover == null)
                || (nieuw != null && nieuw.WeergaveVak != _afbHover.WeergaveVak);
            _afbHover = nieuw;
            if (veranderd) Invalidate();
        }

        /// <summary>Het handvat zit naast de hoek, maar altijd in de pagina: een beeld dat de
        /// bovenrand raakt kreeg het handvat anders ná de bovenrand te zetten, onaanklikbaar.</summary>
        private RectangleF VerplaatsTab(RectangleF vak)
        {
            // The 18 px handle and the 6 px margin are converted to page units. For example, at a
            // scale of 0.5 the side is 9 and the margin is 3. An image with its top at y=5 gives
            // 5-3-9 = -7, so the handle moves below the image, to its bottom plus 3.
            var paginaMaat = _doc.PaginaMaat(_paginaNr);
            if (paginaMaat.Width <= 0 || _overlay.Width <= 0 || vak.IsEmpty) return RectangleF.Empty;
            float schaal = (float)(paginaMaat.Width / _overlay.Width);
            float zijde = 18f * schaal;
            float marge = 6f * schaal;
            float y = vak.Top - marge - zijde;
            if (y < 0) y = vak.Bottom + marge;
            return new RectangleF(vak.Left, y, zijde, zijde);
        }

        private void TekenVerplaatsTab(Graphics g, RectangleF tab)
        {
            // The previous smoothing mode is saved and restored so this anti-aliasing does not
            // affect other drawing on the same Graphics.
            var vorige = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var vul = new SolidBrush(Color.FromArgb(230, 51, 120, 220)))
                g.FillRectangle(vul, tab);
            using (var wit = new SolidBrush(Color.White))
            using (var pijl = Kruispijl(tab))
                g.FillPath(wit, pijl);
            g.SmoothingMode = vorige;
        }


        /// <summary>
        /// Mouse movement is accumulated in page units, scaled separately per axis. For example, at
        /// a scale of 0.75 a 2 px move adds 1.5 units. The first event after StartVerplaatsen only
        /// sets the anchor.
        /// </summary>
        private void VerplaatsMuis(MouseEventArgs e, bool losgelaten)
        {
            if (_verplaats == null) return;
            var paginaMaat = _doc.PaginaMaat(_paginaNr);
            if (paginaMaat.Width <= 0 || _overlay.Width <= 0) { VerplaatsStop(); return; }

            if (!_verplaatsMuis.HasValue) { _verplaatsMuis = e.Location; return; }

            float schaal = (float)(paginaMaat.Width / _overlay.Width);
            float schaalY = (float)(paginaMaat.Height / _overlay.Height);
            _verplaatsDelta = new PointF(_verplaatsDelta.X + (e.X - _verplaatsMuis.Value.X) * schaal,
                                         _verplaatsDelta.Y + (e.Y - _verplaatsMuis.Value.Y) * schaalY);
            _verplaatsMuis = e.Location;

            var tonen = _verplaats.WeergaveVak;
            tonen.Offset(_verplaatsDelta.X, _verplaatsDelta.Y);
            _objKader = tonen;
            Invalidate();

            if (!losgelaten) return;

            // Treffer and delta are copied before VerplaatsStop clears the drag state. Releases
            // that moved less than 0.3 units on both axes count as clicks and change nothing.
            var treffer = _verplaats;
            var delta = _verplaatsDelta;
            VerplaatsStop();
            if (Math.Abs(delta.X) < 0.3 && Math.Abs(delta.Y) < 0.3) return;
            if (!BewerkenToegestaan()) return;
            string fout = "";
            bool ok = false;
            MetBehoudVanScroll(() => { ok = _doc.VerplaatsObject(treffer, delta.X, delta.Y, out fout); });
            if (ok) Telemetry.EditorObjectMove();
            else ObjectFout(fout, TekstFlyout.Vertaal("ui2_obj_move_fail", "Dit kan niet verplaatst worden."));
        }

        /// <summary>
        /// _verplaatsDelta is not reset here; StartVerplaatsen resets it when the next drag begins.
        /// </summary>
        internal void VerplaatsStop()
        {
            _verplaats = null;
            _verplaatsMuis = null;
            _objKader = RectangleF.Empty;
            Cursor = Cursors.Default;
            _overlay.RustCursor = Cursors.Default;
            Invalidate();
        }

        internal bool VerplaatsActief { get { return _verplaats != null; } }


        /// <summary>Kiest een vervangende afbeelding; het beeld wordt stil geschaald op zijn plek gezet.</summary>
        private void KiesVervangendeAfbeelding(DocumentController.ObjectTreffer t)
        {
            // Cancelling the dialog returns before the signature prompt. The file name is read
            // inside the action, which runs before the dialog is disposed.
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "PNG/JPG|*.png;*.jpg;*.jpeg|Alles|*.*";
                dlg.Title = TekstFlyout.Vertaal("ui2_obj_imgswap", "Afbeelding vervangen…");
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!BewerkenToegestaan()) return;
                string fout = "";
                bool ok = false;
                MetBehoudVanScroll(() => { ok = _doc.VervangAfbeelding(t, dlg.FileName, out fout); });
                if (ok) Telemetry.EditorBeeldWissel();
                else ObjectFout(fout, TekstFlyout.Vertaal("ui2_obj_swap_fail", "Deze afbeelding kan niet vervangen worden."));
            }
        }


        // ================================================================== zoeken
        public void ToonZoeken()
        {
            // The bar and its event handlers are created only once. Later calls just show the bar,
            // place it and focus it.
            if (!_doc.IsOpen) return;
            if (_zoek == null)
            {
                _zoek = new ZoekBalk();
                _zoek.ZoekTermGewijzigd += ZoekUitvoeren;
                _zoek.Springen += ZoekSpring;
                _zoek.Gesloten += (s, e) => ZoekSluiten();
                Controls.Add(_zoek);
            }
            _zoek.Visible = true;
            _zoek.BringToFront();
            PlaatsZoekBalk();
            _zoek.FocusVak();
        }

        private void ZoekUitvoeren(string term)
        {
            // A null term is treated as empty. A blank term clears the results and shows 0 of 0,
            // with the final flag set to true.
            _zoekTerm = term ?? "";
            if (_zoekTerm.Trim().Length == 0)
            {
                _zoekTreffers = null;
                _zoekIndex = -1;
                if (_zoek != null) _zoek.ZetTelling(0, 0, true);
                Invalidate();
                return;
            }
            _zoekTreffers = _doc.ZoekTekst(_zoekTerm);
            // Begin bij het eerste treffer op of na de huidige pagina.
            _zoekIndex = -1;
            // Starts at the first hit on or after the current page, and wraps to the first hit if
            // there is none. For example, with hits on pages 2, 5 and 9 and page 6 current, the
            // index is 2, shown as 3 of 3. From page 10, it wraps to index 0.
            for (int i = 0; i < _zoekTreffers.Count; i++)
                if (_zoekTreffers[i].Pagina >= _doc.HuidigePagina) { _zoekIndex = i; break; }
            if (_zoekIndex < 0 && _zoekTreffers.Count > 0) _zoekIndex = 0;
            if (_zoek != null) _zoek.ZetTelling(_zoekIndex + 1, _zoekTreffers.Count, false);
            SpringNaarTreffer();
        }

        private void ZoekSpring(int richting)
        {
            if (_zoekTreffers == null || _zoekTreffers.Count == 0) return;
            // Adding Count keeps the left side non-negative when stepping back. For example, index
            // 0 with direction -1 and 4 hits gives (0-1+4)%4 = 3.
            _zoekIndex = (_zoekIndex + richting + _zoekTreffers.Count) % _zoekTreffers.Count;
            if (_zoek != null) _zoek.ZetTelling(_zoekIndex + 1, _zoekTreffers.Count, false);
            SpringNaarTreffer();
        }

    }
}
