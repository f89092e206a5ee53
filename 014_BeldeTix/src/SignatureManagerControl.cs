/*
 * A WinForms control for managing named sets of signature placements, with the list of sets on the
 * left and an editor panel on the right that shows the selected set's placements as rows. Choosing
 * a set calls LoadSet, which builds a working copy (_edit) from SignatureStore and rebuilds the
 * rows. Each row edit changes _edit, and SaveAndReload then writes it through
 * SignatureWriter.SaveSet under _loadedName and loads it back from the store. Set-level actions
 * (new, rename, duplicate, delete) write through SignatureWriter and then call RefreshList, which
 * refills the list and loads the selected set. The _filling flag keeps programmatic updates from
 * re-triggering the selection handler and CommitRename.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace BeldeTix
{
    public class SignatureManagerControl : UserControl
    {
        /// <summary>
        /// Raised by the close button; the control does not hide itself, so the host must react.
        /// </summary>
        public event EventHandler Closed;
        public event EventHandler OpenClassicRequested;

        /// <summary>
        /// Forwards a translation key and fallback text to Lang.T; the nested NameDialog uses it
        /// too.
        /// </summary>
        static string T(string key, string fallback) { return Lang.T(key, fallback); }

        readonly Label lblTitle = new Label();
        readonly Button btnClose = new Button();

        readonly Label lblSets = new Label();
        readonly ListBox lstSets = new ListBox();
        readonly Button btnNew = new Button();
        readonly Button btnRename = new Button();
        readonly Button btnDup = new Button();
        readonly Button btnDel = new Button();
        readonly LinkLabel lnkClassic = new LinkLabel();

        readonly Panel _editor = new Panel();
        readonly Label lblName = new Label();
        readonly Label lblInSets = new Label();
        readonly TextBox txtName = new TextBox();
        readonly Label lblList = new Label();
        readonly Button btnAdd = new Button();
        readonly Label lblMsg = new Label();

        /// <summary>
        /// Notice strip placed between the title and the close button by MelderUitlijnen; it gets
        /// Toon after each successful save and Waarschuw when a name clash blocks an action.
        /// </summary>
        readonly ObneVio.Bewaarmelder _melder = new ObneVio.Bewaarmelder();

        /// <summary>
        /// Row panels currently inside _editor, tracked so RebuildRows can remove and dispose them
        /// before building new ones.
        /// </summary>
        readonly List<Control> _rows = new List<Control>();
        SignSetEdit _edit;                       // current working copy
        string _loadedName = "";                 // original name of the loaded set (empty = no set)
        /// <summary>
        /// True while code sets the list selection or the name box, so SelectedIndexChanged and
        /// CommitRename ignore the changes this causes.
        /// </summary>
        bool _filling;

        public SignatureManagerControl()
        {
            SuspendLayout();
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = SystemColors.Control;
            Size = new Size(960, 600);

            lblTitle.Font = Lang.UiFont(9.75f, FontStyle.Bold); lblTitle.SetBounds(12, 10, 460, 20);
            btnClose.SetBounds(858, 8, 90, 28); btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.Click += delegate { var h = Closed; if (h != null) h(this, EventArgs.Empty); };
            // The notice strip is re-centred on every resize, and once here so it has a position
            // before first display.
            _melder.Top = 14; Resize += delegate { MelderUitlijnen(); }; MelderUitlijnen();

            lblSets.SetBounds(12, 44, 200, 15);
            lstSets.SetBounds(12, 62, 200, 420); lstSets.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Runs when the user changes the selection; during RefreshList it is skipped because
            // RefreshList calls LoadSet itself.
            lstSets.SelectedIndexChanged += delegate { if (!_filling && lstSets.SelectedItem != null) LoadSet((string)lstSets.SelectedItem); };
            btnNew.SetBounds(12, 492, 200, 26); btnNew.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnNew.Click += delegate { NewSet(); };
            btnRename.SetBounds(12, 522, 64, 24); btnDup.SetBounds(80, 522, 64, 24); btnDel.SetBounds(148, 522, 64, 24);
            foreach (Button b in new[] { btnRename, btnDup, btnDel }) b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Renaming has no dialog: the button only focuses the name box, and the rename is
            // committed when the box loses focus or Enter is pressed.
            btnRename.Click += delegate { txtName.Focus(); };
            btnDup.Click += delegate { DuplicateSet(); };
            btnDel.Click += delegate { DeleteSet(); };
            lnkClassic.SetBounds(12, 552, 200, 16); lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += delegate { var h = OpenClassicRequested; if (h != null) h(this, EventArgs.Empty); };

            _editor.SetBounds(228, 44, 720, 540);
            _editor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _editor.AutoScroll = true;
            lblName.SetBounds(0, 2, 60, 15);
            txtName.SetBounds(0, 19, 260, 21);
            txtName.Leave += delegate { CommitRename(); };
            // SuppressKeyPress keeps the Enter key from being passed on to the text box after the
            // commit.
            txtName.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitRename(); } };
            lblList.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            btnAdd.Click += delegate { AddPlacement(); };
            lblMsg.ForeColor = Color.FromArgb(30, 140, 60);
            lblInSets.SetBounds(270, 22, 600, 18);                 // next to the name: where it's used
            lblInSets.ForeColor = Color.FromArgb(100, 100, 100);
            lblInSets.AutoEllipsis = true;
            _editor.Controls.Add(lblName); _editor.Controls.Add(txtName); _editor.Controls.Add(lblInSets);
            _editor.Controls.Add(lblList); _editor.Controls.Add(btnAdd); _editor.Controls.Add(lblMsg);

            Controls.Add(lblTitle); Controls.Add(_melder); Controls.Add(btnClose);
            Controls.Add(lblSets); Controls.Add(lstSets); Controls.Add(btnNew);
            Controls.Add(btnRename); Controls.Add(btnDup); Controls.Add(btnDel); Controls.Add(lnkClassic);
            Controls.Add(_editor);
            ResumeLayout(false);
            // Sets all fixed texts; row buttons and labels fetch their own texts through T when
            // RebuildRows builds them.
            ApplyTranslations();
        }

        public void ApplyTranslations()
        {
            lblTitle.Text = T("SIG_VAST_BEHEER", "Vaste plekken beheren");
            btnClose.Text = T("knpsluiten", "Sluiten");
            lblSets.Text = T("SIG_VAST_JOUW", "Jouw vaste plekken");
            btnNew.Text = T("SIG_VAST_NIEUW", "+ Nieuwe vaste plek");
            btnRename.Text = T("sig_mgr_rename", "Hernoem"); btnDup.Text = T("sig_mgr_dup", "Kopieer"); btnDel.Text = T("sig_mgr_del", "Verwijder");
            lnkClassic.Text = T("sig_mgr_classic", "Klassiek scherm openen…");
            lblName.Text = T("sig_mgr_name", "Naam");
            lblList.Text = T("SIG_VAST_LIJST", "Wat er op deze vaste plek komt (van boven naar beneden)");
            btnAdd.Text = T("sig_mgr_add", "+ Handtekening toevoegen");
        }

        /// <summary>
        /// With the close button hidden, the notice strip's right margin drops to 12, so it is
        /// re-centred here.
        /// </summary>
        public void HideOwnChrome()
        {
            btnClose.Visible = false; lnkClassic.Visible = false;
            MelderUitlijnen();
        }

        /// <summary>
        /// The left limit is the title's rendered text width plus its left edge plus 24 px. The
        /// right margin is the distance from the close button's left edge to the control's right
        /// edge plus 12. In the default 960-wide layout that is 960 − 858 + 12 = 114.
        /// </summary>
        void MelderUitlijnen()
        {
            int minLinks = lblTitle.Left + TextRenderer.MeasureText(lblTitle.Text ?? "", lblTitle.Font).Width + 24;
            _melder.Midden(minLinks, btnClose.Visible ? ClientSize.Width - btnClose.Left + 12 : 12);
        }

        /// <summary>
        /// Public entry point that lets a host open the new-set prompt directly.
        /// </summary>
        public void BeginNewSet() { NewSet(); }

        /// <summary>De rijen met plaatsingen, of zonder rijen het paneel zelf.</summary>
        public Control[] WijsPlaatsingenAan()
        {
            return _rows.Count > 0 ? _rows.ToArray() : new Control[] { _editor };
        }

        // ——— state ———

        public void ShowFor(string selectSet)
        {
            // Reloads the set names from the store on every show, so sets changed elsewhere
            // appear, and selects selectSet when it exists.
            RefreshList(selectSet);
            Visible = true; BringToFront();
        }

        /// <summary>
        /// Looks up the set to select case-insensitively, falls back to the first set, and uses −1
        /// when there are no sets. LoadSet is called explicitly because the selection event is
        /// suppressed while filling, and it would not fire anyway if the index did not change.
        /// </summary>
        void RefreshList(string select)
        {
            _filling = true;
            lstSets.Items.Clear();
            foreach (string s in SignatureStore.GetSetNames()) lstSets.Items.Add(s);
            int idx = -1;
            for (int i = 0; i < lstSets.Items.Count; i++)
                if (string.Equals((string)lstSets.Items[i], select, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            if (idx < 0 && lstSets.Items.Count > 0) idx = 0;              // first set is the default
            lstSets.SelectedIndex = idx;
            _filling = false;
            LoadSet(idx >= 0 ? (string)lstSets.Items[idx] : null);
        }

        /// <summary>
        /// A null or empty name means no set: the name box and the rename, duplicate and delete
        /// buttons are disabled, and the rows are built disabled. The working copy in _edit is
        /// replaced on every load, so any unsaved changes to it are dropped.
        /// </summary>
        void LoadSet(string name)
        {
            _loadedName = name ?? "";
            _edit = SignSetEdit.FromSet(SignatureStore.GetSet(name));
            bool has = !string.IsNullOrEmpty(name);
            // The guard covers the name box assignment so CommitRename ignores it.
            _filling = true;
            txtName.Text = has ? name : "";
            lblInSets.Text = has ? AutoSignForm.InSets(ObneVio.Setlid.Vast, name) : "";
            txtName.Enabled = has;
            btnDup.Enabled = has; btnDel.Enabled = has; btnRename.Enabled = has;
            lblMsg.Text = "";
            _filling = false;
            // Records the loaded set as the last one used, in the store.
            if (has) SignatureStore.SetLastSet(name);
            RebuildRows(has);
        }

        /// <summary>
        /// Lays out top to bottom from y = 52: the list label, each row at its height plus 6, the
        /// add button (34 px) when enabled, and then the message label. With two 58-px rows, the
        /// label is at 52, the rows at 72 and 136, the button at 200 and the message at 234.
        /// </summary>
        void RebuildRows(bool enabled)
        {
            foreach (Control c in _rows) { _editor.Controls.Remove(c); c.Dispose(); }
            _rows.Clear();

            int y = 52;
            lblList.SetBounds(0, y, 620, 15); y += 20;

            for (int i = 0; i < _edit.Placements.Count; i++)
            {
                Control row = BuildRow(i, _edit.Placements[i], enabled);
                row.Location = new Point(0, y);
                _editor.Controls.Add(row); _rows.Add(row);
                y += row.Height + 6;
            }

            bool addOk = enabled;
            btnAdd.SetBounds(0, y, 200, 26); btnAdd.Visible = addOk; y += addOk ? 34 : 6;
            lblMsg.SetBounds(0, y, 620, 30);
            // The empty-set hint appears only when a set is loaded. Otherwise the message stays as
            // LoadSet cleared it.
            if (enabled && _edit.Placements.Count == 0)
            {
                lblMsg.ForeColor = Color.FromArgb(100, 100, 100);
                lblMsg.Text = T("sig_mgr_emptyset", "Deze set is nog leeg. Voeg een handtekening toe en zet hem op de pagina.");
            }
        }

        /// <summary>
        /// Each handler captures index as it was when the row was built. That stays correct because
        /// every edit goes through SaveAndReload, which rebuilds all rows. Up is disabled on the
        /// first row and Down on the last.
        /// </summary>
        Control BuildRow(int index, SignPlacement p, bool enabled)
        {
            var panel = new Panel();
            panel.Size = new Size(660, 58); panel.BorderStyle = BorderStyle.FixedSingle;
            panel.BackColor = Color.FromArgb(251, 251, 251);
            panel.Enabled = enabled;

            var thumb = new SignThumb();
            thumb.SetBounds(4, 4, 66, 48); thumb.Cursor = Cursors.Hand;
            thumb.Click += delegate { EditPlacement(index); };
            thumb.File = p.File;

            var lblDesc = new Label();
            lblDesc.SetBounds(78, 8, 380, 16); lblDesc.Font = Lang.UiFont(8.25f, FontStyle.Bold);
            lblDesc.AutoEllipsis = true;
            lblDesc.Text = Describe(p);
            var lblSize = new Label();
            lblSize.SetBounds(78, 28, 380, 16); lblSize.ForeColor = Color.FromArgb(100, 100, 100);
            lblSize.AutoEllipsis = true;
            lblSize.Text = DescribeSize(p);

            var btnEdit = new Button();
            btnEdit.Text = T("sig_mgr_edit", "Bewerken"); btnEdit.SetBounds(470, 16, 90, 26);
            btnEdit.Click += delegate { EditPlacement(index); };
            var btnUp = new Button(); btnUp.Text = "▲"; btnUp.SetBounds(568, 17, 26, 23); btnUp.Enabled = index > 0;
            btnUp.Click += delegate { MovePlacement(index, -1); };
            var btnDown = new Button(); btnDown.Text = "▼"; btnDown.SetBounds(596, 17, 26, 23); btnDown.Enabled = index < _edit.Placements.Count - 1;
            btnDown.Click += delegate { MovePlacement(index, 1); };
            var btnDel = new Button(); btnDel.Text = "×"; btnDel.SetBounds(630, 4, 22, 22); btnDel.FlatStyle = FlatStyle.Flat;
            btnDel.FlatAppearance.BorderSize = 0; btnDel.BackColor = Color.FromArgb(230, 230, 230);
            btnDel.Click += delegate { Remove(index); };

            panel.Controls.Add(thumb); panel.Controls.Add(lblDesc); panel.Controls.Add(lblSize);
            panel.Controls.Add(btnEdit); panel.Controls.Add(btnUp); panel.Controls.Add(btnDown); panel.Controls.Add(btnDel);
            return panel;
        }

        /// <summary>
        /// Builds "file · position · pages". The file name is shown without its extension, and if
        /// path parsing throws, the raw value is shown instead. A PageOpt outside 0..9 falls back
        /// to option name 1. Options 4 and 7 that have a range show the range text in place of the
        /// option name.
        /// </summary>
        static string Describe(SignPlacement p)
        {
            string fileName;
            try { fileName = string.IsNullOrEmpty(p.File) ? "" : System.IO.Path.GetFileNameWithoutExtension(p.File); } catch { fileName = p.File; }
            string[] when = PlacementEditorDialog.PageOptionNames();
            string wannr = (p.PageOpt < 0 || p.PageOpt > 9) ? when[1] : when[p.PageOpt];
            if (p.PageOpt == 4 && !string.IsNullOrEmpty(p.PageRange)) wannr = string.Format(T("sig_mgr_pages_range", "pagina's {0}"), p.PageRange);
            if (p.PageOpt == 7 && !string.IsNullOrEmpty(p.PageRange)) wannr = string.Format(T("sig_mgr_pages_nth", "elke {0}e pagina"), p.PageRange);
            return fileName + "  ·  " + Where(p) + "  ·  " + wannr;
        }

        /// <summary>
        /// Maps a placement to a 3×3 grid. The horizontal centre is Left plus half of Scaling, and
        /// the vertical value uses Top only, both as percentages. The defaults from AddPlacement
        /// (Left 62, Top 78, Scaling 25) give cx = 0.745 and cy = 0.78, so column 2 and row 2,
        /// which is case 8.
        /// </summary>
        static string Where(SignPlacement p)
        {
            double cx = (p.Left + p.Scaling / 2d) / 100d, cy = p.Top / 100d;
            int col = cx < 0.33 ? 0 : (cx > 0.6 ? 2 : 1), row = cy < 0.3 ? 0 : (cy > 0.6 ? 2 : 1);
            switch (row * 3 + col)
            {
                case 0: return T("sig_pos_0", "linksboven");   case 1: return T("sig_pos_1", "middenboven");
                case 2: return T("sig_pos_2", "rechtsboven");  case 3: return T("sig_pos_3", "links, halverwege");
                case 4: return T("sig_pos_4", "midden op de pagina");
                case 5: return T("sig_pos_5", "rechts, halverwege"); case 6: return T("sig_pos_6", "linksonder");
                case 7: return T("sig_pos_7", "middenonder");  default: return T("sig_pos_8", "rechtsonder");
            }
        }

        static string DescribeSize(SignPlacement p)
        {
            // Scaling is inserted into the size line unchanged.
            return string.Format(T("sig_mgr_sizeline", "grootte: {0}% van de paginabreedte"), p.Scaling);
        }

        // ——— edits ———

        void AddPlacement()
        {
            // Requires a loaded set. The user first picks a library file; cancelling that returns
            // null and nothing happens.
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string file = SignatureLibraryDialog.Choose(FindForm(), null);
            if (file == null) return;
            var p = new SignPlacement();
            // A new placement starts at the lower right (see Where). The set's first placement
            // gets page option 8, and later ones get option 1.
            p.File = file; p.Left = 62; p.Top = 78; p.Scaling = 25;
            p.PageOpt = _edit.Placements.Count == 0 ? 8 : 1;
            if (!PlacementEditorDialog.Edit(FindForm(), p)) return;           // cancelled → nothing added
            // The placement is appended and saved only when the editor dialog returns true.
            _edit.Placements.Add(p);
            SaveAndReload(T("sig_mgr_saved", "Opgeslagen"));
        }

        void EditPlacement(int index)
        {
            // The dialog edits the placement object inside _edit directly, and the set is saved
            // only when the dialog returns true.
            if (_edit == null || index < 0 || index >= _edit.Placements.Count) return;
            SignPlacement p = _edit.Placements[index];
            if (!PlacementEditorDialog.Edit(FindForm(), p)) return;
            SaveAndReload(T("sig_mgr_saved", "Opgeslagen"));
        }

        void Remove(int index)
        {
            if (_edit == null || index < 0 || index >= _edit.Placements.Count) return;
            // After the save, SaveSet unlinks the removed placement and deletes its definition if
            // no other set uses it.
            _edit.Placements.RemoveAt(index);
            SaveAndReload(T("sig_mgr_saved", "Opgeslagen"));
        }

        void MovePlacement(int index, int delta)
        {
            int to = index + delta;
            if (to < 0 || to >= _edit.Placements.Count) return;
            // Swaps the placement with its neighbour. Order matters because SaveSet numbers the
            // set's links in list order.
            var tmp = _edit.Placements[index]; _edit.Placements[index] = _edit.Placements[to]; _edit.Placements[to] = tmp;
            SaveAndReload(T("sig_mgr_saved", "Opgeslagen"));
        }

        void CommitRename()
        {
            // Skipped while filling, so programmatic changes to the name box never rename a set.
            if (_filling || _edit == null || string.IsNullOrEmpty(_loadedName)) return;
            // SafeName turns spaces and semicolons into '-', so "a b" is stored as "a-b". An empty
            // result or an unchanged name just restores the box.
            string name = SignatureWriter.SafeName(txtName.Text);
            if (name.Length == 0 || string.Equals(name, _loadedName, StringComparison.Ordinal)) { txtName.Text = _loadedName; return; }
            // A change in letter case alone skips the existence check, because the only match
            // would be this same set.
            if (!string.Equals(name, _loadedName, StringComparison.OrdinalIgnoreCase) && SignatureStore.SetNameExists(name))
            {
                _melder.Waarschuw(T("SIG_VAST_BESTAAT", "Er bestaat al een vaste plek met deze naam."));
                txtName.Text = _loadedName;
                return;
            }
            _edit.Name = name;
            // Saves under the old name first so SaveSet can move the links to the new name.
            // _loadedName is updated before RefreshList selects the renamed set.
            SignatureWriter.SaveSet(_edit, _loadedName);
            _loadedName = name;
            RefreshList(name);
            _melder.Toon(T("sig_mgr_saved", "Opgeslagen"));
        }

        void NewSet()
        {
            string n = NameDialog.Ask(FindForm(), T("SIG_VAST_NIEUW_TITEL", "Nieuwe vaste plek"),
                T("SIG_VAST_NIEUW_TEKST", "Naam van de vaste plek (bv. \"Paraaf rechtsonder\"):"));
            // A cancelled dialog returns null. A name that SafeName reduces to nothing is also
            // dropped.
            if (string.IsNullOrEmpty(n)) return;
            n = SignatureWriter.SafeName(n);
            if (n.Length == 0) return;
            if (SignatureStore.SetNameExists(n)) { _melder.Waarschuw(T("SIG_VAST_BESTAAT", "Er bestaat al een vaste plek met deze naam.")); return; }
            // An empty string as the original name makes SaveSet treat this as a brand-new set.
            SignatureWriter.SaveSet(new SignSetEdit { Name = n }, "");
            RefreshList(n);
            // Set after RefreshList so it replaces the empty-set hint that RebuildRows has just
            // written.
            lblMsg.ForeColor = Color.FromArgb(30, 140, 60);
            lblMsg.Text = T("SIG_VAST_NIEUW_HINT", "Vaste plek aangemaakt — voeg nu een handtekening toe.");
            _melder.Toon(T("sig_mgr_saved", "Opgeslagen"));
        }

        void DuplicateSet()
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            var copy = new SignSetEdit();
            // The placements are copied field by field without Name, so SaveSet can give the
            // copies definition names of their own rather than sharing the source set's.
            foreach (SignPlacement p in _edit.Placements)
                copy.Placements.Add(new SignPlacement { File = p.File, Left = p.Left, Top = p.Top, Scaling = p.Scaling, PageOpt = p.PageOpt, PageRange = p.PageRange });
            // Naamkopie.Volgende receives the current name and a test that checks whether the
            // sanitized candidate already exists.
            string n = ObneVio.Naamkopie.Volgende(_loadedName, x => SignatureStore.SetNameExists(SignatureWriter.SafeName(x)));
            copy.Name = n;
            SignatureWriter.SaveSet(copy, "");
            // Selects by the sanitized name because that is the form SaveSet stores.
            RefreshList(SignatureWriter.SafeName(n));
            _melder.Toon(T("sig_mgr_saved", "Opgeslagen"));
        }

        void DeleteSet()
        {
            if (string.IsNullOrEmpty(_loadedName)) return;
            string txt = string.Format(T("sig_mgr_del_confirm", "Set \"{0}\" verwijderen? De handtekeningen zelf blijven in de bibliotheek staan."), _loadedName);
            if (MessageBox.Show(FindForm(), txt, "Evriza PDF Creator", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The name is kept for the notice because RefreshList(null) loads another set and
            // overwrites _loadedName.
            string gewist = _loadedName;
            SignatureWriter.DeleteSet(_loadedName);
            // Selects the first remaining set, or none when the list is empty.
            RefreshList(null);
            _melder.Toon(string.Format(T("MELD_VERWIJDERD", "\"{0}\" verwijderd"), gewist));
        }

        /// <summary>
        /// Saves, then reloads from the store by the sanitized name, so _edit and the rows match
        /// what was written, including the placement names SaveSet assigned.
        /// </summary>
        void SaveAndReload(string message)
        {
            SignatureWriter.SaveSet(_edit, _loadedName);
            string newName = SignatureWriter.SafeName(_edit.Name);
            _loadedName = newName;
            LoadSet(newName);
            _melder.Toon(message);
        }

        // ——— small inline dialog for naming a new set ———

        sealed class NameDialog : Form
        {
            /// <summary>
            /// Returns the raw typed text on OK and null on cancel or close; callers run SafeName
            /// on the result.
            /// </summary>
            public static string Ask(IWin32Window owner, string title, string prompt)
            {
                using (var d = new NameDialog(title, prompt))
                    return d.ShowDialog(owner) == DialogResult.OK ? d._txt.Text : null;
            }
            readonly TextBox _txt = new TextBox();
            NameDialog(string title, string prompt)
            {
                Text = title; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(360, 120);
                var lbl = new Label(); lbl.Text = prompt; lbl.SetBounds(12, 10, 336, 34);
                _txt.SetBounds(12, 48, 336, 21);
                var ok = new Button(); ok.Text = SignatureManagerControl.T("KNOP_OPSLAAN", "Opslaan"); ok.SetBounds(180, 82, 80, 26); ok.DialogResult = DialogResult.OK;
                var cancel = new Button(); cancel.Text = Lang.T("sig_cancel", "Annuleren"); cancel.SetBounds(268, 82, 80, 26); cancel.DialogResult = DialogResult.Cancel;
                Controls.Add(lbl); Controls.Add(_txt); Controls.Add(ok); Controls.Add(cancel);
                // Enter and Escape map to the OK and Cancel buttons.
                AcceptButton = ok; CancelButton = cancel;
            }
        }
    }
}
