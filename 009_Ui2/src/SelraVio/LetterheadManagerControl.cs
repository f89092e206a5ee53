/*
 * A WinForms panel that edits stored letterhead sets, with a list of set names on the left and an
 * editor on the right that builds rows for the selected set's paper layers, front covers and back
 * covers. Selecting a name calls LoadSet, which copies the stored set into the editable _edit
 * object, fills the fixed controls while _filling is set, and rebuilds the rows. Each edit handler
 * changes _edit and then calls SaveAndReload, which writes the set and loads it again, so the
 * screen shows what was just stored. Init supplies the PDF library and a restore callback.
 * Thumbnails, previews and imports use that library and either run the callback afterwards or pass
 * it on. A default set can appear as a virtual entry until the first edit stores it as a real set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using DebenuPDFLibraryDLL1611;

namespace PDFixer
{
    /// <summary>
    /// Ingebouwde briefpapierbeheer voor in PDFixer: links je eigen sets, rechts de
    /// opbouw van de geselecteerde set (lagen, voor- en achterbladen, elk met
    /// miniatuur, beeldvenster en pagina-instelling). Elke wijziging wordt direct opgeslagen.
    /// </summary>
    public class LetterheadManagerControl : UserControl
    {
        /// <summary>
        /// PDF library instance supplied by Init. It is null until then, and RenderThumb returns no
        /// image while it is null.
        /// </summary>
        private DebenuPDFLibraryDLL1611.PDFLibrary _dpl;
        private string _tempDir = "";
        /// <summary>
        /// Callback run after the shared PDF library was used for thumbnails or imports, and passed
        /// on to the chooser and preview dialogs, so the host can restore its own document state.
        /// </summary>
        private Action _restoreDocState;

        private readonly Label lblTitle     = new Label();
        private readonly Button btnClose    = new Button();

        private readonly Label lblSets      = new Label();
        private readonly ListBox lstSets    = new ListBox();
        private readonly Button btnNew      = new Button();
        private readonly Button btnRename   = new Button();
        private readonly Button btnDup      = new Button();
        private readonly Button btnDel      = new Button();
        private readonly LinkLabel lnkClassic = new LinkLabel();
        private readonly Button btnSetup    = new Button();

        private readonly Panel _editor      = new Panel();
        private readonly Label lblName      = new Label();
        private readonly TextBox txtName    = new TextBox();
        private readonly Label lblPos       = new Label();
        private readonly ComboBox cmbPos    = new ComboBox();
        private readonly CheckBox chkWitVlak = new CheckBox();
        private readonly ToolTip _tip = new ToolTip();
        private readonly Label lblLayers    = new Label();
        private readonly Button btnAddLayer = new Button();
        private readonly Label lblFronts    = new Label();
        private readonly Button btnAddFront = new Button();
        private readonly Label lblBacks     = new Label();
        private readonly Button btnAddBack  = new Button();
        private readonly Label lblMsg        = new Label();
        private readonly LetterheadSignBlok _sign;
        /// <summary>
        /// True while the loaded entry is the default set that is not yet stored under its name. It
        /// disables rename and delete, and it makes the next SaveAndReload store the default for
        /// real first.
        /// </summary>
        private bool _virtueel;
        /// <summary>
        /// Editable copy of the selected set. Every handler changes this object and then saves it.
        /// </summary>
        private LetterheadSetEdit _edit;
        /// <summary>
        /// Name the set was stored under. SaveSet uses it as the old name so that a rename replaces
        /// the right entry. It is empty when nothing is selected.
        /// </summary>
        private string _loadedName = "";
        /// <summary>
        /// Set while code fills controls, so that their change events do not save. Every change
        /// handler returns early when it is true.
        /// </summary>
        private bool _filling;
        private readonly ObneVio.Bewaarmelder _melder = new ObneVio.Bewaarmelder();
        /// <summary>
        /// Layer and cover rows built at runtime. They are kept so that the next rebuild can remove
        /// and dispose them.
        /// </summary>
        private readonly List<Control> _rows = new List<Control>();

        public event EventHandler Closed;
        public event EventHandler OpenClassicRequested;

        public LetterheadManagerControl()
        {
            SuspendLayout();
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = SystemColors.Control;
            Size = new Size(760, 560);
            // The control starts hidden. ShowFor fills the list and makes it visible.
            Visible = false;

            // --- Koptekst + sluiten ---
            lblTitle.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            lblTitle.SetBounds(12, 10, 400, 20);
            btnClose.SetBounds(658, 8, 90, 28);
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // Closing only hides the control and raises Closed. The control is not disposed, so
            // ShowFor can show it again.
            btnClose.Click += delegate { Visible = false; if (Closed != null) Closed(this, EventArgs.Empty); };

            _melder.Top = 14;
            // The notifier's available span depends on the control width, so it is centred again
            // on every resize.
            Resize += delegate { MelderUitlijnen(); };
            MelderUitlijnen();

            // --- Setlijst ---
            lblSets.SetBounds(12, 44, 200, 15);
            lstSets.SetBounds(12, 62, 200, 380);
            lstSets.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Ignored while RefreshList fills the list, so clearing and re-adding items does not
            // load sets one by one. RefreshList loads the chosen set itself afterwards.
            lstSets.SelectedIndexChanged += delegate { if (!_filling && lstSets.SelectedItem != null) LoadSet((string)lstSets.SelectedItem); };
            btnNew.SetBounds(12, 452, 200, 26);
            btnNew.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnNew.Click += delegate { NewSet(); };
            btnRename.SetBounds(12, 482, 64, 24); btnDup.SetBounds(80, 482, 64, 24); btnDel.SetBounds(148, 482, 64, 24);
            btnRename.Anchor = btnDup.Anchor = btnDel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Hernoemen gaat via de naam-textbox (Enter/weggaan slaat op)
            btnRename.Click += delegate { txtName.Focus(); };
            btnDup.Click += delegate { DuplicateSet(); };
            btnDel.Click += delegate { DeleteSet(); };
            lnkClassic.SetBounds(12, 512, 200, 16);
            lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += delegate { if (OpenClassicRequested != null) OpenClassicRequested(this, EventArgs.Empty); };
            // The link shows only when the classic manager executable exists in one of the
            // candidate folders. This is checked once, at construction.
            lnkClassic.Visible = KlassiekBeheerAanwezig();

            // --- Editor (rechts) ---
            _editor.SetBounds(228, 44, 520, 500);
            _editor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _editor.AutoScroll = true;
            lblName.SetBounds(0, 2, 60, 15); txtName.SetBounds(0, 19, 240, 21);
            txtName.Leave += delegate { CommitRename(); };
            // SuppressKeyPress keeps Enter from reaching the single-line box. Enter commits the
            // rename the same way leaving the field does.
            txtName.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitRename(); } };
            lblPos.SetBounds(260, 2, 240, 15);
            cmbPos.DropDownStyle = ComboBoxStyle.DropDownList; cmbPos.SetBounds(260, 19, 200, 21);
            cmbPos.SelectedIndexChanged += delegate
            {
                if (_filling || _edit == null) return;
                // Combo index 1 (in front of the content) stores FrontBack 0, and index 0 stores
                // FrontBack 1. LoadSet applies the same mapping in reverse.
                _edit.FrontBack = cmbPos.SelectedIndex == 1 ? 0 : 1;
                SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
            };
            chkWitVlak.SetBounds(0, 44, 500, 20);
            chkWitVlak.CheckedChanged += delegate
            {
                if (_filling || _edit == null) return;
                // The checkbox state is copied into the set and saved at once. LoadSet then
                // decides again whether the box stays enabled.
                _edit.WitVlakWeg = chkWitVlak.Checked;
                SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
            };
            lblLayers.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
            btnAddLayer.Click += delegate { AddLayer(); };
            lblFronts.Font = lblLayers.Font;
            btnAddFront.Click += delegate { AddCover(0); };
            lblBacks.Font = lblLayers.Font;
            btnAddBack.Click += delegate { AddCover(1); };
            lblMsg.ForeColor = Color.FromArgb(30, 140, 60);
            _sign = new LetterheadSignBlok();
            // The setup button starts hidden, and LoadSet hides it again on every load.
            btnSetup.Visible = false;
            btnSetup.Click += delegate { StartEvrizaSetup(); };

            _editor.Controls.AddRange(new Control[] { lblName, txtName, lblPos, cmbPos, chkWitVlak, lblLayers, btnAddLayer,
                                                      lblFronts, btnAddFront, lblBacks, btnAddBack, lblMsg, btnSetup });
            _editor.Controls.Add(_sign);

            Controls.AddRange(new Control[] { lblTitle, _melder, btnClose, lblSets, lstSets, btnNew, btnRename, btnDup, btnDel, lnkClassic, _editor });
            ResumeLayout(false);

            // Texts are applied last. ApplyTranslations is public so the host can re-apply them
            // after a language change.
            ApplyTranslations();
        }

        public void Init(DebenuPDFLibraryDLL1611.PDFLibrary dpl, string tempDir, Action restoreDocState)
        {
            // Only stores the shared resources. Thumbnails that depend on them appear from the
            // next LoadSet.
            _dpl = dpl; _tempDir = tempDir; _restoreDocState = restoreDocState;
        }

        private static string T(string key, string fallback)
        {
            // Falls back to the built-in Dutch text when the language table has no entry, or an
            // empty one, for the key.
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }
        private static string[] PageOptionNames()
        {
            // The array index is the PageOpt value stored per layer. BuildLayerRow treats index 4
            // (own range) and 7 (every nth) as needing the range box. AddLayer picks 1, 2 or 3 as
            // defaults from this same order.
            return new string[] { T("lh_po_none", "Uit (niet toepassen)"), T("lh_po_all", "Alle pagina's"),
                T("lh_po_first", "Alleen eerste pagina"), T("lh_po_rest", "Pagina 2 t/m einde"),
                T("lh_po_range", "Eigen reeks…"), T("lh_po_odd", "Oneven pagina's"), T("lh_po_even", "Even pagina's"),
                T("lh_po_nth", "Elke n-de pagina…"), T("lh_po_last", "Alleen laatste pagina"),
                T("lh_po_notlast", "Alle pagina's behalve de laatste") };
        }

        public void ApplyTranslations()
        {
            lblTitle.Text = T("lh_mgr_title", "Briefpapier-sets beheren");
            btnClose.Text = T("lh_close", "Sluiten");
            lblSets.Text = T("lh_mgr_sets", "Jouw sets");
            btnNew.Text = T("lh_mgr_new", "+ Nieuwe set"); btnRename.Text = T("lh_mgr_rename", "Hernoem");
            btnDup.Text = T("lh_mgr_dup", "Kopieer"); btnDel.Text = T("lh_mgr_del", "Verwijder");
            lnkClassic.Text = T("lh_mgr_classic", "Klassiek beheer openen…");
            lblName.Text = T("lh_mgr_name", "Naam");
            lblPos.Text = T("lh_mgr_pos", "Briefpapier ligt");
            // Clearing the items resets the selection. _filling stops the change handler from
            // saving a set. The earlier index is put back, or 0 (behind the content) when nothing
            // was selected.
            _filling = true;
            int posIdx = cmbPos.SelectedIndex; cmbPos.Items.Clear();
            cmbPos.Items.Add(T("lh_mgr_pos_back", "Achter de inhoud (standaard)"));
            cmbPos.Items.Add(T("lh_mgr_pos_front", "Voor de inhoud"));
            // When no set is loaded, _edit is null and the handler would return anyway. _filling
            // covers the case where a set is loaded.
            cmbPos.SelectedIndex = posIdx >= 0 ? posIdx : 0; _filling = false;
            chkWitVlak.Text = T("lh_mgr_whitefix", "Wit vlak in het document weghalen zodat het briefpapier doorkomt");
            _tip.SetToolTip(chkWitVlak, T("lh_mgr_whitefix_tip",
                "Sommige PDF's zetten een groot wit vlak achter de tekst, vaak over bijna de hele pagina. Dat ligt over het briefpapier heen, waardoor je er niets van ziet. Met dit vinkje wordt zo'n vlak weggehaald zodra het briefpapier van deze set wordt toegepast, als het minstens de halve pagina bedekt en het eerste is wat op de pagina getekend wordt."));
            lblLayers.Text = T("lh_mgr_layers", "Papier-lagen (elke laag: één-pagina-PDF + paginaselectie; volgorde = stapelvolgorde)");
            btnAddLayer.Text = T("lh_mgr_addlayer", "+ Laag toevoegen");
            lblFronts.Text = T("lh_mgr_fronts", "Voorbladen (vóór het document, meerdere pagina's mag)");
            btnAddFront.Text = T("lh_mgr_addfront", "+ Voorblad toevoegen");
            lblBacks.Text = T("lh_mgr_backs", "Achterbladen (achter het document)");
            btnAddBack.Text = T("lh_mgr_addback", "+ Achterblad toevoegen");
        }

        /// <summary>
        /// Public entry so the host can start the new-set dialog directly. It goes through the same
        /// limit and name checks as the button.
        /// </summary>
        public void BeginNewSet()
        {
            NewSet();
        }

        /// <summary>
        /// Sluitknop en link naar klassiek beheer verbergen, voor gebruik binnen een ander scherm.
        /// </summary>
        public void HideOwnChrome()
        {
            btnClose.Visible = false;
            lnkClassic.Visible = false;
            // The close button no longer takes up space on the right, so the notifier is
            // re-centred over the wider span.
            MelderUitlijnen();
        }

        private void MelderUitlijnen()
        {
            // The notifier's left edge is the title's left edge plus the measured title text width
            // plus 24 pixels. Changing the title text or font therefore shifts the notifier.
            int links = lblTitle.Left + System.Windows.Forms.TextRenderer
                .MeasureText(lblTitle.Text ?? "", lblTitle.Font).Width + 24;
            // The right margin reserves the area from the close button to the right edge plus 12
            // pixels when the button is visible, and 12 pixels otherwise.
            _melder.Midden(links, btnClose.Visible ? ClientSize.Width - btnClose.Left + 12 : 12);
        }

        public void ShowFor(string selectSet)
        {
            RefreshList(selectSet);
            // BringToFront keeps the panel above sibling controls in the host, because it overlays
            // them rather than replacing them.
            Visible = true; BringToFront();
        }

        private void RefreshList(string select)
        {
            // _filling stays set until after SelectedIndex is assigned, so clearing and re-adding
            // items does not trigger LoadSet for each intermediate selection.
            _filling = true; lstSets.Items.Clear();
            // Carrying the default set over is attempted on every refresh. Any exception is
            // ignored, so the list still fills.
            try { LetterheadWriter.ZetStandaardOver(); } catch (System.Exception) { }
            // When the default was never carried over and no stored set has its name, it is listed
            // first as a virtual entry. LoadSet repeats this test to set _virtueel.
            if (LetterheadStore.StandaardOvergezet.Length == 0 && !LetterheadWriter.SetNameExists(LetterheadStore.StandaardNaam))
                lstSets.Items.Add(LetterheadStore.StandaardNaam); // virtueel voor beheer, verdwijnt zodra je echt opslaat
            foreach (string n in LetterheadStore.GetSetNames()) lstSets.Items.Add(n);
            int idx = -1;
            // The match ignores case, so select "afdeling" picks a stored "Afdeling". With no
            // match, including a null select, the first item is chosen. With an empty list,
            // nothing is chosen.
            for (int i = 0; i < lstSets.Items.Count; i++) if (string.Equals((string)lstSets.Items[i], select, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            if (idx < 0 && lstSets.Items.Count > 0) idx = 0;
            lstSets.SelectedIndex = idx; _filling = false;
            // LoadSet is called explicitly because the list handler ignored the selection made
            // under _filling. A null name leaves the editor disabled.
            LoadSet(idx >= 0 ? (string)lstSets.Items[idx] : null);
        }

        /// <summary>
        /// Returns the first candidate that exists as a file, tried in this order: the application
        /// folder, the InstallPath value of a current-user registry key, Program Files, then
        /// Program Files (x86). It returns null when none exists, and each probe ignores its own
        /// exceptions.
        /// </summary>
        private static string EvrizaSetupPad()
        {
            List<string> kandidaten = new List<string>();
            try { kandidaten.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza_Setup.exe")); } catch {}
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Evriza PDF Creator (Printer)"))
                {
                    string p = k == null ? null : k.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(p)) kandidaten.Add(Path.Combine(p, "Evriza_Setup.exe"));
                }
            }
            catch {}
            kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"evriza\Evriza_Setup.exe"));
            kandidaten.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"evriza\Evriza_Setup.exe"));
            foreach (string k in kandidaten) { try { if (!string.IsNullOrEmpty(k) && File.Exists(k)) return k; } catch {} }
            return null;
        }
        private void StartEvrizaSetup()
        {
            try
            {
                string exe = EvrizaSetupPad();
                if (exe == null) return;
                // Before launching, Activetab is written as "0" under the store's Setup key. A
                // failure to write it does not stop the launch.
                try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(LetterheadStore.BaseKey + "\\Setup")) if (k != null) k.SetValue("Activetab", "0"); } catch {}
                // Any failure to find or start the executable is swallowed by the outer catch, so
                // the click simply does nothing.
                System.Diagnostics.Process.Start(exe);
            }
            catch {}
        }

        private void LoadSet(string name)
        {
            _loadedName = name ?? "";
            // Replacing _edit drops the previous object. Because every handler saves before it
            // reloads, the earlier changes are already stored.
            _edit = LetterheadSetEdit.FromSet(LetterheadStore.GetSet(name));
            bool enabled = !string.IsNullOrEmpty(name);
            // The entry is virtual only when a name is loaded, the default was never carried over,
            // the name equals the default name (ignoring case), and no stored set has that name.
            _virtueel = enabled && LetterheadStore.StandaardOvergezet.Length == 0 && string.Equals(name, LetterheadStore.StandaardNaam, StringComparison.OrdinalIgnoreCase) && !LetterheadWriter.SetNameExists(name);
            _filling = true;
            txtName.Text = enabled ? name : "";
            txtName.Enabled = enabled && !_virtueel;
            cmbPos.Enabled = enabled;
            // This is the inverse of the combo handler's mapping. FrontBack 0 shows index 1 (in
            // front), and any other value shows index 0 (behind).
            cmbPos.SelectedIndex = _edit.FrontBack == 0 ? 1 : 0;
            // The white-area option can be changed only when the letterhead lies behind the
            // content and WitVlakMelding.Beleid is on. Its stored state is still shown otherwise.
            chkWitVlak.Enabled = enabled && _edit.FrontBack == 1 && WitVlakMelding.Beleid;
            chkWitVlak.Checked = _edit.WitVlakWeg;
            btnDup.Enabled = enabled; btnDel.Enabled = enabled && !_virtueel; btnRename.Enabled = enabled && !_virtueel;
            // The message is cleared and the scroll position returns to the top, so a newly chosen
            // set starts at its header.
            lblMsg.Text = ""; _filling = false; _editor.AutoScrollPosition = new Point(0, 0);
            RebuildRows(enabled);
            btnSetup.Visible = false;
            // The virtual default gets an explanatory message. This runs after RebuildRows sized
            // lblMsg to 30, and the height 32 overrides that.
            if (_virtueel) { lblMsg.Text = T("lh_mgr_default_info", "Dit is je standaard-huisstijl: waar de verwerker, drag & drop en de printer op terugvallen. Pas hem hier aan; hij houdt zijn naam."); lblMsg.Height = 32; }
        }

        private void RebuildRows(bool enabled)
        {
            // Alle posities worden bovenaan (0,0) opgebouwd: bij AutoScroll schuiven Left/Top
            // anders meteen mee met de huidige scroll-positie en komen de rijen op de
            // verkeerde plek
            Point scrollPos = _editor.AutoScrollPosition;
            _editor.AutoScrollPosition = new Point(0, 0);
            try { RebuildRowsCore(enabled); }
            finally { _editor.AutoScrollPosition = new Point(-scrollPos.X, -scrollPos.Y); }
        }

        private void RebuildRowsCore(bool enabled)
        {
            // Old rows are removed and disposed first. Each row's handlers capture list indices,
            // so rows must be rebuilt after any change to Layers or Covers.
            foreach (Control c in _rows) { _editor.Controls.Remove(c); c.Dispose(); }
            _rows.Clear();
            // Layout starts at y=76, below the name, position and checkbox controls placed by the
            // constructor.
            int y = 76;
            lblLayers.SetBounds(0, y, 560, 15); y += 20;
            int nr = 0;
            for (int i = 0; i < _edit.Layers.Count; i++)
            {
                // nr is the 1-based number shown in the row, which here is always i+1.
                nr++;
                Control row = BuildLayerRow(i, nr, _edit.Layers[i], enabled);
                row.Location = new Point(0, y); _editor.Controls.Add(row); _rows.Add(row);
                // Each row goes at the running y. A 66-pixel layer row plus a 6-pixel gap moves y
                // down by 72.
                y += row.Height + 6;
            }
            // The add button appears only for a loaded set with fewer than 5 layers. When it is
            // hidden, y advances 4 instead of 30, so no gap is left.
            bool canAddLayer = enabled && _edit.Layers.Count < 5;
            btnAddLayer.SetBounds(0, y, 180, 24); btnAddLayer.Visible = canAddLayer; y += canAddLayer ? 30 : 4;
            y += 10;
            lblFronts.SetBounds(0, y, 560, 15); y += 20;
            for (int i = 0; i < _edit.Covers.Count; i++)
            {
                // Covers share one list. This loop takes Function 0 (front) and the next takes
                // Function 1 (back), passing the index into the full list. Covers with any other
                // Function value get no row.
                if (_edit.Covers[i].Function != 0) continue;
                Control row = BuildCoverRow(i, _edit.Covers[i], enabled);
                row.Location = new Point(0, y); _editor.Controls.Add(row); _rows.Add(row);
                y += row.Height + 4;
            }
            btnAddFront.SetBounds(0, y, 180, 24); btnAddFront.Visible = enabled; y += 30;
            y += 6;
            lblBacks.SetBounds(0, y, 560, 15); y += 20;
            for (int i = 0; i < _edit.Covers.Count; i++)
            {
                if (_edit.Covers[i].Function != 1) continue;
                Control row = BuildCoverRow(i, _edit.Covers[i], enabled);
                row.Location = new Point(0, y); _editor.Controls.Add(row); _rows.Add(row);
                y += row.Height + 4;
            }
            btnAddBack.SetBounds(0, y, 180, 24); btnAddBack.Visible = enabled; y += 34;
            // The signature block follows the back covers and is refreshed for the loaded name on
            // every rebuild.
            _sign.Location = new Point(0, y); _sign.Toon(_loadedName, enabled); _sign.Visible = true; y += _sign.Height + 8;
            lblMsg.SetBounds(0, y, 540, 30);
            // A stored set can hold more than 5 layers even though adding stops at 5. Such a set
            // gets an orange warning, and otherwise the message colour returns to green for later
            // save messages.
            if (_edit.Layers.Count > 5) { lblMsg.ForeColor = Color.FromArgb(190, 100, 0); lblMsg.Text = string.Format(T("lh_mgr_toomany", "Let op: deze set heeft {0} lagen; Evriza verwerkt er maximaal {1}."), _edit.Layers.Count, 5); }
            else lblMsg.ForeColor = Color.FromArgb(30, 140, 60);
        }

        private Control BuildLayerRow(int index, int nr, LetterheadPaperLayer layer, bool enabled)
        {
            // Builds one 560×66 row for _edit.Layers[index]. When no set is loaded, row.Enabled is
            // false, which disables every child control.
            Panel row = new Panel(); row.Size = new Size(560, 66); row.BorderStyle = BorderStyle.FixedSingle;
            row.BackColor = Color.FromArgb(251, 251, 251); row.Enabled = enabled;
            row.AllowDrop = true;
            // A drag is accepted only when GetPdf finds a PDF. Dropping it imports the file into
            // this layer, just as choosing one by clicking the thumbnail does.
            row.DragEnter += delegate(object s, DragEventArgs e) { if (GetPdf(e) != null) e.Effect = DragDropEffects.Copy; };
            row.DragDrop += delegate(object s, DragEventArgs e) { string p = GetPdf(e); if (p != null) ImportIntoLayer(index, p); };
            PictureBox pb = new PictureBox(); pb.SetBounds(3, 3, 42, 58); pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.BackColor = Color.White; pb.BorderStyle = BorderStyle.FixedSingle; pb.Cursor = Cursors.Hand;
            pb.Click += delegate { PickForLayer(index); };
            pb.Image = RenderThumb(layer.File);
            Button mag = LetterheadPreviewDialog.MagnifierButton(T("lh_mgr_zoomtip", "Dit vel groot tonen"));
            mag.SetBounds(46, 32, 22, 22);
            // The magnifier shows only when the layer's file is set and exists on disk.
            mag.Visible = !string.IsNullOrEmpty(layer.File) && File.Exists(layer.File);
            mag.Click += delegate { ZoomFile(layer.File); };
            Label nummer = new Label(); nummer.Text = nr.ToString() + "."; nummer.SetBounds(50, 5, 20, 15);
            Label name = new Label(); name.SetBounds(70, 5, 300, 15); name.AutoEllipsis = true;
            if (string.IsNullOrEmpty(layer.File)) { name.Text = T("lh_mgr_nofile", "— klik de miniatuur of sleep hier een PDF op —"); name.ForeColor = Color.FromArgb(150, 150, 150); }
            else
            {
                // Reading the size tolerates IO errors and leaves it at 0.
                long sz = 0; try { if (File.Exists(layer.File)) sz = new FileInfo(layer.File).Length; } catch {}
                bool miss = !File.Exists(layer.File);
                name.Text = Path.GetFileName(layer.File) + (miss ? "  (" + T("lh_mgr_missing", "bestand ontbreekt!") + ")" : "  (" + FmtSize(sz) + ")");
                // Red marks a missing file, orange a file larger than
                // LetterheadImport.SizeLimitBytes, and grey anything else.
                name.ForeColor = miss ? Color.FromArgb(190, 50, 50) : (sz > LetterheadImport.SizeLimitBytes ? Color.FromArgb(190, 100, 0) : Color.FromArgb(60, 60, 60));
            }
            ComboBox cmb = new ComboBox(); cmb.DropDownStyle = ComboBoxStyle.DropDownList; cmb.SetBounds(70, 32, 175, 21);
            foreach (string n in PageOptionNames()) cmb.Items.Add(n);
            // A stored option outside 0..9 is shown as index 1. The next real change then stores
            // that index.
            cmb.SelectedIndex = layer.PageOpt >= 0 && layer.PageOpt <= 9 ? layer.PageOpt : 1;
            TextBox txtRange = new TextBox(); txtRange.SetBounds(250, 32, 80, 21); txtRange.Text = layer.PageRange;
            // The range box is shown only for option 4 (own range) and 7 (every nth), matching the
            // examples in its tooltip.
            txtRange.Visible = (layer.PageOpt == 4 || layer.PageOpt == 7);
            ToolTip tipRange = new ToolTip(); tipRange.SetToolTip(txtRange, T("lh_mgr_rangetip", "Reeks: bv. 1-3,7  ·  Elke n-de: bv. 2"));
            cmb.SelectedIndexChanged += delegate
            {
                if (_filling) return;
                _edit.Layers[index].PageOpt = cmb.SelectedIndex;
                txtRange.Visible = (cmb.SelectedIndex == 4 || cmb.SelectedIndex == 7);
                // An option that needs no text is saved at once. For 4 or 7, PageOpt is already
                // set in _edit, but saving waits for commitRange when the range box loses focus or
                // Enter is pressed.
                if (!txtRange.Visible) SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
                else txtRange.Focus();
            };
            EventHandler commitRange = delegate
            {
                if (_filling) return;
                // Returns without saving when _edit already holds this text and option. This way,
                // leaving the box unchanged does not rebuild the editor.
                if (_edit.Layers[index].PageRange == txtRange.Text && _edit.Layers[index].PageOpt == cmb.SelectedIndex) return;
                _edit.Layers[index].PageOpt = cmb.SelectedIndex; _edit.Layers[index].PageRange = txtRange.Text;
                SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
            };
            txtRange.Leave += commitRange;
            txtRange.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; commitRange(s, e); } };
            // Up is disabled for the first layer and down for the last. MoveLayer still checks the
            // bounds itself.
            Button mUp = new Button(); mUp.Text = "▲"; mUp.SetBounds(340, 31, 26, 23); mUp.Enabled = index > 0;
            mUp.Click += delegate { MoveLayer(index, -1); };
            Button mDn = new Button(); mDn.Text = "▼"; mDn.SetBounds(370, 31, 26, 23); mDn.Enabled = index < _edit.Layers.Count - 1;
            mDn.Click += delegate { MoveLayer(index, 1); };
            Button rm = new Button(); rm.Text = "×"; rm.SetBounds(530, 4, 22, 22); rm.FlatStyle = FlatStyle.Flat;
            rm.FlatAppearance.BorderSize = 0; rm.BackColor = Color.FromArgb(230, 230, 230);
            rm.Click += delegate { RemoveLayer(index); };
            row.Controls.AddRange(new Control[] { pb, mag, nummer, name, cmb, txtRange, mUp, mDn, rm });
            return row;
        }

        /// <summary>
        /// Builds a 42-pixel row for _edit.Covers[coverIndex], with no page option. The index
        /// refers to the full Covers list, not to the front or back group.
        /// </summary>
        private Control BuildCoverRow(int coverIndex, LetterheadCoverItem cover, bool enabled)
        {
            Panel row = new Panel(); row.Size = new Size(560, 42); row.BorderStyle = BorderStyle.FixedSingle;
            row.BackColor = Color.FromArgb(251, 251, 251); row.Enabled = enabled;
            row.AllowDrop = true;
            row.DragEnter += delegate(object s, DragEventArgs e) { if (GetPdf(e) != null) e.Effect = DragDropEffects.Copy; };
            row.DragDrop += delegate(object s, DragEventArgs e) { string p = GetPdf(e); if (p != null) ImportIntoCover(coverIndex, p); };
            PictureBox pb = new PictureBox(); pb.SetBounds(3, 3, 26, 34); pb.SizeMode = PictureBoxSizeMode.Zoom;
            pb.BackColor = Color.White; pb.BorderStyle = BorderStyle.FixedSingle; pb.Cursor = Cursors.Hand;
            pb.Click += delegate { PickForCover(coverIndex); };
            pb.Image = RenderThumb(cover.File);
            Button mag = LetterheadPreviewDialog.MagnifierButton(T("lh_mgr_zoomtip", "Dit vel groot tonen"));
            mag.SetBounds(33, 9, 24, 24);
            mag.Visible = !string.IsNullOrEmpty(cover.File) && File.Exists(cover.File);
            mag.Click += delegate { ZoomFile(cover.File); };
            Label name = new Label(); name.SetBounds(64, 12, 430, 15); name.AutoEllipsis = true;
            // The missing marker applies only when a file is set but not found. An empty entry
            // shows the placeholder in the normal colour.
            bool miss = !string.IsNullOrEmpty(cover.File) && !File.Exists(cover.File);
            name.Text = string.IsNullOrEmpty(cover.File) ? T("lh_mgr_nofile", "— klik de miniatuur of sleep hier een PDF op —") : Path.GetFileName(cover.File) + (miss ? "  (" + T("lh_mgr_missing", "bestand ontbreekt!") + ")" : "");
            name.ForeColor = miss ? Color.FromArgb(190, 50, 50) : Color.FromArgb(60, 60, 60);
            Button rm = new Button(); rm.Text = "×"; rm.SetBounds(530, 9, 22, 22); rm.FlatStyle = FlatStyle.Flat;
            rm.FlatAppearance.BorderSize = 0; rm.BackColor = Color.FromArgb(230, 230, 230);
            // Removal saves and reloads, which rebuilds every row so that the remaining covers get
            // fresh indices.
            rm.Click += delegate { _edit.Covers.RemoveAt(coverIndex); SaveAndReload(T("lh_mgr_saved", "Opgeslagen")); };
            row.Controls.AddRange(new Control[] { pb, mag, name, rm });
            return row;
        }
        private Image RenderThumb(string file)
        {
            // Returns null without touching the library when it is not initialised or the file is
            // empty or missing.
            if (_dpl == null || string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            Image img = null;
            try
            {
                if (_dpl.LoadFromFile(file, "") == 1)
                {
                    // Renders page 1 of the loaded document through LetterheadImport.RenderPage,
                    // then removes the document from the library again.
                    int h = _dpl.SelectedDocument(); img = LetterheadImport.RenderPage(_dpl, h, 1, _tempDir, 48); _dpl.RemoveDocument(h);
                }
            }
            catch {}
            // The restore callback runs whether rendering succeeded, failed or threw, as long as
            // the library was reached.
            if (_restoreDocState != null) _restoreDocState();
            return img;
        }
        /// <summary>
        /// Sizes below 1 MiB show as whole KB, and larger ones as MB with one decimal. For example,
        /// 524288 gives "512 KB" and 1572864 gives "1.5 MB", with the current culture's decimal
        /// separator.
        /// </summary>
        private static string FmtSize(long size) { return size < 1048576 ? (size / 1024.0).ToString("0") + " KB" : (size / 1048576.0).ToString("0.0") + " MB"; }

        // ---------------- Bestanden kiezen / importeren ----------------
        private static string GetPdf(DragEventArgs e)
        {
            // Only the first dropped file counts. It is rejected unless its name ends in .pdf,
            // ignoring case.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files == null || files.Length == 0) return null;
            if (!files[0].ToLowerInvariant().EndsWith(".pdf")) return null;
            return files[0];
        }
        private void PickForLayer(int index)
        {
            // The current file is passed to the chooser when the index is still within the list.
            // Otherwise null is passed.
            string path = PickPdf(false, _edit != null && index < _edit.Layers.Count ? _edit.Layers[index].File : null);
            if (path != null) ImportIntoLayer(index, path);
        }
        private void PickForCover(int coverIndex)
        {
            string path = PickPdf(true, _edit != null && coverIndex < _edit.Covers.Count ? _edit.Covers[coverIndex].File : null);
            if (path != null) ImportIntoCover(coverIndex, path);
        }
        /// <summary>
        /// De bibliotheek-kiezer voor een briefpapier- of voorblad-PDF.
        /// </summary>
        private string PickPdf(bool isCover, string current)
        {
            // Returns the chosen path, or null when nothing was chosen. The restore callback is
            // handed on for the chooser's own use of the library.
            return LetterheadLibraryDialog.Choose(FindForm(), _dpl, _tempDir, isCover, current, _restoreDocState);
        }
        private void ZoomFile(string file)
        {
            // An empty or missing file opens no preview. The row's magnifier is hidden in that
            // case anyway.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            LetterheadPreviewDialog.ShowFor(FindForm(), _dpl, _tempDir, file, _restoreDocState);
        }

        private void ImportIntoLayer(int index, string path)
        {
            // Needs a loaded set. Import returns the path to store, and a null result leaves the
            // layer unchanged.
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string r = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, false);
            // The host state is restored before the result is checked, so failed or cancelled
            // imports restore it too.
            if (_restoreDocState != null) _restoreDocState();
            if (r == null) return;
            _edit.Layers[index].File = r;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }
        private void ImportIntoCover(int coverIndex, string path)
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string r = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, true);
            if (_restoreDocState != null) _restoreDocState();
            if (r == null) return;
            _edit.Covers[coverIndex].File = r;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }
        private void AddLayer()
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            // Repeats the 5-layer limit that hides the add button, so a stale click cannot exceed
            // it.
            if (_edit.Layers.Count >= 5) return;
            string path = PickPdf(false, null); if (path == null) return;
            string r = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, false);
            if (_restoreDocState != null) _restoreDocState();
            if (r == null) return;
            LetterheadPaperLayer layer = new LetterheadPaperLayer();
            // The default page option depends on position. The first layer gets 2 (first page
            // only), the second 3 (page 2 to end), and later ones 1 (all pages), following the
            // PageOptionNames order.
            layer.File = r; layer.PageOpt = _edit.Layers.Count == 0 ? 2 : (_edit.Layers.Count == 1 ? 3 : 1);
            _edit.Layers.Add(layer);
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }
        private void AddCover(int function)
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string path = PickPdf(true, null); if (path == null) return;
            string r = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, true);
            if (_restoreDocState != null) _restoreDocState();
            if (r == null) return;
            LetterheadCoverItem cover = new LetterheadCoverItem();
            // Function 0 files the cover under front covers and 1 under back covers, as
            // RebuildRowsCore groups them.
            cover.File = r; cover.Function = function;
            _edit.Covers.Add(cover);
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }
        /// <summary>
        /// Saving and reloading rebuilds the rows, so the layers after the removed one get
        /// renumbered handlers.
        /// </summary>
        private void RemoveLayer(int index) { _edit.Layers.RemoveAt(index); SaveAndReload(T("lh_mgr_saved", "Opgeslagen")); }
        private void MoveLayer(int index, int delta)
        {
            // Swaps the layer with its neighbour. For example, index 2 with delta -1 swaps layers
            // 2 and 1. A target outside the list is ignored.
            int t = index + delta;
            if (t < 0 || t >= _edit.Layers.Count) return;
            LetterheadPaperLayer layer = _edit.Layers[index]; _edit.Layers[index] = _edit.Layers[t]; _edit.Layers[t] = layer;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        private void CommitRename()
        {
            // _filling blocks the call triggered when LoadSet moves focus or changes text. No
            // rename happens without a loaded set.
            if (_filling || _edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string safe = LetterheadWriter.SafeName(txtName.Text);
            // A name that is empty after sanitising, or equal to the current name ignoring case,
            // only puts the old text back. Nothing is saved.
            if (safe.Length == 0 || string.Equals(safe, _loadedName, StringComparison.OrdinalIgnoreCase)) { txtName.Text = _loadedName; return; }
            // A clash with another stored set shows a warning and restores the old name, and
            // nothing is written.
            if (LetterheadWriter.SetNameExists(safe)) { _melder.Waarschuw(T("lh_mgr_nameexists", "Er bestaat al een set met deze naam.")); txtName.Text = _loadedName; return; }
            // Saving with the old name replaces the stored entry. The refresh then selects the set
            // under its new name.
            _edit.Name = safe; LetterheadWriter.SaveSet(_edit, _loadedName); _loadedName = safe;
            RefreshList(safe);
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
        }
        /// <summary>Geen nieuwe sets meer toestaan zodra het maximum (100) bereikt is.</summary>
        private bool MaxSetsBereikt()
        {
            // The limit counts stored set names only. A virtual default in the list is not
            // counted.
            if (LetterheadStore.GetSetNames().Count < 100) return false;
            MessageBox.Show(FindForm(), string.Format(T("lh_mgr_maxsets", "Het maximum van {0} briefpapiersets is bereikt. Verwijder eerst een set die je niet meer gebruikt."), 100), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }
        private void NewSet()
        {
            if (MaxSetsBereikt()) return;
            // The dialog returns null on cancel. The name is then sanitised and checked against
            // existing sets before anything is stored.
            string name = NameDialog.Ask(FindForm(), T("lh_mgr_new_title", "Nieuwe set"), T("lh_mgr_new_text", "Naam van de set (bv. je bedrijfsnaam of afdeling):"));
            if (string.IsNullOrEmpty(name)) return;
            name = LetterheadWriter.SafeName(name);
            if (name.Length == 0) return;
            if (LetterheadWriter.SetNameExists(name)) { _melder.Waarschuw(T("lh_mgr_nameexists", "Er bestaat al een set met deze naam.")); return; }
            // An empty old name makes SaveSet store this as a new entry with no layers or covers.
            LetterheadWriter.SaveSet(new LetterheadSetEdit { Name = name }, "");
            // The hint is set after RefreshList because LoadSet clears lblMsg.
            RefreshList(name); lblMsg.Text = T("lh_mgr_new_hint", "Set aangemaakt — voeg nu lagen toe.");
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
        }
        private static bool KlassiekBeheerAanwezig()
        {
            string[] kandidaten = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Evriza PDF Creator\RensaRio.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Evriza PDF Creator\RensaRio.exe"),
                Path.Combine(Program.DllDir, "RensaRio.exe") };
            // Any exception while probing a path counts as not present.
            foreach (string k in kandidaten) { try { if (File.Exists(k)) return true; } catch {} }
            return false;
        }

        private void DuplicateSet()
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            if (MaxSetsBereikt()) return;
            LetterheadSetEdit copy = new LetterheadSetEdit();
            copy.FrontBack = _edit.FrontBack; copy.WitVlakWeg = _edit.WitVlakWeg;
            // The layer and cover items are new objects, but they keep the same file paths, so
            // both sets refer to the same PDF files.
            foreach (LetterheadPaperLayer l in _edit.Layers) copy.Layers.Add(new LetterheadPaperLayer { File = l.File, PageOpt = l.PageOpt, PageRange = l.PageRange });
            foreach (LetterheadCoverItem v in _edit.Covers) copy.Covers.Add(new LetterheadCoverItem { File = v.File, Function = v.Function });
            // For the virtual default, the copy keeps the default name, which stores the default
            // as a real set. Otherwise " kopie" is appended, and clashes give " kopie 2", " kopie
            // 3" and so on.
            string baseName = _virtueel ? _loadedName : _loadedName + " kopie", name = baseName;
            int n = 1;
            while (LetterheadWriter.SetNameExists(name)) { n++; name = _loadedName + " kopie " + n.ToString(); }
            copy.Name = name; LetterheadWriter.SaveSet(copy, "");
            // _virtueel is read before RefreshList, because LoadSet recomputes it and the default
            // name is stored by then.
            bool wasVirtueel = _virtueel; RefreshList(name);
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
            if (wasVirtueel) lblMsg.Text = T("lh_mgr_default_done", "De huisstijl staat nu als set; de huisstijl zelf is onveranderd.");
        }
        private void DeleteSet()
        {
            if (string.IsNullOrEmpty(_loadedName)) return;
            string tpl = T("lh_mgr_del_confirm", "Set \"{0}\" verwijderen? De PDF-bestanden in de bibliotheek blijven bestaan.");
            if (MessageBox.Show(FindForm(), string.Format(tpl, _loadedName), "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The name is kept for the message because RefreshList(null) switches _loadedName to
            // the first listed set.
            string deleted = _loadedName; LetterheadWriter.DeleteSet(_loadedName); RefreshList(null);
            _melder.Toon(string.Format(T("lh_mgr_deleted", "\"{0}\" verwijderd"), deleted));
        }
        private void SaveAndReload(string message)
        {
            // Wijzigen aan de virtuele standaard legt hem vast onder zijn eigen naam
            // als echte, gewone set
            if (_virtueel && !string.IsNullOrEmpty(_loadedName)) { LetterheadWriter.MaakStandaardEcht(_loadedName); _virtueel = false; }
            // Saves under the old name, so a changed _edit.Name replaces the stored entry.
            LetterheadWriter.SaveSet(_edit, _loadedName);
            // The set is reloaded under its sanitised name, so _loadedName and the list match what
            // storage used.
            string kept = LetterheadWriter.SafeName(_edit.Name); _loadedName = kept;
            // LoadSet rebuilds all rows, so the row whose control started the save is replaced by
            // a new one.
            LoadSet(kept); _melder.Toon(message);
        }

        // --- Na UI-schaling: knoptekst kleiner zetten tot hij in de knop past ---
        public void AfterUiScale() { foreach (Button b in new Button[] { btnClose, btnNew, btnRename, btnDup, btnDel, btnAddLayer, btnAddFront, btnAddBack }) FitButtonFont(b); }
        /// <summary>
        /// Shrinks the font by 0.5 points at a time, at most six times and never below 6 points,
        /// until the text fits the button width minus 8. For example, 9 points can go down to 6.
        /// </summary>
        private static void FitButtonFont(Button b)
        {
            if (b == null || string.IsNullOrEmpty(b.Text)) return;
            int max = b.Width - 8; if (max <= 0) return;
            Font f = b.Font;
            for (int i = 0; i < 6; i++)
            {
                if (TextRenderer.MeasureText(b.Text, f).Width <= max) break;
                float size = f.Size - 0.5f; if (size < 6f) break;
                f = new Font(f.FontFamily, size, f.Style);
            }
            // The button's font changes only when a smaller font was made.
            if (f != b.Font) b.Font = f;
        }

        /// <summary>
        /// Small modal dialog that asks for a set name. Enter and Escape act as OK and Cancel
        /// through AcceptButton and CancelButton.
        /// </summary>
        private sealed class NameDialog : Form
        {
            private readonly TextBox _txt = new TextBox();
            public static string Ask(IWin32Window owner, string title, string prompt)
            {
                // Returns the typed text on OK and null otherwise. The text is read before the
                // using block disposes the dialog.
                using (NameDialog d = new NameDialog(title, prompt))
                    return d.ShowDialog(owner) == DialogResult.OK ? d._txt.Text : null;
            }
            private NameDialog(string title, string prompt)
            {
                Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(340, 120);
                Label l = new Label(); l.Text = prompt; l.SetBounds(12, 10, 316, 34);
                _txt.SetBounds(12, 48, 316, 21);
                Button ok = new Button(); ok.Text = LetterheadManagerControl.T("ui2_save", "Opslaan"); ok.SetBounds(160, 82, 80, 26); ok.DialogResult = DialogResult.OK;
                // The cancel text falls back to "Annuleren" when the key is missing or empty, the
                // same rule T applies.
                Button cancel = new Button(); string ct = Lang.Get("lh_cancel"); cancel.Text = string.IsNullOrEmpty(ct) ? "Annuleren" : ct;
                cancel.SetBounds(248, 82, 80, 26); cancel.DialogResult = DialogResult.Cancel;
                Controls.AddRange(new Control[] { l, _txt, ok, cancel });
                AcceptButton = ok; CancelButton = cancel;
            }
        }
    }
}
