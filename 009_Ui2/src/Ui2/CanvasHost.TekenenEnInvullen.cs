/*
 * Paints the open PDF page centred in the scrollable panel, either fitted to the window or at the
 * stored zoom, and draws search hits, a frame around the picked object, a move grip, a tip strip
 * and a letterhead preview bar on top of it. Each paint stores the page rectangle in _paginaVak
 * and moves the overlay control onto it, and the hit jumps, floating bars and field boxes all rely
 * on those values. Work that would change layout during painting, such as scroll size, zoom and
 * bar placement, is posted with BeginInvoke. Form fields are filled by clicking or by keys: tick
 * boxes and radio buttons toggle, choice fields open a menu, and other fields get a TextBox placed
 * over them. Tab walks the fillable fields in reading order and moves across pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// PDF in beeld, gecentreerd, afhankelijk van zoomstand; koppelt aan de DocumentController.
    /// </summary>
    internal partial class CanvasHost : Panel
    {
        /// <summary>
        /// Shows the current search hit by switching to its page and scrolling so the hit's top
        /// edge sits at mid-height. An index outside the list, or no list at all, only repaints.
        /// </summary>
        private void SpringNaarTreffer()
        {
            if (_zoekTreffers == null || _zoekIndex < 0 || _zoekIndex >= _zoekTreffers.Count)
            {
                Invalidate();
                return;
            }
            ZoekTreffer t = _zoekTreffers[_zoekIndex];
            if (t.Pagina != _doc.HuidigePagina) { _doc.KiesPagina(t.Pagina); }
            // The scroll is worked out later, after pending messages such as the page switch have
            // been handled, because _paginaVak is only refreshed in OnPaint.
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) { return; }
                // max is the largest possible vertical scroll. It is zero or negative in fit mode,
                // where AutoScrollMinSize is empty, and then there is nothing to scroll.
                int max = AutoScrollMinSize.Height - ClientSize.Height;
                if (max > 0 && _paginaVak.Height > 0)
                {
                    SizeF pt = _doc.PaginaMaat(_doc.HuidigePagina);
                    if (pt.Height > 0f)
                    {
                        // Page units are mapped to pixels through the painted page height.
                        // Example: page top at 24, painted height 1100, page height 842, hit Y 421
                        // and client height 600 give 24 + 550 - 300 = 274.
                        int y = _paginaVak.Y + (int)(t.Vak.Y * _paginaVak.Height / pt.Height) - ClientSize.Height / 2;  // gevonden zin in het midden
                        y = Math.Max(0, Math.Min(max, y));
                        // The AutoScrollPosition getter returns negative offsets but the setter
                        // expects positive ones, so X is negated to keep the horizontal position.
                        AutoScrollPosition = new Point(-AutoScrollPosition.X, y);
                    }
                }
                Invalidate();
            }));
        }
        /// <summary>
        /// Clears all search state. A null list and index -1 stop OnPaint from drawing highlights,
        /// and Focus gives the keyboard back to the canvas.
        /// </summary>
        private void ZoekSluiten()
        {
            if (_zoek != null) { _zoek.Visible = false; }
            _zoekTreffers = null;
            _zoekIndex = -1;
            _zoekTerm = "";
            Invalidate();
            Focus();
        }
        /// <summary>
        /// Pins the search bar 20 px from the right edge and 12 px from the top. Location is
        /// assigned only when it differs, which avoids needless layout.
        /// </summary>
        private void PlaatsZoekBalk()
        {
            if (_zoek == null || !_zoek.Visible) { return; }
            Point p = new Point(ClientSize.Width - _zoek.Width - 20, 12);
            if (_zoek.Location != p) { _zoek.Location = p; }
        }
        // rechtsklik op een object dat al gekozen is: enkel "Verwijderen", geen verplaatsen opnieuw
        private void GeplaatstMenuOp(Point p)
        {
            PdfOverlayObject sel = _overlay.SelectedObject;
            // The menu only opens when the point hits some part of the object that is already
            // selected. Any result other than None counts, including resize handles.
            if (sel == null || sel.HitTest(p, new SizeF(_overlay.Width, _overlay.Height)) == ResizeHandle.None)
            {
                return;
            }
            ContextMenuStrip menu = new ContextMenuStrip();
            // The icon side scales from 16 px at 96 DPI. At 144 DPI that gives 24, and it never
            // goes below 16.
            int zijde = Math.Max(16, (int)Math.Round(16 * ObneVio.Beeld.Dpi(this) / 96.0));
            Bitmap bakje = new Bitmap(zijde, zijde);
            using (Graphics bg = Graphics.FromImage(bakje))
            {
                bg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                RailIcoon.TekenActie(bg, RailIcoon.Actie.Verwijderen, new Rectangle(0, 0, zijde, zijde), Theme.Tekst);
            }
            menu.ImageScalingSize = new Size(zijde, zijde);
            ToolStripMenuItem verwijder = new ToolStripMenuItem(TekstFlyout.Vertaal("ui2_ctx_del", "Verwijderen"), bakje);
            verwijder.Click += delegate
            {
                // sel is captured when the menu opens, so if the selection has changed by the time
                // of the click nothing is removed.
                if (_overlay.SelectedObject != sel) { return; }   // intussen voorbij gegaan
                _overlay.RemoveSelected();
                _doc.OverlaysGewijzigd();
                WerkContextBalkBij();
            };
            menu.Items.Add(verwijder);
            menu.Closed += delegate
            {
                // The menu and its icon bitmap are disposed in a posted call, not inside Closed
                // itself, so they are not torn down while the menu's own events are still running.
                BeginInvoke(new Action(() => { menu.Dispose(); bakje.Dispose(); }));
            };
            menu.Show(_overlay, p);
        }
        // enkel de contextbalk voor tekenvormen
        private void WerkContextBalkBij()
        {
            if (_balk == null) { return; }
            PdfOverlayObject sel = _overlay.SelectedObject;
            // Text objects and whiteout are handed to the bar as no selection, so ToonVoor
            // receives null for them.
            if (sel is TextOverlayObject) { sel = null; }
            if (sel is Ui2.WhiteoutOverlayObject) { sel = null; }   // een witvlak is een effect op tekst, geen object dat je opmaakt
            _balk.ToonVoor(sel);
            if (_balk.Visible)
            {
                // The bar is positioned and raised only when ToonVoor has left it visible.
                PlaatsContextBalk();
                _balk.BringToFront();
            }
        }
        /// <summary>
        /// Centres the context bar 8 px above the selected object. If that goes above y 4 it goes 8
        /// px below instead, and if it still overflows it is clamped inside the client area with a
        /// 4 px margin. Example: object top 30 and bar height 32 give -10, so the bar moves below
        /// the object.
        /// </summary>
        private void PlaatsContextBalk()
        {
            if (_balk == null || !_balk.Visible) { return; }
            PdfOverlayObject o = _overlay.SelectedObject;
            if (o == null)
            {
                _balk.Visible = false;
                return;
            }
            // The screen bounds are relative to the overlay. Adding the overlay's Left and Top
            // turns them into canvas client coordinates, the same space as _balk.Location.
            RectangleF sb = o.GetScreenBounds(new SizeF(_overlay.Width, _overlay.Height));
            int left = _overlay.Left + (int)sb.X;            // scherm-coördinaten van het object
            int top = _overlay.Top + (int)sb.Y;
            int bottom = top + (int)sb.Height;
            int x = left + (int)sb.Width / 2 - _balk.Width / 2;
            int y = top - _balk.Height - 8;
            if (y < 4)
            {
                y = bottom + 8;                                  // anders eronder
            }
            if (y + _balk.Height > ClientSize.Height - 4)        // past ook niet: in het scherm houden
            {
                y = Math.Max(4, ClientSize.Height - _balk.Height - 4);
            }
            x = Math.Max(4, Math.Min(x, ClientSize.Width - _balk.Width - 4));
            _balk.Location = new Point(x, y);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Fit scale and centring both depend on ClientSize, so any resize needs a full
            // repaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (_pagina == null)
            {
                TekenLeeg(g);
                return;
            }
            // Everything below is drawn in content coordinates shifted by the negative scroll
            // offset. _paginaVak is therefore a content rectangle, and it is offset again further
            // down for the overlay control.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            const int marge = 24;
            double schaal;
            int zoomNu = _zoom;
            if (_passend)
            {
                // Fit mode takes the smaller of the width and height ratios after a 24 px margin
                // on every side. Example: a client of 800x600 and a page of 595x842 give
                // min(1.264, 0.656) = 0.656, so zoomNu becomes 66.
                schaal = Math.Min((double)(ClientSize.Width - marge * 2) / _pagina.Width, (double)(ClientSize.Height - marge * 2) / _pagina.Height);
                // A very small window can make the ratio zero or negative. It is floored at 0.01
                // so the page keeps at least a 1 px size.
                if (schaal <= 0d) { schaal = 0.01; }
                zoomNu = (int)Math.Round(schaal * 100d);
            }
            else
            {
                schaal = _zoom / 100d;
            }
            int breed = Math.Max(1, (int)(_pagina.Width * schaal));
            int hoog = Math.Max(1, (int)(_pagina.Height * schaal));
            // The page is centred when it fits. Otherwise it starts at the 24 px margin, so
            // scrolling begins at the margin and not at a negative position.
            int px = Math.Max(marge, (ClientSize.Width - breed) / 2);
            int py = Math.Max(marge, (ClientSize.Height - hoog) / 2);
            _paginaVak = new Rectangle(px, py, breed, hoog);

            // schaduw, pagina en rand
            using (SolidBrush schaduw = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
            {
                // A semi-transparent shadow offset 4 px right and 5 px down is filled before the
                // page, so the page covers all of it except the offset edge.
                g.FillRectangle(schaduw, px + 4, py + 5, breed, hoog);
            }
            TekenPagina(g, _paginaVak);
            using (Pen rand = new Pen(Theme.RandDonker))
            {
                g.DrawRectangle(rand, _paginaVak);
            }

            // zoektreffers op deze pagina; de huidige feller en met kader
            if (_zoekTreffers != null && _zoekTreffers.Count > 0)
            {
                // Hit rectangles are in the same page units as PaginaMaat. If the size is unknown,
                // no hits are drawn at all.
                SizeF zoekMaat = _doc.PaginaMaat(_paginaNr);
                if (zoekMaat.Width > 0f && zoekMaat.Height > 0f)
                {
                    using (SolidBrush gewoon = new SolidBrush(Color.FromArgb(85, 255, 210, 0)))
                    using (SolidBrush actief = new SolidBrush(Color.FromArgb(130, 255, 150, 0)))
                    using (Pen actiefRand = new Pen(Color.FromArgb(200, 214, 120, 0)))
                    {
                        for (int i = 0; i < _zoekTreffers.Count; i++)
                        {
                            ZoekTreffer t = _zoekTreffers[i];
                            if (t.Pagina != _paginaNr) { continue; }
                            // Each hit is scaled into the painted page. It is at least 2 px wide
                            // and high and then grown by 1 px on each side, so tiny hits stay
                            // visible. Only hits on the shown page are drawn.
                            Rectangle vak = new Rectangle(px + (int)(t.Vak.X * breed / zoekMaat.Width), py + (int)(t.Vak.Y * hoog / zoekMaat.Height),
                                Math.Max(2, (int)(t.Vak.Width * breed / zoekMaat.Width)), Math.Max(2, (int)(t.Vak.Height * hoog / zoekMaat.Height)));
                            vak.Inflate(1, 1);
                            bool huidig = i == _zoekIndex;
                            g.FillRectangle(huidig ? actief : gewoon, vak);
                            if (huidig) { g.DrawRectangle(actiefRand, vak); }
                        }
                    }
                }
            }

            // Drawn after the search highlights, so these layers appear on top of them.
            EbTeken(g, px, py, breed, hoog);
            VeldenTeken(g, px, py, breed, hoog);
            TekenSelectie(g, px, py, breed, hoog);

            // kader rond het gerekende object
            if (!_objKader.IsEmpty)
            {
                SizeF kaderMaat = _doc.PaginaMaat(_paginaNr);
                if (kaderMaat.Width > 0f && kaderMaat.Height > 0f)
                {
                    // The object frame is mapped like the hits but is at least 4 px and grown by 2
                    // px, with a faint fill and a dashed outline.
                    Rectangle kader = new Rectangle(px + (int)(_objKader.X * breed / kaderMaat.Width), py + (int)(_objKader.Y * hoog / kaderMaat.Height),
                        Math.Max(4, (int)(_objKader.Width * breed / kaderMaat.Width)), Math.Max(4, (int)(_objKader.Height * hoog / kaderMaat.Height)));
                    kader.Inflate(2, 2);
                    using (SolidBrush vulling = new SolidBrush(Color.FromArgb(28, 200, 60, 40)))
                    {
                        g.FillRectangle(vulling, kader);
                    }
                    using (Pen streep = new Pen(Color.FromArgb(220, 200, 60, 40)) { DashStyle = DashStyle.Dash })
                    {
                        g.DrawRectangle(streep, kader);
                    }
                }
            }

            // verplaatsgreep: tijdens verplaatsen rond het object, anders rond de afbeelding onder de muis
            RectangleF greepDoel = _verplaats != null ? _objKader : _afbHover != null ? _afbHover.WeergaveVak : RectangleF.Empty;
            if (!greepDoel.IsEmpty)
            {
                SizeF greepMaat = _doc.PaginaMaat(_paginaNr);
                if (greepMaat.Width > 0f && greepMaat.Height > 0f)
                {
                    float sx = breed / greepMaat.Width;
                    float sy = hoog / greepMaat.Height;
                    // The dotted outline is only for the hovered image. During a move, the dashed
                    // object frame above already marks the object.
                    if (_verplaats == null)
                    {
                        using (Pen stippel = new Pen(Color.FromArgb(200, 51, 120, 220)) { DashStyle = DashStyle.Dot })
                        {
                            g.DrawRectangle(stippel, px + greepDoel.X * sx - 2f, py + greepDoel.Y * sy - 2f, greepDoel.Width * sx + 4f, greepDoel.Height * sy + 4f);
                        }
                    }
                    // VerplaatsTab gives the tab in page units, and it is scaled with the same sx
                    // and sy as the outline.
                    RectangleF tab = VerplaatsTab(greepDoel);
                    if (!tab.IsEmpty)
                    {
                        TekenVerplaatsTab(g, new RectangleF(px + tab.X * sx, py + tab.Y * sy, tab.Width * sx, tab.Height * sy));
                    }
                }
            }

            // tip onder de pagina tot die gezien is
            if (!HintGezien && _doc.IsOpen)
            {
                // The tip is shown until HintGezien is set and only while a document is open.
                string hint = TekstFlyout.Vertaal("ui2_edit_hint", "Tip: klik in tekst om te typen · sleep een kader om regels en objecten te kiezen · Shift+klik voegt toe · rechtsklik voor meer · klik hier om te verbergen");
                int hintHoogte;
                using (StringFormat meet = new StringFormat { Alignment = StringAlignment.Center })
                {
                    // Text is measured centred at the page width minus 10 (at least 40) with up to
                    // 400 px height. The strip is at least 20 px tall, plus 6 px of padding.
                    SizeF nodig = g.MeasureString(hint, Theme.Klein, new SizeF(Math.Max(40, breed - 10), 400f), meet);
                    hintHoogte = Math.Max(20, (int)Math.Ceiling(nodig.Height) + 6);
                }
                // _hintVak keeps the drawn strip 6 px below the page for later use. It is emptied
                // whenever the tip is not drawn, so no stale rectangle remains.
                _hintVak = new Rectangle(px, py + hoog + 6, breed, hintHoogte);
                using (SolidBrush achter = new SolidBrush(Color.FromArgb(232, 240, 254)))
                {
                    g.FillRectangle(achter, _hintVak);
                }
                using (Pen accent = new Pen(Theme.Accent))
                {
                    g.DrawRectangle(accent, _hintVak);
                }
                using (SolidBrush tekst = new SolidBrush(Theme.Accent))
                using (StringFormat opmaak = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                {
                    g.DrawString(hint, Theme.Klein, tekst, Rectangle.Inflate(_hintVak, -5, -2), opmaak);
                }
            }
            else
            {
                _hintVak = Rectangle.Empty;
            }

            // balk boven de pagina bij voorbeeld van briefpapier
            if (_doc.VoorbeeldActief)
            {
                // An 18 px strip sits 20 px above the page but never above y 2. This means it can
                // overlap the page when the page starts near the top.
                Rectangle strook = new Rectangle(px, Math.Max(2, py - 20), breed, 18);
                using (SolidBrush achter = new SolidBrush(Color.FromArgb(232, 240, 254)))
                {
                    g.FillRectangle(achter, strook);
                }
                using (Pen accent = new Pen(Theme.Accent))
                {
                    g.DrawRectangle(accent, strook);
                }
                Rectangle meldVak = strook;
                TextFormatFlags vlaggen = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
                // With cover pages, a tick-box label takes the right part of the strip: text width
                // plus 12, capped at half the page width but allowed at least 60. The message gets
                // the rest. Otherwise _omslagVak is emptied.
                if (_doc.HeeftOmslagen)
                {
                    string omslag = (_doc.OmslagenTonen ? "☑ " : "☐ ") + TekstFlyout.Vertaal("ui2_lh_covers", "Omslagpagina's tonen");
                    int omslagBreed = TextRenderer.MeasureText(omslag, Theme.Klein).Width + 12;
                    omslagBreed = Math.Min(omslagBreed, Math.Max(60, breed / 2));
                    _omslagVak = new Rectangle(strook.Right - omslagBreed, strook.Top, omslagBreed, strook.Height);
                    meldVak = new Rectangle(strook.Left, strook.Top, strook.Width - omslagBreed, strook.Height);
                    TextRenderer.DrawText(g, omslag, Theme.Klein, _omslagVak, Theme.Accent, vlaggen);
                }
                else
                {
                    _omslagVak = Rectangle.Empty;
                }
                string melding = _doc.VoorbeeldWordtBewaard
                    ? TekstFlyout.Vertaal("ui2_lh_preview_bar", "Voorbeeldweergave. Briefpapier wordt bij opslaan toegevoegd.")
                    : TekstFlyout.Vertaal("ui2_lh_preview_only", "Alleen voorbeeld — dit briefpapier wordt niet meegeschreven.");
                TextRenderer.DrawText(g, melding, Theme.Klein, meldVak, Theme.Accent, vlaggen);
            }
            else
            {
                _omslagVak = Rectangle.Empty;
            }

            // overlay volgt de pagina
            Rectangle overlayVak = _paginaVak;
            overlayVak.Offset(AutoScrollPosition.X, AutoScrollPosition.Y);
            if (_overlay.Bounds != overlayVak) { _overlay.Bounds = overlayVak; }
            HerplaatsBewerkVak();
            SizeF paginaMaat = _doc.PaginaMaat(_paginaNr);
            // PageScale is pixels per page unit. When the page size is unknown it falls back to
            // 96/72, the pixels per point at 96 DPI.
            _overlay.PageScale = paginaMaat.Width > 0f ? breed / paginaMaat.Width : 96f / 72f;
            // The overlay is hidden while a cover page is shown and brought back and raised once
            // it is not.
            if (_doc.OmslagInBeeld)
            {
                if (_overlay.Visible) { _overlay.Visible = false; }
            }
            else if (!_overlay.Visible)
            {
                _overlay.Visible = true;
                _overlay.BringToFront();
            }

            if (_balk != null && _balk.Visible)
            {
                // The floating bars are moved after painting finishes, using the overlay bounds
                // just set, and not while this paint is running.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) { return; }
                    PlaatsContextBalk();
                    _balk.BringToFront();
                }));
            }
            if (_zoek != null && _zoek.Visible)
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) { return; }
                    PlaatsZoekBalk();
                    _zoek.BringToFront();
                }));
            }
            if (_uitlijnBalk != null && _uitlijnBalk.Visible)
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed) { PlaatsUitlijnBalk(); }
                }));
            }

            // schuifruimte en zoomstand pas na het tekenen bijwerken
            Size nodigNu = _passend ? Size.Empty : new Size(px + breed + marge, py + hoog + marge);
            // Changing AutoScrollMinSize or the zoom during paint would cause layout and another
            // paint, so both are posted. In fit mode the computed zoom is stored and reported
            // through Meld.
            if (zoomNu != _zoom || AutoScrollMinSize != nodigNu)
            {
                int zoomNieuw = zoomNu;
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) { return; }
                    if (AutoScrollMinSize != nodigNu) { AutoScrollMinSize = nodigNu; }
                    if (zoomNieuw != _zoom)
                    {
                        _zoom = zoomNieuw;
                        Meld();
                    }
                }));
            }
        }

        private void TekenLeeg(Graphics g)
        {
            string kop = TekstFlyout.Vertaal("ui2_drop_hint", "Sleep een PDF hierheen");
            string onder = TekstFlyout.Vertaal("ui2_drop_sub", "of kies linksboven een bestand");
            Rectangle regel = new Rectangle(0, ClientSize.Height / 2 - 40, ClientSize.Width, 30);
            using (Font groot = new Font("Segoe UI", 13f))
            {
                TextRenderer.DrawText(g, kop, groot, regel, Theme.TekstZacht, TextFormatFlags.HorizontalCenter);
            }
            regel.Y += 32;
            TextRenderer.DrawText(g, onder, Theme.Normaal, regel, Theme.TekstZacht, TextFormatFlags.HorizontalCenter);
        }

        internal bool VeldenAlsObject { get; set; }      // training: invulvelden als kader in plaats van live invulbaar
        /// <summary>
        /// Closes the field box whenever the page, document, zoom or scroll changes. The document
        /// change passes false, like Escape does, while the others pass true, like Enter and focus
        /// loss do.
        /// </summary>
        private void KoppelVelden()
        {
            _doc.PaginaGewijzigd += delegate
            {
                SluitVeldVak(true);
                _veldHover = null;
                // VolgendVeld sets _veldNaarPagina around its page switch, so a field reached by
                // Tab keeps its focus.
                if (!_veldNaarPagina) { _veldFocus = null; }   // bij sprong met Tab blijft het gekozen veld in beeld
            };
            _doc.DocumentGewijzigd += delegate
            {
                SluitVeldVak(false);
                _veldHover = null;
            };
            ZoomVeranderd += delegate { SluitVeldVak(true); };
            Scroll += delegate { SluitVeldVak(true); };
        }

        private DocumentController.VeldTreffer VeldOnder(Point overlayPunt)
        {
            // With no document or no page there are no fields. Otherwise the overlay point is
            // converted to display coordinates before the lookup.
            if (!_doc.IsOpen || _paginaNr < 1) { return null; }
            return _doc.VeldOp(_paginaNr, OverlayNaarWeergave(overlayPunt));
        }
        // klik op een invulveld gaat voor: openen voor bewerken (of kiezen in training) ipv de tekst eronder aanpassen
        private bool VeldMuisOmlaag(Point overlayPunt)
        {
            DocumentController.VeldTreffer veld = VeldOnder(overlayPunt);
            if (veld == null) { return false; }
            if (VeldenAlsObject)
            {
                NeemVeldOver(veld);
                return true;
            }
            if (!veld.Invulbaar) { return false; }
            BeginInvullen(veld);
            return true;
        }
        /// <summary>
        /// Closes any open box first and then acts on the field type. "vink" toggles, "rondje" only
        /// switches on, so a click never clears it, and "keuze" with options shows the menu.
        /// Everything else, including a choice field without options, opens a TextBox.
        /// </summary>
        private void BeginInvullen(DocumentController.VeldTreffer veld, bool viaToets = false)
        {
            SluitVeldVak(true);
            TalbeNia.VeldInfo info = veld.Info;
            // Focus is stored as the key's string form, so it can be found again after the field
            // list is fetched anew.
            _veldFocus = null;
            if (info.Soort == "vink")
            {
                _veldFocus = veld.Sleutel.ToString();
                // viaToets is true when Tab got here. Then the field only gets focus and its value
                // is left unchanged.
                if (!viaToets && InvullenToegestaan(veld))
                {
                    MetBehoudVanScroll(() => _doc.ZetVeldAan(veld.Sleutel, !info.Aan));
                }
                Invalidate();
                return;
            }
            if (info.Soort == "rondje")
            {
                _veldFocus = veld.Sleutel.ToString();
                if (!viaToets && !info.Aan && InvullenToegestaan(veld))
                {
                    MetBehoudVanScroll(() => _doc.ZetVeldAan(veld.Sleutel, true));
                }
                Invalidate();
                return;
            }
            if (info.Soort == "keuze" && info.Opties.Count > 0)
            {
                _veldFocus = veld.Sleutel.ToString();
                if (!viaToets)
                {
                    ToonKeuzes(veld);
                }
                Invalidate();
                return;
            }
            OpenVeldVak(veld);
        }
        // invullen mag wanneer dat een handtekening behoudt, anders alleen bij bewerken
        private bool InvullenToegestaan(DocumentController.VeldTreffer veld)
        {
            if (_doc.InvullenBehoudtHandtekening(veld.Sleutel))
            {
                return true;
            }
            return BewerkenToegestaan();
        }

        // toets-besturing van de invulvelden; True als de toets gebruikt is
        internal bool VeldToetsenActief { get { return _veldVak != null || _veldFocus != null; } }
        /// <summary>
        /// Tab and Shift+Tab are always used, even while the box is open. Any other key goes to the
        /// open box, or to the focused field on the current page.
        /// </summary>
        internal bool VeldToets(Keys k)
        {
            if ((k == Keys.Tab) || (k == (Keys.Shift | Keys.Tab)))
            {
                // Any Tab other than the plain one is Shift+Tab, which means walking backward.
                VolgendVeld(k != Keys.Tab);
                return true;
            }
            if (_veldVak != null)
            {
                return false;   // in het invulvak zelf gewoon typen
            }
            // The focused field is looked up again on the current page. If it is gone, focus is
            // dropped and the key is not used.
            DocumentController.VeldTreffer vv = _veldFocus == null ? null : _doc.Velden(_paginaNr).FirstOrDefault(v => v.Sleutel.ToString() == _veldFocus);
            if (vv == null)
            {
                _veldFocus = null;
                return false;
            }
            if (k == Keys.Escape)
            {
                _veldFocus = null;
                Invalidate();
                return true;
            }
            // Space and Return activate the field. Passing false makes BeginInvullen toggle or set
            // the value, as a click would.
            if (k == Keys.Space || k == Keys.Return)
            {
                if (vv.Info.Soort == "keuze")
                {
                    ToonKeuzes(vv);
                }
                else
                {
                    BeginInvullen(vv, false);
                }
                return true;
            }
            return false;
        }

        // vervolgkeuzemenu van een keuzeveld: klik kiest en vult direct in
        private void ToonKeuzes(DocumentController.VeldTreffer veld)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            for (int i = 0; i < veld.Info.Opties.Count; i++)
            {
                // waarde is declared inside the loop, so each click handler keeps its own option
                // value.
                string waarde = veld.Info.OptieWaarden[i];
                ToolStripMenuItem mi = new ToolStripMenuItem(veld.Info.Opties[i]) { Checked = (waarde == veld.Info.Waarde) };
                mi.Click += delegate
                {
                    if (InvullenToegestaan(veld))
                    {
                        MetBehoudVanScroll(() => _doc.VulVeldIn(veld.Sleutel, waarde));
                    }
                };
                menu.Items.Add(mi);
            }
            // The menu is disposed in a posted call for the same reason as the delete menu.
            menu.Closed += delegate { BeginInvoke(new Action(menu.Dispose)); };
            Rectangle vak = VeldSchermVak(veld);
            menu.Show(this, new Point(vak.Left, vak.Bottom));
        }

        /// <summary>
        /// Maps the field to canvas pixels through the overlay's size per page unit, with a minimum
        /// of 24x14 px. Example: an overlay 1190 px wide on a 595-wide page gives a scale of 2, so
        /// a 100x12 field becomes 200x24. It returns empty when the page size is unknown.
        /// </summary>
        private Rectangle VeldSchermVak(DocumentController.VeldTreffer veld)
        {
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            if (maat.Width <= 0f || maat.Height <= 0f)
            {
                return Rectangle.Empty;
            }
            float shx = _overlay.Width / maat.Width;
            float shy = _overlay.Height / maat.Height;
            RectangleF w = veld.WeergaveVak;
            return new Rectangle(_overlay.Left + (int)Math.Round(w.X * shx), _overlay.Top + (int)Math.Round(w.Y * shy),
                Math.Max(24, (int)Math.Round(w.Width * shx)), Math.Max(14, (int)Math.Round(w.Height * shy)));
        }

        private void OpenVeldVak(DocumentController.VeldTreffer veld)
        {
            Rectangle scherm = VeldSchermVak(veld);
            // An empty rectangle means the page size is unknown, so no box is opened.
            if (scherm.IsEmpty) { return; }
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            float shy = _overlay.Height / maat.Height;
            // The font size is Korps when set, otherwise 0.7 of the field height capped at 12, in
            // page units. After scaling it is kept between 8 px and 0.85 of the box height.
            // Example: Korps 10, scale 2 and box height 24 give min(20.4, 20) = 20 px.
            double pt = veld.Info.Korps > 0 ? veld.Info.Korps : Math.Min(12, veld.WeergaveVak.Height * 0.7);
            float schermFont = (float)Math.Max(8, Math.Min(scherm.Height * 0.85, pt * shy));
            // A text field also gets several lines when its height is at least 2.2 times the font
            // size, using 12 when Korps is unset. In that case it needs 26.4 units.
            bool multi = veld.Info.Meerregelig || (veld.Info.Soort == "tekst" && veld.Info.Boven - veld.Info.Onder >= 2.2 * (veld.Info.Korps > 0 ? veld.Info.Korps : 12));
            TextBox vak = new TextBox()
            {
                Multiline = multi,
                AcceptsReturn = multi,
                BorderStyle = BorderStyle.FixedSingle,
                Text = veld.Info.Waarde,
                UseSystemPasswordChar = veld.Info.Wachtwoord,
                Font = new Font("Arial", schermFont, GraphicsUnit.Pixel),
                BackColor = System.Drawing.Color.FromArgb(242, 246, 255)
            };
            if (veld.Info.MaxLengte > 0)
            {
                vak.MaxLength = veld.Info.MaxLengte;
            }
            if (vak.Multiline)
            {
                vak.WordWrap = true;
                vak.ScrollBars = ScrollBars.Vertical;
            }
            else
            {
                // A single-line TextBox has a fixed PreferredHeight. It is centred in a taller
                // field, or the rectangle is stretched to that height.
                int h = vak.PreferredHeight;
                if (scherm.Height > h)
                {
                    scherm = new Rectangle(scherm.X, scherm.Y + (scherm.Height - h) / 2, scherm.Width, h);
                }
                else
                {
                    scherm.Height = h;
                }
            }
            vak.Bounds = scherm;
            vak.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    SluitVeldVak(false);
                }
                else if (e.KeyCode == Keys.Return && (!vak.Multiline || e.Control))
                {
                    e.SuppressKeyPress = true;
                    SluitVeldVak(true);
                }
            };
            vak.LostFocus += delegate
            {
                // The check runs later and only closes the box if it is still the current one. A
                // box already closed by Escape, Return or Tab is left alone.
                BeginInvoke(new Action(delegate
                {
                    if (_veldVak == vak) { SluitVeldVak(true); }
                }));
            };
            // _veldVak marks an open box, which makes VeldToetsenActief true. _veldInBewerking
            // lets Tab find where it was.
            _veldVak = vak;
            _veldInBewerking = veld;
            Controls.Add(vak);
            vak.BringToFront();
            vak.Focus();
            vak.SelectAll();
        }

        // Tab / Shift+Tab: volgend of vorig invulbaar veld, zo nodig op een andere pagina
        private void VolgendVeld(bool terug)
        {
            // The starting point is the open box's field, or else the focused field. It is read
            // before SluitVeldVak closes the box.
            string huidig = _veldInBewerking != null ? _veldInBewerking.Sleutel.ToString() : _veldFocus;
            SluitVeldVak(true);
            int startPagina = _paginaNr;
            List<DocumentController.VeldTreffer> velden = OpVolgorde(startPagina);
            int positie = huidig == null ? -1 : velden.FindIndex(v => v.Sleutel.ToString() == huidig);
            // With no current field, forward starts at index 0 and backward at the last one.
            // Otherwise it moves one step either way.
            int doel = terug ? (positie < 0 ? velden.Count - 1 : positie - 1) : positie + 1;
            if (doel >= 0 && doel < velden.Count)
            {
                BeginInvullen(velden[doel], true);
                return;
            }
            int aantal = _doc.PaginaAantal;
            for (int stap = 1; stap <= aantal; stap++)
            {
                // The page number wraps in both directions. Example: start 1 of 3, backward, step
                // 1 gives ((0 - 1) % 3 + 3) % 3 + 1 = 3. At the final step the loop is back on the
                // start page and wraps to its first or last field.
                int p = ((startPagina - 1 + (terug ? -stap : stap)) % aantal + aantal) % aantal + 1;
                List<DocumentController.VeldTreffer> lijst = OpVolgorde(p);
                if (lijst.Count == 0) { continue; }
                DocumentController.VeldTreffer eerste = terug ? lijst[lijst.Count - 1] : lijst[0];
                if (p == startPagina)
                {
                    BeginInvullen(eerste, true);
                    return;
                }
                _veldNaarPagina = true;
                // try/finally makes sure the flag that keeps focus during a page change is reset
                // even if KiesPagina throws.
                try
                {
                    _doc.KiesPagina(p);
                }
                finally
                {
                    _veldNaarPagina = false;
                }
                string sleutel = eerste.Sleutel.ToString();
                BeginInvoke(new Action(() =>
                {
                    // After the page switch, the field is fetched again by key. It is only opened
                    // if the page shown is still p.
                    DocumentController.VeldTreffer gevonden = _doc.Velden(p).FirstOrDefault(x => x.Sleutel.ToString() == sleutel);
                    if (gevonden != null && _paginaNr == p)
                    {
                        BeginInvullen(gevonden, true);
                    }
                }));
                return;
            }
        }

        // invulbare velden in leesvolgorde: eerst per rij (afgerond op 4 pt), dan van links naar rechts
        private List<DocumentController.VeldTreffer> OpVolgorde(int pagina)
        {
            return _doc.Velden(pagina)
                .Where(v => v.Invulbaar)
                .OrderBy(v => Math.Round(v.WeergaveVak.Y / 4f))
                .ThenBy(v => v.WeergaveVak.X)
                .ToList();
        }
    }
}
