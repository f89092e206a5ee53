/*
 * Adds the editing layer on top of the page canvas: text typed into an edit box is applied to an
 * overlay text object, words are replaced through the document controller, and a right-click menu
 * removes, moves or swaps page objects. It also covers the font and date pickers, and selection by
 * rubber-band drag or shift-click, with group dragging, same-size and alignment. Positions move
 * between three spaces: overlay control pixels, page display points from PaginaMaat, and 0..1
 * normalized bounds on overlay objects. Selection state in _selRegels, _selObjecten, _selGebied,
 * _selectieStart and _groepStart is shared across the drag start, drag and finish handlers. The
 * apply methods read the edit boxes before calling BewerkSluiten, because it clears that state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// De bewerk-extraatjes van het beeld: nieuwe tekst plaatsen, woorden bewerken, geplaatste
    /// objecten opruimen, de keuze van lettertype en datum, en het selecteren en uitlijnen.
    /// </summary>
    internal partial class CanvasHost
    {
        /// <summary>De nieuwe tekst toepassen — een bestaand stuk tekst bijwerken, anders nieuw plaatsen.</summary>
        private void NieuweTekstToepassen()
        {
            // The point, parts, text, colour and edited object are all captured before
            // BewerkSluiten runs, since it nulls _nieuwTekstPunt and _bewerkTekstObj and hides the
            // rich box.
            Point punt = _nieuwTekstPunt ?? Point.Empty;
            var delen = LeesDelenUitVak();
            string tekst = _rijkVak != null ? _rijkVak.Text : null;
            Color kleur = _atKleur.BackColor;
            var orig = _bewerkTekstObj;
            BewerkSluiten();
            // The insertion point is later divided by the overlay's width and height, so a tiny or
            // collapsed overlay stops placement here.
            if (_overlay.Width < 2 || _overlay.Height < 2) return;
            // Null text becomes an empty string first, and text of only whitespace counts as
            // empty.
            bool leeg = string.IsNullOrEmpty((tekst ?? "").Trim());
            // Emptying an existing text object deletes it, but only while it is still the
            // overlay's selected object; otherwise nothing changes.
            if (orig != null && leeg)
            {
                // het stuk tekst leeggemaakt: dan weg met het stuk
                if (_overlay.SelectedObject == orig) { _overlay.RemoveSelected(); _doc.OverlaysGewijzigd(); }
                return;
            }
            // New text needs both non-blank text and at least one part; the first part's font and
            // colour become the remembered text format.
            if (leeg || delen.Count == 0) return;
            var f = delen[0].Font;
            TekstFlyout.BewaarTekstOpmaak(f, delen[0].Kleur);
            // The size is measured once and used both for updating an existing object and for
            // placing a new one.
            var verhouding = MaatVanDelen(delen);
            if (orig != null)
            {
                // The undo step is pushed before Delen is overwritten. The object keeps its
                // top-left corner, and only its width and height follow the new text.
                _overlay.PushUndoStep();
                orig.Delen = delen;
                var nb = orig.NormalizedBounds;
                orig.NormalizedBounds = new RectangleF(nb.X, nb.Y, verhouding.Width, verhouding.Height);
                _doc.OverlaysGewijzigd();
                _overlay.Deselect();
                _overlay.Invalidate();
                return;
            }
            var obj = new TextOverlayObject { Text = tekst, Font = f, ForeColor = kleur };
            obj.Delen = delen;
            PlaatsObjectOp(obj, verhouding,
                new PointF(punt.X / (float)_overlay.Width, punt.Y / (float)_overlay.Height));
            _overlay.Deselect();
            // Telemetry errors are swallowed so they cannot disturb a text that has already been
            // placed.
            try { Telemetry.TextAdded(); } catch { }
        }

        /// <summary>Breedte/hoogte van de delen op deze pagina, als deel van de pagina zelf.</summary>
        private SizeF MaatVanDelen(List<TextOverlayObject.Deel> delen)
        {
            var pagina = _doc.PaginaMaat(_paginaNr);
            // With no usable page size a fixed default of 20% by 3% of the page is returned.
            if (pagina.Width < 1f || pagina.Height < 1f) return new SizeF(0.2f, 0.03f);
            var obj = new TextOverlayObject(); obj.Delen = delen;
            SizeF maat;
            // The measurement needs a Graphics from this control, which the using block disposes
            // right after.
            using (var g = this.CreateGraphics()) maat = obj.MeetPunten(g);
            // Measured points become page fractions, clamped to 0.02–0.95 wide and 0.01–0.5 high;
            // 120×14 pt on a 600×800 page gives 0.2×0.0175.
            return new SizeF(Math.Max(0.02f, Math.Min(0.95f, maat.Width / pagina.Width)),
                Math.Max(0.01f, Math.Min(0.5f, maat.Height / pagina.Height)));
        }

        /// <summary>Een object in de overlay-laag op deze pagina plaatsen, binnen de pagina gehouden.</summary>
        private void PlaatsObjectOp(PdfOverlayObject obj, SizeF verhouding, PointF linksBoven)
        {
            if (!_doc.IsOpen || obj == null) return;
            // The overlay is switched to the current page before the page number is stamped on the
            // object.
            WisselOverlayNaarPagina();
            obj.PageNumber = _doc.HuidigePagina;
            // The size is clamped first, then the corner is limited to [0, 1−size] so the whole
            // object stays on the page; width 0.3 at X 0.9 moves X to 0.7.
            float b = Math.Min(0.95f, Math.Max(0.02f, verhouding.Width));
            float h = Math.Min(0.95f, Math.Max(0.01f, verhouding.Height));
            obj.NormalizedBounds = new RectangleF(
                Math.Min(1f - b, Math.Max(0f, linksBoven.X)),
                Math.Min(1f - h, Math.Max(0f, linksBoven.Y)), b, h);
            _overlay.AddObject(obj);
            _doc.OverlaysGewijzigd();
            _overlay.Focus();
        }

        private void KiesNieuwLettertype()
        {
            if (string.IsNullOrEmpty(_nieuwFamilie)) return;
            Font huidig;
            // The dialog opens on the current family, size and bold/italic; if building that font
            // throws, a plain fallback font at the same size is used instead.
            try { huidig = new Font(_nieuwFamilie, (float)_atKorps.Value, (_atVet.Checked ? FontStyle.Bold : 0) | (_atSchuin.Checked ? FontStyle.Italic : 0)); }
            catch { huidig = new Font("Microsoft Sans Serif", (float)_atKorps.Value); }
            using (var dlg = new FontDialog { Font = huidig, ShowColor = false })
            {
                // On cancel, focus goes back to the active edit box and nothing is changed.
                if (dlg.ShowDialog(this) != DialogResult.OK) { if (ActiefVak != null) ActiefVak.Focus(); return; }
                _nieuwFamilie = dlg.Font.Name;
                _atLettertype.Text = _nieuwFamilie;
                // _atVullen is true only while the controls are filled from the dialog's result,
                // and is reset after them.
                _atVullen = true; _atVet.Checked = dlg.Font.Bold; _atSchuin.Checked = dlg.Font.Italic;
                // The dialog size is clamped to the numeric control's Minimum–Maximum range before
                // being assigned; any remaining exception leaves the old size.
                try { _atKorps.Value = (decimal)Math.Max((double)_atKorps.Minimum, Math.Min((double)_atKorps.Maximum, dlg.Font.Size)); } catch { }
                _atVullen = false; _atKorpsGewijzigd = true;             // het nieuwe korps gaat voor
                WerkVoorbeeldOpmaakBij();
            }
            if (ActiefVak != null) ActiefVak.Focus();
        }

        /// <summary>Het datum-menu (knop Datum) bij een bewerkvak — de eerder gekozen vorm staat afgevinkt.</summary>
        internal static void ToonDatumMenu(Control bij, TextBoxBase doelVak)
        {
            var m = new ContextMenuStrip();
            // Each of the three formats gets an item labelled with DatumTekst; the one matching
            // the stored DatumVorm (default "kort") is checked.
            foreach (var vorm in new[] { "kort", "lang", "iso" })
            {
                string v = vorm;
                var item = new ToolStripMenuItem(DatumTekst(v));
                item.Checked = Settings.Get("Opties", "DatumVorm", "kort") == v;
                // Each handler captures its own v, stores it as the new default format, and then
                // inserts that date text into the target box.
                item.Click += delegate { Settings.Set("Opties", "DatumVorm", v); VoegDatumIn(doelVak, DatumTekst(v)); };
                m.Items.Add(item);
            }
            // The menu opens at the bottom-left corner of the control it belongs to.
            m.Show(bij, new Point(0, bij.Height));
        }

        private bool BewerkenToegestaanVoorOverlay()
        {
            return _doc.IsOpen;
        }

        private void BewerkToepassen()
        {
            // The word, new text and strip attributes are read before BewerkSluiten clears them.
            var woord = _bewerkWoord;
            string nieuw = _bewerkVak != null ? _bewerkVak.Text : null;
            var attrs = LeesStripAfwijkingen();
            BewerkSluiten();
            if (woord == null || nieuw == null) return;
            // Nothing is sent when the text is unchanged and the strip reports no attribute
            // changes (attrs null).
            if (nieuw == woord.Tekst && attrs == null) return;
            if (!BewerkenToegestaan()) return;
            string wijze = "", fout = ""; bool ok = false;
            // The replacement runs inside MetBehoudVanScroll; ok, wijze and fout come back through
            // the closure. On success, wijze goes to MeldVervangenFont.
            MetBehoudVanScroll(() => { ok = _doc.VervangWoord(woord, nieuw, attrs, out wijze, out fout); });
            if (ok) { Telemetry.EditorWoord(); MarkeerHintGezien(); MeldVervangenFont(wijze); return; }
            // The "ocr" error gets its own explanation; any other error shows the generic message,
            // with fout on a new line when it is not empty.
            string msg = fout == "ocr" ? TekstFlyout.Vertaal("ui2_edit_ocr", "Dit is de onzichtbare tekstlaag van een scan; het beeld verandert niet mee. Gebruik Verberg tekst en Tekst toevoegen.")
                                       : TekstFlyout.Vertaal("ui2_edit_fail", "Dit woord kan hier niet bewerkt worden.") + (string.IsNullOrEmpty(fout) ? "" : Environment.NewLine + fout);
            MessageBox.Show(this, msg, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BewerkSluiten()
        {
            // Can be called with nothing open: each control is null-checked, and the boxes are
            // only hidden and refocused when they are visible.
            _bewerkWoord = null;
            _atOrigineel = null;
            _nieuwTekstPunt = null;
            _bewerkTekstObj = null;
            if (_atLettertype != null) _atLettertype.Visible = false;
            if (_atDatum != null) _atDatum.Visible = false;
            if (_bewerkStrip != null) _bewerkStrip.Visible = false;
            ZetEigenCursor(false);
            if (_rijkVak != null && _rijkVak.Visible)
            {
                _rijkVak.Visible = false;
                this.Focus();                    // het beeld zelf krijgt weer de aandacht
                this.Invalidate(true);           // het stuk tekst komt weer zichtbaar te staan
            }
            if (_bewerkVak != null && _bewerkVak.Visible)
            {
                // The word box's colour is reset before hiding, so its next use starts in the
                // default colour.
                _bewerkVak.ForeColor = SystemColors.WindowText;
                _bewerkVak.Visible = false;
                this.Focus();
            }
        }

        // —— De eerste-keer-opmerking —————————————————————————

        // Is de opmerking al verschenen? (Instelling "EditHintGezien".)
        private bool HintGezien
        {
            get
            {
                // The setting is read once and cached in the nullable field; if reading it throws,
                // the hint counts as seen and is not shown.
                if (_hintGezien == null)
                {
                    try { _hintGezien = Settings.Get("UI", "EditHintGezien", "0") == "1"; }
                    catch { _hintGezien = true; }
                }
                return _hintGezien.Value;
            }
        }

        // Onthoud dat de opmerking gezien is — voorgoed, ook na Sluiten.
        private void MarkeerHintGezien()
        {
            // Only the first call writes the setting; emptying both hint rectangles and repainting
            // takes the hint off the screen.
            if (HintGezien) return;
            _hintGezien = true;
            try { Settings.Set("UI", "EditHintGezien", "1"); } catch { }
            _hintVak = System.Drawing.Rectangle.Empty;
            _omslagVak = System.Drawing.Rectangle.Empty;
            this.Invalidate();
        }

        // —— Verwijderen van geplaatste objecten ——————————————————————————————

        /// <summary>
        /// Rechts-klikmenu op de objecten op dit punt (tekstblok, vlak/lijn of afbeelding): per object
        /// verwijderen, verplaatsen en bij een afbeelding vervangen; daarnaast de hele alinea op dit
        /// punt verwijderen. Ligt hier niets, dan blijft het gewone rechts-klikmenu.
        /// </summary>
        private void ObjectMenuOp(Point overlayPunt)
        {
            if (!_doc.IsOpen) return;
            var pag = _doc.PaginaMaat(_paginaNr);
            if (pag.Width <= 0 || _overlay.Width <= 0) return;
            // Overlay pixels are scaled to page points; x 300 on a 600-pixel overlay of a
            // 612-point page gives 306.
            var punt = new PointF(overlayPunt.X * pag.Width / _overlay.Width,
                                  overlayPunt.Y * pag.Height / _overlay.Height);
            // Alles wat hier ligt: tekstblok, vlak/lijn of afbeelding
            var hits = _doc.ObjectenOp(_paginaNr, punt);
            var menu = new ContextMenuStrip();
            foreach (var h in hits)
            {
                string what;
                // Soort 3 is labelled as an image, 1 as a text block and anything else as an area
                // or line; text snippets are cut to 24 characters plus an ellipsis.
                if (h.Soort == 3) what = TekstFlyout.Vertaal("ui2_obj_img", "Afbeelding verwijderen");
                else if (h.Soort == 1)
                {
                    string t = (h.Tekst ?? "").Trim();
                    if (t.Length > 24) t = t.Substring(0, 24) + "…";
                    what = TekstFlyout.Vertaal("ui2_obj_tekst", "Tekstblok verwijderen");
                    if (t.Length > 0) what += "  (“" + t + "”)";
                }
                else what = TekstFlyout.Vertaal("ui2_obj_vlak", "Vlak of lijn verwijderen");
                // hit is a per-iteration copy captured by the item handlers below.
                var hit = h;
                var del = new ToolStripMenuItem(what);
                // Hovering an item outlines that object via _objKader, so the user sees which one
                // the item acts on.
                del.MouseEnter += delegate { _objKader = hit.WeergaveVak; this.Invalidate(); };
                del.Click += delegate
                {
                    // Permission is checked when the item is clicked, not when the menu is built;
                    // a failure is passed to ObjectFout.
                    if (!BewerkenToegestaan()) return;
                    string fout = ""; bool ok = false;
                    MetBehoudVanScroll(() => { ok = _doc.VerwijderObject(hit, out fout); });
                    if (ok) { Telemetry.EditorObjectWeg(); MarkeerHintGezien(); }
                    else ObjectFout(fout);
                };
                menu.Items.Add(del);
                var mv = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_obj_move", "Verplaatsen (slepen)"));
                mv.MouseEnter += delegate { _objKader = hit.WeergaveVak; this.Invalidate(); };
                mv.Click += delegate { StartVerplaatsen(hit); };
                menu.Items.Add(mv);
                if (h.Soort == 3)
                {
                    var sw = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_obj_imgswap", "Afbeelding vervangen…"));
                    sw.MouseEnter += delegate { _objKader = hit.WeergaveVak; this.Invalidate(); };
                    sw.Click += delegate { KiesVervangendeAfbeelding(hit); };
                    menu.Items.Add(sw);
                }
                // Separators go between the groups of items for each hit, compared by reference,
                // and never after the last group.
                if (hits.Count > 1 && (object)h != (object)hits[hits.Count - 1])
                    menu.Items.Add(new ToolStripSeparator());
            }
            // De hele alinea op dit punt
            var alinea = _doc.AlineaVakOp(_paginaNr, punt);
            // The paragraph item appears only for a non-empty rectangle taller than 4 points.
            if (!alinea.IsEmpty && alinea.Height > 4f)
            {
                menu.Items.Add(new ToolStripSeparator());
                var al = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_obj_alinea", "Alinea verwijderen"));
                al.MouseEnter += delegate { _objKader = alinea; this.Invalidate(); };
                al.Click += delegate
                {
                    if (!BewerkenToegestaan()) return;
                    int aantal = 0; string fout = ""; bool ok = false;
                    MetBehoudVanScroll(() => { ok = _doc.VerwijderInVak(_paginaNr, alinea, 1, out aantal, out fout); });
                    if (ok) { Telemetry.EditorObjectWeg(); MarkeerHintGezien(); }
                    else ObjectFout(fout);
                };
                menu.Items.Add(al);
            }
            // An empty menu is disposed and nothing is shown, leaving the ordinary right-click
            // menu.
            if (menu.Items.Count == 0) { menu.Dispose(); return; }    // niets hier: het gewone menu
            // The outline starts on the first hit, or is cleared when only the paragraph item
            // exists.
            _objKader = hits.Count > 0 ? hits[0].WeergaveVak : RectangleF.Empty;
            // Closing the menu clears the outline unless _verplaats is set, so a started move
            // keeps it.
            menu.Closed += delegate { if (_verplaats == null) _objKader = RectangleF.Empty; this.Invalidate(); };
            this.Invalidate();
            menu.Show(_overlay, overlayPunt);
        }

        // —— Selecteren met de keuzemarkering ——————————————————————————————————

        /// <summary>Zijn er regels of geplaatste objecten geselecteerd?</summary>
        internal bool HeeftSelectie
        {
            get { return _selRegels.Count + _selObjecten.Count > 0; }
        }

        internal bool SelectieModusActief
        {
            // The mode stays active during a rubber-band drag or group drag, or while a selection
            // or lasso area exists.
            get { return _selectieStart != null || _groepStart != null || HeeftSelectie || !_selGebied.IsEmpty; }
        }

        /// <summary>De keuzemarkering uit: slepen en selectie stoppen, de selectie wissen.</summary>
        internal void SelectieModusStop()
        {
            _selectieStart = null;
            _groepStart = null;
            _selectieVak = RectangleF.Empty;
            _objKader = RectangleF.Empty;
            _overlay.RustCursor = Cursors.Default;
            WisSelectie(); WerkCursorBij(); this.Invalidate();
        }

        internal void WisSelectie()
        {
            // The overlap marks are cleared in any case; the early return skips the align bar
            // update when there is nothing to clear.
            if (_selOverlap.Count > 0) { _selOverlap.Clear(); this.Invalidate(); }
            if (!HeeftSelectie && _selGebied.IsEmpty) return;
            _selRegels.Clear(); _selObjecten.Clear();
            _selGebied = RectangleF.Empty;
            WerkUitlijnBalkBij();
            this.Invalidate();
        }

        private void WerkCursorBij()
        {
            this.Cursor = Cursors.Default;
        }

        private bool RaaktOverlayObject(Point p)
        {
            // het gekozen object (ook op de grepen) of een ander geplaatst object onder het punt
            try
            {
                var size = new SizeF(_overlay.Width, _overlay.Height);
                var gekozen = _overlay.SelectedObject;
                // The selected object counts on its handles via HitTest; any object counts inside
                // its screen bounds; an exception yields false.
                if (gekozen != null && gekozen.HitTest(p, size) != ResizeHandle.None) return true;
                foreach (var obj in _overlay.GetObjects())
                    if (obj.GetScreenBounds(size).Contains(p)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Het bovenste geplaatste object op een punt, of null als daar niets ligt.</summary>
        private PdfOverlayObject GeplaatstObjectOp(Point p)
        {
            var size = new SizeF(_overlay.Width, _overlay.Height);
            var lijst = _overlay.GetObjects();
            // The list is walked from its end, so a later object in the list wins over an earlier
            // one at the same point.
            for (int i = lijst.Count - 1; i >= 0; i--)
                if (lijst[i].GetScreenBounds(size).Contains(p)) return lijst[i];
            return null;
        }

        private PointF OverlayNaarWeergave(Point p)
        {
            var pag = _doc.PaginaMaat(_paginaNr);
            if (pag.Width <= 0 || _overlay.Width <= 0) return PointF.Empty;
            // Pixels are scaled to page display points, or PointF.Empty is returned when the page
            // or overlay has no width.
            return new PointF((float)(p.X * pag.Width / _overlay.Width),
                              (float)(p.Y * pag.Height / _overlay.Height));
        }

        private void SelectieStart(Point overlayPunt)
        {
            _selectieStart = overlayPunt;
            _selectieVak = RectangleF.Empty;
        }

        private void SelectieSleep(Point overlayPunt)
        {
            if (_selectieStart == null) return;
            var a = OverlayNaarWeergave(_selectieStart.Value);
            var b = OverlayNaarWeergave(overlayPunt);
            // The rectangle is normalized whatever the drag direction; dragging from (100,50) to
            // (40,80) gives left 40, top 50, right 100, bottom 80.
            _selectieVak = RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                               Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            this.Invalidate();
        }

        private void SelectieKlaar(Point overlayPunt)
        {
            // The lasso and shift state are read before the drag state is reset.
            var sel = _selectieVak;
            bool shift = _selectieShift;
            _selectieStart = null;
            _selectieVak = RectangleF.Empty;
            _objKader = RectangleF.Empty;
            WerkCursorBij();
            // Text-box mode hands the whole rectangle to TekstvakKlaar and skips selection.
            if (_tekstvakModus) { TekstvakKlaar(sel, overlayPunt); return; }
            // Under 3 points in either direction counts as a click; a pending object is then
            // placed at the click point.
            bool enkel = sel.Width < 3 || sel.Height < 3;
            if (enkel && _wachtendObject != null)
            {
                PlaatsWachtendObjectOp(overlayPunt);
                return;
            }
            // EbToepassen runs before any selection change, for both clicks and drags.
            EbToepassen();
            if (enkel)
            {
                // A shift-click toggles the line under the point; a plain click clears the
                // selection and picks the whole block.
                if (shift)
                {
                    var klik = _doc.RegelOp(_paginaNr, OverlayNaarWeergave(overlayPunt));
                    if (klik != null) WisselInSelectie(klik);
                    return;
                }
                WisSelectie();
                // een enkele klik: het hele blok kiezen
                BlokKlik(overlayPunt);
                return;
            }
            // Without shift the drag replaces the selection, and with shift it adds to it.
            if (!shift) { _selRegels.Clear(); _selObjecten.Clear(); }
            // The lasso is grown by 1 point on each side so lines lying right on its edge still
            // count; a line must lie fully inside, and duplicates are skipped.
            var vak = RectangleF.Inflate(sel, 1f, 1f);
            foreach (var rs in _doc.Tekstregels(_paginaNr))
                if (vak.Contains(rs.WeergaveVak) && !_selRegels.Contains(rs)) _selRegels.Add(rs);
            foreach (var o in ObjectenVolledigIn(sel))
                if (!_selObjecten.Contains(o)) _selObjecten.Add(o);
            _selGebied = sel;                        // het lasso blijft staan tot er ergens anders op geklikt wordt
            _blokZicht = false;
            WerkUitlijnBalkBij();
            this.Invalidate();
        }

        /// <summary>Het object dat in de overlay gekozen is, gaat over naar de selectie.</summary>
        private void NeemOverlaySelectieOver()
        {
            var obj = _overlay.SelectedObject;
            if (obj == null) return;
            // The overlay's own selection moves into the group selection and is then deselected in
            // the overlay.
            if (!_selObjecten.Contains(obj)) _selObjecten.Add(obj);
            _overlay.Deselect();
        }

        /// <summary>shift-klik: het onderdeel in of uit de selectie halen.</summary>
        private void WisselInSelectie(object item)
        {
            NeemOverlaySelectieOver();
            var rs = item as DocumentController.RegelTreffer;
            var o = item as PdfOverlayObject;
            // Remove returning false means the item was absent, so it is added; this toggles it.
            // The lasso area is dropped because it no longer matches.
            if (rs != null) { if (!_selRegels.Remove(rs)) _selRegels.Add(rs); }
            else if (o != null) { if (!_selObjecten.Remove(o)) _selObjecten.Add(o); }
            _selGebied = RectangleF.Empty;
            WerkUitlijnBalkBij();
            this.Invalidate();
        }

        /// <summary>De geplaatste objecten die volledig in het vak liggen.</summary>
        private List<PdfOverlayObject> ObjectenVolledigIn(RectangleF vak)
        {
            var gekozen = new List<PdfOverlayObject>();
            var pag = _doc.PaginaMaat(_paginaNr);
            if (pag.Width < 1f || pag.Height < 1f) return gekozen;
            // The lasso is normalized so it can be compared with object bounds; only objects
            // wholly inside are kept.
            var norm = new RectangleF(vak.X / pag.Width, vak.Y / pag.Height, vak.Width / pag.Width, vak.Height / pag.Height);
            foreach (var obj in _overlay.GetObjects())
            {
                var b = obj.NormalizedBounds;
                if (b.X >= norm.X && b.Y >= norm.Y && b.Right <= norm.Right && b.Bottom <= norm.Bottom)
                    gekozen.Add(obj);
            }
            return gekozen;
        }

        /// <summary>Het geselecteerde onderdeel (regel of object) onder het punt in overlay-coördinaten, of null.</summary>
        private object SelectieOnder(Point p)
        {
            var punt = OverlayNaarWeergave(p);
            // Lines are tested in display points with a 2-point margin; objects are tested in
            // overlay pixels.
            foreach (var rs in _selRegels)
            {
                var rec = rs.WeergaveVak;
                rec.Inflate(2f, 2f);
                if (rec.Contains(punt)) return rs;
            }
            var size = new SizeF(_overlay.Width, _overlay.Height);
            foreach (var o in _selObjecten)
                if (o.GetScreenBounds(size).Contains(p)) return o;
            return null;
        }

        private bool GroepStart(Point p)
        {
            // A group drag starts only on an item that is already selected; false lets the caller
            // handle the press in another way.
            if (!HeeftSelectie) return false;
            object geraakt = SelectieOnder(p);
            if (geraakt == null) return false;
            _groepStart = p;
            _groepDelta = PointF.Empty;
            _groepGeraakt = geraakt;
            return true;
        }

        private void GroepSleep(Point p)
        {
            if (_groepStart == null) return;
            var a = OverlayNaarWeergave(_groepStart.Value);
            var b = OverlayNaarWeergave(p);
            // The delta is measured in display points from the press position.
            _groepDelta = new PointF(b.X - a.X, b.Y - a.Y);
            if (_overlay.RustCursor != Cursors.SizeAll) _overlay.RustCursor = Cursors.SizeAll;
            this.Invalidate();
        }

        private void GroepKlaar(Point p)
        {
            // A final GroepSleep includes the release position, and all drag state is reset before
            // anything is applied.
            GroepSleep(p);
            var delta = _groepDelta;
            object geraakt = _groepGeraakt;
            bool blok = _groepIsBlok;
            _groepIsBlok = false;
            _groepStart = null;
            _groepGeraakt = null;
            _groepDelta = PointF.Empty;
            _overlay.RustCursor = Cursors.Default;
            this.Invalidate();
            // Movement under half a point on both axes counts as a click: the selection is
            // cleared, then the overlay object is selected or the block is picked.
            if (Math.Abs(delta.X) < 0.5f && Math.Abs(delta.Y) < 0.5f)
            {
                WisSelectie();
                if (geraakt is PdfOverlayObject) { _overlay.Select((PdfOverlayObject)geraakt); }
                else BlokKlik(p);                       // gewone klik: het hele blok kiezen
                return;
            }
            var maat = _doc.PaginaMaat(_paginaNr);
            var delen = new List<PointF>();
            // Every line gets the same delta. Objects get it divided by the page size: (30,−20) on
            // a 600×800 page offsets by (0.05,−0.025).
            foreach (var rs in _selRegels) delen.Add(delta);          // elke regel schuift even ver
            var vakken = new List<RectangleF>();
            foreach (var o in _selObjecten)
            {
                var n = o.NormalizedBounds;
                n.Offset(delta.X / maat.Width, delta.Y / maat.Height);
                vakken.Add(n);
            }
            PasToe(delen, vakken);
            // A drag that started as a block drag clears its selection afterwards.
            if (blok) WisSelectie();
        }

        /// <summary>Alle geselecteerde objecten krijgen de maat van het eerste.</summary>
        internal void ZelfdeMaat()
        {
            // At least two objects are needed. The first one's width and height go to the others,
            // which keep their positions, all in one undo step.
            if (_selObjecten.Count < 2) return;
            var maat = _selObjecten[0].NormalizedBounds;
            _overlay.PushUndoStep();
            for (int i = 1; i < _selObjecten.Count; i++)
            {
                var obj = _selObjecten[i];
                var nb = obj.NormalizedBounds;
                obj.NormalizedBounds = new RectangleF(nb.X, nb.Y, maat.Width, maat.Height);
            }
            _doc.OverlaysGewijzigd();
            _overlay.Invalidate();
            PlaatsUitlijnBalk();
            this.Invalidate();
        }

        /// <summary>De geselecteerde delen uitlijnen (0, 1, 2) of gelijk verdelen (3).</summary>
        internal void LijnSelectieUit(int soort)
        {
            int n = _selRegels.Count + _selObjecten.Count;
            // Types 0–2 align and need two items; type 3 distributes and needs three.
            if (n < 2 || (soort == 3 && n < 3)) return;
            var maat = _doc.PaginaMaat(_paginaNr);                // in weergave-punten
            if (maat.Width < 1f || maat.Height < 1f) return;
            int rot = _doc.PaginaDraaiing(_paginaNr);
            // op een gedraaide pagina met alleen regels: uitlijnen op de eigen coördinaten van de
            // regels en de verschuivingen daarna naar de draaiing van de pagina omzetten
            bool nogtransformeren = rot != 0 && _selObjecten.Count == 0;
            // de kaders van de delen
            var kaders = new RectangleF[n];
            if (nogtransformeren)
                for (int i = 0; i < n; i++)
                {
                    var rs = _selRegels[i];
                    // These frames use the lines' own Links/Rechts with Boven and Onder negated,
                    // so there are exactly n of them, only lines.
                    kaders[i] = RectangleF.FromLTRB(rs.Links, -rs.Boven, rs.Rechts, -rs.Onder);
                }
            else
            {
                int t = 0;
                foreach (var rs in _selRegels) kaders[t++] = rs.WeergaveVak;
                foreach (var o in _selObjecten)
                {
                    var nb = o.NormalizedBounds;
                    kaders[t++] = new RectangleF(nb.X * maat.Width, nb.Y * maat.Height,
                                                 nb.Width * maat.Width, nb.Height * maat.Height);
                }
            }
            RectangleF[] nu;
            // Type 3 calls Verdeel, 1 calls Midden, and 0 and 2 call Uit with the flag true only
            // for 2.
            if (soort == 3) nu = Uitlijnen.Verdeel(kaders);
            else if (soort == 1) nu = Uitlijnen.Midden(kaders);
            else nu = Uitlijnen.Uit(kaders, soort == 2);
            // de verschuivingen, op een gedraaide pagina omgezet naar de draaiing
            var delen = new List<PointF>();
            if (nogtransformeren)
                for (int i = 0; i < n; i++)
                {
                    float dx = nu[i].X - kaders[i].X, dy = nu[i].Y - kaders[i].Y;
                    // The shift is turned to the page rotation: at 90 it becomes (−dy,dx), at 180
                    // (−dx,−dy), otherwise (dy,−dx); dx 10, dy 0 at 90 gives (0,10).
                    switch (rot)
                    {
                        case 90: delen.Add(new PointF(-dy, dx)); break;
                        case 180: delen.Add(new PointF(-dx, -dy)); break;
                        default: delen.Add(new PointF(dy, -dx)); break;
                    }
                }
            else
                for (int i = 0; i < _selRegels.Count; i++)
                    delen.Add(new PointF(nu[i].X - kaders[i].X, nu[i].Y - kaders[i].Y));
            var vakken = new List<RectangleF>();
            for (int i = 0; i < _selObjecten.Count; i++)
            {
                // New object frames in display points are turned back into normalized bounds by
                // dividing by the page size.
                var nb = nu[_selRegels.Count + i];
                vakken.Add(new RectangleF(nb.X / maat.Width, nb.Y / maat.Height,
                                          nb.Width / maat.Width, nb.Height / maat.Height));
            }
            PasToe(delen, vakken);
        }
    }
}
