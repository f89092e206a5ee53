/*
 * Puts user edits (text, images, form fields, whiteouts, signatures, stamps, symbols) on PDF pages
 * as overlay objects on a canvas, then either writes them into a preview copy or draws them
 * permanently into the open document. Placement methods size each object in canvas pixels, tag it
 * with the current overlay page and hand it to `_overlayCanvas`. The per-page lists in
 * `allPageOverlays` are the shared state. `SaveCurrentPageOverlays` must run before anything reads
 * those lists, so the canvas's current page is included. `DrawOverlaysInto` is the single path
 * that renders the lists into a PDF library instance, for both preview and final output. The
 * form's key handler routes shortcuts to these actions, and to undo, zoom and page navigation.
 */
using PDFixer.Ui2;

namespace PDFixer {
    public partial class Form1 : System.Windows.Forms.Form {
        private void AddEase_Preview() {
            // With no open document there is nothing to preview.
            if (docid == 0) return;
            string previewPath = System.IO.Path.Combine(ExternallyVisibleTempDir(), "Evriza_Preview.pdf");
            // An old preview is deleted first, so a failed load below leaves no file and nothing
            // gets opened.
            if (System.IO.File.Exists(previewPath)) System.IO.File.Delete(previewPath);
            // Flushes the canvas into `allPageOverlays`, so the current page's unsaved edits are
            // part of the preview.
            SaveCurrentPageOverlays();
            bool hasOverlays = false;
            foreach (var kv in allPageOverlays)
                if (kv.Value.Count > 0) { hasOverlays = true; break; }
            bool wantLetterhead = Letterhead_WantInCopy();
            // A plain save is enough only when no overlays, no letterhead and no trial watermark
            // apply. Every other case goes through a separate library instance, so the open
            // document `DPL` is never changed by a preview.
            if (!hasOverlays && !wantLetterhead && LicenseUi_OutputUnrestricted())
            { DPL.SaveToFile(previewPath); }
            else
            {
                // The document is saved to a side file and loaded into a second library, where
                // overlays, letterhead and watermark are drawn on the copy.
                string tmpBase = previewPath + ".base";
                DPL.SaveToFile(tmpBase);
                var lib = new DebenuPDFLibraryDLL1611.PDFLibrary(System.IO.Path.Combine(Program.DllDir,"Evriza.dll"));
                try {
                    lib.UnlockKey(DEBENU_KEY);
                    // A return of 0 from `LoadFromFile` skips all drawing and saving, so no
                    // preview file is written.
                    if (lib.LoadFromFile(tmpBase,"") != 0) { if (hasOverlays) DrawOverlaysInto(lib); Letterhead_ApplyToCopy(lib); StampTrialWatermark(lib); lib.SaveToFile(previewPath); }
                } finally {
                    // Cleanup runs even when drawing throws: the second library is released and
                    // the side file removed, and errors in either step are swallowed.
                    try { lib.ReleaseLibrary(); } catch {}
                    try { System.IO.File.Delete(tmpBase); } catch {}
                }
            }
            // Reloads the canvas with the current page's overlays after the flush above.
            LoadPageOverlays(currentOverlayPage);
            if (System.IO.File.Exists(previewPath)) { OpenDocumentExternally(previewPath); Telemetry.ViewerOpened(); }
        }
        private void StampTrialWatermark(DebenuPDFLibraryDLL1611.PDFLibrary lib) {
            // Licensed output gets no watermark, so this is a no-op then, and also with no
            // library.
            if (lib == null || LicenseUi_OutputUnrestricted()) return;
            var txt = Lang.Get("prev_watermark");
            // Falls back to a built-in text when the language table has no entry.
            if (string.IsNullOrEmpty(txt)) txt = "PDFixer — proefversie";
            try {
                // The font is added once and then selected on every page. Any library exception
                // ends the whole stamping silently through the catch below.
                int fontIdx = lib.AddStandardFont(5);
                int n = lib.PageCount();
                for (int p = 1; p <= n; p++) {
                    lib.SelectPage(p);
                    double pw=lib.PageWidth(), ph=lib.PageHeight();
                    // Drawing uses origin mode 0. Mode 1, the mode `DrawOverlaysInto` uses, is
                    // restored after the loop.
                    lib.SetOrigin(0); lib.SelectFont(fontIdx);
                    double diag=System.Math.Sqrt(pw*pw+ph*ph);
                    lib.SetTextSize(40); double w40=lib.GetTextWidth(txt);
                    // Scales the text so its width is about 55% of the page diagonal, then clamps
                    // it to 9–40. Example: 595×842 page gives a diagonal of about 1031, so the
                    // target is about 567. If the width at size 40 is 400, fit = 40·567/400 ≈
                    // 56.7, clamped to 40. A zero measured width falls back to 24.
                    double fit=w40>0?40*(diag*0.55)/w40:24;
                    lib.SetTextSize(System.Math.Max(9,System.Math.Min(40,fit)));
                    lib.SetTextColor(0.88,0.88,0.91);
                    // The angle follows the page diagonal. For 595×842 it is atan2(842,595) ≈
                    // 54.8°.
                    double angle=System.Math.Atan2(ph,pw)*180/System.Math.PI;
                    double tw=lib.GetTextWidth(txt);
                    // `dx`/`dy` are half the text width projected onto the diagonal. The start
                    // point is shifted back by them, so the text's midpoint lands on the page
                    // centre.
                    double dx=System.Math.Cos(angle*System.Math.PI/180)*tw/2;
                    double dy=System.Math.Sin(angle*System.Math.PI/180)*tw/2;
                    lib.DrawRotatedText(pw/2-dx,ph/2-dy,angle,txt);
                }
                lib.SetOrigin(1);
            } catch {}
        }
        private string ExternallyVisibleTempDir() {
            // Defaults to `tempdir`. A packaged app instead uses a folder under its own package's
            // LocalCache.
            var dir = tempdir;
            if (PackageContext.IsPackaged&&!string.IsNullOrEmpty(PackageContext.FamilyName))
                dir=System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),"Packages",PackageContext.FamilyName,"LocalCache","Local","PDFixer","Temp");
            // `CreateDirectory` does nothing if the folder exists, so every caller gets an
            // existing directory.
            System.IO.Directory.CreateDirectory(dir); return dir;
        }
        private static void OpenDocumentExternally(string path) {
            // The path is quoted so that spaces in it stay one argument for explorer.exe.
            System.Diagnostics.Process.Start("explorer.exe","\""+path+"\"");
        }
        private void DrawAllOverlaysToPDF() {
            // Flattens all overlays into the open document `DPL` itself. This is the permanent
            // counterpart of the preview.
            SaveCurrentPageOverlays();
            // Returns only when no page has an entry at all. Pages with empty lists are skipped
            // later by `DrawOverlaysInto`.
            if (allPageOverlays.Count==0) return;
            var drawn=DrawOverlaysInto(DPL);
            int savedPage=currentOverlayPage;
            // Once drawn, overlays and each page's undo history are dropped, so undo cannot bring
            // back objects that are now page content.
            allPageOverlays.Clear(); _pageHistories.Clear();
            _overlayCanvas.SetObjects(new System.Collections.Generic.List<PdfOverlayObject>());
            // Keeps the page index that was current before the lists and canvas were cleared.
            currentOverlayPage=savedPage;
            // Removes the cached page images of each drawn page, so they get rendered again with
            // the new content.
            foreach (int pn in drawn) deljpgfrom_page(pn,fname);
            // Re-renders only the page being viewed. `savedPage` 0 means no page, so nothing is
            // rendered.
            if (savedPage>0){ DPL.SelectPage(savedPage); getimagofdocid(docid,pageview,savedPage,fname); }
        }
        // One content stream per overlay object.
        private System.Collections.Generic.List<int> DrawOverlaysInto(DebenuPDFLibraryDLL1611.PDFLibrary dpl) {
            // The font registry and the temp file and directory lists are shared by all objects on
            // all pages, and each object's `ApplyToPdf` receives them.
            var fontRegistry=new System.Collections.Generic.Dictionary<string,int>();
            var tempFiles=new System.Collections.Generic.List<string>();
            var tempDirs=new System.Collections.Generic.List<int>();
            var drawn=new System.Collections.Generic.List<int>();
            foreach (var kv in allPageOverlays) {
                int pn=kv.Key; var objs=kv.Value;
                if (objs.Count==0) continue;
                // Origin mode 1 and measurement units 0 are set before page selection and again
                // for each new content stream below. `pageW`/`pageH` are read after
                // `NormalizePage(3)`.
                dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
                dpl.SelectPage(pn);
                dpl.NormalizePage(3);
                double pageW=dpl.PageWidth(), pageH=dpl.PageHeight();
                foreach (var obj in objs) {
                    int csn=dpl.ContentStreamCount();
                    // When the page has no content stream yet, the count 0 itself is used as the
                    // index to select. Otherwise a fresh stream is appended.
                    if (csn!=0) csn=dpl.NewContentStream();
                    dpl.SelectContentStream(csn);
                    dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
                    obj.ApplyToPdf(dpl,pageW,pageH,fontRegistry,tempFiles,tempDirs);
                }
                // Records only pages that had at least one object. `DrawAllOverlaysToPDF` uses
                // this list to drop cached images.
                drawn.Add(pn);
            }
            // Compression runs once, after every page is drawn.
            dpl.CompressContent(); dpl.CompressImages(1); dpl.CompressFonts(1);
            return drawn;
        }
        private System.Drawing.Font MakeOverlayFont() {
            // Any exception from the panel's font property falls back to the system default font.
            try { return addEasePanelControl1.OverlayFont; } catch { return System.Drawing.SystemFonts.DefaultFont; }
        }
        private void AddEase_ResizeSelected(int delta) {
            // Changes the view zoom, not the selected object, in steps of 0.15 clamped to
            // 0.25–4.0. Example: 3.9 + 0.15 is capped at 4.0, and 0.3 − 0.15 becomes 0.25.
            if (delta > 0) zoomFactor = System.Math.Min(4.0, zoomFactor + 0.15);
            else zoomFactor = System.Math.Max(0.25, zoomFactor - 0.15);
            if (docid != 0) ResizePageView();
        }
        private void Form1_OverlayKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Each handled shortcut sets `SuppressKeyPress`, so the key does not also reach the
            // focused control as a character.
            if (e.Control && !e.Alt && e.KeyCode==System.Windows.Forms.Keys.S && !e.Shift) {
                if (docid!=0){SaveCurrentFile();}
                e.Handled=true; e.SuppressKeyPress=true; return;
            }
            if (e.Control && !e.Alt && !e.Shift && e.KeyCode==System.Windows.Forms.Keys.O)
            { btnopnfile_Click(this, System.EventArgs.Empty); e.Handled=true; e.SuppressKeyPress=true; return; }
            // Ctrl+Z with Shift is excluded here so that the next check can treat Ctrl+Shift+Z as
            // redo.
            if (e.Control && !e.Alt && !e.Shift && e.KeyCode==System.Windows.Forms.Keys.Z) {
                _overlayCanvas.Undo();
                e.Handled=true; e.SuppressKeyPress=true; return;
            }
            if (e.Control && !e.Alt && (e.KeyCode==System.Windows.Forms.Keys.Y || (e.Shift && e.KeyCode==System.Windows.Forms.Keys.Z))) {
                _overlayCanvas.Redo();
                e.Handled=true; e.SuppressKeyPress=true; return;
            }
            // Escape deselects only when no text input is active. Otherwise it is left unhandled
            // for the editor, though the method still returns.
            if (e.KeyCode==System.Windows.Forms.Keys.Escape && !e.Control && !e.Alt && !e.Shift) {
                if (!IsTextInputActive()) {
                    _overlayCanvas.Deselect();
                    e.Handled=true;
                }
                return;
            }
            // Ctrl+0 on the main row or the numeric keypad resets zoom to 100%.
            if (e.Control && !e.Alt && !e.Shift && (e.KeyCode==System.Windows.Forms.Keys.D0 || e.KeyCode==System.Windows.Forms.Keys.NumPad0)) {
                zoomFactor=1.0; if (docid!=0) ResizePageView();
                e.Handled=true; e.SuppressKeyPress=true; return;
            }
            // F1 = sneltoetsen
            if (e.KeyCode==System.Windows.Forms.Keys.F1 && !e.Control && !e.Alt && !e.Shift) {
                ShortcutsForm.ShowFor(this,faqpdfinsert);
                e.Handled=true; return;
            }
            // Shift is not checked here, so Ctrl with a plus that needs Shift on some keyboard
            // layouts still zooms.
            if (e.Control && (e.KeyCode==System.Windows.Forms.Keys.Oemplus || e.KeyCode==System.Windows.Forms.Keys.Add)) {
                AddEase_ResizeSelected(1); e.Handled=true; return;
            }
            if (e.Control && (e.KeyCode==System.Windows.Forms.Keys.OemMinus || e.KeyCode==System.Windows.Forms.Keys.Subtract)) {
                AddEase_ResizeSelected(-1); e.Handled=true; return;
            }
            // Ctrl+Shift+D writes a layout report to the debug log, puts it on the clipboard and
            // shows it. A clipboard failure is ignored.
            if (e.Control && e.Shift && e.KeyCode==System.Windows.Forms.Keys.D) {
                var report=BuildLayoutReport();
                LayoutDebug.Write(report);
                try{ System.Windows.Forms.Clipboard.SetText(report); } catch{}
                System.Windows.Forms.MessageBox.Show(report+"\r\n(Gekopieerd naar klembord; ook opgeslagen in:\r\n"+LayoutDebug.LogPath+")","PDFixer — Layout-diagnose",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Asterisk);
                e.Handled=true; return;
            }
            // Page Down/Up (`Next`/`Prior`) move the page scrollbar by one within its range. They
            // are ignored while typing, so text fields keep those keys.
            if ((e.KeyCode==System.Windows.Forms.Keys.Next || e.KeyCode==System.Windows.Forms.Keys.Prior) && !e.Control && !e.Shift && !e.Alt && docid!=0 && !IsTextInputActive()) {
                int np=pagescroll2.Value+(e.KeyCode==System.Windows.Forms.Keys.Next?1:-1);
                if (np>=pagescroll2.Minimum && np<=pagescroll2.Maximum) pagescroll2.Value=np;
                e.Handled=true; return;
            }
            // Home/End jump to the first page (at least 1) or the last one. Control is not
            // checked, so Ctrl+Home/End act the same. The value is only set when it changes.
            if ((e.KeyCode==System.Windows.Forms.Keys.Home || e.KeyCode==System.Windows.Forms.Keys.End) && !e.Shift && !e.Alt && docid!=0 && !IsTextInputActive()) {
                int tp=e.KeyCode==System.Windows.Forms.Keys.Home?System.Math.Max(1,pagescroll2.Minimum):pagescroll2.Maximum;
                if (tp>=pagescroll2.Minimum && tp<=pagescroll2.Maximum && pagescroll2.Value!=tp) pagescroll2.Value=tp;
                e.Handled=true;
            }
        }
        private bool IsTextInputActive() {
            // Follows the `ActiveControl` chain down through nested containers to the innermost
            // focused control.
            var c=this as System.Windows.Forms.Control;
            while (c is System.Windows.Forms.ContainerControl && ((System.Windows.Forms.ContainerControl)c).ActiveControl!=null)
                c=((System.Windows.Forms.ContainerControl)c).ActiveControl;
            if (c is System.Windows.Forms.TextBoxBase) return true;
            var combo=c as System.Windows.Forms.ComboBox;
            // A combo box counts as text input when its list is open or when it is editable, that
            // is, any style other than `DropDownList`.
            return combo != null && (combo.DroppedDown || combo.DropDownStyle != System.Windows.Forms.ComboBoxStyle.DropDownList);
        }
        private bool EditSelectedObjectFont() {
            // Only text and form-field objects have an editable font. For any other selection the
            // method returns false, so the caller can treat the command as not applicable.
            var txt = _overlayCanvas.SelectedObject as TextOverlayObject;
            var fld = _overlayCanvas.SelectedObject as FormFieldOverlayObject;
            System.Drawing.Font cur = txt != null ? txt.Font : fld != null ? fld.Font : null;
            if (cur == null) return false;
            using (var dlg = new System.Windows.Forms.FontDialog()) {
                dlg.Font = cur; dlg.ShowColor = false;
                if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) {
                    // The undo step is pushed just before the change, and only when the dialog is
                    // confirmed, so undo restores the previous font.
                    _overlayCanvas.PushUndoStep();
                    if (txt != null) { txt.Font = dlg.Font; ResizeTextObjectToFit(txt); }
                    else { fld.Font = dlg.Font; GrowFieldToFitFont(fld); }
                    _overlayCanvas.Invalidate();
                    addEasePanelControl1.ShowSelectionFont(dlg.Font);
                }
            }
            // Returns true even when the dialog was cancelled, because the selection did support
            // font editing.
            return true;
        }
        private bool ApplySelectedObjectSize(float size) {
            // Sizes below 1 are ignored but still reported as handled.
            if (size < 1f) return true;
            var txt = _overlayCanvas.SelectedObject as TextOverlayObject;
            var fld = _overlayCanvas.SelectedObject as FormFieldOverlayObject;
            System.Drawing.Font cur = txt != null ? txt.Font : fld != null ? fld.Font : null;
            // An unchanged size (within 0.01) returns true without pushing an undo step. It
            // returns false only when nothing font-capable is selected.
            if (cur == null || System.Math.Abs(cur.Size - size) < 0.01f) return cur != null;
            // Uses the batched undo push, unlike the single `PushUndoStep` of the dialog-based
            // edits.
            _overlayCanvas.PushUndoBatched();
            var f = new System.Drawing.Font(cur.FontFamily, size, cur.Style);
            if (txt != null) { txt.Font = f; ResizeTextObjectToFit(txt); }
            else { fld.Font = f; GrowFieldToFitFont(fld); }
            _overlayCanvas.Invalidate();
            return true;
        }

        private void ResizeTextObjectToFit(TextOverlayObject txt) {
            // Measures in canvas pixels, at font size × `PageScale`. Example: 12 pt at scale 1.5
            // measures with an 18 px font.
            if (txt == null || txt.Font == null || string.IsNullOrEmpty(txt.Text)) return;
            System.Drawing.SizeF m;
            using (var g = this.CreateGraphics())
            using (var f = new System.Drawing.Font(txt.Font.FontFamily, txt.Font.Size * _overlayCanvas.PageScale, txt.Font.Style, System.Drawing.GraphicsUnit.Pixel))
                m = g.MeasureString(txt.Text, f);
            var pageSize = new System.Drawing.SizeF(_overlayCanvas.Width, _overlayCanvas.Height);
            var r = txt.GetScreenBounds(pageSize);
            // Keeps the object's top-left corner and sets its size to the measured text plus 4 px.
            txt.SetFromScreenBounds(new System.Drawing.RectangleF(r.X, r.Y, m.Width + 4f, m.Height + 4f), pageSize);
        }

        private void GrowFieldToFitFont(FormFieldOverlayObject fld) {
            if (fld == null || fld.Font == null) return;
            var pageSize = new System.Drawing.SizeF(_overlayCanvas.Width, _overlayCanvas.Height);
            var r = fld.GetScreenBounds(pageSize);
            // Minimum height is the scaled font size plus 6 px. Example: 10 pt at scale 2 needs 26
            // px. The field only grows, and its width is never changed.
            float fh = fld.Font.Size * _overlayCanvas.PageScale + 6f;
            if (r.Height < fh) fld.SetFromScreenBounds(new System.Drawing.RectangleF(r.X, r.Y, r.Width, fh), pageSize);
        }
        private bool EditSelectedObjectColor() {
            var txt=_overlayCanvas.SelectedObject as TextOverlayObject;
            // Only text objects have a colour here. Otherwise it returns false.
            if (txt==null) return false;
            using (var dlg=new System.Windows.Forms.ColorDialog()){
                dlg.Color=txt.ForeColor; dlg.FullOpen=true;
                if (dlg.ShowDialog(this)==System.Windows.Forms.DialogResult.OK){ _overlayCanvas.PushUndoStep(); txt.ForeColor=dlg.Color; _overlayCanvas.Invalidate(); addEasePanelControl1.ShowSelectionColor(dlg.Color); }
            }
            return true;
        }

        private void AddEase_PlaatsTekst()
        {
            if (docid==0) return;
            string txt=addEasePanelControl1.UseText;
            // An empty panel text falls back to a built-in placeholder, so the new object is never
            // blank.
            if (string.IsNullOrEmpty(txt)) txt="Tekst hier";
            var font=MakeOverlayFont();
            // Measures the text at canvas scale so that the initial box fits the text.
            System.Drawing.SizeF me; using (var g=this.CreateGraphics()) using (var f=new System.Drawing.Font(font.FontFamily,font.Size*_overlayCanvas.PageScale,font.Style,System.Drawing.GraphicsUnit.Pixel)) me=g.MeasureString(txt,f);
            var obj=new TextOverlayObject{ Text=txt, Font=font, ForeColor=addEasePanelControl1.OverlayColor };
            // Centred horizontally, with its top edge at the canvas's vertical middle, padded 4
            // px.
            obj.SetFromScreenBounds(new System.Drawing.RectangleF(_overlayCanvas.Width/2f-me.Width/2f,_overlayCanvas.Height/2f,me.Width+4f,me.Height+4f),
                new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
            obj.PageNumber=currentOverlayPage;
            _overlayCanvas.AddObject(obj);
            Telemetry.TextAdded();
        }

        private void AddEase_PlaatsFoto()
        {
            if (docid==0) return;
            var dlg=new System.Windows.Forms.OpenFileDialog{ Filter="Afbeelding|*.png;*.jpg;*.jpeg;*.bmp", Title="Selecteer afbeelding" };
            // A cancelled file dialog adds nothing.
            if (dlg.ShowDialog()!=System.Windows.Forms.DialogResult.OK) return;
            var img=new ImageOverlayObject(dlg.FileName);
            int w=_overlayCanvas.Width/4;
            // Width is a quarter of the canvas (integer division), height follows the image's
            // aspect ratio. Example: 800 px wide gives w = 200, and with aspect 1.5, h = 133. A
            // non-positive ratio gives a square.
            int h=img.AspectRatio>0f?(int)(w/img.AspectRatio):w;
            img.SetFromScreenBounds(new System.Drawing.RectangleF((_overlayCanvas.Width-w)/2f,(_overlayCanvas.Height-h)/2f,w,h),
                new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
            img.PageNumber=currentOverlayPage;
            _overlayCanvas.AddObject(img);
            Telemetry.ImageAdded();
        }

        private void AddEase_PlaatsInvulVeld()
        {
            if (docid==0) return;
            var font=MakeOverlayFont();
            var fld=new FormFieldOverlayObject{ Text=addEasePanelControl1.UseText, Font=font };
            // Starts as a 150 px wide field centred horizontally. Its height is the unscaled font
            // size plus 6.
            fld.SetFromScreenBounds(new System.Drawing.RectangleF(_overlayCanvas.Width/2f-75,_overlayCanvas.Height/2f,150,font.Size+6),
                new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
            fld.PageNumber=currentOverlayPage;
            _overlayCanvas.AddObject(fld);
        }

        private void AddEase_VerbergTekst()
        {
            if (docid==0) return;
            // Counted in telemetry before either branch runs.
            Telemetry.WhiteoutAdded();
            // If a detected object is selected, place white rect over its area
            PdfOverlayObject sel=_overlayCanvas.SelectedObject;
            // On a detected image or text block, the whiteout takes that item's exact normalized
            // bounds and page and replaces the detection marker. Otherwise a 100×20 px box is
            // placed at the centre.
            if (sel is DetectedImageObject || sel is DetectedTextBlockObject)
            {
                var wo=new WhiteoutOverlayObject{ FillColor=addEasePanelControl1.WhiteoutColor, NormalizedBounds=sel.NormalizedBounds, PageNumber=sel.PageNumber };
                _overlayCanvas.ReplaceSelectedWith(new PdfOverlayObject[]{ wo });
            }
            else
            {
                var obj=new WhiteoutOverlayObject{ FillColor=addEasePanelControl1.WhiteoutColor };
                obj.SetFromScreenBounds(new System.Drawing.RectangleF(_overlayCanvas.Width/2f-50,_overlayCanvas.Height/2f,100,20),
                    new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
                obj.PageNumber=currentOverlayPage;
                _overlayCanvas.AddObject(obj);
            }
        }

        private void AddEase_RemoveSelected()
        {
            PdfOverlayObject sel=_overlayCanvas.SelectedObject;
            // Deleting a detected item does not just drop its marker. It swaps in a whiteout over
            // the same area.
            if (sel is DetectedImageObject || sel is DetectedTextBlockObject)
            {
                var wo=new WhiteoutOverlayObject{ FillColor=addEasePanelControl1.WhiteoutColor, NormalizedBounds=sel.NormalizedBounds, PageNumber=sel.PageNumber };
                _overlayCanvas.ReplaceSelectedWith(new PdfOverlayObject[]{ wo });
                return;
            }
            _overlayCanvas.RemoveSelected();
        }

        private void AddEase_ScanPage()
        {
            if (docid==0) return;
            // Selects the page with origin mode 1 and units 0, as `DrawOverlaysInto` does. `ph`
            // holds the page width and `pv` its height, and both are passed to the scanner.
            DPL.SelectPage(currentOverlayPage);
            DPL.SetOrigin(1);
            DPL.SetMeasurementUnits(0);
            double ph=DPL.PageWidth(), pv=DPL.PageHeight();
            var scanned=PdfPageScanner.ScanPage(DPL,inpfile,currentOverlayPage,ph,pv);
            var existing=_overlayCanvas.GetObjects();
            var merged=new System.Collections.Generic.List<PdfOverlayObject>();
            // Earlier detection results are dropped and user-made objects kept, so a rescan
            // replaces markers instead of adding duplicates.
            foreach (var o in existing) if (!(o is DetectedImageObject || o is DetectedTextBlockObject)) merged.Add(o);
            foreach (var o in scanned) o.PageNumber=currentOverlayPage;
            merged.AddRange(scanned);
            _overlayCanvas.SetObjects(merged);
        }

        private void AddEase_ReplaceDetectedImage()
        {
            var img=_overlayCanvas.SelectedObject as DetectedImageObject;
            // Needs a detected image as the selection. Otherwise it shows a message and stops.
            if (img==null) { System.Windows.Forms.MessageBox.Show("Selecteer eerst een gedetecteerde afbeelding (blauwe markering).","Geen afbeelding geselecteerd",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information); return; }
            var dlg=new System.Windows.Forms.OpenFileDialog{ Filter="Afbeelding|*.png;*.jpg;*.jpeg;*.bmp", Title="Selecteer vervangende afbeelding" };
            if (dlg.ShowDialog()!=System.Windows.Forms.DialogResult.OK) return;
            var wo=new WhiteoutOverlayObject{ FillColor=addEasePanelControl1.WhiteoutColor, NormalizedBounds=img.NormalizedBounds, PageNumber=img.PageNumber };
            var newImg=new ImageOverlayObject(dlg.FileName){ NormalizedBounds=img.NormalizedBounds, PageNumber=img.PageNumber };
            // The whiteout precedes the new image in the replacement array. Both take the detected
            // image's bounds and page.
            _overlayCanvas.ReplaceSelectedWith(new PdfOverlayObject[]{ wo, newImg });
            Telemetry.ImageAdded();
        }

        private void AddEase_ReplaceDetectedText()
        {
            var txt=_overlayCanvas.SelectedObject as DetectedTextBlockObject;
            if (txt==null) { System.Windows.Forms.MessageBox.Show("Selecteer eerst een gedetecteerd tekstblok (gele markering).","Geen tekstblok geselecteerd",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Information); return; }
            string newText=ShowTextReplaceDialog(txt.Text);
            // A null result from the dialog means cancel, and nothing is changed.
            if (newText==null) return;
            var wo=new WhiteoutOverlayObject{ FillColor=addEasePanelControl1.WhiteoutColor, NormalizedBounds=txt.NormalizedBounds, PageNumber=txt.PageNumber };
            // The new text uses the panel's current font and colour, and the detected block's
            // bounds and page.
            var nt=new TextOverlayObject{ Text=newText, Font=addEasePanelControl1.OverlayFont, ForeColor=addEasePanelControl1.OverlayColor, NormalizedBounds=txt.NormalizedBounds, PageNumber=txt.PageNumber };
            _overlayCanvas.ReplaceSelectedWith(new PdfOverlayObject[]{ wo, nt });
            Telemetry.TextAdded();
        }

        private void AddEase_PlaceSignature()
        {
            if (docid==0) return;
            string path=addEasePanelControl1.SignatureImagePath;
            // Does nothing when no signature image is set or the file no longer exists.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            var img=new ImageOverlayObject(path);
            // A non-positive aspect ratio falls back to 1 (square). The signature is a quarter of
            // the canvas wide, centred.
            float ar=img.AspectRatio>0f?img.AspectRatio:1f;
            float w=_overlayCanvas.Width*0.25f, h=w/ar;
            img.SetFromScreenBounds(new System.Drawing.RectangleF((_overlayCanvas.Width-w)/2f,(_overlayCanvas.Height-h)/2f,w,h),
                new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
            img.PageNumber=currentOverlayPage;
            _overlayCanvas.AddObject(img);
            Telemetry.SignatureAdded();
        }

        private void AddEase_PlaceName()
        {
            if (docid==0) return;
            string name=addEasePanelControl1.StampNameText;
            if (string.IsNullOrWhiteSpace(name)) return;
            // Panel-specific name font and colour are used when set, else the general overlay
            // ones. The starting bounds are fixed in normalized page units.
            var txt=new TextOverlayObject{
                Text=name,
                Font=addEasePanelControl1.StampNameFont ?? MakeOverlayFont(),
                ForeColor=addEasePanelControl1.StampNameColor ?? addEasePanelControl1.OverlayColor,
                NormalizedBounds=new System.Drawing.RectangleF(0.35f,0.5f,0.3f,0.05f),
                PageNumber=currentOverlayPage
            };
            // Keeps the fixed top-left (0.35, 0.5) and shrinks or grows the box to the measured
            // name.
            ResizeTextObjectToFit(txt);
            _overlayCanvas.AddObject(txt);
        }

        // Plaatst een stempel-PNG; een opgeslagen positie ("StampPos") wordt gebruikt als die past,
        // anders komt het stempel in het midden van de pagina.
        private void AddEase_PlaceStampPng(string path,string stampId)
        {
            if (docid == 0) return;
            if (path == null) return;
            var img = new ImageOverlayObject(path);
            img.StampId = stampId;
            // A non-positive aspect ratio falls back to 4, a wide stamp.
            float ar = img.AspectRatio > 0f ? img.AspectRatio : 4f;
            bool placed=false;
            System.Drawing.RectangleF rn;
            // A saved position is used only with a valid stored rect and a canvas of non-zero
            // size, which also keeps the division below from dividing by zero.
            if (TryParseNormRect(Settings.Get("StampPos",stampId??"",""),out rn) && _overlayCanvas.Width>0 && _overlayCanvas.Height>0) {
                var iw=_overlayCanvas.Width; var ivt=_overlayCanvas.Height;
                // Only the saved width is reused. Height is recomputed from the aspect ratio in
                // canvas pixels. Example: canvas 600×800, nw 0.3, ar 4 → 180 px wide, 45 px high →
                // nh = 45/800 = 0.05625.
                float nw=rn.Width, nh=nw*iw/ar/ivt;
                if (nw>0f && nw<=0.98f && nh>0f && nh<=0.98f) {
                    // Clamps the saved corner so the stamp stays fully on the page: x in 0…1−nw, y
                    // in 0…1−nh.
                    var x=System.Math.Max(0f,System.Math.Min(1f-nw,rn.X)); var y=System.Math.Max(0f,System.Math.Min(1f-nh,rn.Y));
                    img.NormalizedBounds=new System.Drawing.RectangleF(x,y,nw,nh);
                    placed=true;
                }
            }
            if (!placed) {
                // Fallback: 30% of the canvas width, centred.
                float w=_overlayCanvas.Width*0.3f, h=w/ar;
                img.SetFromScreenBounds(new System.Drawing.RectangleF((_overlayCanvas.Width-w)/2f,(_overlayCanvas.Height-h)/2f,w,h),
                    new System.Drawing.SizeF(_overlayCanvas.Width,_overlayCanvas.Height));
            }
            img.PageNumber=currentOverlayPage;
            _overlayCanvas.AddObject(img);
            Telemetry.PresetStampAdded();
        }
        // normRect ⇄ compacte string voor de instellingen (culture-invariant).
        internal static string NormRectToString(System.Drawing.RectangleF r)
        {
            // Invariant culture keeps '.' as the decimal point under every locale, so
            // `TryParseNormRect` reads the string back the same way. Example: "0.35|0.5|0.3|0.05".
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0}|{1}|{2}|{3}",r.X,r.Y,r.Width,r.Height);
        }
        internal static bool TryParseNormRect(string s,out System.Drawing.RectangleF r)
        {
            r=System.Drawing.RectangleF.Empty;
            if (string.IsNullOrEmpty(s)) return false;
            var p=s.Split('|');
            // Exactly four '|'-separated parts are required. Any part that is not a number rejects
            // the whole string.
            if (p.Length!=4) return false;
            float x,y,wI,hI;
            var ci=System.Globalization.CultureInfo.InvariantCulture;
            if (!float.TryParse(p[0],System.Globalization.NumberStyles.Float,ci,out x)) return false;
            if (!float.TryParse(p[1],System.Globalization.NumberStyles.Float,ci,out y)) return false;
            if (!float.TryParse(p[2],System.Globalization.NumberStyles.Float,ci,out wI)) return false;
            if (!float.TryParse(p[3],System.Globalization.NumberStyles.Float,ci,out hI)) return false;
            // Width and height must be in (0, 2], and the corner in −0.5…1.5. On any rejection,
            // `r` stays `Empty` and the method returns false.
            if (wI<=0f||hI<=0f||wI>2f||hI>2f) return false;
            if (x<-0.5f||x>1.5f||y<-0.5f||y>1.5f) return false;
            r=new System.Drawing.RectangleF(x,y,wI,hI); return true;
        }

        private void AddEase_PlaceSymbol(SymbolOverlayObject.SymbolKind kind, System.Drawing.Color color)
        {
            if (docid == 0) return;
            // A square of 10% page width and height, placed at 0.45 so that it is centred on the
            // page middle.
            var sym=new SymbolOverlayObject{ Symbol=kind, Color=color, NormalizedBounds=new System.Drawing.RectangleF(0.45f,0.45f,0.1f,0.1f), PageNumber=currentOverlayPage };
            _overlayCanvas.AddObject(sym);
        }
    }
}
