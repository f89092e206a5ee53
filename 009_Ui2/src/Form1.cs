/*
 * Sets up the main window when it loads and keeps the page column, the thumbnail slots and the
 * per-page overlay objects in step with each other. Form1_Load lays out the centre column, wires
 * the right-hand panel's requests to handlers and the overlay canvas's events back to that panel,
 * restores saved settings and starts an update check. The layout helpers record each centre
 * control's base Left once and then shift every control by how far bp1panel has grown. Overlay
 * objects and their undo histories are kept per page in dictionaries keyed by 1-based page number.
 * The canvas holds only the current page's objects, so SaveCurrentPageOverlays must run before a
 * page switch and LoadPageOverlays after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using PDFixer;
using System.IO;
using TalbeNia;
using TalbeNiaLib = TalbeNia.PDFLibrary;
using RensaRio;

namespace PDFixer
{
        public partial class Form1 : System.Windows.Forms.Form
	{
        private void Form1_Load(object sender, EventArgs e)
        {
            // CaptureCenterLayout runs before InitThumbSlots, so the thumbnail rows InitThumbSlots
            // adds can copy their base Left values from the dictionary it fills.
            ApplyDisplayScaling();
            FixNummeringLayout();
            CaptureCenterLayout();

            addEasePanelControl1.AlignColumn(bp1panel.Top);
            // The handler is attached before InitFold, so any fold change that InitFold raises
            // already refits the column.
            addEasePanelControl1.FoldChanged += (fo, fe) => FitColumnToHeight();
            addEasePanelControl1.InitFold();

            // Het venster start gemaximaliseerd.
            WindowState = FormWindowState.Maximized;

            // Einde kolom op de beschikbare schermhoogte.
            addEasePanelControl1.AutoFoldToFit(this.ClientSize.Height - addEasePanelControl1.Top - 4);
            FitColumnToHeight();
            FitPageViewToPanel();
            InitThumbSlots();

            BouwBlokRechtsboven();

            addEasePanelControl1.SendToBack();



            // Starts empty; it is filled further down only when a command-line argument is
            // present.
            parmfilename = "";

            Settings.Init();

            // This gives the direction combo a valid choice when the designer left it unselected.
            if (cbdirection.SelectedIndex == -1)
            {
                cbdirection.SelectedIndex = 0;
            }

            // Both working folders sit under the per-user local application data folder;
            // Directory.CreateDirectory does nothing when a folder already exists.
            localdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFixer");
            tempdir = Path.Combine(localdir, "Temp");
            Directory.CreateDirectory(Path.Combine(localdir, "temp"));
            Directory.CreateDirectory(tempdir);

            // The library object is created only once, from a DLL in Program.DllDir, and the
            // unlock result is kept in unlockres.
            if (DPL == null)
            {
                DPL = new DebenuPDFLibraryDLL1611.PDFLibrary(Path.Combine(Program.DllDir, "Evriza.dll"));
            }
            unlockres = ((TalbeNiaLib)DPL).UnlockKey(DEBENU_KEY);

            Letterhead_AfterAppInit();

            

            curpdf_maxpag = 0;
            selpage = "1";
            apnotvisible();
            _startView.SetRecentFiles(RecentFiles.GetExisting());

            //  Check for a command line input

            string[] args = System.Environment.GetCommandLineArgs();

            // Note: args[0] is the program path when hosted !!!

            int argcount = args.Length;

            // Only the second argument is used, as the file name; any further arguments are
            // ignored.
            if (argcount > 1)
            {
                String path = args[0];
                String filename = parmfilename = args[1];


            }



            // panel11 takes panel9's spot so the two can swap in place, and both start hidden.
            panel11.Location = panel9.Location;
            panel11.Visible = false;



            panel9.Visible = false;


            country = SuiteConfig.SuiteLanguage(); ;


            // The language must be initialised before the combo sync, translateKW and the panel
            // translations below.
            Lang.Init(country);

            // Taalkeuze-combo op de actieve taal zetten
            int li = Array.IndexOf(new[] { "nl", "en", "de", "fr", "es", "it", "pt", "pl", "sv", "ru", "ja", "zh", "ar", "tr" }, Lang.ActiveLang);
            // The array order has to match the order of the combo's items; a language not in the
            // list falls back to index 0. For example, "de" gives index 2.
            _suppressLangChange = true;
            // The flag is raised only for this one assignment, so the change handler can tell this
            // sync apart from a user choice.
            cmbLang.SelectedIndex = li >= 0 ? li : 0;
            _suppressLangChange = false;
            // Demo-set Letterhead meetaalig maken
            LetterheadDemoSet.VerversNaTaalwissel(DPL);
            Letterhead_RenderPreview();


            string cur_rot;


            // All of these values come from the "Rotate" settings section; a missing key yields
            // the default shown. int.Parse expects the stored text to be an integer.
            cur_rot = Settings.Get("Rotate", "Boven_Onder", "0");
            comboBox1.SelectedIndex = int.Parse(cur_rot);

            cur_rot = Settings.Get("Rotate", "Links_rechts", "0");
            comboBox2.SelectedIndex = int.Parse(cur_rot);


            cur_rot = Settings.Get("Rotate", "Char_setindex", "4");
            comboBox3.SelectedIndex = int.Parse(cur_rot);


            textBox4.Text = Settings.Get("Rotate", "Char_Size", "11");


            textBox1.Text = Settings.Get("Rotate", "Start_page", "1");

            textBox2.Text = Settings.Get("Rotate", "Start_pagenum", "1");

            textBox3.Text = Settings.Get("Rotate", "Page_Mask", " - # -");



            cur_rot = Settings.Get("Rotate", "Marge_TopBot", "20");
            // The margin defaults are 20 for top/bottom and 20 for left/right, the same as the
            // defaults passed to Settings.Get.
            margetopbot.Value = int.Parse(cur_rot);

            cur_rot = Settings.Get("Rotate", "Marge_LeftRight", "20");
            margelr.Value = int.Parse(cur_rot);


            // Het werkvenster keert op z'n laatste schermpositie terug.
            Settings.LoadFormPosition(this, "Rotate");


            cbbefore.Checked = true;

            // The window starts with no pending document changes.
            change_in_doc1 = 0;

            translateKW();
            // De rechterkolom herbouwt zich in de huidige taal.
            addEasePanelControl1.ApplyTranslations();

            // A stored "-1" is a legal SelectedIndex and leaves the combo unselected; these checks
            // turn that into the first item.
            if (comboBox1.SelectedIndex < 0)
            {
                comboBox1.SelectedIndex = 0;
            }

            if (comboBox2.SelectedIndex < 0)
            {
                comboBox2.SelectedIndex = 0;
            }

            if (comboBox3.SelectedIndex < 0)
            {
                comboBox3.SelectedIndex = 0;
            }


            // An empty stored text would leave the start fields blank, so they fall back to page
            // 1.
            if (textBox1.Text.Length == 0)
            {
                textBox1.Text = "1";
            }

            if (textBox2.Text.Length == 0)
            {
                textBox2.Text = "1";
            }


            // This only applies when the window is not maximized, where the saved position might
            // have left a different height.
            if (WindowState == FormWindowState.Normal && this.Height != _normalFormHeight)
            {
                this.Height = _normalFormHeight;
            }
            this.KeyDown += Form1_OverlayKeyDown;
            // The panel's file commands reuse the form's existing button handlers, passing this
            // and an empty EventArgs.
            addEasePanelControl1.OpenFileRequested += (o, a) => btnopnfile_Click(this, EventArgs.Empty);
            addEasePanelControl1.SaveFileRequested += (o, a) => btnsavefile_Click(this, EventArgs.Empty);
            addEasePanelControl1.SaveFileAsRequested += (o, a) => btnsaveas_Click(this, EventArgs.Empty);
            addEasePanelControl1.PreviewRequested += (o, a) => AddEase_Preview();
            addEasePanelControl1.PlaatsFotoRequested += (o, a) => AddEase_PlaatsFoto();
            addEasePanelControl1.PlaatsTekstRequested += (o, a) => AddEase_PlaatsTekst();
            addEasePanelControl1.PlaatsInvulVeldRequested += (o, a) => AddEase_PlaatsInvulVeld();
            addEasePanelControl1.VerbergTekstRequested += (o, a) => AddEase_VerbergTekst();
            // The button toggles colour picking, does nothing while no document is open (docid 0),
            // and then tells the panel the new mode.
            addEasePanelControl1.PickWhiteoutColorRequested += (o, a) =>
            {
                if (docid == 0)
                    return;
                if (_overlayCanvas.ColorPickMode)
                    _overlayCanvas.CancelColorPick();
                else
                    _overlayCanvas.BeginColorPick();
                addEasePanelControl1.SetWhiteoutPickActive(_overlayCanvas.ColorPickMode);
            };
            _overlayCanvas.ColorPicked += (o, c) => addEasePanelControl1.SetWhiteoutColor(c);
            _overlayCanvas.ColorHovered += (o, c) => addEasePanelControl1.PreviewWhiteoutColor(c);
            _overlayCanvas.ColorPickLockChanged += (o, a) => addEasePanelControl1.SetWhiteoutPickState(true, _overlayCanvas.ColorPickLocked);
            // Ending a pick clears the panel's pick state and restores the colour it showed before
            // hovering began.
            _overlayCanvas.ColorPickEnded += (o, a) =>
            {
                addEasePanelControl1.SetWhiteoutPickState(false, false);
                addEasePanelControl1.RestoreWhiteoutColor();
            };
            // These delegates let the panel open font and colour editing, and apply size changes,
            // on the canvas's current selection.
            addEasePanelControl1.FontDialogForSelection = EditSelectedObjectFont;
            addEasePanelControl1.ColorDialogForSelection = EditSelectedObjectColor;
            addEasePanelControl1.SizeChangedForSelection = ApplySelectedObjectSize;
            _overlayCanvas.SelectionChanged += (o, a) =>
            {
                // The font comes from a text or form-field object; the colour comes only from a
                // text object, so other selections pass null.
                Font f = ((_overlayCanvas.SelectedObject as TextOverlayObject)?.Font)
                         ?? (_overlayCanvas.SelectedObject as FormFieldOverlayObject)?.Font;
                if (f != null) addEasePanelControl1.ShowSelectionFont(f);
                addEasePanelControl1.ShowSelectionColor((_overlayCanvas.SelectedObject as TextOverlayObject)?.ForeColor);
            };
            // The resized bounds are stored under the stamp's id in "StampPos", which is what lets
            // the next placement of the same stamp reuse that size.
            _overlayCanvas.ObjectManipulated += (obj) =>
            {
                // v15: een op maat herschaalde stempel bewaren; de volgende
                // plaatsing neemt diezelfde grootte.
                if (obj is ImageOverlayObject io && !string.IsNullOrEmpty(io.StampId))
                    Settings.Set("StampPos", io.StampId, NormRectToString(io.NormalizedBounds));
            };
            _overlayCanvas.ContentChanged += (o, a) =>
            {
                // With no page loaded (currentOverlayPage 0) there is no thumbnail to refresh.
                if (currentOverlayPage > 0)
                    UpdateThumbnailForPage(currentOverlayPage);
            };
            // This maps a canvas pixel to the matching pixel of the rendered page bitmap. The long
            // cast keeps the product from overflowing int. For a 500 px canvas over a 1000 px
            // bitmap, x=250 gives 500, and x=500 gives 1000, which is clamped to 999.
            _overlayCanvas.ColorSampler = (ptrPx) =>
            {
                var bmp = pageview.Image as Bitmap;
                if (bmp == null || _overlayCanvas.Width < 1 || _overlayCanvas.Height < 1)
                    return null;
                int rx = (int)((long)ptrPx.X * bmp.Width / _overlayCanvas.Width);
                int ry = (int)((long)ptrPx.Y * bmp.Height / _overlayCanvas.Height);
                rx = Math.Max(0, Math.Min(bmp.Width - 1, rx));
                ry = Math.Max(0, Math.Min(bmp.Height - 1, ry));
                return bmp.GetPixel(rx, ry);
            };
            addEasePanelControl1.RemoveSelectedRequested += (o, a) => AddEase_RemoveSelected();
            // Each press grows or shrinks the selected object by 6 units.
            addEasePanelControl1.ImageResizePlusRequested += (o, a) => AddEase_ResizeSelected(6);
            addEasePanelControl1.ImageResizeMinusRequested += (o, a) => AddEase_ResizeSelected(-6);
            addEasePanelControl1.UndoRequested += (o, a) => _overlayCanvas.Undo();
            addEasePanelControl1.RedoRequested += (o, a) => _overlayCanvas.Redo();
            addEasePanelControl1.ScanPageRequested += (o, a) => AddEase_ScanPage();
            addEasePanelControl1.ReplaceDetectedImageRequested += (o, a) => AddEase_ReplaceDetectedImage();
            addEasePanelControl1.ReplaceDetectedTextRequested += (o, a) => AddEase_ReplaceDetectedText();
            addEasePanelControl1.PlaceSignatureRequested += (o, a) => AddEase_PlaceSignature();
            addEasePanelControl1.PlaceNameRequested += (o, a) => AddEase_PlaceName();
            addEasePanelControl1.PlaceCrossRequested += (o, a) => AddEase_PlaceSymbol(SymbolOverlayObject.SymbolKind.Cross, Color.Black);
            addEasePanelControl1.PlaceCheckmarkRequested += (o, a) => AddEase_PlaceSymbol(SymbolOverlayObject.SymbolKind.Checkmark, Color.Black);
            addEasePanelControl1.TransparentSignatureRequested += (o, a) => ModifyPage_Click(this, EventArgs.Empty);
            addEasePanelControl1.MakeTransparentRequested += (o, path) => OpenSignTool(path);
            // A preset or custom stamp is first rendered to a PNG file and then placed with its
            // stamp id, so any size saved under "StampPos" for that id applies.
            addEasePanelControl1.PlacePresetStampRequested += (o, key) => AddEase_PlaceStampPng(StampFactory.RenderToFile(key), StampFactory.StampId(key));
            addEasePanelControl1.PlaceCustomStampRequested += (o, cs) => AddEase_PlaceStampPng(StampFactory.RenderToFile(cs), StampFactory.StampId(cs));

            // Bij het tonen: kolom bovenaan zetten en het layoutrapport schrijven.
            Shown += (sh, eh) => BeginInvoke(new Action(() =>
            {
                // BeginInvoke defers this until the Shown handling has finished; any failure while
                // writing the layout report is swallowed.
                addEasePanelControl1.ScrollColumnToTop();
                try { LayoutDebug.Write(BuildLayoutReport()); } catch { }
            }));

            // v16.21: het gewone venster start zonder document - werkknoppen uit
            SetDocumentUiVisible(false);
            // No document is open at start, so both panels begin in their no-document state;
            // lhPanel is checked for null first.
            addEasePanelControl1.SetDocumentLoaded(false);
            if (lhPanel != null)
                lhPanel.SetDocumentLoaded(false);

            btnopnfile_exec();

            LicenseUi_Startup();
            Telemetry.MaybeUploadStale();

            // Updatecontrole; het resultaat wordt op de hoofdthread getoond.
            if (Policy.AutoUpdateEnabled && !PackageContext.IsPackaged)
                UpdateChecker.CheckAsync(() =>
                {
                    // The callback can arrive after the window is gone, so it returns early
                    // without a handle, and otherwise marshals the UI work onto the form's thread
                    // with BeginInvoke.
                    if (!IsHandleCreated) return;
                    BeginInvoke(new Action(() =>
                    {
                        // Controls.Find searches child controls recursively by name; if a control
                        // is not found, its part of the UI is skipped.
                        var lbl = Controls.Find("lblVersionInfo", true);
                        var bt = Controls.Find("btnDownload", true);
                        if (lbl.Length > 0)
                        {
                            // A missing translation falls back to the built-in format text, which
                            // keeps the {0} placeholder for string.Format.
                            string fCur = Lang.Get("upd_current"), fLatest = Lang.Get("upd_newer");
                            if (string.IsNullOrEmpty(fCur)) fCur = "Huidige versie: {0}";
                            if (string.IsNullOrEmpty(fLatest)) fLatest = "Nieuwste versie: {0}";
                            lbl[0].Text = string.Format(fCur, UpdateChecker.CurrentVersion)
                                     + "\r\n" + string.Format(fLatest, UpdateChecker.LatestVersion)
                                     + "\r\n" + UpdateChecker.DownloadFilename;
                            lbl[0].Visible = true;
                        }
                        if (bt.Length > 0)
                        {
                            string fTip = Lang.Get("upd_tooltip");
                            if (string.IsNullOrEmpty(fTip)) fTip = "Download versie {0}";
                            var tt = new ToolTip();
                            tt.SetToolTip(bt[0], string.Format(fTip, UpdateChecker.LatestVersion));
                            // btnLicense's top-right corner is converted through screen
                            // coordinates into form client coordinates, and the button is centred
                            // on btnLicense vertically. For example, heights of 30 and 20 give a 5
                            // px offset.
                            Point loc = btnLicense.Parent.PointToScreen(new Point(btnLicense.Right, btnLicense.Top));
                            Point c = PointToClient(loc);
                            bt[0].Location = new Point(c.X + 12, c.Y + (btnLicense.Height - bt[0].Height) / 2);
                            if (lbl.Length > 0)
                                lbl[0].Location = new Point(bt[0].Right + 6, bt[0].Top);
                            bt[0].Visible = true;
                        }

                        btnhelp.Visible = false;

                        // Per nieuwe versie wordt maar één keer gevraagd.
                        if (Settings.Get("Opties", "UpdatePromptedVersion", "") != UpdateChecker.LatestVersion)
                        {
                            // The version is recorded before the question is asked, so both Yes
                            // and No count as prompted and the question is not shown again for
                            // that version.
                            Settings.Set("Opties", "UpdatePromptedVersion", UpdateChecker.LatestVersion);
                            string fAsk = Lang.Get("upd_available");
                            if (string.IsNullOrEmpty(fAsk))
                                fAsk = "Er is een nieuwe versie van PDFixer: {0} (je gebruikt {1}).\n\nNu bijwerken? PDFixer wordt gesloten, bijgewerkt en opnieuw gestart.\nKies \"Nee\" om later bij te werken via het downloadicoon rechtsboven.";
                            Telemetry.UpdatePromptShown();
                            if (MessageBox.Show(this, string.Format(fAsk, UpdateChecker.LatestVersion, UpdateChecker.CurrentVersion),
                                    "PDFixer Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            {
                                Telemetry.UpdateClicked();
                                // _startUpdateFlow may be null; the return skips the "later"
                                // telemetry for a Yes answer.
                                _startUpdateFlow?.Invoke(false);
                                return;
                            }
                            Telemetry.UpdateLater();
                        }
                    }));
                });
        }

        private void addEasePanelControl1_Load(object sender, EventArgs e)
        {
        }

        // ---------------------------------------------------------------
        // Zonder open document vult de pagina het kader van bp1panel.
        // ---------------------------------------------------------------
        private void FitPageViewToPanel()
        {
            // With a document open, ResizePageView sizes the page instead; here the view fills the
            // panel less a 6 px margin, with at least 1 px.
            if (docid != 0)
                return;
            EnsureCenterLayout();
            pageview.Size = new Size(Math.Max(1, bp1panel.ClientSize.Width - 6),
                Math.Max(1, bp1panel.ClientSize.Height - 6));
        }

        private void InitThumbSlots()
        {
            // Returning early when the lists are already filled makes repeat calls harmless.
            if (_thumbPanels.Count > 0)
                return;
            _thumbPanels.AddRange(new[] { panel1, panel2, panel3, panel4, panel5, panel6, panel7, panel8 });
            _thumbPbs.AddRange(new[] { pb1, pb2, pb3, pb4, pb5, pb6, pb7, pb8 });
            _thumbDps.AddRange(new[] { dp1, dp2, dp3, dp4, dp5, dp6, dp7, dp8 });

            // Paginaregelbalk (Op pag, richting) boven de draaiknoppen;
            // de thumbnails schuiven eronder.
            try
            {
                // y is the top of the page-number bar before it moves; the thumbnails are later
                // pulled up by however far panel1 sits below it.
                int y = Math.Min(label3.Top, cbdirection.Top);
                // bodyLs is how far bp1panel is already wider than its base. Subtracting it turns
                // a current Left back into a base Left, because EnsureCenterLayout adds the shift
                // again. For example, a base of 400 and a current width of 460 give 60.
                int bodyLs = Math.Max(0, bp1panel.Width - _bp1BaseWidth); // pagina breder gesleept -> band erin
                // Rechts uitlijnen in één regel met Op pag:
                cbdirection.Top = btnrotatepage.Top - cbdirection.Height - 6;
                cbdirection.Left = btnrotatepage.Right - cbdirection.Width;
                label3.TextAlign = ContentAlignment.MiddleRight;
                label3.Left = cbdirection.Left - label3.Width - 6;
                label3.Top = cbdirection.Top + (cbdirection.Height - label3.Height) / 2;
                // CaptureCenterLayout is al gelopen: regelbalk-basis bijwerken
                if (_centerBaseLeft != null)
                {
                    // Without this update, the next EnsureCenterLayout would move the bar back to
                    // its designer position.
                    _centerBaseLeft[label3] = label3.Left - bodyLs;
                    _centerBaseLeft[cbdirection] = cbdirection.Left - bodyLs;
                }
                // Only the outer panels and labels move; each picture box lives inside its panel
                // and moves with it.
                int dy = panel1.Top - y;
                if (dy > 0)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        _thumbPanels[i].Top -= dy;
                        _thumbDps[i].Top -= dy;
                    }
                }

                // Extra thumbnails onder de eerste 8: zoveel rijen als er
                // in het venster passen (hoogstens 24).
                int step = panel3.Top - panel1.Top;
                int dpGap = dp7.Top - panel7.Top;
                int reserved = this.ClientSize.Height - 10;
                if (step <= 0)
                    return;

                // Up to 24 extra rows of two slots are cloned from the panel7/panel8 row, stopping
                // at the first row whose label would end within 10 px of the bottom of the client
                // area.
                for (int k = 1; k <= 24; k++)
                {
                    int ty = panel7.Top + step * k;
                    if (ty + dpGap + dp7.Height + 4 > reserved)
                        break;
                    foreach (var tpl in new[] { (P: panel7, Dp: dp7, Pb: pb7),
                                                (P: panel8, Dp: dp8, Pb: pb8) })
                    {
                        var np = new Panel
                        {
                            Location = new Point(tpl.P.Left, ty),
                            Size = tpl.P.Size,
                            BorderStyle = tpl.P.BorderStyle,
                            BackColor = Color.DarkGray,
                            Visible = _thumbUiVisible
                        };
                        var npb = new PictureBox
                        {
                            Bounds = tpl.Pb.Bounds,
                            BorderStyle = tpl.Pb.BorderStyle,
                            BackColor = tpl.Pb.BackColor,
                            SizeMode = tpl.Pb.SizeMode,
                            Visible = false,
                            TabStop = false
                        };
                        // The index is copied into a per-slot local before the slot is added, so
                        // each click handler captures its own slot number, which equals the list
                        // position it is about to take.
                        int mijnIndex = _thumbPbs.Count;
                        npb.Click += (s, e) => ThumbClick(mijnIndex);
                        np.Controls.Add(npb);
                        var ndp = new Label
                        {
                            Location = new Point(tpl.Dp.Left, tpl.Dp.Top + step * k),
                            Size = tpl.Dp.Size,
                            Font = tpl.Dp.Font,
                            TextAlign = tpl.Dp.TextAlign,
                            BackColor = tpl.Dp.BackColor,
                            Text = "",
                            Visible = _thumbUiVisible
                        };
                        this.Controls.Add(np);
                        this.Controls.Add(ndp);
                        np.SendToBack();
                        ndp.SendToBack();
                        _thumbPanels.Add(np);
                        _thumbPbs.Add(npb);
                        _thumbDps.Add(ndp);
                        if (_centerBaseLeft != null)
                        {
                            // Cloned slots take their template's base Left, so EnsureCenterLayout
                            // shifts them in line with the originals.
                            _centerBaseLeft[np] = _centerBaseLeft.ContainsKey(tpl.P) ? _centerBaseLeft[tpl.P] : np.Left;
                            _centerBaseLeft[ndp] = _centerBaseLeft.ContainsKey(tpl.Dp) ? _centerBaseLeft[tpl.Dp] : ndp.Left;
                        }
                    }
                }
                // The scroll bar spans from the first slot to the bottom of the last one,
                // including the added rows.
                pagescroll2.Top = panel1.Top;
                pagescroll2.Height = _thumbPanels[_thumbPanels.Count - 1].Bottom - panel1.Top;
            }
            catch
            {
                // layout blijft op z'n plek bij onverwachte controlwaarden
            }
        }

        private void ThumbClick(int index)
        {

            // Out-of-range indexes and slots whose label is empty (no page shown) are ignored.
            if (index < 0 || index >= _thumbDps.Count)
                return;
            if (string.IsNullOrEmpty(_thumbDps[index].Text))
                return;

            if (panel9.Visible)
                paneluit();

            // The current page's objects and history are stored before selpage changes, so they
            // stay with the page they were made on.
            SaveCurrentPageOverlays();

            // Thumbnail selecteert normaal; ctrl+klik voegt de pagina toe
            // aan de meervoudige selectie.
            selpage = _thumbDps[index].Text;
            adjust_pagnr(selpage);
            // A plain click clears the multi-selection through paneluit; Ctrl+click appends the
            // page to listBox1 instead.
            if ((Control.ModifierKeys & Keys.Control) != Keys.Control)
            {
                paneluit();
            }
            else
            {
                listBox1.Items.Add(selpage);
                listBox1.Refresh();
            }
            _thumbPanels[index].BackColor = Color.Blue;

            // The large view is navigated with act_pagei rather than the selpage string.
            NavigateLargeView(act_pagei);

        }

        // ---------------------------------------------------------------
        // Uitgangsposities van de middenkolom vastleggen; EnsureCenterLayout
        // schuift ze mee met de breedte van bp1panel.
        // ---------------------------------------------------------------
        private void CaptureCenterLayout()
        {
            // The base width and each control's base Left are captured once. _clusterBaseRight
            // becomes the rightmost edge of the group, which EnsureCenterLayout uses to keep the
            // group inside the window.
            _bp1BaseWidth = bp1panel.Width;
            _centerBaseLeft = new Dictionary<Control, int>();
            _clusterBaseRight = 0;
            foreach (Control c in new Control[]
            {
                panel1, panel2, panel3, panel4, panel5, panel6, panel7, panel8,
                dp1, dp2, dp3, dp4, dp5, dp6, dp7, dp8, pagescroll2, resetsel, label3, cbdirection,
                btnrotatepage, btnrotatefile, btnmoveup, btnmovedown, btndelpage,
                btnaddpage, btnaddpagenr, panel9, panel10, Doaddpage, lhPanel
            })
            {
                _centerBaseLeft[c] = c.Left;
                if (c.Left + c.Width > _clusterBaseRight)
                    _clusterBaseRight = c.Left + c.Width;
            }
            // This covers slots added before capture; on first load the list still holds fewer
            // than 9 entries, so the loop does nothing.
            for (int i = 8; i < _thumbPanels.Count; i++)
            {
                _centerBaseLeft[_thumbPanels[i]] = _thumbPanels[i].Left;
                _centerBaseLeft[_thumbDps[i]] = _thumbDps[i].Left;
            }
        }

        private void EnsureCenterLayout()
        {
            // It does nothing before CaptureCenterLayout or when the height left below bp1panel's
            // top is under 100 px.
            if (_centerBaseLeft == null)
                return;
            int h = this.ClientSize.Height - bp1panel.Top - 8;
            if (h < 100)
                return;
            // Without a document, the 210x297 A4 proportions set the column width.
            double pw = 210.0, ph = 297.0;
            if (docid != 0 && curpdf_pagew > 0 && curpdf_pageh > 0)
            {
                pw = curpdf_pagew;
                ph = curpdf_pageh;
            }
            // paginabreedte volgt de verhouding van de pagina
            int want = (int)Math.Ceiling((h - 6) * pw / ph) + 6 - _bp1BaseWidth;
            // maxShift keeps the group's right edge 12 px inside the client area. Because the
            // lower bound is applied last, the 220 px minimum column width wins when the two
            // conflict.
            int maxShift = this.ClientSize.Width - 12 - _clusterBaseRight;
            if (want > maxShift)
                want = maxShift;
            int minShift = Math.Min(0, maxShift);
            int colMin = 220 - _bp1BaseWidth; // kolom nooit smaller dan 220
            if (minShift < colMin)
                minShift = colMin;
            if (want < minShift)
                want = minShift;
            bp1panel.Width = _bp1BaseWidth + want;
            foreach (var kv in _centerBaseLeft)
                kv.Key.Left = kv.Value + want;
            // These controls are not in the dictionary and follow their partners instead.
            panel11.Left = panel9.Left;
            Doaddnumbers.Left = Doaddpage.Left;
            // Blok rechtsboven schuift mee met lhPanel.
            if (_topRightBaseLeft != null && lhPanel != null)
                foreach (var kv in _topRightBaseLeft)
                    kv.Key.Left = lhPanel.Right + kv.Value;
        }

        // ---------------------------------------------------------------
        // Schaal = min(panel / pagina) x zoomfactor -> de pagina schaalt
        // mee bij elk venster.
        // ---------------------------------------------------------------
        private void ResizePageView()
        {
            // It does nothing until a page size is known; FitPageViewToPanel covers the
            // no-document case.
            if (curpdf_pagew == 0 || curpdf_pageh == 0)
                return;
            EnsureCenterLayout();

            int maxw = bp1panel.ClientSize.Width - 6;
            int maxh = bp1panel.ClientSize.Height - 6;
            if (maxw <= 0 || maxh <= 0)
                return;

            // For a 600x800 area and a 595x842 page, the ratios are 1.008 and 0.950, so the
            // smaller one gives 565x800 at a zoom of 1.
            double scale = Math.Min((double)maxw / curpdf_pagew, (double)maxh / curpdf_pageh)
                           * zoomFactor;
            pageview.ClientSize = new Size(Math.Max(1, (int)(curpdf_pagew * scale)),
                                           Math.Max(1, (int)(curpdf_pageh * scale)));
            pageview.SizeMode = PictureBoxSizeMode.StretchImage;
            // The overlay canvas gets the same scale, so objects stay aligned with the stretched
            // page image.
            _overlayCanvas.PageScale = (float)scale;
        }
        // ---------------------------------------------------------------
        // Overlay persistentie helpers
        // ---------------------------------------------------------------

        private void ClearOverlays()
        {
            // Clears the stored objects and histories of every page, not just the canvas.
            allPageOverlays.Clear();
            _pageHistories.Clear();
            _overlayCanvas.SetObjects(new List<PdfOverlayObject>());
            currentOverlayPage = 0;
        }

        // Overlay-sleutels (paginanummers) volgen mee wanneer pagina's
        // van nummer veranderen.
        // nieuw: huidig paginanr -> nieuw nr (1-based)
        private void RenumberOverlays(Func<int, int> nieuw)
        {
            // Ook de historie verhuist mee met de pagina.
            if (allPageOverlays.Count == 0 && _pageHistories.Count == 0 && currentOverlayPage <= 0)
                return;
            // The dictionary is copied before clearing, because it is rebuilt under the new keys.
            var oud = new Dictionary<int, List<PdfOverlayObject>>(allPageOverlays);
            allPageOverlays.Clear();
            foreach (var kv in oud)
            {
                int nw = nieuw(kv.Key);
                // A mapping below 1 drops that page's objects. For example, after deleting page 3,
                // the mapping takes 3 to 0 and 4 to 3.
                if (nw < 1)
                    continue; // pagina bestaat niet meer
                foreach (var o in kv.Value)
                    o.PageNumber = nw;
                List<PdfOverlayObject> bestaand;
                // When two old pages map to the same new number, their object lists are merged.
                if (allPageOverlays.TryGetValue(nw, out bestaand))
                    bestaand.AddRange(kv.Value); // samenvoegen
                else
                    allPageOverlays[nw] = kv.Value;
            }
            var oudH = new Dictionary<int, OverlayCanvas.History>(_pageHistories);
            _pageHistories.Clear();
            foreach (var kv in oudH)
            {
                int nw = nieuw(kv.Key);
                // For histories, the first one mapped to a number is kept and later ones are
                // dropped.
                if (nw >= 1 && !_pageHistories.ContainsKey(nw))
                    _pageHistories[nw] = kv.Value;
            }
            if (currentOverlayPage > 0)
            {
                // The page shown on the canvas is renumbered too, or set to 0 when it no longer
                // exists.
                int nw = nieuw(currentOverlayPage);
                currentOverlayPage = nw >= 1 ? nw : 0;
            }
        }

        private void SaveCurrentPageOverlays()
        {
            // With no page loaded there is nothing to store.
            if (currentOverlayPage <= 0)
                return;
            _overlayCanvas.Deselect();
            // Detected image and text blocks are left out of the stored list.
            var toSave = new List<PdfOverlayObject>();
            foreach (var obj in _overlayCanvas.GetObjects())
                if (!(obj is DetectedImageObject) && !(obj is DetectedTextBlockObject))
                    toSave.Add(obj);
            // Eerst thumbnail bijwerken (gebruikt nog actieve overlay-objecten)
            UpdateThumbnailForPage(currentOverlayPage);
            // An empty page has its key removed, so allPageOverlays only holds pages that have
            // objects.
            if (toSave.Count > 0)
                allPageOverlays[currentOverlayPage] = toSave;
            else
                allPageOverlays.Remove(currentOverlayPage);
            // After the history is captured the canvas is emptied; LoadPageOverlays then fills it
            // for the next page.
            _pageHistories[currentOverlayPage] = _overlayCanvas.CaptureHistory();
            _overlayCanvas.SetObjects(new List<PdfOverlayObject>());
        }

        private void UpdateThumbnailForPage(int pageNum)
        {
            PictureBox target = null;
            string pageStr = pageNum.ToString();
            // The thumbnail slot is found by its label text, so a page without a visible slot gets
            // no update.
            for (int i = 0; i < _thumbDps.Count && target == null; i++)
                if (_thumbDps[i].Text == pageStr)
                    target = _thumbPbs[i];
            if (target == null || !target.Visible || pageview.Width <= 0 || pageview.Height <= 0)
                return;

            // Render de huidige pagina in een bitmap.
            var bmp = new Bitmap(pageview.Width, pageview.Height);
            // The page image is drawn first, then the overlay objects are painted on top without
            // the detected objects, and the result is scaled down into the slot.
            pageview.DrawToBitmap(bmp, new Rectangle(0, 0, pageview.Width, pageview.Height));

            using (Graphics g = Graphics.FromImage(bmp))
                _overlayCanvas.PaintObjectsOnly(g, skipDetected: true);

            var resized = new Bitmap(target.Width, target.Height);
            using (Graphics g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, 0, 0, target.Width, target.Height);
            }
            bmp.Dispose();

            // The old image is disposed only after the new one is assigned, so the picture box
            // never shows a disposed bitmap.
            var old = target.Image;
            target.Image = resized;
            old?.Dispose();
        }

        private void LoadPageOverlays(int page)
        {
            currentOverlayPage = page;
            List<PdfOverlayObject> stored;
            // The canvas gets a copy of the stored list, so adding or removing canvas objects does
            // not change the stored list until the next save.
            if (allPageOverlays.TryGetValue(page, out stored))
                _overlayCanvas.SetObjects(new List<PdfOverlayObject>(stored));
            else
                _overlayCanvas.SetObjects(new List<PdfOverlayObject>());

            OverlayCanvas.History savedHistory;
            if (_pageHistories.TryGetValue(page, out savedHistory))
            {
                _overlayCanvas.RestoreHistory(savedHistory);
                // The history is removed once restored, because SaveCurrentPageOverlays captures
                // it again when leaving the page.
                _pageHistories.Remove(page); // historie staat weer op het canvas
            }

            _overlayCanvas.Deselect();
        }
    }

}
