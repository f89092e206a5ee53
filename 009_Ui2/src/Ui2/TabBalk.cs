/*
 * Draws the whole tab strip on one control: a home tab, one tab per Kop, a new button, a list
 * button and, optionally, minimise, maximise and close at the right. OnLayout turns the Kop list
 * and the width into rectangles, and Raak maps a point to the button kind and tab index under it.
 * The mouse handlers use Raak for hover, press and tab dragging, then raise events. The strip only
 * reports choices; the host calls Zet with the new list and active index. Tabs reaching past the
 * window buttons are neither hit-tested nor drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// De tabbalk bovenaan: het beginscherm als eerste tab, dan een tab per open document,
    /// een plusknop, de lijst van alle tabbladen en, als het venster zijn eigen titelbalk
    /// tekent, de vensterknoppen. Wat er gekozen wordt, meldt de balk aan het venster.
    /// </summary>
    internal class TabBalk : UserControl
    {
        /// <summary>Wat een tab toont: de naam, het pad als uitleg en of er iets niet is opgeslagen.</summary>
        internal sealed class Kop
        {
            public string Naam = "";
            public string Pad = "";
            /// <summary>
            /// Replaces the close cross with a dot until the tab is hovered, appends the Gewijzigd
            /// word to the tab tooltip, and adds a dot to the entry in the list menu.
            /// </summary>
            public bool Gewijzigd;
        }

        /// <summary>
        /// Result of a hit test. Geen means empty strip, which IsTitelbalk reports as a window-drag
        /// area; Tab and TabSluiten come with a tab index, every other kind with -1.
        /// </summary>
        private enum Knop { Geen, Thuis, Tab, TabSluiten, Nieuw, Lijst, Min, Max, Venster }

        /// <summary>Een tab gekozen; -1 is het beginscherm.</summary>
        public event EventHandler<int> TabGekozen;
        /// <summary>
        /// Raised with the tab index on a middle-button release over a tab, or on a left click
        /// pressed and released on the same tab's close cross.
        /// </summary>
        public event EventHandler<int> TabSluiten;
        /// <summary>
        /// Raised on a right-button release over a tab or its close cross, with that tab's index.
        /// </summary>
        public event EventHandler<int> MenuGevraagd;
        public event EventHandler NieuwGeklikt;
        /// <summary>Een tab is versleept: van de ene plek naar de andere.</summary>
        public event Action<int, int> TabVerplaatst;
        /// <summary>
        /// Minimise and close are raised on a left click; the maximise button is not reported and
        /// is toggled by the strip itself.
        /// </summary>
        public event EventHandler MinimaliserenGeklikt;
        public event EventHandler VensterSluitenGeklikt;

        public string ThuisNaam { get; set; }
        public Icon ThuisIcoon { get; set; }
        public string TipNieuw { get; set; }
        public string TipSluiten { get; set; }
        public string TipLijst { get; set; }
        public string TipMin { get; set; }
        public string TipVenster { get; set; }
        public string TipZoek { get; set; }
        /// <summary>Het woord voor een tab met wijzigingen die nog niet zijn opgeslagen.</summary>
        public string Gewijzigd { get; set; }

        /// <summary>Of de balk minimaliseren, maximaliseren en sluiten toont (het venster tekent zijn eigen titelbalk).</summary>
        public bool VensterKnoppenTonen
        {
            get { return _vensterKnoppen; }
            // Adding or removing the window buttons changes the space left for tabs, so layout and
            // a repaint are needed.
            set { _vensterKnoppen = value; PerformLayout(); Invalidate(); }
        }

        /// <summary>De muis staat boven de maximaliseerknop.</summary>
        public bool MaxHover { get; set; }
        /// <summary>De maximaliseerknop is ingedrukt.</summary>
        public bool MaxIn { get; set; }
        /// <summary>Of het venster actief is; een inactief venster krijgt een rustiger balk.</summary>
        public bool VensterActief { get; set; }
        /// <summary>Of het venster gemaximaliseerd is, voor het pictogram op de maximaliseerknop.</summary>
        public bool Gemaximaliseerd { get; set; }

        /// <summary>Waar de maximaliseerknop staat, in de coördinaten van de balk; leeg zonder vensterknoppen.</summary>
        public Rectangle MaxKnop { get { return _vensterKnoppen ? _max : Rectangle.Empty; } }

        /// <summary>
        /// Width of each window button; all three together take 138 px from the right edge.
        /// </summary>
        private const int KnopBreedte = 46;
        /// <summary>
        /// Tab width stays between 56 and 220 px however many tabs share the space.
        /// </summary>
        private const int TabMin = 56, TabMax = 220;
        /// <summary>
        /// The list menu gets a search box once there are at least six tabs.
        /// </summary>
        private const int ZoekDrempel = 6;

        private readonly List<Kop> _koppen = new List<Kop>();
        /// <summary>
        /// Parallel to _koppen: entry i is the rectangle of tab i, rebuilt on every layout.
        /// </summary>
        private readonly List<Rectangle> _tabVakken = new List<Rectangle>();
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 450, ReshowDelay = 120 };
        /// <summary>
        /// Last text given to the tooltip, so moving within one area does not set the same text
        /// again.
        /// </summary>
        private string _tipNu = "";
        /// <summary>
        /// Index of the tab in view; -1 is the home tab.
        /// </summary>
        private int _actief = -1;
        private bool _vensterKnoppen;
        private Rectangle _thuis, _nieuw, _lijst, _min, _max, _venster;

        private Knop _hover = Knop.Geen;
        private int _hoverTab = -1;
        /// <summary>
        /// What was under the mouse when a button went down; OnMouseUp acts only if the release
        /// lands on the same kind of target.
        /// </summary>
        private Knop _in = Knop.Geen;
        private int _inTab = -1;
        /// <summary>
        /// _sleepTab is the index of the held tab and follows it as it moves; _slepen becomes true
        /// only after more than 6 px of horizontal movement from _sleepStart.
        /// </summary>
        private int _sleepTab = -1;
        private Point _sleepStart;
        private bool _slepen;

        public TabBalk()
        {
            Dock = DockStyle.Top;
            Height = 36;
            DoubleBuffered = true;
            // With UserPaint and AllPaintingInWmPaint the strip paints everything itself, starting
            // OnPaint with g.Clear.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
            Font = Theme.Normaal;
            ThuisNaam = "";
            // The tooltip texts start empty rather than null; ZetTip still handles null in case a
            // caller sets one.
            TipNieuw = TipSluiten = TipLijst = TipMin = TipVenster = TipZoek = Gewijzigd = "";
            VensterActief = true;
            AccessibleRole = AccessibleRole.PageTabList;
        }

        /// <summary>De tabs opnieuw zetten; actief is de index van de tab in beeld, -1 het beginscherm.</summary>
        public void Zet(List<Kop> koppen, int actief)
        {
            _koppen.Clear();
            if (koppen != null) _koppen.AddRange(koppen);
            // An index outside the new list falls back to the home tab.
            _actief = actief >= 0 && actief < _koppen.Count ? actief : -1;
            // A drag whose tab no longer exists is cancelled, and hover is cleared because its
            // index could now point at another tab.
            if (_sleepTab >= _koppen.Count) { _sleepTab = -1; _slepen = false; }
            _hoverTab = -1;
            _hover = Knop.Geen;
            PerformLayout();
            Invalidate();
        }

        /// <summary>Of dit punt (in de balk) een leeg stuk is waarmee je het venster versleept.</summary>
        public bool IsTitelbalk(Point p)
        {
            // True only for points inside the strip that hit nothing, such as the gap after the
            // list button or space where tabs were cut off, so the host can treat them as a
            // caption.
            if (!ClientRectangle.Contains(p)) return false;
            Knop k; int i;
            Raak(p, out k, out i);
            return k == Knop.Geen;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int h = ClientSize.Height;
            int rechts = ClientSize.Width;
            if (_vensterKnoppen)
            {
                // Window buttons are laid out right to left: close at the edge, then maximise,
                // then minimise; the tabs then end at minimise's left edge.
                _venster = new Rectangle(rechts - KnopBreedte, 0, KnopBreedte, h);
                _max = new Rectangle(_venster.Left - KnopBreedte, 0, KnopBreedte, h);
                _min = new Rectangle(_max.Left - KnopBreedte, 0, KnopBreedte, h);
                rechts = _min.Left;
            }
            else _venster = _max = _min = Rectangle.Empty;

            int boven = 6;
            int x = 8;
            // The home tab is 36 px for icon and padding plus the width of its name in the bold
            // font.
            int thuisBreed = 36 + (string.IsNullOrEmpty(ThuisNaam) ? 0 : TextRenderer.MeasureText(ThuisNaam, Theme.Vet).Width);
            _thuis = new Rectangle(x, boven, thuisBreed, h - boven);
            x = _thuis.Right + 2;

            // De tabs verdelen de ruimte tot aan de knoppen, met een stukje titelbalk erachter.
            int ruimte = rechts - x - 2 * 30 - 48;
            // With the 56 px minimum the tabs can extend past rechts; Raak and OnPaint stop at the
            // first tab that does.
            int breed = _koppen.Count == 0 ? 0 : Math.Max(TabMin, Math.Min(TabMax, ruimte / _koppen.Count));
            _tabVakken.Clear();
            foreach (Kop k in _koppen)
            {
                _tabVakken.Add(new Rectangle(x, boven, breed, h - boven));
                x += breed;
            }
            // Centres the 26 px square buttons vertically in the area below the 6 px top margin.
            int knopTop = boven + (h - boven - 26) / 2;
            // The new button follows the last tab but is pulled back to at most 64 px before
            // rechts, so it and the list button stay visible when the tabs run long.
            _nieuw = new Rectangle(Math.Min(x + 4, rechts - 64), knopTop, 26, 26);
            _lijst = new Rectangle(_nieuw.Right + 2, knopTop, 26, 26);
        }

        /// <summary>
        /// The close area is an 18 px square 24 px in from the tab's right edge, vertically
        /// centred; hit-testing and painting both use it, so they match.
        /// </summary>
        private static Rectangle SluitVak(Rectangle tab)
        {
            return new Rectangle(tab.Right - 24, tab.Top + (tab.Height - 18) / 2, 18, 18);
        }

        /// <summary>
        /// Tests in a fixed order: window buttons, home, new, list, then tabs, so a button
        /// overlapping a tab wins. The tab loop stops at the first tab that ends past the window
        /// buttons or the strip edge, since later tabs lie further right. The close area counts
        /// only on tabs at least 80 px wide, the same condition OnPaint uses for drawing the cross.
        /// </summary>
        private void Raak(Point p, out Knop knop, out int tab)
        {
            tab = -1;
            knop = Knop.Geen;
            if (_vensterKnoppen)
            {
                if (_venster.Contains(p)) { knop = Knop.Venster; return; }
                if (_max.Contains(p)) { knop = Knop.Max; return; }
                if (_min.Contains(p)) { knop = Knop.Min; return; }
            }
            if (_thuis.Contains(p)) { knop = Knop.Thuis; return; }
            if (_nieuw.Contains(p)) { knop = Knop.Nieuw; return; }
            if (_lijst.Contains(p)) { knop = Knop.Lijst; return; }
            for (int i = 0; i < _tabVakken.Count; i++)
            {
                Rectangle r = _tabVakken[i];
                if (r.Right > (_vensterKnoppen ? _min.Left : ClientSize.Width)) break;
                if (!r.Contains(p)) continue;
                tab = i;
                knop = SluitVak(r).Contains(p) && r.Width >= 80 ? Knop.TabSluiten : Knop.Tab;
                return;
            }
        }

        /// <summary>
        /// Raises a plain event with the strip as sender; a handler exception goes to Ui2Log.Fout
        /// instead of leaving the mouse handler.
        /// </summary>
        private void Meld(EventHandler h)
        {
            try { if (h != null) h(this, EventArgs.Empty); }
            catch (Exception ex) { Ui2Log.Fout("tabbalk", ex); }
        }

        /// <summary>
        /// Same as the plain version, for events that carry a tab index.
        /// </summary>
        private void Meld(EventHandler<int> h, int i)
        {
            try { if (h != null) h(this, i); }
            catch (Exception ex) { Ui2Log.Fout("tabbalk", ex); }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // With a tab held by the left button, dragging starts after more than 6 px of
            // horizontal movement; until then the move is handled as hover.
            if (_sleepTab >= 0 && e.Button == MouseButtons.Left)
            {
                if (!_slepen && Math.Abs(e.X - _sleepStart.X) > 6) _slepen = true;
                if (_slepen)
                {
                    // Once the pointer is over another tab's slot, the host is asked to move the
                    // tab from van to doel and _sleepTab follows, so crossing several slots raises
                    // one event per step. The rectangles stay unchanged until the host calls Zet.
                    int doel = DoelVoor(e.X);
                    if (doel >= 0 && doel != _sleepTab)
                    {
                        int van = _sleepTab;
                        _sleepTab = doel;
                        try { if (TabVerplaatst != null) TabVerplaatst(van, doel); }
                        catch (Exception ex) { Ui2Log.Fout("tab verslepen", ex); }
                    }
                    // Hover and tooltip are not updated while a tab is being dragged.
                    return;
                }
            }

            Knop k; int i;
            Raak(e.Location, out k, out i);
            // Hover, cursor and tooltip change only when the target under the pointer changes, so
            // repaints happen only on transitions.
            if (k != _hover || i != _hoverTab)
            {
                _hover = k;
                _hoverTab = i;
                Cursor = k == Knop.Geen ? Cursors.Default : Cursors.Hand;
                ZetTip(k, i);
                Invalidate();
            }
        }

        /// <summary>Op welke plek een versleepte tab terechtkomt, bij deze x.</summary>
        private int DoelVoor(int x)
        {
            // Returns the first tab whose right edge lies beyond x: a point left of the first tab
            // gives 0, a point past the last gives the last index, and with no tabs the result is
            // -1, which the caller ignores. Tabs cut off by the window buttons are included here.
            for (int i = 0; i < _tabVakken.Count; i++)
                if (x < _tabVakken[i].Right) return i;
            return _tabVakken.Count - 1;
        }

        private void ZetTip(Knop k, int i)
        {
            string zeg = "";
            switch (k)
            {
                case Knop.Thuis: zeg = ThuisNaam; break;
                case Knop.Tab:
                    // A tab's tooltip is its path, with the Gewijzigd word after a dash when the
                    // tab has unsaved changes and that word is set.
                    if (i >= 0 && i < _koppen.Count)
                        zeg = _koppen[i].Pad + (_koppen[i].Gewijzigd && !string.IsNullOrEmpty(Gewijzigd) ? " — " + Gewijzigd : "");
                    break;
                case Knop.TabSluiten: zeg = TipSluiten; break;
                case Knop.Nieuw: zeg = TipNieuw; break;
                case Knop.Lijst: zeg = TipLijst; break;
                case Knop.Min: zeg = TipMin; break;
                case Knop.Venster: zeg = TipVenster; break;
            }
            // Kinds without a case, such as Geen and Max, keep the empty string, which clears the
            // tooltip.
            zeg = zeg ?? "";
            if (zeg == _tipNu) return;
            _tipNu = zeg;
            // A single ToolTip covers the whole control; only its text is swapped as the pointer
            // moves between areas.
            _tip.SetToolTip(this, zeg);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = Knop.Geen;
            _hoverTab = -1;
            ZetTip(Knop.Geen, -1);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Knop k; int i;
            Raak(e.Location, out k, out i);
            // The pressed target is stored for every mouse button, so OnMouseUp can require
            // release on the same target.
            _in = k;
            _inTab = i;
            if (e.Button == MouseButtons.Left)
            {
                // A left press on a tab selects it at once, before release, and prepares a
                // possible drag; pressing the tab already active raises nothing.
                if (k == Knop.Tab)
                {
                    // Een tab kiezen gaat meteen; met de knop ingedrukt kun je hem daarna verslepen.
                    _sleepTab = i;
                    _sleepStart = e.Location;
                    _slepen = false;
                    if (i != _actief) Meld(TabGekozen, i);
                }
                else if (k == Knop.Thuis && _actief != -1) Meld(TabGekozen, -1);
                else if (k == Knop.Max) MaxIn = true;
            }
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Knop k; int i;
            Raak(e.Location, out k, out i);
            // All press and drag state is cleared before any event is raised, so a handler that
            // calls Zet starts from a clean state.
            Knop was = _in;
            int wasTab = _inTab;
            bool sleepte = _slepen;
            _in = Knop.Geen;
            _inTab = -1;
            _sleepTab = -1;
            _slepen = false;
            MaxIn = false;
            Invalidate();
            // Nothing fires after a drag or when the release lands on a different kind of target
            // than the press, so moving off a button cancels the click. Tabs are compared only by
            // kind here; closing checks the index below.
            if (sleepte || k != was) return;

            // A middle click closes a tab and a right click on a tab or its cross asks for its
            // menu; only left clicks reach the switch.
            if (e.Button == MouseButtons.Middle && k == Knop.Tab) { Meld(TabSluiten, i); return; }
            if (e.Button == MouseButtons.Right && (k == Knop.Tab || k == Knop.TabSluiten)) { Meld(MenuGevraagd, i); return; }
            if (e.Button != MouseButtons.Left) return;
            switch (k)
            {
                // Closing requires press and release on the cross of the same tab.
                case Knop.TabSluiten: if (i == wasTab) Meld(TabSluiten, i); break;
                case Knop.Nieuw: Meld(NieuwGeklikt); break;
                case Knop.Lijst: ToonLijst(); break;
                case Knop.Min: Meld(MinimaliserenGeklikt); break;
                case Knop.Venster: Meld(VensterSluitenGeklikt); break;
                // Onder Windows handelt het venster deze knop zelf af (de klik komt hier dan niet);
                // komt hij toch hier, dan doen we het zelf.
                case Knop.Max: WisselMaximaal(); break;
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Double-clicking empty strip toggles maximise, but only while the strip draws the
            // window buttons.
            if (e.Button == MouseButtons.Left && _vensterKnoppen && IsTitelbalk(e.Location)) WisselMaximaal();
        }

        private void WisselMaximaal()
        {
            Form f = FindForm();
            if (f == null) return;
            // Switches between maximised and normal; a minimised form also becomes maximised.
            f.WindowState = f.WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        /// <summary>Alle tabbladen in een menu; bij veel tabbladen met een zoekvak erboven.</summary>
        private void ToonLijst()
        {
            var menu = new ContextMenuStrip();
            // The home entry comes first, checked while the home tab is active, and shows the
            // house sign when no name is set.
            var thuis = new ToolStripMenuItem(string.IsNullOrEmpty(ThuisNaam) ? "⌂" : ThuisNaam) { Checked = _actief == -1 };
            thuis.Click += (s, e) => Meld(TabGekozen, -1);
            menu.Items.Add(thuis);
            var keuzes = new List<ToolStripMenuItem>();
            if (_koppen.Count > 0) menu.Items.Add(new ToolStripSeparator());
            for (int i = 0; i < _koppen.Count; i++)
            {
                // Each item's handler captures its own copy of the index, so it reports its own
                // tab.
                int n = i;
                Kop kop = _koppen[i];
                // Unsaved tabs get a dot after their name, and the path shows as the item's
                // tooltip.
                var item = new ToolStripMenuItem(kop.Naam + (kop.Gewijzigd ? "  ●" : "")) { Checked = i == _actief, ToolTipText = kop.Pad };
                item.Click += (s, e) => Meld(TabGekozen, n);
                menu.Items.Add(item);
                keuzes.Add(item);
            }
            // The search box hides entries whose text does not contain what was typed, ignoring
            // case; Enter clicks the first visible entry and Escape closes the menu. The home
            // entry is not in keuzes, so it stays visible and is never picked by Enter.
            if (_koppen.Count >= ZoekDrempel)
            {
                var zoek = new ToolStripTextBox("zoektab") { Width = 240, ToolTipText = TipZoek };
                zoek.BorderStyle = BorderStyle.FixedSingle;
                zoek.TextChanged += (s, e) =>
                {
                    foreach (ToolStripMenuItem item in keuzes)
                        item.Available = zoek.Text.Length == 0 || item.Text.IndexOf(zoek.Text, StringComparison.CurrentCultureIgnoreCase) >= 0;
                };
                zoek.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape) { menu.Close(); e.SuppressKeyPress = true; return; }
                    if (e.KeyCode != Keys.Enter) return;
                    foreach (ToolStripMenuItem item in keuzes)
                        if (item.Available) { item.PerformClick(); break; }
                    menu.Close();
                    e.SuppressKeyPress = true;
                };
                // Inserted after the entries are built, so the search box and a separator come
                // before the home entry.
                menu.Items.Insert(0, zoek);
                menu.Items.Insert(1, new ToolStripSeparator());
                // Focus goes to the search box when the menu opens, so typing filters straight
                // away.
                menu.Opened += (s, e) => zoek.Focus();
            }
            // Disposal is queued with BeginInvoke, so the menu is not disposed while it is still
            // raising Closed.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // Opens just below the list button.
            menu.Show(this, new Point(_lijst.Left, _lijst.Bottom));
        }

        // ------------------------------------------------------------------
        // Tekenen.

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // An inactive window gets a lighter background and softer text.
            Color achter = VensterActief ? Color.FromArgb(232, 232, 237) : Color.FromArgb(242, 242, 245);
            g.Clear(achter);
            Color tekst = VensterActief ? Theme.Tekst : Theme.TekstZacht;

            // Het beginscherm.
            TekenTabVlak(g, _thuis, _actief == -1, _hover == Knop.Thuis, achter);
            // The icon, or the house sign, sits 10 px from the home tab's left; the name starts 22
            // px after that and uses the accent colour while home is active.
            int ix = _thuis.Left + 10;
            if (ThuisIcoon != null)
            {
                // A failing DrawIcon is ignored, so the rest of the strip still paints.
                try { g.DrawIcon(ThuisIcoon, new Rectangle(ix, _thuis.Top + (_thuis.Height - 16) / 2, 16, 16)); }
                catch (Exception) { }
            }
            else
                TextRenderer.DrawText(g, "⌂", Theme.Icoon, new Rectangle(ix - 2, _thuis.Top, 20, _thuis.Height), tekst,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, ThuisNaam ?? "", Theme.Vet, new Rectangle(ix + 22, _thuis.Top, _thuis.Right - ix - 22, _thuis.Height),
                _actief == -1 ? Theme.Accent : tekst, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            // Uses the same cut-off as Raak, so only tabs that can be clicked are drawn.
            int grens = _vensterKnoppen ? _min.Left : ClientSize.Width;
            for (int i = 0; i < _tabVakken.Count; i++)
            {
                Rectangle r = _tabVakken[i];
                if (r.Right > grens) break;
                // _tabVakken is rebuilt from _koppen on each layout, so the same index pairs a
                // rectangle with its Kop.
                Kop kop = _koppen[i];
                bool actief = i == _actief;
                bool hover = _hoverTab == i;
                TekenTabVlak(g, r, actief, hover, achter);

                // Een streepje tussen twee tabs die geen van beide gekozen zijn.
                if (!actief && i + 1 != _actief && i + 1 < _tabVakken.Count)
                    using (var p = new Pen(Theme.Rand))
                        g.DrawLine(p, r.Right - 1, r.Top + 7, r.Right - 1, r.Bottom - 7);

                // Tabs narrower than 80 px get no close cross; the text then ends 16 px before the
                // right edge instead of 38.
                bool sluitbaar = r.Width >= 80;
                Rectangle tv = new Rectangle(r.Left + 10, r.Top, r.Width - (sluitbaar ? 38 : 16), r.Height);
                TextRenderer.DrawText(g, kop.Naam ?? "", Theme.Normaal, tv, actief ? Theme.Tekst : tekst,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                if (!sluitbaar) continue;

                Rectangle sv = SluitVak(r);
                // An unsaved tab shows an accent dot where the cross would be; hovering the tab
                // brings the cross back, so it can still be closed.
                if (kop.Gewijzigd && !hover)
                {
                    // Niet opgeslagen: een stip op de plek van het kruisje, tot de muis erboven komt.
                    var oud = g.SmoothingMode;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, sv.Left + 5, sv.Top + 5, 8, 8);
                    g.SmoothingMode = oud;
                    continue;
                }
                // The cross area is highlighted only when the pointer is over the cross itself,
                // not just over the tab.
                if (hover && _hover == Knop.TabSluiten)
                    using (var b = new SolidBrush(Theme.AccentHover)) g.FillRectangle(b, sv);
                TekenKruis(g, sv, Theme.TekstZacht, 8);
            }

            // Nieuw en de lijst.
            TekenKnopVlak(g, _nieuw, _hover == Knop.Nieuw, _in == Knop.Nieuw);
            // The plus is two 12 px strokes crossing at the centre of the new button.
            using (var p = new Pen(tekst, 1.6f))
            {
                int cx = _nieuw.Left + _nieuw.Width / 2, cy = _nieuw.Top + _nieuw.Height / 2;
                g.DrawLine(p, cx - 6, cy, cx + 6, cy);
                g.DrawLine(p, cx, cy - 6, cx, cy + 6);
            }
            TekenKnopVlak(g, _lijst, _hover == Knop.Lijst, _in == Knop.Lijst);
            TextRenderer.DrawText(g, "▾", Theme.Normaal, _lijst, tekst, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            if (_vensterKnoppen) TekenVensterKnoppen(g, tekst);

            // De onderrand, behalve onder de gekozen tab: die loopt door in de bovenbalk.
            Rectangle open = _actief == -1 ? _thuis : _actief < _tabVakken.Count ? _tabVakken[_actief] : Rectangle.Empty;
            using (var p = new Pen(Theme.Rand))
            {
                // The bottom border is drawn on the last pixel row with a gap under the active
                // tab, so that tab looks joined to the area below. When the active index has no
                // rectangle, the line runs the full width.
                int y = ClientSize.Height - 1;
                if (open.IsEmpty) g.DrawLine(p, 0, y, ClientSize.Width, y);
                else
                {
                    g.DrawLine(p, 0, y, open.Left, y);
                    g.DrawLine(p, open.Right, y, ClientSize.Width, y);
                }
            }
        }

        /// <summary>
        /// An active tab gets a TopBarBack fill with a border, a hovered inactive tab gets the
        /// background lightened by half without a border, and any other tab draws nothing.
        /// </summary>
        private static void TekenTabVlak(Graphics g, Rectangle r, bool actief, bool hover, Color achter)
        {
            if (!actief && !hover) return;
            Color kleur = actief ? Theme.TopBarBack : ControlPaint.Light(achter, 0.5f);
            using (GraphicsPath pad = AfgerondBoven(r, 7))
            {
                var oud = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(kleur)) g.FillPath(b, pad);
                if (actief) using (var p = new Pen(Theme.Rand)) g.DrawPath(p, pad);
                g.SmoothingMode = oud;
            }
        }

        /// <summary>
        /// Builds an open path: up the left side, two quarter arcs of the given radius for the top
        /// corners, then down the right side. The bottom stays open, so DrawPath draws no line
        /// there while FillPath still fills the shape. The right side sits at Right - 1 so the
        /// outline stays inside the rectangle.
        /// </summary>
        private static GraphicsPath AfgerondBoven(Rectangle r, int straal)
        {
            var pad = new GraphicsPath();
            int d = straal * 2;
            pad.AddLine(r.Left, r.Bottom, r.Left, r.Top + straal);
            pad.AddArc(r.Left, r.Top, d, d, 180, 90);
            pad.AddArc(r.Right - d - 1, r.Top, d, d, 270, 90);
            pad.AddLine(r.Right - 1, r.Top + straal, r.Right - 1, r.Bottom);
            return pad;
        }

        private static void TekenKnopVlak(Graphics g, Rectangle r, bool hover, bool ingedrukt)
        {
            if (!hover && !ingedrukt) return;
            using (var b = new SolidBrush(ingedrukt ? Theme.AccentHover : Theme.AccentLicht)) g.FillRectangle(b, r);
        }

        /// <summary>
        /// Draws two diagonals spanning maat pixels, centred in r: 8 for tab crosses and 10 for the
        /// window close button.
        /// </summary>
        private static void TekenKruis(Graphics g, Rectangle r, Color kleur, int maat)
        {
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2, h = maat / 2;
            var oud = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(kleur, 1.4f))
            {
                g.DrawLine(p, cx - h, cy - h, cx + h, cy + h);
                g.DrawLine(p, cx + h, cy - h, cx - h, cy + h);
            }
            g.SmoothingMode = oud;
        }

        /// <summary>
        /// The hover fills use fixed greys rather than theme colours; maximise also lights up from
        /// MaxHover and MaxIn, which the host sets.
        /// </summary>
        private void TekenVensterKnoppen(Graphics g, Color tekst)
        {
            // Minimaliseren.
            if (_hover == Knop.Min)
                using (var b = new SolidBrush(Color.FromArgb(218, 218, 222))) g.FillRectangle(b, _min);
            using (var p = new Pen(tekst))
            {
                int cx = _min.Left + _min.Width / 2, cy = _min.Top + _min.Height / 2;
                g.DrawLine(p, cx - 5, cy, cx + 5, cy);
            }

            // Maximaliseren of terugzetten.
            if (MaxIn || MaxHover || _hover == Knop.Max)
                using (var b = new SolidBrush(MaxIn ? Color.FromArgb(204, 204, 208) : Color.FromArgb(218, 218, 222))) g.FillRectangle(b, _max);
            using (var p = new Pen(tekst))
            {
                int cx = _max.Left + _max.Width / 2, cy = _max.Top + _max.Height / 2;
                // When maximised, the restore icon is an 8 px square with a second outline offset
                // up and right; otherwise it is a single 10 px square.
                if (Gemaximaliseerd)
                {
                    g.DrawRectangle(p, cx - 5, cy - 3, 8, 8);
                    g.DrawLines(p, new[] { new Point(cx - 3, cy - 3), new Point(cx - 3, cy - 5), new Point(cx + 5, cy - 5), new Point(cx + 5, cy + 3), new Point(cx + 3, cy + 3) });
                }
                else g.DrawRectangle(p, cx - 5, cy - 5, 10, 10);
            }

            // Sluiten: rood bij de muis erboven.
            bool rood = _hover == Knop.Venster;
            // Close turns red while hovered and a lighter red while pressed, and its cross turns
            // white.
            if (rood)
                using (var b = new SolidBrush(_in == Knop.Venster ? Color.FromArgb(241, 112, 122) : Color.FromArgb(232, 17, 35))) g.FillRectangle(b, _venster);
            TekenKruis(g, _venster, rood ? Color.White : tekst, 10);
        }
    }
}
