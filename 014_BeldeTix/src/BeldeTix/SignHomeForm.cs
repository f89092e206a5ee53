/*
 * Builds the signature home window. Three clickable cards open the editors for fixed positions,
 * text rules and tags. Three checkbox lists under the cards preview those items, a combo box picks
 * which signature set is being edited, and a strip shows the library of signature images. The
 * constructor only places controls at fixed pixel positions. Load restores the last chosen set and
 * calls Vernieuw, which rebuilds the combo box and all three lists from the stores. Ticking a list
 * item writes membership into the chosen set through Lid_ItemCheck, and every dialog opened from
 * here is followed by FillStrip and Vernieuw so the screen shows what the dialog changed. The
 * _vullen flag is shared state that silences the change handlers while the code itself fills
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// Everything is laid out with absolute SetBounds coordinates for a 1108 x 690 client area, and
    /// only a few controls carry anchors for resizing.
    /// </summary>
    public class SignHomeForm : Form
    {
        readonly Label lblTitle = new Label();
        readonly LinkLabel lnkHelp = new LinkLabel();
        readonly Label lblSub = new Label();

        /// <summary>
        /// The cards sit side by side at x = 24, 380 and 736. Each is 340 wide with a 16-pixel gap,
        /// and the preview lists below reuse the same x positions.
        /// </summary>
        readonly Card cardSets = new Card();
        readonly Card cardAuto = new Card();
        readonly Card cardTags = new Card();

        /// <summary>
        /// A panel that paints its whole face itself: a frame, a bold title, wrapped body text and
        /// a small drawn page icon, with a highlighted look while the mouse is over it.
        /// </summary>
        sealed class Card : Panel
        {
            /// <summary>
            /// Titel is drawn at (110, 22) and Tekst is wrapped below it. Both are read only in
            /// OnPaint, so setting them after the card is shown needs an Invalidate to appear.
            /// </summary>
            public string Titel = "";
            public string Tekst = "";
            public CardIcon Teken = CardIcon.Set;
            bool _hover;

            public Card()
            {
                // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer makes every
                // repaint, including the one each hover change triggers, draw off-screen first
                // instead of erasing and flickering.
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.White;
                Cursor = Cursors.Hand;
                // The mouse handlers only flip _hover and request a repaint. All colour and
                // border-width choices are made in OnPaint from that flag.
                MouseEnter += (s, e) => { _hover = true; Invalidate(); };
                MouseLeave += (s, e) => { _hover = false; Invalidate(); };
            }

            // kinderen doorklikken laten naar de kaart
            protected override void OnControlAdded(ControlEventArgs e)
            {
                base.OnControlAdded(e);
                // Each added child gets a handler that raises the card's own Click with empty
                // arguments. The handler wired on the card, such as OpenSets, therefore also runs
                // when a child control is clicked.
                e.Control.Click += (s, a) => OnClick(EventArgs.Empty);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                // The rectangle is one pixel smaller than the panel because DrawRectangle covers x
                // through x + width. A 340-wide card gives 0..339, keeping the right and bottom
                // edges inside the client area.
                var rect = new Rectangle(0, 0, Width - 1, Height - 1);
                using (var b = new SolidBrush(_hover ? Color.FromArgb(246, 250, 248) : Color.White))
                    g.FillRectangle(b, rect);
                // On hover the border becomes a 2-pixel green pen instead of a 1-pixel grey one.
                using (var p = new Pen(_hover ? Color.FromArgb(5, 107, 92) : Color.FromArgb(200, 205, 210), _hover ? 2 : 1))
                    g.DrawRectangle(p, rect);
                using (var fTitel = Lang.UiFont(11f, FontStyle.Bold))
                using (var ink = new SolidBrush(Color.FromArgb(35, 45, 55)))
                using (var muted = new SolidBrush(Color.FromArgb(90, 90, 90)))
                {
                    g.DrawString(Titel, fTitel, ink, 110, 22);
                    // The body text wraps in a box from x = 110 to 20 pixels short of the right
                    // edge. For the 340 x 190 cards that box is 210 x 120.
                    g.DrawString(Tekst, Font, muted, new RectangleF(110, 50, Width - 130, Height - 70));
                }
                // The icon is painted last, inside a 70 x 92 box at (24, 24), left of the text
                // column that starts at 110.
                TekenIcoon(g, new Rectangle(24, 24, 70, 92));
            }

            void TekenIcoon(Graphics g, Rectangle vel)
            {
                var ink = Color.FromArgb(22, 42, 90);
                using (var omlijning = new Pen(Color.FromArgb(175, 180, 185)))
                using (var grijs = new SolidBrush(Color.FromArgb(224, 227, 230)))
                using (var inktp = new SolidBrush(ink))
                using (var krabbel = new Pen(ink, 1.6f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                {
                    g.FillRectangle(Brushes.White, vel);
                    g.DrawRectangle(omlijning, vel);
                    for (int i = 0; i < 6; i++)
                        g.FillRectangle(grijs, vel.X + 8, vel.Y + 12 + i * 9, (i == 5 ? vel.Width - 30 : vel.Width - 16), 3);
                    // The tag variant covers the third text line (i = 2, y offset 12 + 18) with a
                    // white strip and writes tag-like text over it, then adds a signature scribble
                    // lower on the page.
                    if (Teken == CardIcon.Tags)
                    {
                        // een zichtbaar tagblok met letters
                        using (var tagf = new Font("Consolas", 7f, FontStyle.Bold))
                        using (var tagink = new SolidBrush(ink))
                        {
                            // The strip starts 3 pixels above that line and is 11 high, so the
                            // grey bar underneath is fully hidden before the text is written.
                            g.FillRectangle(Brushes.White, vel.X + 6, vel.Y + 12 + 2 * 9 - 3, vel.Width - 12, 11);
                            g.DrawString(">#>" + "naam", tagf, tagink, vel.X + 6, vel.Y + 12 + 2 * 9 - 4);
                        }
                        g.DrawBezier(krabbel,
                            new PointF(vel.X + 10, vel.Y + 66), new PointF(vel.X + 20, vel.Y + 72),
                            new PointF(vel.X + 30, vel.Y + 60), new PointF(vel.X + 42, vel.Y + 68));

                    }
                    else if (Teken == CardIcon.Set)
                    {
                        // The Set variant places a scribble in the bottom-right corner, framed by
                        // a dashed translucent rectangle 34 x 22 that starts 38 pixels from the
                        // right edge.
                        g.DrawBezier(krabbel,
                            new PointF(vel.Right - 34, vel.Bottom - 16), new PointF(vel.Right - 26, vel.Bottom - 10),
                            new PointF(vel.Right - 18, vel.Bottom - 22), new PointF(vel.Right - 8, vel.Bottom - 14));
                        using (var puntjes = new Pen(Color.FromArgb(150, 5, 107, 92)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                            g.DrawRectangle(puntjes, vel.Right - 38, vel.Bottom - 28, 34, 22);
                    }
                    else
                    {
                        // Every value other than Tags and Set ends here, which in practice is
                        // Auto. It draws a translucent yellow highlight behind the fourth text
                        // line, redraws that line in ink and adds a scribble below.
                        using (var geel = new SolidBrush(Color.FromArgb(120, 255, 214, 0)))
                            g.FillRectangle(geel, vel.X + 8, vel.Y + 12 + 3 * 9 - 2, 30, 7);
                        g.FillRectangle(inktp, vel.X + 8, vel.Y + 12 + 3 * 9, 30, 3);
                        g.DrawBezier(krabbel,
                            new PointF(vel.X + 10, vel.Y + 62), new PointF(vel.X + 20, vel.Y + 68),
                            new PointF(vel.X + 30, vel.Y + 56), new PointF(vel.X + 42, vel.Y + 64));
                    }
                }
            }
        }

        /// <summary>
        /// Selects which drawing TekenIcoon makes. Only Tags and Set are tested by name; Auto is
        /// the fallback branch.
        /// </summary>
        enum CardIcon { Set, Auto, Tags }

        // vinkjes voor het leesvenster; grijs is alleen kijkwerk, het bewaren is dicht
        readonly Label lblSetsKop = new Label();
        readonly Label lblRegelsKop = new Label();
        readonly Label lblTagsKop = new Label();
        /// <summary>
        /// The three lists and the three empty-state labels below are handled as index-aligned
        /// arrays in the constructor: index 0 for fixed positions, 1 for rules, 2 for tags.
        /// </summary>
        readonly ListView lvSets = new ListView();
        readonly ListView lvRegels = new ListView();
        readonly ListView lvTags = new ListView();
        readonly Label lblSetsLeeg = new Label();
        readonly Label lblRegelsLeeg = new Label();
        readonly Label lblTagsLeeg = new Label();
        /// <summary>
        /// One shared ToolTip for the form. Vernieuw_ calls SetToolTip again on each refresh, which
        /// replaces the earlier text for the same control.
        /// </summary>
        readonly ToolTip _tip = new ToolTip();

        /// <summary>
        /// Shorthand that passes a translation key and its fallback text to Lang.T.
        /// </summary>
        static string T(string key, string fallback) { return Lang.T(key, fallback); }

        readonly Label lblHset = new Label();
        readonly ComboBox cbHset = new ComboBox();
        readonly Button btnHNieuw = new Button();
        readonly Button btnHHernoem = new Button();
        readonly Button btnHKopie = new Button();
        readonly Button btnHWeg = new Button();
        readonly Label lblHsetUitleg = new Label();
        /// <summary>
        /// Internal name of the set being edited. The combo box shows a display form, converted
        /// with Handtekeningsets.Weergave and UitWeergave. This same name is also the fallback
        /// whenever the chosen set can no longer be found or was deleted.
        /// </summary>
        string _hset = "all-signatures-enabled";
        /// <summary>
        /// Computed on every read, so it follows _hset immediately after any reassignment.
        /// </summary>
        bool AlleAan { get { return Handtekeningsets.IsAlleAan(_hset); } }

        readonly Label lblLib = new Label();
        /// <summary>
        /// A single horizontal row of library thumbnails. WrapContents is false, so extra items
        /// scroll sideways instead of wrapping.
        /// </summary>
        readonly FlowLayoutPanel _strip = new FlowLayoutPanel();
        readonly LinkLabel lnkLib = new LinkLabel();

        readonly LinkLabel lnkClassic = new LinkLabel();
        readonly Button btnClose = new Button();

        /// <summary>
        /// Receives Toon after each successful change and Waarschuw when saving a set returns
        /// false.
        /// </summary>
        readonly Bewaarmelder _melder = new Bewaarmelder();

        /// <summary>
        /// Returns the first manifest resource whose name ends in .ico. If none loads, it falls
        /// back to the icon associated with the running executable, and if that also throws, it
        /// returns null.
        /// </summary>
        static System.Drawing.Icon LoadAppIcon()
        {
            try
            {
                var res = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (var name in res.GetManifestResourceNames())
                {
                    if (!name.EndsWith(".ico", System.StringComparison.OrdinalIgnoreCase)) continue;
                    using (var s = res.GetManifestResourceStream(name))
                        if (s != null) return new System.Drawing.Icon(s);
                }
            }
            catch { }
            try { return System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        public SignHomeForm()
        {
            // Layout is suspended while the many SetBounds calls run and resumed with
            // ResumeLayout(false) once all controls are added.
            SuspendLayout();
            Text = T("sig_home_title", "Handtekeningen");
            StartPosition = FormStartPosition.CenterScreen;
            // With AutoScaleMode.None nothing is rescaled for DPI or font size, so all coordinates
            // in this file are raw pixels.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1108, 690);
            MinimumSize = new Size(900, 660);
            BackColor = SystemColors.Control;
            Font = Lang.UiFont(8.25f);
            Icon = LoadAppIcon();

            lblTitle.Text = Text;
            lblTitle.Font = Lang.UiFont(14f, FontStyle.Bold); lblTitle.ForeColor = System.Drawing.Color.FromArgb(35, 45, 55);
            lblTitle.SetBounds(24, 20, 500, 28);
            lnkHelp.Text = T("sig_help", "Help");
            // Anchored top-right at x = 1032, so the help link stays beside the right edge when
            // the window is resized.
            lnkHelp.SetBounds(1032, 26, 60, 18); lnkHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Any exception from opening the help page is swallowed, so the form keeps running.
            lnkHelp.LinkClicked += (s, e) => { try { FB.Start_url(FB.trkw("faqaddsignature")); } catch { } };

            lblSub.Text = T("sig_home_sub", "Wat wil je doen?"); lblSub.ForeColor = System.Drawing.Color.FromArgb(90, 90, 90);
            lblSub.SetBounds(24, 52, 500, 18);

            // handtekeningsetten
            lblHset.Text = T("SIG_HSET_LABEL", "Handtekeningset:");
            lblHset.Font = Lang.UiFont(9f, FontStyle.Bold); lblHset.SetBounds(24, 86, 130, 20);
            lblHset.TextAlign = ContentAlignment.MiddleLeft;
            cbHset.DropDownStyle = ComboBoxStyle.DropDownList; cbHset.SetBounds(158, 85, 230, 24);
            // Ignored while _vullen is set or nothing is selected, so refills don't save a choice.
            // Otherwise the display text is turned back into the internal name, written under the
            // same section and key that Load reads, and the view is rebuilt.
            cbHset.SelectedIndexChanged += (s, e) =>
            {
                if (_vullen || cbHset.SelectedItem == null) return;
                _hset = Handtekeningsets.UitWeergave(cbHset.SelectedItem.ToString());
                try { FB.winivar("Signing", "LaatsteHandtekeningset", _hset); } catch { }
                Vernieuw();
            };
            // Buttons are packed left to right with a 6-pixel gap. The new-set button is 110 wide
            // and the others 90, giving x = 398, 514, 610 and 706.
            int hx = 398;
            foreach (Button b in new[] { btnHNieuw, btnHHernoem, btnHKopie, btnHWeg })
            {
                b.SetBounds(hx, 84, b == btnHNieuw ? 110 : 90, 26);
                hx += b.Width + 6;
            }
            btnHNieuw.Text = T("sig_mgr_new", "+ Nieuwe set");
            btnHHernoem.Text = T("sig_mgr_rename", "Hernoem");
            btnHKopie.Text = T("sig_mgr_dup", "Kopieer");
            btnHWeg.Text = T("sig_mgr_del", "Verwijder");
            btnHNieuw.Click += (s, e) => HsetNieuw();
            btnHHernoem.Click += (s, e) => HsetHernoem();
            btnHKopie.Click += (s, e) => HsetKopie();
            btnHWeg.Click += (s, e) => HsetWeg();
            // toon meteen waar de set voor dient
            lblHsetUitleg.SetBounds(158, 114, 926, 20);
            lblHsetUitleg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblHsetUitleg.TextAlign = ContentAlignment.MiddleLeft;
            lblHsetUitleg.AutoEllipsis = true; lblHsetUitleg.UseMnemonic = false;
            _tip.SetToolTip(cbHset, T("SIG_HSET_TIP", "Kies hier welke set je bewerkt. In Word, Excel, Drag & Drop, de printerwerkbalk en het SendReady-label kies je welke set er bij het omzetten meedoet. Zonder set werken alleen de tags."));

            cardSets.Titel = T("SIG_HOME_VAST", "Vaste plekken");
            cardSets.Tekst = T("SIG_HOME_VAST_SUB", "Een paraaf of handtekening op een vaste plek in de PDF, bijvoorbeeld rechtsonder op elke pagina. Doet mee als de gekozen handtekeningset hem aanvinkt.");
            // Each card's Click opens its editor. Through Card.OnControlAdded, clicks on any child
            // added to a card end up here as well.
            cardSets.Teken = CardIcon.Set; cardSets.SetBounds(24, 144, 340, 190);
            cardSets.Click += (s, e) => OpenSets();

            cardAuto.Titel = T("sig_home_auto", "Automatisch tekenen");
            cardAuto.Tekst = T("SIG_HOME_AUTO_SUB3", "Laat de handtekening zichzelf plaatsen op de plek waar een bepaalde tekst staat - bijvoorbeeld je naam onder de groet van je brief. Doet mee als de gekozen handtekeningset de regel aanvinkt.");
            cardAuto.Teken = CardIcon.Auto; cardAuto.SetBounds(380, 144, 340, 190);
            cardAuto.Click += (s, e) => OpenAuto();

            cardTags.Titel = T("sig_home_tags", "Handtekening-tags");
            cardTags.Tekst = T("SIG_HOME_TAGS_SUB2", "Bepaal in het document zelf waar de handtekening komt: zet >#>naam-25% in de tekst. Zonder handtekeningset werken alle tags; een set vinkt aan welke. Hier geef je tagnamen uit.");
            cardTags.Teken = CardIcon.Tags; cardTags.SetBounds(736, 144, 340, 190);
            cardTags.Click += (s, e) => OpenTags();

            // leesvensters: elke pagina toont wat er is voordat je klikt
            var kopjes = new[] { lblSetsKop, lblRegelsKop, lblTagsKop };
            var lijsten = new[] { lvSets, lvRegels, lvTags };
            var leges = new[] { lblSetsLeeg, lblRegelsLeeg, lblTagsLeeg };
            for (int i = 0; i < 3; i++)
            {
                // Column x positions are 24, 380 and 736, matching the cards above.
                int cx = 24 + i * 356;
                kopjes[i].SetBounds(cx, 344, 340, 16);
                kopjes[i].AutoEllipsis = true; kopjes[i].ForeColor = System.Drawing.Color.FromArgb(60, 60, 60);
                var lv = lijsten[i];
                lv.SetBounds(cx, 362, 340, 100);
                lv.View = View.Details; lv.HeaderStyle = ColumnHeaderStyle.None;
                lv.FullRowSelect = true; lv.MultiSelect = false; lv.HideSelection = true;
                // Two headerless columns: the item name and the file name. Their widths of 187 and
                // 129 add up to 316, less than the 340-pixel list.
                lv.Columns.Add("", 187); lv.Columns.Add("", 129);
                // The empty label is inset one pixel on every side of its list (cx + 1, 363, 338 x
                // 98 against cx, 362, 340 x 100), so the list border stays visible around it.
                leges[i].SetBounds(cx + 1, 363, 338, 98);
                leges[i].BackColor = System.Drawing.Color.White;
                leges[i].ForeColor = System.Drawing.Color.FromArgb(120, 120, 120);
                leges[i].Padding = new Padding(8, 6, 8, 6);
                leges[i].Cursor = Cursors.Hand; leges[i].UseMnemonic = false;
            }
            // twee vinkjes: normaal in kleur, en een zachtgrijze versie voor de kijkmodus
            _vinkNormaal = MaakVinkjes(false);
            _vinkGrijs = MaakVinkjes(true);
            foreach (var lv in lijsten) lv.CheckBoxes = true;
            lblSetsLeeg.Text = T("SIG_HOME_VAST_LEEG", "Nog geen vaste plekken. Klik op de kaart hierboven: een voorbeeld staat met één klik klaar.");
            lblRegelsLeeg.Text = T("sig_home_regels_leeg", "Nog geen regels. Klik op de kaart hierboven voor een voorbeeldregel.");
            lblTagsLeeg.Text = T("sig_home_tags_leeg", "Nog geen tags. Klik op de kaart hierboven voor een voorbeeldtag.");
            // The empty labels lie over their lists and open the same editor as the card above
            // them.
            lblSetsLeeg.Click += (s, e) => OpenSets();
            lblRegelsLeeg.Click += (s, e) => OpenAuto();
            lblTagsLeeg.Click += (s, e) => OpenTags();

            string uitleg = T("SIG_HSET_VINK_TIP", "Vinkje = doet mee in de gekozen handtekeningset.") + " ";
            _tip.SetToolTip(lvSets, uitleg + T("SIG_HOME_VAST_TIP", "Dubbelklik om de vaste plek te bewerken."));
            _tip.SetToolTip(lvRegels, uitleg + T("SIG_HOME_REGELS_TIP2", "Dubbelklik om de regel te bewerken."));
            _tip.SetToolTip(lvTags, uitleg + T("SIG_HOME_TAGS_TIP2", "Dubbelklik om de tags te beheren."));

            // MouseDown-klikmeter naast het standaardgedrag, vinkjes in de kijkmodus ongedaan
            foreach (var lv in lijsten)
            {
                lv.MouseDown += (s, e) => _dubbel = e.Clicks > 1;
                lv.ItemCheck += Lid_ItemCheck;
            }
            // dubbelklik op een regel of set bewerkt die (de tel gelezen bij MouseDown)
            lvSets.MouseDoubleClick += (s, e) => { _dubbel = false; var it = lvSets.GetItemAt(e.X, e.Y); if (it != null) OpenSet(it.Text); };
            // Any double-click on the tags list opens the tags dialog, whichever row was hit.
            lvTags.MouseDoubleClick += (s, e) => { _dubbel = false; OpenTags(); };
            lvRegels.MouseDoubleClick += (s, e) =>
            {
                _dubbel = false;
                var it = lvRegels.GetItemAt(e.X, e.Y);
                // Each rule item's Tag holds its Naamregel. The as cast gives null for anything
                // else, and EditRegel returns on null.
                if (it != null) EditRegel(it.Tag as Naamregel);
            };

            lblLib.Text = T("sig_home_lib", "Jouw handtekeningen");
            lblLib.Font = Lang.UiFont(8.25f, FontStyle.Bold); lblLib.SetBounds(24, 476, 300, 16);
            // The strip is 928 pixels wide; the manage link sits to its right at x = 968.
            _strip.SetBounds(24, 494, 928, 110);
            _strip.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _strip.BackColor = Color.White; _strip.BorderStyle = BorderStyle.FixedSingle;
            _strip.AutoScroll = true; _strip.WrapContents = false; _strip.Padding = new Padding(6);
            lnkLib.Text = T("sig_home_lib_manage", "Beheren…");
            lnkLib.SetBounds(968, 494, 100, 18); lnkLib.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The library dialog is opened with no preselected file, and the strip is rebuilt
            // afterwards whatever the dialog did.
            lnkLib.LinkClicked += (s, e) => { SignatureLibraryDialog.Choose(this, null); FillStrip(); };

            lnkClassic.Text = T("sig_classic", "Klassiek scherm openen…");
            lnkClassic.SetBounds(24, 652, 300, 18); lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += (s, e) => OpenClassic();
            btnClose.Text = T("sig_close", "Sluiten");
            btnClose.SetBounds(994, 648, 90, 28); btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += (s, e) => Close();

            // The indicator's x is the title's left edge plus its measured text width plus 24, so
            // it lands just right of the title text.
            _melder.Top = lblTitle.Top + 6; _melder.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_melder);
            _melder.Midden(lblTitle.Left + TextRenderer.MeasureText(lblTitle.Text, lblTitle.Font).Width + 24, 16);

            // In WinForms, controls added earlier sit higher in the z-order. Adding the empty
            // labels before the lists puts them on top, and ToonLeeg also brings them to the
            // front.
            Controls.AddRange(new Control[] { lblTitle, lnkHelp, lblSub, lblHset, cbHset, btnHNieuw, btnHHernoem, btnHKopie, btnHWeg, lblHsetUitleg, cardSets, cardAuto, cardTags,
                lblSetsLeeg, lblRegelsLeeg, lblTagsLeeg, lblSetsKop, lblRegelsKop, lblTagsKop, lvSets, lvRegels, lvTags,
                lblLib, _strip, lnkLib, lnkClassic,
                btnClose });
            ResumeLayout(false);

            // All data filling happens in the Load handler, not in the constructor.
            Load += SignHomeForm_Load;
            // The window position is handed to FB.form_locatie_save under "SignHome", the same key
            // passed to FB.form_locatie_get at the end of Load. Any exception is ignored so
            // closing never fails.
            FormClosing += (s, e) => { try { FB.form_locatie_save(this, "SignHome"); } catch { } };
        }

        /// <summary>
        /// The order matters. The window is fitted to the screen before the strip is filled, the
        /// last chosen set is read before Vernieuw uses _hset, and form_locatie_get runs last,
        /// after every other step.
        /// </summary>
        void SignHomeForm_Load(object sender, EventArgs e)
        {
            try { FB.Run_postinstall_check(); } catch { }
            FitToScreen();
            FillStrip();
            try // de laatst gekozen set
            {
                // An empty result keeps the default set name in _hset.
                string hs = FB.linivar("Signing", "LaatsteHandtekeningset", "");
                if (hs.Length > 0) _hset = hs;
            }
            catch { }
            Vernieuw();
            try { FB.form_locatie_get(this, "SignHome"); } catch { }
        }

        // het venster blijft binnen het werkgebied van het scherm
        void FitToScreen()
        {
            try
            {
                var wa = Screen.FromControl(this).WorkingArea;
                // Shrinks the client area to at most the working area minus 60 pixels. On a 1024 x
                // 728 working area the size becomes 964 x 668; on larger screens it stays 1108 x
                // 690.
                int w = Math.Min(ClientSize.Width, wa.Width - 60), h = Math.Min(ClientSize.Height, wa.Height - 60);
                if (w != ClientSize.Width || h != ClientSize.Height) ClientSize = new Size(w, h);
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the library strip: one thumbnail per file from SignatureStore.LibraryFiles,
        /// then a "+" button, then an empty-state note if there were no files.
        /// </summary>
        void FillStrip()
        {
            var oud = new List<Control>();
            // The old controls are copied to a list first, because removing them while enumerating
            // _strip.Controls would change the collection being walked. Each one is disposed after
            // removal.
            foreach (Control c in _strip.Controls) oud.Add(c);
            foreach (Control c in oud) { _strip.Controls.Remove(c); c.Dispose(); }

            // Each thumbnail is 120 x 80 and shows its file path as a tooltip. Clicking it opens
            // the library dialog on that file and rebuilds the strip.
            foreach (string f in SignatureStore.LibraryFiles())
            {
                var th = new SignThumb();
                th.Size = new Size(120, 80);
                th.Margin = new Padding(4);
                th.Cursor = Cursors.Hand;
                th.File = f;
                var tip = new ToolTip(); tip.SetToolTip(th, f);
                th.Click += (s, e) => { SignatureLibraryDialog.Choose(this, f); FillStrip(); };
                _strip.Controls.Add(th);
            }
            // The add button is always appended after the thumbnails, so it sits at the end of the
            // row.
            var plus = new Button();
            plus.Text = "+";
            plus.Font = Lang.UiFont(14f);
            plus.Size = new Size(60, 80); plus.Margin = new Padding(4);
            plus.FlatStyle = FlatStyle.Flat; plus.BackColor = Color.White;
            var tipPlus = new ToolTip(); tipPlus.SetToolTip(plus, T("sig_home_lib_add", "Handtekening toevoegen of maken"));
            plus.Click += (s, e) => { SignatureLibraryDialog.Choose(this, null); FillStrip(); };
            _strip.Controls.Add(plus);
            // A count of 1 means the strip holds only the add button, so there are no library
            // files. The note is then placed to the right of the button.
            if (_strip.Controls.Count == 1)
            {
                var leeg = new Label();
                leeg.Text = T("sig_home_lib_empty", "Nog geen handtekeningen — voeg er een toe met de plusknop.");
                leeg.ForeColor = Color.FromArgb(120, 120, 120);
                leeg.AutoSize = false; leeg.Size = new Size(420, 80); leeg.TextAlign = ContentAlignment.MiddleLeft;
                _strip.Controls.Add(leeg);
            }
        }

        /// <summary>
        /// True while the code itself is filling lists or the combo box. Lid_ItemCheck and the
        /// combo handler return at once while it is set, so programmatic changes are never saved as
        /// user choices.
        /// </summary>
        bool _vullen;
        /// <summary>
        /// Set at MouseDown when the press is part of a double-click, and cleared by each
        /// double-click handler.
        /// </summary>
        bool _dubbel;
        ImageList _vinkNormaal, _vinkGrijs;

        /// <summary>
        /// Wraps Vernieuw_ so _vullen is set for the whole refill and reset in finally, even when
        /// the refill throws and the error is swallowed.
        /// </summary>
        void Vernieuw()
        {
            _vullen = true;
            try { Vernieuw_(); }
            catch { }   // het hulpscherm mag een vullingsstoring niet doen sluiten
            finally { _vullen = false; }
        }

        /// <summary>
        /// Rebuilds the set combo box, the explanation line and all three preview lists. In all-on
        /// mode every item shows as checked with grey checkboxes; otherwise each item's check shows
        /// whether the chosen set contains it.
        /// </summary>
        void Vernieuw_()
        {
            var grijs = Color.FromArgb(120, 120, 120);
            var geel = Color.FromArgb(140, 105, 0);
            // VulHsets runs first so _hset is clamped to a set that still exists before it is
            // read.
            VulHsets();
            bool alles = AlleAan;
            // hs stays null in all-on mode. Every later hs.Bevat call sits behind alles ||, so it
            // only runs when hs was read successfully.
            var hs = alles ? null : Handtekeningsets.Lees(_hset);
            if (!alles && hs == null)
            {   // de set is weg: val terug op alles-aan
                _hset = "all-signatures-enabled"; alles = true; VulHsets();
            }
            // Rename and delete are disabled in all-on mode. HsetHernoem and HsetWeg also check
            // AlleAan themselves.
            btnHHernoem.Enabled = btnHWeg.Enabled = !alles;
            // The places where this set is chosen are listed comma-separated. For example, {Word,
            // Excel} gives "gekozen in Word, Excel" with the fallback text; an empty list gives
            // the "nowhere chosen" text.
            var gek = SetKeuze.GekozenIn(_hset);
            string wat = gek.Count > 0
                ? String.Format(T("sig_home_set_gekozen", "gekozen in {0}"), String.Join(", ", gek.ToArray()))
                : T("sig_home_set_nergens", "nog nergens gekozen");
            lblHsetUitleg.Text = alles ? T("SIG_HSET_ALLES_UITLEG", "Alles aan - om te testen of een regel of tag werkt. Niet te wijzigen.") + "  ·  " + wat : wat;
            // Text turns amber only when a normal set is chosen nowhere yet; all-on mode and sets
            // in use stay grey.
            lblHsetUitleg.ForeColor = (gek.Count > 0 || alles) ? grijs : geel;
            _tip.SetToolTip(lblHsetUitleg, lblHsetUitleg.Text);
            foreach (var lv in new[] { lvSets, lvRegels, lvTags })
            {   // de kijkmodus toont grijze vinkjes en tekst
                // Swapping the StateImageList is what turns the checkboxes grey in all-on mode,
                // because the lists draw state image 0 or 1 from whichever list is attached.
                lv.StateImageList = alles ? _vinkGrijs : _vinkNormaal;
                lv.ForeColor = alles ? Color.FromArgb(90, 90, 90) : SystemColors.WindowText;
            }

            // Each list is cleared and refilled inside BeginUpdate and EndUpdate. Any ItemCheck
            // raised meanwhile is ignored, because Vernieuw has set _vullen.
            lvSets.BeginUpdate(); lvSets.Items.Clear();
            var n = SignatureStore.GetSetNames();
            int gekozenSets = 0;
            foreach (var naam in n)
            {
                var it = new ListViewItem(naam);
                it.Checked = alles || hs.Bevat(Setlid.Vast, naam);
                if (it.Checked) gekozenSets++;
                lvSets.Items.Add(it);
            }
            lvSets.EndUpdate();
            // The header counts checked items, for example "3 van 5" when three of five fixed
            // positions are in the set. With no items it shows the plain title.
            lblSetsKop.Text = n.Count > 0
                ? String.Format(T("SIG_HOME_VAST_KOP", "Vaste plekken: {0} van {1} in deze set"), gekozenSets, n.Count)
                : T("SIG_HOME_VAST", "Vaste plekken");

            lvRegels.BeginUpdate(); lvRegels.Items.Clear();
            var rules = TextRuleStore.GetRules();
            int gekozenRegels = 0;
            foreach (var r in rules)
            {
                // Rules are shown and matched by their Search text. The Tag keeps the rule object
                // for EditRegel and Lid_ItemCheck.
                var it = new ListViewItem(r.Search);
                // UseItemStyleForSubItems must be false, or the grey ForeColor set on the
                // file-name subitem would be ignored in favour of the item's style.
                it.UseItemStyleForSubItems = false;
                it.Checked = alles || hs.Bevat(Setlid.Regel, r.Search);
                it.Tag = r;
                it.SubItems.Add(Bestandsnaam(r.File)).ForeColor = grijs;
                lvRegels.Items.Add(it);
                if (it.Checked) gekozenRegels++;
            }
            lvRegels.EndUpdate();
            lblRegelsKop.Text = rules.Count > 0
                ? String.Format(T("SIG_HOME_REGELS_KOP2", "Tekenregels: {0} van {1} in deze set"), gekozenRegels, rules.Count)
                : T("sig_home_regels_kop0", "Regels");

            lvTags.BeginUpdate(); lvTags.Items.Clear();
            var tags = TextRuleStore.GetTags();
            string scanId = TextRuleStore.ScanId;
            int gekozenTags = 0;
            foreach (var t in tags)
            {
                // The displayed tag text is TextRuleStore.ScanId followed by the tag name, a dash,
                // its size and a percent sign. For example, name "jan" with size 25 ends in
                // "jan-25%".
                var it = new ListViewItem(scanId + t.Name + "-" + t.Size + "%");
                it.UseItemStyleForSubItems = false;
                // Membership of a tag is looked up by t.Name alone, not by the displayed text with
                // its size.
                it.Checked = alles || hs.Bevat(Setlid.Tag, t.Name);
                it.Tag = t;
                it.SubItems.Add(Bestandsnaam(t.File)).ForeColor = grijs;
                lvTags.Items.Add(it);
                if (it.Checked) gekozenTags++;
            }
            lvTags.EndUpdate();
            lblTagsKop.Text = tags.Count > 0
                ? String.Format(T("SIG_HOME_TAGS_KOP2", "Tags: {0} van {1} in deze set - als de code in het document staat"), gekozenTags, tags.Count)
                : T("sig_home_tags_kop0", "Tags");

            // Shows each empty label only when its list has no items.
            ToonLeeg(lvSets, lblSetsLeeg); ToonLeeg(lvRegels, lblRegelsLeeg); ToonLeeg(lvTags, lblTagsLeeg);
            // Headers use AutoEllipsis, so each header's full text is repeated as its tooltip.
            foreach (var k in new[] { lblSetsKop, lblRegelsKop, lblTagsKop }) _tip.SetToolTip(k, k.Text);
        }

        // klem terug naar de handtekenset die het programma werkelijk kent
        void VulHsets()
        {
            // The previous _vullen is saved and restored rather than cleared. When Vernieuw_ calls
            // this, the flag therefore stays true for the rest of that refill.
            bool oud = _vullen; _vullen = true;
            try
            {
                cbHset.BeginUpdate(); cbHset.Items.Clear();
                foreach (string w in Handtekeningsets.KeuzelijstWeergave()) cbHset.Items.Add(w);
                int idx = -1;
                for (int i = 0; i < cbHset.Items.Count; i++)
                    if (string.Equals(cbHset.Items[i].ToString(), Handtekeningsets.Weergave(_hset), StringComparison.OrdinalIgnoreCase)) idx = i;
                // When the current set isn't listed, the first entry is selected. _hset is then
                // overwritten from that entry on the next lines, so it always ends up naming an
                // item actually in the list.
                if (idx < 0) { idx = 0; _hset = "all-signatures-enabled"; }
                cbHset.SelectedIndex = idx;
                _hset = Handtekeningsets.UitWeergave(cbHset.Items[idx].ToString());
                cbHset.EndUpdate();
            }
            finally { _vullen = oud; }
        }

        // vinkjes in twee kleuren: normaal of grijs
        static ImageList MaakVinkjes(bool grijs)
        {
            var il = new ImageList() { ImageSize = new Size(16, 16), ColorDepth = ColorDepth.Depth32Bit };
            foreach (bool aan in new[] { false, true })
            {
                var bmp = new Bitmap(16, 16);
                using (var g = Graphics.FromImage(bmp))
                {
                    var toestand = aan
                        ? (grijs ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedDisabled : System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal)
                        : (grijs ? System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedDisabled : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
                    var sz = System.Windows.Forms.CheckBoxRenderer.GetGlyphSize(g, toestand);
                    // The system glyph is centred in the 16-pixel cell. A 13 x 13 glyph is drawn
                    // at (1, 1), because (16 - 13) / 2 rounds down to 1.
                    System.Windows.Forms.CheckBoxRenderer.DrawCheckBox(g,
                        new System.Drawing.Point((16 - sz.Width) / 2, (16 - sz.Height) / 2), toestand);
                }
                il.Images.Add(bmp);
            }
            return il;
        }

        /// <summary>
        /// Turns a user's tick into a change of set membership and saves it. Ticks during refills
        /// are ignored. Ticks from a double-click or in all-on mode are undone by keeping the
        /// current value.
        /// </summary>
        void Lid_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_vullen) return;
            if (_dubbel || AlleAan)
            {   // geen vinkje kantelen na een dubbelklik of in de testmodus: teken terug
                e.NewValue = e.CurrentValue; return;
            }
            var lv = (ListView)sender;
            var it = lv.Items[e.Index];
            Setlid soort;
            string naam;
            // The key depends on the list: the set name from the item text, the rule's Search, or
            // the tag's Name. These are the same keys Vernieuw_ passes to Bevat.
            if (lv == lvSets) { soort = Setlid.Vast; naam = it.Text; }
            else if (lv == lvRegels) { soort = Setlid.Regel; naam = ((Naamregel)it.Tag).Search; }
            else { soort = Setlid.Tag; naam = ((Tagdefinitie)it.Tag).Name; }

            var hs = Handtekeningsets.Lees(_hset);
            // If the set can no longer be read, nothing is saved. The tick stays on screen until
            // the next refresh.
            if (hs == null) return;
            // The membership change follows NewValue, the state the checkbox is about to take,
            // because ItemCheck fires before Checked changes.
            hs.Zet(soort, naam, e.NewValue == CheckState.Checked);
            if (Handtekeningsets.Bewaar(hs)) _melder.Toon();
            else _melder.Waarschuw(T("SIG_HSET_NIET_BEWAARD", "Niet bewaard"));
            // The rebuild is posted with BeginInvoke so it runs after this ItemCheck event
            // returns, rather than clearing the list while it is still processing the check.
            BeginInvoke(new Action(Vernieuw));
        }

        /// <summary>
        /// Asks for a name and creates the set. On success it switches to the new set, stores the
        /// choice and shows the save indicator. Vernieuw runs even when creation returns false.
        /// </summary>
        void HsetNieuw()
        {
            string naam = VraagNaam(T("sig_mgr_new_title", "Nieuwe handtekeningset"), "");
            if (naam == null) return;
            if (Handtekeningsets.Nieuw(naam))
            {
                _hset = naam.Trim(); Onthoud(); _melder.Toon();
            }
            Vernieuw();
        }

        /// <summary>
        /// The old name is kept so it can be passed to both HernoemSet and SetKeuze.Hernoemd.
        /// SetKeuze is called only after HernoemSet succeeds.
        /// </summary>
        void HsetHernoem()
        {
            if (AlleAan) return;
            string oud = _hset;
            string naam = VraagNaam(T("SIG_HSET_HERNOEM_TITEL", "Handtekeningset hernoemen"), oud);
            if (naam == null) return;
            if (Handtekeningsets.HernoemSet(oud, naam))
            {
                SetKeuze.Hernoemd(oud, naam.Trim());
                _hset = naam.Trim(); Onthoud(); _melder.Toon();
            }
            Vernieuw();
        }

        /// <summary>
        /// The proposed name comes from Naamkopie.Volgende, given the current set's display name
        /// and a test for names that already exist. The copy receives the register data and all
        /// current set names alongside the source and target names.
        /// </summary>
        void HsetKopie()
        {
            string naam = VraagNaam(T("SIG_HSET_KOPIE_TITEL", "Handtekeningset kopiëren"),
                Naamkopie.Volgende(Handtekeningsets.Weergave(_hset),
                    x => Handtekeningsets.Bestaat(x) != null));
            if (naam == null) return;
            if (Handtekeningsets.Kopieer(_hset, naam, Tekenopslag.UitRegister(), SignatureStore.GetSetNames()))
            {
                _hset = naam.Trim(); Onthoud(); _melder.Toon();
            }
            Vernieuw();
        }

        /// <summary>
        /// Asks first, with No as the default button. After a successful delete the form falls back
        /// to the all-on set and stores that choice.
        /// </summary>
        void HsetWeg()
        {
            if (AlleAan) return;
            if (MessageBox.Show(this,
                    String.Format(T("SIG_HSET_WEG_VRAAG", "Handtekeningset \"{0}\" verwijderen?\n\nDe vaste plekken, regels en tags zelf blijven bestaan. Waar deze set gekozen staat, doen daarna alleen de tags mee."), _hset),
                    T("sig_mgr_del", "Verwijder"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            if (Handtekeningsets.VerwijderSet(_hset))
            {
                _hset = "all-signatures-enabled"; Onthoud(); _melder.Toon();
            }
            Vernieuw();
        }

        // onthoud welke set er gekozen is
        void Onthoud()
        {
            try { FB.winivar("Signing", "LaatsteHandtekeningset", _hset); }
            catch { }
        }

        /// <summary>
        /// Shows a small modal name dialog and returns the trimmed name on OK, or null on cancel.
        /// It stays open while the name is invalid or belongs to another set, showing the reason in
        /// an orange label.
        /// </summary>
        string VraagNaam(string titel, string start)
        {
            using (var f = new Form())
            {
                f.Text = titel; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent; f.MinimizeBox = f.MaximizeBox = false;
                f.ShowInTaskbar = false; f.AutoScaleMode = AutoScaleMode.None; f.Font = Font;
                f.ClientSize = new System.Drawing.Size(380, 120);
                var lbl = new Label() { Text = T("SIG_HSET_NAAM", "Naam van de handtekeningset:"), AutoSize = true, Location = new System.Drawing.Point(12, 12) };
                var txt = new TextBox() { Text = start, Location = new System.Drawing.Point(12, 32), Width = 356 };
                var fout = new Label() { ForeColor = System.Drawing.Color.FromArgb(170, 60, 0), Location = new System.Drawing.Point(12, 58), Size = new System.Drawing.Size(356, 18), AutoEllipsis = true };
                var ok = new Button() { Text = T("KNOP_OPSLAAN", "Opslaan"), Location = new System.Drawing.Point(196, 84), Size = new System.Drawing.Size(84, 26) };
                var no = new Button() { Text = T("KNOP_ANNULEREN", "Annuleren"), Location = new System.Drawing.Point(284, 84), Size = new System.Drawing.Size(84, 26), DialogResult = DialogResult.Cancel };
                f.Controls.AddRange(new Control[] { lbl, txt, fout, ok, no });
                f.AcceptButton = ok; f.CancelButton = no;
                string uit = null;
                ok.Click += (s, e) =>
                {
                    string v = txt.Text.Trim();
                    string best = Handtekeningsets.Bestaat(v);
                    // zelfde allows a name that differs from the starting name only in case.
                    // Renaming "Kantoor" to "kantoor" finds an existing set but is not rejected.
                    bool zelfde = start.Length > 0 && string.Equals(v, start, StringComparison.OrdinalIgnoreCase);
                    if (!Handtekeningsets.GeldigeNaam(v)) fout.Text = T("SIG_HSET_NAAM_FOUT", "Vul een naam in zonder : ; < of >.");
                    else if (best != null && !zelfde) fout.Text = T("sig_mgr_nameexists", "Er bestaat al een set met deze naam.");
                    else if (v == start && best != null) { f.DialogResult = DialogResult.Cancel; }
                    else { uit = v; f.DialogResult = DialogResult.OK; }
                };
                // uit is only set on the OK path, so a Cancel or closed dialog always returns
                // null.
                return f.ShowDialog(this) == DialogResult.OK ? uit : null;
            }
        }

        /// <summary>
        /// Shows the overlay label only for an empty list, and raises it above the list so it
        /// covers the blank area.
        /// </summary>
        static void ToonLeeg(ListView lv, Label leeg)
        {
            leeg.Visible = lv.Items.Count == 0;
            if (leeg.Visible) leeg.BringToFront();
        }

        /// <summary>
        /// Null or empty input gives an empty string. If Path.GetFileName throws, the whole input
        /// string is shown instead.
        /// </summary>
        static string Bestandsnaam(string pad)
        {
            try { return String.IsNullOrEmpty(pad) ? "" : Path.GetFileName(pad); }
            catch { return pad ?? ""; }
        }

        /// <summary>
        /// r.Search is saved before the dialog in case the dialog changes it. Save then receives
        /// both the edited rule and its previous search text.
        /// </summary>
        void EditRegel(Naamregel r)
        {
            if (r == null) return;
            string oud = r.Search;
            if (RuleEditorDialog.Edit(this, r)) { TextRuleStore.Save(r, oud); _melder.Toon(); }
            FillStrip(); Vernieuw();
        }

        void OpenSets() { OpenSet(null); }

        /// <summary>
        /// A name, as passed from a double-click, is handed to SignatureStore.SetLastSet before the
        /// dialog opens. OpenSets passes null, so the card click leaves that value untouched.
        /// </summary>
        void OpenSet(string naam)
        {
            if (!String.IsNullOrEmpty(naam)) SignatureStore.SetLastSet(naam);
            using (var f = new SignSetsForm()) f.ShowDialog(this);
            FillStrip(); Vernieuw();
        }

        void OpenAuto()
        {
            using (var f = new AutoSignForm()) f.ShowDialog(this);
            FillStrip(); Vernieuw();
        }

        /// <summary>
        /// Supplies tour pages only for the key "rhs" and returns null for anything else. The two
        /// pages are steps counted from 4 of 8. Velden builds its control array only when called,
        /// and the last page's button starts the next tour step with Startstap.Start and closes
        /// this form.
        /// </summary>
        public Startstap.Actie Extra(string kort)
        {
            if (kort != "rhs") return null;
            var a = new Startstap.Actie();
            a.Kop = T("STARTSTAP_RHS_KOP", "Rondleiding: je handtekening op een document");
            a.Eerste = 4; a.Totaal = 8;
            a.Paginas = new[]
            {
                new Startstap.Pagina() { Velden = () => new[] { (Control)cardAuto, lblRegelsKop, lvRegels },
                    Tekst = T("STARTSTAP_RHS_REGEL", "De tweede manier: een regel. Evriza zoekt in je document een woord of zin, zoals je naam onder de groet, en zet de handtekening daar vlak bij. Handig als de groet niet altijd op dezelfde plek staat, zoals bij brieven van wisselende lengte. Per handtekeningset kies je welke regels meedoen.") },
                new Startstap.Pagina() { Velden = () => new[] { (Control)cardTags, lblTagsKop, lvTags },
                    Tekst = T("STARTSTAP_RHS_TAG", "De derde manier: een tag. Je typt een code op de plek waar de handtekening moet komen, zoals >#>Jan-25%; Evriza zet hem daar in die grootte en haalt de code weg. Dat werkt in elk document, uit welk programma ook: Word, Excel, je boekhoudpakket of een webpagina die je afdrukt. Zonder handtekeningset doen alle tags mee. Daarna in Drag & Drop de proef met de vaste plekken van de voorbeeldset."),
                    Knop = T("STARTSTAP_RLH_NAAR_DND", "Door naar Drag & Drop"),
                    Doe = () => { Startstap.Start("IxveNo.exe", "rhs"); Close(); } } };
            return a;
        }

        void OpenTags()
        {
            using (var f = new TagsDialog()) f.ShowDialog(this);
            FillStrip(); Vernieuw();
        }

        void OpenClassic()
        {
            // The classic screen opens only when ClassicEnvironmentOk passes. Afterwards the strip
            // and lists are rebuilt like after every other dialog.
            if (!ClassicEnvironmentOk()) return;
            using (var f = new Form1()) f.ShowDialog(this);
            FillStrip(); Vernieuw();
        }

        // De klassieke route heeft de Postinstall/Check-programma's naast de gestarte exe nodig.
        bool ClassicEnvironmentOk()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var ontbreekt = new List<string>();
            try
            {
                if (FB.linivar("Run", "PostInstall", "0") == "0" && !File.Exists(Path.Combine(dir, "Evriza_Postinstall.exe")))
                    ontbreekt.Add("Evriza_Postinstall.exe");
                if (FB.linivar("Run", "Checkdated", "01-12-2017") != DateTime.Now.ToString("dd-MM-yyyy") && !File.Exists(Path.Combine(dir, "PelroRen.exe")))
                    ontbreekt.Add("PelroRen.exe");
            }
            catch { return true; } // let liever de klassieke route zelf bewaken dan haar hier blokkeren
            // With nothing missing the classic route is allowed. Otherwise a message lists each
            // missing file and the directory searched, and false is returned.
            if (ontbreekt.Count == 0) return true;
            MessageBox.Show(this,
                T("sig_classic_env", "Het klassieke scherm kan hier niet starten: het verwacht een complete Evriza-installatie naast dit programma.") + Environment.NewLine + Environment.NewLine +
                String.Join(Environment.NewLine, ontbreekt.ToArray()) + Environment.NewLine + dir,
                "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
