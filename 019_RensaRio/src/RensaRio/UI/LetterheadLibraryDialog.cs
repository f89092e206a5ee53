/*
 * A modal WinForms dialog that lists the PDF files from LetterheadStore.LibraryFiles as
 * thumbnails. In it the user can pick a file, add one from disk, preview, shrink or delete files,
 * run a library refresh and set or clear a per-PC folder setting. Callers use Choose or Beheren:
 * each builds the form, calls Fill to populate it and shows it modally, and Choose returns _chosen
 * only when Accept closed the dialog with OK. Fill rebuilds _files, the icon list and the ListView
 * together, and every action that changes the library calls Fill again. The shared PDFLibrary in
 * _dpl briefly loads each file and then removes that document again, and Choose calls the caller's
 * restore callback afterwards.
 */
using DebenuPDFLibraryDLL1611;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio {

    /// <summary>
    /// Bibliotheek-venster: eerder gebruikt briefpapier terugkiezen / delen.
    /// </summary>
    public sealed class LetterheadLibraryDialog : Form {

        /// <summary>
        /// May be null; Thumb and PaginaTelling then skip loading the PDF and fall back to one
        /// page.
        /// </summary>
        private readonly PDFLibrary _dpl;
        private readonly string _tempDir;
        /// <summary>
        /// When true, multi-page files are accepted as they are and no page hint is shown. It is
        /// also passed on to LetterheadImport.Import.
        /// </summary>
        private readonly bool _isCover;

        /// <summary>
        /// Set only by Accept, right before the dialog closes with OK; Choose reads it after
        /// ShowDialog returns.
        /// </summary>
        private string _chosen;
        /// <summary>
        /// Set only by Beheren. It turns double-click and Return into preview, makes Accept do
        /// nothing and hides the page hint.
        /// </summary>
        private bool _alleenBeheren;

        private readonly ListView _lv = new ListView();
        private readonly ImageList _icons = new ImageList();
        private readonly Label _lblIntro = new Label();
        private readonly Label _lblDetail = new Label();
        private readonly Button _btnAdd = new Button();
        private readonly Button _btnZoom = new Button();
        private readonly Button _btnDelete = new Button();
        private readonly Button _btnRefresh = new Button();
        private readonly Button _btnShrink = new Button();
        private readonly Button _btnOk = new Button();
        private readonly Button _btnCancel = new Button();
        private readonly Button _btnBedrijfsmap = new Button();
        private readonly Label _lblBedrijfsmap = new Label();
        /// <summary>
        /// Same order as the ListView items and the icon indices; Fill clears and rebuilds it.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        /// <summary>
        /// Page count per path with case-insensitive keys, filled by Fill and read by ShowDetail.
        /// Fill overwrites the entries for the files it lists but never clears the dictionary.
        /// </summary>
        private readonly Dictionary<string, int> _paginas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the Lang.Get text when it is non-empty and otherwise the Dutch fallback, so every
        /// label still shows when a key has no translation.
        /// </summary>
        private static string T(string key, string fallback) {
            string s = Lang.Get(key);
            return string.IsNullOrEmpty(s) ? fallback : s;
        }

        /// <summary>
        /// Only builds and lays out the controls; the list stays empty until Choose or Beheren
        /// calls Fill. Positions are fixed pixels for a 720x520 client area with
        /// AutoScaleMode.None, and the anchors keep controls attached to their edges when the
        /// window is resized.
        /// </summary>
        private LetterheadLibraryDialog(PDFLibrary dpl, string tempDir, bool isCover) {
            _dpl = dpl;
            _tempDir = tempDir;
            _isCover = isCover;

            Text = T("lh_lib_title", "Briefpapier-bibliotheek");
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(600, 420);
            BackColor = Color.White;

            _lblIntro.SetBounds(12, 10, 696, 32);
            _lblIntro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _lblIntro.ForeColor = Color.FromArgb(70, 70, 70);
            _lblIntro.Text = T("lh_lib_intro",
                "Dit zijn de PDF-bestanden die Evriza kent. Ze gaan mee als je je instellingen exporteert, zodat een collega dezelfde sets kan importeren.");

            _icons.ImageSize = new Size(58, 78);
            _icons.ColorDepth = ColorDepth.Depth32Bit;

            _lv.SetBounds(12, 48, 696, 340);
            _lv.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lv.View = View.LargeIcon;
            _lv.LargeImageList = _icons;
            _lv.MultiSelect = true;
            _lv.HideSelection = false;
            _lv.BorderStyle = BorderStyle.FixedSingle;
            _lv.SelectedIndexChanged += (s, e) => ShowDetail();
            // In manage-only mode a double-click opens the preview; otherwise it accepts the
            // selection, the same as the Return branch below.
            _lv.DoubleClick += (s, e) => { if (_alleenBeheren) ZoomSelected(); else Accept(); };
            _lv.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { if (_alleenBeheren) ZoomSelected(); else Accept(); }
                else if (e.KeyCode == Keys.Delete) { e.Handled = true; DeleteSelected(); }
                else if (e.KeyCode == Keys.A && e.Control) {
                    // Ctrl+A selects every item. BeginUpdate/EndUpdate batch the redraw, and
                    // Handled stops the key from being processed further.
                    e.Handled = true;
                    _lv.BeginUpdate();
                    foreach (ListViewItem it in _lv.Items) it.Selected = true;
                    _lv.EndUpdate();
                }
            };

            _lblDetail.SetBounds(12, 394, 696, 32);
            _lblDetail.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblDetail.AutoEllipsis = true;
            _lblDetail.ForeColor = Color.FromArgb(110, 110, 110);

            _btnAdd.Text = T("lh_lib_add", "Bestand toevoegen…");
            _btnAdd.SetBounds(12, 432, 165, 28);
            _btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnAdd.Click += (s, e) => AddFromDisk();

            // Vergrootglas-icoon vóór de tekst
            _btnZoom.Text = T("lh_lib_zoom", "Groter tonen");
            _btnZoom.Image = LetterheadPreviewDialog.MagnifierIcon(14);
            _btnZoom.TextImageRelation = TextImageRelation.ImageBeforeText;
            _btnZoom.SetBounds(185, 432, 130, 28);
            _btnZoom.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnZoom.Click += (s, e) => ZoomSelected();

            _btnDelete.Text = T("lh_lib_delete", "Verwijderen");
            _btnDelete.SetBounds(614, 432, 94, 28);
            _btnDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnDelete.Click += (s, e) => DeleteSelected();
            new ToolTip().SetToolTip(_btnDelete,
                T("LH_LIB_DELETE_TIP", "Meer bestanden tegelijk: kies ze met Ctrl of Shift (alles: Ctrl+A) en druk op Delete."));

            _btnRefresh.Text = T("lh_lib_refresh", "Bibliotheek verversen");
            _btnRefresh.SetBounds(323, 432, 165, 28);
            _btnRefresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnRefresh.Click += (s, e) => Refresh_();

            _btnShrink.Text = T("lh_lib_shrink", "Verkleinen");
            _btnShrink.SetBounds(496, 432, 110, 28);
            _btnShrink.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Starts hidden; ShowDetail shows it only for one selected file inside the library
            // folder that is larger than LetterheadImport.SizeLimitBytes.
            _btnShrink.Visible = false;
            _btnShrink.Click += (s, e) => ShrinkSelected();

            _btnOk.Text = T("lh_lib_use", "Gebruiken");
            _btnOk.SetBounds(510, 476, 95, 28);
            _btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnOk.Click += (s, e) => Accept();

            _btnCancel.Text = T("lh_cancel", "Annuleren");
            _btnCancel.SetBounds(613, 476, 95, 28);
            _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Closes the modal dialog with Cancel; as CancelButton it also answers Escape.
            _btnCancel.DialogResult = DialogResult.Cancel;

            _btnBedrijfsmap.Text = T("LH_BEDRIJFSMAP_KNOP", "Bedrijfsmap…");
            _btnBedrijfsmap.SetBounds(12, 476, 130, 28);
            _btnBedrijfsmap.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnBedrijfsmap.Click += (s, e) => KiesBedrijfsmap();
            _lblBedrijfsmap.SetBounds(150, 476, 352, 28);
            _lblBedrijfsmap.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblBedrijfsmap.TextAlign = ContentAlignment.MiddleLeft;
            _lblBedrijfsmap.AutoEllipsis = true;
            _lblBedrijfsmap.ForeColor = Color.FromArgb(110, 110, 110);
            // Fills the folder label before the form is shown; Refresh_ and KiesBedrijfsmap call
            // it again when the setting may have changed.
            ToonBedrijfsmap();

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;

            Controls.AddRange(new Control[] {
                _lblIntro, _lv, _lblDetail, _btnAdd, _btnZoom, _btnDelete,
                _btnRefresh, _btnShrink, _btnOk, _btnCancel,
                _btnBedrijfsmap, _lblBedrijfsmap
            });
        }

        /// <summary>
        /// Rebuilds the whole list from LetterheadStore.LibraryFiles and selects the entry whose
        /// path equals select, ignoring case, then scrolls to it. A null or empty select leaves
        /// nothing selected. Each file is loaded and rendered by Thumb, so the time grows with the
        /// number of files, and the wait cursor stays up meanwhile.
        /// </summary>
        private void Fill(string select) {
            Cursor = Cursors.WaitCursor;
            _lv.BeginUpdate();
            try {
                _lv.Items.Clear();
                // Icons are cleared together with the items because ListViewItem(naam, i) below
                // refers to icon i by position.
                _icons.Images.Clear();
                _files.Clear();

                _files.AddRange(LetterheadStore.LibraryFiles());

                for (int i = 0; i < _files.Count; i++) {
                    string f = _files[i];
                    // Lees may return null; only a non-null result with Nieuw set gets the orange
                    // corner marker in Thumb.
                    ObneVio.BriefpapierBron.Koppeling k =
                        ObneVio.BriefpapierBron.Lees(f);
                    int pag;
                    _icons.Images.Add(Thumb(f, k != null && k.Nieuw, out pag));
                    _paginas[f] = pag;

                    string naam = System.IO.Path.GetFileName(f);
                    // A suffix is added only for multi-page files: a 3-page file reads "name.pdf
                    // (3 pag.)" with the fallback format.
                    if (pag > 1) naam += "  (" + string.Format(T("lh_lib_pages", "{0} pag."), pag) + ")";

                    ListViewItem li = new ListViewItem(naam, i);
                    li.Tag = f;
                    li.ToolTipText = f;
                    _lv.Items.Add(li);

                    if (!string.IsNullOrEmpty(select)
                        && string.Equals(f, select, StringComparison.OrdinalIgnoreCase)) {
                        li.Selected = true;
                        li.EnsureVisible();
                    }
                }

                // Lets the ToolTipText set above (the full path) appear on hover.
                _lv.ShowItemToolTips = true;
            } finally {
                // In finally so the list redraws and the cursor resets even when LibraryFiles or a
                // list call throws.
                _lv.EndUpdate();
                Cursor = Cursors.Default;
            }

            // With an empty library ShowDetail is not called, so the three button lines below are
            // what disable OK, zoom and delete in that case.
            if (_files.Count == 0) _lblDetail.Text = T("lh_lib_empty", "De bibliotheek is nog leeg — voeg je eerste briefpapier-PDF toe.");
            else ShowDetail();

            _btnOk.Enabled = _lv.SelectedItems.Count == 1;
            _btnZoom.Enabled = _lv.SelectedItems.Count == 1;
            _btnDelete.Enabled = _lv.SelectedItems.Count > 0;
        }

        /// <summary>Best-effort miniatuur (1e pagina); valt terug op een neutraal vakje.</summary>
        private Image Thumb(string file, bool nieuw, out int paginas) {
            // Defaults to 1 and is overwritten only when the file really loads.
            paginas = 1;
            // Drawn at the ImageList size (58x78), so every thumbnail has the same size as its
            // slot.
            Bitmap bmp = new Bitmap(_icons.ImageSize.Width, _icons.ImageSize.Height);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.Clear(Color.White);
                Image img = null;
                string waarom;
                // Rendering is attempted only when Beschikbaar reports Toestand.Nu; in any other
                // state the grey placeholder is drawn.
                bool nu = ObneVio.BriefpapierBron.Beschikbaar(file, out waarom)
                          == ObneVio.BriefpapierBron.Toestand.Nu;
                try {
                    // LoadFromFile returns 1 on success and the loaded document becomes the
                    // selected one. After page 1 is rendered the document is selected and removed
                    // again so that loaded documents do not pile up, and a failure while removing
                    // is ignored.
                    if (nu && _dpl != null && _dpl.LoadFromFile(file, "") == 1) {
                        int i = _dpl.SelectedDocument();
                        // Math.Max keeps the count at least 1 even if PageCount returns 0.
                        paginas = Math.Max(1, _dpl.PageCount());
                        img = LetterheadImport.RenderPage(_dpl, i, 1, _tempDir, 24);
                        try { _dpl.SelectDocument(i); _dpl.RemoveDocument(i); } catch { }
                    }
                } catch { }

                if (img != null) {
                    using (img) {
                        // Fits the render into the bitmap with a 1-pixel margin per side and keeps
                        // the aspect ratio: a 560x760 render gives sc = min(56/560, 76/760) = 0.1,
                        // so 56x76 is drawn at (1,1).
                        float sc = Math.Min((bmp.Width - 2) / (float)img.Width,
                                            (bmp.Height - 2) / (float)img.Height);
                        int w = (int)(img.Width * sc), h = (int)(img.Height * sc);
                        g.DrawImage(img, (bmp.Width - w) / 2, (bmp.Height - h) / 2, w, h);
                    }
                } else {
                    // The Replace turns a literal backslash-n from a translation string into a
                    // real line break.
                    g.Clear(Color.FromArgb(240, 240, 240));
                    using (Font f = new Font(Font.FontFamily, 7))
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(120, 120, 120))) {
                        StringFormat sf = new StringFormat();
                        sf.Alignment = StringAlignment.Center;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(T("lh_lib_unavail", "niet\nbeschikbaar").Replace("\\n", "\n"),
                            f, b, new RectangleF(2, 2, bmp.Width - 4, bmp.Height - 4), sf);
                    }
                }

                // Draws a badge with the page count in the bottom-right corner, 3 px from the
                // edges.
                if (paginas > 1) {
                    // Meerpaginabestanden krijgen een gestapeld label met het aantal
                    // pagina's, zodat zichtbaar blijft dat het bestand meer vellen heeft.
                    string w = paginas.ToString();
                    using (Font f = new Font(Font.FontFamily, 8f, FontStyle.Bold)) {
                        SizeF sz = g.MeasureString(w, f);
                        // The badge is the measured text plus 8 px wide and plus 2 px high. The
                        // two grey copies are offset 2 and 4 px up-right to give a stacked look.
                        int bw = (int)sz.Width + 8, bh = (int)sz.Height + 2;
                        int x0 = bmp.Width - bw - 3, y0 = bmp.Height - bh - 3;
                        using (SolidBrush grijs = new SolidBrush(Color.FromArgb(200, 200, 200))) {
                            g.FillRectangle(grijs, x0 + 4, y0 - 4, bw, bh);
                            g.FillRectangle(grijs, x0 + 2, y0 - 2, bw, bh);
                        }
                        using (SolidBrush b = new SolidBrush(Color.FromArgb(30, 80, 160)))
                            g.FillRectangle(b, x0, y0, bw, bh);
                        g.DrawString(w, f, Brushes.White, x0 + 4, y0 + 1);
                    }
                }

                // Files whose Koppeling has Nieuw set get an orange triangle in the top-right
                // corner, 15 px along each edge.
                if (nieuw) {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(235, 140, 0)))
                        g.FillPolygon(b, new[] {
                            new Point(bmp.Width - 16, 1), new Point(bmp.Width - 1, 1), new Point(bmp.Width - 1, 16) });
                }

                // The border is drawn last so that it lies over the image, the badge and the
                // marker.
                using (Pen p = new Pen(Color.FromArgb(190, 190, 190)))
                    g.DrawRectangle(p, 0, 0, bmp.Width - 1, bmp.Height - 1);
            }
            return bmp;
        }

        /// <summary>
        /// Splits the selected files into vrij, not used by any set except the demo set, and
        /// geblokkeerd, still used by another set. If none are free it only explains why. Otherwise
        /// it asks for confirmation with both lists. On Yes it deletes the demo set first if it
        /// used a free file, then unregisters each free file and deletes it from disk when it is in
        /// the library folder. Finally it refills the list and reports failures.
        /// </summary>
        private void DeleteSelected() {
            List<string> files = SelectedAll();
            if (files.Count == 0) return;

            string demoSet = LetterheadDemoSet.BestaandeSetNaam();

            // Eerst scheiden wat vrij te verwijderen is en wat een set nog gebruikt.
            List<string> vrij = new List<string>();
            List<string> geblokkeerd = new List<string>();
            string eersteNaam = null, eersteSetten = null;
            bool incDemo = false;
            foreach (string f in files) {
                List<string> sets = LetterheadStore.SetsDieGebruiken(f);
                // de demoset gaat bij verwijderen mee weg (zie hieronder) — telt
                // dus hier niet mee als reden om te stoppen
                bool metDemoSet = sets.RemoveAll(n => demoSet.Length > 0
                    && string.Equals(n, demoSet, StringComparison.OrdinalIgnoreCase)) > 0;
                if (sets.Count > 0) {
                    string sOp = string.Join(", ", sets.ToArray());
                    // Only the first blocked file's name and sets are kept; they feed the message
                    // for the single-blocked case.
                    if (eersteNaam == null) { eersteNaam = System.IO.Path.GetFileName(f); eersteSetten = sOp; }
                    geblokkeerd.Add(System.IO.Path.GetFileName(f) + " (" + sOp + ")");
                } else {
                    vrij.Add(f);
                    // incDemo is raised only by files that will really be deleted, so a demo set
                    // that uses only blocked files is kept.
                    incDemo |= metDemoSet;
                }
            }

            // Every selected file is blocked, so nothing is deleted. One file gets a message
            // naming its sets; several get a bullet list through Opsomming.
            if (vrij.Count == 0) {
                string uitleg = geblokkeerd.Count == 1
                    ? string.Format(
                        T("lh_lib_delete_inuse",
                          "\"{0}\" wordt gebruikt door: {1}. Kies in die set eerst een ander vel; daarna kun je het hier verwijderen."),
                        eersteNaam, eersteSetten)
                    : T("LH_LIB_DELETE_BLIJFT", "Deze blijven staan, want een set gebruikt ze:")
                        + "\n" + Opsomming(geblokkeerd);
                MessageBox.Show(this, uitleg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            StringBuilder sb = new StringBuilder();
            if (vrij.Count == 1)
                sb.Append(string.Format(
                    T("lh_lib_delete_confirm", "\"{0}\" uit de bibliotheek verwijderen?"),
                    System.IO.Path.GetFileName(vrij[0])));
            else {
                List<string> namen = new List<string>();
                foreach (string f in vrij) namen.Add(System.IO.Path.GetFileName(f));
                sb.Append(string.Format(
                    T("LH_LIB_DELETE_CONFIRM_N", "{0} bestanden uit de bibliotheek verwijderen?"),
                    vrij.Count))
                    .Append("\n").Append(Opsomming(namen));
            }
            // Tells the user that the demo set will be removed along with the files.
            if (incDemo) sb.Append("\n\n").Append(string.Format(
                T("LH_LIB_DELETE_DEMO",
                  "De demoset \"{0}\" gebruikt ze en gaat mee weg. Terughalen kan met Uitleg en demoset > Maak de demoset."),
                demoSet));
            // Blocked files are listed in the confirmation too, so the user sees which ones will
            // stay.
            if (geblokkeerd.Count > 0) sb.Append("\n\n")
                .Append(T("LH_LIB_DELETE_BLIJFT", "Deze blijven staan, want een set gebruikt ze:"))
                .Append("\n").Append(Opsomming(geblokkeerd));

            if (MessageBox.Show(this, sb.ToString(), Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The demo set is deleted and marked through MarkeerOpgeruimd before any file is
            // removed.
            if (incDemo) {
                LetterheadWriter.DeleteSet(demoSet);
                LetterheadDemoSet.MarkeerOpgeruimd(demoSet);
            }

            List<string> mislukt = new List<string>();
            foreach (string f in vrij) {
                // Every free file is unregistered from the library, but only files inside the
                // library folder are deleted from disk. A failed delete is recorded and the loop
                // goes on with the next file.
                LetterheadWriter.RemoveLibraryFile(f);
                // Alleen bestanden in de bibliotheekmap zelf worden gewist.
                if (LetterheadStore.IsInLibraryFolder(f)) {
                    try { System.IO.File.Delete(f); }
                    catch (Exception ex) { mislukt.Add(System.IO.Path.GetFileName(f) + ": " + ex.Message); }
                }
            }

            // Fill(null) rebuilds the list with no selection; its detail text is then replaced
            // below when something was removed.
            Fill(null);
            if (mislukt.Count > 0) {
                MessageBox.Show(this,
                    string.Format(T("lh_lib_delete_fail", "Het bestand kon niet worden gewist: {0}"),
                        "\n" + Opsomming(mislukt)),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // weg counts the files really deleted: with 3 free files and 1 failure the label reads
            // "2 bestanden verwijderd". No label is set when weg is 0 or the library is now empty,
            // where Fill already shows the empty-library text.
            int weg = vrij.Count - mislukt.Count;
            if (weg > 0 && _files.Count > 0) {
                _lblDetail.Text = vrij.Count == 1
                    ? string.Format(T("MELD_VERWIJDERD", "\"{0}\" verwijderd"),
                        System.IO.Path.GetFileName(vrij[0]))
                    : string.Format(T("LH_LIB_DELETED_N", "{0} bestanden verwijderd"), weg);
            }
        }

        /// <summary>Bestandsnamen als losse regels, en onderaan "…" als het er te veel zijn.</summary>
        private static string Opsomming(List<string> regels) {
            // At most 12 bullet lines, then one "…" line: 15 names give 12 bullets plus the
            // ellipsis. The trailing newline is trimmed, and an empty list gives an empty string.
            StringBuilder sb = new StringBuilder();
            int max = 12;
            for (int i = 0; i < regels.Count && i < max; i++)
                sb.Append("  • ").Append(regels[i]).Append('\n');
            if (regels.Count > max)
                sb.Append("  • …").Append('\n');
            return sb.ToString().TrimEnd('\n');
        }

        private List<string> SelectedAll() {
            List<string> r = new List<string>();
            // Paths in the order of SelectedItems, taken from each item's Tag as set by Fill.
            foreach (ListViewItem li in _lv.SelectedItems) r.Add((string)li.Tag);
            return r;
        }

        private string Selected() {
            // Path of the first selected item, or null when nothing is selected; used by every
            // single-file action.
            return _lv.SelectedItems.Count > 0 ? (string)_lv.SelectedItems[0].Tag : null;
        }

        /// <summary>
        /// Runs on every selection change. It first recomputes the buttons and hides shrink, then
        /// writes the detail text: empty for no selection, a count with total size for several
        /// files, or the path, size, hints and status line for one file.
        /// </summary>
        private void ShowDetail() {
            string f = Selected();
            int sel = _lv.SelectedItems.Count;
            _btnOk.Enabled = _btnZoom.Enabled = (sel == 1);
            _btnDelete.Enabled = sel > 0;
            _btnShrink.Visible = false;
            if (f == null) { _lblDetail.Text = ""; return; }

            if (sel > 1) {
                long tot = 0;
                foreach (string p in SelectedAll())
                    try { tot += new System.IO.FileInfo(p).Length; } catch { }
                _lblDetail.Text = string.Format(
                    T("LH_LIB_SELECTED_N", "{0} bestanden gekozen ({1})"), sel, LetterheadImport.Fmt(tot));
                return;
            }

            long len = 0;
            try { len = new System.IO.FileInfo(f).Length; } catch { }

            StringBuilder sb = new StringBuilder();
            sb.Append(f).Append("   (").Append(LetterheadImport.Fmt(len)).Append(")");
            int pg;
            // The page hint uses the counts Fill cached in _paginas and appears only when picking
            // a non-cover letterhead.
            if (!_isCover && !_alleenBeheren && _paginas.TryGetValue(f, out pg) && pg > 1)
                sb.Append("   ").Append(string.Format(T("lh_lib_pages_hint",
                    "· {0} pagina's — briefpapier is één pagina; bij Gebruiken kies je welke"), pg));
            // Files outside the library folder get only this note; the size check and the shrink
            // button apply to files inside it.
            if (!LetterheadStore.IsInLibraryFolder(f))
                sb.Append("   ").Append(T("lh_lib_outside", "· staat buiten de Evriza-map"));
            else if (len > LetterheadImport.SizeLimitBytes) {
                sb.Append("   ").Append(string.Format(T("lh_lib_toolarge", "· groter dan de richtlijn ({0})"),
                    LetterheadImport.Fmt(LetterheadImport.SizeLimitBytes)));
                _btnShrink.Visible = true;
            }
            sb.AppendLine();
            // Second line: the status text that BriefpapierBron.Status returns for this file.
            sb.Append(ObneVio.BriefpapierBron.Status(f));
            _lblDetail.Text = sb.ToString();
        }

        private void ZoomSelected() {
            string f = Selected();
            // Opens the enlarged preview for the first selected file; nothing happens without a
            // selection.
            if (f != null)
                LetterheadPreviewDialog.ShowFor(this, _dpl, _tempDir, f, null);
        }

        private void ShrinkSelected() {
            string f = Selected();
            if (f == null) return;
            Cursor = Cursors.WaitCursor;
            try {
                // A result of 0 or more means the file was processed, so the list is rebuilt with
                // f selected again. A negative result means nothing changed, and only the detail
                // text is redrawn.
                if (LetterheadImport.Verklein(this, _dpl, _tempDir, f) >= 0L)
                    Fill(f);
                else
                    ShowDetail();   // niets veranderd
            } finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Runs Bibliotheekronde.Draai with the wait cursor, rebuilds the list keeping the first
        /// selected path, updates the folder label and reports the counts. If Draai throws, the
        /// cursor is reset, the exception propagates and the list is not rebuilt.
        /// </summary>
        private void Refresh_() {
            Cursor = Cursors.WaitCursor;
            Bibliotheekronde.Resultaat uit;
            try {
                uit = Bibliotheekronde.Draai(_dpl, _tempDir);
            } finally { Cursor = Cursors.Default; }

            // Selected() is evaluated as the argument before Fill clears the items, so the
            // previous selection survives the rebuild.
            Fill(Selected());
            ToonBedrijfsmap();
            _lblDetail.Text = string.Format(T("LH_LIB_VERVERST",
                    "Verversen klaar: {0} bijgewerkt, {1} nieuw, {2} ongewijzigd, {3} bron nu niet bereikbaar."),
                uit.Bijgewerkt, uit.Nieuw, uit.Ongewijzigd, uit.Onbereikbaar);
            // The extra sentence is added only when Draai reports that sets were taken over.
            if (uit.SetsOvergenomen > 0)
                _lblDetail.Text += " " + string.Format(
                    T("LH_LIB_SETS", "{0} set(s) overgenomen uit de bedrijfsmap."), uit.SetsOvergenomen);
        }

        /// <summary>Wat deze pc met de bedrijfsmap doet.</summary>
        private void ToonBedrijfsmap() {
            // Three cases: no setting; a setting whose LosMap result is empty or not an existing
            // directory, which shows that result or else the raw setting; or an existing folder,
            // labelled as central or per-PC.
            bool centraal;
            string waarde = ObneVio.BriefpapierBron.BedrijfsmapInstelling(out centraal);
            string los = ObneVio.BriefpapierBron.LosMap(waarde);
            string tekst;
            if (waarde.Length == 0)
                tekst = T("LH_BEDRIJFSMAP_GEEN",
                    "Geen bedrijfsmap. Zet het briefpapier van de organisatie in één gedeelde map, dan volgt elke pc vanzelf.");
            else if (los.Length == 0 || !System.IO.Directory.Exists(los))
                tekst = string.Format(T("LH_BEDRIJFSMAP_WEG", "Bedrijfsmap {0} is op deze pc niet gevonden."),
                    los.Length > 0 ? los : waarde);
            else
                tekst = string.Format(
                    centraal ? T("LH_BEDRIJFSMAP_CENTRAAL", "Bedrijfsmap (centraal ingesteld): {0}")
                             : T("LH_BEDRIJFSMAP_PERPC", "Bedrijfsmap: {0}"), los);
            _lblBedrijfsmap.Text = tekst;
            // The tooltip repeats the full text because the label truncates it with an ellipsis.
            new ToolTip().SetToolTip(_lblBedrijfsmap, tekst);
        }

        private void KiesBedrijfsmap() {
            // Een centrale instelling gaat voor een keuze op deze pc.
            bool centraal;
            // When the setting is central this only shows the resolved folder; the per-PC menu
            // below is not offered.
            string huidig = ObneVio.BriefpapierBron.BedrijfsmapInstelling(out centraal);
            if (centraal) {
                MessageBox.Show(this, string.Format(T("LH_BEDRIJFSMAP_CENTRAAL_UITLEG",
                        "De bedrijfsmap is centraal ingesteld door de beheerder en gaat voor een keuze op deze pc:\n\n{0}"),
                    ObneVio.BriefpapierBron.LosMap(huidig)), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ContextMenuStrip cms = new ContextMenuStrip();
            // Choosing a folder stores it per PC and then runs a full Refresh_. Cancelling the
            // folder browser changes nothing.
            cms.Items.Add(T("LH_BEDRIJFSMAP_KIES", "Map kiezen…"), null, (s, e) => {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                    dlg.Description = T("LH_BEDRIJFSMAP_UITLEG",
                        "Kies de gedeelde map met het briefpapier van de organisatie (netwerkmap, OneDrive of Dropbox). Elk PDF-bestand erin komt in de bibliotheek, en een nieuwe versie wordt vanzelf overgenomen.");
                    string los = ObneVio.BriefpapierBron.LosMap(huidig);
                    // The browser starts in the current folder only when that folder still exists.
                    if (los.Length > 0 && System.IO.Directory.Exists(los)) dlg.SelectedPath = los;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    ObneVio.BriefpapierBron.ZetBedrijfsmapPerPc(dlg.SelectedPath);
                }
                Refresh_();
            });
            // Clearing the setting only updates the label; unlike choosing a folder it does not
            // refresh the library. The item is disabled when no setting is stored.
            cms.Items.Add(T("LH_BEDRIJFSMAP_UIT", "Niet meer volgen"), null, (s, e) => {
                ObneVio.BriefpapierBron.ZetBedrijfsmapPerPc("");
                ToonBedrijfsmap();
            }).Enabled = huidig.Length > 0;
            cms.Show(_btnBedrijfsmap, new Point(0, _btnBedrijfsmap.Height));
        }

        private void AddFromDisk() {
            string file;
            using (OpenFileDialog ofd = new OpenFileDialog()) {
                ofd.Filter = "PDF|*.pdf";
                ofd.Title = T("lh_mgr_pick", "Kies een PDF-bestand");
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                file = ofd.FileName;
            }
            // Import may return a library path that differs from the picked file, or null when it
            // did not complete, in which case nothing changes.
            string lib = LetterheadImport.Import(this, _dpl, _tempDir, file, _isCover);
            if (lib == null) return;
            // The returned path is registered in the library and then selected in the rebuilt
            // list.
            LetterheadWriter.EnsureLibraryFile(lib);
            Fill(lib);
        }

        // ------------------------------------------------------------- afsluiting

        private void Accept() {
            // Does nothing without a selection or in manage-only mode, so OK, Return and
            // double-click cannot close Beheren with a result.
            string f = Selected();
            if (f == null || _alleenBeheren) return;

            // Meer vellen in het bestand: niet stiekem pagina 1 nemen, maar kiezen
            // via Import.
            if (!_isCover && PaginaTelling(f) > 1) {
                // For a multi-page non-cover file, Import with isCover false lets the user choose
                // a page and returns a new library file. A null result keeps the dialog open, and
                // otherwise the returned path becomes the result.
                string tel = LetterheadImport.Import(this, _dpl, _tempDir, f, false);
                if (tel == null) return;
                LetterheadWriter.EnsureLibraryFile(tel);
                f = tel;
            }

            _chosen = f;
            // Setting DialogResult on a modal form already closes it after this handler returns;
            // Close is called as well.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Paginaaantal zonder dat de miniaturen hoeven te zijn geladen.</summary>
        private int PaginaTelling(string file) {
            // Loads the file again instead of reading _paginas and removes the document
            // afterwards. It returns 1 when _dpl is null, the load fails or anything throws.
            try {
                if (_dpl == null || _dpl.LoadFromFile(file, "") != 1) return 1;
                int i = _dpl.SelectedDocument();
                int n = _dpl.PageCount();
                try { _dpl.SelectDocument(i); _dpl.RemoveDocument(i); } catch { }
                return Math.Max(1, n);
            } catch { return 1; }
        }

        // ------------------------------------------------------------- publieke resultaatmethoden

        /// <summary>
        /// Kies briefpapier uit de bibliotheek. Geeft het volledige pad terug of null.
        /// <paramref name="current"/> wordt vooraf geselecteerd als het in de bibliotheek staat.
        /// <paramref name="restoreDocState"/> wordt na afloop altijd aangeroepen.
        /// </summary>
        public static string Choose(IWin32Window owner, PDFLibrary dpl, string tempDir,
            bool isCover, string current, Action restoreDocState) {
            // Fill(current) preselects current when it is in the list. Any exception from building
            // or showing the dialog is swallowed and yields null, and restoreDocState still runs
            // afterwards in every case.
            string r = null;
            try {
                using (LetterheadLibraryDialog dlg = new LetterheadLibraryDialog(dpl, tempDir, isCover)) {
                    dlg.Fill(current);
                    if (dlg.ShowDialog(owner) == DialogResult.OK) r = dlg._chosen;
                }
            } catch { }
            if (restoreDocState != null) restoreDocState();
            return r;
        }

        /// <summary>Bibliotheek beheren zonder iets te kiezen.</summary>
        public static void Beheren(IWin32Window owner, PDFLibrary dpl, string tempDir) {
            // Manage-only mode: the flag is set before Fill so ShowDetail omits the page hint, OK
            // is hidden and AcceptButton is cleared. Cancel is relabelled as close, and any
            // exception is swallowed.
            try {
                using (LetterheadLibraryDialog dlg = new LetterheadLibraryDialog(dpl, tempDir, false)) {
                    dlg._alleenBeheren = true;
                    dlg._btnOk.Visible = false;
                    dlg.AcceptButton = null;
                    dlg._btnCancel.Text = T("lh_sign_close", "Sluiten");
                    dlg.Fill(null);
                    dlg.ShowDialog(owner);
                }
            } catch { }
        }
    }
}
