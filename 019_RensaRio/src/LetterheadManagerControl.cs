/*
 * Builds an overlay panel for managing letterhead sets, with a list of set names on the left and
 * an editor on the right. The editor shows the selected set's paper layers, front covers and back
 * covers as rows, and rebuilds them from scratch on every load. Selecting a name runs LoadSet,
 * which reads the set into the working copy _edit. Every edit changes _edit and then calls
 * SaveAndReload, which writes the set through LetterheadWriter and loads it again, so the rows
 * always show what was stored. The _filling flag keeps change handlers quiet while controls are
 * filled in code, and the default set can stay virtual until the first change makes it a real set.
 * Init supplies the PDF library, temp folder and restore callback, and thumbnails stay empty until
 * it has been called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DebenuPDFLibraryDLL1611;
using ObneVio;

namespace RensaRio
{
    /// <summary>
    /// "Briefpapier-sets beheren" als ingebed scherm (overlay) in het hoofdvenster.
    /// </summary>
    public class LetterheadManagerControl : UserControl
    {
        /// <summary>
        /// Shared PDF library instance handed in by Init; thumbnails and previews load documents
        /// into it, which is why every use is followed by _restoreDocState.
        /// </summary>
        private PDFLibrary _dpl;
        /// <summary>
        /// Host callback that is run after this control has used _dpl (thumbnails, imports,
        /// pickers), so the host's document state is put back.
        /// </summary>
        private Action _restoreDocState;
        // de standaardset bestaat nog niet als echte set; hij wordt pas echt
        // zodra er iets aan gewijzigd wordt
        private bool _virtueel;
        // tijdmeting van de laatste setwissel
        private long _msPlaatjes, _msKaart;
        /// <summary>
        /// Text summary of the last set switch; LoadSet resets both counters to zero, and
        /// RenderThumb and IndelenRijen add to them while the rows are built.
        /// </summary>
        public string WisselMeting => "plaatjes " + _msPlaatjes + " ms;kaart " + _msKaart + " ms;rijen " + _rows.Count;
        private string _tempDir = "";
        /// <summary>
        /// Working copy of the loaded set, null until the first LoadSet; row handlers change its
        /// Layers and Covers lists by index before saving.
        /// </summary>
        private LetterheadSetEdit _edit;
        /// <summary>
        /// True while controls are filled from code; the handlers on the set list, position combo,
        /// white-area checkbox, layer combos and range boxes return early so filling never triggers
        /// a save or reload.
        /// </summary>
        private bool _filling;
        /// <summary>
        /// Static flag set by every save, import and virtual-to-real conversion in this control;
        /// nothing here resets it.
        /// </summary>
        public static bool ErIsBewaard;
        /// <summary>
        /// Raised after the close button has hidden the control.
        /// </summary>
        public event EventHandler Closed;
        /// <summary>
        /// Raised by the link that asks the host to open the other management screen.
        /// </summary>
        public event EventHandler OpenClassicRequested;

        private readonly Label lblTitle = new Label();
        private readonly Button btnClose = new Button();
        private readonly Label lblSets = new Label();
        private readonly ListBox lstSets = new ListBox();
        private readonly Button btnNew = new Button();
        private readonly Button btnRename = new Button();
        private readonly Button btnDup = new Button();
        private readonly Button btnDel = new Button();
        private readonly Button btnShare = new Button();
        private readonly Button btnImport = new Button();
        private readonly LinkLabel lnkClassic = new LinkLabel();
        private readonly Button btnSetup = new Button();

        private readonly Panel _editor = new Panel();
        /// <summary>
        /// Status messenger next to the title, placed by MelderUitlijnen; Toon shows a normal
        /// notice and Waarschuw a warning.
        /// </summary>
        private readonly ObneVio.Bewaarmelder _melder = new ObneVio.Bewaarmelder();
        private readonly LetterheadSignBlok _sign = new LetterheadSignBlok();

        private readonly LetterheadEmailBlok _mail =
            new LetterheadEmailBlok();
        private readonly LetterheadGeavanceerdBlok _adv =
            new LetterheadGeavanceerdBlok();
        private readonly Label lblName = new Label();
        private readonly TextBox txtName = new TextBox();
        private readonly Label lblPos = new Label();
        private readonly ComboBox cmbPos = new ComboBox();
        private readonly CheckBox chkWitVlak = new CheckBox();
        private readonly ToolTip _tip = new ToolTip();
        private readonly Label lblLayers = new Label();
        private readonly Button btnAddLayer = new Button();
        private readonly Label lblFronts = new Label();
        private readonly Button btnAddFront = new Button();
        private readonly Label lblBacks = new Label();
        private readonly Button btnAddBack = new Button();
        private readonly Label lblMsg = new Label();
        /// <summary>
        /// Row panels currently in _editor, always in this order: layer rows, then front cover
        /// rows, then back cover rows; WijsLagenAanAlle and WijsOmslagenAan rely on that order.
        /// </summary>
        private readonly List<Control> _rows = new List<Control>();
        /// <summary>
        /// Name of the set in the editor, or "" when none is loaded; most actions return early when
        /// it is empty.
        /// </summary>
        private string _loadedName = "";

        // miniaturen per bestand (pad|tijd|grootte) → plaatje
        private readonly System.Collections.Generic.Dictionary<string, Image> _plaatjes =
            new System.Collections.Generic.Dictionary<string, Image>(
                StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lays out every control with fixed bounds and anchors, wires all handlers, and finally
        /// sets the texts; the control starts hidden and only ShowFor makes it visible.
        /// </summary>
        public LetterheadManagerControl()
        {
            SuspendLayout();
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = SystemColors.Control;
            Size = new Size(760, 560);
            Visible = false;

            lblTitle.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            lblTitle.SetBounds(12, 10, 400, 20);
            btnClose.SetBounds(658, 8, 90, 28);
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Closing only hides the panel and raises Closed; the loaded set and caches stay in
            // memory.
            btnClose.Click += delegate { Visible = false; EventHandler h = Closed; if (h != null) h(this, EventArgs.Empty); };
            _melder.Top = 14;
            // The messenger's width depends on the title and close button, so it is placed again
            // on every resize.
            Resize += delegate { MelderUitlijnen(); };
            MelderUitlijnen();

            lblSets.SetBounds(12, 44, 200, 15);
            lstSets.SetBounds(12, 62, 200, 352);
            lstSets.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            lstSets.SelectedIndexChanged += delegate
            {
                // During RefreshList _filling is set, so this handler does not load the set;
                // RefreshList then calls LoadSet once itself.
                if (!_filling && lstSets.SelectedItem != null) LoadSet((string)lstSets.SelectedItem);
            };
            lstSets.AllowDrop = true;
            lstSets.DragEnter += delegate(object s, DragEventArgs e)
            { string f = GetSetbestand(e); if (f != null) e.Effect = DragDropEffects.Copy; };
            lstSets.DragDrop += delegate(object s, DragEventArgs e)
            {
                string f = GetSetbestand(e);
                // BeginInvoke runs the import after the drop event has returned, so the import and
                // any message box it shows do not run inside the drag-and-drop handler.
                if (f != null) BeginInvoke((Action)(() => ImporteerBestand(f)));
            };

            btnNew.SetBounds(12, 422, 200, 26);
            btnNew.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnNew.Click += delegate { NewSet(); };
            btnRename.SetBounds(12, 452, 64, 24);
            btnDup.SetBounds(80, 452, 64, 24);
            btnDel.SetBounds(148, 452, 64, 24);
            btnRename.Anchor = btnDup.Anchor = btnDel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // The rename button only moves focus to the name box; the rename itself happens in
            // CommitRename on Leave or Enter.
            btnRename.Click += delegate { txtName.Focus(); };
            btnDup.Click += delegate { DuplicateSet(); };
            btnDel.Click += delegate { DeleteSet(); };
            btnShare.SetBounds(12, 482, 98, 24);
            btnImport.SetBounds(114, 482, 98, 24);
            btnShare.Anchor = btnImport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnShare.Click += delegate { ShareSets(); };
            btnImport.Click += delegate { PickAndImport(); };
            lnkClassic.SetBounds(12, 512, 200, 16);
            lnkClassic.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            lnkClassic.LinkClicked += delegate { EventHandler h = OpenClassicRequested; if (h != null) h(this, EventArgs.Empty); };

            _editor.SetBounds(228, 44, 520, 500);
            _editor.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _editor.AutoScroll = true;

            lblName.SetBounds(0, 2, 60, 15);
            txtName.SetBounds(0, 19, 240, 21);
            // Leaving the name box commits the rename; CommitRename reverts the text when the name
            // is empty, unchanged or taken.
            txtName.Leave += delegate { CommitRename(); };
            txtName.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CommitRename(); } };

            lblPos.SetBounds(260, 2, 240, 15);
            cmbPos.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPos.SetBounds(260, 19, 200, 21);
            cmbPos.SelectedIndexChanged += delegate
            {
                if (_filling || _edit == null) return;
                // Combo index 1 ("in front of the content") stores FrontBack 0, and index 0
                // ("behind", the default) stores 1; LoadSetIntern applies the reverse mapping.
                _edit.FrontBack = cmbPos.SelectedIndex == 1 ? 0 : 1;
                SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
            };

            // achter-positie: een gescande of automatisch ontstane PDF heeft soms
            // een witte rechthoek over de hele pagina; die ligt over het briefpapier heen
            chkWitVlak.SetBounds(0, 44, 500, 20);
            // LoadSetIntern only enables this checkbox when FrontBack is 1, the
            // letterhead-behind-content position.
            chkWitVlak.CheckedChanged += delegate
            {
                if (_filling || _edit == null) return;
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
            lblMsg.UseMnemonic = false;
            btnSetup.Visible = false;
            btnSetup.Click += delegate { StartEvrizaSetup(); };

            // The advanced block changed its height (for example it was expanded), so the rows are
            // rebuilt to move every block below it.
            _adv.IndelingGewijzigd += delegate
            {
                if (_edit == null) return;
                // Passing whether a name is loaded keeps rows enabled or disabled as before.
                RebuildRows(!string.IsNullOrEmpty(_loadedName));
                // blok opengeklapt: het blok in beeld brengen
                if (LetterheadGeavanceerdBlok.Open && _adv.Visible)
                    _editor.ScrollControlIntoView(_adv);
            };
            // The advanced, sign and mail blocks report their own changes; here the set is only
            // marked as changed and the saved notice is shown, without going through
            // SaveAndReload.
            _adv.Gewijzigd += delegate
            {
                LetterheadWriter.MarkeerGewijzigd(_loadedName);
                _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
            };
            _adv.NietBewaard += tekst => _melder.Waarschuw(tekst);
            _sign.Gewijzigd += delegate
            {
                LetterheadWriter.MarkeerGewijzigd(_loadedName);
                _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
            };
            // The sign block calls MaakVirtueelEcht before it saves, so a virtual default becomes
            // a real set first; a false result means that conversion failed.
            _sign.VoorBewaren = MaakVirtueelEcht;
            _mail.Gewijzigd += delegate
            { LetterheadWriter.MarkeerGewijzigd(_loadedName); _melder.Toon(T("lh_mgr_saved", "Opgeslagen")); };

            // Rows are added to _editor later by IndelenRijen; these are the fixed editor controls
            // and blocks.
            _editor.Controls.AddRange(new Control[] { lblName, txtName, lblPos, cmbPos, chkWitVlak, lblLayers, btnAddLayer,
                lblFronts, btnAddFront, lblBacks, btnAddBack, lblMsg, btnSetup, _mail, _sign, _adv });
            Controls.AddRange(new Control[] { lblTitle, _melder, btnClose, lblSets, lstSets, btnNew, btnRename, btnDup, btnDel,
                btnShare, btnImport, lnkClassic, _editor });
            ResumeLayout(false);
            // All visible texts come from ApplyTranslations, so it runs last, once the controls
            // exist.
            ApplyTranslations();
        }

        /// <summary>
        /// Must be called before thumbnails, previews or imports are used; RenderThumb returns null
        /// while _dpl is still null.
        /// </summary>
        public void Init(PDFLibrary dpl, string tempDir, Action restoreDocState)
        {
            _dpl = dpl; _tempDir = tempDir; _restoreDocState = restoreDocState;
        }

        /// <summary>
        /// Returns the translated text for the key, or the fallback when Lang gives null or an
        /// empty string.
        /// </summary>
        private static string T(string key, string fallback)
        {
            string v = Lang.Get(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>
        /// The array index is the stored PageOpt value: 1 is all pages, 2 first page only, 3 page 2
        /// to the end, 4 an own range and 7 every n-th page; BuildLayerRow treats values outside
        /// 0..9 as 1.
        /// </summary>
        private static string[] PageOptionNames()
        {
            return new[]
            {
                T("lh_po_none", "Uit (niet toepassen)"),
                T("lh_po_all", "Alle pagina's"),
                T("lh_po_first", "Alleen eerste pagina"),
                T("lh_po_rest", "Pagina 2 t/m einde"),
                T("lh_po_range", "Eigen reeks…"),
                T("lh_po_odd", "Oneven pagina's"),
                T("lh_po_even", "Even pagina's"),
                T("lh_po_nth", "Elke n-de pagina…"),
                T("lh_po_last", "Alleen laatste pagina"),
                T("lh_po_notlast", "Alle pagina's behalve de laatste")
            };
        }

        /// <summary>
        /// Can be called again after a language change; it sets every text, and the extra blocks
        /// translate themselves.
        /// </summary>
        public void ApplyTranslations()
        {
            lblTitle.Text = T("lh_mgr_title", "Briefpapier-sets beheren");
            _sign.Vertaal();
            _mail.Vertaal(); _adv.Vertaal();
            btnClose.Text = T("knpsluiten", "Sluiten");
            lblSets.Text = T("lh_mgr_sets", "Jouw sets");
            btnNew.Text = T("lh_mgr_new", "+ Nieuwe set");
            btnRename.Text = T("lh_mgr_rename", "Hernoem");
            btnDup.Text = T("lh_mgr_dup", "Kopieer");
            btnDel.Text = T("lh_mgr_del", "Verwijder");
            btnShare.Text = T("lh_mgr_share", "Delen…");
            btnImport.Text = T("lh_mgr_import", "Importeren…");
            lnkClassic.Text = T("lh_mgr_classic", "Klassiek beheer openen…");
            lblName.Text = T("lh_mgr_name", "Naam");
            lblPos.Text = T("lh_mgr_pos", "Briefpapier ligt");
            // Refilling cmbPos fires SelectedIndexChanged, so _filling is set to stop that from
            // saving the set.
            _filling = true;
            int sel = cmbPos.SelectedIndex;
            cmbPos.Items.Clear();
            cmbPos.Items.Add(T("lh_mgr_pos_back", "Achter de inhoud (standaard)"));
            cmbPos.Items.Add(T("lh_mgr_pos_front", "Voor de inhoud"));
            // Keeps the earlier selection; on the first call the index is -1 and "behind the
            // content" (0) is selected.
            cmbPos.SelectedIndex = sel >= 0 ? sel : 0;
            _filling = false;
            chkWitVlak.Text = T("lh_mgr_whitefix", "Wit vlak in het document weghalen zodat het briefpapier doorkomt");
            _tip.SetToolTip(chkWitVlak, T("lh_mgr_whitefix_tip",
                "Sommige PDF's hebben een witte rechthoek over de hele pagina. Die ligt over " +
                "het briefpapier heen, waardoor je er niets van ziet. Met dit vinkje wordt " +
                "zo'n vlak weggehaald zodra het briefpapier van deze set wordt toegepast."));
            lblLayers.Text = T("lh_mgr_layers", "Papier-lagen (elke laag: één-pagina-PDF + paginaselectie; volgorde = stapelvolgorde)");
            btnAddLayer.Text = T("lh_mgr_addlayer", "+ Laag toevoegen");
            lblFronts.Text = T("lh_mgr_fronts", "Voorbladen (vóór het document, meerdere pagina's mag)");
            btnAddFront.Text = T("lh_mgr_addfront", "+ Voorblad toevoegen");
            lblBacks.Text = T("lh_mgr_backs", "Achterbladen (achter het document)");
            btnAddBack.Text = T("lh_mgr_addback", "+ Achterblad toevoegen");
        }

        /// <summary>Direct een nieuwe set beginnen (naam intypen).</summary>
        public void BeginNewSet()
        {
            // Same as the "+ New set" button: asks for a name and creates the set.
            NewSet();
        }

        // ---- gids-wijzingen (WijsAan) --------------------------------

        /// <summary>Het ondertekenblok, in beeld gebracht; null als het verborgen is.</summary>
        public Control WijsOndertekenenAan()
        {
            // Returns null when the sign block is hidden, so a caller never points at an invisible
            // control.
            if (!_sign.Visible) return null;
            InBeeld(_sign);
            return _sign;
        }

        /// <summary>De setslijst links.</summary>
        public Control WijsSetsAan()
        {
            return lstSets;
        }

        /// <summary>Detail-rijen voor het uitklapdeel: alle lagen gecombineerd.</summary>
        public Control[] WijsLagenAanAlle()
        {
            List<Control> lijst = new List<Control>();
            lijst.Add(lblLayers);
            // The first Layers.Count entries of _rows are the layer rows; Math.Min keeps the loop
            // inside _rows when it holds fewer rows.
            int n = _edit == null ? 0 : Math.Min(_edit.Layers.Count, _rows.Count);
            for (int i = 0; i < n; i++) lijst.Add(_rows[i]);
            // When there are no layer rows, the add-layer button is pointed at instead, but only
            // if it is visible.
            if (n == 0 && btnAddLayer.Visible) lijst.Add(btnAddLayer);
            InBeeld(lijst.ToArray());
            return lijst.ToArray();
        }

        /// <summary>Detail-rijen voor het uitklapdeel: alle omslagen gecombineerd.</summary>
        public Control[] WijsOmslagenAan()
        {
            List<Control> lijst = new List<Control>();
            lijst.Add(lblFronts);
            // Every row after the layer rows is a cover row, fronts first and then backs, so they
            // are collected from index "lagen" to the end.
            int lagen = _edit == null ? 0 : Math.Min(_edit.Layers.Count, _rows.Count);
            for (int i = lagen; i < _rows.Count; i++) lijst.Add(_rows[i]);
            lijst.Add(lblBacks);
            InBeeld(lijst.ToArray());
            return lijst.ToArray();
        }

        public Control WijsLagenAan()
        {
            // Picks the first row in _rows, which is the first layer row when the set has layers,
            // otherwise the add-layer button if visible, otherwise null.
            Control doel = _rows.Count > 0 ? (Control)_rows[0] : (btnAddLayer.Visible ? (Control)btnAddLayer : null);
            if (doel != null) InBeeld(doel);
            return doel;
        }

        /// <summary>Scrollt de detailruimte zó dat de gegeven bedieningen zichtbaar zijn;
        /// past het geheel niet in beeld, dan gaat de bovenkant voor.</summary>
        private void InBeeld(params Control[] velden)
        {
            // Top and Bottom of child controls are display coordinates already shifted by the
            // scroll offset, so the current offset pos is added to get positions in the full
            // scrolled area.
            int boven = int.MaxValue, onder = int.MinValue;
            foreach (Control v in velden)
            {
                boven = Math.Min(boven, v.Top);
                onder = Math.Max(onder, v.Bottom);
            }
            // AutoScrollPosition reads back as a negative offset, so it is negated to get the
            // logical offset.
            int pos = -_editor.AutoScrollPosition.Y;           // logische positie
            int naar = pos + onder + 14 - _editor.ClientSize.Height;  // zo tonen dat het onderste bedieningsdeel zichtbaar is
            int terug = pos + boven - 14;
            // Scrolls down only as far as needed to show the bottom with a 14-pixel margin, never
            // past the point where the top would leave view, and never back above the current
            // position. Example: pos 0, view height 300, controls 250..400 gives naar 114 and
            // terug 236, so the target is 114. For controls 50..600 naar is 314 and terug 36, so
            // the top wins with 36.
            int doel = Math.Min(terug, Math.Max(pos, naar)); // zoveel als mogelijk in beeld
            // The setter takes a positive offset, and values below zero are clamped to the top.
            _editor.AutoScrollPosition = new Point(0, Math.Max(0, doel));
        }

        /// <summary>Verbergt de eigen sluitknop en de link naar klassiek beheer.</summary>
        public void HideOwnChrome()
        {
            // Used when a host supplies its own close and navigation; the messenger is realigned
            // because its right margin depends on the close button.
            btnClose.Visible = false;
            lnkClassic.Visible = false;
            MelderUitlijnen();
        }

        /// <summary>Plaatst de melder naast de titel; zonder sluitknop loopt hij door
        /// tot de rechterrand.</summary>
        private void MelderUitlijnen()
        {
            // The messenger starts 24 pixels after the measured end of the title text.
            int c = lblTitle.Left + TextRenderer.MeasureText(
                    lblTitle.Text ?? "", lblTitle.Font).Width + 24;
            // The right margin is the space from the close button's left edge to the right edge
            // plus 12, or just 12 when the close button is hidden.
            _melder.Midden(c, btnClose.Visible ? ClientSize.Width - btnClose.Left + 12 : 12);
        }

        /// <summary>
        /// Rebuilds the list, selects selectSet (case-insensitive, falling back to the first
        /// entry), loads it and brings the overlay to the front.
        /// </summary>
        public void ShowFor(string selectSet)
        {
            RefreshList(selectSet);
            Visible = true;
            BringToFront();
        }

        private void RefreshList(string select)
        {
            // The list is filled under _filling so selecting an item does not load it early;
            // LoadSet runs once at the end.
            _filling = true;
            lstSets.Items.Clear();
            // Errors from the default transfer are ignored so the list still fills.
            try { LetterheadWriter.ZetStandaardOver(); } catch { }
            // The default name is shown as a virtual first entry when nothing was transferred and
            // no stored set has that name; LoadSetIntern uses the same test to set _virtueel.
            bool virtueel = LetterheadStore.StandaardOvergezet.Length == 0
                            && !LetterheadWriter.SetNameExists(LetterheadStore.StandaardNaam);
            if (virtueel) lstSets.Items.Add(LetterheadStore.StandaardNaam);
            foreach (string n in LetterheadStore.GetSetNames()) lstSets.Items.Add(n);
            int idx = -1;
            for (int i = 0; i < lstSets.Items.Count; i++)
                if (string.Equals((string)lstSets.Items[i], select, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            // A name that is not found falls back to the first entry; with an empty list idx stays
            // -1 and LoadSet(null) disables the editor.
            if (idx < 0 && lstSets.Items.Count > 0) idx = 0;
            lstSets.SelectedIndex = idx;
            _filling = false;
            LoadSet(idx >= 0 ? (string)lstSets.Items[idx] : null);
        }

        /// <summary>
        /// Times the whole switch; because of finally, a slow switch is logged even when loading
        /// throws, and the exception still propagates.
        /// </summary>
        private void LoadSet(string name)
        {
            // trage wissel (≥ 1 s) → regel in een logboek
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            // Reset here so WisselMeting and the log describe only this switch.
            _msPlaatjes = _msKaart = 0;
            try { LoadSetIntern(name); }
            finally { LogTraag(name, sw.ElapsedMilliseconds); }
        }

        /// <summary>
        /// Only switches of 1000 ms or more are logged, one semicolon-separated line each: time,
        /// total ms, thumbnail ms, sign-block ms, row count and set name.
        /// </summary>
        private void LogTraag(string name, long ms)
        {
            if (ms < 1000) return;
            try
            {
                string map = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Evriza");
                string bestand = System.IO.Path.Combine(map, "briefpapiersets.log");
                // A log file over 100 KB (102400 bytes) is deleted before appending, so the log
                // starts again instead of growing.
                if (System.IO.File.Exists(bestand) && new System.IO.FileInfo(bestand).Length > 102400)
                    System.IO.File.Delete(bestand);
                System.IO.File.AppendAllText(bestand, string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0:yyyy-MM-dd HH:mm:ss};setwissel {1} ms;plaatjes {2} ms;kaart {3} ms;rijen {4};{5}{6}",
                    DateTime.Now, ms, _msPlaatjes, _msKaart, _rows.Count, name, Environment.NewLine));
            }
            catch (Exception) { }
        }

        private void LoadSetIntern(string name)
        {
            // A null name becomes "", which the other methods treat as "no set loaded".
            _loadedName = name ?? "";
            _edit = LetterheadSetEdit.FromSet(LetterheadStore.GetSet(name));
            bool enabled = !string.IsNullOrEmpty(name);
            // The default is virtual only when it is the loaded name, nothing was transferred and
            // no stored set with that name exists.
            _virtueel = enabled && LetterheadStore.StandaardOvergezet.Length == 0
                        && string.Equals(name, LetterheadStore.StandaardNaam, StringComparison.OrdinalIgnoreCase)
                        && !LetterheadWriter.SetNameExists(name);
            _filling = true;
            txtName.Text = enabled ? name : "";
            // The virtual default keeps its name, so renaming and deleting are disabled for it.
            txtName.Enabled = enabled && !_virtueel;
            cmbPos.Enabled = enabled;
            // Reverse of the cmbPos handler: FrontBack 0 selects "in front", anything else selects
            // "behind".
            cmbPos.SelectedIndex = _edit.FrontBack == 0 ? 1 : 0;
            // The white-area option only applies when the letterhead lies behind the content
            // (FrontBack 1); a position change reloads the set, so this is recomputed then.
            chkWitVlak.Enabled = cmbPos.Enabled && _edit.FrontBack == 1;
            chkWitVlak.Checked = _edit.WitVlakWeg;
            btnDup.Enabled = enabled;
            btnDel.Enabled = enabled && !_virtueel; btnRename.Enabled = enabled && !_virtueel;
            lblMsg.Text = "";
            _filling = false;
            // A newly loaded set opens at the top; RebuildRows restores this zero position after
            // the layout.
            _editor.AutoScrollPosition = new Point(0, 0);
            RebuildRows(enabled);
            btnSetup.Visible = false;
            // The virtual default gets an explanation and returns here, skipping the managed-set
            // check below.
            if (_virtueel)
            {
                // de standaard is nog geen eigen set, maar wel hier aan te passen
                lblMsg.Text = T("lh_mgr_default_info",
                    "Dit is je standaard-briefpapier: daar vallen de verwerker, drag & drop " +
                    "en de printer op terug. Pas het hier aan; de naam blijft.");
                // Set after RebuildRows, which gives lblMsg a height of 30, so the two-line text
                // fits.
                lblMsg.Height = 32;
                return;
            }
            // Sets from the organisation's shared folder get an orange notice; this colour
            // overrides the green that IndelenRijen just set.
            if (enabled && ObneVio.Setpakket.IsBeheerd(
                    ObneVio.Setpakket.Plek.Hier(), name))
            {
                lblMsg.ForeColor = Color.FromArgb(190, 100, 0);
                lblMsg.Text = T("lh_mgr_beheerd",
                    "Deze set komt uit de bedrijfsmap van je organisatie. Een nieuwe " +
                    "versie daar vervangt wat je hier verandert; maak een kopie voor een eigen versie.");
                lblMsg.Height = 32;
            }
        }

        /// <summary>De setup die bij deze installatie hoort: mee geïnstalleerd, anders uit de
        /// registerinstelling van de installatie, anders de standaardplek.</summary>
        private static string EvrizaSetupPad()
        {
            // Candidate paths for the setup executable, tried in order: the application's base
            // folder, the install path stored under HKEY_CURRENT_USER, then the Program Files and
            // Program Files (x86) folders.
            List<string> plekken = new List<string>();
            try { plekken.Add(System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, "Evriza_Setup.exe")); }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey k =
                    Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "Software\\Evriza PDF Creator (Printer)"))
                {
                    string map = k == null ? null : k.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(map))
                        plekken.Add(System.IO.Path.Combine(map, "Evriza_Setup.exe"));
                }
            }
            catch { }
            plekken.Add(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "evriza\\Evriza_Setup.exe"));
            plekken.Add(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "evriza\\Evriza_Setup.exe"));
            // The first candidate that exists wins; a candidate whose check throws is skipped, and
            // null means none was found.
            foreach (string pad in plekken)
                try { if (System.IO.File.Exists(pad)) return pad; } catch { }
            return null;
        }

        /// <summary>De setup met het juiste tabblad vooraf gekozen.</summary>
        private void StartEvrizaSetup()
        {
            // Every failure is ignored: without a setup path nothing happens, and a registry write
            // error still lets the setup start.
            try
            {
                string pad = EvrizaSetupPad();
                if (pad == null) return;
                try
                {
                    using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        LetterheadStore.BaseKey + "\\Setup"))
                        if (k != null) k.SetValue("Activetab", "0");
                }
                catch { }
                System.Diagnostics.Process.Start(pad);
            }
            catch { }
        }

        private void RebuildRows(bool enabled)
        {
            // Child locations are relative to the shown area, so the rows are laid out with the
            // scroll at zero, where y values equal logical positions; the old position is restored
            // afterwards.
            Point scrollen = _editor.AutoScrollPosition;
            _editor.AutoScrollPosition = new Point(0, 0);
            try { IndelenRijen(enabled); }
            finally { _editor.AutoScrollPosition = new Point(-scrollen.X, -scrollen.Y); }
        }

        private void IndelenRijen(bool enabled)
        {
            // Old rows are removed and disposed; their tooltips are cleared first so the shared
            // ToolTip no longer refers to the disposed controls.
            foreach (Control r in _rows)
            {
                foreach (Control c in r.Controls) _tip.SetToolTip(c, null);
                _editor.Controls.Remove(r);
                r.Dispose();
            }
            _rows.Clear();
            // Layout starts below the name, position and checkbox area (the checkbox ends at 64).
            // Example: two layers of height 66 go at y 96 and 168, the add button at 240, and the
            // front-covers label at 280.
            int y = 76;
            lblLayers.SetBounds(0, y, 560, 15);
            y += 20;
            int n = 0;
            // n is the number shown in the row (i + 1).
            for (int i = 0; i < _edit.Layers.Count; i++)
            {
                n++;
                Control row = BuildLayerRow(i, n, _edit.Layers[i], enabled);
                row.Location = new Point(0, y);
                _editor.Controls.Add(row);
                _rows.Add(row);
                y += row.Height + 6;
            }
            // At most five layers can be added; AddLayer checks the same limit.
            bool magMeer = enabled && _edit.Layers.Count < 5;
            btnAddLayer.SetBounds(0, y, 180, 24);
            btnAddLayer.Visible = magMeer;
            // A hidden add button still leaves 4 pixels of space.
            y += magMeer ? 30 : 4;
            y += 10;
            lblFronts.SetBounds(0, y, 560, 15);
            y += 20;
            // Cover rows get their index in the full Covers list, not in the front or back subset,
            // so delete and import change the right item.
            for (int i = 0; i < _edit.Covers.Count; i++)
            {
                // Function 0 marks front covers and 1 back covers; covers with any other value
                // appear in neither list.
                if (_edit.Covers[i].Function != 0) continue;
                Control row = BuildCoverRow(i, _edit.Covers[i], enabled);
                row.Location = new Point(0, y);
                _editor.Controls.Add(row);
                _rows.Add(row);
                y += row.Height + 4;
            }
            btnAddFront.SetBounds(0, y, 180, 24);
            btnAddFront.Visible = enabled;
            y += 30;
            y += 6;
            lblBacks.SetBounds(0, y, 560, 15);
            y += 20;
            for (int i = 0; i < _edit.Covers.Count; i++)
            {
                if (_edit.Covers[i].Function != 1) continue;
                Control row = BuildCoverRow(i, _edit.Covers[i], enabled);
                row.Location = new Point(0, y);
                _editor.Controls.Add(row);
                _rows.Add(row);
                y += row.Height + 4;
            }
            btnAddBack.SetBounds(0, y, 180, 24);
            btnAddBack.Visible = enabled;
            y += 34;
            _mail.Location = new Point(0, y);
            _mail.Toon(_loadedName, enabled);
            // The mail block is only shown for a real, named set.
            _mail.Visible = !_virtueel && !string.IsNullOrEmpty(_loadedName);
            y += _mail.Visible ? _mail.Height + 8 : 0;

            _sign.Location = new Point(0, y);
            // Time spent filling the sign block is counted as _msKaart.
            System.Diagnostics.Stopwatch swKaart = System.Diagnostics.Stopwatch.StartNew();
            _sign.Toon(_loadedName, enabled);
            _msKaart += swKaart.ElapsedMilliseconds;
            // The sign block's visibility comes from the static LetterheadSignBlok.Zichtbaar, not
            // from whether a set is loaded.
            _sign.Visible = LetterheadSignBlok.Zichtbaar;
            y += _sign.Visible ? _sign.Height + 8 : 0;
            _adv.Location = new Point(0, y);
            _adv.Toon(_loadedName, enabled);
            _adv.Visible = enabled && !_virtueel;
            y += _adv.Visible ? _adv.Height + 8 : 0;
            lblMsg.SetBounds(0, y, 540, 30);
            // A set loaded with more than five layers gets an orange warning with the count;
            // otherwise the message colour goes back to green.
            if (_edit.Layers.Count > 5)
            {
                lblMsg.ForeColor = Color.FromArgb(190, 100, 0);
                lblMsg.Text = string.Format(T("lh_mgr_toomany",
                    "Let op: deze set heeft {0} lagen; Evriza verwerkt er maximaal {1}."),
                    _edit.Layers.Count, 5);
            }
            else lblMsg.ForeColor = Color.FromArgb(30, 140, 60);
        }

        /// <summary>
        /// Handlers capture index, which stays correct because every change reloads the set and
        /// rebuilds all rows.
        /// </summary>
        private Control BuildLayerRow(int index, int nr, LetterheadPaperLayer layer, bool enabled)
        {
            Panel p = new Panel();
            p.Size = new Size(560, 66);
            p.BorderStyle = BorderStyle.FixedSingle;
            p.BackColor = Color.FromArgb(251, 251, 251);
            p.Enabled = enabled;
            p.AllowDrop = true;
            // Drops are accepted when the first dropped file ends in .pdf; the drop imports it
            // into this layer.
            p.DragEnter += delegate(object s, DragEventArgs e)
            { if (GetPdf(e) != null) e.Effect = DragDropEffects.Copy; };
            p.DragDrop += delegate(object s, DragEventArgs e)
            {
                string path = GetPdf(e);
                if (path != null) ImportIntoLayer(index, path);
            };
            PictureBox pic = new PictureBox();
            pic.SetBounds(3, 3, 42, 58);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.White;
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.Cursor = Cursors.Hand;
            pic.Click += delegate { PickForLayer(index); };
            // Thumbnails come from the cache keyed on path, write time and length; null leaves the
            // box empty.
            pic.Image = RenderThumb(layer.File);
            Button zoomL = LetterheadPreviewDialog.MagnifierButton(
                T("lh_mgr_zoomtip", "Dit vel groot tonen"), _tip);
            zoomL.SetBounds(46, 32, 22, 22);
            // The zoom button only appears when the layer's file exists.
            zoomL.Visible = !string.IsNullOrEmpty(layer.File) && System.IO.File.Exists(layer.File);
            zoomL.Click += delegate { ZoomFile(layer.File); };
            Label nLbl = new Label();
            nLbl.Text = nr + ".";
            nLbl.SetBounds(50, 5, 20, 15);
            Label lbl = new Label();
            lbl.SetBounds(70, 5, 300, 15);
            lbl.AutoEllipsis = true;
            if (string.IsNullOrEmpty(layer.File))
            {
                lbl.Text = T("lh_mgr_nofile", "— klik de miniatuur of sleep hier een PDF op —");
                lbl.ForeColor = Color.FromArgb(150, 150, 150);
            }
            else
            {
                // Size stays 0 for a missing or unreadable file.
                long size = 0;
                try { if (System.IO.File.Exists(layer.File)) size = new System.IO.FileInfo(layer.File).Length; }
                catch { }
                bool missing = !System.IO.File.Exists(layer.File);
                lbl.Text = System.IO.Path.GetFileName(layer.File)
                    + (missing ? "  (" + T("lh_mgr_missing", "bestand ontbreekt!") + ")" : "  (" + FmtSize(size) + ")");
                // Red for a missing file, orange above LetterheadImport.SizeLimitBytes, dark grey
                // otherwise.
                lbl.ForeColor = missing ? Color.FromArgb(190, 50, 50)
                    : (size > LetterheadImport.SizeLimitBytes ? Color.FromArgb(190, 100, 0) : Color.FromArgb(60, 60, 60));
            }
            ComboBox cmb = new ComboBox();
            cmb.DropDownStyle = ComboBoxStyle.DropDownList;
            cmb.SetBounds(70, 32, 175, 21);
            // eerst alleen de gekozen regel zelf; de volledige lijst pas bij het openen (lui)
            int start = (layer.PageOpt >= 0 && layer.PageOpt <= 9) ? layer.PageOpt : 1;
            string[] opties = PageOptionNames();
            bool vol = false;
            // At first the combo holds only the chosen option, so index 0 stands for start until
            // the full list has been filled.
            cmb.Items.Add(opties[start]);
            cmb.SelectedIndex = 0;
            // Turns the combo's index into a PageOpt: before filling, only start is possible;
            // after filling, the index is the value.
            Func<int> keuze = () => vol ? cmb.SelectedIndex : start;
            // Fills the full list once; _filling stops the SelectedIndex change from saving, and
            // the earlier value is restored rather than false so an outer fill is not cut short.
            Action vullen = () =>
            {
                if (vol) return;
                bool zat = _filling;
                _filling = true;
                try
                {
                    cmb.BeginUpdate();
                    cmb.Items.Clear();
                    cmb.Items.AddRange(opties);
                    cmb.SelectedIndex = start;
                    cmb.EndUpdate();
                    vol = true;
                }
                finally { _filling = zat; }
            };
            // Focus, dropdown and mouse press can each be the first way in, so all three fill the
            // list.
            cmb.Enter += delegate { vullen(); };
            cmb.DropDown += delegate { vullen(); };
            cmb.MouseDown += delegate { vullen(); };
            TextBox txtRange = new TextBox();
            txtRange.SetBounds(250, 32, 80, 21);
            txtRange.Text = layer.PageRange;
            // The range box is only used for option 4 (own range) and option 7 (every n-th page).
            txtRange.Visible = layer.PageOpt == 4 || layer.PageOpt == 7;
            _tip.SetToolTip(txtRange, T("lh_mgr_rangetip", "Reeks: bv. 1-3,7  ·  Elke n-de: bv. 2"));
            // A normal option saves at once; a range option only moves focus to the range box, and
            // saving waits for commitRange.
            cmb.SelectedIndexChanged += delegate
            {
                if (_filling) return;
                _edit.Layers[index].PageOpt = keuze();
                txtRange.Visible = keuze() == 4 || keuze() == 7;
                if (!txtRange.Visible) SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
                else txtRange.Focus();
            };
            // Does nothing when both the range text and the option are unchanged, so just leaving
            // the box does not save.
            EventHandler commitRange = delegate
            {
                if (_filling) return;
                if (_edit.Layers[index].PageRange == txtRange.Text && _edit.Layers[index].PageOpt == keuze()) return;
                _edit.Layers[index].PageOpt = keuze();
                _edit.Layers[index].PageRange = txtRange.Text;
                SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
            };
            txtRange.Leave += commitRange;
            txtRange.KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; commitRange(s, e); } };
            Button up = new Button();
            up.Text = "▲";
            up.SetBounds(340, 31, 26, 23);
            // The first layer cannot move up and the last cannot move down; MoveLayer also ignores
            // out-of-range moves.
            up.Enabled = index > 0;
            up.Click += delegate { MoveLayer(index, -1); };
            Button dn = new Button();
            dn.Text = "▼";
            dn.SetBounds(370, 31, 26, 23);
            dn.Enabled = index < _edit.Layers.Count - 1;
            dn.Click += delegate { MoveLayer(index, 1); };
            Button del = new Button();
            del.Text = "×";
            del.SetBounds(530, 4, 22, 22);
            del.FlatStyle = FlatStyle.Flat;
            del.FlatAppearance.BorderSize = 0;
            del.BackColor = Color.FromArgb(230, 230, 230);
            del.Click += delegate { RemoveLayer(index); };
            p.Controls.AddRange(new Control[] { pic, zoomL, nLbl, lbl, cmb, txtRange, up, dn, del });
            return p;
        }

        /// <summary>
        /// coverIndex is the position in the full Covers list; the row looks the same for front and
        /// back covers.
        /// </summary>
        private Control BuildCoverRow(int coverIndex, LetterheadCoverItem cover, bool enabled)
        {
            Panel p = new Panel();
            p.Size = new Size(560, 42);
            p.BorderStyle = BorderStyle.FixedSingle;
            p.BackColor = Color.FromArgb(251, 251, 251);
            p.Enabled = enabled;
            p.AllowDrop = true;
            p.DragEnter += delegate(object s, DragEventArgs e)
            { if (GetPdf(e) != null) e.Effect = DragDropEffects.Copy; };
            p.DragDrop += delegate(object s, DragEventArgs e)
            {
                string path = GetPdf(e);
                if (path != null) ImportIntoCover(coverIndex, path);
            };
            PictureBox pic = new PictureBox();
            pic.SetBounds(3, 3, 26, 34);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.White;
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.Cursor = Cursors.Hand;
            pic.Click += delegate { PickForCover(coverIndex); };
            pic.Image = RenderThumb(cover.File);
            Button zoomC = LetterheadPreviewDialog.MagnifierButton(
                T("lh_mgr_zoomtip", "Dit vel groot tonen"), _tip);
            zoomC.SetBounds(33, 9, 24, 24);
            zoomC.Visible = !string.IsNullOrEmpty(cover.File) && System.IO.File.Exists(cover.File);
            zoomC.Click += delegate { ZoomFile(cover.File); };
            Label lbl = new Label();
            lbl.SetBounds(64, 12, 430, 15);
            lbl.AutoEllipsis = true;
            // Missing means a file path is set but the file is gone; an empty path shows the hint
            // text in dark grey instead.
            bool missing = !string.IsNullOrEmpty(cover.File) && !System.IO.File.Exists(cover.File);
            lbl.Text = string.IsNullOrEmpty(cover.File) ? T("lh_mgr_nofile", "— klik de miniatuur of sleep hier een PDF op —")
                : System.IO.Path.GetFileName(cover.File) + (missing ? "  (" + T("lh_mgr_missing", "bestand ontbreekt!") + ")" : "");
            lbl.ForeColor = missing ? Color.FromArgb(190, 50, 50) : Color.FromArgb(60, 60, 60);
            Button del = new Button();
            del.Text = "×";
            del.SetBounds(530, 9, 22, 22);
            del.FlatStyle = FlatStyle.Flat;
            del.FlatAppearance.BorderSize = 0;
            del.BackColor = Color.FromArgb(230, 230, 230);
            // Deleting a cover removes it at once, without confirmation, and saves.
            del.Click += delegate { _edit.Covers.RemoveAt(coverIndex); SaveAndReload(T("lh_mgr_saved", "Opgeslagen")); };
            p.Controls.AddRange(new Control[] { pic, zoomC, lbl, del });
            return p;
        }

        // ---- miniaturen ----------------------------------------------

        /// <summary>Eerste pagina als klein plaatje, per bestandsversie gecachet.</summary>
        private Image RenderThumb(string file)
        {
            // Returns null without the library, for an empty name or for a missing file.
            if (_dpl == null || string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) return null;
            System.Diagnostics.Stopwatch sw2 = System.Diagnostics.Stopwatch.StartNew();
            string key;
            try
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(file);
                // Full path, last-write ticks and length make the key, so a replaced or changed
                // file gets a new thumbnail; if FileInfo fails, the raw path is the key.
                key = fi.FullName + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
            }
            catch (Exception) { key = file; }
            Image hit;
            if (_plaatjes.TryGetValue(key, out hit))
                return hit;
            var nieuw = RenderThumbNieuw(file);
            // Failed renders are not cached, so they are tried again on the next load.
            if (nieuw != null) _plaatjes[key] = nieuw;
            // Only cache misses add time to _msPlaatjes.
            _msPlaatjes += sw2.ElapsedMilliseconds;
            return nieuw;
        }

        private Image RenderThumbNieuw(string file)
        {
            Image thumb = null;
            try
            {
                // Loading only counts as success when LoadFromFile returns 1; page 1 is then
                // rendered and the document is removed again from the library.
                if (_dpl.LoadFromFile(file, "") == 1)
                {
                    int id = _dpl.SelectedDocument();
                    thumb = LetterheadImport.RenderPage(_dpl, id, 1, _tempDir, 48);
                    _dpl.RemoveDocument(id);
                }
            }
            catch { }
            // The host's document state is restored after every attempt, including failed ones.
            if (_restoreDocState != null) _restoreDocState();
            return thumb;
        }

        /// <summary>Bestandsgrootte als KB (onder 1 MB) of MB.</summary>
        private static string FmtSize(long size)
        {
            // Below 1048576 bytes the size shows as whole KB, otherwise as MB with one decimal;
            // for example 524288 gives "512 KB" and 1572864 gives "1.5 MB" (the decimal sign
            // follows the current culture).
            return size < 1024 * 1024 ? (size / 1024.0).ToString("0") + " KB" : (size / 1048576.0).ToString("0.0") + " MB";
        }

        // ---- import / acties -----------------------------------------

        private static string GetPdf(DragEventArgs e)
        {
            // Only the first dropped file is checked; lowercasing makes the .pdf test
            // case-insensitive.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files == null || files.Length == 0) return null;
            if (!files[0].ToLowerInvariant().EndsWith(".pdf")) return null;
            return files[0];
        }

        private void PickForLayer(int index)
        {
            // The layer's current file is passed to the picker; the bounds check guards a stale
            // index.
            string path = PickPdf(false, _edit != null && index < _edit.Layers.Count ? _edit.Layers[index].File : null);
            if (path != null) ImportIntoLayer(index, path);
        }

        private void PickForCover(int coverIndex)
        {
            string path = PickPdf(true, _edit != null && coverIndex < _edit.Covers.Count ? _edit.Covers[coverIndex].File : null);
            if (path != null) ImportIntoCover(coverIndex, path);
        }

        private string PickPdf(bool isCover, string current)
        {
            // Opens the library picker; null means nothing was chosen, and the callers then do
            // nothing.
            return LetterheadLibraryDialog.Choose(
                FindForm(), _dpl, _tempDir, isCover, current, _restoreDocState);
        }

        private void ZoomFile(string file)
        {
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) return;
            LetterheadPreviewDialog.ShowFor(FindForm(), _dpl, _tempDir, file, _restoreDocState);
        }

        private void ImportIntoLayer(int index, string path)
        {
            // Needs a loaded, named set; Import returns the stored path, or null when the import
            // did not happen.
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string dest = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, false);
            // The import used the shared PDF library, so host state is restored before the result
            // is checked.
            if (_restoreDocState != null) _restoreDocState();
            if (dest == null) return;
            _edit.Layers[index].File = dest;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        private void ImportIntoCover(int coverIndex, string path)
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string dest = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, true);
            if (_restoreDocState != null) _restoreDocState();
            if (dest == null) return;
            _edit.Covers[coverIndex].File = dest;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Picks a PDF, imports it and appends a layer, up to five layers.
        /// </summary>
        private void AddLayer()
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            if (_edit.Layers.Count >= 5) return;
            string path = PickPdf(false, null);
            if (path == null) return;
            string dest = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, false);
            if (_restoreDocState != null) _restoreDocState();
            if (dest == null) return;
            LetterheadPaperLayer l = new LetterheadPaperLayer();
            l.File = dest;
            // The default page choice depends on position: the first layer gets 2 (first page
            // only), the second 3 (page 2 to the end), and any later one 1 (all pages).
            l.PageOpt = _edit.Layers.Count == 0 ? 2
                      : (_edit.Layers.Count == 1 ? 3 : 1);
            _edit.Layers.Add(l);
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Like AddLayer but for covers; function 0 adds a front cover and 1 a back cover, and
        /// there is no limit.
        /// </summary>
        private void AddCover(int function)
        {
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string path = PickPdf(true, null);
            if (path == null) return;
            string dest = LetterheadImport.Import(FindForm(), _dpl, _tempDir, path, true);
            if (_restoreDocState != null) _restoreDocState();
            if (dest == null) return;
            LetterheadCoverItem c = new LetterheadCoverItem();
            c.File = dest;
            c.Function = function;
            _edit.Covers.Add(c);
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// The deleted row's index comes from its handler; the reload renumbers the other rows.
        /// </summary>
        private void RemoveLayer(int index)
        {
            _edit.Layers.RemoveAt(index);
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Swaps the layer with its neighbour, -1 moving it up and +1 down; the stacking order is
        /// the list order.
        /// </summary>
        private void MoveLayer(int index, int delta)
        {
            int j = index + delta;
            if (j < 0 || j >= _edit.Layers.Count) return;
            LetterheadPaperLayer tmp = _edit.Layers[index];
            _edit.Layers[index] = _edit.Layers[j];
            _edit.Layers[j] = tmp;
            SaveAndReload(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Ignored while filling or without a loaded set, so the Leave that follows a reload does
        /// nothing.
        /// </summary>
        private void CommitRename()
        {
            if (_filling || _edit == null || string.IsNullOrEmpty(_loadedName)) return;
            string newName = LetterheadWriter.SafeName(txtName.Text);
            // An empty result after SafeName, or exactly the same name, just restores the text
            // box.
            if (newName.Length == 0 || string.Equals(newName, _loadedName, StringComparison.Ordinal))
            {
                txtName.Text = _loadedName;
                return;
            }
            // A change only in letter case, such as renaming "x" to "X", skips the exists check,
            // which would otherwise find the set itself.
            if (!string.Equals(newName, _loadedName, StringComparison.OrdinalIgnoreCase) && LetterheadWriter.SetNameExists(newName))
            {
                _melder.Waarschuw(T("lh_mgr_nameexists", "Er bestaat al een set met deze naam."));
                txtName.Text = _loadedName;
                return;
            }
            _edit.Name = newName;
            // SaveSet gets the new data and the old name, then the list is rebuilt and the renamed
            // set selected.
            LetterheadWriter.SaveSet(_edit, _loadedName);
            _loadedName = newName;
            RefreshList(newName);
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Asks for a name, cleans it with SafeName, refuses existing names, then saves an empty
        /// set and selects it.
        /// </summary>
        private void NewSet()
        {
            string naam = NameDialog.Ask(FindForm(),
                T("lh_mgr_new_title", "Nieuwe set"), T("lh_mgr_new_text", "Naam van de set (bv. je bedrijfsnaam of afdeling):"));
            if (string.IsNullOrEmpty(naam)) return;
            naam = LetterheadWriter.SafeName(naam);
            if (naam.Length == 0) return;
            if (LetterheadWriter.SetNameExists(naam))
            {
                _melder.Waarschuw(T("lh_mgr_nameexists", "Er bestaat al een set met deze naam."));
                return;
            }
            LetterheadSetEdit ed = new LetterheadSetEdit();
            ed.Name = naam;
            LetterheadWriter.SaveSet(ed, "");
            RefreshList(naam);
            // Set after RefreshList, because loading clears lblMsg.
            lblMsg.Text = T("lh_mgr_new_hint", "Set aangemaakt — voeg nu lagen toe.");
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>Een kopie van een set onder een nieuwe naam.</summary>
        private static LetterheadSetEdit KopieVan(LetterheadSetEdit bron, string naam)
        {
            // New layer and cover objects are created so edits to the copy never change the
            // source; the copy refers to the same PDF files.
            LetterheadSetEdit dest = new LetterheadSetEdit();
            dest.FrontBack = bron.FrontBack;
            dest.WitVlakWeg = bron.WitVlakWeg;
            foreach (LetterheadPaperLayer l in bron.Layers)
                dest.Layers.Add(new LetterheadPaperLayer { File = l.File, PageOpt = l.PageOpt, PageRange = l.PageRange });
            foreach (LetterheadCoverItem c in bron.Covers)
                dest.Covers.Add(new LetterheadCoverItem { File = c.File, Function = c.Function });
            dest.Name = naam;
            return dest;
        }

        private void DuplicateSet()
        {
            // Needs a loaded set; the virtual default is allowed and is first stored as a real
            // set.
            if (_edit == null || string.IsNullOrEmpty(_loadedName)) return;
            if (_virtueel)
            {
                // de virtuele standaard eerst onder een vrije naam als echte set bewaren
                string v = _loadedName; int n = 1;
                // Looks for a free name: first the loaded name itself, then "name 2", "name 3" and
                // so on until SetNameExists is false.
                while (LetterheadWriter.SetNameExists(v)) { n++; v = _loadedName + " " + n; }
                LetterheadWriter.SaveSet(KopieVan(_edit, v), "");
            }
            string naam = _loadedName, nieuw;
            // Naamkopie.Volgende chooses the copy name, checking candidates through SafeName and
            // SetNameExists; the result is cleaned again before saving.
            nieuw = LetterheadWriter.SafeName(ObneVio.Naamkopie.Volgende(naam, n => LetterheadWriter.SetNameExists(LetterheadWriter.SafeName(n))));
            LetterheadWriter.SaveSet(KopieVan(_edit, nieuw), "");
            // SetBeveiliging.Kopieer is called with the old and the new set name after the copy is
            // saved.
            ObneVio.SetBeveiliging.Kopieer(naam, nieuw);
            RefreshList(nieuw);
            _melder.Toon(T("lh_mgr_saved", "Opgeslagen"));
        }

        /// <summary>
        /// Asks for confirmation and adds an extra warning for a managed set, which will come back
        /// from the organisation's folder.
        /// </summary>
        private void DeleteSet()
        {
            if (string.IsNullOrEmpty(_loadedName)) return;
            string vraag = T("lh_mgr_del_confirm", "Set \"{0}\" verwijderen? De PDF-bestanden in de bibliotheek blijven bestaan.");
            if (ObneVio.Setpakket.IsBeheerd(
                    ObneVio.Setpakket.Plek.Hier(), _loadedName))
                vraag += Environment.NewLine + Environment.NewLine + T("lh_mgr_del_beheerd",
                    "Let op: deze set staat in de bedrijfsmap en komt terug zolang hij daar staat.");
            if (MessageBox.Show(FindForm(), string.Format(vraag, _loadedName), "Evriza PDF Creator",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The name is kept because RefreshList(null) replaces _loadedName with the first
            // entry.
            string weg = _loadedName;
            LetterheadWriter.DeleteSet(_loadedName);
            // LetterheadDemoSet.MarkeerOpgeruimd is given the deleted name.
            LetterheadDemoSet.MarkeerOpgeruimd(weg);
            RefreshList(null);
            _melder.Toon(string.Format(T("MELD_VERWIJDERD", "\"{0}\" verwijderd"), weg));
        }

        // ---- delen/importeren ----------------------------------------

        private static string GetSetbestand(DragEventArgs e)
        {
            // Same as GetPdf but for set files; only the first dropped file counts, and the
            // extension test ignores case.
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files == null || files.Length == 0) return null;
            if (!files[0].EndsWith(".fabset", StringComparison.OrdinalIgnoreCase)) return null;
            return files[0];
        }

        private void ShareSets()
        {
            // The same default transfer as in RefreshList runs first, with errors ignored.
            try { LetterheadWriter.ZetStandaardOver(); } catch { }
            string melding = Setdelen.Delen(FindForm(), _loadedName);
            // A non-null message from Delen means something happened, so the list is refreshed and
            // the message shown.
            if (melding != null) { RefreshList(_loadedName); _melder.Toon(melding); }
        }

        private void PickAndImport()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                // The file filter only lists set files; the dialog starts in the user's Documents
                // folder.
                string ext = ".fabset"; dlg.Filter = T("lh_deel_filter", "Briefpapierset") + " (*" + ext + ")|*" + ext;
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                ImporteerBestand(dlg.FileName);
            }
        }

        /// <summary>
        /// Public, so the host can import a set file; the drag-and-drop handler uses it too.
        /// </summary>
        public void ImporteerBestand(string pad)
        {
            string melding, waarschuwing;
            string terug = Setdelen.Inlezen(FindForm(), pad, out melding, out waarschuwing);
            // A null message means nothing was imported, and nothing changes.
            if (melding == null) return;
            ErIsBewaard = true;
            // Selects the set named by Inlezen, or keeps the current one when it returns null.
            RefreshList(terug ?? _loadedName);
            if (waarschuwing != null)
            {
                // With a warning, the short message shows in warning style and the full warning in
                // a message box.
                _melder.Waarschuw(melding);
                MessageBox.Show(FindForm(), waarschuwing, "Evriza PDF Creator",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else _melder.Toon(melding);
        }

        // ---- werken met de standaard (virtueel) ---------------------

        /// <summary>De virtuele standaard wordt pas echt gemaakt als je hem
        /// daadwerkelijk gebruikt. Geeft terug dat het gelukt is.</summary>
        private bool MaakVirtueelEcht()
        {
            // Returns true at once for a set that is already real; returns false without a name or
            // working copy, or when storing fails, leaving the set virtual.
            if (!_virtueel) return true;
            if (string.IsNullOrEmpty(_loadedName) || _edit == null) return false;
            // The virtual default may have no name of its own yet, so it takes the shown name.
            if (string.IsNullOrEmpty(_edit.Name)) _edit.Name = _loadedName;
            try
            {
                LetterheadWriter.MaakStandaardEcht(_loadedName);
                LetterheadWriter.SaveSet(_edit, _loadedName);
            }
            catch (Exception) { return false; }
            _virtueel = false;
            ErIsBewaard = true;
            // The set is now real, so renaming and deleting are enabled without a full reload.
            btnDel.Enabled = btnRename.Enabled = txtName.Enabled = true;
            lblMsg.Text = ""; return true;
        }

        // ---- opslaan en herladen -------------------------------------

        private void SaveAndReload(string message)
        {
            // The first change to the virtual default turns it into a real set before saving.
            if (_virtueel && !string.IsNullOrEmpty(_loadedName))
            {
                if (string.IsNullOrEmpty(_edit.Name)) _edit.Name = _loadedName;
                LetterheadWriter.MaakStandaardEcht(_loadedName);
                _virtueel = false;
            }
            ErIsBewaard = true;
            // Reports a saved event through AanbodOphalen.Gebeurtenis; errors there never stop the
            // save.
            try { ObneVio.AanbodOphalen.Gebeurtenis("briefpapier-instellen", "opgeslagen"); }
            catch { }
            // Saved under the old name, so a changed _edit.Name acts as a rename.
            LetterheadWriter.SaveSet(_edit, _loadedName);
            string newName = LetterheadWriter.SafeName(_edit.Name);
            _loadedName = newName;
            // The reload rebuilds every row, so the rows always match the stored set and their
            // captured indices stay valid.
            LoadSet(newName);
            _melder.Toon(message);
        }

        /// <summary>Knopteksten op één regel houden: het lettertype wordt verkleind
        /// zolang de tekst niet in de knop past.</summary>
        public void AfterUiScale()
        {
            // Shrinks the font of each listed button until its text fits on one line; meant to run
            // after the UI has been scaled.
            foreach (Button b in new[] { btnClose, btnNew, btnRename, btnDup, btnDel,
                                          btnShare, btnImport,
                                          btnAddLayer, btnAddFront, btnAddBack })
                FitButtonFont(b);
        }

        /// <summary>
        /// Example: a 9.75 pt text that is too wide tries 9.25, 8.75 and so on, at most six steps
        /// and never below 6 pt, and stops at the first size that fits.
        /// </summary>
        private static void FitButtonFont(Button b)
        {
            if (b == null || string.IsNullOrEmpty(b.Text)) return;
            // 8 pixels of the button width are left as padding.
            int breed = b.Width - 8;
            if (breed <= 0) return;
            Font f = b.Font;
            for (int i = 0; i < 6; i++)
            {
                if (TextRenderer.MeasureText(b.Text, f).Width <= breed) break;
                float klein = f.Size - 0.5f;
                if (klein < 6) break;
                f = new Font(f.FontFamily, klein, f.Style);
            }
            // The font is only assigned when a smaller one was made.
            if (!ReferenceEquals(f, b.Font)) b.Font = f;
        }

        // ---- dialogen ------------------------------------------------

        private sealed class NameDialog : Form
        {
            /// <summary>
            /// Small modal dialog that asks for one line of text.
            /// </summary>
            private readonly TextBox _txt = new TextBox();
            /// <summary>
            /// Returns the typed text on OK and null on cancel or close; the dialog is disposed
            /// either way.
            /// </summary>
            public static string Ask(IWin32Window owner, string title, string prompt)
            {
                using (NameDialog d = new NameDialog(title, prompt)) return d.ShowDialog(owner) == DialogResult.OK ? d._txt.Text : null;
            }
            /// <summary>
            /// Enter presses OK and Escape presses Cancel through AcceptButton and CancelButton.
            /// </summary>
            private NameDialog(string title, string prompt)
            {
                Text = title;
                FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(340, 120);
                Label l = new Label(); l.Text = prompt; l.SetBounds(12, 10, 316, 34);
                _txt.SetBounds(12, 48, 316, 21);
                Button ok = new Button(); ok.Text = LetterheadManagerControl.T("KNOP_OPSLAAN", "Opslaan"); ok.SetBounds(160, 82, 80, 26); ok.DialogResult = DialogResult.OK;
                Button cancel = new Button(); string vc = Lang.Get("lh_cancel"); cancel.Text = string.IsNullOrEmpty(vc) ? "Annuleren" : vc; cancel.SetBounds(248, 82, 80, 26); cancel.DialogResult = DialogResult.Cancel;
                Controls.AddRange(new Control[] { l, _txt, ok, cancel });
                AcceptButton = ok; CancelButton = cancel;
            }
        }
    }
}
