/*
 * Loads a PDF into a shared PDFLibrary instance and shows one page at a time in a zoomed picture
 * box, with buttons and arrow or page keys for moving between pages. ShowFor is the entry point:
 * it builds and shows the modal dialog, swallows any exception, and then calls the caller's
 * restore callback. On Load the form sizes itself to the screen and opens the file. Open keeps the
 * library's selected document handle, Render draws the current page, and on close Cleanup removes
 * that document and disposes the image. Static helpers also draw a magnifier bitmap and wrap it in
 * a flat button.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DebenuPDFLibraryDLL1611;
using ObneVio;

namespace RensaRio
{
    public sealed class LetterheadPreviewDialog : Form
    {
        /// <summary>
        /// Returns the localized text for key, or fallback when Lang.Get gives null or an empty
        /// string.
        /// </summary>
        private static string T(string key, string fallback)
        {
            var v = Lang.Get(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        public static void ShowFor(IWin32Window owner, PDFLibrary dpl, string tempDir, string file, Action restoreDocState)
        {
            // Returns without showing anything, and without calling restoreDocState, when the
            // library is null or the file name is empty or missing.
            if (dpl == null || string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            try
            {
                using (var dlg = new LetterheadPreviewDialog(dpl, tempDir, file))
                    dlg.ShowDialog(owner);
            }
            catch { }
            // Runs after the dialog closes even if showing it threw, since Open and Cleanup change
            // which document the library has selected.
            if (restoreDocState != null) restoreDocState();
        }

        private readonly PictureBox _pic = new PictureBox();
        private readonly Label _lblFile = new Label();
        private readonly Label _lblPage = new Label();
        private readonly Button _btnPrev = new Button();
        private readonly Button _btnNext = new Button();
        private readonly Button _btnClose = new Button();
        /// <summary>
        /// A value of -1 means no document is loaded, and Render and Cleanup then leave the library
        /// alone.
        /// </summary>
        private int _doc = -1;
        private int _pages = 1;
        /// <summary>
        /// A 1-based page number that Turn keeps within 1 to _pages.
        /// </summary>
        private int _page = 1;

        private LetterheadPreviewDialog(PDFLibrary dpl, string tempDir, string file)
        {
            _dpl = dpl;
            _tempDir = tempDir;
            _file = file;
            Text = T("lh_prv_title", "Voorbeeld");
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            AutoScaleMode = AutoScaleMode.None;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(245, 245, 245);
            KeyPreview = true;

            ClientSize = new Size(730, 940);
            MinimumSize = new Size(320, 380);

            _pic.SizeMode = PictureBoxSizeMode.Zoom;
            _pic.BackColor = Color.White;
            _pic.BorderStyle = BorderStyle.FixedSingle;
            // Leaves a 12-pixel margin on each side and 90 pixels at the bottom for the file label
            // and button row; the anchors keep these margins when the form is resized.
            _pic.SetBounds(12, 12, ClientSize.Width - 24, ClientSize.Height - 90);
            _pic.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            _lblFile.SetBounds(12, ClientSize.Height - 72, ClientSize.Width - 24, 16);
            _lblFile.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _lblFile.AutoEllipsis = true;
            _lblFile.ForeColor = Color.FromArgb(70, 70, 70);
            _lblFile.Text = file;
            var tip = new ToolTip();
            tip.SetToolTip(_lblFile, file);

            _btnPrev.Text = "◀";
            _btnPrev.SetBounds(12, ClientSize.Height - 46, 34, 26);
            _btnPrev.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnPrev.Click += delegate { Turn(-1); };
            _lblPage.SetBounds(52, ClientSize.Height - 41, 100, 18);
            _lblPage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _lblPage.TextAlign = ContentAlignment.MiddleLeft;
            _btnNext.Text = "▶";
            _btnNext.SetBounds(154, ClientSize.Height - 46, 34, 26);
            _btnNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _btnNext.Click += delegate { Turn(1); };

            _btnClose.Text = T("lhs_close", "Sluiten");
            _btnClose.SetBounds(ClientSize.Width - 102, ClientSize.Height - 46, 90, 26);
            _btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnClose.Click += delegate { Close(); };
            AcceptButton = _btnClose;
            CancelButton = _btnClose;

            Controls.AddRange(new Control[] { _pic, _lblFile, _btnPrev, _lblPage, _btnNext, _btnClose });
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.PageUp) Turn(-1);
                if (e.KeyCode == Keys.Right || e.KeyCode == Keys.PageDown) Turn(1);
            };
            // FitToScreen runs before Open so that the first render already uses the final picture
            // box height.
            Load += delegate { FitToScreen(); Open(); };
            // Re-renders only when a resize ends, not at each intermediate size, because every
            // render goes through the PDF library.
            ResizeEnd += delegate { Render(); };
            FormClosed += delegate { Cleanup(); };
        }

        private void FitToScreen()
        {
            var wa = Screen.GetWorkingArea(this);
            // For example, a working area 1040 pixels high gives h = min(940, 960) = 940 and w =
            // 850 * 0.75 + 24 = 661, so the picture area keeps roughly a portrait page shape.
            int h = Math.Min(940, wa.Height - 80);
            if (h < 380) h = 380;
            int w = (int)((h - 90) * 0.75) + 24;
            if (w > wa.Width - 60) w = wa.Width - 60;
            ClientSize = new Size(w, h);
            // Centers the form on the working area but clamps it to the area's top-left corner
            // when the form is larger than the area.
            Location = new Point(wa.X + Math.Max(0, (wa.Width - Width) / 2),
                                 wa.Y + Math.Max(0, (wa.Height - Height) / 2));
        }

        private readonly PDFLibrary _dpl;
        private readonly string _tempDir;
        private readonly string _file;

        private void Open()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                // Any result other than 1 counts as failure: the message goes into the page label
                // and _doc stays -1, so Render returns early and the message stays visible.
                if (_dpl.LoadFromFile(_file, "") != 1) { _lblPage.Text = T("lh_prv_fail", "Kan dit bestand niet tonen."); return; }
                _doc = _dpl.SelectedDocument();
                // Keeps at least one page, so Turn and the page label stay consistent when
                // PageCount returns 0 or less.
                _pages = Math.Max(1, _dpl.PageCount());
                Render();
            }
            catch { }
            finally { Cursor = Cursors.Default; }
        }

        private void Turn(int delta)
        {
            int np = _page + delta;
            // Ignores steps before the first or past the last page, so pressing a key at either
            // end does nothing.
            if (np < 1 || np > _pages) return;
            _page = np;
            Render();
        }

        private void Render()
        {
            if (_doc < 0) return;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Picks a DPI at which a page 11.69 inches tall fills the picture height; for
                // example, an 850-pixel box gives 72 dpi, and the result is then clamped to the
                // range 48 to 150.
                int dpi = (int)(_pic.ClientSize.Height / 11.69);   // een heel paginahoogte
                if (dpi < 48) dpi = 48;
                if (dpi > 150) dpi = 150;
                var img = LetterheadImport.RenderPage(_dpl, _doc, _page, _tempDir, dpi);
                // Disposes the old image only after the new one is assigned, so the picture box
                // never holds a disposed bitmap.
                var oud = _pic.Image;
                _pic.Image = img;
                if (oud != null) oud.Dispose();
            }
            catch { }
            finally { Cursor = Cursors.Default; }

            // The navigation state is updated even when rendering failed; for single-page files
            // the buttons are hidden and the label is cleared.
            bool many = _pages > 1;
            _btnPrev.Visible = _btnNext.Visible = many;
            _btnPrev.Enabled = _page > 1;
            _btnNext.Enabled = _page < _pages;
            _lblPage.Text = many ? string.Format(T("lh_prv_page", "Pagina {0} van {1}"), _page, _pages) : "";
        }

        private void Cleanup()
        {
            try
            {
                // Selects the preview's document and then removes it, so that the library no
                // longer holds the loaded file.
                if (_doc >= 0) { _dpl.SelectDocument(_doc); _dpl.RemoveDocument(_doc); }
            }
            catch { }
            if (_pic.Image != null) { _pic.Image.Dispose(); _pic.Image = null; }
        }

        /// <summary>
        /// A 14-pixel icon created once and shared by every button that MagnifierButton returns.
        /// </summary>
        private static Bitmap _vergrootglas;
        public static Bitmap MagnifierIcon(int size)
        {
            var bmp = new Bitmap(size, size);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // The stroke width scales with size but never drops below 1.4; for example, size
                // 14 gives a width of about 1.56 and a lens about 8.68 across.
                float dikte = Math.Max(1.4f, size / 9f);
                float glas = size * 0.62f;
                using (var pen = new Pen(Color.FromArgb(60, 60, 60), dikte))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawEllipse(pen, dikte / 2f, dikte / 2f, glas, glas);
                    // The handle starts at 0.82 of the lens diameter, near the circle's lower
                    // right, and runs to the bottom-right corner, inset by the stroke width.
                    g.DrawLine(pen, glas * 0.82f + dikte / 2f, glas * 0.82f + dikte / 2f, size - dikte, size - dikte);
                }
            }
            return bmp;
        }

        public static Button MagnifierButton(string tip) { return MagnifierButton(tip, null); }

        public static Button MagnifierButton(string tip, ToolTip gedeeld)
        {
            var b = new Button();
            if (_vergrootglas == null) _vergrootglas = MagnifierIcon(14);
            b.Image = _vergrootglas;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            b.BackColor = Color.White;
            b.Cursor = Cursors.Hand;
            (gedeeld ?? new ToolTip()).SetToolTip(b, tip);
            return b;
        }
    }
}
