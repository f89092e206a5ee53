/*
 * Shows a row of edit buttons for the selected overlay object. ToonVoor rebuilds all controls for
 * the object's type and lays them out left to right; each Voeg helper places one control at x and
 * returns the next free x. Each button edits the object directly. Stap is called before a change
 * to push an undo step on the shared OverlayCanvas, and Klaar after it to repaint the canvas and
 * raise Gewijzigd. The font, rotate and layer actions call ToonVoor again so labels and icons
 * match the new state, while scaling updates the remembered font button in place.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Een rij knoppen die verschijnt zodra er iets geselecteerd is op de canvas.
    /// </summary>
    internal class ContextBar : Panel
    {
        /// <summary>
        /// The caller's canvas provides undo steps, repainting, removal of the selection, and the
        /// PageScale and pixel size used to convert text and rotation sizes into page fractions.
        /// </summary>
        private readonly OverlayCanvas _overlay;
        /// <summary>
        /// The object the buttons act on; only ToonVoor sets it, and Schaal reads it.
        /// </summary>
        private PdfOverlayObject _obj;
        /// <summary>
        /// VoegKnop and VoegHerhaalKnop set this so the caller can take hold of the button just
        /// added; VoegStaal does not set it.
        /// </summary>
        private FlatKnop _laatsteKnop;
        /// <summary>
        /// The button showing the font description, or null when the object has no font; Schaal
        /// rewrites its text after resizing.
        /// </summary>
        private FlatKnop _fontKnop;
        private const int Marge = 6;
        /// <summary>
        /// Raised after every edit made through Klaar and after deletion.
        /// </summary>
        public event EventHandler Gewijzigd;


        /// <summary>
        /// One tooltip instance shared by all buttons on the bar.
        /// </summary>
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 500 };

        public ContextBar(OverlayCanvas overlay)
        {
            _overlay = overlay;
            BackColor = Theme.Vlak;
            Height = 34;
            // The bar stays hidden until ToonVoor receives a non-null object.
            Visible = false;
            DoubleBuffered = true;
        }

        /// <summary>Toont de knoppen passend bij het gekozen object. Null verbergt de balk.</summary>
        public void ToonVoor(PdfOverlayObject obj)
        {
            _obj = obj;
            _fontKnop = null;
            // Clearing detaches the old buttons, so any repeat timer still running stops at its
            // next tick because its button's Parent is null.
            Controls.Clear();
            if (obj == null) { Visible = false; return; }

            // Every helper returns the x where the next control starts.
            int x = Marge;
            TextOverlayObject tekst = obj as TextOverlayObject;
            FormFieldOverlayObject veld = obj as FormFieldOverlayObject;
            SymbolOverlayObject symb = obj as SymbolOverlayObject;
            WhiteoutOverlayObject wit = obj as WhiteoutOverlayObject;

            if (tekst != null)
            {
                x = VoegKnop(x, 150, Beschrijving(tekst.Font), null, () => KiesFont(tekst));
                _fontKnop = _laatsteKnop;
                // Swatch callbacks push an undo step only after the user confirms a color, then
                // repaint.
                x = VoegStaal(x, tekst.ForeColor, k => { Stap(); tekst.ForeColor = k; Klaar(); });
                x = VoegKnop(x, 30, "", null, RailIcoon.Actie.Bewerken, () => BewerkTekst(tekst), TekstFlyout.Vertaal("ui2_ctx_edit", "Tekst wijzigen"));
            }
            else if (veld != null)
            {
                x = VoegKnop(x, 150, Beschrijving(veld.Font), null, () => KiesFont(veld));
                _fontKnop = _laatsteKnop;
                x = VoegKnop(x, 30, "", null, RailIcoon.Actie.Bewerken, () => BewerkVeld(veld), TekstFlyout.Vertaal("ui2_ctx_label", "Label wijzigen"));
            }
            else if (symb != null)
            {
                x = VoegStaal(x, symb.Color, k => { Stap(); symb.Color = k; Klaar(); });
            }
            else if (wit != null)
            {
                x = VoegStaal(x, wit.FillColor, k => { Stap(); wit.FillColor = k; Klaar(); });
            }

            // Images are checked separately from the four branches above, so their rotate and
            // layer buttons are added after any type-specific buttons.
            var afb = obj as ImageOverlayObject;
            if (afb != null)
            {
                x = VoegKnop(x, 30, "", null, RailIcoon.Actie.Draaien, () => Draai(afb), TekstFlyout.Vertaal("ui2_ctx_rotate", "Een kwartslag draaien"));
                // The icon and tooltip show what a click will do: an image behind the text offers
                // to move it on top, and vice versa.
                x = VoegKnop(x, 30, "", null, afb.Achter ? RailIcoon.Actie.LaagBoven : RailIcoon.Actie.LaagOnder, () => WisselLaag(afb),
                    afb.Achter
                        ? TekstFlyout.Vertaal("ui2_ctx_front", "Boven de tekst leggen")
                        : TekstFlyout.Vertaal("ui2_ctx_back", "Onder de tekst leggen"));
            }

            // The size buttons appear for every object type; the value passed is true on the first
            // press and false on held repeats.
            x = VoegHerhaalKnop(x, "−", eerste => Schaal(-0.08f, eerste), TekstFlyout.Vertaal("ui2_ctx_smaller", "Kleiner"));
            x = VoegHerhaalKnop(x, "+", eerste => Schaal(+0.08f, eerste), TekstFlyout.Vertaal("ui2_ctx_bigger", "Groter"));
            x = VoegScheiding(x);
            x = VoegKnop(x, 30, "", null, RailIcoon.Actie.Verwijderen, Verwijder, TekstFlyout.Vertaal("ui2_ctx_del", "Verwijderen"));

            // Each control leaves a 3 px gap after itself, which is removed here before adding the
            // right margin. For a symbol: 6→35 (swatch)→68→101 (−,+)→109 (separator)→142 (delete),
            // giving a width of 142−3+6=145.
            Width = x - 3 + Marge; // afsluitende marge ná de laatste knop
            Visible = true;
        }

        private int VoegKnop(int x, int breedte, string tekst, string icoon, Action actie)
        {
            return VoegKnop(x, breedte, tekst, icoon, null, actie);
        }

        private int VoegKnop(int x, int breedte, string tekst, string icoon, RailIcoon.Actie? getekend, Action actie)
        {
            return VoegKnop(x, breedte, tekst, icoon, getekend, actie, null);
        }

        /// <summary>
        /// The button sits 5 px from the top and is 10 px shorter than the bar, and the function
        /// returns x past the button plus a 3 px gap.
        /// </summary>
        private int VoegKnop(int x, int breedte, string tekst, string icoon, RailIcoon.Actie? getekend, Action actie, string uitleg)
        {
            var k = new FlatKnop
            {
                Text = tekst ?? "",
                Icoon = icoon,
                ActieIcoon = getekend,
                Bounds = new Rectangle(x, 5, breedte, Height - 10)
            };
            if (!string.IsNullOrEmpty(uitleg)) _tip.SetToolTip(k, uitleg);
            // Exceptions from an action are logged instead of escaping the click handler.
            k.Click += (s, e) => { try { actie(); } catch (Exception ex) { Ui2Log.Fout("contextbalk", ex); } };
            Controls.Add(k);
            _laatsteKnop = k;
            return x + breedte + 3;
        }

        /// <summary>
        /// Een knop die bij ingedrukt houden steeds opnieuw uitvoert — voor kleiner/groter.
        /// </summary>
        private int VoegHerhaalKnop(int x, string icoon, Action<bool> actie, string uitleg)
        {
            // The first left press runs the action with true at once. The timer then repeats with
            // false, first after 320 ms and then every 60 ms, so a whole hold shares one undo
            // step.
            var k = new FlatKnop { Icoon = icoon, Bounds = new Rectangle(x, 5, 30, Height - 10) };
            if (!string.IsNullOrEmpty(uitleg)) _tip.SetToolTip(k, uitleg);
            var herhaal = new Timer { Interval = 320 };
            herhaal.Tick += (s, e) =>
            {
                if (k.Parent == null) { herhaal.Stop(); return; } // de knop hoort niet meer bij een geopende balk
                herhaal.Interval = 60;                            // versnel
                try { actie(false); } catch (Exception ex) { Ui2Log.Fout("contextbalk", ex); }
            };
            k.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                try { actie(true); } catch (Exception ex) { Ui2Log.Fout("contextbalk", ex); }
                // This resets the delay so every new press waits the full 320 ms again, after an
                // earlier hold sped the timer up.
                herhaal.Interval = 320;
                herhaal.Start();
            };
            // Releasing the mouse or leaving the button both end the repeat.
            k.MouseUp += (s, e) => herhaal.Stop();
            k.MouseLeave += (s, e) => herhaal.Stop();
            Controls.Add(k);
            _laatsteKnop = k;
            // 30 px button plus 3 px gap.
            return x + 33;
        }

        private int VoegStaal(int x, Color kleur, Action<Color> gekozen)
        {
            // The swatch is 26 px wide and shows the color through its BackColor.
            var k = new FlatKnop { Staal = true, BackColor = kleur, Bounds = new Rectangle(x, 5, 26, Height - 10) };
            k.Click += (s, e) =>
            {
                using (var dlg = new ColorDialog { Color = kleur, FullOpen = true })
                {
                    // Cancel leaves the swatch and the object unchanged and pushes no undo step.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    k.BackColor = dlg.Color;
                    gekozen(dlg.Color);
                }
            };
            Controls.Add(k);
            return x + 29;
        }

        private int VoegScheiding(int x)
        {
            // A 2 px etched line, 7 px from the top; the next control starts 8 px further along.
            var l = new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(x, 7, 2, Height - 14) };
            Controls.Add(l);
            return x + 8;
        }

        private static string Beschrijving(Font f)
        {
            // Shown on the font button when the object has no font.
            if (f == null) return "Lettertype";
            // The size keeps at most one decimal, so Arial at 12.5 gives "Arial  12.5pt" and at 12
            // gives "Arial  12pt".
            return f.Name + "  " + f.Size.ToString("0.#") + "pt";
        }

        /// <summary>
        /// Any failure in PushUndoStep is swallowed, so the edit still happens without an undo
        /// step.
        /// </summary>
        private void Stap() { try { _overlay.PushUndoStep(); } catch { } }

        private void Klaar()
        {
            _overlay.Invalidate();
            if (Gewijzigd != null) Gewijzigd(this, EventArgs.Empty);
        }

        /// <summary>
        /// Laat een lettertype kiezen voor een tekst of een formulierveld.
        /// </summary>
        private void KiesFont(PdfOverlayObject obj)
        {
            TextOverlayObject tekst = obj as TextOverlayObject;
            FormFieldOverlayObject veld = obj as FormFieldOverlayObject;
            // If neither type applies or the font is null, nothing opens.
            Font huidig = tekst != null ? tekst.Font : veld != null ? veld.Font : null;
            if (huidig == null) return;
            using (var dlg = new FontDialog { Font = huidig, ShowColor = false })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Stap();
                var nieuw = new Font(dlg.Font, dlg.Font.Style);
                // The ratio of new to old size; 10pt to 15pt gives 1.5. A zero old size falls back
                // to 1.
                float factor = huidig.Size > 0 ? nieuw.Size / huidig.Size : 1f;
                if (tekst != null) tekst.Font = nieuw;
                else veld.Font = nieuw;
                // Only text objects get a box fitted to the measured text; a form field casts to
                // null, returns false and is scaled proportionally below.
                bool paddenAanTekst = PasKaderAanTekst(obj as TextOverlayObject);
                if (!paddenAanTekst && Math.Abs(factor - 1f) > 0.001f)
                {
                    // Groeit het lettertype, dan groeit ook het kader rond het object mee aan — de
                    // tekst bleef anders groot buiten zijn eigen kader staan.
                    RectangleF b = obj.NormalizedBounds;
                    // Width 0.2 with factor 1.5 becomes 0.3; the minimums keep a shrinking box
                    // from vanishing.
                    float breedte = Math.Max(0.01f, b.Width * factor);
                    float hoogte = Math.Max(0.005f, b.Height * factor);
                    obj.NormalizedBounds = new RectangleF(b.X, b.Y, breedte, hoogte);
                }
                Klaar();
                // The bar is rebuilt so the font button shows the new name and size.
                ToonVoor(obj);
            }
        }

        private void BewerkTekst(TextOverlayObject t)
        {
            string nieuw = Vraag(TekstFlyout.Vertaal("ui2_ctx_edit", "Tekst wijzigen"), t.Text);
            // Vraag returns null on cancel, so no undo step is pushed then.
            if (nieuw == null) return;
            Stap();
            t.Text = nieuw;
            PasKaderAanTekst(t);
            Klaar();
        }

        /// <summary>
        /// Maakt het kader op de maat die de tekst nú nodig heeft: gemeten met GDI op 96 dpi en
        /// omgerekend naar PostScript-punten, als fractie van de bladzijde.
        /// </summary>
        private bool PasKaderAanTekst(TextOverlayObject t)
        {
            // Returns false and changes nothing when there is no text or font, or the canvas has
            // no usable size or scale.
            if (t == null || t.Font == null || string.IsNullOrEmpty(t.Text)) return false;
            if (_overlay.PageScale <= 0f || _overlay.Width < 2 || _overlay.Height < 2) return false;
            Size meting = TextRenderer.MeasureText(t.Text, t.Font);
            // Canvas pixels divided by PageScale give the page size in the same units the measured
            // text is converted to.
            float bladB = _overlay.Width / _overlay.PageScale;
            float bladH = _overlay.Height / _overlay.PageScale;
            if (bladB < 1f || bladH < 1f) return false;
            // Pixels at 96 dpi times 72/96 give points, so 192 px is 144 pt, which is about 0.235
            // of a 612 pt page.
            float breedte = (meting.Width * 72f / 96f) / bladB;
            float hoogte = (meting.Height * 72f / 96f) / bladH;
            // Width is kept between 0.02 and 0.98 of the page, height between 0.01 and 0.5.
            float b = Math.Max(0.02f, Math.Min(0.98f, breedte));
            float h = Math.Max(0.01f, Math.Min(0.5f, hoogte));
            RectangleF r = t.NormalizedBounds;
            // The top-left corner stays where it was unless the box would run off the page; then X
            // is clamped to at most 1−b, and Y likewise.
            t.NormalizedBounds = new RectangleF(
                Math.Max(0f, Math.Min(1f - b, r.X)),
                Math.Max(0f, Math.Min(1f - h, r.Y)),
                b, h);
            return true;
        }

        private void BewerkVeld(FormFieldOverlayObject v)
        {
            string nieuw = Vraag(TekstFlyout.Vertaal("ui2_ctx_label", "Label wijzigen"), v.Text);
            // Unlike text edits, a changed label does not resize the field.
            if (nieuw == null) return;
            Stap();
            v.Text = nieuw;
            Klaar();
        }

        /// <summary>Een kleine invoerbox – niet MessageBox.Show, want die kent geen tekstveld.</summary>
        private string Vraag(string titel, string waarde)
        {
            // A modal dialog owned by the bar; OK returns the box text, while Cancel or closing
            // returns null.
            using (var f = new Form())
            {
                f.Text = titel;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false;
                f.ClientSize = new Size(360, 96);

                var box = new TextBox { Multiline = true, Text = waarde ?? "", Bounds = new Rectangle(12, 12, 336, 40) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(192, 60, 75, 26) };
                var cancel = new Button { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(273, 60, 75, 26) };
                f.Controls.Add(box); f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>
        /// Wisselt het plaatje tussen boven en onder de tekst.
        /// </summary>
        private void WisselLaag(ImageOverlayObject afb)
        {
            if (afb == null) return;
            Stap();
            afb.Achter = !afb.Achter;
            Klaar();
            // The bar is rebuilt so the layer button's icon and tooltip flip.
            ToonVoor(afb);
        }

        /// <summary>
        /// Draait het plaatje zelf een kwartslag (zie ImageOverlayObject.Roteer90) en past het kader
        /// mee aan: de kaderbreedte en -hoogte in pixels wisselen om, omgerekend naar bladzijdefracties.
        /// </summary>
        private void Draai(ImageOverlayObject afb)
        {
            if (afb == null) return;
            Stap();
            afb.Roteer90();
            // Without a sized canvas, only the image turns and its bounds stay as they were.
            if (_overlay.Width > 1 && _overlay.Height > 1)
            {
                RectangleF z = afb.NormalizedBounds;
                // Canvas 800×1000 with bounds 0.25×0.1 is 200×100 px; the new bounds are
                // 100/800=0.125 wide and 200/1000=0.2 high.
                float breedteOpNat = z.Width * _overlay.Width;                    // oude breedte in pixels
                float nieuwB = z.Height * _overlay.Height / _overlay.Width;       // oude hoogte wordt de nieuwe breedte
                float nieuwH = breedteOpNat / _overlay.Height;                    // oude breedte wordt de nieuwe hoogte
                // The clamp and the X/Y shift below keep the rotated box inside the page.
                nieuwB = Math.Max(0.02f, Math.Min(0.98f, nieuwB));
                nieuwH = Math.Max(0.01f, Math.Min(0.98f, nieuwH));
                afb.NormalizedBounds = new RectangleF(
                    Math.Max(0f, Math.Min(1f - nieuwB, z.X)),
                    Math.Max(0f, Math.Min(1f - nieuwH, z.Y)),
                    nieuwB, nieuwH);
            }
            Klaar();
            ToonVoor(afb);
        }

        /// <summary>
        /// Een stap van 8 %; bij ingedrukt houden (eerste false) gaat alles weer op dezelfde undo-stap.
        /// </summary>
        private void Schaal(float deel, bool metStap = true)
        {
            if (_obj == null) return;
            // During a hold, only the first call pushes an undo step.
            if (metStap) Stap();
            TextOverlayObject tekst = _obj as TextOverlayObject;
            FormFieldOverlayObject veld = _obj as FormFieldOverlayObject;
            if (tekst != null || veld != null)
            {
                Font f = tekst != null ? tekst.Font : veld.Font;
                if (f != null)
                {
                    // Each step multiplies the size by 1.08 or 0.92, kept between 4 and 300 pt;
                    // 12pt grows to 12.96pt.
                    float grootte = Math.Max(4f, Math.Min(300f, f.Size * (1f + deel)));
                    var nieuw = new Font(f.FontFamily, grootte, f.Style);
                    if (tekst != null) tekst.Font = nieuw; else veld.Font = nieuw;
                }
            }
            RectangleF b = _obj.NormalizedBounds;
            // The box scales by the same factor with minimum sizes, and it is not clamped to the
            // page here.
            float breedte = Math.Max(0.01f, b.Width * (1f + deel));
            float hoogte = Math.Max(0.005f, b.Height * (1f + deel));
            // rond het middelpunt groeien, zodat het object niet wegspringt
            _obj.NormalizedBounds = new RectangleF(b.X - (breedte - b.Width) / 2f, b.Y - (hoogte - b.Height) / 2f, breedte, hoogte);
            Klaar();
            // The label is updated in place because ToonVoor would detach the held repeat button,
            // and its timer would then stop.
            if (_fontKnop != null)
            {
                TextOverlayObject tek = _obj as TextOverlayObject;
                FormFieldOverlayObject vel = _obj as FormFieldOverlayObject;
                Font nieuwFont = tek != null ? tek.Font : vel != null ? vel.Font : null;
                if (nieuwFont != null)
                {
                    _fontKnop.Text = Beschrijving(nieuwFont);
                    _fontKnop.Invalidate();
                }
            }
        }

        private void Verwijder()
        {
            // The canvas removes its own selection, then the bar hides itself and reports the
            // change.
            _overlay.RemoveSelected();
            ToonVoor(null);
            if (Gewijzigd != null) Gewijzigd(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A one-pixel border in the theme's dark edge color is drawn just inside the bar's
            // edges.
            base.OnPaint(e);
            using (var pen = new Pen(Theme.RandDonker))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
