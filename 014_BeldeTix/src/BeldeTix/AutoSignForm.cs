/*
 * A Windows Forms dialog for managing text-triggered signature rules, checking chosen PDFs against
 * them, and then processing those PDFs. Rules come from TextRuleStore, and each rule is shown as a
 * row of controls rebuilt by RefreshRules after every create, edit or delete. Check and Run both
 * work on the _files list filled by Pick, and both use the signature set resolved by
 * StartschermSet. Check fills lstResult together with the parallel lists _hitIndex and _hitFile,
 * index for index. ShowPreview uses that alignment to render the selected hit's page with the
 * matched text and the signature drawn on it.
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
    /// Automatisch tekenen: de gebruiker zegt welke tekst er in een document staat, kiest de
    /// handtekening, en verwerkt de documenten. De regel is ook gewoon via de printer te gebruiken.
    /// </summary>
    public class AutoSignForm : Form
    {
        /// <summary>
        /// Created in the Load handler, not the constructor, and disposed in FormClosed;
        /// ShowPreview checks it for null and Available before rendering.
        /// </summary>
        private SignatureRender _render;
        /// <summary>
        /// Rendered page with overlays built by ShowPreview and drawn by Preview_Paint; null means
        /// the hint text is painted instead.
        /// </summary>
        private Image _previewImg;
        /// <summary>
        /// Looks up the translated text for key through Lang.T, handing it the Dutch fallback.
        /// </summary>
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }

        private readonly Label lblTitle = new Label();
        private readonly LinkLabel lnkHelp = new LinkLabel();
        private readonly Panel _banner = new Panel();
        private readonly Label lblBanner = new Label();
        private readonly Label lblRules = new Label();
        private readonly Panel _rules = new Panel();
        private readonly Button btnNew = new Button();
        private readonly Label lblEmpty = new Label();
        private readonly Button btnVoorbeeld = new Button();
        private readonly Label lblProc = new Label();
        private readonly RadioButton rbFiles = new RadioButton();
        private readonly RadioButton rbFolder = new RadioButton();
        private readonly Button btnPick = new Button();
        private readonly Label lblPick = new Label();
        private readonly CheckBox chkSub = new CheckBox();
        private readonly Button btnCheck = new Button();
        private readonly Button btnRun = new Button();
        private readonly ListBox lstResult = new ListBox();
        private readonly Panel _preview = new Panel();
        private readonly Label lblStatus = new Label();
        private readonly LinkLabel lnkTags = new LinkLabel();
        private readonly Button btnClose = new Button();
        private readonly Bewaarmelder _melder = new Bewaarmelder();

        /// <summary>
        /// PDF paths chosen by Pick; Check and Run only run when it holds at least one entry.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Row panels currently placed in _rules, kept so RefreshRules can remove and dispose them
        /// before building new ones.
        /// </summary>
        private readonly List<Control> _rows = new List<Control>();
        /// <summary>
        /// Parallel to lstResult.Items: entry i is the hit behind list line i, or null for lines
        /// that have no hit to preview (errors, files without hits, Run output).
        /// </summary>
        private readonly List<Treffer> _hitIndex = new List<Treffer>();
        /// <summary>
        /// Parallel to lstResult.Items as well: entry i is the PDF path for list line i, which
        /// ShowPreview renders.
        /// </summary>
        private readonly List<string> _hitFile = new List<string>();
        /// <summary>
        /// Rules as last read from TextRuleStore.GetRules by RefreshRules.
        /// </summary>
        private List<Naamregel> _ruleList = new List<Naamregel>();

        public AutoSignForm()
        {
            // Layout is suspended while roughly twenty controls are configured, and resumed once
            // they are all added.
            SuspendLayout();
            Text = T("sig_auto_title", "Automatisch tekenen");
            // Icon extraction failures are ignored, so the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            // The 1000x700 design size may be shrunk by FitToScreen on Load to suit small screens.
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(860, 600);
            BackColor = SystemColors.Control;
            Font = Lang.UiFont(8.25f);

            lblTitle.Text = Text;
            lblTitle.Font = Lang.UiFont(12f, FontStyle.Bold);
            lblTitle.ForeColor = Color.FromArgb(35, 45, 55);
            lblTitle.SetBounds(16, 12, 500, 24);

            lnkHelp.Text = T("sig_help", "Help");
            lnkHelp.SetBounds(924, 16, 60, 18);
            lnkHelp.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkHelp.LinkClicked += (s, e) => { try { FB.Start_url(FB.trkw("faqaddsignature")); } catch { } };

            // Waarschuwing: een regel die aan staat geldt overal, ook bij printen
            _banner.SetBounds(16, 42, 968, 46);
            _banner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _banner.BackColor = Color.FromArgb(255, 249, 227);
            _banner.BorderStyle = BorderStyle.FixedSingle;
            // Draws a round amber dot with a white exclamation mark in the banner's left margin,
            // which is why lblBanner starts at x=42.
            _banner.Paint += (s, e) =>
            {
                using (SolidBrush dot = new SolidBrush(Color.FromArgb(190, 145, 0)))
                using (Font f = Lang.UiFont(11f, FontStyle.Bold))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillEllipse(dot, 10, 12, 22, 22);
                    e.Graphics.DrawString("!", f, Brushes.White, 16f, 13f);
                }
            };
            // UseMnemonic is off so the "&" in "drag & drop" is shown as text rather than turned
            // into an access-key underline.
            lblBanner.UseMnemonic = false;
            // This warning text and the yellow colours are replaced by RefreshRules, which runs on
            // Load, so the user normally sees the grey set-based banner instead.
            lblBanner.Text = T("sig_auto_banner", "Let op: een regel die aan staat geldt voor élk document dat Evriza naar PDF omzet — ook vanuit Word, Excel, de printerdriver en drag & drop. Zet een regel uit als je dat niet wilt.");
            lblBanner.SetBounds(42, 6, 916, 34);
            lblBanner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblBanner.ForeColor = Color.FromArgb(90, 70, 0);
            _banner.Controls.Add(lblBanner);

            lblRules.Text = T("sig_auto_rules", "Regels — als deze tekst in een document staat, komt daar een handtekening");
            lblRules.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            lblRules.SetBounds(16, 96, 700, 16);

            _rules.SetBounds(16, 116, 968, 160);
            _rules.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _rules.AutoScroll = true;
            _rules.BackColor = Color.White;
            _rules.BorderStyle = BorderStyle.FixedSingle;
            // Shown only while no rules exist; RefreshRules toggles it together with btnVoorbeeld.
            lblEmpty.Text = T("sig_auto_empty", "Nog geen regels. Maak er een: kies de tekst die in je documenten staat (bijvoorbeeld je naam onder de ondertekening) en de handtekening die daar moet komen.");
            lblEmpty.ForeColor = Color.FromArgb(120, 120, 120);
            lblEmpty.SetBounds(12, 12, 900, 40);
            _rules.Controls.Add(lblEmpty);

            // Voorbeeldregel: vooraf ingevuld, maar nog niet opgeslagen. Wie hem niet bewerkt
            // heeft dus ook niet hoeft te verwijderen: hij doet pas mee als diegene op Opslaan drukt.
            btnVoorbeeld.Text = T("sig_auto_voorbeeld", "Voorbeeldregel bekijken...");
            btnVoorbeeld.AutoSize = true;
            btnVoorbeeld.Location = new Point(12, 56);
            btnVoorbeeld.Click += (s, e) => VoorbeeldRegel();
            _rules.Controls.Add(btnVoorbeeld);

            btnNew.Text = T("sig_auto_new", "+ Nieuwe regel");
            btnNew.SetBounds(16, 274, 160, 28);
            btnNew.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnNew.Click += (s, e) => NewRule();

            lblProc.Text = T("sig_auto_proc", "Toepassen op");
            lblProc.Font = lblRules.Font;
            lblProc.SetBounds(16, 316, 300, 16);

            rbFiles.Text = T("sig_auto_files", "losse bestanden");
            rbFiles.SetBounds(16, 336, 140, 20);
            rbFiles.Checked = true;
            // Radio buttons in the same container uncheck each other, so this handler also fires
            // when rbFolder is chosen; the subfolder option is shown only in folder mode.
            rbFiles.CheckedChanged += (s, e) => { chkSub.Visible = !rbFiles.Checked; };
            rbFolder.Text = T("sig_auto_folder", "een hele map");
            rbFolder.SetBounds(160, 336, 140, 20);

            btnPick.Text = T("sig_auto_pick", "Kiezen…");
            btnPick.SetBounds(304, 332, 100, 26);
            btnPick.Click += (s, e) => Pick();

            chkSub.Text = T("sig_auto_sub", "ook submappen");
            chkSub.SetBounds(412, 336, 140, 20);
            chkSub.Visible = false;

            lblPick.SetBounds(16, 362, 700, 16);
            lblPick.ForeColor = Color.FromArgb(90, 90, 90);
            lblPick.AutoEllipsis = true;

            btnCheck.Text = T("sig_auto_check", "Eerst controleren");
            btnCheck.SetBounds(16, 384, 160, 30);
            btnCheck.Click += (s, e) => Check();

            btnRun.Text = T("sig_auto_run", "Verwerken");
            btnRun.SetBounds(184, 384, 160, 30);
            btnRun.Click += (s, e) => Run();

            lstResult.SetBounds(16, 424, 520, 220);
            lstResult.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Each selection change re-renders the preview; lines whose _hitIndex entry is null
            // just clear it.
            lstResult.SelectedIndexChanged += (s, e) => ShowPreview();

            _preview.SetBounds(548, 424, 436, 220);
            _preview.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _preview.BackColor = Color.FromArgb(120, 124, 128);
            _preview.Paint += Preview_Paint;

            lblStatus.SetBounds(16, 650, 700, 18);
            lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkTags.Text = T("sig_auto_tags", "Geavanceerd: werken met tags in Word…");
            lnkTags.SetBounds(16, 672, 400, 18);
            lnkTags.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkTags.LinkClicked += (s, e) => { using (TagsDialog t = new TagsDialog()) t.ShowDialog(this); };
            btnClose.Text = T("sig_close", "Sluiten");
            btnClose.SetBounds(894, 664, 90, 28);
            btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += (s, e) => Close();

            // The save indicator is placed just right of the title text: title left plus measured
            // title width plus a 24-pixel gap.
            _melder.Top = lblTitle.Top + 4;
            _melder.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            Controls.Add(_melder);
            _melder.Midden(lblTitle.Left + TextRenderer.MeasureText(lblTitle.Text, lblTitle.Font).Width + 24, 16);

            Controls.AddRange(new Control[] { lblTitle, lnkHelp, _banner, lblRules, _rules, btnNew, lblProc,
                rbFiles, rbFolder, btnPick, chkSub, lblPick, btnCheck, btnRun, lstResult, _preview,
                lblStatus, lnkTags, btnClose });

            ResumeLayout(false);
            Load += AutoSignForm_Load;
            // The window position is saved under "SignAutoNew" on closing and read back with the
            // same key in the Load handler.
            FormClosing += (s, e) => { try { FB.form_locatie_save(this, "SignAutoNew"); } catch { } };
            FormClosed += (s, e) => { if (_render != null) _render.Dispose(); };
        }

        private void AutoSignForm_Load(object sender, EventArgs e)
        {
            // Order in Load: shrink to the screen, create the renderer, build the rule rows, then
            // restore the saved position over the centred one.
            FitToScreen();
            _render = new SignatureRender();
            RefreshRules();
            try { FB.form_locatie_get(this, "SignAutoNew"); } catch { }
        }

        private void FitToScreen()
        {
            try
            {
                Rectangle wa = Screen.FromControl(this).WorkingArea;
                // Each dimension is capped at the working area minus 60; on a 1366x728 working
                // area, width stays at 1000 and height drops from 700 to 668.
                int w = Math.Min(ClientSize.Width, wa.Width - 60), h = Math.Min(ClientSize.Height, wa.Height - 60);
                if (w != ClientSize.Width || h != ClientSize.Height) ClientSize = new Size(w, h);
            }
            catch { }
        }

        // ---------------------------------------------------------------- Regels

        private void RefreshRules()
        {
            // Old rows are removed and disposed before the rules are read again, so rows never
            // pile up in _rules.
            foreach (Control c in _rows) { _rules.Controls.Remove(c); c.Dispose(); }
            _rows.Clear();
            _ruleList = TextRuleStore.GetRules();
            lblEmpty.Visible = _ruleList.Count == 0;
            btnVoorbeeld.Visible = _ruleList.Count == 0;

            // Voor welke regels mag er eigenlijk getekend worden - het hele onderwerp komt
            // vanuit een set: zonder set, geen handtekening.
            _banner.BackColor = Color.FromArgb(240, 242, 244);
            lblBanner.ForeColor = Color.FromArgb(80, 85, 90);
            // The banner names the set from StartschermSet, the same set Check and Run use.
            lblBanner.Text = string.Format(T("SIG_AUTO_BANNER_SET",
                "Een regel doet mee als de gekozen handtekeningset hem aanvinkt (startscherm, bovenaan). Zonder set doen er geen regels mee. Controleren en verwerken hieronder gebruiken: {0}."), StartschermSet());
            _banner.Invalidate();

            // Rows are stacked from y=8 with a 6-pixel gap; with 54-pixel rows the second row
            // starts at y=68 and the third at y=128, and _rules scrolls when they overflow its
            // 160-pixel height.
            int y = 8;
            for (int i = 0; i < _ruleList.Count; i++)
            {
                Control row = BuildRuleRow(_ruleList[i]);
                row.Location = new Point(8, y);
                _rules.Controls.Add(row);
                _rows.Add(row);
                y += row.Height + 6;
            }
        }

        /// <summary>De set die de gebruiker gekozen heeft (startscherm). Zonder geldige keuze → «all-signatures-enabled».</summary>
        private static string StartschermSet()
        {
            // Reads the last chosen set name from the ini; Handtekeningsets.Bestaat yields null
            // when it is not accepted, and both null and any exception fall back to
            // "all-signatures-enabled".
            try { string s = Handtekeningsets.Bestaat(FB.linivar("Signing", "LaatsteHandtekeningset", ""), null); return s ?? "all-signatures-enabled"; }
            catch { return "all-signatures-enabled"; }
        }

        /// <summary>
        /// Builds the "in: set1, set2" text by reading every set name and keeping those whose set
        /// contains the item of the given kind and name; when none match, it returns the text
        /// saying the item only counts under all-signatures-enabled.
        /// </summary>
        internal static string InSets(Setlid soort, string naam)
        {
            List<string> namen = new List<string>();
            foreach (string set in Handtekeningsets.Namen(null))
            {
                Handtekeningset s = Handtekeningsets.Lees(set, null);
                if (s != null && s.Bevat(soort, naam)) namen.Add(set);
            }
            return namen.Count > 0 ? string.Format(T("SIG_IN_SETS", "in: {0}"), string.Join(", ", namen.ToArray())) : T("SIG_IN_GEEN_SET", "in geen eigen set (alleen all-signatures-enabled)");
        }

        private Control BuildRuleRow(Naamregel r)
        {
            Panel row = new Panel();
            row.Size = new Size(920, 54);
            row.BorderStyle = BorderStyle.FixedSingle;
            row.BackColor = Color.FromArgb(251, 251, 251);

            SignThumb thumb = new SignThumb();
            thumb.SetBounds(30, 4, 60, 44);
            thumb.File = r.File;

            // «in: set1, set2». Hoort een regel bij geen set, dan tekent hij alleen bij «alle».
            Label top = new Label();
            top.SetBounds(100, 8, 620, 18);
            top.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            top.AutoEllipsis = true;
            // The rule's search text is passed to InSets as its name, so a rule's set membership
            // follows its Search value.
            top.Text = string.Format(T("sig_auto_rule_line", "Als \"{0}\" in de tekst staat"), r.Search) + "   ·   " + InSets(Setlid.Regel, r.Search);

            Label bottom = new Label();
            bottom.SetBounds(100, 28, 620, 18);
            bottom.ForeColor = Color.FromArgb(100, 100, 100);
            bottom.AutoEllipsis = true;
            // Only the file name without folder or extension is shown; if that fails, the raw path
            // is used.
            string naam = ""; try { naam = string.IsNullOrEmpty(r.File) ? "" : Path.GetFileNameWithoutExtension(r.File); } catch { naam = r.File; }
            // Offsets are stored in points and shown in millimetres (points / 72 × 25.4, rounded);
            // for example an OffsetH of 57 gives 57 / 72 × 25.4 = 20.1, shown as 20 mm.
            bottom.Text = string.Format(T("sig_auto_rule_sub2", "dan {0} eronder - {1} mm naar rechts, {2} mm omlaag, grootte {3}%"),
                naam, (int)Math.Round(r.OffsetH / 72.0 * 25.4), (int)Math.Round(r.OffsetV / 72.0 * 25.4), r.Scale);

            Button edit = new Button();
            edit.Text = T("sig_mgr_edit", "Bewerken");
            edit.SetBounds(740, 14, 90, 26);
            // The lambda captures this row's rule object, so editing changes that same instance
            // before it is saved.
            edit.Click += (s, e) => EditRule(r);
            // Verwijderknop (kruisje) in de regelrij.
            Button del = new Button();
            del.Text = "×"; del.SetBounds(880, 4, 22, 22); del.FlatStyle = FlatStyle.Flat;
            del.FlatAppearance.BorderSize = 0; del.BackColor = Color.FromArgb(230, 230, 230);
            del.Click += (s, e) => DeleteRule(r);
            row.Controls.AddRange(new Control[] { thumb, top, bottom, edit, del });
            return row;
        }

        private void NewRule()
        {
            // A new rule starts active at scale 15; nothing is stored if the editor dialog is
            // cancelled.
            Naamregel r = new Naamregel();
            r.Active = true;
            r.Scale = 15;
            if (!RuleEditorDialog.Edit(this, r)) return;
            // The empty string as second argument is what EditRule fills with the previous search
            // text, so here no earlier rule is being replaced.
            TextRuleStore.Save(r, "");
            _melder.Toon(null);
            RefreshRules();
        }

        /// <summary>Een regel die alvast is ingevuld, zodat de gebruiker diens zinvol bewerkt:
        /// naam, handtekening, stand ten opzichte van de tekst en spiegelen.</summary>
        private void VoorbeeldRegel()
        {
            Naamregel r = Voorbeeldregel();
            // Kennismaking is called with false before the editor opens and with true only after
            // the rule is saved; cancelling returns before the second call.
            Verwerking.Kennismaking("auto", false);
            if (!RuleEditorDialog.Edit(this, r)) return;
            TextRuleStore.Save(r, "");
            _melder.Toon(null);
            Verwerking.Kennismaking("auto", true);
            RefreshRules();
        }

        /// <summary>De voorbeeldregel - de eigen naam als zoektekst, met HelloWorld.png uit Afbeeldingen
        /// (als die bestaat) boven de tekst.</summary>
        internal static Naamregel Voorbeeldregel()
        {
            // The search text is the account's long user name from the ini, defaulting to the
            // Windows user name, and also falling back to it if reading the ini throws.
            Naamregel r = new Naamregel();
            try { FB.IniFile(null); r.Search = FB.linivar("Account", "UserName_Long", Environment.UserName); }
            catch { r.Search = Environment.UserName; }
            string pad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "HelloWorld.png");
            if (File.Exists(pad)) r.File = pad;
            r.Scale = 15;
            // -45 is the default vertical offset; the block below replaces it when the image can
            // be measured.
            r.OffsetV = -45;
            // Boven de tekst: de geschaalde afbeeldingshoogte plus wat marge.
            try
            {
                // Places the signature above the text: for a 300-pixel-tall image at scale 15, 300
                // × 15 / 100 + 14 = 59, so OffsetV becomes -59; any exception leaves it at -45.
                if (r.File.Length > 0) using (Bitmap b = new Bitmap(r.File)) r.OffsetV = -(int)Math.Round(b.Height * r.Scale / 100.0 + 14.0);
            }
            catch { }
            r.Active = false; // een nog niet opgeslagen voorbeeld tekent nergens
            return r;
        }

        private void EditRule(Naamregel r)
        {
            // The search text is kept from before editing because the store is keyed by it;
            // passing it to Save lets a rule whose text changed replace its old entry.
            string oorspronkelijk = r.Search;
            if (!RuleEditorDialog.Edit(this, r)) return;
            TextRuleStore.Save(r, oorspronkelijk); // ook hernoemen
            _melder.Toon(null);
            RefreshRules();
        }

        private void DeleteRule(Naamregel r)
        {
            string vraag = T("sig_auto_del", "Regel voor \"{0}\" verwijderen?");
            if (MessageBox.Show(this, string.Format(vraag, r.Search), "Evriza PDF Creator",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Deletion is by search text, so it removes the rule stored under that text.
            TextRuleStore.Delete(r.Search);
            _melder.Toon(null);
            RefreshRules();
        }

        // ---------------------------------------------------- Controleren / verwerken

        private void Pick()
        {
            // The previous selection is cleared before the dialog opens, so cancelling leaves no
            // files chosen.
            _files.Clear();
            if (rbFolder.Checked)
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = T("sig_auto_pickfolder", "Kies de map met documenten");
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    // In folder mode only the PDFs that SignProcessor.PdfsInFolder returns are
                    // taken, including subfolders when chkSub is ticked.
                    _files.AddRange(SignProcessor.PdfsInFolder(dlg.SelectedPath, chkSub.Checked));
                    lblPick.Text = string.Format(T("sig_auto_picked_folder", "{0} — {1} PDF-bestand(en)"), dlg.SelectedPath, _files.Count);
                }
            }
            else
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = T("sig_auto_pickfiles", "Kies de documenten");
                    dlg.Filter = "PDF (*.pdf)|*.pdf";
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    _files.AddRange(dlg.FileNames);
                    lblPick.Text = _files.Count == 1 ? _files[0] : string.Format(T("sig_auto_picked_files", "{0} bestanden gekozen"), _files.Count);
                }
            }
            // Earlier results belong to the old selection, so the list, both parallel lists and
            // the status are reset.
            lstResult.Items.Clear();
            _hitIndex.Clear();
            _hitFile.Clear();
            lblStatus.Text = "";
        }

        private void Check()
        {
            // All three parallel lists are cleared together so their indexes stay aligned with the
            // new results.
            lstResult.Items.Clear();
            _hitIndex.Clear();
            _hitFile.Clear();
            _previewImg = null;
            _preview.Invalidate();
            if (_files.Count == 0) { Melding(T("sig_auto_nofiles", "Kies eerst een of meer documenten.")); return; }

            // De set die gekozen is - precies dezelfde opgeloste lijst als het autohandtekenen.
            Tekenopslag tek = Tekenopslag.UitRegister().Voor(Handtekeningsets.Oplossen(StartschermSet(), null));
            // With no rule and no tag in the resolved set, nothing could match, so the scan is
            // skipped with a message naming the set.
            if (tek.Regels.Count == 0 && tek.Tags.Count == 0)
            {
                Melding(string.Format(T("SIG_AUTO_NORULES_SET", "In {0} doet geen regel of tag mee."), Handtekeningsets.Weergave(StartschermSet(), null)));
                return;
            }

            Cursor = Cursors.WaitCursor;
            // hits counts only placeable Regel and Tag hits; scanned counts files without a text
            // layer, which are mentioned separately in the status.
            int hits = 0, scanned = 0;
            try
            {
                foreach (string pdf in _files)
                {
                    Zoekresultaat result = Stempelen.ZoekInBestand(pdf, tek);
                    string name; try { name = Path.GetFileName(pdf); } catch { name = pdf; }
                    // A file that cannot be searched gets one error line with a null hit, keeping
                    // the lists aligned.
                    if (result.Fout != null) { lstResult.Items.Add(name + "  —  " + result.Fout); _hitIndex.Add(null); _hitFile.Add(pdf); continue; }
                    if (result.Treffers.Count == 0)
                    {
                        // Zónder tekstlaag kan er níet op tekst worden getekend - dat is iets anders dan
                        // «er raakt geen enkele regel».
                        if (!result.HeeftTekstlaag) { scanned++; lstResult.Items.Add(name + "  —  " + T("sig_auto_noscan", "geen tekstlaag (ingescand) — hier kan niet op tekst worden getekend")); }
                        else            lstResult.Items.Add(name + "  —  " + T("sig_auto_nohits", "geen enkele regel raakt dit document")); _hitIndex.Add(null); _hitFile.Add(pdf); continue; }
                    foreach (Treffer h in result.Treffers)
                    {
                        string line;
                        // Only Regel and Tag lines increase hits; unknown tags, case-only near
                        // matches and invalid tags are listed to explain why no signature will be
                        // placed, and they still get their hit stored so they can be previewed.
                        switch (h.Soort)
                        {
                        case TrefferSoort.Regel: hits++; line = string.Format(T("sig_auto_hitline", "{0} · pagina {1} · \"{2}\" → {3}"), name, h.Pagina, h.Regel.Search, KorteNaam(h.Bestand)); break;
                        case TrefferSoort.Tag: hits++; line = string.Format(T("sig_auto_tagline", "{0} · pagina {1} · tag {2} → {3}"), name, h.Pagina, h.Code, KorteNaam(h.Bestand)); break;
                        case TrefferSoort.TagOnbekend: line = string.Format(T("sig_auto_tagunknown", "{0} · pagina {1} · {2}: er is geen tag \"{3}\" - typefout?"), name, h.Pagina, h.Code, h.Tagnaam); break;
                        case TrefferSoort.RegelBijna: line = string.Format(T("SIG_AUTO_HOOFDLETTERS", "{0} · pagina {1} · \"{2}\" gevonden, maar de regel zoekt \"{3}\": hoofdletters tellen hier, dus geen handtekening"), name, h.Pagina, h.Code, h.Regel.Search); break;
                        // Every other kind is reported as an invalid tag, quoting the expected
                        // form made from the store's tag prefix.
                        default: line = string.Format(T("sig_auto_taginvalid", "{0} · pagina {1} · {2}: geen geldige tag (verwacht {3}naam-25%)"), name, h.Pagina, h.Code, tek.TagVoorvoegsel); break;
                        }
                        lstResult.Items.Add(line);
                        _hitIndex.Add(h);
                        _hitFile.Add(pdf);
                    }
                }
            }
            finally { Cursor = Cursors.Default; }
            lblStatus.ForeColor = hits > 0 ? Color.FromArgb(30, 140, 60) : Color.FromArgb(190, 100, 0);
            lblStatus.Text = string.Format(T("sig_auto_checked", "{0} handtekening(en) in {1} document(en). Er is nog niets gewijzigd."), hits, _files.Count) + (scanned > 0 ? "  " + string.Format(T("sig_auto_scanned", "{0} document(en) zonder tekstlaag."), scanned) : "");
            // Selecting the first line fires SelectedIndexChanged, so the first result is
            // previewed straight away.
            if (lstResult.Items.Count > 0) lstResult.SelectedIndex = 0;
        }

        /// <summary>
        /// Shortens a signature path to its file name without extension, giving "" for null or
        /// empty and the raw path if Path throws.
        /// </summary>
        private static string KorteNaam(string pad)
        {
            try { return string.IsNullOrEmpty(pad) ? "" : Path.GetFileNameWithoutExtension(pad); } catch { return pad; }
        }

        private void Run()
        {
            if (_files.Count == 0) { Melding(T("sig_auto_nofiles", "Kies eerst een of meer documenten.")); return; }
            string fout;
            // SignProcessor.Available reports through fout why processing cannot run; the text is
            // shown and no file is touched.
            if (!SignProcessor.Available(out fout))
            {
                MessageBox.Show(this, fout, "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            lstResult.Items.Clear();
            _hitIndex.Clear();
            _hitFile.Clear();
            Cursor = Cursors.WaitCursor;
            int done = 0;
            List<string> fouten = new List<string>();
            try
            {
                foreach (string pdf in _files)
                {
                    string name; try { name = Path.GetFileName(pdf); } catch { name = pdf; }
                    lblStatus.Text = string.Format(T("sig_auto_busy", "Bezig met {0}…"), name);
                    // The loop runs on the UI thread, so the label is repainted explicitly to show
                    // which file is in progress.
                    lblStatus.Refresh();
                    // Each file is processed with the set from StartschermSet, an empty string and
                    // the "/TagProcess " argument; the result gives Ok, OutputFile, Error and
                    // Meldingen.
                    ProcessResult r = SignProcessor.Run(pdf, StartschermSet(), "", "/TagProcess ");
                    // Messages are collected even when processing succeeds, so a file can show up
                    // in the closing warning without having failed.
                    if (!string.IsNullOrEmpty(r.Meldingen)) fouten.Add(name + ": " + r.Meldingen);
                    if (r.Ok)
                    {
                        done++;
                        lstResult.Items.Add(name + "  →  " + r.OutputFile);
                    }
                    else
                    {
                        lstResult.Items.Add(name + "  —  " + T("sig_auto_failed", "niet gelukt"));
                        fouten.Add(name + ": " + r.Error);
                    }
                    // Run lines have no previewable hit, so a null entry keeps the lists aligned
                    // and ShowPreview shows only the hint.
                    _hitIndex.Add(null);
                    _hitFile.Add(pdf);
                }
            }
            finally { Cursor = Cursors.Default; }
            // Green only when no file produced an error or message; the count compares successful
            // files with all chosen ones.
            lblStatus.ForeColor = fouten.Count == 0 ? Color.FromArgb(30, 140, 60) : Color.FromArgb(190, 50, 50);
            lblStatus.Text = string.Format(T("sig_auto_done", "{0} van {1} document(en) verwerkt."), done, _files.Count);
            if (fouten.Count > 0) MessageBox.Show(this, string.Join(Environment.NewLine + Environment.NewLine, fouten.ToArray()), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Shows a warning in the status label in orange, for steps that cannot run yet.
        /// </summary>
        private void Melding(string tekst) { lblStatus.ForeColor = Color.FromArgb(190, 100, 0); lblStatus.Text = tekst; }

        // ---------------------------------------------------------------- Voorbeeld

        private void ShowPreview()
        {
            // The old image is dropped first, so every early return leaves the preview showing the
            // hint text.
            _previewImg = null;
            int i = lstResult.SelectedIndex;
            // The index is checked against _hitIndex because the list and the parallel lists are
            // filled together, and -1 means nothing is selected.
            if (i < 0 || i >= _hitIndex.Count) { _preview.Invalidate(); return; }
            Treffer h = _hitIndex[i];
            if (h == null || _render == null || !_render.Available) { _preview.Invalidate(); return; }
            Cursor = Cursors.WaitCursor;
            try
            {
                // Renders only the page the hit is on, at 96 dpi.
                Image img = _render.RenderPage(_hitFile[i], h.Pagina, 96);
                if (img == null) { _preview.Invalidate(); return; }
                double pw = _render.PageWidth, ph = _render.PageHeight;
                using (Graphics g = Graphics.FromImage(img))
                {
                    // Scale factors map page coordinates to image pixels; for example a page width
                    // of 612 rendered as an 816-pixel-wide image gives sx = 1.333.
                    float sx = (float)(img.Width / pw), sy = (float)(img.Height / ph);
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(90, 255, 214, 0)))
                    using (Pen p = new Pen(Color.FromArgb(200, 200, 150, 0)))
                    {
                        // The matched text's box is filled in translucent yellow and outlined,
                        // from its left, right, top and bottom edges.
                        float x1 = (float)(h.TekstLinks * sx), w = (float)((h.TekstRechts - h.TekstLinks) * sx);
                        float y1 = (float)(h.TekstBoven * sy), ht = (float)((h.TekstOnder - h.TekstBoven) * sy);
                        g.FillRectangle(b, x1, y1, w, ht);
                        g.DrawRectangle(p, x1, y1, w, ht);
                    }
                    try
                    {
                        // The signature image is drawn where it would be placed only when the hit
                        // is placeable and the image file exists; errors while loading or drawing
                        // it are ignored, and the highlight is kept.
                        if (h.Plaatsbaar && !string.IsNullOrEmpty(h.Bestand) && File.Exists(h.Bestand))
                        {
                            using (Bitmap sig = new Bitmap(h.Bestand))
                                g.DrawImage(sig, (float)(h.X * sx), (float)(h.Y * sy), (float)(h.Breedte * sx), (float)(h.Hoogte * sy));
                        }
                    }
                    catch { }
                }
                _previewImg = img;
            }
            finally { Cursor = Cursors.Default; }
            _preview.Invalidate();
        }

        private void Preview_Paint(object sender, PaintEventArgs e)
        {
            if (_previewImg == null)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(220, 220, 220)))
                using (StringFormat f = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    e.Graphics.DrawString(T("sig_auto_preview_hint", "Kies een treffer om hem in het document te zien"), Font, b, _preview.ClientRectangle, f);
                return;
            }
            // The image is scaled to fit the panel while keeping its aspect ratio; an 816x1056
            // page in a 436x220 panel gives fit = min(0.534, 0.208) = 0.208, so it is drawn about
            // 170x220.
            float fit = Math.Min((float)_preview.ClientSize.Width / _previewImg.Width, (float)_preview.ClientSize.Height / _previewImg.Height);
            // A zero fit happens when the panel has no width or height, for example when it has
            // been resized down to nothing, and then nothing is drawn.
            if (fit <= 0) return;
            float w = _previewImg.Width * fit, h = _previewImg.Height * fit;
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // The leftover space is split evenly on both sides, centring the page; in the example
            // above it starts about 133 pixels from the left.
            e.Graphics.DrawImage(_previewImg, (_preview.ClientSize.Width - w) / 2f, (_preview.ClientSize.Height - h) / 2f, w, h);
        }
    }
}
