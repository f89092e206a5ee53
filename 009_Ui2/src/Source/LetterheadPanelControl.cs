/*
 * Builds a fixed-size side panel of letterhead controls and turns the user's actions on them into
 * plain events, while the host pushes state in through setters such as FillSets, ShowPosition,
 * SetDocumentLoaded, SetAppliedState and SetPreviewImage. A shared _updating flag is raised around
 * programmatic value changes, so the control handlers stay silent for them. UpdateStatusLine
 * recomputes the status text whenever the set list or the apply checkbox changes.
 * ApplyTranslations must run before the position list is used, because it is what fills cmbPos,
 * and AfterUiScale shrinks button fonts once texts and widths are final. A docked lock panel can
 * cover everything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using RensaRio;

namespace PDFixer {
    // Briefpapier-deelscherm in de rechterkolom. Pure presentatie: toont setkeuze, toepasknop en
    // voorbeeld; rekent niets zelf uit. Kan een slotscherm tonen.
    public class LetterheadPanelControl : UserControl {

        /// <summary>
        /// Raised only for user changes; before raising it, the handler updates the preview
        /// checkbox's enabled state and the status line.
        /// </summary>
        public event EventHandler ApplyChanged;       // de "toepassen bij opslaan"-checkbox
        public event EventHandler SetChanged;
        public event EventHandler ManageClicked;
        public event EventHandler ApplyNowClicked;
        public event EventHandler ReloadClicked;
        public event EventHandler PositionChanged;
        public event EventHandler PreviewChanged;
        /// <summary>
        /// The next two events come from the buttons on the lock panel, not from the normal panel
        /// controls.
        /// </summary>
        public event EventHandler DemoEntryRequested;
        public event EventHandler BuyRequested;

        private readonly Label lblTitle = new Label();
        private readonly CheckBox chkApply = new CheckBox();
        private readonly CheckBox chkPreview = new CheckBox();
        private readonly Label lblStatus = new Label();
        private readonly Label lblSet = new Label();
        private readonly ComboBox cmbSet = new ComboBox();
        private readonly ComboBox cmbPos = new ComboBox();
        private readonly Button btnApplyNow = new Button();
        private readonly Button btnReload = new Button();
        private readonly PictureBox picPrev = new PictureBox();
        private readonly Label lblHint = new Label();
        private readonly Label lblParts = new Label();
        private readonly Button btnManage = new Button();
        private readonly Label lblDemo = new Label();

        // Slotscherm (locked-state)
        private readonly Panel _lock = new Panel();
        private readonly Label _lockTitle = new Label();
        private readonly Label _lockText = new Label();
        private readonly Button _btnBuy = new Button();
        private readonly Button _btnDemo = new Button();

        private bool _updating;   // voorkomt dat programmatisch zetten events triggert
        /// <summary>
        /// Remembered so that FillSets and SetAppliedState can enable 'apply now' only while a
        /// document is loaded; only SetDocumentLoaded changes it.
        /// </summary>
        private bool _docLoaded;

        public LetterheadPanelControl() {
            // Layout is suspended while the children are created and resumed without a layout
            // pass, because every child gets fixed bounds stacked top to bottom in a
            // 176-pixel-wide column.
            SuspendLayout();
            Name = "letterheadPanel";
            Size = new Size(176, 640);
            BorderStyle = BorderStyle.FixedSingle;

            lblTitle.Text = "Briefpapier";   // overschreven door ApplyTranslations
            lblTitle.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold);
            lblTitle.AutoSize = false;
            lblTitle.SetBounds(4, 4, 166, 18);

            chkApply.Text = "Toepassen bij opslaan";
            chkApply.AutoSize = false;
            chkApply.SetBounds(4, 26, 166, 20);
            chkApply.CheckedChanged += delegate {
                if (_updating) return;
                // The preview option only matters while letterhead is applied, so it follows both
                // the checked and the enabled state of chkApply.
                chkPreview.Enabled = chkApply.Checked && chkApply.Enabled;
                UpdateStatusLine();
                if (ApplyChanged != null) ApplyChanged(this, EventArgs.Empty);
            };

            chkPreview.Text = "Voorbeeld tonen";
            chkPreview.AutoSize = false;
            chkPreview.SetBounds(16, 46, 152, 20);
            // The handler is attached on the next line, so this initial check raises no
            // PreviewChanged.
            chkPreview.Checked = true;
            chkPreview.CheckedChanged += delegate {
                if (_updating) return;
                if (PreviewChanged != null) PreviewChanged(this, EventArgs.Empty);
            };

            lblStatus.AutoSize = false;
            lblStatus.SetBounds(4, 68, 166, 30);

            lblSet.Text = "Set";
            lblSet.AutoSize = false;
            lblSet.SetBounds(4, 102, 166, 15);
            // With DropDownList the user can only pick entries that FillSets added, so
            // SelectedItem is always one of those strings.
            cmbSet.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbSet.SetBounds(3, 119, 168, 21);
            cmbSet.SelectedIndexChanged += delegate {
                if (_updating) return;
                UpdateStatusLine();
                if (SetChanged != null) SetChanged(this, EventArgs.Empty);
            };

            // This list stays empty until ApplyTranslations adds the two position items.
            cmbPos.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPos.SetBounds(3, 144, 168, 21);
            cmbPos.SelectedIndexChanged += delegate {
                if (_updating) return;
                if (PositionChanged != null) PositionChanged(this, EventArgs.Empty);
            };

            btnApplyNow.SetBounds(3, 172, 168, 26);
            // Button clicks need no _updating guard, because code in this panel never clicks them.
            btnApplyNow.Click += delegate {
                if (ApplyNowClicked != null) ApplyNowClicked(this, EventArgs.Empty);
            };

            btnReload.SetBounds(3, 202, 168, 26);
            btnReload.Visible = false;                 // alleen met een geladen document, zie SetDocumentLoaded
            btnReload.Click += delegate {
                if (ReloadClicked != null) ReloadClicked(this, EventArgs.Empty);
            };

            picPrev.SetBounds(12, 236, 150, 212);
            picPrev.SizeMode = PictureBoxSizeMode.Zoom;       // A4 (inclusief briefpapier) binnen vak, zelfde verhouding
            picPrev.BackColor = Color.White;
            picPrev.BorderStyle = BorderStyle.FixedSingle;

            lblHint.AutoSize = false;
            lblHint.ForeColor = Color.FromArgb(110, 110, 110);
            lblHint.TextAlign = ContentAlignment.MiddleCenter;
            lblHint.SetBounds(2, 452, 170, 15);

            lblParts.AutoSize = false;
            lblParts.ForeColor = Color.FromArgb(80, 80, 80);
            // Breed genoeg voor 'Voorblad ✓   Achterblad –'
            lblParts.SetBounds(4, 472, 166, 32);

            btnManage.Text = "Sets beheren…";
            btnManage.SetBounds(3, 510, 168, 26);
            btnManage.Click += delegate {
                if (ManageClicked != null) ManageClicked(this, EventArgs.Empty);
            };

            lblDemo.AutoSize = false;
            lblDemo.ForeColor = Color.FromArgb(0, 100, 200);
            lblDemo.SetBounds(4, 540, 166, 30);

            // Slotscherm bovenop alles
            _lock.Dock = DockStyle.Fill;
            // _lock is added to Controls before everything else, so it starts at the top of the
            // z-order and, once visible, covers and blocks the panel controls beneath it.
            _lock.BackColor = SystemColors.Control;
            _lock.Visible = false;

            _lockTitle.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold);
            _lockTitle.SetBounds(4, 4, 166, 18);
            _lockText.SetBounds(4, 28, 166, 94);
            _lockText.ForeColor = Color.FromArgb(70, 70, 70);
            _btnBuy.SetBounds(3, 128, 168, 26);
            _btnBuy.Click += delegate { if (BuyRequested != null) BuyRequested(this, EventArgs.Empty); };
            _btnDemo.SetBounds(3, 160, 168, 26);
            _btnDemo.Click += delegate { if (DemoEntryRequested != null) DemoEntryRequested(this, EventArgs.Empty); };

            _lock.Controls.AddRange(new Control[] { _lockTitle, _lockText, _btnBuy, _btnDemo });

            Controls.Add(_lock);
            Controls.Add(lblTitle);
            Controls.Add(chkApply);
            Controls.Add(chkPreview);
            Controls.Add(lblStatus);
            Controls.Add(lblSet);
            Controls.Add(cmbSet);
            Controls.Add(cmbPos);
            Controls.Add(btnApplyNow);
            Controls.Add(btnReload);
            Controls.Add(picPrev);
            Controls.Add(lblHint);
            Controls.Add(lblParts);
            Controls.Add(btnManage);
            Controls.Add(lblDemo);
            ResumeLayout(false);

            // No sets are loaded yet, so this shows the no-sets message.
            UpdateStatusLine();
        }

        /// <summary>
        /// Locking only toggles visibility, so the controls underneath keep their state and
        /// reappear unchanged when unlocked. BringToFront puts the lock panel back on top in case
        /// the z-order changed after construction.
        /// </summary>
        public void SetLocked(bool locked) {
            _lock.Visible = locked;
            if (locked) _lock.BringToFront();
        }

        /// <summary>
        /// Zero or negative days clear the label. Example: 5 days with no translation gives
        /// "Briefpapier-demo: nog 5 dagen".
        /// </summary>
        public void SetDemoDays(int days) {
            if (days > 0) {
                string tpl = Lang.Get("lh_demo_days");
                if (string.IsNullOrEmpty(tpl)) tpl = "Briefpapier-demo: nog {0} dagen";
                lblDemo.Text = string.Format(tpl, days);
            } else lblDemo.Text = "";
        }

        // --- Wat Form1 moet weten ---

        /// <summary>Staat 'Toepassen bij opslaan' aan én is er een set?</summary>
        public bool ApplyEnabled {
            // Unlike ApplyChecked, this also needs a selected set, so it is false whenever the
            // list is empty, even if the box stayed checked.
            get { return chkApply.Checked && cmbSet.SelectedIndex >= 0; }
        }
        /// <summary>Gebruikers-voorkeur.</summary>
        public bool ApplyChecked {
            get { return chkApply.Checked; }
            set {
                // The flag stops the CheckedChanged handler from raising ApplyChanged for this
                // host-driven change. Its side effects (enabling the preview box and refreshing
                // the status line) are therefore repeated here by hand.
                _updating = true;
                chkApply.Checked = value;
                chkPreview.Enabled = value && chkApply.Enabled;
                _updating = false;
                UpdateStatusLine();
            }
        }
        /// <summary>Staan 'Toepassen bij opslaan' én 'Voorbeeld tonen' allebei aan?</summary>
        public bool PreviewWanted {
            get { return chkApply.Checked && chkPreview.Checked; }
        }
        public bool PreviewChecked {
            get { return chkPreview.Checked; }
            // Sets the box silently, without raising PreviewChanged.
            set { _updating = true; chkPreview.Checked = value; _updating = false; }
        }
        public string SelectedSetName {   // "" = geen set gekozen / geen sets gevonden
            get { return cmbSet.SelectedIndex < 0 ? "" : (string)cmbSet.SelectedItem; }
        }
        public int SelectedPosition {     // 0 = voor de inhoud, 1 = achter de inhoud
            // Maps the list index back to the host's code: index 1 (the front item) gives 0, and
            // index 0 (the back item) gives 1. No selection (-1, before ApplyTranslations) also
            // gives 1, meaning behind the content.
            get { return cmbPos.SelectedIndex == 1 ? 0 : 1; }
        }
        public void ShowPosition(int frontBack) {
            _updating = true;
            // This is the inverse of SelectedPosition: 0 selects index 1 and any other value
            // selects index 0. It needs the two items from ApplyTranslations to exist; otherwise
            // index 1 is out of range.
            cmbPos.SelectedIndex = frontBack == 0 ? 1 : 0;
            cmbPos.Enabled = cmbSet.Items.Count > 0;
            _updating = false;
        }
        public void FillSets(List<string> names, string select) {
            _updating = true;
            // Read before clearing, because Items.Clear resets the selection to -1 and
            // SelectedSetName would then return "".
            string current = SelectedSetName;
            cmbSet.Items.Clear();
            foreach (string n in names) cmbSet.Items.Add(n);
            // An explicit select wins over the old selection. Example: current "Kantoor", names
            // {"kantoor","Thuis"}, select null: the target "Kantoor" matches index 0 because case
            // is ignored.
            string target = !string.IsNullOrEmpty(select) ? select : current;
            int idx = -1;
            for (int i = 0; i < cmbSet.Items.Count; i++)
                if (string.Equals((string)cmbSet.Items[i], target, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // If nothing matches, the first set is chosen; with an empty list idx stays -1 and
            // nothing is selected.
            if (idx < 0 && cmbSet.Items.Count > 0) idx = 0;   // Set is net hernoemd / verwijderd
            cmbSet.SelectedIndex = idx;
            bool any = cmbSet.Items.Count > 0;
            cmbSet.Enabled = any;
            chkApply.Enabled = any;
            cmbPos.Enabled = any;
            // Because _updating suppresses the handlers, the enabled states and the status line
            // are set directly here. No SetChanged is raised, so the host must read
            // SelectedSetName itself.
            chkPreview.Enabled = any && chkApply.Checked;
            btnApplyNow.Enabled = any && _docLoaded;
            _updating = false;
            UpdateStatusLine();
        }
        public void SetPreviewImage(Image img) {
            // Oude plaatje is eigendom van het voorbeeld — weggooien zodat het niet blijft liggen
            Image old = picPrev.Image;
            picPrev.Image = img;
            // The panel takes ownership of each image passed in. The previous image is disposed
            // unless the same object is passed again, so the caller must not use it afterwards.
            // Passing null empties the preview and disposes the old image.
            if (old != null && !ReferenceEquals(old, img)) old.Dispose();
        }
        public void ShowParts(LetterheadSet set) {
            // No set means an empty parts label.
            if (set == null) { lblParts.Text = ""; return; }
            string ja = "✓", nee = "–";
            string h1 = Lang.Get("lh_part_layers"); if (string.IsNullOrEmpty(h1)) h1 = "Lagen";
            string h2 = Lang.Get("lh_part_front"); if (string.IsNullOrEmpty(h2)) h2 = "Voorblad";
            string h3 = Lang.Get("lh_part_back"); if (string.IsNullOrEmpty(h3)) h3 = "Achterblad";
            int laagTelling = 0;
            foreach (LetterheadOverlay ov in set.Overlays)
                if (ov.Soort == 0 && ov.PageOpt != 0) laagTelling++;
            lblParts.Text = h1 + ": " + laagTelling + "\n"
                          + h2 + " " + (set.HasFrontCover() ? ja : nee) + "   "
                          + h3 + " " + (set.HasBackCover() ? ja : nee);
        }

        /// <summary>Een print-PDF geladen? Dan is er voorbeeld om op te toepassen en herladen zinvol.</summary>
        public void SetDocumentLoaded(bool loaded) {
            // SetAppliedState also reads this flag, but this method re-enables 'apply now' without
            // regard to the applied state. When both are called, SetAppliedState should come after
            // it.
            _docLoaded = loaded;
            btnReload.Visible = loaded;
            btnApplyNow.Enabled = loaded && cmbSet.Items.Count > 0;
        }
        /// <summary>Briefpapier is al op het geladen document toegepast: 'Nu toepassen' en de
        /// checkbox gaan dan uit, zodat het niet twee keer wordt toegepast.</summary>
        public void SetAppliedState(bool applied) {
            // While applied, both the button and the apply checkbox are disabled; chkPreview's
            // enabled state is not touched here.
            btnApplyNow.Enabled = _docLoaded && !applied && cmbSet.Items.Count > 0;
            chkApply.Enabled = !applied && cmbSet.Items.Count > 0;
            if (applied) {
                string m = Lang.Get("lh_status_applied");
                if (string.IsNullOrEmpty(m)) m = "Toegepast — sla op om te bewaren";
                lblStatus.Text = m;
                lblStatus.ForeColor = Color.FromArgb(0, 100, 200);
            } else UpdateStatusLine();
        }

        /// <summary>
        /// Picks one of three messages in priority order: no sets at all, then apply checked, then
        /// apply unchecked. Each missing translation falls back to built-in Dutch text, and the
        /// colour (grey, green, orange) matches the state.
        /// </summary>
        private void UpdateStatusLine() {
            if (cmbSet.Items.Count == 0) {
                string m = Lang.Get("lh_nosets");
                if (string.IsNullOrEmpty(m)) m = "Nog geen sets — maak er een via Sets beheren";
                lblStatus.Text = m;
                lblStatus.ForeColor = Color.FromArgb(110, 110, 110);
            } else if (chkApply.Checked) {
                string m = Lang.Get("lh_status_on");
                if (string.IsNullOrEmpty(m)) m = "Wordt toegepast bij opslaan";
                lblStatus.Text = m;
                lblStatus.ForeColor = Color.FromArgb(30, 140, 60);
            } else {
                string m = Lang.Get("lh_status_off");
                if (string.IsNullOrEmpty(m)) m = "UIT — PDF wordt zonder briefpapier opgeslagen";
                lblStatus.Text = m;
                lblStatus.ForeColor = Color.FromArgb(190, 100, 0);
            }
        }

        /// <summary>Zet alle teksten van het paneel en het slotscherm in de huidige taal.</summary>
        public void ApplyTranslations() {
            string v;
            // A non-empty translation replaces the text. For title, apply, set and manage the
            // current text is kept when the translation is missing, while the other texts fall
            // back to built-in Dutch defaults.
            v = Lang.Get("lh_title");        if (!string.IsNullOrEmpty(v)) lblTitle.Text = v;
            v = Lang.Get("lh_apply");        if (!string.IsNullOrEmpty(v)) chkApply.Text = v;
            v = Lang.Get("lh_preview_toggle");
            chkPreview.Text = !string.IsNullOrEmpty(v) ? v : "Voorbeeld tonen";
            v = Lang.Get("lh_set");          if (!string.IsNullOrEmpty(v)) lblSet.Text = v;
            v = Lang.Get("lh_manage");       if (!string.IsNullOrEmpty(v)) btnManage.Text = v;
            v = Lang.Get("lh_applynow");
            btnApplyNow.Text = !string.IsNullOrEmpty(v) ? v : "Nu toepassen";
            v = Lang.Get("lh_reload");
            btnReload.Text = !string.IsNullOrEmpty(v) ? v : "Origineel herladen";

            // Posities — behoud de selectie terwijl de labels wisselen
            _updating = true;
            // The index survives relabelling because the items keep their order: index 0 is behind
            // the content, index 1 is in front. On the first call the index is -1, so behind the
            // content is selected.
            int sel = cmbPos.SelectedIndex;
            cmbPos.Items.Clear();
            v = Lang.Get("lh_pos_back");  cmbPos.Items.Add(!string.IsNullOrEmpty(v) ? v : "Achter de inhoud");
            v = Lang.Get("lh_pos_front"); cmbPos.Items.Add(!string.IsNullOrEmpty(v) ? v : "Voor de inhoud");
            cmbPos.SelectedIndex = sel >= 0 ? sel : 0;
            _updating = false;

            v = Lang.Get("lh_preview");
            if (!string.IsNullOrEmpty(v)) lblHint.Text = v; else lblHint.Text = "voorbeeld: pagina 1";
            // The lock title copies the panel title, so this line must come after the title
            // translation above.
            _lockTitle.Text = lblTitle.Text;
            v = Lang.Get("lh_lock_text");
            _lockText.Text = !string.IsNullOrEmpty(v) ? v : "Zet je huisstijl automatisch onder elke PDF die je opslaat.";
            v = Lang.Get("lh_lock_buy"); _btnBuy.Text = !string.IsNullOrEmpty(v) ? v : "Meer info / kopen";
            v = Lang.Get("lh_lock_demo"); _btnDemo.Text = !string.IsNullOrEmpty(v) ? v : "Demosleutel invoeren…";
            // Redraws the status in the new language. This also replaces an 'applied' message that
            // SetAppliedState put there with the regular status.
            UpdateStatusLine();
        }

        public void AfterUiScale() {
            // Call this after scaling and after ApplyTranslations, because the fit uses each
            // button's current text and width.
            FitButtonFont(btnManage);
            FitButtonFont(btnApplyNow);
            FitButtonFont(btnReload);
            FitButtonFont(_btnBuy);
            FitButtonFont(_btnDemo);
        }

        // Verkleint de tekst als hij breder is dan de knop (nodig voor langere talen)
        private static void FitButtonFont(Button b) {
            if (b == null || string.IsNullOrEmpty(b.Text)) return;
            // The text must fit within the button width minus 8 pixels; buttons narrower than that
            // are left alone.
            int maxW = b.Width - 8;
            if (maxW <= 0) return;
            Font f = b.Font;
            // At most six steps of 0.5 point, so a font shrinks by 3 points at most and never
            // below 6. Example: a 9pt text that stays too wide is measured at 9, 8.5, 8, 7.5, 7
            // and 6.5, and ends at 6 without that last size being measured.
            for (int i = 0; i < 6; i++) {
                int w = TextRenderer.MeasureText(b.Text, f).Width;
                if (w <= maxW) break;
                float nextSize = f.Size - 0.5f;
                if (nextSize < 6f) break;   // niet onleesbaar klein
                f = new Font(f.FontFamily, nextSize, f.Style);
            }
            // The font is assigned only when a smaller one was made, so a button that already fits
            // keeps its inherited font.
            if (!ReferenceEquals(f, b.Font)) b.Font = f;
        }
    }
}
