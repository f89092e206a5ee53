/*
 * Shows the start screen as a centred card with a title, a drop area holding the open button, a
 * row of two or three smaller start buttons, up to eight recent-file buttons and an optional link
 * below the card. Every click goes through Meld, or its own handler for recent buttons, to a
 * public event, so the host decides what happens. OnLayout computes the card and drop-area
 * rectangles from the flags and the recent count, and OnPaint draws those rectangles behind the
 * child controls. Properties that change the arrangement therefore call PerformLayout before the
 * next paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het beginscherm zonder document: een sleepvak met de knop om een PDF te openen, de
    /// voorbeeld-PDF, handtekening oefenen, de briefpapier-demo, de recente bestanden en de
    /// wissel naar de andere weergave. Het scherm meldt alleen wat er gekozen is.
    /// </summary>
    internal class StartView : UserControl
    {
        public event EventHandler OpenClicked;
        public event EventHandler ExampleClicked;
        public event EventHandler PracticeSignatureClicked;
        public event EventHandler LetterheadDemoClicked;
        /// <summary>
        /// Carries the full path of the clicked recent file, not the shorter text shown on the
        /// button.
        /// </summary>
        public event EventHandler<string> RecentClicked;
        public event EventHandler AndereWeergaveClicked;

        /// <summary>
        /// Upper bound for the card width; OnLayout shrinks it to the client width minus 40 but
        /// never below 260.
        /// </summary>
        private const int KaartBreedte = 560;
        /// <summary>
        /// Caps how many recent buttons are built, however many paths SetRecentFiles receives.
        /// </summary>
        private const int MaxRecent = 8;

        private readonly Label _titel = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label _sleep = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent };
        private readonly FlatKnop _open = new FlatKnop { Primair = true };
        private readonly FlatKnop _voorbeeld = new FlatKnop();
        private readonly FlatKnop _oefenen = new FlatKnop { GereedschapIcoon = Gereedschap.Handtekening };
        private readonly FlatKnop _briefpapier = new FlatKnop { GereedschapIcoon = Gereedschap.Briefpapier };
        private readonly Label _recentKop = new Label { AutoSize = false, TextAlign = ContentAlignment.BottomLeft };
        /// <summary>
        /// Recent buttons are created by SetRecentFiles and owned here; each call removes and
        /// disposes the previous ones first.
        /// </summary>
        private readonly List<FlatKnop> _recent = new List<FlatKnop>();
        private readonly LinkLabel _wissel = new LinkLabel { AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 450, ReshowDelay = 120 };

        private Color _accent = Theme.Accent;
        /// <summary>
        /// _dragActive only changes colours, _toonBriefpapier and _toonWissel change the layout,
        /// and _inNieuweSchil only changes the link text.
        /// </summary>
        private bool _dragActive, _toonBriefpapier = true, _inNieuweSchil, _toonWissel;
        /// <summary>
        /// Set in OnLayout and read in OnPaint; both stay empty until the first layout, which
        /// OnPaint detects through the card width.
        /// </summary>
        private Rectangle _kaart, _sleepVak;

        public StartView()
        {
            BackColor = Theme.CanvasBack;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);

            _titel.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _titel.ForeColor = Theme.Tekst;
            _titel.BackColor = Theme.Vlak;
            _sleep.Font = Theme.Normaal;
            _sleep.ForeColor = Theme.TekstZacht;
            _recentKop.Font = Theme.Vet;
            _recentKop.ForeColor = Theme.Tekst;
            _recentKop.BackColor = Theme.Vlak;
            _wissel.Font = Theme.Normaal;
            _wissel.BackColor = Color.Transparent;

            _open.Click += (s, e) => Meld(OpenClicked);
            // Clicking the drop text also raises OpenClicked, so that label works as a second open
            // button.
            _sleep.Click += (s, e) => Meld(OpenClicked);
            _sleep.Cursor = Cursors.Hand;
            _voorbeeld.Click += (s, e) => Meld(ExampleClicked);
            _oefenen.Click += (s, e) => Meld(PracticeSignatureClicked);
            _briefpapier.Click += (s, e) => Meld(LetterheadDemoClicked);
            _wissel.LinkClicked += (s, e) => Meld(AndereWeergaveClicked);

            Controls.AddRange(new Control[] { _titel, _sleep, _open, _voorbeeld, _oefenen, _briefpapier, _recentKop, _wissel });
            _open.BringToFront();
            // Assigned through the property so the link colours get set along with the field.
            Accent = Theme.Accent;
            ApplyTranslations();
            // Null builds no recent buttons and hides the recent heading, so the card starts
            // without that section.
            SetRecentFiles(null);
        }

        /// <summary>
        /// Raises a plain event with this control as sender; an exception from a handler is passed
        /// to Ui2Log.Fout instead of leaving the click handler.
        /// </summary>
        private void Meld(EventHandler h)
        {
            try { if (h != null) h(this, EventArgs.Empty); }
            catch (Exception ex) { Ui2Log.Fout("beginscherm", ex); }
        }

        /// <summary>De kleur van het sleepvak en de links.</summary>
        public Color Accent
        {
            get { return _accent; }
            set
            {
                _accent = value;
                _wissel.LinkColor = value;
                _wissel.ActiveLinkColor = value;
                Invalidate();
            }
        }

        /// <summary>Of de briefpapier-demo op het beginscherm staat.</summary>
        public bool ShowLetterhead
        {
            get { return _toonBriefpapier; }
            // When hidden, OnLayout also leaves the demo out of the button row, so the other two
            // buttons share its width.
            set { _toonBriefpapier = value; _briefpapier.Visible = value; PerformLayout(); }
        }

        /// <summary>Of dit beginscherm in de nieuwe vensteropbouw staat; dan gaat de wissel terug naar het klassieke venster.</summary>
        public bool InNieuweSchil
        {
            get { return _inNieuweSchil; }
            // Only the link text depends on this flag, so running the translations again is enough
            // to update it.
            set { _inNieuweSchil = value; ApplyTranslations(); }
        }

        /// <summary>Of de wissel naar de andere weergave getoond wordt.</summary>
        public bool ToonWissel
        {
            get { return _toonWissel; }
            // The card is centred with 30 extra pixels reserved below it only while the link is
            // shown.
            set { _toonWissel = value; _wissel.Visible = value; PerformLayout(); }
        }

        /// <summary>Er wordt een PDF boven het venster gesleept: het sleepvak licht op.</summary>
        public bool DragActive
        {
            get { return _dragActive; }
            set
            {
                // Returns early when nothing changes, so repeated drag notifications with the same
                // state cause no repaint.
                if (_dragActive == value) return;
                _dragActive = value;
                _sleep.ForeColor = value ? _accent : Theme.TekstZacht;
                Invalidate();
            }
        }

        /// <summary>
        /// Each text comes from TekstFlyout.Vertaal with a key and a Dutch fallback. Layout runs
        /// afterwards because OnLayout sizes the open button from _open.GewensteBreedte and places
        /// the link by its preferred size.
        /// </summary>
        public void ApplyTranslations()
        {
            _titel.Text = TekstFlyout.Vertaal("start_title", "Waar wil je mee beginnen?");
            _sleep.Text = TekstFlyout.Vertaal("start_drop", "Sleep een PDF hierheen, of");
            _open.Text = TekstFlyout.Vertaal("start_open", "PDF openen…");
            _voorbeeld.Text = TekstFlyout.Vertaal("start_example", "Voorbeeld-PDF openen");
            _oefenen.Text = TekstFlyout.Vertaal("start_practice_sig", "Handtekening oefenen");
            _briefpapier.Text = TekstFlyout.Vertaal("start_lh_demo", "Briefpapier proberen");
            _recentKop.Text = TekstFlyout.Vertaal("start_recent", "Recente bestanden");
            _wissel.Text = _inNieuweSchil
                ? TekstFlyout.Vertaal("start_to_classic", "Terug naar de klassieke weergave")
                : TekstFlyout.Vertaal("start_to_new", "De nieuwe weergave proberen");
            _tip.SetToolTip(_voorbeeld, TekstFlyout.Vertaal("start_example_tip", "Een voorbeeldbestand om alles uit te proberen"));
            _tip.SetToolTip(_oefenen, TekstFlyout.Vertaal("start_practice_sig_tip", "Oefen het plaatsen van een handtekening op de voorbeeld-PDF"));
            _tip.SetToolTip(_briefpapier, TekstFlyout.Vertaal("start_lh_demo_tip", "Zet een voorbeeldset briefpapier klaar en bekijk het resultaat"));
            PerformLayout();
            Invalidate();
        }

        /// <summary>De recente bestanden, nieuwste eerst; de eerste paar komen als knop op het scherm.</summary>
        public void SetRecentFiles(IEnumerable<string> paden)
        {
            SuspendLayout();
            // Old buttons are removed from Controls and disposed before the list is cleared, so
            // repeated calls do not pile up controls.
            foreach (FlatKnop k in _recent) { Controls.Remove(k); k.Dispose(); }
            _recent.Clear();
            if (paden != null)
                foreach (string pad in paden)
                {
                    // Empty paths are skipped and do not count toward MaxRecent; after eight
                    // buttons the remaining paths are ignored.
                    if (string.IsNullOrEmpty(pad)) continue;
                    if (_recent.Count >= MaxRecent) break;
                    // Each click handler captures this local, so every button raises RecentClicked
                    // with its own path.
                    string p = pad;
                    // The button shows a short name from Naam, while the tooltip on the next line
                    // keeps the full path.
                    var k = new FlatKnop { Naadloos = true, Icoon = "›", Text = Naam(p), BackColor = Theme.Vlak };
                    _tip.SetToolTip(k, p);
                    k.Click += (s, e) =>
                    {
                        try { if (RecentClicked != null) RecentClicked(this, p); }
                        catch (Exception ex) { Ui2Log.Fout("beginscherm recent", ex); }
                    };
                    _recent.Add(k);
                    Controls.Add(k);
                }
            // The heading is visible only when at least one recent button exists.
            _recentKop.Visible = _recent.Count > 0;
            // ResumeLayout(false) skips the pending layout; the explicit PerformLayout that
            // follows runs one pass with the final button count.
            ResumeLayout(false);
            PerformLayout();
            Invalidate();
        }

        /// <summary>
        /// Builds the button text as the file name, a dash and the name of the containing folder,
        /// for example Docs\Offertes\brief.pdf gives "brief.pdf — Offertes". A file directly under
        /// a root has no folder name and shows only its file name; if parsing the path throws, the
        /// raw path is shown.
        /// </summary>
        private static string Naam(string pad)
        {
            try
            {
                string map = Path.GetFileName(Path.GetDirectoryName(pad));
                return Path.GetFileName(pad) + (string.IsNullOrEmpty(map) ? "" : "   —  " + map);
            }
            catch { return pad; }
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Card width is the client width minus 40, capped at 560 and at least 260: a 1000 px
            // control gives 560, a 400 px control gives 360, and a 200 px control still gives 260.
            // The contents are inset 24 px on each side, hence binnen = breed - 48.
            int breed = Math.Max(260, Math.Min(KaartBreedte, ClientSize.Width - 40));
            int binnen = breed - 48;

            // Eerst de hoogte van de kaart, dan alles in het midden.
            int hoog = 24 + 34 + 12 + 150 + 14 + 30;
            // The fixed part is 24 top margin, 34 title, 12 gap, 150 drop area, 14 gap and 30
            // button row, which is 264. Recents add a 34 px heading and 28 px per button, and 20
            // px of bottom margin follows, so three recents give 264 + 34 + 84 + 20 = 402.
            if (_recent.Count > 0) hoog += 34 + _recent.Count * 28;
            hoog += 20;
            int x = Math.Max(8, (ClientSize.Width - breed) / 2);
            // Vertical centring includes the 30 px kept for the link. x and y never drop below 8,
            // so on a small control the card stays pinned near the top-left.
            int y = Math.Max(8, (ClientSize.Height - hoog - (_toonWissel ? 30 : 0)) / 2);
            _kaart = new Rectangle(x, y, breed, hoog);

            int lx = x + 24, ly = y + 24;
            _titel.SetBounds(lx, ly, binnen, 34);
            ly += 34 + 12;

            _sleepVak = new Rectangle(lx, ly, binnen, 150);
            _sleep.SetBounds(lx + 2, ly + 28, binnen - 4, 28);
            // The open button width is its preferred width plus 24, at least 160, but the inner
            // width minus 40 wins when the two limits conflict. The button is centred
            // horizontally, 70 px below the top of the drop area.
            int knop = Math.Min(binnen - 40, Math.Max(160, _open.GewensteBreedte + 24));
            _open.SetBounds(lx + (binnen - knop) / 2, ly + 70, knop, 34);
            ly += 150 + 14;

            // De drie kleinere beginpunten naast elkaar.
            var rij = new List<FlatKnop> { _voorbeeld, _oefenen };
            if (_toonBriefpapier) rij.Add(_briefpapier);
            // The row buttons split the inner width evenly with 8 px gaps. With an inner width of
            // 512, three buttons get (512 - 16) / 3 = 165 each and two get (512 - 8) / 2 = 252;
            // integer division can leave a pixel or two unused at the right.
            int gat = 8, elk = (binnen - gat * (rij.Count - 1)) / rij.Count;
            for (int i = 0; i < rij.Count; i++)
                rij[i].SetBounds(lx + i * (elk + gat), ly, elk, 30);
            ly += 30;

            if (_recent.Count > 0)
            {
                // The heading sits 6 px below the button row; each recent button is 26 px high on
                // a 28 px pitch, matching the height added in the card calculation.
                _recentKop.SetBounds(lx, ly + 6, binnen, 26);
                ly += 34;
                foreach (FlatKnop k in _recent)
                {
                    k.SetBounds(lx, ly, binnen, 26);
                    ly += 28;
                }
            }

            Size w = _wissel.PreferredSize;
            // The link sits 10 px below the card and is centred on the card by its preferred size;
            // it is positioned even while hidden.
            _wissel.Location = new Point(x + (breed - w.Width) / 2, _kaart.Bottom + 10);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Nothing is drawn until OnLayout has computed the card.
            if (_kaart.Width <= 0) return;
            using (var b = new SolidBrush(Theme.Vlak)) g.FillRectangle(b, _kaart);
            using (var p = new Pen(Theme.Rand)) g.DrawRectangle(p, _kaart);

            // Het sleepvak: gestreepte rand, bij slepen in de accentkleur en gevuld.
            using (var b = new SolidBrush(_dragActive ? Color.FromArgb(40, _accent) : Theme.RailBack))
                g.FillRectangle(b, _sleepVak);
            // The dashed border is drawn one pixel smaller than _sleepVak so its right and bottom
            // edges fall inside it. While dragging, the border is 2 px wide in the accent colour
            // over a fill of the accent at alpha 40.
            using (var p = new Pen(_dragActive ? _accent : Theme.RandDonker, _dragActive ? 2f : 1f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(p, _sleepVak.X, _sleepVak.Y, _sleepVak.Width - 1, _sleepVak.Height - 1);

            // Een pijl omlaag op een blad, boven de tekst.
            Color tint = _dragActive ? _accent : Theme.TekstZacht;
            int cx = _sleepVak.Left + _sleepVak.Width / 2, top = _sleepVak.Top + 8;
            // The previous smoothing mode is saved here and restored after the arrow, so
            // antialiasing applies only to the arrow.
            var oud = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(tint, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.DrawLine(p, cx, top, cx, top + 14);
                g.DrawLines(p, new[] { new Point(cx - 5, top + 9), new Point(cx, top + 14), new Point(cx + 5, top + 9) });
                g.DrawLine(p, cx - 9, top + 18, cx + 9, top + 18);
            }
            g.SmoothingMode = oud;
        }
    }
}
