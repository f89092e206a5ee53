/*
 * Hosts the letterhead-set screens in one window, where an intro panel and the set manager control
 * take the same rectangle and ShowIntro makes only one of them visible. Construction builds every
 * control in code and registers the Load handler. SetsForm_Load then loads the PDF library,
 * initialises the manager with it and a temp folder, and decides whether the intro is shown first.
 * Extra and Aanwijzen supply guided-tour pages and the controls they point at. OpenClassic opens
 * classic management through a static opener or an Advance dialog, after checking that the
 * expected executables exist.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio
{
    // Het formulier met de set-lijst. Eerste keer zonder sets: eerst een uitleg-scherm
    // met een knop voor de demoset, anders meteen het beheerscherm.
    public partial class SetsForm : Form
    {
        /// <summary>
        /// Created in SetsForm_Load and set to null when construction or unlocking throws; it is
        /// passed to the manager and the demo-set helpers, and CreateDemo does nothing while it is
        /// null.
        /// </summary>
        private DebenuPDFLibraryDLL1611.PDFLibrary _dpl;
        /// <summary>
        /// Folder under local application data, created on load (failure ignored) and handed to
        /// _mgr.Init.
        /// </summary>
        private string _tempDir;

        /// <summary>
        /// Returns the translation for key, or the Dutch fallback when Lang.Get gives null or an
        /// empty string, so every text always has a value.
        /// </summary>
        static string T(string key, string fallback)
        {
            string t = Lang.Get(key);
            return string.IsNullOrEmpty(t) ? fallback : t;
        }

        // Het programma-icoon komt uit het geëmbedde .ico-bestand; lukt dat niet,
        // dan het icoon van het exe-bestand.
        private static Icon LoadAppIcon()
        {
            // The first manifest resource whose name ends in .ico (case-insensitive) is used; if
            // reading resources throws, the executable's associated icon is tried, and if that
            // also throws the result is null.
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                        using (var s = asm.GetManifestResourceStream(n))
                            if (s != null) return new Icon(s);
            }
            catch { }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        readonly Label lblTitle = new Label();
        readonly LinkLabel lnkHelp = new LinkLabel();
        readonly LinkLabel lnkIntro = new LinkLabel();
        readonly LinkLabel lnkClassic = new LinkLabel();
        readonly Button btnClose = new Button();
        /// <summary>
        /// The manager and _intro below share the same bounds and anchors, so swapping visibility
        /// never changes the layout.
        /// </summary>
        readonly LetterheadManagerControl _mgr = new LetterheadManagerControl();

        // ---------------- uitleg bij de allereerste keer ----------------
        readonly Panel _intro = new Panel();
        readonly Label _introTitle = new Label();
        readonly Label _introBody = new Label();
        readonly Button _btnDemo = new Button();
        readonly Label _lblDemoSub = new Label();
        readonly Button _btnNew = new Button();
        readonly Label _lblDemoDone = new Label();
        readonly Panel _diagram = new Panel();

        /// <summary>
        /// Builds the whole UI in code with layout suspended, then wires Load, logs a start event
        /// and registers a closing handler.
        /// </summary>
        public SetsForm()
        {
            SuspendLayout();
            Text = T("lhs_title", "Briefpapier-sets");
            StartPosition = FormStartPosition.CenterScreen;
            // Positions below assume this 1000x740 client area; the anchors keep right and bottom
            // aligned controls in place when the window grows beyond the 860x620 minimum.
            ClientSize = new Size(1000, 740);
            MinimumSize = new Size(860, 620);
            BackColor = SystemColors.Control;
            Font = new Font("Microsoft Sans Serif", 8.25f);
            Icon = LoadAppIcon();

            lblTitle.Text = T("lhs_title", "Briefpapier-sets");
            lblTitle.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(35, 45, 55);
            lblTitle.SetBounds(16, 12, 400, 24);

            lnkHelp.Text = T("lhs_help", "Help");
            // At x 924 with width 60 the link ends at 984, leaving the same 16-pixel right margin
            // it keeps through its right anchor.
            lnkHelp.SetBounds(924, 16, 60, 18);
            lnkHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkHelp.LinkClicked += delegate
            {
                // Exceptions are swallowed so a failing help link cannot bring the form down.
                try { FB.Start_url(FB.trkw("faqsets")); } catch { }
            };

            lnkIntro.Text = T("lhs_intro_link", "Uitleg en demoset");
            lnkIntro.SetBounds(16, 40, 320, 18);
            lnkIntro.LinkClicked += delegate { ShowIntro(true); };

            // 12 + 976 = 988 leaves a 12-pixel margin on the right, and the bottom at 64 + 620 =
            // 684 stays above the close button at 694.
            _mgr.SetBounds(12, 64, 976, 620);
            _mgr.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _mgr.Visible = true;
            // The manager's own Closed event closes the whole form, and its classic request takes
            // the same route as lnkClassic.
            _mgr.Closed += delegate { Close(); };
            _mgr.OpenClassicRequested += delegate { OpenClassic(); };

            // ---------------- uitleg-scherm ----------------
            _intro.SetBounds(12, 64, 976, 620);
            _intro.Anchor = _mgr.Anchor;
            _intro.BackColor = Color.White;
            _intro.BorderStyle = BorderStyle.FixedSingle;
            // Hidden at first; SetsForm_Load chooses between intro and manager through ShowIntro.
            _intro.Visible = false;

            _introTitle.Text = T("lhs_intro_title", "Wat is een briefpapier-set?");
            _introTitle.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold);
            _introTitle.SetBounds(48, 44, 700, 26);

            // With UseMnemonic off, the '&' in "drag & drop" is drawn literally instead of
            // underlining the next character.
            _introBody.UseMnemonic = false;
            _introBody.Text = T("lhs_intro_body",
                "Een set beschrijft hoe je huisstijl onder een document wordt gelegd: welk papier op de eerste pagina komt, welk op de vervolgpagina's, en welke omslagpagina's ervóór of erachter worden gezet. De set kies je later in Word, de printerdriver of drag & drop.");
            _introBody.SetBounds(48, 78, 700, 56);

            _diagram.SetBounds(48, 146, 700, 190);
            _diagram.Paint += Diagram_Paint;

            _btnDemo.Text = T("lhs_intro_demo", "Maak de demoset");
            _btnDemo.SetBounds(48, 356, 220, 34);
            _btnDemo.Click += delegate { CreateDemo(); };

            _lblDemoSub.UseMnemonic = false;
            _lblDemoSub.Text = T("lhs_intro_demo_sub",
                "Zet een compleet voorbeeld klaar — briefpapier, vervolgpapier en een specificatielaag, met voorblad en algemene voorwaarden.");
            _lblDemoSub.ForeColor = Color.FromArgb(90, 90, 90);
            _lblDemoSub.SetBounds(284, 356, 460, 40);

            _btnNew.Text = T("lhs_intro_new", "Zelf een set maken");
            _btnNew.SetBounds(48, 400, 220, 30);
            _btnNew.Click += delegate
            {
                // Switching away from the intro first shows the last set, and only then does the
                // manager start a new set.
                ShowIntro(false);
                _mgr.BeginNewSet();     // open de wizard voor een nieuwe set
            };

            _lblDemoDone.ForeColor = Color.FromArgb(20, 120, 60);
            _lblDemoDone.SetBounds(48, 440, 700, 20);
            // Stays empty until CreateDemo succeeds; since that also hides the intro, the text is
            // only seen when the intro is opened again through lnkIntro.
            _lblDemoDone.Text = "";

            _intro.Controls.AddRange(new Control[] { _introTitle, _introBody, _diagram,
                _btnDemo, _lblDemoSub, _btnNew, _lblDemoDone });

            lnkClassic.Text = T("lhs_classic", "Klassiek beheer openen…");
            lnkClassic.SetBounds(16, 698, 260, 18);
            lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += delegate { OpenClassic(); };

            btnClose.Text = T("lhs_close", "Sluiten");
            btnClose.SetBounds(894, 694, 90, 28);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lblTitle, lnkHelp, lnkIntro, _mgr, _intro, lnkClassic, btnClose });
            // Layout is resumed without forcing an immediate layout pass; the fixed bounds set
            // above already place every control.
            ResumeLayout(false);

            Load += SetsForm_Load;
            // Logged before the window is shown; any failure is ignored so logging never blocks
            // the form.
            try { ObneVio.AanbodOphalen.Gebeurtenis("briefpapier-instellen", "gestart"); } catch { }
            FormClosing += delegate
            {
                // Each closing step sits in its own try, so a failure in the first does not skip
                // the abort event below.
                try { FB.form_locatie_save(this, "LetterheadSetsNew"); } catch { }
                // Zonder opgeslagen set is dit de afgebroken aanmaak.
                try { if (!LetterheadManagerControl.ErIsBewaard)
                          ObneVio.AanbodOphalen.Gebeurtenis("briefpapier-instellen", "afgebroken");
                }
                catch { }
            };
        }

        private void SetsForm_Load(object sender, EventArgs e)
        {
            // Order matters here: the PDF library must exist before the demo refresh and
            // _mgr.Init, which both take _dpl, and ZetStandaardOver must run before the first-time
            // test that reads StandaardOvergezet.
            try { FB.Run_postinstall_check(); } catch { }
            Startmeting.Stap("postinstall");
            try
            {
                // The title is read again after the FB call, and lblTitle copies the window text
                // so both always agree.
                Text = T("lhs_title", "Briefpapier-sets");
                lblTitle.Text = Text;
            }
            catch { }

            _tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "temp");
            try { Directory.CreateDirectory(_tempDir); } catch { }
            try
            {
                // The library is loaded from a DLL in the application base directory; any failure
                // leaves _dpl null and the form still opens, only without demo creation.
                _dpl = new DebenuPDFLibraryDLL1611.PDFLibrary(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.dll"));
                _dpl.UnlockKey(FB.debenukey);
            }
            catch { _dpl = null; }
            Startmeting.Stap("pdf");

            // Called even when _dpl is null; exceptions are ignored.
            try { LetterheadDemoSet.VerversNaTaalwissel(_dpl); } catch { }
            Startmeting.Stap("demoset");

            // Init has to come before the ShowFor calls below, which display sets in the manager.
            _mgr.Init(_dpl, _tempDir, null);
            _mgr.ApplyTranslations();
            _mgr.HideOwnChrome();
            Startmeting.Stap("beheer");

            try { LetterheadWriter.ZetStandaardOver(); } catch { }
            // Example: no sets and either something in StandaardOvergezet or no standard at all
            // gives the intro; no sets but an existing standard with nothing transferred gives the
            // manager; any saved set gives the manager.
            bool eersteKeer = LetterheadStore.GetSetNames().Count == 0
                && (LetterheadStore.StandaardOvergezet.Length != 0 || !LetterheadStore.StandaardBestaat());
            // A pending import always skips the intro so the imported file lands in the visible
            // manager.
            if (!string.IsNullOrEmpty(ImporteerBijStart)) eersteKeer = false;
            Startmeting.Stap("standaard");

            // ShowIntro(false) already shows the last set; the call below may show it again.
            ShowIntro(eersteKeer);
            string opdracht = ObneVio.Startstap.UitOpdrachtregel(null);
            // Because of the && short-circuit, RondleidingKlaarzetten runs only for the "rlh" or
            // "lh" command; when it succeeds it has already shown the demo set, so the last set is
            // not shown over it.
            bool rondleiding = (opdracht == "rlh" || opdracht == "lh") && RondleidingKlaarzetten();
            if (!rondleiding && !eersteKeer)
                _mgr.ShowFor(LetterheadStore.GetLastSet());
            Startmeting.Stap("set");

            Shown += delegate
            {
                // BeginInvoke queues Klaar until after the Shown event has finished; the message
                // joins the manager's WisselMeting with the current set count.
                BeginInvoke(new Action(() =>
                    Startmeting.Klaar(_mgr.WisselMeting + ";sets " + LetterheadStore.GetSetNames().Count)));
            };
            try { FB.form_locatie_get(this, "LetterheadSetsNew"); } catch { }

            if (!string.IsNullOrEmpty(ImporteerBijStart))
            {
                // The path is copied into a local so the queued import uses the value present at
                // load time, and it runs only after the window is shown.
                string pad = ImporteerBijStart;
                Shown += delegate { BeginInvoke(new Action(() => _mgr.ImporteerBestand(pad))); };
            }
        }

        /// <summary>
        /// Has to be set before the form loads; a value assigned later is never imported.
        /// </summary>
        public string ImporteerBijStart;    // pad dat bij het tonen van het venster wordt geïmporteerd

        /// <summary>Het bedieningselement dat de rondleiding aanwijst, naar soort (dsig, lh).
        /// Op het uitleg-scherm is dat de knop voor de demoset.</summary>
        public Control Aanwijzen(string kort)
        {
            // While the intro is visible the demo button is returned for every kind; an unknown
            // kind on the manager screen gives null.
            if (_intro.Visible) return _btnDemo;
            if (kort == "dsig") return _mgr.WijsOndertekenenAan();
            if (kort == "lh") return _mgr.WijsLagenAan();
            return null;
        }

        // De demoset klaarzetten voor de rondleiding; ontbreekt hij, dan wordt hij aangemaakt.
        // False als dat niet lukt.
        private bool _rondleidingKlaargezet;

        private bool RondleidingKlaarzetten()
        {
            _rondleidingKlaargezet = true;
            // An empty name or a name without an existing set triggers creation; a null result
            // from EnsureCreated becomes "" and yields false, and the cursor is restored even when
            // creation throws.
            string naam = Settings.Get("Letterhead", "DemoSetName", "");
            if (naam == "" || !LetterheadWriter.SetNameExists(naam))
            {
                Cursor = Cursors.WaitCursor;
                try { naam = LetterheadDemoSet.EnsureCreated(_dpl) ?? ""; }
                finally { Cursor = Cursors.Default; }
            }
            if (naam == "") return false;
            ShowIntro(false);
            _mgr.ShowFor(naam);
            return true;
        }

        /// <summary>De rondleiding: "rds" voor het ondertekenen, "rlh" voor de sets
        /// in drie pagina's.</summary>
        public ObneVio.Startstap.Actie Extra(string kort)
        {
            // "rds" gets the signing tour, which looks up its target lazily through Aanwijzen;
            // every code other than "rlh" gives null.
            if (kort == "rds")
                return DsigRondleiding.Maak(() => Aanwijzen("dsig"));
            if (kort != "rlh") return null;
            if (!_rondleidingKlaargezet) RondleidingKlaarzetten();
            // The demo name only fills the {0} in the first page text; the translated default is
            // used when no demo name is stored.
            string demoNaam = Settings.Get("Letterhead", "DemoSetName",
                T("LHDEMO_SETNAME", "Demo briefpapier"));

            var a = new ObneVio.Startstap.Actie();
            a.Kop = T("STARTSTAP_RLH_KOP", "Rondleiding: je PDF met briefpapier");
            a.Totaal = 5;
            // Velden are delegates, so the controls each page points at are looked up only when
            // that page is shown; the last page adds a button that runs NaarDragDrop.
            a.Paginas = new ObneVio.Startstap.Pagina[] {
                new ObneVio.Startstap.Pagina { Velden = delegate { return new Control[] { _mgr.WijsSetsAan() }; },
                    Tekst = string.Format(
                        T("STARTSTAP_RLH_1", "Een briefpapierset is je huisstijl in één keer: het briefpapier, en de pagina's die ervoor en erachter komen. Links staan je sets. De demoset \"{0}\" is van een verzonnen bureau en staat al voor je klaar."),
                        demoNaam) },
                new ObneVio.Startstap.Pagina { Velden = delegate { return _mgr.WijsLagenAanAlle(); },
                    Tekst = T("STARTSTAP_RLH_2", "Papier-lagen liggen onder de tekst van je document. Elke laag is een PDF van één pagina, en de keuze ernaast zegt waar hij komt: het briefpapier op pagina 1, het vervolgpapier vanaf pagina 2 en een extra laag op de laatste pagina.") },
                new ObneVio.Startstap.Pagina { Velden = delegate { return _mgr.WijsOmslagenAan(); },
                    Tekst = T("STARTSTAP_RLH_3", "Voorbladen en achterbladen zijn losse pagina's ervoor of erachter, zoals een voorblad met je logo of je algemene voorwaarden. In Drag & Drop zie je zo meteen wat deze set met een brief doet."),
                    Knop = T("STARTSTAP_RLH_NAAR_DND", "Door naar Drag & Drop"), Doe = NaarDragDrop }
            };
            return a;
        }

        // Dit venster sluiten en Drag & Drop starten; blijft het venster open, dan niet.
        private void NaarDragDrop()
        {
            Close();
            // The next program starts only when closing really happened, that is when the form is
            // disposed or no longer visible.
            if (!IsDisposed && Visible) return;
            // Passes the same "rlh" code that SetsForm_Load reads to start the tour there.
            ObneVio.Startstap.Start("IxveNo.exe", "rlh");
        }

        // Vereenvoudigde paginavierkanten, geen echte miniatuur.
        private void Diagram_Paint(object sender, PaintEventArgs e)
        {
            // Draws four page boxes left to right: front cover, page 1, following pages and back
            // cover.
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color papier = Color.FromArgb(45, 55, 65);
            Color accent = Color.FromArgb(5, 107, 92);
            Color muted = Color.FromArgb(120, 125, 130);
            Color bodemvlak = Color.White;

            string[] label = { T("lhs_dia_front", "Voorblad"), T("lhs_dia_p1", "Pagina 1"),
                               T("lhs_dia_p2", "Pagina 2 en verder"), T("lhs_dia_back", "Achterblad") };
            string[] sub = { T("lhs_dia_front_s", "losse pagina ervóór"), T("lhs_dia_p1_s", "briefpapier eronder"),
                             T("lhs_dia_p2_s", "vervolgpapier eronder"), T("lhs_dia_back_s", "losse pagina erachter") };

            // With width 96 and gap 62, x becomes 6, 164, 322 and 480, so the last box ends at
            // 576, inside the 700-wide panel; labels at y+h+8 = 144 and y+h+24 = 160 fit the
            // 190-pixel height.
            int breed = 96;
            int h = 128;
            int vlakgaten = 62;
            int y = 8;
            int x = 6;

            using (var fontKop = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold))
            using (var fontSub = new Font("Microsoft Sans Serif", 7.5f))
            using (var papierBrush = new SolidBrush(papier))
            using (var mutedBrush = new SolidBrush(muted))
            using (var accentBrush = new SolidBrush(accent))
            using (var pen = new Pen(Color.FromArgb(170, 175, 180)))
            using (var dashed = new Pen(Color.FromArgb(150, 155, 160)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (var maatpen = new Pen(Color.FromArgb(150, 155, 160), 1.4f) { EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor })
            {
                for (int i = 0; i < 4; i++)
                {
                    var r = new Rectangle(x, y, breed, h);
                    g.FillRectangle(new SolidBrush(bodemvlak), r);
                    // Cover pages (0 and 3) get a dashed border to show they are separate pages
                    // rather than paper under the text.
                    g.DrawRectangle(i == 0 || i == 3 ? dashed : pen, r);

                    if (i == 1)
                    {      // briefpapier — logo, kop, voetregel
                        g.FillRectangle(accentBrush, x + 10, y + 12, 3, 3);
                        g.FillRectangle(papierBrush, x + 17, y + 12, 34, 4);
                        g.DrawLine(new Pen(Color.FromArgb(205, 208, 210)), x + 10, y + 24, x + breed - 10, y + 24);
                        g.FillRectangle(accentBrush, x + 10, y + 23, 12, 2);
                        g.FillRectangle(mutedBrush, x + 10, y + h - 16, breed - 20, 2);
                    }
                    else if (i == 2)
                    {  // vervolgpapier — alleen kop
                        g.FillRectangle(accentBrush, x + 10, y + 12, 3, 3);
                        g.FillRectangle(papierBrush, x + 17, y + 12, 20, 3);
                        g.FillRectangle(mutedBrush, x + 10, y + h - 16, breed - 20, 2);
                    }
                    else
                    {                  // omslagpagina
                        g.FillRectangle(accentBrush, x + 12, y + 40, 26, 3);
                        g.FillRectangle(papierBrush, x + 12, y + 52, breed - 34, 6);
                    }
                    if (i == 1 || i == 2)
                    {                                 // de tekstregels van het document
                        for (int s = 0; s < 5; s++)
                            g.FillRectangle(new SolidBrush(Color.FromArgb(222, 225, 228)),
                                            x + 12, y + 44 + s * 9, s == 4 ? (breed - 40) : (breed - 24), 3);
                    }
                    g.DrawString(label[i], fontKop, papierBrush, x, y + h + 8);
                    g.DrawString(sub[i], fontSub, mutedBrush, x, y + h + 24);

                    if (i < 3)
                    {               // pijl naar de volgende pagina
                        // Arrows run from 14 pixels after a box to 14 pixels before the next one,
                        // at half height (y+64 = 72), and the last box gets none.
                        g.DrawLine(maatpen, x + breed + 14, y + h / 2, x + breed + vlakgaten - 14, y + h / 2);
                    }
                    x += breed + vlakgaten;
                }
            }
        }

        // ---------------- scherm-wissel ----------------
        private void ShowIntro(bool on)
        {
            // Returning to the manager always reloads the last set, so changes made from the
            // intro, such as the demo set, appear at once.
            _intro.Visible = on;
            _mgr.Visible = !on;
            if (on) _intro.BringToFront(); else { _mgr.BringToFront(); _mgr.ShowFor(LetterheadStore.GetLastSet()); }
        }

        // ---------------- demoset maken ----------------
        private void CreateDemo()
        {
            // Without the PDF library nothing happens and no message is shown.
            if (_dpl == null) return;
            Cursor = Cursors.WaitCursor;
            string setName;
            try { setName = LetterheadDemoSet.EnsureCreated(_dpl); }
            finally { Cursor = Cursors.Default; }
            if (setName == null)
            {
                // LastError is added after a blank line only when it holds text.
                string d = LetterheadDemoSet.LastError;
                MessageBox.Show(this, "De demoset kon niet worden aangemaakt."
                    + (string.IsNullOrEmpty(d) ? "" : Environment.NewLine + Environment.NewLine + d),
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Stored as last set before ShowIntro(false), which shows GetLastSet, so the demo set
            // is what appears.
            LetterheadStore.SetLastSet(setName);
            _lblDemoDone.Text = T("lhs_demo_done", "Demoset aangemaakt. Open hem om te zien hoe hij is opgebouwd.");
            ShowIntro(false);
            _mgr.ShowFor(setName);
        }

        // ---------------- klassiek beheer ----------------
        /// <summary>Opent het klassieke beheer wanneer hij is gezet; anders wordt het
        /// Advance-venster getoond.</summary>
        public static Action<IWin32Window> KlassiekOpener;

        private void OpenClassic()
        {
            if (!ClassicEnvironmentOk()) return;
            // After either path the manager reloads the last set.
            if (KlassiekOpener != null) { KlassiekOpener(this); }
            else using (var f = new Advance()) { f.ShowDialog(this); }
            _mgr.ShowFor(LetterheadStore.GetLastSet());   // het klassieke beheer kan sets hebben gewijzigd
        }

        /// <summary>Staat de complete installatie er niet? Dan het klassieke beheer niet laten
        /// opstarten maar vooraf melden en dit programma in de lucht houden.</summary>
        private bool ClassicEnvironmentOk()
        {
            // Two checks, each combining an FB setting with a file in the base directory; only a
            // file that is both needed and absent goes into missing.
            string map = AppDomain.CurrentDomain.BaseDirectory;
            var missing = new System.Collections.Generic.List<string>();
            try
            {
                if (FB.linivar("Run", "PostInstall", "0") == "0"
                    && !File.Exists(Path.Combine(map, "Evriza_Postinstall.exe")))
                    missing.Add("Evriza_Postinstall.exe");
                // Compares the FB setting with today's date in dd-MM-yyyy form; when they differ
                // and the second helper executable is absent, that executable is reported.
                if (FB.linivar("Run", "Checkdated", "01-12-2017") != DateTime.Now.ToString("dd-MM-yyyy")
                    && !File.Exists(Path.Combine(map, "PelroRen.exe")))
                    missing.Add("PelroRen.exe");
            }
            catch { return true; }      // kan het niet worden nagegaan, dan gewoon starten
            if (missing.Count == 0) return true;

            // Lists every missing file name on its own line, followed by the folder that was
            // searched.
            MessageBox.Show(this,
                T("lhs_classic_env", "Het klassieke beheer kan hier niet starten: het verwacht een complete Evriza-installatie naast dit programma.")
                + Environment.NewLine + Environment.NewLine
                + string.Join(Environment.NewLine, missing.ToArray()) + Environment.NewLine + map,
                "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
    }
}
