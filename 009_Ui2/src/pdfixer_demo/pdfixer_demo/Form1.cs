/*
 * Handles the main form's document work: opening a PDF from the file dialog, a drag-and-drop, a
 * passed-in path or the bundled example; showing pages as cached JPEG renders; rotating pages; and
 * saving. Every open path runs through OpenPdfPath or btnopnfile_Click into btnopnfile_exec_core.
 * Those paths check HasUnsavedChanges first, reset the UI, load the file into DPL and keep the
 * returned docid. Rotations and saves change the shared counter change_in_doc1, which
 * HasUnsavedChanges reads. Page images are cached as localdir/temp/<fname>_NNN.jpg, so any page
 * change must delete the matching JPEGs before redrawing, or the old image is shown again.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using TalbeNia;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Drawing;
using Image = System.Drawing.Image;
namespace PDFixer
{
    public partial class Form1 : Form
    {
        // Simple modal textbox for replacing text.
        private string ShowTextReplaceDialog(string currentText) 
        {
            // Builds the dialog on each call; the using block disposes it after ShowDialog
            // returns, and tb.Text is read before that. The result is the edited text on OK and
            // null on Cancel or close, so callers can tell "cancelled" apart from "cleared to
            // empty".
            using (Form dlg = new Form())
            {
                dlg.Text = "Vervang tekst";
                dlg.Width = 420; dlg.Height = 220;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false;

                Label lbl = new Label() { Text = "Nieuwe tekst:", Left = 10, Top = 10, Width = 390, AutoSize = true };
                TextBox tb = new TextBox() { Left = 10, Top = 32, Width = 385, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = currentText };
                Button ok = new Button() { Text = "OK", Left = 215, Top = 140, Width = 85, DialogResult = DialogResult.OK };
                Button cancel = new Button() { Text = "Annuleren", Left = 310, Top = 140, Width = 85, DialogResult = DialogResult.Cancel };

                dlg.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, tb, ok, cancel });
                // The textbox is multiline but AcceptsReturn stays false, so Enter presses OK and
                // Escape presses Annuleren through these two properties.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                return dlg.ShowDialog(this) == DialogResult.OK ? tb.Text : null;
            }
        }
        /// <summary>
        /// Turns the assembly version back into a build timestamp, using the auto-increment scheme
        /// where Build counts days since 2000-01-01 and Revision counts two-second steps since
        /// midnight.
        /// </summary>
        static string get_asm_date()
        {
            const string buildVersionFormat = "yyyy-MM-dd HH:mm:ss";
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime thedate;
            DateTime theDate = new DateTime(2000, 01, 01);                                                                          // ensure the value of the build correlates
            theDate = theDate.AddDays(version.Build);                                                                              //to the amount of days since 2000/01/01
            // For example, Build 100 adds 100 days, and Revision 1800 adds 3600 seconds, which is
            // one hour past midnight on that day.
            thedate = theDate.AddSeconds(version.Revision * 2);                                                                        // ensure the value of the revision correlates  
            return thedate.ToString(buildVersionFormat);               //to the half amount of seconds passed since midnight                  
        }
        /// <summary>
        /// Loads the language table for country and pushes every translated string onto labels,
        /// buttons, combo items and cached message fields. It must run again after a language
        /// switch, because the message fields set here are read later by dialogs and status labels.
        /// </summary>
        private void translateKW()
        {
            // Lang.Init must come before every Lang.Get below, because each Get reads the table
            // loaded here.
            Lang.Init(country);
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string tit = "Evriza " + Lang.Get("TITFPDF");
            // The window title shows only Major.Minor.Build. The Revision part is left out here
            // and used only by get_asm_date.
            Text = tit + "  " + Lang.Get("TITREARANGE") + "  v" + version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
            pagina = Lang.Get("Pagina");
            label5.Text = Lang.Get("rotaddpagenum");
            label10.Text = Lang.Get("rotaddpagetype");
            label11.Text = Lang.Get("rotaddpagepitch");
            label6.Text = Lang.Get("rotaddpagenumpos");
            label7.Text = Lang.Get("rotaddpagenumstart");
            label8.Text = Lang.Get("rotaddpagenummask");
            label9.Text = Lang.Get("rotaddpagenumstartnr");
            label13.Text = Lang.Get("rotaddpagemarge");
            label12.Text = Lang.Get("rotaddpagemargelr");
            // The combo items are overwritten by index, so the designer must already have created
            // two entries in comboBox1 and three in comboBox2.
            comboBox1.Items[0] = Lang.Get("rotaddpagenumdown");
            comboBox1.Items[1] = Lang.Get("rotaddpagenumup");
            comboBox2.Items[0] = Lang.Get("rotaddpagenummid");
            comboBox2.Items[1] = Lang.Get("rotaddpagenumleft");
            comboBox2.Items[2] = Lang.Get("rotaddpagenumright");
            Doaddnumbers.Text = Lang.Get("rotaddpagenow");
            // The page-number mask is replaced only when it still holds the untranslated default
            // "- # -" or is empty, so a mask the user typed survives a language switch.
            if (textBox3.Text == "- # -" || textBox3.Text == "")
            {
                textBox3.Text = Lang.Get("rotaddpagepage");
            }
            if (textBox4.Text == "")
            {
                textBox4.Text = "9";
            }
            // Doaddnumbers is moved onto Doaddpage's spot. btnaddpagenr_Click then shows one and
            // hides the other, so the two share one place on the form.
            Doaddnumbers.Location = Doaddpage.Location;
            rotateunsaved = Lang.Get("rotateunsaved");
            clnnovalidlic = Lang.Get("clnovalidlic");
            saveing = Lang.Get("Saving");
            // The FAQ link text comes from the license UI helper rather than from Lang.
            faqpdfinsert = LicenseUi_FaqUrl();
            openmasterfile = Lang.Get("openmaster");
            openaddfile = Lang.Get("openadd");
            openoutput = Lang.Get("openoutput");
            floaderror = Lang.Get("floaderror");
            resetsel.Text = Lang.Get("resetknop");
            besure0 = Lang.Get("besure0");
            besure1 = Lang.Get("besure1");
            besure2 = Lang.Get("besure2");
            afterpage = Lang.Get("afterpage");
            beforepage = Lang.Get("beforepage");
            btnopnfile.Text = Lang.Get("signopenpdf");
            label4.Text = Lang.Get("endpage");
            label3.Text = Lang.Get("rotatedir");
            label2.Text = Lang.Get("activepage");
            btnrotatepage.Text = Lang.Get("rotatepage");
            btnrotatefile.Text = Lang.Get("rotatefile");
            btnsavefile.Text = Lang.Get("savefile");
            btnsaveas.Text = Lang.Get("saveasfile");
            btnaddpage.Text = Lang.Get("PAGEADD");
            btnaddpagenr.Text = Lang.Get("PAGEADDnr");
            btndelpage.Text = Lang.Get("PAGEDELETE");
            addbefore = Lang.Get("addbefore");
            cbbefore.Text = addbefore;
            addafter = Lang.Get("addafter");
            cbafter.Text = addafter;
            cbonepage.Text = Lang.Get("onepage");
            cballpages.Text = Lang.Get("allpages");
            cbpagerange.Text = Lang.Get("pageranges");
            InsertOption.Text = Lang.Get("addoptions");
            apfromfile.Text = Lang.Get("addthispage");
            hdtitle.Text = Lang.Get("maindoc");
            aptitle.Text = Lang.Get("addpagedoc");
            Doaddpage.Text = Lang.Get("addpagenow");
            btnmoveup.Text = Lang.Get("PageUp");
            btnmovedown.Text = Lang.Get("PageDown");
            // The start view and the letterhead panel may not exist yet during early startup,
            // hence the null checks.
            if (_startView != null) _startView.ApplyTranslations();
            string thumbLabel = Lang.Get("thumbnail_page");
            dp1.Text = thumbLabel;
            dp2.Text = thumbLabel;
            dp3.Text = thumbLabel;
            dp4.Text = thumbLabel;
            dp5.Text = thumbLabel;
            dp6.Text = thumbLabel;
            dp7.Text = thumbLabel;
            dp8.Text = thumbLabel;
            lblTaal.Text = Lang.Get("lang_label");
            if (lhPanel != null) lhPanel.ApplyTranslations();
        }
        /// <summary>
        /// Clears the thumbnail highlights, the button texts and the selected-page list. Holding
        /// Ctrl skips this, so a Ctrl-click can add pages to listBox1 as a multi-selection.
        /// </summary>
        private void paneluit()
        {
            // While panel9 is open, the reset happens even with Ctrl held, so a multi-selection
            // never survives into that panel.
            if (panel9.Visible) //Extra kleuren 
            {
                paneluit1();
            }
            if (Control.ModifierKeys != Keys.Control)
            {
                // Dynamically built thumbnail panels take over from the eight fixed panel1..panel8
                // once any exist; otherwise the fixed ones are reset.
                if (_thumbPanels.Count > 0)
                {
                    foreach (Panel p in _thumbPanels)
                    {
                        p.BackColor = Color.DarkGray;
                    }
                }
                else
                {
                    panel1.BackColor = panel2.BackColor = panel3.BackColor = panel4.BackColor = panel5.BackColor = panel6.BackColor = panel7.BackColor = panel8.BackColor = Color.DarkGray;
                }
                knoptext();
                listBox1.Items.Clear();
            }
        }
        /// <summary>
        /// Does the same reset as paneluit but ignores Ctrl.
        /// </summary>
        private void paneluit1()              //Extra kleuren uit
        {
            if (_thumbPanels.Count > 0)
            {
                foreach (Panel p in _thumbPanels)
                {
                    p.BackColor = Color.DarkGray;
                }
            }
            else
            {
                panel1.BackColor = panel2.BackColor = panel3.BackColor = panel4.BackColor = panel5.BackColor = panel6.BackColor = panel7.BackColor = panel8.BackColor = Color.DarkGray;
            }
            knoptext();
            listBox1.Items.Clear();
        }
        /// <summary>
        /// True when there are unsaved rotate/add/delete or overlay changes.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            // A docid of 0 means no document is loaded, so there is nothing to lose.
            if (docid == 0) return false;
            if (change_in_doc1 > 0) return true;
            // Image and text-block objects found by detection count as part of the page itself.
            // Any other overlay object was added by the user and marks the document as changed.
            foreach (PdfOverlayObject o in _overlayCanvas.GetObjects())
            {
                if (!(o is DetectedImageObject) && !(o is DetectedTextBlockObject)) return true;
            }
            // Overlays meant for every page count as changes even when no page-level object
            // exists.
            return allPageOverlays.Count > 0;
        }
        private bool ConfirmDiscardChanges()
        {
            // Falls back to fixed Dutch text when the translation table has no entry, so the
            // prompt is never blank.
            string msg = Lang.Get("unsaved_continue");
            if (string.IsNullOrEmpty(msg)) msg = "Er zijn niet-opgeslagen wijzigingen. Wilt u doorgaan zonder op te slaan?";
            string title = Lang.Get("unsaved_title");
            if (string.IsNullOrEmpty(title)) title = "Niet-opgeslagen wijzigingen";
            return MessageBox.Show(msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Attaches all three drag handlers and enables dropping. Each control that should accept a
        /// dropped PDF needs this call once; a second call would attach the handlers twice.
        /// </summary>
        private void WireDropTarget(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += new DragEventHandler(DropTarget_DragEnter);
            c.DragLeave += new EventHandler(DropTarget_DragLeave);
            c.DragDrop += new DragEventHandler(DropTarget_DragDrop);
        }
        /// <summary>Geeft het eerste gesleepte .pdf-bestand uit het drop-object terug.</summary>
        private static string GetDroppedPdf(IDataObject data)
        {
            // Only file-list drops count. Text or other formats return null, so DragEnter refuses
            // them.
            if (data == null || !data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] files = data.GetData(DataFormats.FileDrop) as string[];
            if (files == null) return null;
            foreach (string f in files)
            {
                // The extension test ignores case, so "X.PDF" matches. Only the first PDF in a
                // multi-file drop is used and the rest are ignored.
                if (string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return f;
                }
            }
            return null;
        }
        private void DropTarget_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor and highlights the start view only while a PDF is being
            // dragged over.
            if (GetDroppedPdf(e.Data) != null)
            {
                e.Effect = DragDropEffects.Copy;
                _startView.DragActive = true;          // maakt de sleepzone goud
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
        private void DropTarget_DragLeave(object sender, EventArgs e)
        {
            _startView.DragActive = false;
        }
        private void DropTarget_DragDrop(object sender, DragEventArgs e)
        {
            _startView.DragActive = false;
            string path = GetDroppedPdf(e.Data);
            if (path == null) return;
            // Opening is deferred with BeginInvoke so the drop event returns first. The open can
            // show message boxes and take time, and running it inside the drop would keep the drag
            // source waiting.
            BeginInvoke(new Action(delegate { OpenPdfPath(path); }));
        }
        /// <summary>
        /// Opent een PDF-pad, met bevestiging bij niet-opgeslagen wijzigingen.
        /// </summary>
        private void OpenPdfPath(string path)
        {
            // A path that vanished between choosing and opening is ignored without a message.
            if (!File.Exists(path)) return;
            if (HasUnsavedChanges() && !ConfirmDiscardChanges()) return;
            // Resets the UI by clicking resetsel so its handler's full reset runs before the new
            // file is loaded.
            resetsel.PerformClick();            // Reset UI-state
            change_in_doc1 = 0;
            panel9.Visible = false;
            inpfile = path;
            btnopnfile_exec();
        }
        /// <summary>
        /// Legacy-omgeving omschakelen naar de nieuwe interface (herstart de applicatie).
        /// </summary>
        private void WisselNaarNieuweWeergave()
        {
            // Any failure leaves the application running in its current shell. Telemetry errors
            // are swallowed separately so they cannot stop the switch.
            try
            {
                // Returns without any prompt while unsaved work exists. The caller gets no signal
                // that the switch was refused.
                if (HasUnsavedChanges()) return; // Niet wisselen als er nog niet-opgeslagen werk staat
                try
                {
                    Telemetry.ShellNaarNieuw();
                    Telemetry.UploadOnExit();
                }
                catch { }
                // The "2" setting is stored before restarting, so the relaunched process reads it
                // and starts the new interface.
                Settings.Set("UI", "Shell", "2");
                Application.Restart();
            }
            catch { }
        }
        private void OpenExamplePdf()
        {
            // The finally block restores the cursor even when ExamplePdf.Create throws. That
            // exception still propagates, because there is no catch.
            this.Cursor = Cursors.WaitCursor;
            string sample;
            try
            {
                sample = ExamplePdf.Create(DPL, localdir);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
            // Create returns null when it could not produce the sample, and the user gets the
            // general load-error text.
            if (sample == null)
            {
                MessageBox.Show(this, floaderror, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Telemetry.DemoOpened();
            // Goes through the normal open path, so the unsaved-changes prompt and the reset apply
            // to the example too.
            OpenPdfPath(sample);   // opens the editor (like any non-demo open)
        }
        /// <summary>Oefenen: voorbeeld-PDF openen als achtergrond en het handtekening-venster
        /// openen met de voorbeeldhandtekening; daarna volgt de plaatsingshint.</summary>
        private void StartSignaturePractice()
        {
            // The sign tool opens only if a sample signature image was extracted. The placement
            // hint is shown only when OpenSignTool reports success.
            Telemetry.SigPracticeStarted();
            OpenExamplePdf();                                 // voorbeeld-PDF als achtergrond
            string photo = AddEasePanelControl.ExtractSampleSignaturePhoto();
            if (photo != null && OpenSignTool(photo))
                addEasePanelControl1.ShowPlaceSignatureHint();
        }
        /// <summary>Hides/shows every control that only makes sense with a document open
        /// (nav, rotate, and the page thumbnails).</summary>
			private void SetDocumentUiVisible(bool on)
			{
            // These fixed controls are switched together with no per-page check. Only the dynamic
            // thumbnails below check whether their slot holds a real page.
            foreach (Control c in new Control[] {
                label3, cbdirection, btnrotatepage, btnrotatefile, btnmoveup, btnmovedown,
                btndelpage, btnaddpage, btnaddpagenr,
                panel1, panel2, panel3, panel4, panel5, panel6, panel7, panel8,
                dp1, dp2, dp3, dp4, dp5, dp6, dp7, dp8 })
            {
                c.Visible = on;
            }
            // dynamisch gemaakte miniaturen
            for (int s = 0; s < _thumbPanels.Count; s++)
            {
                // A dynamic slot is shown only when the UI is on and the slot holds a page, so
                // grey placeholder slots stay hidden.
                bool isRealPage = on && SlotHeeftPagina(s);
                _thumbPanels[s].Visible = isRealPage;
                _thumbDps[s].Visible = isRealPage;
            }
            // The flag is kept so later code can tell whether the document controls are meant to
            // be showing.
            _thumbUiVisible = on;
            if (!on) pagescroll2.Visible = false;

        }
        /// <summary>Of slot s een echte pagina toont (vs. grijze placeholder).</summary>
        private bool SlotHeeftPagina(int s)
        {
            // Slots past the end of _thumbHasPage count as real pages. For example, with a 4-entry
            // array, slot 6 returns true without an index error.
            return s >= _thumbHasPage.Length || _thumbHasPage[s];
        }
        private void btnopnfile_Click(object sender, EventArgs e)
        {
            if (HasUnsavedChanges() && !ConfirmDiscardChanges()) return;

            // The reset runs only after the user agreed to discard changes, and inpfile is cleared
            // so a cancelled dialog leaves no file selected.
            resetsel.PerformClick();                 /// Resets whole program to start
            inpfile = "";
            OFilDiag.Filter = "PDF files|*.pdf";                                           ///Opens file dialog
            OFilDiag.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            OFilDiag.Title = openmasterfile;
            OFilDiag.FileName = "*.PDF";
            OFilDiag.DereferenceLinks = false;
            OFilDiag.AutoUpgradeEnabled = false;
            // When a file name was passed in, it is stored without showing the dialog. The load
            // itself happens in btnopnfile_exec_core.
            if (parmfilename != "")                 /// Is document sent by  url?
            {
                inpfile = parmfilename;              /// Site sends open command then log-in and than url with command and url key
            }
            else
            {                      /// Or open for PC use
                if (OFilDiag.ShowDialog() == DialogResult.OK)
                {
                    change_in_doc1 = 0;
                    panel9.Visible = false;
                    inpfile = OFilDiag.FileName;
                    btnopnfile_exec();
                }
            }
        }
        private void btnopnfile_exec()                       /// File has set (in inpfile) now create!
        {
            // The finally block restores the cursor even if loading throws.
            this.Cursor = Cursors.WaitCursor;             // loading a large PDF + rendering can take a moment
            try { btnopnfile_exec_core(); }
            finally { this.Cursor = Cursors.Default; }
        }
        private void btnopnfile_exec_core()
        {
            if (parmfilename != "")
            {                        /// Is document sent by  url?
                // Quotes around a passed-in path are stripped before the existence check.
                inpfile = parmfilename.Replace("\"", "");
                if (!File.Exists(inpfile))
                {                              /// Error, start again open file
                    btnopnfile.PerformClick();           /// Site sends open command then log-in and than url with command and url key
                }
                // The passed-in name is cleared after use, so the next open shows the file dialog.
                parmfilename = "";
            }
            if (File.Exists(inpfile))
            {
                fname = System.IO.Path.GetFileNameWithoutExtension(inpfile);
                change_in_doc1 = 0;
                panel9.Visible = false;
                // DPL keeps its own error state, which LastErrorCode reads right after the load.
                docid = DPL.LoadFromFile(inpfile, "");
                int e = DPL.LastErrorCode();                 /// Error foudn?
                if (e != 0)
                {
                    // The message key is a fixed prefix plus the error code padded to three
                    // digits, so code 5 looks up the entry ending in "005".
                    string msg = Lang.Get("Debenu" + e.ToString("D3"));
                    MessageBox.Show((floaderror + " : " + e.ToString() + System.Environment.NewLine + msg), "PDFixer");
                }
                else
                {
                    // Reselects the loaded document so the page calls that follow apply to it.
                    docid = DPL.SelectedDocument();                                                  /// Show document
                    DPL.SelectDocument(docid);
                    SelectedFname.Visible = true;
                    hdtitle.Visible = true;                                                             /// Usefull info
                    adjust_pagnr("1");
                    // Removes cached JPEGs from page 1 on, meaning every cached page of a file
                    // with this name. A file that was edited elsewhere is then never shown from
                    // stale images.
                    deljpgfrom_page(1, fname);                                                           /// Delete previous created jpgs
                    getmaxpag();                                                                        /// set maximum paghe number
                    // The number of slots is at least 8. With 20 pages and 8 slots, 20 > 16 gives
                    // a LargeChange of 6 and a visible scrollbar; with 12 pages the step is 4.
                    int slots = Math.Max(8, _thumbPbs.Count);                        /// Pagina's per scherm = thumbnails
                    pagescroll2.LargeChange = curpdf_maxpag > 2 * slots ? 6 : 4;
                    pagescroll2.Visible = curpdf_maxpag > slots;
                    DPL.SetOrigin(1);
                    i = DPL.SelectPage(1);
                    if (curpdf_maxpag >= 1)
                    {
                        pagescroll2.Value = 1;
                    }
                    pagescroll2.Refresh();
                    curpdf_pageh = DPL.PageHeight(); /// current values of the page
                    curpdf_pagew = DPL.PageWidth();
                    curpdf_rotation = DPL.PageRotation();
                    curpdf_name = inpfile;
                    // The zoom resets to 100% for each new document before the view is resized.
                    zoomFactor = 1.0;
                    ResizePageView();
                    bp1panel.AutoScrollPosition = new Point(0, 0);
                    // Overlays belong to a single document, so they are cleared before the first
                    // page is drawn.
                    ClearOverlays();      // wis vorige overlay-objecten (per document)
                    currentOverlayPage = 1;
                    getimagofdocid(docid, pageview, 1, fname);
                    // paneluit runs before and after rebuild_small so any highlight set while the
                    // thumbnails were being rebuilt is cleared too.
                    paneluit();
                    rebuild_small(1);
                    paneluit();
                    SelectedFname.Text = inpfile;
                    addEasePanelControl1.SetActiveFile(inpfile);
                    Telemetry.PdfOpened();
                    // Editor tonen en de startweergave verbergen
                    _startView.Visible = false;
                    SetDocumentUiVisible(true);
                    addEasePanelControl1.SetDocumentLoaded(true);
                    Letterhead_OnDocumentLoaded();
                    // The bundled example is kept out of the recent-files list and does not mark
                    // the dashboard's "fix" step as done.
                    if (!ExamplePdf.IsExamplePath(inpfile))
                    {
                        ObneVio.Startstap.ZetKlaar("fix");   // een eigen PDF: de stap "fix" van het dashboard
                        RecentFiles.Add(inpfile);
                        _startView.SetRecentFiles(RecentFiles.GetExisting());
                    }
                }
            }
        }
        private void getmaxpag()                                    /// get total pages  
        {
            // The scrollbar range goes up to the page count, and the bar is hidden when all pages
            // fit in the thumbnail slots.
            curpdf_maxpag = DPL.PageCount();
            maxpagnn.Text = curpdf_maxpag.ToString();
            pagescroll2.Maximum = Convert.ToInt32(curpdf_maxpag);
            pagescroll2.Visible = curpdf_maxpag > Math.Max(8, _thumbPbs.Count); // bij 8 of minder geen scrollbalk
        }
        private void btnsavefile_Click(object sender, EventArgs e)
        {
            SaveCurrentFile();
        }
        /// <summary>Burns the overlays onto the current PDF and writes it back to its
        /// original path (replacing the file). Returns true on success.</summary>
        private bool SaveCurrentFile()
        {
            // The license check comes first, so an unlicensed save changes neither the document
            // nor the file.
            if (!LicenseUi_EnsureAllowed()) return false;
            // Overlays and the letterhead are written into the document before saving, because
            // only document content ends up in the file.
            DrawAllOverlaysToPDF();
            Letterhead_ApplyBeforeSave();
            label1.Text = inpfile + " " + saveing;
            label1.Visible = true;
            // Refresh paints the "saving" label at once, since the save below blocks the UI
            // thread.
            label1.Refresh();
            if (!SavePdfSafely(inpfile)) { label1.Visible = false; return false; }
            Telemetry.PdfSaved();
            // The change counter is cleared only after a successful write. After a failure the
            // document still counts as unsaved.
            change_in_doc1 = 0;
            knoptext();
            addEasePanelControl1.ShowSavedFeedback(inpfile);
            addEasePanelControl1.SetActiveFile(inpfile);
            HideLabelAfter(label1, 3000);
            // The rating prompt is deferred until the current handler has finished and the
            // feedback is on screen.
            BeginInvoke(new Action(delegate { StoreRating.MaybeAsk(this); }));
            return true;
        }
        private void btnsaveas_Click(object sender, EventArgs e)
        {
            if (!LicenseUi_EnsureAllowed()) return;
            DrawAllOverlaysToPDF();
            Letterhead_ApplyBeforeSave();
            // The example file lives in the program's own area, so Save As starts in the user's
            // documents folder for it instead.
            sfdialog.InitialDirectory = ExamplePdf.IsExamplePath(inpfile) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                                                                          : System.IO.Path.GetDirectoryName(inpfile);
            sfdialog.FileName = System.IO.Path.GetFileName(inpfile);
            sfdialog.Filter = "PDF Files|*.pdf";
            string saveTitle = Lang.Get("saveasfile");
            sfdialog.Title = string.IsNullOrEmpty(saveTitle) ? "Opslaan als" : saveTitle;
            sfdialog.OverwritePrompt = true;
            sfdialog.DefaultExt = "pdf";
            sfdialog.AddExtension = true;
            if (sfdialog.ShowDialog() == DialogResult.OK)
            {
                // Reselects the document in DPL because another operation may have selected a
                // different one.
                i = DPL.SelectDocument(docid);
                label1.Text = sfdialog.FileName + " " + saveing;
                label1.Visible = true;
                label1.Refresh();
                if (!SavePdfSafely(sfdialog.FileName)) { label1.Visible = false; return; }
                Telemetry.PdfSaved();
                Telemetry.PdfSavedAs();
                // inpfile is not changed here, so a later plain Save still writes to the
                // originally opened path rather than the Save As target.
                change_in_doc1 = 0;
                knoptext();
                HideLabelAfter(label1, 3000);
                BeginInvoke(new Action(delegate { StoreRating.MaybeAsk(this); }));
            }
        }

        /// <summary>Schrijft eerst naar een tijdelijk bestand en verwisselt daarna atomisch.
        /// Zo blijft het origineel onaangetast als het schrijven mislukt (bv. bestand open in
        /// een andere app), in plaats van een corrupt/verdwenen bestand achter te laten.</summary>
        private bool SavePdfSafely(string dest)
        {
            // The temporary file sits next to dest on the same volume, which lets File.Replace or
            // File.Move swap it in without copying.
            string tmp = dest + ".pdfixtmp";
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            // A return value of 1 is the only success; the temp file must also exist before it is
            // trusted.
            int res = DPL.SaveToFile(tmp);
            if (res != 1 || !File.Exists(tmp))
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                ShowSaveError(dest, null);
                return false;
            }
            try
            {
                // File.Replace is called with a null backup path, so no backup copy is kept.
                // File.Move is used for a new destination.
                if (File.Exists(dest)) File.Replace(tmp, dest, null);
                else File.Move(tmp, dest);
                return true;
            }
            catch (Exception ex)
            {
                // On a failed swap the temp file is removed, so a stray .pdfixtmp does not block
                // or confuse the next save.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                ShowSaveError(dest, ex.Message);
                return false;
            }
        }
        private void ShowSaveError(string file, string detail)
        {
            // Falls back to Dutch text when no translation exists. The path and the exception text
            // are then appended on their own lines.
            string msg = Lang.Get("save_failed");
            if (string.IsNullOrEmpty(msg)) msg = "Opslaan is mislukt. Controleer of het bestand niet geopend of vergrendeld is en of er voldoende schijfruimte is.";
            if (!string.IsNullOrEmpty(file)) msg += "\n\n" + file;
            if (!string.IsNullOrEmpty(detail)) msg += "\n(" + detail + ")";
            MessageBox.Show(this, msg, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        /// <summary>Haal een label na ms weer weg, robuust (dispose de timer zelf).</summary>
        private void HideLabelAfter(Label lbl, int ms)
        {
            // A WinForms timer ticks on the UI thread, so the label can be changed directly. It
            // stops and disposes itself on its first tick.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = ms;
            // The try block covers a label that was disposed before the tick, for example when the
            // form closed.
            t.Tick += delegate(object s, EventArgs e) { t.Stop(); t.Dispose(); try { lbl.Visible = false; } catch { } };
            t.Start();
        }

        private void btnrotatepage_Click(object sender, EventArgs e)
        {
            // Does nothing when the file on disk is gone, even if a document is still loaded.
            if (File.Exists(inpfile))// file exists
            {
                change_in_doc1++;
                knoptext();
                string pagn = act_pagei.ToString("D3");
                string pagnr = act_pagei.ToString();
                i = DPL.SelectPage(act_pagei);
                int pn_org = act_pagei;
                curpdf_rotation = DPL.PageRotation();
                int rotate_page = rotate;
                if (curpdf_rotation != 0)
                {
                    // The chosen rotation is added to the page's current one. For example, rotate
                    // 90 on a page already at 270 gives (90+270)%360 = 0, and RotatePage then sets
                    // that absolute value.
                    rotate_page = (rotate_page + curpdf_rotation) % 360;
                }
                // Pages Ctrl-selected into listBox1 are rotated as a group; otherwise only the
                // active page is.
                if (listBox1.Items.Count != 0)
                {
                    pn_org = RotatePages();
                }
                else
                {
                    i = DPL.RotatePage(rotate_page);

                    // Deletes only this page's cached JPEG, so the redraw below renders it afresh.
                    string jpg = Path.Combine(localdir, "temp", fname + "_" + pagn + ".jpg");
                    if (File.Exists(jpg))
                    {
                        File.Delete(jpg);
                    }
                }
                // For a group rotation, pn_org is the page that RotatePages handled last, which is
                // listBox1's first entry after duplicates are removed.
                getimagofdocid(docid, pageview, pn_org, fname);
                // Only the fixed thumbnails whose caption matches the active page number are
                // redrawn. Other rotated pages in the group update when their thumbnails are
                // rebuilt.
                if (dp1.Text == pagnr) getimagofdocid(docid, pb1, pn_org, fname);
                if (dp2.Text == pagnr) getimagofdocid(docid, pb2, pn_org, fname);
                if (dp3.Text == pagnr) getimagofdocid(docid, pb3, pn_org, fname);
                if (dp4.Text == pagnr) getimagofdocid(docid, pb4, pn_org, fname);
                if (dp5.Text == pagnr) getimagofdocid(docid, pb5, pn_org, fname);
                if (dp6.Text == pagnr) getimagofdocid(docid, pb6, pn_org, fname);
                if (dp7.Text == pagnr) getimagofdocid(docid, pb7, pn_org, fname);
                if (dp8.Text == pagnr) getimagofdocid(docid, pb8, pn_org, fname);
            }
        }
        /// <summary>
        /// Rotates each distinct page in listBox1, working from the last entry back to the first,
        /// and returns the page handled last.
        /// </summary>
        private int RotatePages()
        {
            renove_duokicates_from(listBox1);                                       /// Remove duplicates
            int one_page = 0;                                                       /// 1 page per loop
            for (int xx = listBox1.Items.Count; xx > 0; xx--)                       /// remove last
            {
                listBox1.SelectedIndex = xx - 1;
                // A non-numeric entry parses to 0, which is then passed to SelectPage.
                int.TryParse(listBox1.SelectedItem.ToString(), out one_page);       /// to number
                i = DPL.SelectPage(one_page);

                curpdf_rotation = DPL.PageRotation();
                int rotate_page = rotate;
                if (curpdf_rotation != 0)
                {
                    rotate_page = (rotate_page + curpdf_rotation) % 360;
                }
                i = DPL.RotatePage(rotate_page);
            }
            // Cache removal starts from the last page handled and deletes every cached JPEG
            // numbered at or above it. For list [3,7], the loop ends on 3, so pages 3 and up are
            // re-rendered.
            deljpgfrom_page(one_page, fname);
            listBox1.Items.Clear();
            paneluit();
            return one_page;
        }
        /// <summary>
        /// Keeps the first occurrence of each entry in its original order, so ["3","5","3"] becomes
        /// ["3","5"]. Every item must be a string, or the foreach cast throws.
        /// </summary>
        private void renove_duokicates_from(System.Windows.Forms.ListBox lbin)    /// Remove dupplicates (makeing new list)
        {
            System.Windows.Forms.ListBox tmplist = new System.Windows.Forms.ListBox();
            foreach (string j in lbin.Items)
            {
                if (!tmplist.Items.Contains(j)) tmplist.Items.Add(j);
            }
            lbin.Items.Clear();
            foreach (string j in tmplist.Items)
            {
                lbin.Items.Add(j);
            }
        }
        private void btnrotatefile_Click(object sender, EventArgs e)
        {
            if (File.Exists(inpfile))                    // file exists
            {
                change_in_doc1++;
                knoptext();
                int org_page = act_pagei;
                // Every page gets the same relative turn added to its own current rotation, so
                // mixed orientations stay mixed. Each page is also drawn into pageview as it is
                // processed.
                for (int j = 1; j <= curpdf_maxpag; j++)
                {
                    i = DPL.SelectPage(j);
                    curpdf_rotation = DPL.PageRotation();
                    int rotate_page = rotate;
                    if (curpdf_rotation != 0)
                    {
                        rotate_page = (rotate_page + curpdf_rotation) % 360;
                    }
                    i = DPL.RotatePage(rotate_page);
                    getimagofdocid(docid, pageview, j, fname);
                }
                // Returns the scrollbar to the page that was active before the loop stepped
                // through the whole document.
                pagescroll2.Value = org_page;
                deljpgfrom_page(org_page, fname);
                // Removes every cached JPEG for this file, including pages below org_page that
                // deljpgfrom_page keeps, because all pages changed.
                DirectoryInfo xxf = new DirectoryInfo(Path.Combine(localdir, "temp"));
                FileInfo[] filesf = xxf.GetFiles(fname + "_*.jpg"); //Getting all images.
                foreach (FileInfo imgf in filesf)
                {
                    System.IO.File.Delete(imgf.FullName);
                }
                getimagofdocid(docid, pageview, org_page, fname);
                rebuild_small(org_page);
            }
        }
        /// <summary>
        /// Each cached name ends in a three-digit page number. An ordinal string compare of &gt;= 0
        /// means "this page or later": for page 5, "_004" is kept and "_005" and "_012" are
        /// deleted.
        /// </summary>
        public void deljpgfrom_page(int pagenr, string fname)
        {
            string tmp1 = pagenr.ToString("D3");
            // The letterhead preview is cleared first so it is built again for the changed pages.
            Letterhead_VergeetVoorbeeld();
            DirectoryInfo xxf = new DirectoryInfo(Path.Combine(localdir, "temp"));
            FileInfo[] filesf = xxf.GetFiles(fname + "_*.jpg"); //Getting all images.
            foreach (FileInfo imgf in filesf)
            {
                string fd = System.IO.Path.GetFileNameWithoutExtension(imgf.FullName);
                if (string.Compare(fd.Substring(fd.Length - 3, 3), tmp1) > -1)
                {
                    System.IO.File.Delete(imgf.FullName);
                }
            }
        }                      //remove all jpgs of actifile from pagenr on
        public int getimagof(string inpfile, System.Windows.Forms.PictureBox plaats, int pagenr)
        {
            // Returns without drawing anything when the file is gone. The cache path uses the
            // fname field, not the inpfile argument.
            if (!File.Exists(inpfile)) return 0;
            string tmpfich;
            string pg = pagenr.ToString("D3");
            tmpfich = Path.Combine(localdir, "temp", fname + "_" + pg + ".jpg");
            // Renders only on a cache miss. On a miss it also refreshes the page count, the page
            // metrics and the current-page fields from DPL.
            if (!File.Exists(tmpfich))
            {
                string render = Path.Combine(Program.DllDir, "Evriza_render.dll");
                unlockres = DPL.UnlockKey(DEBENU_KEY);
                DPL.SetDPLRFileName(render);
                DPL.SelectDocument(docid);
                curpdf_maxpag = DPL.PageCount();
                maxpagnn.Text = curpdf_maxpag.ToString();
                curpdf_pageh = DPL.PageHeight();
                curpdf_pagew = DPL.PageWidth();
                curpdf_rotation = DPL.PageRotation();
                curpdf_curpag = pagenr;
                curpdf_name = inpfile;
                tmpfich = Path.Combine(localdir, "temp", fname + "_" + pg + ".jpg");
                if (File.Exists(tmpfich))
                {
                    File.Delete(tmpfich);
                }
                DPL.SelectRenderer(3);
                DPL.SetJPEGQuality(85);
                // Renders a single page to JPEG at quality 85 with 200.0 as the first argument;
                // any result other than 1 gets a generic error box.
                if (DPL.RenderPageToFile((double)200.0, pagenr, 1, tmpfich) != 1)  //begin 1, end 1
                    MessageBox.Show("Image from file failed", "PDFixer");
            }
            // The cached or newly rendered image is loaded and the box is made visible, even when
            // rendering reported a failure.
            loadimage(tmpfich, plaats);
            plaats.Visible = true;
            return 0;
        }
        public int getimagofdocid(int docid0, System.Windows.Forms.PictureBox plaats, int pagenr, string filenaam)
        {
            // If a letterhead preview is showing for the active page, show THAT instead so the
            // user sees whether the page got the header (toggle off to show the raw original).
            if (Letterhead_TryShowPreview(docid0, plaats, pagenr, filenaam)) return 0;
            string tmpfich;
            string pg = pagenr.ToString("D3");
            tmpfich = Path.Combine(localdir, "temp", filenaam + "_" + pg + ".jpg");
            if (!File.Exists(tmpfich))
            {
                string render = Path.Combine(Program.DllDir, "Evriza_render.dll");
                DPL.SetDPLRFileName(render);
                // Renders only when DPL confirms that docid0 is selected. The cache file name
                // comes from filenaam, so different names never share images.
                int didOp = DPL.SelectDocument(docid0);
                if (didOp == 1)
                {
                    DPL.SelectRenderer(3);
                    DPL.SetJPEGQuality(85);
                    if (DPL.RenderPageToFile((double)200.0, pagenr, 1, tmpfich) != 1)  //begin 1, end 1
                        MessageBox.Show("Image from file failed", "PDFixer");
                }
            }
            loadimage(tmpfich, plaats);
            plaats.Visible = true;
            return 0;
        }
        private void btnaddpagenr_Click(object sender, EventArgs e)
        {
            // Opens the page-numbering panel and hides the add-page panel and button, which share
            // its position with Doaddnumbers.
            if (File.Exists(inpfile))
            {
                panel11.Visible = true;
                Doaddnumbers.Visible = true;
                panel9.Visible = false;
                Doaddpage.Visible = false;
            }
        }
        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
        }
    }
}
