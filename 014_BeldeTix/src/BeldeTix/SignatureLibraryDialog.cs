/*
 * Shows every file that SignatureStore.LibraryFiles lists as a clickable tile with a preview, and
 * hands back the path of the tile the user clicks. Choose shows the form modally and returns
 * _chosen only when the form closes with OK. Adding an image from disk, running the external
 * signature tool and removing an entry each first change the library through SignatureWriter. Each
 * then calls Fill, which rebuilds all tiles from scratch. Those actions also update _current, the
 * path whose tile is drawn highlighted, so a newly added file stands out after the rebuild.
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
    /// Kiezen welke handtekening gebruikt wordt. Alles uit de bibliotheek, met een voorbeeld
    /// per stuk. Je kunt een afbeelding (logo) toevoegen, er met het hulpprogramma eentje
    /// maken of er eentje uit de lijst halen.
    /// </summary>
    public class SignatureLibraryDialog : Form
    {
        private readonly FlowLayoutPanel _flow = new FlowLayoutPanel();
        private readonly Button _btnAdd = new Button();
        private readonly Button _btnMake = new Button();
        private readonly Button _btnCancel = new Button();
        private readonly Label _lblHint = new Label();
        /// <summary>
        /// Set only by the tile click handler, and read by Choose after the form closes with OK; it
        /// stays null otherwise.
        /// </summary>
        private string _chosen;
        /// <summary>
        /// The path to highlight, compared case-insensitively in BuildTile; AddFromDisk,
        /// StartSignatureTool and RemoveFromLibrary change it before calling Fill.
        /// </summary>
        private string _current;

        // Korte vorm voor Lang.T.
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }

        /// <summary>
        /// Het gekozen pad, of null bij annuleren.
        /// </summary>
        public static string Choose(IWin32Window owner, string current)
        {
            using (SignatureLibraryDialog d = new SignatureLibraryDialog(current))
            {
                // Cancel, Escape or closing the window leaves DialogResult at something other than
                // OK, so the caller gets null. _chosen is read before the using block disposes the
                // form.
                return d.ShowDialog(owner) == DialogResult.OK ? d._chosen : null;
            }
        }

        /// <summary>
        /// Dezelfde bibliotheek als los venster, zonder vooraf gekozen handtekening.
        /// </summary>
        public static Form CreateStandalone()
        {
            // No path is highlighted here. Because Choose is not involved, a click on a tile only
            // closes the form; the caller must show and dispose it.
            return new SignatureLibraryDialog(null);
        }

        private SignatureLibraryDialog(string current)
        {
            // Null becomes "" so that no tile matches when nothing is current.
            _current = current ?? "";

            Text = T("sig_lib_title", "Handtekening kiezen");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ClientSize = new Size(620, 460);
            MinimumSize = new Size(460, 340);
            BackColor = SystemColors.Control;
            Font = Lang.UiFont(8.25f);

            _lblHint.Text = T("sig_lib_hint", "Klik een handtekening om hem te gebruiken. Een handtekening is een afbeelding met doorzichtige achtergrond (PNG).");
            _lblHint.SetBounds(12, 10, 596, 32);
            _lblHint.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(_lblHint);

            _flow.SetBounds(12, 46, 596, 360);
            _flow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _flow.AutoScroll = true;
            _flow.BackColor = Color.White;
            _flow.BorderStyle = BorderStyle.FixedSingle;
            _flow.Padding = new Padding(6);
            Controls.Add(_flow);

            _btnAdd.Text = T("sig_lib_add", "Afbeelding toevoegen…");
            _btnAdd.SetBounds(12, 416, 160, 28);
            _btnAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnAdd.Click += delegate { AddFromDisk(); };
            Controls.Add(_btnAdd);

            _btnMake.Text = T("sig_lib_make", "Handtekening maken…");
            _btnMake.SetBounds(180, 416, 160, 28);
            _btnMake.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnMake.Click += delegate { StartSignatureTool(); };
            Controls.Add(_btnMake);

            _btnCancel.Text = T("sig_cancel", "Annuleren");
            _btnCancel.SetBounds(518, 416, 90, 28);
            _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(_btnCancel);

            // Escape maps to the Cancel button, so Choose returns null.
            CancelButton = _btnCancel;

            // Tiles are built here so they exist before the form is first shown.
            Fill();
        }

        private void Fill()
        {
            // The controls are copied to a list first, because removing from the collection while
            // enumerating it would break the loop. Each old tile is disposed, which also disposes
            // its thumbnail, label and button.
            foreach (Control c in ToList(_flow.Controls)) { _flow.Controls.Remove(c); c.Dispose(); }
            foreach (string file in SignatureStore.LibraryFiles()) _flow.Controls.Add(BuildTile(file));

            // Every listed path yields a tile, even a missing one, so this hint appears only when
            // the library itself is empty.
            if (_flow.Controls.Count == 0)
            {
                Label none = new Label();
                none.Text = T("sig_lib_empty", "Nog geen handtekeningen. Voeg een afbeelding toe of maak er een van een scan of foto.");
                none.ForeColor = Color.FromArgb(120, 120, 120);
                none.AutoSize = false;
                none.Size = new Size(560, 40);
                _flow.Controls.Add(none);
            }
        }

        private static List<Control> ToList(Control.ControlCollection cc)
        {
            List<Control> l = new List<Control>();
            foreach (Control c in cc) l.Add(c);
            return l;
        }

        private Control BuildTile(string file)
        {
            bool missing = false;
            // A file whose existence cannot be checked is treated as missing; its tile stays
            // listed but cannot be picked.
            try { missing = !File.Exists(file); } catch { missing = true; }
            bool isCurrent = string.Equals(file, _current, StringComparison.OrdinalIgnoreCase);

            Panel tile = new Panel();
            tile.Size = new Size(170, 130);
            tile.Margin = new Padding(6);
            tile.BorderStyle = BorderStyle.FixedSingle;
            tile.BackColor = isCurrent ? Color.FromArgb(232, 244, 238) : Color.White;
            tile.Cursor = Cursors.Hand;

            SignThumb thumb = new SignThumb();
            thumb.SetBounds(6, 6, 156, 86);
            thumb.Cursor = Cursors.Hand;
            // A missing file is never handed to the thumbnail, so it shows no preview.
            if (!missing) thumb.File = file;

            Label name = new Label();
            name.SetBounds(6, 96, 156, 28);
            name.AutoEllipsis = true;
            name.Cursor = Cursors.Hand;
            string fileName;
            try { fileName = Path.GetFileName(file); } catch { fileName = file; }
            // For example, a missing "C:\x\logo.png" shows as "logo.png  (bestand ontbreekt!)" in
            // red.
            name.Text = missing ? fileName + "  (" + T("sig_lib_missing", "bestand ontbreekt!") + ")" : fileName;
            name.ForeColor = missing ? Color.FromArgb(190, 50, 50) : Color.FromArgb(60, 60, 60);

            Button remove = new Button();
            remove.Text = "×";
            remove.SetBounds(142, 4, 22, 22);
            remove.FlatStyle = FlatStyle.Flat;
            remove.FlatAppearance.BorderSize = 0;
            remove.BackColor = Color.FromArgb(240, 240, 240);
            remove.ForeColor = Color.FromArgb(90, 90, 90);
            // The remove button is not wired to the pick handler, so removing never selects the
            // tile.
            remove.Click += delegate { RemoveFromLibrary(file); };

            ToolTip tip = new ToolTip();
            tip.SetToolTip(thumb, file);
            tip.SetToolTip(name, file);
            tip.SetToolTip(remove, T("sig_lib_remove", "Handtekening verwijderen"));

            // Klik op de tegel zelf = gekozen
            EventHandler pick = delegate
            {
                // A missing file only shows the message and returns; the form stays open and
                // _chosen is unchanged.
                if (missing)
                {
                    MessageBox.Show(this, T("sig_lib_missing_text", "Dit bestand staat niet meer op deze plek:") + Environment.NewLine + file,
                        "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _chosen = file;
                // Setting DialogResult on a modal form closes it, and Choose then returns _chosen.
                DialogResult = DialogResult.OK;
            };
            // The handler is attached to the tile and to both children because a click on a child
            // control does not reach the panel.
            tile.Click += pick;
            thumb.Click += pick;
            name.Click += pick;

            ContextMenuStrip cm = new ContextMenuStrip();
            cm.Items.Add(T("sig_lib_remove_menu", "Verwijderen…"), null, delegate { RemoveFromLibrary(file); });
            cm.Items.Add(T("sig_lib_folder", "Map openen"), null, delegate
            {
                // "/select," opens Explorer with the file highlighted; a failure to start it is
                // ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + file + "\""); } catch { }
            });
            tile.ContextMenuStrip = cm;
            thumb.ContextMenuStrip = cm;
            name.ContextMenuStrip = cm;

            tile.Controls.Add(thumb);
            tile.Controls.Add(name);
            tile.Controls.Add(remove);
            // The button (x 142–164) overlaps the thumbnail's right edge (x 6–162). Controls added
            // later sit lower in the z-order, so it is brought to the front to stay clickable.
            remove.BringToFront();
            return tile;
        }

        /// <summary>
        /// Een eigen afbeelding (logo) in de bibliotheek zetten.
        /// </summary>
        private void AddFromDisk()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = T("sig_lib_add", "Afbeelding toevoegen…");
                dlg.Filter = T("sig_lib_filter", "Afbeeldingen") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
                try
                {
                    string last = LastDir();
                    // The last folder is only used if it still exists; otherwise the dialog opens
                    // at its default location.
                    if (last.Length > 0 && Directory.Exists(last)) dlg.InitialDirectory = last;
                }
                catch { }

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // The image is added and highlighted but not returned; the user still has to click
                // its tile to choose it.
                SignatureWriter.EnsureLibraryFile(dlg.FileName);
                SetLastDir(Path.GetDirectoryName(dlg.FileName));
                _current = dlg.FileName;
                Fill();
            }
        }

        private static string LastDir()
        {
            // Any read failure gives "", which AddFromDisk treats as no remembered folder.
            try { return FB.linivar("Signing", "SignDirectory", ""); } catch { return ""; }
        }

        private static void SetLastDir(string dir)
        {
            try { FB.winivar("Signing", "SignDirectory", dir ?? ""); } catch { }
        }

        /// <summary>
        /// Uit de bibliotheek HALEN — en dat is iets anders dan het bestand weggooien.
        /// Eerst laten kiezen of het bestand zelf ook weg moet.
        /// </summary>
        private void RemoveFromLibrary(string file)
        {
            // An entry still used by a set, rule or tag is left alone: neither the list nor the
            // disk changes.
            if (SignatureWriter.FileInUse(file))
            {
                MessageBox.Show(this, T("sig_lib_inuse",
                    "Deze handtekening wordt nog gebruikt in een set, een regel of een tag. Haal hem daar eerst weg."),
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int keuze = RemoveDialog.Ask(this, file);
            // CANCEL is also what comes back when RemoveDialog is closed without pressing either
            // action button.
            if (keuze == RemoveDialog.CANCEL) return;

            if (keuze == RemoveDialog.DELETE_FILE)
            {
                // If deletion fails, the warning is shown and the entry is still removed from the
                // library below.
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, T("sig_lib_delfail", "Het bestand kon niet worden verwijderd:") + Environment.NewLine + ex.Message,
                        "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            SignatureWriter.RemoveLibraryFile(file);
            // Clears the highlight so a re-added file with the same path is not marked current.
            if (string.Equals(_current, file, StringComparison.OrdinalIgnoreCase)) _current = "";
            Fill();
        }

        /// <summary>
        /// Vraagt of de handtekening alleen uit de lijst moet, of ook het bestand van de schijf.
        /// </summary>
        private sealed class RemoveDialog : Form
        {
            /// <summary>
            /// Ask returns one of these three values.
            /// </summary>
            public const int CANCEL = 0;
            public const int FROM_LIST = 1;
            public const int DELETE_FILE = 2;

            /// <summary>
            /// Starts as CANCEL, so closing via the X, Escape or the cancel button yields CANCEL.
            /// </summary>
            private int _antwoord = CANCEL;

            public static int Ask(IWin32Window owner, string file)
            {
                using (RemoveDialog d = new RemoveDialog(file))
                {
                    d.ShowDialog(owner);
                    // Read after ShowDialog returns but before the using block disposes the form.
                    return d._antwoord;
                }
            }

            private RemoveDialog(string file)
            {
                Text = T("sig_lib_del_title", "Handtekening verwijderen");
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = MinimizeBox = false;
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(470, 210);

                string bestand;
                try { bestand = Path.GetFileName(file); } catch { bestand = file; }

                Label vraag = new Label();
                // Without this, an '&' in a file name or path would become an access-key underline
                // instead of showing as text.
                vraag.UseMnemonic = false;
                vraag.Text = string.Format(T("sig_lib_del_text", "Wat wil je met \"{0}\" doen?"), bestand);
                vraag.SetBounds(12, 12, 446, 20);

                Label pad = new Label();
                pad.UseMnemonic = false;
                pad.Text = file;
                pad.ForeColor = Color.FromArgb(110, 110, 110);
                pad.SetBounds(12, 34, 446, 32);

                Button list = new Button();
                list.Text = T("sig_lib_del_list", "Uit de lijst halen (bestand blijft staan)");
                list.SetBounds(12, 76, 446, 34);
                list.Click += delegate { _antwoord = FROM_LIST; DialogResult = DialogResult.OK; };

                Button del = new Button();
                del.Text = T("sig_lib_del_file", "Ook het bestand van de schijf verwijderen");
                del.SetBounds(12, 116, 446, 34);
                del.Click += delegate { _antwoord = DELETE_FILE; DialogResult = DialogResult.OK; };

                Button cancel = new Button();
                cancel.Text = Lang.T("sig_cancel", "Annuleren");
                cancel.SetBounds(368, 164, 90, 28);
                cancel.DialogResult = DialogResult.Cancel;

                Controls.AddRange(new Control[] { vraag, pad, list, del, cancel });
                // Enter selects the option that keeps the file on disk.
                AcceptButton = list;
                CancelButton = cancel;
            }
        }

        /// <summary>
        /// Het hulpprogramma starten om een handtekening te maken. Na afloop wordt de laatst
        /// opgeslagen handtekening in de bibliotheek gezet en de lijst opnieuw gevuld.
        /// </summary>
        private void StartSignatureTool()
        {
            // The tool is looked for only in the application's base directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvrizaSignatureTool.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, T("sig_lib_notool", "Het hulpprogramma om handtekeningen te maken is hier niet gevonden:") + Environment.NewLine + exe,
                    "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // WaitForExit blocks the UI thread, so this form does not respond until the tool
                // closes. Process.Start can return null, in which case there is nothing to wait
                // for.
                System.Diagnostics.Process p = System.Diagnostics.Process.Start(exe);
                // Wachten tot het hulpprogramma afgesloten is.
                if (p != null) { p.WaitForExit(); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Evriza PDF Creator",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // If the tool cannot be started, the list is not refreshed.
                return;
            }

            // De laatst gemaakte handtekening meteen in de bibliotheek en gekozen zetten, als die werd opgeslagen.
            try
            {
                // Only a path the tool recorded that still exists on disk is added and
                // highlighted; otherwise the list is just refreshed.
                string saved = FB.linivar("Signtool", "LastSignatureFile", "");
                if (saved.Length > 0 && File.Exists(saved))
                {
                    SignatureWriter.EnsureLibraryFile(saved);
                    _current = saved;
                }
            }
            catch { }

            // Runs even when nothing was saved, so any library changes are picked up.
            Fill();
        }
    }
}
