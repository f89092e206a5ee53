/*
 * Handles the text blocks of a PDF page shown on this scrolling canvas. It places pasted text as a
 * new block at a free spot, and opens existing or new blocks for editing in a hidden TextBox. It
 * also maps mouse positions to caret positions, drags width handles and picks a screen font, and
 * it stores stamp positions in Settings. A click reaches EbOpen through BlokKlik or TekstvakKlaar,
 * and EbOpen fills the shared _eb* state that EbActief tests. Typing then runs EbHerplan, which
 * can post EbVraagVervanging. TextBox indices contain "\r\n" while model indices use "\n" only,
 * and NaarModel and NaarVak convert between the two.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using TalbeNia;
using PDFixer;

namespace PDFixer.Ui2
{
    internal partial class CanvasHost : Panel
    {
        /// <summary>Legt nieuwe tekst als tekstblok op een vrije plek van de zichtbare pagina.
        /// False als het niet kan (geen document, lege tekst, omslag in beeld of gedraaide pagina).</summary>
        internal bool PlaatsTekstblok(string tekst)
        {
            // Whitespace-only text counts as empty, so "  \n " is refused just like null.
            if (!_doc.IsOpen || string.IsNullOrEmpty(tekst) || tekst.Trim().Length == 0)
                return false;
            if (_doc.OmslagInBeeld || _doc.PaginaDraaiing(_paginaNr) != 0)
                return false;
            // When editing is not allowed the method still returns true, so false only ever means
            // the checks above failed.
            if (!BewerkenToegestaan())
                return true;
            // These two calls run before the page is measured and the new block is written.
            EbToepassen();
            WisSelectie();
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            BlokOpmaak o = NieuweBlokOpmaak();
            Font f = TekstFlyout.LeesTekstFont();
            // Line endings are normalised first so Split counts each break once: "a\r\nb" gives
            // two lines, not "a\r" and "b".
            tekst = tekst.Replace("\r\n", "\n").Replace('\r', '\n');
            string[] regels = tekst.Split('\n');
            float breed = 20f;
            // TextRenderer measures in pixels; 72/96 turns them into points, so a 200 px line
            // becomes 150 pt. Empty lines are skipped and the width never drops below 20.
            foreach (string rl in regels)
                if (rl.Length > 0)
                    breed = Math.Max(breed, TextRenderer.MeasureText(rl, f, Size.Empty,
                        TextFormatFlags.NoPadding).Width * 72f / 96f);
            // 4% plus 4 pt slack, capped at the page width minus the two 36 pt margins: 150
            // becomes 160, and on a 595 pt page the cap is 523.
            breed = Math.Min(breed * 1.04f + 4f, maat.Width - 72f);
            // Height allows 1.2 times the font size per line: 3 lines at 12 pt give 43.2 pt.
            float hoog = regels.Length * o.Korps * 1.2f;
            // startpunt: ongeveer waar het zicht is (midden), daarna naar een vrije plek zoeken
            PointF mid = ZichtbaarMidden();
            // The block is centred on the visible midpoint and clamped to the 36 pt margins.
            // Example: mid.X 0.5, width 595, breed 160 gives 297.5 − 80 = 217.5, which lies inside
            // 36..399. Because breed is capped above, the upper bound is never below 36. Height is
            // not capped, so a very tall block ends up at y = 36.
            float x = Math.Max(36f, Math.Min(maat.Width - 36f - breed, mid.X * maat.Width - breed / 2f));
            float y = Math.Max(36f, Math.Min(maat.Height - 36f - hoog, mid.Y * maat.Height - hoog / 2f));
            RectangleF vak = new RectangleF(x, y, breed, hoog);
            // The starting rectangle is then moved down the page until it no longer overlaps
            // existing text or overlay objects.
            vak = VrijePlek(vak, maat);
            bool ok = false;
            string fout = "";
            // ok and fout are captured from the delegate; the w output of ZetBlok is not used.
            MetBehoudVanScroll(delegate
            {
                string w, rf;
                ok = _doc.ZetBlok(_paginaNr, null, vak, tekst, o, out w, out rf);
                fout = rf;
            });
            // On failure the translated message is shown, with ZetBlok's reason on a new line when
            // there is one, and true is still returned.
            if (!ok)
            {
                MessageBox.Show(this, TekstFlyout.Vertaal("ui2_blok_fout", "Dit tekstblok kan hier niet bewerkt worden.") +
                    (string.IsNullOrEmpty(fout) ? "" : Environment.NewLine + fout), "PDFixer",
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return true;
            }
            MarkeerHintGezien();
            // het nieuwe blok zichtbaar en geselecteerd maken
            PointF binnen = new PointF(vak.X + 2f, vak.Y + o.Korps * 0.6f);
            // The lookup is deferred with BeginInvoke. It checks again that the control and the
            // document still exist, because either may have gone by the time it runs.
            BeginInvoke((Action)(delegate
            {
                if (IsDisposed || !_doc.IsOpen)
                    return;
                DocumentController.BlokTreffer nieuw = _doc.BlokOp(_paginaNr, binnen);
                if (nieuw == null)
                    return;
                _blokZicht = true;
                WisSelectie();
                // Selecting every line of the new block makes it visibly highlighted.
                _selRegels.AddRange(nieuw.Regels);
                Invalidate();
            }));
            return true;
        }

        /// <summary>Zoekt voor een nieuw tekstvak een plek waar nog niets staat. Schuift omlaag;
        /// onderaan de pagina verder vanaf boven.</summary>
        private RectangleF VrijePlek(RectangleF vak, SizeF maat)
        {
            // Occupied areas come from the page's text lines, widened 1 pt sideways and 2 pt
            // vertically. Overlay objects are added by turning their 0–1 bounds into page points.
            List<RectangleF> bezet = new List<RectangleF>();
            foreach (DocumentController.RegelTreffer rt in _doc.Tekstregels(_paginaNr))
                bezet.Add(RectangleF.Inflate(rt.WeergaveVak, 1f, 2f));
            foreach (PdfOverlayObject ob in _overlay.GetObjects())
            {
                RectangleF nb = ob.NormalizedBounds;
                bezet.Add(new RectangleF(nb.X * maat.Width, nb.Y * maat.Height,
                    nb.Width * maat.Width, nb.Height * maat.Height));
            }
            // Each attempt moves one block height plus 4 pt, at least 16 pt: a 43.2 pt block steps
            // 47.2 pt.
            float stap = Math.Max(vak.Height, 12f) + 4f;
            float top = 36f, onder = maat.Height - 36f;
            RectangleF kandidaat = vak;
            // At most 80 positions are tried; the first one that touches no occupied rectangle
            // wins.
            for (int poging = 0; poging < 80; poging++)
            {
                bool vrij = true;
                foreach (RectangleF b in bezet)
                    if (b.IntersectsWith(kandidaat)) { vrij = false; break; }
                if (vrij) return kandidaat;
                // Past the bottom margin the candidate wraps to y = 36 and keeps stepping down
                // from there.
                kandidaat.Y += stap;
                if (kandidaat.Bottom > onder)
                    kandidaat.Y = top;        // onderaan de pagina: opnieuw bovenaan proberen
                // Once the candidate is back within half a step of the start after wrapping, every
                // row has been tried and the search stops.
                if (Math.Abs(kandidaat.Y - vak.Y) < stap / 2f && poging > 0)
                    break;                     // rondom vol: niet blijven proberen
            }
            // If no free spot is found, the original rectangle is returned unchanged, even if it
            // overlaps.
            return vak;                        // eerste plek, ook als die wat overlapt
        }

        /// <summary>Het midden van wat zichtbaar is van de pagina, als verhouding 0-1.</summary>
        private PointF ZichtbaarMidden()
        {
            // A page rectangle under 2 px means no layout yet, so the page centre is used.
            if (_paginaVak.Width < 2 || _paginaVak.Height < 2)
                return new PointF(0.5f, 0.5f);
            // AutoScrollPosition is negative when scrolled, so negating it gives the visible
            // client area in content coordinates, the same space as _paginaVak.
            Rectangle zicht = new Rectangle(-AutoScrollPosition.X, -AutoScrollPosition.Y, ClientSize.Width, ClientSize.Height);
            Rectangle zichtG = Rectangle.Intersect(_paginaVak, zicht);
            // Less than 8 px of the page in view also falls back to the centre.
            if (zichtG.Width < 8 || zichtG.Height < 8)
                return new PointF(0.5f, 0.5f);
            // Example: page at X 0, 800 px wide, visible from 0 to 400 px: (0 + 200 − 0) / 800 =
            // 0.25.
            return new PointF(
                (zichtG.X + zichtG.Width / 2f - _paginaVak.X) / _paginaVak.Width,
                (zichtG.Y + zichtG.Height / 2f - _paginaVak.Y) / _paginaVak.Height);
        }

        /// <summary>Logo/handtekening-stempel: de onthouden plek en draaiing toepassen, als die
        /// op de pagina passen.</summary>
        private bool ZetOnthoudenStempelPlek(PdfOverlayObject obj, ref float b, ref float h)
        {
            ImageOverlayObject io = obj as ImageOverlayObject;
            // Only image overlays with a stamp id have a remembered spot.
            if (io == null || string.IsNullOrEmpty(io.StampId))
                return false;
            if (_paginaVak.Width < 2 || _paginaVak.Height < 2)
                return false;
            RectangleF bewaard;
            // The remembered rectangle is read from the "StampPos" setting keyed by stamp id; a
            // missing or unparsable value ends here with false.
            if (!Form1.TryParseNormRect(Settings.Get("StampPos", io.StampId, ""), out bewaard))
                return false;
            int rot;
            // A failed parse leaves rot at 0, so no rotation is applied.
            int.TryParse(Settings.Get("StampRot", io.StampId, "0"), out rot);
            // The angle is normalised to 0..359 and turned into quarter turns: −90 becomes 270, so
            // three turns. The turns are applied before the size check below, so they stay on the
            // object even when the method later returns false.
            for (int i = 0; i < (rot % 360 + 360) % 360 / 90; i++)
                io.Roteer90();                // het stempel staat onthouden zoals het was afgedrukt
            // An unknown aspect ratio (0 or less) is treated as 4 : 1.
            float ratio = io.AspectRatio > 0 ? io.AspectRatio : 4f;
            float bNorm = bewaard.Width;
            // Only the saved width is reused; the height follows from the aspect ratio on this
            // page. Example: width 0.2, page 600×800 px, ratio 4 gives 0.2 × 600 / 4 / 800 =
            // 0.0375.
            float hNorm = bNorm * _paginaVak.Width / ratio / _paginaVak.Height;
            // Sizes that are zero or wider or taller than 98% of the page are rejected, and b and
            // h then stay untouched.
            if (bNorm <= 0f || bNorm > 0.98f || hNorm <= 0f || hNorm > 0.98f)
                return false;
            b = bNorm;
            h = hNorm;
            // The saved position is clamped so the whole stamp stays within the 0..1 page.
            obj.NormalizedBounds = new RectangleF(
                Math.Max(0f, Math.Min(1f - bNorm, bewaard.X)),
                Math.Max(0f, Math.Min(1f - hNorm, bewaard.Y)),
                bNorm, hNorm);
            return true;
        }

        /// <summary>Onthoudt de plek (en draaiing) van een afgedrukt stempel, voor een volgend bestand.</summary>
        private static void OnthoudStempel(PdfOverlayObject obj)
        {
            ImageOverlayObject io = obj as ImageOverlayObject;
            if (io == null || string.IsNullOrEmpty(io.StampId))
                return;
            // Errors from Settings are swallowed, so storing a stamp spot can never interrupt the
            // caller.
            try
            {
                // Both values are written under the stamp id; ZetOnthoudenStempelPlek reads them
                // back later.
                Settings.Set("StampPos", io.StampId, Form1.NormRectToString(io.NormalizedBounds));
                Settings.Set("StampRot", io.StampId, io.Draaiing.ToString());
            }
            catch { }
        }

        /// <summary>Er is een tekstblok in bewerking.</summary>
        internal bool EbActief => _ebStijl != null;
        /// <summary>
        /// Blocks are only shown as visible when the flag is set and no block is being edited.
        /// </summary>
        internal bool BlokkenZichtbaar => _blokZicht && !EbActief;

        private void KlikNaastPagina(MouseEventArgs e)
        {
            // Only a left click with a document open counts, and nothing happens while _verplaats
            // is set.
            if (e.Button != MouseButtons.Left || !_doc.IsOpen || _verplaats != null)
                return;
            // Client coordinates are shifted by the scroll offset into the same content space as
            // _hintVak and _omslagVak.
            Point pv = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
            // Clicks on the hint or on the cover area are left to those elements.
            if (!_hintVak.IsEmpty && _hintVak.Contains(pv))
                return;
            if (!_omslagVak.IsEmpty && _omslagVak.Contains(pv))
                return;
            EbToepassen();
            WisSelectie();
            _overlay.Deselect();
            // Ends block mode: the selection, any overlay selection and the block frames are all
            // cleared.
            _blokZicht = false;
            Invalidate();
        }

        /// <summary>Gewoon kijken: bewerking afsluiten en blokken verbergen.</summary>
        internal void VerbergBlokken()
        {
            EbToepassen();
            _blokZicht = false;
            _overlay.RustCursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>Klik op de pagina: blokken tonen en het aangeklikte tekstblok openen voor
        /// bewerking, met de cursor op de klikplaats.</summary>
        private bool BlokKlik(Point overlayPunt)
        {
            if (!_doc.IsOpen)
                return false;
            // Rotated pages are refused with false, so the caller can treat the click some other
            // way.
            if (_doc.PaginaDraaiing(_paginaNr) != 0)
                return false;
            // This first lookup only decides whether a block lay under the point before
            // EbToepassen ran. The block that is actually opened comes from a fresh lookup
            // afterwards.
            DocumentController.BlokTreffer blok = _doc.BlokOp(_paginaNr, OverlayNaarWeergave(overlayPunt));
            EbToepassen();
            _blokZicht = true;
            if (blok != null)
            {
                blok = _doc.BlokOp(_paginaNr, OverlayNaarWeergave(overlayPunt));
                if (blok != null)
                    EbOpen(blok, RectangleF.Empty, overlayPunt);
            }
            Invalidate();
            // True whenever the document is open and the page unrotated, even if no block was hit;
            // blocks are then still shown.
            return true;
        }

        /// <summary>De volgende sleep (of klik) legt een nieuw tekstvak.</summary>
        internal void StartTekstvak()
        {
            if (!_doc.IsOpen)
                return;
            EbToepassen();
            WisSelectie();
            // The mode lasts until TekstvakStop, which TekstvakKlaar calls first thing.
            _tekstvakModus = true;
            _overlay.RustCursor = Cursors.Cross;
            Invalidate();
        }

        internal bool TekstvakModusActief => _tekstvakModus;

        internal void TekstvakStop()
        {
            // Resets the drag rectangle and frame along with the mode, so no half-drawn rectangle
            // remains.
            _tekstvakModus = false;
            _selectieStart = null;
            _selectieVak = RectangleF.Empty;
            _objKader = RectangleF.Empty;
            _overlay.RustCursor = Cursors.Default;
            Invalidate();
        }

        /// <summary>Het tekstvak is gesleept (of geklikt): een leeg blok openen op die plek.
        /// Een klik geeft een regel vanaf het klikpunt; een te klein sleepvak doet niets.</summary>
        private void TekstvakKlaar(RectangleF vak, Point overlayPunt)
        {
            // The mode ends before any other check, so a refused or too small drag still leaves
            // text-box mode.
            TekstvakStop();
            // On a rotated page no box is opened; the point is passed to NieuweTekstOp instead.
            if (_doc.PaginaDraaiing(_paginaNr) != 0)
            {
                NieuweTekstOp(overlayPunt);
                return;
            }
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            // A drag under 3 pt in either direction counts as a click and gives a single line box.
            // Example: click (100, 200), 12 pt font: x 100..350, y 188.96..203.6. The right edge
            // is capped at page width − 36 but kept at least 40 pt past the click.
            if (vak.Width < 3f || vak.Height < 3f)
            {
                PointF p = OverlayNaarWeergave(overlayPunt);
                float korps = TekstFlyout.LeesTekstFont().SizeInPoints;
                float rechts = Math.Max(p.X + 40f, Math.Min(p.X + 250f, maat.Width - 36f));
                vak = RectangleF.FromLTRB(p.X, p.Y - korps * 0.92f, rechts, p.Y + korps * 0.3f);
            }
            else if (vak.Width < 20f || vak.Height < 8f)
            {
                return;
            }
            _blokZicht = true;
            // With no block, EbOpen prepares an empty block inside the rectangle, with the caret
            // at the end.
            EbOpen(null, vak, null);
        }

        /// <summary>Opmaak voor een nieuw blok uit het gekozen tekstlettertype en de tekstkleur.</summary>
        internal static BlokOpmaak NieuweBlokOpmaak()
        {
            Font f = TekstFlyout.LeesTekstFont();
            Color k = TekstFlyout.LeesTekstKleur();
            // The font size is at least 4 pt, so a tiny font setting still produces a usable
            // block.
            return new BlokOpmaak { Familie = f.Name, Korps = Math.Max(4f, f.SizeInPoints), R = k.R, G = k.G, B = k.B };
        }

        /// <summary>Opent een bestaand blok (of een nieuw vak) voor bewerking in een verborgen tekstvakje.</summary>
        private void EbOpen(DocumentController.BlokTreffer blok, RectangleF nieuwVak, Point? klik)
        {
            if (!BewerkenToegestaan())
                return;
            Bitmap achter;
            // BereidBlokVoor returns the block style plus a background bitmap. A null style means
            // refusal, and the bitmap, if any, is then disposed here because it will not be kept.
            BlokStijl stijl = _doc.BereidBlokVoor(_paginaNr, blok, nieuwVak, out achter);
            if (stijl == null)
            {
                if (achter != null)
                    achter.Dispose();
                // An empty reason closes silently. The reason "ocr" gets a specific message about
                // scan text layers, and any other reason is appended to the general message.
                string reden = _doc.LaatsteWeigering ?? "";
                if (reden.Length > 0)
                {
                    string melding = reden == "ocr"
                        ? TekstFlyout.Vertaal("ui2_edit_ocr", "Dit is de onzichtbare tekstlaag van een scan; het beeld verandert niet mee. Gebruik Verberg tekst en Tekst toevoegen.")
                        : TekstFlyout.Vertaal("ui2_blok_fout", "Dit tekstblok kan hier niet bewerkt worden.") + Environment.NewLine + reden;
                    MessageBox.Show(this, melding, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                return;
            }
            _ebBlok = blok;
            _ebVak = nieuwVak;
            _ebStijl = stijl;
            // The previous session's background bitmap is disposed before the new one takes its
            // place.
            if (_ebAchter != null)
                _ebAchter.Dispose();
            _ebAchter = achter;
            // For a new box the original text is empty, so any typed text counts as a change.
            _ebOrigineel = blok != null ? blok.Tekst : "";
            _ebVervangingAkkoord = false;
            // The last good text is stored in TextBox form ("\r\n") with the caret at its end;
            // EbVraagVervanging restores both.
            _ebGoedeTekst = _ebOrigineel.Replace("\n", "\r\n");
            _ebGoedeCursor = _ebGoedeTekst.Length;
            _ebAlOverlap = null;
            // The margins at opening are kept separately, because width dragging changes
            // _ebStijl.Links and Rechts directly.
            _ebOrigLinks = stijl.Links;
            _ebOrigRechts = stijl.Rechts;
            _ebGreep = 0;
            KiesSchermFont(stijl);
            // The TextBox is created once and then reused. Its 1×1 host panel clips it out of
            // sight, while it still takes focus and keystrokes. The canvas draws the text itself.
            if (_ebVakje == null)
            {
                _ebHouder = new Panel { Size = new Size(1, 1) };
                _ebVakje = new TextBox
                {
                    Multiline = true,
                    AcceptsReturn = true,
                    WordWrap = false,
                    Location = new Point(0, 0),
                    Size = new Size(300, 30)
                };
                _ebHouder.Controls.Add(_ebVakje);
                Controls.Add(_ebHouder);
                // Every edit reflows the block and shows the caret at once instead of waiting for
                // the blink.
                _ebVakje.TextChanged += (s, e) =>
                {
                    EbHerplan();
                    _ebCursorAan = true;
                    Invalidate();
                };
                _ebVakje.KeyDown += EbToets;
                _ebVakje.KeyUp += (s, e) =>
                {
                    _ebCursorAan = true;
                    Invalidate();
                };
                _ebVakje.MouseUp += (s, e) => Invalidate();
                // Blink timer: every 530 ms the caret flag flips and the canvas repaints.
                _ebKnipper = new System.Windows.Forms.Timer { Interval = 530 };
                _ebKnipper.Tick += (s, e) =>
                {
                    _ebCursorAan = !_ebCursorAan;
                    Invalidate();
                };
            }
            _ebHouder.Location = new Point(_overlay.Left + 2, _overlay.Top + 2);
            _ebHouder.SendToBack();
            // A multiline TextBox needs "\r\n" to show line breaks, so the model's "\n" is
            // converted.
            _ebVakje.Text = _ebOrigineel.Replace("\n", "\r\n");
            int cursor = _ebVakje.TextLength;
            // A click position is turned into a model index and then into a TextBox index, because
            // the two differ by one "\r" per earlier line.
            if (klik.HasValue)
                cursor = NaarVak(EbIndexOp(OverlayNaarWeergave(klik.Value)));
            _ebVakje.Select(cursor, 0);
            // −1 means no shift-selection anchor yet; EbMuisOmlaag sets it on the first click.
            _ebAnker = -1;
            _ebVakje.Focus();
            _ebKnipper.Start();
            // Lines that already overlap the block when editing starts are remembered as a set.
            _ebAlOverlap = new HashSet<DocumentController.RegelTreffer>(EbOverlapRegels());
            _overlay.RustCursor = Cursors.IBeam;
            Invalidate();
        }

        /// <summary>Na elke tekstwijziging het blok opnieuw indelen; vraagt zo nodig om vervanging
        /// van het lettertype.</summary>
        private void EbHerplan()
        {
            // _ebHerplanBezig stops this from running again while EbVraagVervanging puts the old
            // text back, since that fires TextChanged.
            if (!EbActief || _ebStijl.Herplan == null || _ebHerplanBezig)
                return;
            string tekst = EbTekst;
            // A true result from Herplan means the style changed, so the screen font is chosen
            // again.
            if (_ebStijl.Herplan(tekst))
                KiesSchermFont(_ebStijl);
            // With no replacement font involved, or once it has been accepted, the current text
            // and caret become the new last good state.
            if (_ebStijl.Vervanging == null || _ebVervangingAkkoord)
            {
                _ebGoedeTekst = _ebVakje.Text;
                _ebGoedeCursor = _ebVakje.SelectionStart;
                return;
            }
            // Text back at the original needs no question.
            if (tekst == _ebOrigineel)
                return;
            // The question is posted with BeginInvoke, so the dialog opens after the TextChanged
            // handler has finished.
            BeginInvoke(new Action(EbVraagVervanging));
        }

        /// <summary>Vraagt of het blok in het vervangende lettertype mag; bij nee de laatste goede tekst terug.</summary>
        private void EbVraagVervanging()
        {
            // Several posted calls can be queued; after a yes, or after the edit has ended, the
            // later ones return here.
            if (!EbActief || _ebStijl.Vervanging == null || _ebVervangingAkkoord)
                return;
            string familie = SchermFamilie(_ebStijl.Familie);
            DialogResult antwoord = MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_blok_vervang_vraag",
                "Het lettertype {0} staat niet op deze computer (of mag niet worden ingesloten), en heeft niet alle tekens die je typt. Om ze te kunnen zetten, komt het hele blok in {1}.\n\nDoorgaan in {1}?"),
                familie, _ebStijl.Vervanging), "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // The edit may have ended while the dialog was open, so the state is checked again
            // before it is used.
            if (!EbActief)
                return;
            if (antwoord == DialogResult.Yes)
            {
                _ebVervangingAkkoord = true;
            }
            else
            {
                // On "no", the last good text and caret are put back. The flag makes the
                // TextChanged handler skip EbHerplan, so Herplan is called here directly.
                _ebHerplanBezig = true;
                try
                {
                    _ebVakje.Text = _ebGoedeTekst;
                    // The saved caret is clamped in case it lies past the restored text.
                    _ebVakje.Select(Math.Min(_ebGoedeCursor, _ebVakje.TextLength), 0);
                    if (_ebStijl.Herplan(EbTekst))
                        KiesSchermFont(_ebStijl);
                }
                finally
                {
                    _ebHerplanBezig = false;
                }
            }
            _ebVakje.Focus();
            _ebCursorAan = true;
            Invalidate();
        }

        private double EbMeet(string s)
        {
            return _ebStijl.Meet(s);
        }

        /// <summary>Kiest het schermlettertype voor het bewerkte blok: het ingesloten fontbestand
        /// als dat er is, anders een passende systeemfamilie; daarbij de best beschikbare stijl.</summary>
        private void KiesSchermFont(BlokStijl s)
        {
            _ebFamilie = null;
            // Font file name, standard name and family are joined in lower case so that style
            // words can be found anywhere in them.
            string naam = ((s.FontBestand != null ? Path.GetFileNameWithoutExtension(s.FontBestand) : "") + " " +
                s.StandaardNaam + " " + s.Familie).ToLowerInvariant();
            // && binds tighter than ||: "bold" anywhere counts, while "bd" counts only when there
            // is a font file, as in a file name like "arialbd".
            bool vet = naam.Contains("bold") || naam.Contains("bd") && s.FontBestand != null;
            bool cursief = naam.Contains("italic") || naam.Contains("oblique");
            if (!string.IsNullOrEmpty(s.FontBestand))
            {
                try
                {
                    // The lock guards the cache. Each PrivateFontCollection is kept in the list so
                    // that it stays referenced while its family is in use.
                    lock (_ebVerzamelingen)
                    {
                        FontFamily fam;
                        if (!_ebFontCache.TryGetValue(s.FontBestand, out fam))
                        {
                            PrivateFontCollection pfc = new PrivateFontCollection();
                            pfc.AddFontFile(s.FontBestand);
                            // A file with no families caches null, so it is not loaded again and
                            // the system font fallback below is used.
                            fam = pfc.Families.Length != 0 ? pfc.Families[0] : null;
                            _ebVerzamelingen.Add(pfc);
                            _ebFontCache[s.FontBestand] = fam;
                        }
                        _ebFamilie = fam;
                    }
                }
                catch
                {
                    _ebFamilie = null;
                }
            }
            if (_ebFamilie == null)
            {
                string basis = s.StandaardNaam.Length > 0 ? s.StandaardNaam : s.Familie;
                // Times and Courier names map to Times New Roman and Courier New; other names go
                // through SchermFamilie.
                string scherm = basis.StartsWith("Times", StringComparison.OrdinalIgnoreCase) ? "Times New Roman"
                    : basis.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? "Courier New"
                    : SchermFamilie(basis);
                try
                {
                    // new FontFamily throws when the family is not installed, and the generic sans
                    // serif family is used instead.
                    _ebFamilie = new FontFamily(scherm);
                }
                catch
                {
                    _ebFamilie = FontFamily.GenericSansSerif;
                }
            }
            // Styles are tried in the order shown. Without a style hint, regular comes first, with
            // bold and italic as fallbacks for families that lack a regular face.
            FontStyle[] kandidaten = vet && cursief ? new[] { FontStyle.Bold | FontStyle.Italic, FontStyle.Bold, FontStyle.Regular }
                : vet ? new[] { FontStyle.Bold, FontStyle.Regular }
                : cursief ? new[] { FontStyle.Italic, FontStyle.Regular }
                : new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic };
            // Regular remains the choice if the family offers none of the candidates.
            _ebStijlFont = FontStyle.Regular;
            foreach (FontStyle fs in kandidaten)
            {
                if (_ebFamilie.IsStyleAvailable(fs))
                {
                    _ebStijlFont = fs;
                    return;
                }
            }
        }

        /// <summary>Maakt van een PDF-fontnaam een schermfamilie: zonder subsetvoorvoegsel,
        /// stijlachtervoegsel en "MT"; Helvetica wordt Arial.</summary>
        private static string SchermFamilie(string pdfNaam)
        {
            // Example: "ABCDEF+Helvetica-Bold" becomes "Helvetica-Bold", then "Helvetica", then
            // "Arial".
            string naam = pdfNaam ?? "";
            int plus = naam.IndexOf('+');
            // A '+' at the very end is left alone.
            if (plus >= 0 && plus + 1 < naam.Length)
                naam = naam.Substring(plus + 1);
            int streep = naam.IndexOfAny(new[] { '-', ',' });
            // Only a '-' or ',' after the first character cuts the name, so a leading dash is
            // kept.
            if (streep > 0)
                naam = naam.Substring(0, streep);
            if (naam.EndsWith("MT"))
                naam = naam.Substring(0, naam.Length - 2);
            if (naam.Equals("Helvetica", StringComparison.OrdinalIgnoreCase))
                naam = "Arial";
            // An empty result falls back to Arial.
            if (naam.Length <= 0)
                return "Arial";
            return naam;
        }

        /// <summary>De tekst in het vakje met alleen "\n" als regeleinde (modelposities).</summary>
        private string EbTekst
        {
            get
            {
                // Without a TextBox, no edit has ever been opened and the text is empty.
                if (_ebVakje != null)
                    return _ebVakje.Text.Replace("\r\n", "\n");
                return "";
            }
        }

        /// <summary>Positie in het vakje naar positie in het model (zonder "\r").</summary>
        private int NaarModel(int vakIndex)
        {
            // Counts the characters other than "\r" before vakIndex: in "ab\r\ncd", index 4 gives
            // 3.
            string t = _ebVakje.Text;
            int model = 0;
            for (int i = 0; i < vakIndex && i < t.Length; i++)
                if (t[i] != '\r')
                    model++;
            return model;
        }

        /// <summary>Positie in het model naar positie in het vakje.</summary>
        private int NaarVak(int model)
        {
            // Inverse of NaarModel: in "ab\r\ncd", model 3 stops after the "\n" at index 4. A
            // model position past the end gives the text length.
            string t = _ebVakje.Text;
            int teller = 0;
            int i = 0;
            for (; i < t.Length && teller < model; i++)
                if (t[i] != '\r')
                    teller++;
            return i;
        }

        private List<BlokRegel> EbRegels()
        {
            // Wraps the current model text into lines of the style's width, measured with the
            // style's own function.
            return Zetwerk.Indeling(EbTekst, _ebStijl.Breedte, _ebStijl.Meet);
        }

        /// <summary>De regel waarin modelpositie i valt.</summary>
        private int RegelVan(List<BlokRegel> regels, int i)
        {
            for (int r = 0; r < regels.Count; r++)
            {
                int volgende = r + 1 < regels.Count ? regels[r + 1].Start : int.MaxValue;
                if (i < volgende)
                    return r;
            }
            return Math.Max(0, regels.Count - 1);
        }

        /// <summary>X (PDF-punten) van modelpositie i binnen een regel.</summary>
        private double XVan(string tekst, BlokRegel regel, int i)
        {
            // i is clamped between the line start and the text length. The result is the left
            // margin plus the measured width of the text from the line start up to i.
            int eind = Math.Max(regel.Start, Math.Min(i, tekst.Length));
            return _ebStijl.Links + (eind > regel.Start ? EbMeet(tekst.Substring(regel.Start, eind - regel.Start)) : 0d);
        }

        /// <summary>De modelpositie die het dichtst bij een punt (weergavepunten) ligt.</summary>
        private int EbIndexOp(PointF p)
        {
            string t = EbTekst;
            List<BlokRegel> regels = EbRegels();
            // View points grow downward and PDF points upward, so y is flipped using the page
            // height.
            double yPdf = _doc.PaginaMaat(_paginaNr).Height - (double)p.Y;
            int r = (int)Math.Round((_ebStijl.EersteBasis - yPdf + _ebStijl.Korps * 0.3) / _ebStijl.Afstand);
            r = Math.Max(0, Math.Min(regels.Count - 1, r));
            BlokRegel regel = regels[r];
            int beste = regel.Start;
            double afstand = double.MaxValue;
            // The search runs up to one before the next line's start, to cover a break character.
            // On the last line it runs to the end of the text.
            int eind = r + 1 < regels.Count ? Math.Max(regel.Eind, regels[r + 1].Start - 1) : t.Length;
            // Every caret position on the line is measured, and the one closest in x wins; on a
            // tie the earlier one stays.
            for (int k = regel.Start; k <= Math.Min(eind, t.Length); k++)
            {
                double d = Math.Abs(XVan(t, regel, k) - p.X);
                if (d < afstand)
                {
                    afstand = d;
                    beste = k;
                }
            }
            return beste;
        }

        /// <summary>Linkermuis tijdens bewerken: een greep begint de breedte te slepen, de rand of
        /// verplaatsgreep begint het blok te slepen, in de tekst komt de cursor op de klikplaats
        /// (shift+klik breidt de selectie uit).</summary>
        private bool EbMuisOmlaag(Point overlayPunt)
        {
            if (!EbActief)
                return false;
            PointF p = OverlayNaarWeergave(overlayPunt);
            // 0 means no handle, −1 the left handle and 1 the right one.
            int grip = EbGreepOp(p);
            if (grip != 0)
            {
                _ebGreep = grip;
                _ebGreepStartX = p.X;
                // The starting edge and mouse x are stored so that the drag offset is added to the
                // edge and not to the moving value.
                _ebGreepRand = grip < 0 ? _ebStijl.Links : EbRechts();
                _ebGreepBewogen = false;
                _ebSleep = true;
                _ebVakje.Focus();
                return true;
            }
            if (EbOpRand(p) || EbVerplaatsGreep().Contains(p))
            {
                RectangleF geb = EbGebied();
                // The probe point lies just inside the left side of the area, at half height. It
                // is computed before EbToepassen ends the edit, and BlokOp then finds the block to
                // drag.
                PointF tn = new PointF(geb.Left + Math.Min(geb.Width / 2f, 4f), geb.Top + geb.Height / 2f);
                EbToepassen();
                return StartBlokSlepen(_doc.BlokOp(_paginaNr, tn), overlayPunt);
            }
            if (EbGebied().Contains(p))
            {
                int idx = EbIndexOp(p);
                if ((ModifierKeys & Keys.Shift) != 0)
                {
                    // On the first shift-click the current caret becomes the anchor.
                    if (_ebAnker < 0) _ebAnker = NaarModel(_ebVakje.SelectionStart);
                    ZetSelectie(_ebAnker, idx);
                }
                else
                {
                    _ebVakje.Select(NaarVak(idx), 0);
                    _ebAnker = idx;
                }
                _ebSleep = true;
                _ebVakje.Focus();
                // The caret is forced visible so it shows at the new spot without waiting for the
                // blink.
                _ebCursorAan = true; Invalidate();                    // de invoegstreep op de nieuwe plaats
                return true;
            }
            return false;
        }

        /// <summary>Slepen tijdens bewerken: een greep verschuift de linker- of rechterrand (na een
        /// drempel van 3 schermpunten, minimaal 20 punten breed); anders breidt het de selectie uit.</summary>
        private void EbMuisSleep(Point overlayPunt)
        {
            if (EbActief && _ebGreep != 0)
            {
                SizeF maat = _doc.PaginaMaat(_paginaNr);
                double afstand = OverlayNaarWeergave(overlayPunt).X - _ebGreepStartX;
                if (!_ebGreepBewogen)
                {
                    // The offset is converted to screen pixels. Under 3 px nothing moves, but once
                    // past that threshold the edge follows every movement.
                    double pxPp = maat.Width > 0 ? Math.Abs(afstand) * _overlay.Width / maat.Width : 0.0;
                    if (pxPp < 3)
                        return;
                    _ebGreepBewogen = true;
                }
                double rand = _ebGreepRand + afstand;
                double pb = maat.Width;
                // The left edge stays within 0 and right − 20, the right edge within left + 20 and
                // the page width. Example: right 300 and a drag of left to 290 gives 280.
                if (_ebGreep < 0)
                    _ebStijl.Links = Math.Max(0.0, Math.Min(rand, _ebStijl.Rechts - 20.0));
                else
                    _ebStijl.Rechts = Math.Min(pb, Math.Max(rand, _ebStijl.Links + 20.0));
                Invalidate();                    // de regels indelen zich opnieuw binnen het gebied
                return;
            }
            // Without an anchor there is no selection to extend.
            if (!EbActief || _ebAnker < 0)
                return;
            ZetSelectie(_ebAnker, EbIndexOp(OverlayNaarWeergave(overlayPunt)));
            Invalidate();
        }

        /// <summary>Zet de selectie in het vakje tussen twee modelposities.</summary>
        private void ZetSelectie(int anker, int actief)
        {
            // Works in both directions: the smaller index becomes the start, and both are
            // converted to TextBox indices.
            int a = NaarVak(Math.Min(anker, actief)), b = NaarVak(Math.Max(anker, actief));
            _ebVakje.Select(a, b - a);
        }

        /// <summary>Dubbelklik: het woord onder de aanwijzer selecteren (tot de omringende witruimte).</summary>
        private void EbSelecteerWoord(Point overlayPunt)
        {
            if (!EbActief)
                return;
            string t = EbTekst;
            int index = EbIndexOp(OverlayNaarWeergave(overlayPunt));
            // The index grows to both sides up to whitespace: in "foo bar", index 5 selects 4..7.
            int a = index, b = index;
            while (a > 0 && !char.IsWhiteSpace(t[a - 1])) a--;
            while (b < t.Length && !char.IsWhiteSpace(t[b])) b++;
            ZetSelectie(a, b);
            _ebAnker = a;
            Invalidate();
        }

        /// <summary>Muisvorm: kruis in tekstvakmodus, breedtepijl op een greep, verplaatsvorm op de
        /// rand, I-straal over tekst, anders de standaardcursor.</summary>
        private void EbHoverCursor(Point overlayPunt)
        {
            // In colour pick mode or over an overlay object, the cursor is left to the overlay.
            if (_overlay.ColorPickMode)
                return;
            if (RaaktOverlayObject(overlayPunt))
                return;
            if (_tekstvakModus)
            {
                if (_overlay.RustCursor != Cursors.Cross)
                    _overlay.RustCursor = Cursors.Cross;
                return;
            }
            PointF p = OverlayNaarWeergave(overlayPunt);
            Cursor nieuw;
            // The order sets priority: handle, then border or move tab, then text, then default.
            if (EbActief && EbGreepOp(p) != 0)
                nieuw = Cursors.SizeWE;
            else if (EbActief && (EbOpRand(p) || EbVerplaatsGreep().Contains(p)))
                nieuw = Cursors.SizeAll;
            else if ((EbActief && EbGebied().Contains(p)) || (_blokZicht && _doc.BlokOp(_paginaNr, p) != null))
                nieuw = Cursors.IBeam;
            else
                nieuw = Cursors.Default;
            // The cursor is assigned only when it changes.
            if (_overlay.RustCursor != nieuw) _overlay.RustCursor = nieuw;
        }

        /// <summary>Breedtegrepen van de bewerkte regels: bij een laag blok alleen in het midden van
        /// beide zijden, anders boven, midden en onder. Soort -1 = links, 1 = rechts.</summary>
        private List<KeyValuePair<PointF, int>> EbGrepen()
        {
            List<KeyValuePair<PointF, int>> r = new List<KeyValuePair<PointF, int>>();
            if (!EbActief)
                return r;
            RectangleF geb = EbGebied();
            float midden = geb.Top + geb.Height / 2f;
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            // The area height is converted to screen pixels; below 26 px, only the two middle
            // handles are used.
            float pxWeb = maat.Height > 0 ? geb.Height * _overlay.Height / maat.Height : 0f;
            bool ruim = pxWeb >= 26f;
            if (!ruim)
            {
                r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Left, midden), -1));
                r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Right, midden), 1));
                return r;
            }
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Left, geb.Top), -1));
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Left, midden), -1));
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Left, geb.Bottom), -1));
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Right, geb.Top), 1));
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Right, midden), 1));
            r.Add(new KeyValuePair<PointF, int>(new PointF(geb.Right, geb.Bottom), 1));
            return r;
        }

        /// <summary>De verplaatsgreep van de bewerkte regels, of leeg.</summary>
        private RectangleF EbVerplaatsGreep()
        {
            if (!EbActief)
                return RectangleF.Empty;
            return VerplaatsTab(EbGebied());
        }

        /// <summary>Op de rand: buiten het werkgebied maar binnen 6 schermpunten eromheen.</summary>
        private bool EbOpRand(PointF p)
        {
            if (!EbActief)
                return false;
            SizeF maat = _doc.PaginaMaat(_paginaNr);
            if (maat.Width <= 0 || _overlay.Width <= 0)
                return false;
            // 6 screen pixels become page points: a 600 pt page on a 1200 px overlay gives 3 pt.
            float hand = 6f * maat.Width / _overlay.Width;      // 6 schermpunten in weergaveruimte
            RectangleF geb = EbGebied();
            // The border is the ring just outside the area, so clicks inside the area still place
            // the caret.
            return !geb.Contains(p) && RectangleF.Inflate(geb, hand, hand).Contains(p);
        }
    }
}
