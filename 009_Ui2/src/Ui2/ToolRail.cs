/*
 * A left-docked column of tool buttons, each drawn as an icon with an optional caption, with a "?"
 * help area and a collapse/expand row at the bottom. OnLayout works out every button rectangle
 * from the client height and decides whether captions fit. PasBreedteAan sets the width from
 * measured caption widths, and OnPaint draws from those rectangles plus the shared hover, active
 * and open state. The mouse handlers hit-test the same rectangles to raise GereedschapGeklikt or
 * HelpGeklikt, or to toggle captions, which are persisted through Settings and announced by
 * WeergaveGewijzigd.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    // Rij met gereedschapsknoppen: pictogram en eronder een vaste letterdoos.
    internal class ToolRail : UserControl
    {
        /// <summary>
        /// Extra vertical gap after a button whose Streep flag is set; OnPaint draws the separator
        /// line in the middle of this gap.
        /// </summary>
        const int StreepHoogte = 9;
        private readonly List<RailKnop> _knoppen = new List<RailKnop>();
        private readonly List<Gereedschap> _open = new List<Gereedschap>();
        private RailKnop _hover, _actief;
        private Rectangle _helpVak;
        /// <summary>
        /// _toonTekst is the user's choice and _tekstPast is whether layout leaves room; captions
        /// appear only when both are true (ToonLabels).
        /// </summary>
        bool _toonTekst = true;
        bool _tekstPast = true;
        private Rectangle _inklapVak;
        /// <summary>
        /// Pitch of one button row, recomputed on every layout; the default holds only until the
        /// first layout.
        /// </summary>
        int _knopHoogte = 62;
        private bool _helpHover, _inklapHover;
        /// <summary>
        /// One tooltip serves the whole control; ZetTip swaps its text depending on the area under
        /// the mouse.
        /// </summary>
        readonly ToolTip _tip = new ToolTip { InitialDelay = 400, ReshowDelay = 100 };
        /// <summary>
        /// Last text given to the tooltip, so identical text is not set again.
        /// </summary>
        string _tipNu = "";
        private bool _documentOpen;
        private bool ToonLabels { get { return _toonTekst && _tekstPast; } }
        public bool LabelsPassen { get { return _tekstPast; } }

        public event EventHandler<Gereedschap> GereedschapGeklikt;
        public event EventHandler HelpGeklikt;

        public event EventHandler WeergaveGewijzigd;


        public ToolRail()
        {
            Dock = DockStyle.Left;
            BackColor = Theme.RailBack;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            // The order of these calls fixes the top-to-bottom order of the buttons; true puts a
            // separator after Afdekken and after Briefpapier.
            Voeg(Gereedschap.Handtekening, TekstFlyout.Vertaal("ui2_rail_sig", "Handtekening"));
            Voeg(Gereedschap.Tekst, TekstFlyout.Vertaal("ui2_rail_text", "Tekst"));
            Voeg(Gereedschap.Symbool, TekstFlyout.Vertaal("ui2_rail_symbol", "Symbool"));
            Voeg(Gereedschap.Afbeelding, TekstFlyout.Vertaal("ui2_rail_image", "Afbeelding"));
            Voeg(Gereedschap.Stempel, TekstFlyout.Vertaal("ui2_rail_stamp", "Stempel"));
            Voeg(Gereedschap.Invulveld, TekstFlyout.Vertaal("ui2_rail_field", "Invulveld"));
            Voeg(Gereedschap.Verbergen, TekstFlyout.Vertaal("ui2_rail_hide", "Afdekken"), true);
            Voeg(Gereedschap.Watermerk, TekstFlyout.Vertaal("ui2_rail_wm", "Watermerk"));
            Voeg(Gereedschap.Briefpapier, TekstFlyout.Vertaal("ui2_rail_lh", "Briefpapier"), true);
            Voeg(Gereedschap.Ocr, TekstFlyout.Vertaal("ui2_rail_ocr", "Tekst herkennen"));

            // Any stored value other than "0" shows captions; if Settings throws, the default of
            // true stays.
            try { _toonTekst = Settings.Get("UI", "RailTekst", "1") != "0"; } catch { }

            var menu = new ContextMenuStrip();
            var labelkeuze = new ToolStripMenuItem(
                TekstFlyout.Vertaal("ui2_rail_labels", "Tekst bij de knoppen"))
                { CheckOnClick = true };
            // The checkmark is re-synced on every opening because the collapse row can change the
            // choice without this menu.
            menu.Opening += (s, e) => labelkeuze.Checked = _toonTekst;
            labelkeuze.Click += (s, e) => ToonTekst = labelkeuze.Checked;
            menu.Items.Add(labelkeuze);
            ContextMenuStrip = menu;

            // _tekstPast is still true here, so the first width is measured with captions.
            PasBreedteAan();
        }


        void Voeg(Gereedschap wat, string label, bool streepEronder = false)
        {
            _knoppen.Add(new RailKnop
            {
                Wat = wat,
                Label = label,
                Streep = streepEronder
            });
        }

        /// <summary>Tekst bij de knoppen, of enkel de pictogrammen.</summary>
        public bool ToonTekst
        {
            get { return _toonTekst; }
            set
            {
                // Returning on no change avoids rewriting the setting and raising
                // WeergaveGewijzigd needlessly.
                if (_toonTekst == value) return;
                _toonTekst = value;
                try { Settings.Set("UI", "RailTekst", value ? "1" : "0"); } catch { }
                // Width is set before layout because OnLayout builds every rectangle from the
                // current Width.
                PasBreedteAan();
                PerformLayout();
                Invalidate();
                if (WeergaveGewijzigd != null) WeergaveGewijzigd(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Width is the widest caption plus 14 px, or the collapse text plus 45 px for the circle
        /// and margins, clamped to 52..118. Example: a widest caption of 70 gives 84, a collapse
        /// text of 80 gives 125, and the result is 118.
        /// </summary>
        void PasBreedteAan()
        {
            // Zonder tekst volstaat een smalle rij.
            if (!ToonLabels)
            {
                Width = 52;
                return;
            }

            int breedste = 0;
            using (var g = CreateGraphics())
            {
                foreach (var k in _knoppen)
                    breedste = Math.Max(breedste,
                        TextRenderer.MeasureText(g, k.Label, Theme.RailLabel).Width + 14);
                // De inklaprij heeft tekst bij volle breedte, die mag mee tellen.
                breedste = Math.Max(breedste,
                    TextRenderer.MeasureText(g, InklapTekst, Theme.RailLabel).Width + 45);
            }
            Width = Math.Max(52, Math.Min(118, breedste));
        }

        /// <summary>
        /// Captions are fetched again by their keys, after which the width and rectangles are
        /// rebuilt to fit the new text lengths.
        /// </summary>
        public void ApplyTranslations()
        {
            foreach (var k in _knoppen) k.Label = LabelVoor(k.Wat);
            PasBreedteAan();
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// Uses the same keys and defaults as the constructor; a value with no case gets an empty
        /// caption.
        /// </summary>
        static string LabelVoor(Gereedschap wat)
        {
            switch (wat)
            {
                case Gereedschap.Handtekening: return TekstFlyout.Vertaal("ui2_rail_sig", "Handtekening");
                case Gereedschap.Tekst: return TekstFlyout.Vertaal("ui2_rail_text", "Tekst");
                case Gereedschap.Symbool: return TekstFlyout.Vertaal("ui2_rail_symbol", "Symbool");
                case Gereedschap.Afbeelding: return TekstFlyout.Vertaal("ui2_rail_image", "Afbeelding");
                case Gereedschap.Stempel: return TekstFlyout.Vertaal("ui2_rail_stamp", "Stempel");
                case Gereedschap.Invulveld: return TekstFlyout.Vertaal("ui2_rail_field", "Invulveld");
                case Gereedschap.Verbergen: return TekstFlyout.Vertaal("ui2_rail_hide", "Afdekken");
                case Gereedschap.Watermerk: return TekstFlyout.Vertaal("ui2_rail_wm", "Watermerk");
                case Gereedschap.Briefpapier: return TekstFlyout.Vertaal("ui2_rail_lh", "Briefpapier");
                case Gereedschap.Ocr: return TekstFlyout.Vertaal("ui2_rail_ocr", "Tekst herkennen");
            }
            return "";
        }

        /// <summary>
        /// Null, or a tool without a button, leaves no button highlighted.
        /// </summary>
        public void ZetActief(Gereedschap? wat)
        {
            _actief = null;
            if (wat.HasValue)
                foreach (var k in _knoppen)
                    if (k.Wat == wat.Value) { _actief = k; break; }
            Invalidate();
        }

        /// <summary>Welke gereedschappen open staan om nog te vervolledigen.</summary>
        public void ZetOpen(IEnumerable<Gereedschap> open)
        {
            _open.Clear();
            if (open != null) _open.AddRange(open);
            _actief = null;
            foreach (var w in _open)
                foreach (var k in _knoppen)
                    if (k.Wat == w) { if (_actief == null) _actief = k; break; }
            Invalidate();
        }

        private bool IsOpen(RailKnop k)
        {
            foreach (var w in _open) if (w == k.Wat) return true;
            return false;
        }

        /// <summary>Zonder document heeft enkel het briefpapier zin.</summary>
        public void DocumentOpen(bool open)
        {
            _documentOpen = open;
            Invalidate();
        }

        private bool Bruikbaar(RailKnop k)
        {
            return _documentOpen || k.Wat == Gereedschap.Briefpapier;
        }

        /// <summary>
        /// Space is taken from the bottom up: the collapse row in the last 36 px, the help row 36
        /// px above it, and the buttons spread over the rest.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int inklapTop = ClientSize.Height - 36;   // de inklaprij eerst
            int helpTop = inklapTop - 36;              // het vraagteken daarboven
            int streepen = 0;
            foreach (var k in _knoppen) if (k.Streep) streepen++;
            int streepruimte = streepen * StreepHoogte;
            // Available height is helpTop minus an 8 px margin and the separator gaps, divided
            // evenly, with a floor of 24 px per button. Example: height 600 gives 528 - 8 - 18 =
            // 502, so 50 per button; height 400 gives 302, so 30.
            int perKnop = Math.Max(_knoppen.Count * 24, helpTop - 8 - streepruimte) / Math.Max(1, _knoppen.Count);
            // Below 44 px per button captions do not fit; with 30 px the rail falls back to icons
            // only and the 52 px width.
            bool passen = perKnop >= 44;
            // Width and listeners are updated only when fit changes, not on every layout.
            if (passen != _tekstPast)
            {
                _tekstPast = passen;
                PasBreedteAan();
                if (WeergaveGewijzigd != null) WeergaveGewijzigd(this, EventArgs.Empty);
            }
            // These rectangles use Width after PasBreedteAan may have changed it above.
            _inklapVak = new Rectangle(3, inklapTop, Width - 6, 32);
            _helpVak = new Rectangle(3, helpTop, Width - 6, 32);
            // Verspreid over de ruimte die er is.
            _knopHoogte = Math.Min(ToonLabels ? 62 : 44, perKnop);
            int y = 6;
            foreach (var k in _knoppen)
            {
                // Each box is 4 px shorter than the pitch, leaving a gap between buttons.
                k.Vak = new Rectangle(3, y, Width - 6, _knopHoogte - 4);
                y += _knopHoogte;
                if (k.Streep) y += StreepHoogte;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            RailKnop ander = null;
            foreach (var k in _knoppen)
                if (k.Vak.Contains(e.Location)) { ander = k; break; }
            bool h = _helpVak.Contains(e.Location);
            bool i = _inklapVak.Contains(e.Location);
            // Repaint, cursor and tooltip change only when the area under the mouse changes, not
            // on every move.
            if (ander != _hover || h != _helpHover || i != _inklapHover)
            {
                _hover = ander;
                _helpHover = h;
                _inklapHover = i;
                // A button that is not usable keeps the default cursor, matching the click
                // handler, which ignores it.
                Cursor = (ander != null && Bruikbaar(ander)) || h || i
                    ? Cursors.Hand : Cursors.Default;
                ZetTip(ander, i, h);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        // De uitleg wordt enkel gezet als hij verandert, anders knippert hij.
        void ZetTip(RailKnop knop, bool inklap, bool help)
        {
            // The collapse row and help row always get a tip; a button gets its caption as tip
            // only when captions are hidden, since it is otherwise already visible.
            string zeg =
                inklap ? InklapTekst :
                help ? TekstFlyout.Vertaal("ui2_help", "Hulp") :
                (knop != null && !ToonLabels ? knop.Label : "");
            if (zeg == _tipNu) return;
            _tipNu = zeg;
            _tip.SetToolTip(this, zeg);
        }

        string InklapTekst
        {
            get
            {
                // The text follows what is shown: "collapse" while captions show, "expand" while
                // only icons show.
                return ToonLabels
                    ? TekstFlyout.Vertaal("ui2_rail_collapse", "Menu inklappen")
                    : TekstFlyout.Vertaal("ui2_rail_expand", "Menu uitklappen");
            }
        }

        /// <summary>
        /// Only hover state is cleared; the cached tooltip text stays as it was.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = null;
            _helpHover = _inklapHover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only left clicks act; other buttons go straight to the base handler, so the context
            // menu keeps working.
            if (e.Button != MouseButtons.Left) { base.OnMouseClick(e); return; }
            foreach (var k in _knoppen)
                if (k.Vak.Contains(e.Location) && Bruikbaar(k))
                {
                    if (GereedschapGeklikt != null) GereedschapGeklikt(this, k.Wat);
                    return;
                }
            if (_inklapVak.Contains(e.Location))
            {
                // The new value is the opposite of what is currently shown (ToonLabels), not of
                // the stored choice.
                ToonTekst = !ToonLabels;
                // Na de omschakeling staat er ter plekke een andere knop,
                // of geen: de vervallen uitleg mag niet blijven staan.
                _tipNu = "";
                ZetTip(null, true, false);
                return;
            }
            // Help is raised only when something is subscribed; the base handler runs either way.
            if (_helpVak.Contains(e.Location) && HelpGeklikt != null)
                HelpGeklikt(this, EventArgs.Empty);
            base.OnMouseClick(e);
        }

        void TekenInklap(Graphics g)
        {
            if (_inklapHover)
                using (var b = new SolidBrush(Theme.AccentLicht))
                    g.FillRectangle(b, _inklapVak);
            // Scheidingslijn boven de rij.
            using (var p = new Pen(Theme.Rand))
                g.DrawLine(p, _inklapVak.Left + 4, _inklapVak.Top - 2, _inklapVak.Right - 4, _inklapVak.Top - 2);
            Color tint = _inklapHover ? Theme.Accent : Theme.TekstZacht;
            // With captions the circle sits at the left next to the text; without them it is
            // centred in the row.
            int x0 = ToonLabels ? _inklapVak.Left + 12 : _inklapVak.Left + (_inklapVak.Width - 18) / 2;
            Rectangle cirkel = new Rectangle(x0, _inklapVak.Top + (_inklapVak.Height - 18) / 2, 18, 18);
            var hol = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(tint, 1.4f)) g.DrawEllipse(pen, cirkel);
            // Een pijltje in de cirkel: inklappen wijst naar links,
            // uitklappen naar rechts.
            using (var pen = new Pen(tint, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
            {
                // The chevron's tip lies 4 px from its arms, so the 1.5 px offset moves its span
                // toward the circle centre.
                float cx = cirkel.Left + cirkel.Width / 2f + (ToonLabels ? 1.5f : -1.5f);
                float cy = cirkel.Top + cirkel.Height / 2f;
                // Negative points the chevron left to mean collapse; positive points right to mean
                // expand.
                float punt = ToonLabels ? -4f : 4f;
                g.DrawLines(pen, new[]
                {
                    new PointF(cx, cy - 4f), new PointF(cx + punt, cy), new PointF(cx, cy + 4f)
                });
            }
            // The previous smoothing mode is restored so later drawing on this Graphics is not
            // antialiased by this method.
            g.SmoothingMode = hol;
            if (ToonLabels)
            {
                // The text box starts 5 px right of the circle and ends 2 px inside the row.
                var tekstVak = new Rectangle(cirkel.Right + 5, _inklapVak.Top,
                    _inklapVak.Right - cirkel.Right - 7, _inklapVak.Height);
                TextRenderer.DrawText(g, InklapTekst, Theme.RailLabel, tekstVak, tint,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            foreach (var k in _knoppen)
            {
                bool bruikbaar = Bruikbaar(k);
                // Open or active buttons get a filled box with a 3 px accent bar at the left;
                // hover highlighting applies only to other usable buttons.
                if (IsOpen(k) || k == _actief)
                {
                    using (var b = new SolidBrush(Theme.Vlak))
                        g.FillRectangle(b, k.Vak);
                    using (var b = new SolidBrush(Theme.Accent))
                        g.FillRectangle(b, k.Vak.Left, k.Vak.Top, 3, k.Vak.Height);
                }
                else if (k == _hover && bruikbaar)
                {
                    using (var b = new SolidBrush(Theme.AccentLicht))
                        g.FillRectangle(b, k.Vak);
                }

                // Unusable buttons are drawn muted even when open or active; otherwise open or
                // active ones use the accent colour.
                Color tint = !bruikbaar ? Theme.TekstZacht
                    : (IsOpen(k) || k == _actief) ? Theme.Accent : Theme.Tekst;
                int woordH = ToonLabels ? 15 : 0;
                // Het pictogram vult de knop; het vak eronder is altijd even groot.
                int pictoGrootte = Math.Min(28, Math.Max(14, k.Vak.Height - woordH - 6));
                int ruimte = pictoGrootte + (ToonLabels ? 3 + woordH : 0);
                // Icon and caption are centred as a block, but never closer than 2 px to the top;
                // with 46 and 25 the offset (46 - 43) / 2 = 1 is raised to 2.
                int pictoTop = k.Vak.Top + Math.Max(2, (k.Vak.Height - ruimte) / 2);
                var ico = new Rectangle(k.Vak.Left + (k.Vak.Width - pictoGrootte) / 2,
                    pictoTop, pictoGrootte, pictoGrootte);
                RailIcoon.Teken(g, k.Wat, ico, tint);
                if (ToonLabels)
                {
                    var woordVak = new Rectangle(k.Vak.Left, ico.Bottom + 3, k.Vak.Width, woordH);
                    TextRenderer.DrawText(g, k.Label, Theme.RailLabel, woordVak, tint,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter);
                }
                if (k.Streep)
                {
                    // Box bottom plus 4 reaches the next pitch line, and half of StreepHoogte more
                    // puts the line in the middle of the separator gap.
                    int y = k.Vak.Bottom + 4 + StreepHoogte / 2;
                    using (var p = new Pen(Theme.Rand))
                        g.DrawLine(p, k.Vak.Left + 12, y, k.Vak.Right - 12, y);
                }
            }
            if (_helpHover)
                using (var b = new SolidBrush(Theme.AccentLicht))
                    g.FillRectangle(b, _helpVak);
            TextRenderer.DrawText(g, "?", Theme.Vet, _helpVak, Theme.TekstZacht,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TekenInklap(g);
            // Right-edge border separating the rail from the content next to it.
            using (var p = new Pen(Theme.Rand))
                g.DrawLine(p, Width - 1, 0, Width - 1, Height);
        }

        /// <summary>
        /// Per-button state; Vak is empty until the first layout, so hit tests before then match
        /// nothing.
        /// </summary>
        private class RailKnop
        {
            public Gereedschap Wat;
            public string Label;
            public Rectangle Vak;
            public bool Streep;
        }
    }
}
