using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>Houdt het paginabeeld, de overlay en de invoer daarop bijeen.</summary>
    internal partial class CanvasHost : Panel
    {
        // De stijlstrip krijgt pas vorm bij de eerste bewerking.
        private void MaakBewerkStrip()
        {
            // The strip is built once and reused for every later edit.
            if (_bewerkStrip != null) return;
            _bewerkStrip = new Panel { Visible = false, BackColor = Theme.StripBack, BorderStyle = BorderStyle.FixedSingle, Size = new Size(384, 30) };
            _atVet = new CheckBox { Appearance = Appearance.Button, Text = "B", Font = new Font("Segoe UI", 9f, FontStyle.Bold), Bounds = new Rectangle(4, 3, 28, 24), TextAlign = ContentAlignment.MiddleCenter };
            _atSchuin = new CheckBox { Appearance = Appearance.Button, Text = "I", Font = new Font("Segoe UI", 9f, FontStyle.Italic), Bounds = new Rectangle(34, 3, 28, 24), TextAlign = ContentAlignment.MiddleCenter };
            _atKorps = new NumericUpDown { Minimum = 1, Maximum = 1600, DecimalPlaces = 1, Increment = 0.5m, Bounds = new Rectangle(68, 4, 80, 22) };
            _atKleur = new Button { Bounds = new Rectangle(154, 3, 28, 24), FlatStyle = FlatStyle.Flat, BackColor = Color.Black };
            _atKleur.FlatAppearance.BorderColor = Color.Gray;
            _atKleur.Click += delegate
            {
                using (ColorDialog d = new ColorDialog { Color = _atKleur.BackColor, FullOpen = true })
                    if (d.ShowDialog(this) == DialogResult.OK) _atKleur.BackColor = d.Color;
                // The preview is refreshed after the dialog even when it was cancelled. Focus then
                // returns to the edit box.
                WerkVoorbeeldOpmaakBij();
                if (ActiefVak != null) ActiefVak.Focus();
            };
            _atVet.CheckedChanged += delegate { WerkVoorbeeldOpmaakBij(); };
            _atSchuin.CheckedChanged += delegate { WerkVoorbeeldOpmaakBij(); };
            _atLettertype = new Button { Bounds = new Rectangle(188, 3, 120, 24), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8f), TextAlign = ContentAlignment.MiddleLeft, Visible = false };
            _atLettertype.Click += delegate { KiesNieuwLettertype(); };
            _atDatum = new Button { Bounds = new Rectangle(310, 3, 68, 24), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8f), Text = TekstFlyout.Vertaal("ui2_date", "Datum"), Visible = false };
            _atDatum.Click += delegate { VoegDatumIn(ActiefVak, DatumTekst(Settings.Get("Opties", "DatumVorm", "kort"))); };
            _atDatum.MouseUp += delegate(object sd, MouseEventArgs me)
            { if (me.Button == MouseButtons.Right) ToonDatumMenu(_atDatum, ActiefVak); };
            ToolTip tip = new ToolTip { InitialDelay = 500 };
            tip.SetToolTip(_atDatum, TekstFlyout.Vertaal("ui2_date_tip", "Datum van vandaag invoegen (Ctrl+;); rechtsklik voor de notatie"));
            tip.SetToolTip(_atLettertype, TekstFlyout.Vertaal("ui2_ctx_font", "Lettertype"));
            Control[] knoppen = new Control[] { _atVet, _atSchuin, _atKleur, _atLettertype, _atDatum };
            foreach (Control k in knoppen)
                k.Click += delegate { if (ActiefVak != null) ActiefVak.Focus(); };
            _atKorps.ValueChanged += delegate
            {
                // _atVullen is set while the strip is being filled from code. Those value changes
                // are neither user changes nor a reason to update the preview.
                if (_atVullen) return;
                _atKorpsGewijzigd = true;
                WerkVoorbeeldOpmaakBij();
            };
            // Het verlaten van het korpsveld sluit het vak niet direct, want daarbij
            // kan de focus tijdelijk nog nergens staan.
            _atKorps.Leave += delegate { SluitAlsFocusWeg(); };
            _bewerkStrip.Controls.AddRange(new Control[] { _atVet, _atSchuin, _atKorps, _atKleur, _atLettertype, _atDatum });
            Controls.Add(_bewerkStrip);
        }

        /// <summary>Rondt een open bewerking af: een nieuwe of geplaatste tekst of een bewerkt woord wordt toegepast, daarna ook de EB-wijziging en het veldvak.</summary>
        public void RondOpenBewerkingAf()
        {
            // The order is fixed: first the new or placed text, or the edited word, then the EB
            // change, then the field box.
            if (_nieuwTekstPunt.HasValue) NieuweTekstToepassen(); else if (_bewerkWoord != null) BewerkToepassen();
            EbToepassen(); SluitVeldVak(true);
        }
        // Past het bewerkvak alleen toe als de focus weggaat van het volledige
        // bewerk-samenstel.
        private void SluitAlsFocusWeg()
        {
            // Leave fires before the next control has the focus, so the check is deferred until
            // the focus has settled and ActiveControl names the new target. IsDisposed and
            // ActiefVak are tested again because the host or the edit may be gone by the time the
            // callback runs.
            BeginInvoke(new Action(delegate
            {
                if (IsDisposed || ActiefVak == null) return;
                Control actief = FindForm() != null ? FindForm().ActiveControl : null;
                if (actief == _bewerkVak || actief == _rijkVak || (actief != null && _bewerkStrip != null && _bewerkStrip.Contains(actief))) return;
                if (_nieuwTekstPunt.HasValue) NieuweTekstToepassen();
                else BewerkToepassen();
            }));
        }

        // De afwijkingen ten opzichte van de tekst vóór het bewerken; null als er geen zijn.
        private TekstAttributen LeesStripAfwijkingen()
        {
            if (_bewerkStrip == null || _atOrigineel == null) return null;
            TekstAttributen a = new TekstAttributen();
            // Attributes are stored as 1 or 0 and set only when they differ from the original. A
            // value left unset means unchanged.
            if (_atVet.Checked != _atOrigineel.Vet) a.Vet = _atVet.Checked ? 1 : 0;
            if (_atSchuin.Checked != _atOrigineel.Schuin) a.Schuin = _atSchuin.Checked ? 1 : 0;
            // The size counts only after the user has touched the field, so the clamped value
            // filled in on open is never reported. A difference of 0.24 or less is also ignored:
            // an original of 10.8 with 11.0 in the strip gives 0.2, and no size change is
            // recorded.
            if (_atKorpsGewijzigd && Math.Abs((double)_atKorps.Value - _atOrigineel.Korps) > 0.24)
                a.Korps = (float)_atKorps.Value;
            Color k = _atKleur.BackColor;
            if (k.R != _atOrigineel.R || k.G != _atOrigineel.G || k.B != _atOrigineel.B)
            { a.R = k.R; a.G = k.G; a.B = k.B; }
            // Null when nothing differs, so callers can tell "no style change" apart from an empty
            // set of attributes.
            return a.Leeg ? null : a;
        }

        // Dubbelklik: naar die plaats op de pagina, en als daar een woord staat
        // daar een bewerkvak met dat woord erin.
        private void BewerkOpDubbelklik(Point overlayPunt)
        {
            if (!_doc.IsOpen) return;
            if (EbActief) { EbSelecteerWoord(overlayPunt); return; }
            TextOverlayObject geplaatst = _overlay.SelectedObject as TextOverlayObject;
            if (geplaatst != null) { BewerkGeplaatsteTekst(geplaatst); return; }
            // Any other selected object blocks editing a word under the cursor.
            if (_overlay.SelectedObject != null) return;
            SizeF pm = _doc.PaginaMaat(_paginaNr);
            // Guards the division by the page and overlay width below.
            if (pm.Width <= 0 || _overlay.Width <= 0) return;
            // Overlay pixels are scaled to page units per axis. On a page 612 wide shown 918 px
            // wide, x 459 becomes 306.
            PointF punt = new PointF(overlayPunt.X * pm.Width / _overlay.Width, overlayPunt.Y * pm.Height / _overlay.Height);
            DocumentController.WoordTreffer g = _doc.WoordOp(_paginaNr, punt);
            if (g == null) return; // geen woord onder de cursor - niets te bewerken
            _nieuwTekstPunt = null;
            _bewerkWoord = g;
            MaakBewerkVak();
            MaakBewerkStrip();
            _atLettertype.Visible = false;
            _atDatum.Visible = false;
            // 214 px fits bold, italic, size and colour, since the colour button ends at 182. The
            // font and date buttons stay off this strip.
            _bewerkStrip.Width = 214;
            // De stijlstrip toont de attributen van het woord.
            _atOrigineel = _doc.LeesWoordAttributen(g);
            // Keeps the ValueChanged and CheckedChanged handlers quiet while the strip takes the
            // word's attributes.
            _atVullen = true;
            _atKorpsGewijzigd = false;
            _atVet.Checked = _atOrigineel.Vet;
            _atSchuin.Checked = _atOrigineel.Schuin;
            // NumericUpDown rejects values outside 1..1600, so the size is clamped first. A size
            // that cannot become a decimal is skipped, and the field keeps its previous value.
            try { _atKorps.Value = (decimal)Math.Max((double)_atKorps.Minimum, Math.Min((double)_atKorps.Maximum, _atOrigineel.Korps)); }
            catch (Exception) { }
            _atVullen = false;
            _atKleur.BackColor = Color.FromArgb(_atOrigineel.R, _atOrigineel.G, _atOrigineel.B);
            // Vak over het weergavevak van het woord leggen.
            double sx = (double)_overlay.Width / pm.Width, sy = (double)_overlay.Height / pm.Height;
            RectangleF wvak = g.WeergaveVak;
            // The box starts 3 px above and to the left of the word. It is 40 px wider and 6 px
            // taller than the word, and at least 60 by 18.
            Rectangle rect = new Rectangle(_overlay.Left + (int)(wvak.X * sx) - 3, _overlay.Top + (int)(wvak.Y * sy) - 3,
                Math.Max(60, (int)(wvak.Width * sx) + 40), Math.Max(18, (int)(wvak.Height * sy) + 6));
            // The box font is 72% of the word's height on screen, at least 8 px. A word 25 px tall
            // gives 18 px.
            float px = Math.Max(8f, (float)(wvak.Height * sy) * 0.72f);
            _vakBasisPx = px; _vakBasisKorps = (float)_atOrigineel.Korps;
            // Het lettertype van het vak volgt de hoogte van het woord op het scherm.
            try { _bewerkVak.Font = new Font(Font.FontFamily, px, FontStyle.Regular, GraphicsUnit.Pixel); } catch { }
            _bewerkVak.BorderStyle = BorderStyle.FixedSingle;
            _bewerkVak.BackColor = SystemColors.Window;
            _bewerkVak.ForeColor = SystemColors.WindowText;
            _bewerkVak.Bounds = rect;
            _bewerkVak.Text = g.Tekst;
            _bewerkVak.Visible = true;
            _bewerkVak.BringToFront();
            // De stijlstrip boven het woord, of eronder als daar geen plaats is
            int sy2 = rect.Y - _bewerkStrip.Height - 2;
            // The strip goes above the box. When that would leave fewer than 2 px at the top, it
            // goes 2 px below instead.
            if (sy2 < 2) sy2 = rect.Bottom + 2;
            _bewerkStrip.Location = new Point(Math.Max(2, rect.X), sy2);
            _bewerkStrip.Visible = true;
            _bewerkStrip.BringToFront();
            _bewerkVak.Focus();
            _bewerkVak.SelectAll();
        }

        /// <summary>Een vrije, toe te voegen tekst op het aangewezen punt (overlaycoördinaten).
        /// Eerst wordt een lopend bewerkvak toegepast of gesloten; daarna komen vak plus stijlstrip met de ingestelde tekstopmaak.</summary>
        private void NieuweTekstOp(Point overlayPunt)
        {
            if (!_doc.IsOpen || _overlay.Width < 2 || _overlay.Height < 2) return;
            if (!BewerkenToegestaanVoorOverlay()) return;
            // Any pending new text is applied, or another open edit is closed, before this one
            // opens. Only one edit box is active at a time.
            if (_nieuwTekstPunt.HasValue) NieuweTekstToepassen(); else BewerkSluiten();
            MaakRijkVak();
            MaakBewerkStrip();
            _bewerkWoord = null; _atOrigineel = null;
            _bewerkTekstObj = null;
            Font font = TekstFlyout.LeesTekstFont();
            _nieuwFamilie = font.Name;
            Color kleur = TekstFlyout.LeesTekstKleur();
            // Het aangewezen punt is de voetlijn; het vak begint een klimhoogte hoger.
            int klim = (int)Math.Round((double)TextOverlayObject.Klimhoogte(font, _overlay.PageScale));
            overlayPunt = new Point(overlayPunt.X, Math.Max(0, overlayPunt.Y - klim));
            _nieuwTekstPunt = overlayPunt;
            VulStripVoorTekst(font, kleur);
            ZetBewerkVakOp(overlayPunt, font, kleur, null);
        }

        // Breedte voor het bewerk-/tekstvak: groeit mee met de tekst, met minimum en maximum
        private int BreedteVoorVak(TextBoxBase vak, int overlayX, bool leeg)
        {
            // An empty box is a narrow 14-pixel caret, and the remembered growth is cleared, so
            // typing starts from scratch again.
            if (leeg) { _vakGegroeid = 0; return 14; }
            int nodig = 0;
            try { nodig = vak.GetPositionFromCharIndex(vak.TextLength).X - vak.GetPositionFromCharIndex(0).X; }
            catch (Exception) { /* meting mislukt */ }
            // Wat ruimte achter de tekst, zodat het vak niet bij elk teken hoeft te
            // verbreden; het vak wordt tijdens het bewerken nooit smaller.
            RichTextBox re = vak as RichTextBox;
            float zoom = re != null ? Math.Max(0.05f, re.ZoomFactor) : 1f;
            // The slack is one and a half line heights at the current zoom, never less than 20. A
            // font height of 16 at zoom 1 gives 24.
            int slack = Math.Max(20, (int)(vak.Font.Height * zoom * 1.5f));
            int nodigMetRand = nodig + slack;
            // The width only ever grows during one edit. _vakGegroeid is reset only for an empty
            // box or a new box.
            if (nodigMetRand > _vakGegroeid) _vakGegroeid = nodigMetRand;
            int maxBreedte = _overlay.Width - overlayX - 8;
            int eersteVenster = this.ClientSize.Width - (_overlay.Left + overlayX) - 6;
            // The width is the grown width, at least 40, capped by the free space to the right of
            // both the overlay and the window. That cap is never below 60. A grown width of 100
            // with 300 free gives 100, and a grown width of 500 gives 300.
            return Math.Min(Math.Max(60, Math.Min(maxBreedte, eersteVenster)), Math.Max(40, _vakGegroeid));
        }
        /// <summary>Past de opmaak uit de stijlstrip toe op het open bewerkvak: in het opmaakvak op de
        /// selectie (of op alles), in het woordvak op het hele vak, met een lettergrootte die meeschaalt
        /// met het korps ten opzichte van het oorspronkelijke woord.</summary>
        private void WerkVoorbeeldOpmaakBij()
        {
            if (_atVullen || _bewerkStrip == null || !_bewerkStrip.Visible) return;
            FontStyle stijl = (_atVet.Checked ? FontStyle.Bold : 0) | (_atSchuin.Checked ? FontStyle.Italic : 0);
            if (_rijkVak != null && _rijkVak.Visible)
            {
                // De aangeduide tekst krijgt de nieuwe opmaak, de rest blijft.
                // Witruimte aan het begin en einde van de selectie gaat niet mee.
                float korps = HalvePunten((float)_atKorps.Value);
                // Without a chosen family, the box's own font family is used.
                string famVak = (!String.IsNullOrEmpty(_nieuwFamilie)) ? _nieuwFamilie : _rijkVak.Font.FontFamily.Name;
                Font vakFont;
                try { vakFont = new Font(famVak, korps, stijl); }
                catch (Exception) { return; }
                int selStart = _rijkVak.SelectionStart;
                int selLen = _rijkVak.SelectionLength;
                _vulVak = true;
                try
                {
                    if (selLen == 0 && _rijkVak.TextLength > 0) _rijkVak.SelectAll();
                    else if (selLen > 0)
                    {
                        string t = _rijkVak.Text; int a = selStart, b = selStart + selLen;
                        while (a < b && char.IsWhiteSpace(t[a])) a++;
                        while (b > a && char.IsWhiteSpace(t[b - 1])) b--;
                        // Returning here still runs the finally block, which restores the user's
                        // selection and clears _vulVak. A selection of only whitespace gets no
                        // formatting.
                        if (b <= a) return;
                        _rijkVak.Select(a, b - a);
                    }
                    _rijkVak.SelectionFont = vakFont;
                    _rijkVak.SelectionColor = _atKleur.BackColor;
                }
                finally { _rijkVak.Select(selStart, selLen); _vulVak = false; }
                PasVakMaatAan();
                return;
            }
            if (_bewerkVak == null || !_bewerkVak.Visible) return;
            // Het basislettertype relatief naar het korps herleiden
            float waarde;
            waarde = _vakBasisPx;
            // The screen size scales with the ratio of the new size to the word's original size.
            // 18 px for a 12-point word becomes 27 px at 18 points. The result is held between 8
            // and 400 px.
            if (_vakBasisKorps > 0.01f) waarde = _vakBasisPx * (float)_atKorps.Value / _vakBasisKorps;
            waarde = Math.Max(8f, Math.Min(400f, waarde));
            try { _bewerkVak.Font = new Font(_bewerkVak.Font.FontFamily.Name, waarde, stijl, GraphicsUnit.Pixel); }
            catch (Exception) { }
            _bewerkVak.ForeColor = _atKleur.BackColor;
        }
        /// <summary>Past de hoogte van het opmaakvak aan het grootste korps aan en zet het vak weer op zijn plaats.</summary>
        private void PasVakMaatAan()
        {
            if (_rijkVak == null || !_rijkVak.Visible) return;
            float korps = 0f;
            foreach (TextOverlayObject.Deel d in LeesDelenUitVak())
                if (d.Font != null && d.Font.Size > korps) korps = d.Font.Size;
            if (korps <= 0f) korps = (float)_atKorps.Value;
            int hoogte = Math.Max(20, (int)(korps * _overlay.PageScale) + 8);
            if (_rijkVak.Height != hoogte) _rijkVak.Height = hoogte;
            HerplaatsBewerkVak();
        }
        /// <summary>Zet het tekstvak terug op het tekstpunt en de stijlstrip erboven, of eronder als
        /// daar geen plaats is.</summary>
        private void HerplaatsBewerkVak()
        {
            TextBoxBase vak = ActiefVak;
            if (!_nieuwTekstPunt.HasValue || vak == null) return;
            Point punt = _nieuwTekstPunt.Value;
            int x = _overlay.Left + punt.X, y = _overlay.Top + punt.Y;
            if (vak.Left != x || vak.Top != y) vak.Location = new Point(x, y);
            if (_bewerkStrip != null && _bewerkStrip.Visible)
            {
                int sy = y - _bewerkStrip.Height - 2;
                if (sy < 2) sy = vak.Bottom + 2;
                // The strip's left edge stays at least 2 px from the left and keeps 4 px free on
                // the right of the client area.
                int sx = Math.Max(2, Math.Min(x, this.ClientSize.Width - _bewerkStrip.Width - 4));
                Point sp = new Point(sx, sy);
                if (_bewerkStrip.Location != sp) _bewerkStrip.Location = sp;
            }
            PlaatsEigenCursor();
        }
        /// <summary>Werk de breedte en stand van het tekstvak bij na een wijziging van de inhoud:
        /// leeg -> smal zonder stijlstrip, met tekst -> breder mee met stijlstrip.</summary>
        private void WerkLegeStandBij()
        {
            TextBoxBase vak = ActiefVak;
            if (!_nieuwTekstPunt.HasValue || vak == null) return;
            bool leeg = vak.Text.Length == 0;
            if (_bewerkStrip != null)
            {
                _bewerkStrip.Visible = !leeg;
                if (!leeg) _bewerkStrip.BringToFront();
            }
            int breedte = BreedteVoorVak(vak, vak.Left - _overlay.Left, leeg);
            if (vak.Width != breedte) vak.Width = breedte;
            HerplaatsBewerkVak();
            // The custom cursor is shown only for an empty rich-text box.
            ZetEigenCursor(leeg && object.ReferenceEquals(vak, _rijkVak));
        }

        /// <summary>Zet een volledig ingesteld object klaar; de volgende klik op de overlay plaatst het, gecentreerd op dat punt.
        /// <paramref name="verhoudingVanPagina"/> is de afmeting van het object als deel van de paginabreedte/-hoogte (0..1).</summary>
        public void ZetObjectKlaar(PdfOverlayObject obj, SizeF verhoudingVanPagina)
        { _wachtendObject = obj; _wachtendeMaat = verhoudingVanPagina; }

        /// <summary>Staat er een object klaar om geplaatst te worden.</summary>
        internal bool ObjectWacht { get { return _wachtendObject != null; } }

        /// <summary>Vergeet het klaargezette object; de volgende klik werkt weer gewoon.</summary>
        internal void VergeetWachtendObject() { _wachtendObject = null; }

        /// <summary>Plaatst het klaargezette object, gecentreerd op het aangewezen punt (overlaycoördinaten).</summary>
        private void PlaatsWachtendObjectOp(Point overlayPunt)
        {
            // The waiting object is cleared before any check, so a click on a too-small overlay
            // also discards it.
            PdfOverlayObject obj = _wachtendObject; _wachtendObject = null;
            if (obj == null || _overlay.Width < 2 || _overlay.Height < 2) return;
            float w = Math.Min(0.95f, Math.Max(0.02f, _wachtendeMaat.Width));
            float h = Math.Min(0.95f, Math.Max(0.01f, _wachtendeMaat.Height));
            // The click becomes the centre. Half the normalised size is subtracted from the
            // click's fraction of the overlay, so a click at 400 of 800 with width 0.2 gives a
            // left of 0.4. The size is first held between 0.02 and 0.95 wide and 0.01 and 0.95
            // high.
            PlaatsObjectOp(obj, new SizeF(w, h), new PointF(overlayPunt.X / (float)_overlay.Width - w / 2f, overlayPunt.Y / (float)_overlay.Height - h / 2f));
            if (obj is SymbolOverlayObject)
                try { Telemetry.SymboolGeplaatst(); } catch (Exception) { }
        }

        // Kopiëren en plakken: het geselecteerde object als zelfstandige kopie bewaren en later op de pagina in beeld plaatsen.

        /// <summary>Neem het geselecteerde object als kopie op in de kopie buffer.</summary>
        internal bool KopieerSelectie()
        {
            PdfOverlayObject obj = _overlay.SelectedObject;
            if (obj == null) return false;
            // The buffer holds its own copy, taken at copy time, not the selected object.
            PdfOverlayObject k = obj.Kopie();
            if (k == null) return false;
            _kopieerBuffer = k;
            return true;
        }

        // Plakt een kopie van de bufferinhoud op de pagina in beeld, iets verschoven ten opzichte van het origineel.
        internal bool PlakKopie()
        {
            if (_kopieerBuffer == null || !_doc.IsOpen) return false;
            PdfOverlayObject k = _kopieerBuffer.Kopie();
            if (k == null) return false;
            WisselOverlayNaarPagina();
            k.PageNumber = _doc.HuidigePagina;
            RectangleF bounds = k.NormalizedBounds;
            SizeF pm = _doc.PaginaMaat(_paginaNr);
            // The offset is 8 page units expressed as a fraction: on a page 600 wide that is about
            // 0.0133. Pages of size 1 or less use 0.01.
            float dx = pm.Width > 1 ? 8f / pm.Width : 0.01f, dy = pm.Height > 1 ? 8f / pm.Height : 0.01f;
            // The offset is clamped so the right and bottom edges never pass 1.
            k.NormalizedBounds = new RectangleF(Math.Min(1 - bounds.Width, bounds.X + dx), Math.Min(1 - bounds.Height, bounds.Y + dy), bounds.Width, bounds.Height);
            _overlay.AddObject(k);
            _doc.OverlaysGewijzigd();
            _overlay.Focus();
            _kopieerBuffer = k.Kopie(); // de volgende plakronde verschuift weer een stukje verder
            return true;
        }

        /// <summary>Ligt er op dit punt (overlaycoördinaten) een woord van de pagina?</summary>
        private bool StaatErEenWoord(Point overlayPunt)
        {
            try
            {
                SizeF pm = _doc.PaginaMaat(_paginaNr);
                if (pm.Width <= 0 || _overlay.Width <= 0) return false;
                PointF punt = new PointF(overlayPunt.X * pm.Width / _overlay.Width, overlayPunt.Y * pm.Height / _overlay.Height);
                return _doc.WoordOp(_paginaNr, punt) != null;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Stijlstrip vullen voor vrije tekst: attributen, lettertypeknop en datumknop verschijnen.</summary>
        private void VulStripVoorTekst(Font font, Color kleur)
        {
            _atVullen = true;
            _atVet.Checked = font.Bold; _atSchuin.Checked = font.Italic;
            try { _atKorps.Value = (decimal)Math.Max((double)_atKorps.Minimum, Math.Min((double)_atKorps.Maximum, font.Size)); } catch (Exception) { }
            _atVullen = false;
            _atKorpsGewijzigd = false;
            _atKleur.BackColor = kleur;
            _atLettertype.Text = _nieuwFamilie;
            _atLettertype.Visible = true; _atDatum.Visible = true;
            // The full width of 384 px reaches past the date button, which ends at 378.
            _bewerkStrip.Width = 384;
        }
        /// <summary>Bewerkvak en stijlstrip op de aangewezen overlaypositie zetten en invoeren.</summary>
        private void ZetBewerkVakOp(Point overlayPunt, Font font, Color kleur, List<TextOverlayObject.Deel> delen)
        {
            // Whether the box counts as empty depends only on the first part.
            bool leeg = delen == null || delen.Count == 0 || String.IsNullOrEmpty(delen[0].Tekst);
            // The box height is the largest size times the page scale plus 8 px, at least 20.
            int hoogte = Math.Max(20, (int)(HoogsteKorps(delen, font) * _overlay.PageScale) + 8);
            _vakGegroeid = 0;
            Rectangle rect = new Rectangle(_overlay.Left + overlayPunt.X, _overlay.Top + overlayPunt.Y,
                leeg ? 14 : 120, hoogte);
            _rijkVak.BackColor = Color.White;
            try { _rijkVak.Font = SchermFont(font); }
            catch (Exception) { }
            _rijkVak.Bounds = rect;
            _vulVak = true;
            _rijkVak.Clear();
            _rijkVak.SelectionStart = 0; _rijkVak.SelectionLength = 0;
            if (!leeg)
                foreach (TextOverlayObject.Deel d in delen)
                {
                    if (String.IsNullOrEmpty(d.Tekst)) continue;
                    _rijkVak.SelectionFont = SchermFont(d.Font != null ? d.Font : font);
                    _rijkVak.SelectionColor = d.Kleur;
                    _rijkVak.AppendText(d.Tekst);
                }
            else { _rijkVak.SelectionFont = SchermFont(font); _rijkVak.SelectionColor = kleur; }
            _vulVak = false;
            // Het vak zoomt mee met de paginaschaal; het korps dat het vak daarna
            // meldt, wordt geijkt tegen het echte korps.
            try
            {
                _rijkVak.ZoomFactor = 1f; // eerst terugzetten, zodat de nieuwe zoom altijd wordt toegepast
                _rijkVak.ZoomFactor = VakZoom();
            }
            catch (Exception) { }
            // Calibration must come after the zoom is set and the text is filled, because the
            // factor is read from the size the box reports for its first character under that
            // zoom.
            IjkVakKorps(HalvePunten(leeg ? font.Size : delen[0].Font.Size));
            rect.Width = BreedteVoorVak(_rijkVak, overlayPunt.X, leeg);
            _rijkVak.Width = rect.Width;
            _rijkVak.Visible = true;
            _rijkVak.BringToFront();
            int sy = rect.Y - _bewerkStrip.Height - 2;
            if (sy < 2) sy = rect.Bottom + 2;
            _bewerkStrip.Location = new Point(Math.Max(2, rect.X), sy);
            _bewerkStrip.Visible = !leeg;
            if (!leeg) _bewerkStrip.BringToFront();
            _rijkVak.Focus();
            ZetEigenCursor(leeg);
        }
        /// <summary>Het grootste korps van de delen; anders dat van het terugvallettertype, of 11.</summary>
        private static float HoogsteKorps(List<TextOverlayObject.Deel> delen, Font terugval)
        {
            float k = 0f;
            if (delen != null) foreach (TextOverlayObject.Deel d in delen) if (d.Font != null && d.Font.Size > k) k = d.Font.Size;
            return k > 0f ? k : (terugval != null ? terugval.Size : 11f);
        }

        /// <summary>Hetzelfde lettertype met het korps afgerond op een halve punt, voor het opmaakvak.</summary>
        private Font SchermFont(Font punten)
        {
            float px = HalvePunten(punten.Size);
            try { return new Font(punten.FontFamily, px, punten.Style); }
            catch (Exception) { return new Font("Microsoft Sans Serif", px); }
        }

        // ---------- Tekstkorps op een halve punt afronden ----------

        /// <summary>Rondt een tekstkorps af op een halve punt, met een minimum van 1.</summary>
        internal static float HalvePunten(float punten)
        {
            // The value is doubled, rounded half away from zero, then halved. 10.25 becomes 20.5,
            // then 21, then 10.5, and 10.2 becomes 10.0. Anything below 1 comes out as 1.
            float r = (float)(Math.Round(punten * 2.0, MidpointRounding.AwayFromZero) / 2.0);
            return Math.Max(1f, r);
        }

        // Het korps dat het vak meldt, terugrekenen naar het echte korps.
        private float UitVakKorps(float gemeld)
        {
            // A factor of 0.05 or less counts as 1, so a failed or missing calibration never
            // divides by a near-zero value. With a factor of 0.75, a reported 9 gives 12.
            float f = _vakMeetFactor > 0.05f ? _vakMeetFactor : 1f;
            return HalvePunten(gemeld / f);
        }

        /// <summary>Bepaalt de verhouding tussen het korps dat het vak voor het eerste teken meldt en het echte korps.</summary>
        private void IjkVakKorps(float echtKorps)
        {
            // The factor is reset first, so an early return or an exception leaves a neutral 1
            // instead of the factor of a previous box.
            _vakMeetFactor = 1.0f;
            if (_rijkVak == null || echtKorps < 0.5f) return;
            _vulVak = true;
            try
            {
                int s0 = _rijkVak.SelectionStart, sl = _rijkVak.SelectionLength;
                if (_rijkVak.TextLength > 0) _rijkVak.Select(0, 1);
                Font f = _rijkVak.SelectionFont;
                if (f != null)
                {
                    float factor = f.Size / echtKorps;
                    // Only ratios between 0.05 and 20 are accepted. Anything else keeps the
                    // neutral 1.
                    if (factor > 0.05f && factor < 20f) _vakMeetFactor = factor;
                }
                _rijkVak.Select(s0, sl);
            }
            catch (Exception) { }
            finally { _vulVak = false; }
        }

        /// <summary>De zoom van het opmaakvak: de paginaschaal maal 72/96, begrensd.</summary>
        private float VakZoom()
        {
            float pagina = _overlay.PageScale > 0.01f ? _overlay.PageScale : 1f;
            // 72 points per inch against 96 pixels per inch. A page scale of 1.5 gives a zoom of
            // 1.125, held between 0.05 and 60.
            return Math.Max(0.05f, Math.Min(60f, pagina * 72f / 96f));
        }
        /// <summary>Leest de tekst van het opmaakvak als delen met elk één lettertype en kleur.</summary>
        private List<TextOverlayObject.Deel> LeesDelenUitVak()
        {
            List<TextOverlayObject.Deel> delen = new List<TextOverlayObject.Deel>();
            if (_rijkVak == null) return delen; // nog geen opmaakvak
            string tekst = _rijkVak.Text ?? "";
            if (tekst.Length == 0) return delen;
            int selStart = _rijkVak.SelectionStart, selLen = _rijkVak.SelectionLength;
            _vulVak = true;
            try
            {
                Font vorig = null; Color vorigKleur = Color.Empty; var buf = new System.Text.StringBuilder();
                for (int i = 0; i < tekst.Length; i++)
                {
                    // Each character is selected on its own, and a new part starts whenever the
                    // family, style, colour or a size difference of 0.01 or more changes. _vulVak
                    // keeps the selection handler from reacting to these temporary selections.
                    _rijkVak.Select(i, 1);
                    Font f = _rijkVak.SelectionFont ?? _rijkVak.Font;
                    Color k = _rijkVak.SelectionColor;
                    bool nieuw = vorig == null || f.FontFamily.Name != vorig.FontFamily.Name || f.Style != vorig.Style
                                 || Math.Abs(f.Size - vorig.Size) >= 0.01f || k.ToArgb() != vorigKleur.ToArgb();
                    if (nieuw && buf.Length > 0) { delen.Add(MaakDeel(buf.ToString(), vorig, vorigKleur)); buf.Length = 0; }
                    vorig = f; vorigKleur = k; buf.Append(tekst[i]);
                }
                if (buf.Length > 0) delen.Add(MaakDeel(buf.ToString(), vorig, vorigKleur));
            }
            finally { _rijkVak.Select(selStart, selLen); _vulVak = false; }
            return delen;
        }

        /// <summary>Maakt een deel met het echte korps in plaats van het korps dat het vak meldt; familie en stijl blijven.</summary>
        private TextOverlayObject.Deel MaakDeel(string tekst, Font schermFont, Color kleur)
        {
            float korps = schermFont != null ? UitVakKorps(schermFont.Size) : (float)_atKorps.Value;
            Font font;
            try { font = new Font(schermFont != null ? schermFont.FontFamily.Name : _nieuwFamilie, korps, schermFont != null ? schermFont.Style : FontStyle.Regular); }
            catch (Exception) { font = new Font("Microsoft Sans Serif", korps); }
            return new TextOverlayObject.Deel { Tekst = tekst, Font = font, Kleur = kleur };
        }
        /// <summary>Neemt de opmaak van de selectie in het opmaakvak over in de stijlstrip; bij een gemengde
        /// selectie die van het eerste teken dat geen witruimte is.</summary>
        private void LeesOpmaakUitSelectie()
        {
            // Niet tijdens het vullen van het vak.
            if (_vulVak || _rijkVak == null || !_rijkVak.Visible) return;
            Font font = _rijkVak.SelectionFont;
            Color kleur = _rijkVak.SelectionColor;
            if (font == null || kleur.IsEmpty)
            {
                // Gemengde selectie: lettertype en kleur van het eerste teken
                // dat geen witruimte is.
                if (_rijkVak.SelectionLength > 0)
                {
                    int begin = _rijkVak.SelectionStart, lengte = _rijkVak.SelectionLength;
                    string t = _rijkVak.Text;
                    int p = begin;
                    while (p < begin + lengte && p < t.Length && char.IsWhiteSpace(t[p])) p++;
                    if (p < begin + lengte && p < t.Length)
                    {
                        _vulVak = true;
                        try
                        {
                            _rijkVak.Select(p, 1);
                            if (font == null) font = _rijkVak.SelectionFont;
                            if (kleur.IsEmpty) kleur = _rijkVak.SelectionColor;
                            _rijkVak.Select(begin, lengte);
                        }
                        finally { _vulVak = false; }
                    }
                }
            }
            _atVullen = true;
            if (font != null)
            {
                _atVet.Checked = font.Bold; _atSchuin.Checked = font.Italic;
                _nieuwFamilie = font.FontFamily.Name;
                if (_atLettertype != null) _atLettertype.Text = _nieuwFamilie;
                // The size the box reports is converted back to the real size and clamped to the
                // field's range.
                try { decimal t = (decimal)UitVakKorps(font.Size); _atKorps.Value = Math.Max(_atKorps.Minimum, Math.Min(_atKorps.Maximum, t)); }
                catch (Exception) { }
            }
            if (!kleur.IsEmpty) _atKleur.BackColor = kleur;
            _atVullen = false;
        }
        /// <summary>Open een geplaatste overlaytekst opnieuw in het opmaakvak, met de lettertypen van de delen;
        /// de stijlstrip toont de opmaak van de tekst als geheel.</summary>
        private void BewerkGeplaatsteTekst(TextOverlayObject obj)
        {
            if (obj == null || obj.Font == null) return;
            if (_overlay.Width < 2 || _overlay.Height < 2) return;
            // Any pending new text is applied, or another open edit is closed, before this one
            // opens. Only one edit box is active at a time.
            if (_nieuwTekstPunt.HasValue) NieuweTekstToepassen(); else BewerkSluiten();
            MaakRijkVak();
            MaakBewerkStrip();
            _bewerkWoord = null; _atOrigineel = null;
            _bewerkTekstObj = obj;
            _nieuwFamilie = obj.Font.Name;
            RectangleF nb = obj.NormalizedBounds;
            // Normalised bounds become overlay pixels. The top-left corner of the text becomes the
            // text point for the box.
            Point punt = new Point((int)(nb.X * _overlay.Width), (int)(nb.Y * _overlay.Height));
            _nieuwTekstPunt = punt;
            VulStripVoorTekst(obj.Font, obj.ForeColor);
            ZetBewerkVakOp(punt, obj.Font, obj.ForeColor, obj.DelenOfGeheel());
            // Everything is selected, so a first change in the strip applies to the whole text.
            _rijkVak.SelectAll();
        }
    }
}
