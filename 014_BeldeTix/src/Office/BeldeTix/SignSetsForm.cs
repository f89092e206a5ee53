/*
 * Provides a window for managing fixed signature placements ("vaste plekken"). A
 * SignatureManagerControl and an intro panel share one rectangle, and ShowIntro decides which of
 * the two is visible. On load, the intro appears when no signature set exists; otherwise the
 * manager opens the last used set. From the intro the user can create a demo set, start a new set,
 * or open the classic dialog once a check for companion executables passes. SetKeuze is a static
 * helper that builds the texts about where a set is chosen, and it reads or rewrites the set name
 * stored per route in the current user's registry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// Every control is placed with absolute pixel bounds inside a 1000x700 client area, and
    /// anchors keep the right and bottom controls attached when the window is resized.
    /// </summary>
    public class SignSetsForm : Form
    {
        /// <summary>
        /// Forwards to Lang.T with a Dutch fallback text, and every visible string in the class
        /// goes through it.
        /// </summary>
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }
        /// <summary>
        /// Tries each embedded resource whose name ends in .ico (case-insensitive) and returns the
        /// first one that opens as a stream. If none does, it falls back to the icon associated
        /// with the executable, and returns null when that also throws.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string name in asm.GetManifestResourceNames())
                {
                    if (!name.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)) continue;
                    using (System.IO.Stream st = asm.GetManifestResourceStream(name))
                    {
                        if (st != null) return new Icon(st);
                    }
                }
            }
            catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }
        private readonly Label lblTitle = new Label();
        private readonly LinkLabel lnkHelp = new LinkLabel();
        private readonly LinkLabel lnkIntro = new LinkLabel();
        private readonly Label lblKiezen = new Label();
        private readonly LinkLabel lnkClassic = new LinkLabel();
        private readonly Button btnClose = new Button();
        private readonly SignatureManagerControl _mgr = new SignatureManagerControl();
        private readonly Panel _intro = new Panel();
        private readonly Label _introTitle = new Label();
        private readonly Label _introBody = new Label();
        private readonly Panel _diagram = new Panel();
        private readonly Button _btnDemo = new Button();
        private readonly Label _lblDemoSub = new Label();
        private readonly Button _btnNew = new Button();
        private readonly Label _lblDemoDone = new Label();
        /// <summary>
        /// Set by ShowIntro so that Verwerking.Kennismaking is called at most once per form
        /// instance.
        /// </summary>
        private bool _introGeteld;

        public SignSetsForm()
        {
            SuspendLayout();

            Text = T("SIG_VAST_TITEL", "Vaste plekken");
            StartPosition = FormStartPosition.CenterScreen;
            // Scaling is off because all the coordinates below are fixed pixel values chosen for
            // the 1000x700 layout.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(820, 560);
            BackColor = SystemColors.Control;
            Font = Lang.UiFont(8.25f);
            Icon = LoadAppIcon();

            // The title reuses the window caption, which has already been translated.
            lblTitle.Text = Text;
            lblTitle.Font = Lang.UiFont(12f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(35, 45, 55);
            lblTitle.SetBounds(16, 12, 460, 24);

            lnkHelp.Text = T("sig_help", "Help");
            // The link starts at x 924 and is 60 wide, so it ends at 984, leaving the same
            // 16-pixel right margin that lblKiezen uses.
            lnkHelp.SetBounds(924, 16, 60, 18);
            lnkHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkHelp.LinkClicked += (s, e) =>
            {
                try { ObneVio.FB.Start_url(ObneVio.FB.trkw("faqaddsignature")); }
                catch { }
            };

            lnkIntro.Text = T("sig_intro_link", "Uitleg en voorbeeldset");
            // The width is measured from the translated text plus 8 pixels, so the link fits in
            // any language; lblKiezen is then positioned relative to its right edge.
            lnkIntro.SetBounds(16, 40, TextRenderer.MeasureText(lnkIntro.Text, Font).Width + 8, 18);
            lnkIntro.LinkClicked += (s, e) => ShowIntro(true);

            lblKiezen.UseMnemonic = false;
            lblKiezen.Text = T("SIG_VAST_KOP_UITLEG", "Een vaste plek doet mee in de handtekeningsets waarin hij aangevinkt staat (startscherm); all-signatures-enabled heeft ze allemaal.");
            lblKiezen.ForeColor = Color.FromArgb(140, 105, 0);
            lblKiezen.AutoEllipsis = true;
            // The label fills the space from 16 pixels past the link up to x 984. For example, if
            // the link's right edge is 160, the label gets x 176 and width 808. Text that does not
            // fit is cut off with an ellipsis, and the tooltip set below shows it in full.
            lblKiezen.SetBounds(lnkIntro.Right + 16, 40, 984 - lnkIntro.Right - 16, 18);
            lblKiezen.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            new ToolTip().SetToolTip(lblKiezen, lblKiezen.Text);

            // The manager and the intro panel get identical bounds and anchors, so they lie on top
            // of each other and ShowIntro only has to swap visibility.
            _mgr.SetBounds(12, 64, 976, 588);
            _mgr.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // When the embedded manager reports Closed, the whole form closes with it.
            this._mgr.Closed += (s, e) => Close();
            _mgr.OpenClassicRequested += (s, e) => OpenClassic();

            _intro.SetBounds(12, 64, 976, 588);
            _intro.Anchor = _mgr.Anchor;
            _intro.BackColor = Color.White;
            _intro.BorderStyle = BorderStyle.FixedSingle;
            // The panel stays hidden until SignSetsForm_Load decides between intro and manager.
            _intro.Visible = false;

            _introTitle.Text = T("SIG_VAST_INTRO_TITEL", "Wat is een vaste plek?");
            _introTitle.Font = Lang.UiFont(12f, FontStyle.Bold);
            _introTitle.SetBounds(48, 40, 700, 26);

            _introBody.UseMnemonic = false;
            _introBody.Text = T("SIG_VAST_INTRO", "Een vaste plek beschrijft welke handtekeningen op een document komen en waar: bijvoorbeeld een paraaf rechtsonder op elke pagina en je handtekening op de laatste. Je maakt hem één keer en vinkt hem aan in een handtekeningset; die set kies je bij het omzetten.");
            _introBody.SetBounds(48, 74, 700, 60);

            _diagram.SetBounds(48, 142, 700, 190);
            _diagram.Paint += Diagram_Paint;

            _btnDemo.Text = T("sig_intro_demo", "Maak de voorbeeldset");
            _btnDemo.SetBounds(48, 350, 220, 34);
            _btnDemo.Click += (s, e) => CreateDemo();
            _lblDemoSub.UseMnemonic = false;
            _lblDemoSub.Text = T("sig_intro_demo_sub", "Zet een werkend voorbeeld klaar met een paraaf op elke pagina en een handtekening op de laatste — met je eigen handtekening als die er al is.");
            _lblDemoSub.ForeColor = Color.FromArgb(90, 90, 90);
            _lblDemoSub.SetBounds(284, 350, 464, 40);

            _btnNew.Text = T("SIG_VAST_ZELF", "Zelf een vaste plek maken");
            _btnNew.SetBounds(48, 394, 220, 30);
            // ShowIntro(false) first shows the manager on the last set, and only then does
            // BeginNewSet start a new one.
            _btnNew.Click += (s, e) => { ShowIntro(false); _mgr.BeginNewSet(); };

            _lblDemoDone.ForeColor = Color.FromArgb(20, 120, 60);
            _lblDemoDone.SetBounds(48, 434, 700, 20);

            // These children are positioned relative to the intro panel, not to the form.
            _intro.Controls.AddRange(new Control[] {
                _introTitle, _introBody, _diagram, _btnDemo, _lblDemoSub, _btnNew, _lblDemoDone });

            lnkClassic.Text = T("sig_classic", "Klassiek scherm openen…");
            lnkClassic.SetBounds(16, 662, 300, 18);
            lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += (s, e) => OpenClassic();

            btnClose.Text = T("sig_close", "Sluiten");
            btnClose.SetBounds(894, 658, 90, 28);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += (s, e) => Close();

            // The overlapping manager and intro panel are added in this order, and ShowIntro fixes
            // their z-order later with BringToFront.
            Controls.AddRange(new Control[] { lblTitle, lnkHelp, lnkIntro, this.lblKiezen, _mgr, _intro, lnkClassic, btnClose });
            ResumeLayout(false);

            // The choice between intro and manager is deferred to Load, because it needs the
            // signature store and the screen the form opens on.
            Load += SignSetsForm_Load;
            // The FB call keyed "SignSetsNew" runs on closing, and any exception is swallowed so
            // that closing is never blocked.
            FormClosing += (s, e) => { try { FB.form_locatie_save(this, "SignSetsNew"); } catch { } };
        }

        /// <summary>
        /// Returns at once when the Signing/SetKiezenUitleg value is "Y" or when no set has a
        /// placement. Otherwise it stores "Y" before showing the message, so the explanation
        /// appears only once even if showing it fails.
        /// </summary>
        private void UitlegKiezen()
        {
            try
            {
                if (FB.linivar("Signing", "SetKiezenUitleg", "") == "Y") return;
                bool any = false;
                foreach (string _nm in SignatureStore.GetSetNames())
                {
                    SignSet _set = SignatureStore.GetSet(_nm);
                    // Null sets are skipped, and the loop stops at the first set that has at least
                    // one placement.
                    if (_set != null && _set.Placements.Count > 0) { any = true; break; }
                }
                if (!any) return;
                FB.winivar("Signing", "SetKiezenUitleg", "Y");
                // {0} receives the label from SetKeuze.KiesLabel and {1} the bulleted list from
                // SetKeuze.WaarKiezen.
                MessageBox.Show(this,
                    string.Format(T("SIG_VAST_KLAAR_TEKST", "Een vaste plek doet mee als een handtekeningset hem aanvinkt. Vink hem aan op het startscherm van Handtekeningen, en kies die set bij het omzetten onder „{0}”:\n\n{1}\n\nDaar blijft hij gekozen tot je iets anders kiest."), SetKeuze.KiesLabel(), SetKeuze.WaarKiezen()),
                    T("SIG_VAST_KLAAR_TITEL", "Je vaste plek staat klaar"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }
        /// <summary>
        /// The order matters: the form is first shrunk to the screen, the manager is translated and
        /// stripped of its own chrome, the visible part is chosen, and the FB call keyed
        /// "SignSetsNew" runs last.
        /// </summary>
        private void SignSetsForm_Load(object sender, EventArgs e)
        {
            try { FB.Run_postinstall_check(); }
            catch { }
            FitToScreen();
            _mgr.ApplyTranslations();
            _mgr.HideOwnChrome();
            // An empty list of set names means this is a first visit, so the intro is shown
            // instead of the manager.
            bool first = SignatureStore.GetSetNames().Count == 0;
            ShowIntro(first);
            // Only the manager path needs ShowFor here, because ShowIntro(true) does not load a
            // set.
            if (!first) _mgr.ShowFor(SignatureStore.GetLastSet());
            try { FB.form_locatie_get(this, "SignSetsNew"); }
            catch { }
        }

        /// <summary>
        /// Only the key "rhs" produces an action; any other key returns null. The action has one
        /// page: its Velden delegate asks the manager to point out the placements, and its button
        /// runs NaarRegelsEnTags.
        /// </summary>
        public Startstap.Actie Extra(string kort)
        {
            if (kort != "rhs") return null;
            Startstap.Actie a = new Startstap.Actie();
            a.Kop = T("STARTSTAP_RHS_KOP", "Rondleiding: je handtekening op een document");
            a.Eerste = 3;
            a.Totaal = 8;
            a.Paginas = new Startstap.Pagina[] {
                new Startstap.Pagina { Velden = delegate { return _mgr.WijsPlaatsingenAan(); },
                    Tekst = T("STARTSTAP_RHS_4", "Hier staat waar een handtekening op een document komt: de voorbeeldset, met je handtekening van net. Je paraaf komt klein rechtsonder op elke pagina, je handtekening op de laatste pagina onder de groet. Dit zijn vaste plekken: steeds dezelfde plek op de pagina. Het is een van de drie manieren; de andere twee zie je hierna."),
                    Knop = T("STARTSTAP_RHS_NAAR_REGELS", "Volgende: regels en tags"), Doe = NaarRegelsEnTags }
            };
            return a;
        }

        /// <summary>
        /// Closes the tour window attached to this form and opens SignHomeForm at this form's
        /// location, where the "rhs" tour starts once the new form is shown. This form is only
        /// hidden, and it closes itself when the home form closes, unless it has already been
        /// disposed.
        /// </summary>
        private void NaarRegelsEnTags()
        {
            Startstapvenster sv = Startstapvenster.Van(this);
            if (sv != null) sv.Close();
            SignHomeForm home = new SignHomeForm();
            home.Shown += (s, e) => Startstapvenster.Toon(home, "rhs", null, home.Extra("rhs"));
            home.FormClosed += (s, e) => { if (!IsDisposed) Close(); };
            // Manual start position must be set before Location is copied, or the form's default
            // placement would override it.
            home.StartPosition = FormStartPosition.Manual;
            home.Location = this.Location;
            Hide();
            home.Show();
        }
        /// <summary>
        /// If the form is still undisposed and visible after Close, the close was cancelled, so the
        /// external step is not started.
        /// </summary>
        private void NaarDragDrop()
        {
            Close();
            if (!IsDisposed && Visible) return;
            Startstap.Start("IxveNo.exe", "rhs");
        }

        /// <summary>
        /// Venster binnen de werkruimte van het scherm houden.
        /// </summary>
        private void FitToScreen()
        {
            // Limits the client area to the working area minus 60 pixels, but never below the
            // minimum size minus 20. For example, in a 1366x728 working area, w = 1000 and h =
            // min(700, 668) = 668, so the client becomes 1000x668 and the form is centred.
            try
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                int w = Math.Min(ClientSize.Width, wa.Width - 60);
                int h = Math.Min(ClientSize.Height, wa.Height - 60);
                if (w < MinimumSize.Width - 20) w = MinimumSize.Width - 20;
                if (h < MinimumSize.Height - 20) h = MinimumSize.Height - 20;
                if (w != ClientSize.Width || h != ClientSize.Height)
                {
                    ClientSize = new Size(w, h);
                    StartPosition = FormStartPosition.Manual;
                    // Math.Max keeps the top edge inside the working area when the window is
                    // taller than the space available.
                    Location = new Point(wa.X + (wa.Width - Width) / 2, wa.Y + Math.Max(0, (wa.Height - Height) / 2));
                }
            }
            catch { }
        }
        /// <summary>
        /// Draws three page cards of 110x148 that are 180 pixels apart (card plus arrow), with left
        /// edges at 6, 186 and 366. The last card ends at 476, inside the 700-wide panel. Every
        /// card gets grey text lines and a small initial mark at the bottom right, and the third
        /// card also gets a written name and a curved stroke.
        /// </summary>
        private void Diagram_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color slateBlue = Color.FromArgb(45, 55, 65);
            Color inkBlue = Color.FromArgb(22, 42, 90);
            Color grey = Color.FromArgb(120, 125, 130);

            string[] pageLab = { T("sig_dia_p1", "Pagina 1"), T("sig_dia_p2", "Pagina 2 en verder"), T("sig_dia_last", "Laatste pagina") };
            string[] pageNote = {
                T("sig_dia_p1_s", "paraaf rechtsonder"),
                T("sig_dia_p2_s", "paraaf rechtsonder"),
                T("sig_dia_last_s", "paraaf én handtekening")
            };
            int cardW = 110, cardH = 148, arrowW = 70, x = 6, y = 6;
            // Every font, brush and pen is created and disposed within each paint pass.
            using (Font lbl = Lang.UiFont(8.25f, FontStyle.Bold))
            using (Font small = Lang.UiFont(7.5f))
            using (Font signFont = Lang.UiFont(11f, FontStyle.Italic))
            using (SolidBrush lblBrush = new SolidBrush(slateBlue))
            using (SolidBrush noteBrush = new SolidBrush(grey))
            using (SolidBrush paraaBrush = new SolidBrush(inkBlue))
            using (SolidBrush linesBrush = new SolidBrush(Color.FromArgb(222, 225, 228)))
            using (Pen border = new Pen(Color.FromArgb(170, 175, 180)))
            using (Pen arrowPen = new Pen(Color.FromArgb(150, 155, 160), 1.4f))
            using (Pen parafPen = new Pen(inkBlue, 1.6f))
            {
                arrowPen.EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor;
                parafPen.StartCap = parafPen.EndCap = System.Drawing.Drawing2D.LineCap.Round;

                for (int i = 0; i < 3; i++)
                {
                    Rectangle pg = new Rectangle(x, y, cardW, cardH);
                    g.FillRectangle(Brushes.White, pg);
                    g.DrawRectangle(border, pg);
                    // document: kopregels
                    for (int t = 0; t < 7; t++)
                        g.FillRectangle(linesBrush, x + 12, y + 18 + t * 10, (t == 6 ? cardW - 44 : cardW - 24), 3);
                    // paraaf rechtsonder
                    g.DrawString("pk", small, paraaBrush, x + cardW - 26, y + cardH - 22);
                    g.DrawLine(parafPen, x + cardW - 27, y + cardH - 9, x + cardW - 10, y + cardH - 11);
                    // laatste pagina: handtekening boven de paraaf
                    if (i == 2)
                    {
                        g.DrawString("Piet K.", signFont, paraaBrush, x + 20, y + cardH - 60);
                        g.DrawBezier(parafPen,
                            new PointF(x + 20, y + cardH - 34), new PointF(x + 40, y + cardH - 26),
                            new PointF(x + 60, y + cardH - 44), new PointF(x + 84, y + cardH - 32));
                    }
                    // Each caption and its note are drawn under the card, 8 and 24 pixels below
                    // its bottom edge.
                    g.DrawString(pageLab[i], lbl, lblBrush, x, y + cardH + 8);
                    g.DrawString(pageNote[i], small, noteBrush, x, y + cardH + 24);
                    // pijl naar de volgende pagina
                    if (i < 2)
                    {
                        // Arrows are drawn only after the first two cards, at the card's
                        // mid-height (y+74), running from 16 pixels past the card to 16 pixels
                        // before the next one.
                        int ax = x + cardW + arrowW;
                        g.DrawLine(arrowPen, x + cardW + 16, y + cardH / 2, ax - 16, y + cardH / 2);
                    }
                    x += cardW + arrowW;
                }
            }
        }

        /// <summary>
        /// The intro is counted only when it is being shown, no set exists yet, and it has not been
        /// counted before on this form. Hiding the intro brings the manager forward and reloads the
        /// last used set.
        /// </summary>
        private void ShowIntro(bool on)
        {
            if (on && !_introGeteld && SignatureStore.GetSetNames().Count == 0)
            {
                _introGeteld = true;
                Verwerking.Kennismaking("set", false);
            }
            _intro.Visible = on;
            _mgr.Visible = !on;
            if (on)
                _intro.BringToFront();
            else
            {
                _mgr.BringToFront();
                _mgr.ShowFor(SignatureStore.GetLastSet());
            }
        }

        /// <summary>
        /// The wait cursor is restored in finally, even if EnsureCreated throws; that exception
        /// still propagates. A null name means failure, and any LastError text is added after a
        /// blank line.
        /// </summary>
        private void CreateDemo()
        {
            this.Cursor = Cursors.WaitCursor;
            string nm;
            try { nm = SignatureDemoSet.EnsureCreated(); }
            finally { this.Cursor = Cursors.Default; }
            if (nm == null)
            {
                string why = SignatureDemoSet.LastError;
                MessageBox.Show(this, T("sig_demo_failed", "De voorbeeldset kon niet worden aangemaakt.") + (string.IsNullOrEmpty(why) ? "" : Environment.NewLine + Environment.NewLine + why),
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // On success the new set becomes the last used set, so ShowIntro(false) and ShowFor
            // both show it.
            SignatureStore.SetLastSet(nm);
            _lblDemoDone.Text = T("sig_demo_done", "Voorbeeldset aangemaakt. Open hem om te zien hoe hij is opgebouwd.");
            ShowIntro(false);
            _mgr.ShowFor(nm);
        }

        /// <summary>
        /// The classic dialog is modal and disposed after use. Afterwards the manager reloads the
        /// last set, because the dialog may have changed the store.
        /// </summary>
        private void OpenClassic()
        {
            if (!ClassicEnvironmentOk()) return;
            using (Form1 f = new Form1())
            {
                f.ShowDialog(this);
            }
            _mgr.ShowFor(SignatureStore.GetLastSet());
        }

        /// <summary>
        /// Each executable in the base directory is required only under its own condition: the
        /// first when Run/PostInstall reads "0", the second when Run/Checkdated differs from
        /// today's date in dd-MM-yyyy format. An exception while checking lets the dialog start
        /// anyway.
        /// </summary>
        private bool ClassicEnvironmentOk()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var missing = new System.Collections.Generic.List<string>();
            try
            {
                if (FB.linivar("Run", "PostInstall", "0") == "0" && !System.IO.File.Exists(System.IO.Path.Combine(dir, "Evriza_Postinstall.exe")))
                    missing.Add("Evriza_Postinstall.exe");
                if (FB.linivar("Run", "Checkdated", "01-12-2017") != DateTime.Now.ToString("dd-MM-yyyy") && !System.IO.File.Exists(System.IO.Path.Combine(dir, "PelroRen.exe")))
                    missing.Add("PelroRen.exe");
            }
            catch { return true; }
            // When something is missing, the message lists each missing file name on its own line,
            // followed by the directory that was searched, and false stops OpenClassic.
            if (missing.Count == 0) return true;
            MessageBox.Show(this,
                T("sig_classic_env", "Het klassieke scherm kan hier niet starten: het verwacht een complete Evriza-installatie naast dit programma.")
                + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, missing.ToArray()) + Environment.NewLine + dir,
                "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }

    /// <summary>
    /// Welke handtekeningset bij het omzetten wordt gebruikt.
    /// </summary>
    internal static class SetKeuze
    {
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }
        /// <summary>
        /// Null means not yet checked, so each ProgID lookup runs once per process and the result
        /// is cached.
        /// </summary>
        private static bool? _word, _excel;
        public static bool HeeftWord
        {
            get { if (!_word.HasValue) _word = Geinstalleerd("Word.Application"); return _word.Value; }
        }
        public static bool HeeftExcel
        {
            get { if (!_excel.HasValue) _excel = Geinstalleerd("Excel.Application"); return _excel.Value; }
        }
        // Mono kent geen ProgID's (NotImplementedException): dan niet geïnstalleerd.
        private static bool Geinstalleerd(string progId)
        {
            try { return Type.GetTypeFromProgID(progId) != null; } catch (NotImplementedException) { return false; }
        }

        /// <summary>
        /// Returns both names through the translated "{0} en {1}" format, one name, or an empty
        /// string. Callers treat the empty string as "no Office route".
        /// </summary>
        public static string Office()
        {
            if (HeeftWord && HeeftExcel) return string.Format(T("sig_word_en_excel", "{0} en {1}"), "Word", "Excel");
            if (HeeftWord) return "Word";
            if (HeeftExcel) return "Excel";
            return "";
        }

        public static string Printer()
        {
            string driver = FB.trkw("TITPRINTDRV");
            // A driver value of "*" or an empty value is replaced by the generic "PDF
            // Printerdriver" name.
            return (driver == "*" || driver == "") ? "PDF Printerdriver" : driver;
        }

        public static string Routes()
        {
            // For example, with both applications present and driver "*", this gives "Word, Excel,
            // Drag & Drop, PDF Printerdriver". The last two entries are always present.
            var l = new List<string>();
            if (HeeftWord) l.Add("Word");
            if (HeeftExcel) l.Add("Excel");
            l.Add("Drag & Drop");
            l.Add(Printer());
            return string.Join(", ", l);
        }

        public static string KiesLabel()
        {
            // Trims the text, then removes all trailing colons and any space they leave behind, so
            // "Gebruik set: " becomes "Gebruik set". The fixed fallback is used when nothing
            // remains.
            string t = Lang.Get("signuseset").Trim().TrimEnd(':').Trim();
            return t.Length > 0 ? t : "Gebruik handtekeningset";
        }
        /// <summary>Waar een keuze wordt gemaakt. Office alleen als dat op deze computer kan.</summary>
        public static string WaarKiezen()
        {
            // The Office line appears only when Office() is non-empty, while the printer and
            // drag-and-drop lines are always included, one bullet per line.
            var l = new List<string>();
            string kt = Office();
            if (kt.Length > 0) l.Add("• " + string.Format(T("sig_sets_waar_office", "{0}: in het lint, tabblad Evriza PDF Creator"), kt));
            l.Add("• " + string.Format(T("sig_sets_waar_printer", "{0}: in de werkbalk die bij het afdrukken verschijnt"), Printer()));
            l.Add("• " + T("sig_sets_waar_dnd", "Drag & Drop: in het sleepvenster zelf"));
            return string.Join(Environment.NewLine, l);
        }

        /// <summary>
        /// Lists each route whose stored set name equals the given set, ignoring case. A null or
        /// empty set gives an empty list. For the ribbon route, the text falls back to "Word/Excel"
        /// when no Office application is detected.
        /// </summary>
        public static List<string> GekozenIn(string set)
        {
            var r = new List<string>();
            if (string.IsNullOrEmpty(set)) return r;
            if (Is(Lint(), set)) r.Add(Office().Length > 0 ? Office() : "Word/Excel");
            if (Is(Lees("Toolbar"), set)) r.Add(Printer());
            if (Is(Lees("DragNdrop"), set)) r.Add("Drag & Drop");
            return r;
        }

        /// <summary>
        /// Opens each of the three keys for writing and replaces SignsetName only where it matched
        /// the old name, ignoring case. A missing key is skipped, and an error on one key does not
        /// stop the others.
        /// </summary>
        public static void Hernoemd(string oud, string nieuw)
        {
            if (string.IsNullOrEmpty(oud) || string.IsNullOrEmpty(nieuw)) return;
            string[] pad = { SignatureStore.BaseKey + "\\Toolbar",
                             SignatureStore.BaseKey + "\\DragNdrop",
                             "Software\\Evriza PDF Creator (Settings)\\ribbon" };
            foreach (string p in pad)
            {
                try
                {
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(p, true))
                        if (k != null && Is(Convert.ToString(k.GetValue("SignsetName", "")), oud)) k.SetValue("SignsetName", nieuw);
                }
                catch { }
            }
        }
        /// <summary>
        /// A null or empty stored choice never matches, so an unset route is never reported as
        /// using a set.
        /// </summary>
        private static bool Is(string gekozen, string set)
        {
            return gekozen != null && gekozen.Length > 0 && string.Equals(gekozen, set, StringComparison.OrdinalIgnoreCase);
        }
        private static string Lees(string sectie)
        {
            // Any exception is turned into an empty string, which Is treats as no choice.
            try { return ObneVio.Handtekeningsets.Onthouden(sectie, SignatureStore.BaseKey); }
            catch { return ""; }
        }
        // Het lint is apart omdat het zonder keuze evengoed "alle aan" betekent.
        private static string Lint()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Evriza PDF Creator (Settings)\\ribbon"))
                {
                    // A missing key or missing value counts as "all-signatures-enabled", while a
                    // read error gives an empty string and therefore no match.
                    object v = k == null ? null : k.GetValue("SignsetName");
                    return v == null ? "all-signatures-enabled" : Convert.ToString(v);
                }
            }
            catch { return ""; }
        }
    }
}
