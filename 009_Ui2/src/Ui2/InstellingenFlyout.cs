/*
 * Builds a settings panel with controls at fixed coordinates inside the base Flyout's Inhoud area,
 * then fills them in Laad from Settings and Lang. Changes leave the panel in two ways. The
 * save-format box writes straight to Settings, while the rail-text box and a language choice are
 * reported to the host through events, and the diagnostics button only raises DiagnoseGevraagd.
 * The _bezig flag is shared by the loader, the RailLabelsPassen setter and the change handlers, so
 * values set by code never count as user changes. Feedback, third-party licences and the version
 * label open or copy things outside the panel.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het UI-paneel voor Instellingen: taal, tekst bij de knoppen, opslaan
    /// als PDF 2.0, licentie, feedback, diagnose, licenties van derden en de
    /// productversie.
    /// </summary>
    internal class InstellingenFlyout : Flyout
    {
        /// <summary>
        /// Raised only after the new language code has been saved and passed to Lang.Init; if
        /// either step throws, it is not raised.
        /// </summary>
        public event EventHandler TaalGewijzigd;
        public event EventHandler DiagnoseGevraagd;
        /// <summary>
        /// Carries the new checked state; this panel does not store it itself, although Laad reads
        /// it back from the UI/RailTekst setting.
        /// </summary>
        public event EventHandler<bool> RailTekstGewijzigd;

        private readonly ComboBox _taal = new ComboBox();
        private readonly Label _licentie = new Label();
        private readonly CheckBox _railTekst = new CheckBox();
        // Opt-in - standaard uit.
        private readonly CheckBox _brotli = new CheckBox();
        private FlatKnop _licKnop;
        /// <summary>
        /// True while code, not the user, is changing controls; the CheckedChanged handlers and
        /// TaalGekozen return early while it is set.
        /// </summary>
        private bool _bezig;

        /// <summary>
        /// Write-only switch for the host: false unchecks and disables the rail-text box, and true
        /// leaves the box as it is, so once disabled it stays disabled for this panel's lifetime.
        /// </summary>
        public bool RailLabelsPassen
        {
            set
            {
                if (value) return;
                // Setting Checked would otherwise fire CheckedChanged as if the user clicked; with
                // _bezig set, no event is raised and MeldOpgeslagen is not called.
                _bezig = true;
                try
                {
                    _railTekst.Checked = false;
                    _railTekst.Enabled = false;
                }
                finally { _bezig = false; }
            }
        }

        public InstellingenFlyout()
            : base(Tekst("set_title", "Instellingen"), "⚙")
        {
            // Rows sit at hard-coded y positions (4, 22, 52, 78, 120), so changing one height
            // means shifting every row below it by hand.
            Label lTaal = new Label();
            lTaal.Text = Tekst("set_language", "Taal");
            lTaal.Font = Theme.Vet; lTaal.ForeColor = Theme.Tekst;
            lTaal.Bounds = new Rectangle(0, 4, Flyout.InhoudBreedte, 16);
            Inhoud.Controls.Add(lTaal);
            _taal.DropDownStyle = ComboBoxStyle.DropDownList;
            _taal.Font = Theme.Normaal;
            _taal.Bounds = new Rectangle(0, 22, Flyout.InhoudBreedte, 22);
            // Every selection change, including the one Laad makes, goes through TaalGekozen,
            // which ignores it while _bezig is set.
            _taal.SelectedIndexChanged += delegate { TaalGekozen(); };
            Inhoud.Controls.Add(_taal);

            _railTekst.Text = Tekst("ui2_rail_labels", "Tekst bij de knoppen");
            _railTekst.Font = Theme.Normaal;
            _railTekst.Bounds = new Rectangle(0, 52, Flyout.InhoudBreedte, 20);
            // Only raises the event; unlike the save-format box, it writes nothing to Settings
            // here.
            _railTekst.CheckedChanged += delegate
            {
                if (_bezig) return;
                if (RailTekstGewijzigd != null) RailTekstGewijzigd(this, _railTekst.Checked);
                MeldOpgeslagen();
            };
            Inhoud.Controls.Add(_railTekst);

            // Aan zet het opslaan om op PDF 2.0 met Brotli-compressie; bij
            // inschakelen volgt een waarschuwing.
            _brotli.Text = Tekst("set_pdf20_brotli", "Opslaan als PDF 2.0 (Brotli-compressie)");
            _brotli.Font = Theme.Normaal;
            _brotli.TextAlign = ContentAlignment.TopLeft;
            _brotli.CheckAlign = ContentAlignment.TopLeft;
            _brotli.Bounds = new Rectangle(0, 78, Flyout.InhoudBreedte, 36);
            _brotli.CheckedChanged += delegate
            {
                if (_bezig) return;
                // Stored as the string "1" or "0", and Laad treats only exactly "1" as on. The
                // warning below appears only when switching on and after the value is saved, so
                // dismissing it does not undo the choice.
                Settings.Set("Opslaan", "Pdf20Brotli", _brotli.Checked ? "1" : "0");
                MeldOpgeslagen();
                if (_brotli.Checked)
                {
                    string waarschuwing = Tekst("set_pdf20_brotli_warn",
                        "Let op: dit is een nieuw PDF 2.0-formaat. PDF-XChange (10.6 en nieuwer) en Evriza kunnen het openen; Adobe Acrobat op dit moment nog niet. Gebruik het alleen als je weet dat de ontvanger het kan lezen.");
                    // The e-mail hint follows after a blank line so both messages appear in one
                    // box.
                    waarschuwing += Environment.NewLine + Environment.NewLine
                        + Tekst("set_pdf20_brotli_mail",
                            "Verstuur je het bestand als e-mailbijlage? Kies dan liever klassiek opslaan.");
                    MessageBox.Show(this, waarschuwing, "PDFixer",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Inhoud.Controls.Add(_brotli);

            _licentie.Font = Theme.Normaal; _licentie.ForeColor = Theme.Tekst;
            _licentie.Bounds = new Rectangle(0, 120, Flyout.InhoudBreedte, 34);
            Inhoud.Controls.Add(_licentie);

            // Running y for the button column. The licence button takes 30 pixels when present, so
            // without it the feedback button starts at 158 instead of 188 and every later row
            // moves up by 30.
            int knopY = 158;
            if (LicentiePoort.HeeftEigenLicentieUi)
            {
                FlatKnop licentieKnop = new FlatKnop();
                // The text depends on whether Policy enables buying; the click handler is the same
                // in both cases.
                licentieKnop.Text = Policy.BuyButtonEnabled
                    ? Tekst("set_license", "Licentie invoeren of kopen")
                    : Tekst("set_license_enter", "Licentie invoeren");
                licentieKnop.Primair = true;
                // Keeps a reference to the licence button; the field stays null when no licence UI
                // is built.
                _licKnop = licentieKnop;
                licentieKnop.Bounds = new Rectangle(0, knopY, Flyout.InhoudBreedte, 26);
                licentieKnop.Click += delegate
                {
                    // Telemetry errors are swallowed so they never stop the licence window from
                    // opening.
                    try { Telemetry.LicentieGeopendVia("panel"); } catch { }
                    // FindForm supplies the containing form as owner, or null if the panel is not
                    // on a form.
                    LicentiePoort.ToonLicentieVenster(FindForm());
                };
                Inhoud.Controls.Add(licentieKnop);
                knopY += 30;
            }

            FlatKnop feedbackKnop = new FlatKnop();
            feedbackKnop.Text = Tekst("set_feedback", "Feedback aan de maker");
            feedbackKnop.Bounds = new Rectangle(0, knopY, Flyout.InhoudBreedte, 24);
            feedbackKnop.Click += delegate { GeefFeedback(); };
            Inhoud.Controls.Add(feedbackKnop);
            knopY += 28;

            FlatKnop diagKnop = new FlatKnop();
            diagKnop.Text = Tekst("set_diag", "Diagnosegegevens tonen");
            diagKnop.Bounds = new Rectangle(0, knopY, Flyout.InhoudBreedte, 24);
            diagKnop.Click += delegate
            {
                // The panel only signals; collecting and showing diagnostics is left to the
                // event's handler.
                if (DiagnoseGevraagd != null) DiagnoseGevraagd(this, EventArgs.Empty);
            };
            Inhoud.Controls.Add(diagKnop);
            knopY += 28;

            // Licenties van derden (Tesseract, Leptonica, PDFium, ...).
            FlatKnop ossKnop = new FlatKnop();
            ossKnop.Text = Tekst("set_oss_lic", "Licenties van derden");
            ossKnop.Bounds = new Rectangle(0, knopY, Flyout.InhoudBreedte, 24);
            ossKnop.Click += delegate { ToonOssLicenties(); };
            Inhoud.Controls.Add(ossKnop);
            // Adds 30 instead of the usual 28, which leaves a slightly larger gap above the
            // version line.
            knopY += 30;

            // Productnaam + versie onderaan, klik = kopieerbaar (voor support).
            Label versie = new Label();
            versie.Text = ProductNaamMetVersie();
            versie.Font = Theme.Klein; versie.ForeColor = Theme.TekstZacht;
            versie.Cursor = Cursors.Hand;
            versie.Bounds = new Rectangle(0, knopY,
                Flyout.InhoudBreedte, 16);
            versie.Click += delegate
            {
                // Clipboard access can fail while another process holds the clipboard; the error
                // is ignored and nothing is copied.
                try { Clipboard.SetText(versie.Text); } catch { }
            };
            Inhoud.Controls.Add(versie);

            // Runs last, once every control and handler exists; it sets values under _bezig, so
            // loading raises no events and saves nothing.
            Laad();
        }

        /// <summary>
        /// Het licentievenster voor opensource-onderdelen: een Form met de
        /// Theme-kleuren, een alleen-lezen tekstvak en een OK-knop.
        /// </summary>
        private void ToonOssLicenties()
        {
            // The using block disposes the dialog and its controls once ShowDialog returns.
            using (Form venster = new Form())
            {
                venster.Text = Tekst("set_oss_lic", "Licenties van derden");
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.MaximizeBox = venster.MinimizeBox = false;
                venster.ShowInTaskbar = false;
                venster.ClientSize = new Size(560, 420);
                venster.BackColor = Theme.Vlak;

                TextBox vak = new TextBox();
                vak.Multiline = true;
                vak.ReadOnly = true;
                vak.ScrollBars = ScrollBars.Vertical;
                vak.BorderStyle = BorderStyle.None;
                vak.BackColor = Theme.Vlak;
                vak.Font = new Font("Consolas", 9f);
                // Only the intro line goes through Tekst; the component and licence list is fixed
                // text.
                vak.Text = Tekst("oss_lic_intro",
                        "PDFixer levert de volgende opensource-onderdelen mee:")
                    + "\r\n\r\n- Tesseract OCR + taaldata (tessdata_fast) - Apache License 2.0\r\n  https://github.com/tesseract-ocr/tesseract\r\n- Tesseract .NET-wrapper (Charles Weld) - Apache License 2.0\r\n  https://github.com/charlesw/tesseract\r\n- Leptonica - BSD 2-Clause\r\n  http://leptonica.org\r\n- PDFium - BSD 3-Clause\r\n  https://pdfium.googlesource.com/pdfium/\r\n- BouncyCastle.Cryptography - MIT\r\n  https://www.bouncycastle.org/\r\n- BrotliSharpLib - MIT\r\n  https://github.com/master131/BrotliSharpLib\r\n- System.Runtime.CompilerServices.Unsafe - MIT (.NET Foundation)\r\n\r\nApache 2.0:  https://www.apache.org/licenses/LICENSE-2.0\r\nMIT:         https://opensource.org/licenses/MIT\r\nBSD:         https://opensource.org/licenses/BSD-3-Clause";
                vak.SetBounds(16, 16, 528, 350);
                venster.Controls.Add(vak);

                Button ok = new Button();
                ok.Text = "OK";
                // OK is both AcceptButton and CancelButton, so Enter, Esc and the button all close
                // the dialog with DialogResult.OK.
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(459, 378, 85, 28);
                venster.Controls.Add(ok);
                venster.AcceptButton = ok;
                venster.CancelButton = ok;
                venster.Shown += delegate
                {
                    // Runs once the dialog is visible: it clears any selection in the read-only
                    // box and puts focus on OK, so keys go to the button.
                    vak.SelectionStart = 0; vak.SelectionLength = 0;
                    ok.Focus();
                };
                venster.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// Geeft feedback: opent het feedbackadres (assembly-metadata
        /// <c>FeedbackUrl</c>, anders het productadres). Bij een mailto-adres
        /// komen onderwerp en herkomstgegevens erbij.
        /// </summary>
        private void GeefFeedback()
        {
            try
            {
                // FeedbackAdres never returns null, so StartsWith is safe to call here.
                string adres = FeedbackAdres();
                if (adres.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    string schets = Herkomst();
                    // Joins with '?' or, when the address already has a query, '&'. Both values
                    // pass through Uri.EscapeDataString, so spaces and the line breaks from
                    // Herkomst survive in the mail link, for example a space becomes %20.
                    adres += (adres.Contains("?") ? "&" : "?")
                        + "subject=" + Uri.EscapeDataString("PDFixer - feedback")
                        + "&body=" + Uri.EscapeDataString(schets);
                }
                // Any other address is opened unchanged; every exception is logged through
                // Ui2Log.Fout rather than shown to the user.
                Process.Start(adres);
            }
            catch (Exception ex) { Ui2Log.Fout("feedback", ex); }
        }

        /// <summary>Opent de review-pagina in de Store.</summary>
        private void Beoordeel()
        {
            try { Process.Start("ms-windows-store://review/?ProductId=STORE_PRODUCT_ID"); }
            catch (Exception ex) { Ui2Log.Fout("beoordelen", ex); }
        }

        private static string FeedbackAdres()
        {
            try
            {
                // Returns the first FeedbackUrl metadata entry with a non-empty value; with none,
                // or on any exception, the fixed fallback address below is returned.
                foreach (AssemblyMetadataAttribute m
                         in Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false))
                {
                    if (m.Key == "FeedbackUrl" && !String.IsNullOrEmpty(m.Value)) return m.Value;
                }
            }
            catch { }
            return "https://support.example/pdf-help";
        }

        /// <summary>"SelraVio 1.0.4".</summary>
        private static string ProductNaamMetVersie()
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return "SelraVio " + v.Major + "." + v.Minor + "." + v.Build;
            }
            catch { return "SelraVio"; }
        }

        /// <summary>
        /// Versie-, taal- en OS-overzicht voor in de feedbackmail.
        /// </summary>
        private static string Herkomst()
        {
            string sep = Environment.NewLine;
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Starts with two empty lines and a separator so the user can type above the details
            // in the mail body.
            b.Append(sep).Append(sep).Append("- - -").Append(sep);
            // Each detail sits in its own try, so one failing lookup does not stop the others.
            try { Version v = Assembly.GetExecutingAssembly().GetName().Version; b.Append("Versie: ").Append(v.Major).Append('.').Append(v.Minor).Append('.').Append(v.Build).Append(sep); } catch { }
            // Reports the language code that TaalGekozen stores, or "?" when none is stored.
            try { b.Append("Taal: ").Append(Settings.Get("Opties", "Country", "?")).Append(sep); } catch { }
            try { b.Append("Windows: ").Append(WindowsOmschrijving()).Append(sep); } catch { }
            return b.ToString();
        }

        /// <summary>OS-omschrijving uit de registry.</summary>
        private static string WindowsOmschrijving()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (k != null)
                    {
                        // Missing or non-string values become empty strings, so the string
                        // handling below needs no null checks.
                        string product = k.GetValue("ProductName") as string ?? "";
                        string ver = k.GetValue("DisplayVersion") as string ?? "";
                        string build = k.GetValue("CurrentBuildNumber") as string ?? "";
                        // A non-numeric or empty build leaves bn at 0, which skips the rename.
                        int bn; Int32.TryParse(build, out bn);
                        // From build 22000 on, the registry's ProductName can still begin with
                        // "Windows 10", so only that prefix is swapped; "Windows 10 Pro" with
                        // build "22631" becomes "Windows 11 Pro".
                        if (bn >= 22000 && product.StartsWith("Windows 10")) product = "Windows 11" + product.Substring("Windows 10".Length);
                        string omschr = (product + " " + ver).Trim();
                        if (build.Length > 0) omschr += " (build " + build + ")";
                        // An all-empty result falls through to Environment.OSVersion, as do a
                        // missing key and any exception.
                        if (omschr.Trim().Length > 0) return omschr;
                    }
                }
            }
            catch { }
            return Environment.OSVersion.Version.ToString();
        }

        private static string Tekst(string sleutel, string terugval)
        {
            // An empty translation or an exception from Lang.Get both yield the fallback text.
            try { string t = Lang.Get(sleutel); if (!String.IsNullOrEmpty(t)) return t; }
            catch { }
            return terugval;
        }

        private void Laad()
        {
            _bezig = true;
            try
            {
                // Rail text defaults to on: anything but "0", including a missing value, checks
                // the box. The save format defaults to off.
                _railTekst.Checked = Settings.Get("UI", "RailTekst", "1") != "0";
                _brotli.Checked = Settings.Get("Opslaan", "Pdf20Brotli", "0") == "1";

                // Talen: alleen de 14 ingebouwde talen.
                _taal.Items.Clear();
                // Items are shown as upper-case codes; TaalGekozen lower-cases them again before
                // use.
                foreach (string code in TaalCodes) _taal.Items.Add(code.ToUpperInvariant());

                // A null active language counts as nl; an active code not in TaalCodes selects the
                // first item instead.
                string huidig = (Lang.ActiveLang ?? "nl").ToUpperInvariant();
                if (_taal.Items.Contains(huidig)) _taal.SelectedItem = huidig;
                else if (_taal.Items.Count > 0) _taal.SelectedIndex = 0;

                // The list is left disabled after loading, so the language cannot be changed from
                // this panel; the licence label gets its fixed text here.
                _taal.Enabled = false;
                _licentie.Text = Tekst("set_lic_suite",
                    "De licentie wordt door de Evriza-suite beheerd.");
            }
            catch (Exception ex) { Ui2Log.Fout("instellingen laden", ex); }
            finally { _bezig = false; }
        }

        private void TaalGekozen()
        {
            // Returns during Laad and when nothing is selected.
            if (_bezig || _taal.SelectedItem == null) return;
            try
            {
                string gekozen = _taal.SelectedItem.ToString().ToLowerInvariant();
                string huidig = (Lang.ActiveLang ?? "").ToLowerInvariant();
                // Choosing the active language again does nothing; codes are compared in lower
                // case, and a null ActiveLang compares as empty.
                if (gekozen == huidig) return;

                // Lang.Init laadt de gekozen taal in; de hoofdapplicatie hoort
                // het via TaalGewijzigd.
                Settings.Set("Opties", "Country", gekozen);
                // The choice is saved before Lang.Init runs, so it stays stored even if loading
                // throws; exceptions are logged and TaalGewijzigd is then not raised.
                Lang.Init(gekozen);

                if (TaalGewijzigd != null) TaalGewijzigd(this, EventArgs.Empty);
            }
            catch (Exception ex) { Ui2Log.Fout("taalwissel", ex); }
        }

        /// <summary>De 14 ingebouwde talen van PDFixer.</summary>
        private static readonly string[] TaalCodes = new string[]
        {
            "nl", "en", "de", "fr", "es", "it", "pt", "pl", "sv", "ru", "ja", "zh", "ar", "tr"
        };
    }
}
