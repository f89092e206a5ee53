/*
 * Shows the PDFs listed by LetterheadStore.LibraryFiles as a large-icon list with first-page
 * thumbnails, and returns the path the user accepts, or null. Choose creates the dialog and calls
 * Fill with the current path so it is preselected. It then shows the dialog modally and afterwards
 * calls restoreDocState, because Thumb loads and removes documents in the shared PDF library
 * object and changes its selected document. Fill keeps three collections in step (list items,
 * image list and _files). Adding and deleting go through LetterheadImport, LetterheadWriter and
 * LetterheadStore, and each ends with a fresh Fill.
 */
using TalbeNia;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>Kies een PDF uit de eigen bibliotheek — met miniatuur, zodat je ziet wat je pakt.</summary>
    public sealed class LetterheadLibraryDialog : Form
    {
        /// <summary>
        /// Returns the translation for key, or the given fallback when Lang.Get yields null or an
        /// empty string.
        /// </summary>
        static string T(string key, string fallback)
        {
            string t = Lang.Get(key);
            return string.IsNullOrEmpty(t) ? fallback : t;
        }

        /// <summary>Kies een te gebruiken briefpapier-PDF. Geeft null als er niets is gekozen.</summary>
        public static string Choose(IWin32Window owner, DebenuPDFLibraryDLL1611.PDFLibrary dpl,
                                    string tempDir, bool isCover, string current, Action restoreDocState)
        {
            // Stays null when the user cancels or closes the dialog, and also when any exception
            // is swallowed below.
            string result = null;
            try
            {
                using (LetterheadLibraryDialog d = new LetterheadLibraryDialog(dpl, tempDir, isCover))
                {
                    // Fill runs before ShowDialog so the list, thumbnails and preselection exist
                    // when the form appears; current is matched case-insensitively against the
                    // library paths.
                    d.Fill(current);
                    // _chosen is only set by Accept, which is also the only place that sets
                    // DialogResult.OK.
                    if (d.ShowDialog(owner) == DialogResult.OK) result = d._chosen;
                }
            }
            catch { }
            // Runs after the dialog is disposed, even when an exception was swallowed, so the
            // caller can reselect its own document in the PDF library object.
            if (restoreDocState != null) restoreDocState();
            return result;
        }

        readonly ListView _lv = new ListView();
        readonly ImageList _icons = new ImageList();
        readonly Label _lblIntro = new Label();
        readonly Label _lblDetail = new Label();
        readonly Button _btnAdd = new Button();
        readonly Button _btnZoom = new Button();
        readonly Button _btnDelete = new Button();
        readonly Button _btnOk = new Button();
        readonly Button _btnCancel = new Button();

        readonly DebenuPDFLibraryDLL1611.PDFLibrary _dpl;
        readonly string _tempDir;
        readonly bool _isCover;
        /// <summary>
        /// Holds the full paths in the same order as the list items and the icons in _icons.
        /// </summary>
        readonly List<string> _files = new List<string>();
        string _chosen;

        LetterheadLibraryDialog(DebenuPDFLibraryDLL1611.PDFLibrary dpl, string tempDir, bool isCover)
        {
            _dpl = dpl;
            _tempDir = tempDir;
            _isCover = isCover;
            Text = T("lh_lib_title", "Briefpapier-bibliotheek");
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(640, 470);
            MinimumSize = new Size(520, 380);
            BackColor = Color.White;

            _lblIntro.SetBounds(12, 10, 616, 32);
            _lblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblIntro.ForeColor = Color.FromArgb(70, 70, 70);
            _lblIntro.Text = T("lh_lib_intro", "Dit zijn de PDF-bestanden die Evriza kent. Ze gaan mee als je je instellingen exporteert, zodat een collega dezelfde sets kan importeren.");

            // Thumb builds bitmaps of exactly this size, so the thumbnail layout follows this
            // value.
            _icons.ImageSize = new Size(58, 78);
            _icons.ColorDepth = ColorDepth.Depth32Bit;
            _lv.SetBounds(12, 48, 616, 330);
            _lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lv.View = View.LargeIcon;
            _lv.LargeImageList = _icons;
            _lv.MultiSelect = false;
            _lv.HideSelection = false;
            _lv.BorderStyle = BorderStyle.FixedSingle;
            // Any selection change refreshes the detail line and the enabled state of the buttons;
            // a double-click or Enter on the list both accept.
            _lv.SelectedIndexChanged += delegate { ShowDetail(); };
            _lv.DoubleClick += delegate { Accept(); };
            _lv.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) Accept();
            };

            _lblDetail.SetBounds(12, 384, 616, 16);
            _lblDetail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblDetail.AutoEllipsis = true;
            _lblDetail.ForeColor = Color.FromArgb(110, 110, 110);

            _btnAdd.Text = T("lh_lib_add", "Bestand toevoegen…");
            _btnAdd.SetBounds(12, 408, 170, 28);
            _btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnAdd.Click += delegate { AddFromDisk(); };

            _btnZoom.Text = T("lh_lib_zoom", "Groter tonen");
            _btnZoom.Image = LetterheadPreviewDialog.MagnifierIcon(14);
            _btnZoom.TextImageRelation = TextImageRelation.ImageBeforeText;
            _btnZoom.SetBounds(190, 408, 130, 28);
            _btnZoom.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnZoom.Click += delegate { ZoomSelected(); };

            const int btnW = 95;
            _btnDelete.Text = T("lh_lib_delete", "Verwijderen");
            _btnDelete.SetBounds(328, 408, btnW, 28);
            _btnDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnDelete.Click += delegate { DeleteSelected(); };

            _btnOk.Text = T("lh_lib_use", "Gebruiken");
            _btnOk.SetBounds(430, 408, btnW, 28);
            _btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnOk.Click += delegate { Accept(); };

            _btnCancel.Text = T("lh_cancel", "Annuleren");
            _btnCancel.SetBounds(533, 408, btnW, 28);
            _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Closes the modal dialog with Cancel without going through Accept, so _chosen stays
            // null.
            _btnCancel.DialogResult = DialogResult.Cancel;

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
            Controls.AddRange(new Control[] { _lblIntro, _lv, _lblDetail, _btnAdd, _btnZoom,
                _btnDelete, _btnOk, _btnCancel });
        }

        /// <summary>Vul de lijst. <paramref name="select"/> is de pad dat voorgeselecteerd wordt.</summary>
        void Fill(string select)
        {
            Cursor = Cursors.WaitCursor;
            _lv.BeginUpdate();
            try
            {
                // All three collections are cleared together, so that index i means the same file
                // in each of them after the rebuild.
                _lv.Items.Clear();
                _icons.Images.Clear();
                _files.Clear();
                _files.AddRange(LetterheadStore.LibraryFiles());

                // De lijst en de miniaturen moeten samen werken: item i hoort bij icoon i.
                for (int i = 0; i < _files.Count; i++)
                {
                    string file = _files[i];
                    _icons.Images.Add(Thumb(file));
                    // The second argument is the image index, and it matches because icon i was
                    // added just before.
                    ListViewItem it = new ListViewItem(Path.GetFileName(file), i);
                    it.Tag = file;
                    it.ToolTipText = file;
                    _lv.Items.Add(it);
                    // An empty or null select preselects nothing, which is how Fill(null) after a
                    // delete leaves the list unselected.
                    if (!string.IsNullOrEmpty(select) &&
                        string.Equals(file, select, StringComparison.OrdinalIgnoreCase))
                    {
                        it.Selected = true;
                        it.EnsureVisible();
                    }
                }
                _lv.ShowItemToolTips = true;
            }
            finally
            {
                // In finally, so the list repaints and the cursor resets even when LibraryFiles or
                // a thumbnail throws.
                _lv.EndUpdate();
                Cursor = Cursors.Default;
            }

            // With an empty library the detail line shows a hint instead of a path, and the
            // buttons below end up disabled.
            if (_files.Count == 0)
                _lblDetail.Text = T("lh_lib_empty", "De bibliotheek is nog leeg — voeg je eerste briefpapier-PDF toe.");
            else ShowDetail();
            // Repeats what ShowDetail sets, so the buttons are also correct for an empty library,
            // where ShowDetail is not called.
            _btnOk.Enabled = _lv.SelectedItems.Count > 0;
            _btnZoom.Enabled = _lv.SelectedItems.Count > 0;
            _btnDelete.Enabled = _lv.SelectedItems.Count > 0;
        }

        /// <summary>Eerste pagina teruggebracht tot een miniatuur. Op een mislukking een leeg vakje.</summary>
        Image Thumb(string file)
        {
            // Example of the scaling below: a 112×152 render gives k = min(56/112, 76/152) = 0.5,
            // so it is drawn at 56×76 with offset (1,1), leaving a 1-pixel margin for the border.
            int w = _icons.ImageSize.Width, h = _icons.ImageSize.Height;
            Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Image thumb = null;
                try
                {
                    // LoadFromFile is checked against 1, and the id of the loaded document is then
                    // read through SelectedDocument.
                    if (_dpl != null && _dpl.LoadFromFile(file, "") == 1)
                    {
                        int docId = _dpl.SelectedDocument();
                        thumb = LetterheadImport.RenderPage(_dpl, docId, 1, _tempDir, 24);
                        // The document is selected and removed again so the library object does
                        // not keep one document per thumbnail; errors here are ignored.
                        try { _dpl.SelectDocument(docId); _dpl.RemoveDocument(docId); } catch { }
                    }
                }
                catch { }
                // When loading or rendering failed, thumb is null and the icon stays a white box
                // with only the border.
                if (thumb != null)
                {
                    using (thumb)
                    {
                        float k = Math.Min((w - 2f) / thumb.Width, (h - 2f) / thumb.Height);
                        int tw = (int)(thumb.Width * k), th = (int)(thumb.Height * k);
                        g.DrawImage(thumb, (w - tw) / 2, (h - th) / 2, tw, th);
                    }
                }
                // The rectangle runs to w-1 and h-1 so the grey 1-pixel border lies fully inside
                // the bitmap.
                using (Pen p = new Pen(Color.FromArgb(190, 190, 190)))
                    g.DrawRectangle(p, 0, 0, w - 1, h - 1);
            }
            return bmp;
        }

        /// <summary>Verwijder een set PDF uit de bibliotheek — en van de schijf, als het in onze map stond.</summary>
        void DeleteSelected()
        {
            string file = Selected();
            if (file == null) return;
            string name = Path.GetFileName(file);

            // Een bestand dat nog door een set gebruikt wordt, blijft staan.
            List<string> used = LetterheadStore.SetsDieGebruiken(file);
            // A file that any set still uses is refused with a message that lists those sets, and
            // nothing is removed.
            if (used.Count > 0)
            {
                MessageBox.Show(this, string.Format(T("lh_lib_delete_inuse",
                        "\"{0}\" wordt gebruikt door: {1}. Kies in die set eerst een ander vel; daarna kun je het hier verwijderen."),
                        name, string.Join(", ", used.ToArray())),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(this, string.Format(T("lh_lib_delete_confirm",
                        "\"{0}\" uit de bibliotheek verwijderen?"), name),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The file leaves the library list before anything is deleted on disk, so a failed
            // File.Delete below still leaves the entry removed.
            LetterheadWriter.RemoveLibraryFile(file);

            // Alleen het bestand in onze eigen map wissen; een PDF buiten onze map
            // is niet van ons om te slopen.
            if (LetterheadStore.IsInLibraryFolder(file))
            {
                try { File.Delete(file); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, string.Format(T("lh_lib_delete_fail",
                            "Het bestand kon niet worden gewist: {0}"), ex.Message),
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            // Rebuilds the list with nothing selected, which disables Use, Zoom and Delete until
            // the user picks again.
            Fill(null);
        }

        string Selected()
        {
            // The item Tag holds the full path set in Fill.
            return _lv.SelectedItems.Count > 0 ? (string)_lv.SelectedItems[0].Tag : null;
        }

        void ShowDetail()
        {
            string file = Selected();
            // All three actions need a selection, so they share one enabled flag.
            _btnOk.Enabled = _btnZoom.Enabled = _btnDelete.Enabled = (file != null);
            if (file == null) { _lblDetail.Text = ""; return; }
            long size = 0;
            // If the file cannot be read, the size stays 0 and shows as "0 KB".
            try { size = new FileInfo(file).Length; } catch { }
            // Examples: 1,572,864 bytes gives "1.5 MB" and 512,000 bytes gives "500 KB"; the
            // number format uses the current culture's decimal separator.
            string detail = file + "   (" + (size >= 1024 * 1024 ? (size / 1048576.0).ToString("0.0") + " MB" : (size / 1024.0).ToString("0") + " KB") + ")";
            if (!LetterheadStore.IsInLibraryFolder(file))
                detail += "   " + T("lh_lib_outside", "· staat buiten de Evriza-map");
            _lblDetail.Text = detail;
        }

        void ZoomSelected()
        {
            string file = Selected();
            if (file != null)
                LetterheadPreviewDialog.ShowFor(this, _dpl, _tempDir, file, null);
        }

        void AddFromDisk()
        {
            string src;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "PDF|*.pdf";
                ofd.Title = T("lh_mgr_pick", "Kies een PDF-bestand");
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                src = ofd.FileName;
            }
            // Import returns the path to register, or null when nothing was added, in which case
            // the list is left as it was.
            string added = LetterheadImport.Import(this, _dpl, _tempDir, src, _isCover);
            if (added == null) return;
            // The returned path is registered in the library and then preselected by the Fill call
            // that follows.
            LetterheadWriter.EnsureLibraryFile(added);
            Fill(added);
        }

        void Accept()
        {
            string file = Selected();
            if (file == null) return;
            _chosen = file;
            // Setting OK before Close is what makes ShowDialog in Choose return OK, so that
            // _chosen is used.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
