/*
 * Guides the user through four steps that turn a photo of a handwritten signature into a saved
 * image: pick a source (a file, the webcam dialog, or the Windows Camera app watched through a
 * FileSystemWatcher), optionally crop, rotate or flip it, clean it with a luminosity slider and an
 * optional colour, then save. Three bitmaps share the work: _masterImage is the full source that
 * rotate and flip edit, _originalImage is a fitted copy that Undo returns to, and _currentImage is
 * the working, possibly cropped copy. ApplyEffects renders a fresh clone of _currentImage through
 * SignatureEngine.MakeTransparent into the PictureBox, and SavePicture writes whatever the
 * PictureBox then shows. UpdateUI first re-enables every button, then disables some per status and
 * moves the step guide that pnlSteps_Paint draws.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>
    /// The wizard window; it builds all its controls in code and holds the whole image state in its
    /// fields.
    /// </summary>
    class SignToolForm : Form
    {
        /// <summary>
        /// True while region-selection mode is on. btnSelectRegion_Click sets it and btnCrop_Click
        /// clears it; the mouse handlers ignore input while it is false.
        /// </summary>
        bool _selectRegion;
        /// <summary>
        /// True between a left mouse-down inside the image and the next mouse-up. MouseMove resizes
        /// _selection only while it is set, and Escape clears it.
        /// </summary>
        bool _selecting;
        /// <summary>
        /// Holds PictureBox client coordinates. X and Y are fixed at mouse-down, and width and
        /// height are the pointer position minus that origin. Down at (40,30) and up at (240,110)
        /// gives 200x80. Dragging up or left gives negative sizes, which btnCrop_Click's "more than
        /// 5" test rejects.
        /// </summary>
        Rectangle _selection;
        /// <summary>
        /// False until LoadSourceImage succeeds. While it is false, pcbImage_Paint draws the start
        /// guide instead of a selection, and MouseMove does nothing.
        /// </summary>
        bool _haveValidImage;
        /// <summary>
        /// Full-size source bitmap; RotateImage replaces it and btnFlip_Click mirrors it in place.
        /// Both then rebuild the two bitmaps below from it.
        /// </summary>
        Bitmap _masterImage;
        /// <summary>
        /// Fitted copy of _masterImage; it is the starting point that Undo restores and is never
        /// cropped itself.
        /// </summary>
        Bitmap _originalImage;
        /// <summary>
        /// Working copy that cropping replaces; ApplyEffects always renders from a clone of it, so
        /// it stays free of effects.
        /// </summary>
        Bitmap _currentImage;

        // De vier stappen van de wizard.
        string[] _stepNames;
        /// <summary>
        /// Shared accent colour for the active step circle, the hint text, the select button and
        /// the start guide.
        /// </summary>
        static readonly Color AccentColor = Color.FromArgb(141, 46, 91);

        PictureBox pcbImage;
        TrackBar trkEffect;
        Label lblValue, lblThickness, lblMin, lblMax;
        ComboBox cmbThickness;
        Button btnSelectPicture, btnWebcam;
        FileSystemWatcher _camWatcher;
        Button btnSkipCrop;
        Button btnSelectRegion;
        Button btnCrop;
        Button btnUndo;
        Button btnFlip;
        Button btnColors, btnSaveSignature;
        Button btnRotLeft;
        Button btnRotRight;
        /// <summary>
        /// Effect settings (thickness, luminosity, colour) shared by the slider, combo box and
        /// colour dialog and passed to SignatureEngine.MakeTransparent on every render.
        /// </summary>
        SignatureSettings _settings = SignatureSettings.Default;
        GroupBox grpStatus;
        PreviewColorDialog colorDialog1;
        Panel pnlSteps;
        Label lblHint;
        /// <summary>
        /// Debounce timer for the slider. Its Tick handler stops the timer before rendering, so it
        /// fires once per start.
        /// </summary>
        System.Windows.Forms.Timer _fxTimer;
        Font _fntStep;
        Font _fntStepActive;
        Font _fntStepNum;
        /// <summary>
        /// 1-based index of the highlighted step: steps below it are drawn as done (green with a
        /// check), the equal one is active, and later ones are grey.
        /// </summary>
        int _activeStep = 1;

        /// <summary>
        /// Loaded once for the whole type by the static constructor. Each may be null when its
        /// resource is missing; the buttons then simply show no image, and DrawEmptyState skips the
        /// example.
        /// </summary>
        static Bitmap _resIntro;
        static Bitmap _resSelectRegion;
        static Bitmap _resSelectRegionActive;
        static Bitmap _resRotateLeft;
        static Bitmap _resRotateRight;
        static Bitmap _resCrop;
        static Bitmap _resColors;

        /// <summary>
        /// Win32 known-folder lookup. It returns an HRESULT where 0 means success, and the returned
        /// path buffer is allocated with CoTaskMem, so the caller must free it (GetCameraRollDir
        /// does).
        /// </summary>
        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid rfid, uint flags, IntPtr token, out IntPtr path);

        static SignToolForm()
        {
            _resIntro = LoadBitmap("signtool_intro.jpg");
            _resSelectRegion = LoadBitmap("signtool_select_region.png");
            _resSelectRegionActive = LoadBitmap("signtool_select_region_active.png");
            _resRotateLeft = LoadBitmap("signtool_rotate_left.png");
            _resRotateRight = LoadBitmap("signtool_rotate_right.png");
            _resCrop = LoadBitmap("signtool_crop.png");
            _resColors = LoadBitmap("signtool_colors.png");
        }

        // Afbeelding uit de ingebedde resources; null als die ontbreekt.
        static Bitmap LoadBitmap(string name)
        {
            try
            {
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PDFixer." + name);
                return stream != null ? new Bitmap(stream) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// BuildUI runs first so every control exists before the size, position and event handlers
        /// below touch them. LoadFormPosition is called after the default size and centring are
        /// set, so whatever it applies is not overwritten by them. KeyPreview lets Escape reach
        /// OnKeyUp even when a child control has focus.
        /// </summary>
        public SignToolForm()
        {
            BuildUI();
            Text = Lang.Get("signtool_title");
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // Minimaal formaat en een vast referentieformaat zodat de lay-out
            // op elke (hoge-DPI) machine gelijk ziet.
            MinimumSize = new Size(1123, 658);
            ClientSize = new Size(1123, 658);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            Settings.LoadFormPosition(this, "SignTool");
            Load += OnLoad;
            FormClosing += OnFormClosing;
            KeyUp += OnKeyUp;
            Resize += OnResize;
        }

        /// <summary>
        /// Builds a three-row layout: a 76 px step guide with its hint, a 130 px action strip, and
        /// the picture area taking the rest. The action strip is split 19/28/37/16 percent into the
        /// four step boxes: source, crop, clean and colour/save.
        /// </summary>
        void BuildUI()
        {
            colorDialog1 = new PreviewColorDialog();

            _stepNames = new[] { Lang.Get("signtool_step_photo"), Lang.Get("signtool_step_crop"), Lang.Get("signtool_step_clean"), Lang.Get("signtool_step_save") };
            _fntStep = new Font("Microsoft Sans Serif", 9.75F);
            _fntStepActive = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold);
            _fntStepNum = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);

            // ---- Bovenkant: zichtbare stappengids + actieve hint (altijd zichtbaar) ----
            pnlSteps = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Color.White };
            pnlSteps.Paint += pnlSteps_Paint;
            lblHint = new Label
            {
                Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold), ForeColor = AccentColor, BackColor = Color.White
            };
            // The hint label sits docked at the bottom inside pnlSteps; pnlSteps_Paint subtracts
            // its height so the circles are centred in the space above it.
            pnlSteps.Controls.Add(lblHint);

            TableLayoutPanel tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 130F));
            tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            GroupBox grpActions = new GroupBox { Dock = DockStyle.Fill };
            TableLayoutPanel tlpActions = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, RowCount = 1, Height = 108 };
            tlpActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 19F));
            tlpActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 28F));
            tlpActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));
            tlpActions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
            tlpActions.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            grpActions.Controls.Add(tlpActions);

            // ---- Stap 1: bron kiezen ----
            GroupBox grpShot = new GroupBox { Dock = DockStyle.Fill };
            // Main call to action for step 1, styled with the accent colour so it stands out as
            // the first thing to press.
            btnSelectPicture = new Button
            {
                Text = Lang.Get("signtool_select"), Location = new Point(8, 16), Size = new Size(190, 38),
                Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(246, 233, 240), ForeColor = AccentColor, Cursor = Cursors.Hand
            };
            btnSelectPicture.FlatAppearance.BorderColor = AccentColor;
            btnSelectPicture.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 219, 230);
            btnSelectPicture.Click += btnSelectPicture_Click;
            grpShot.Controls.Add(btnSelectPicture);
            Label lblTypes = new Label { Text = Lang.Get("signtool_filetypes"), AutoSize = true, Font = new Font("Microsoft Sans Serif", 7.5F), ForeColor = Color.Gray, Location = new Point(10, 56) };
            grpShot.Controls.Add(lblTypes);
            btnWebcam = new Button
            {
                Text = "📷 " + Lang.Get("signtool_webcam"), Location = new Point(8, 74), Size = new Size(190, 26),
                Font = new Font("Segoe UI Emoji", 8.25F), Cursor = Cursors.Hand
            };
            btnWebcam.Click += btnWebcam_Click;
            grpShot.Controls.Add(btnWebcam);

            // ---- Stap 2: uitsnijden ----
            GroupBox grpCrop = new GroupBox { Dock = DockStyle.Fill };
            // Holds the region, crop, rotate and flip buttons; the skip and undo buttons sit
            // beside it in grpCrop.
            GroupBox grpRect = new GroupBox { Dock = DockStyle.Left, Width = 175, Top = 16, Height = 83 };
            btnSelectRegion = new Button { Location = new Point(6, 10), Size = new Size(48, 70), Image = _resSelectRegion };
            btnSelectRegion.Click += btnSelectRegion_Click;
            btnCrop = new Button { Location = new Point(60, 12), Size = new Size(85, 25), AutoSize = true, Image = _resCrop, Text = Lang.Get("signtool_crop"), TextImageRelation = TextImageRelation.ImageBeforeText };
            btnCrop.Click += btnCrop_Click;
            btnRotLeft = new Button { Location = new Point(60, 41), Size = new Size(36, 40), BackgroundImage = _resRotateLeft, BackgroundImageLayout = ImageLayout.Zoom };
            btnRotLeft.Click += btnRotLeft_Click;
            btnRotRight = new Button { Location = new Point(99, 41), Size = new Size(36, 40), BackgroundImage = _resRotateRight, BackgroundImageLayout = ImageLayout.Zoom };
            btnRotRight.Click += btnRotRight_Click;
            btnFlip = new Button { Text = "⇄", Location = new Point(138, 41), Size = new Size(36, 40), Font = new Font("Segoe UI Symbol", 12F), Cursor = Cursors.Hand };
            btnFlip.Click += btnFlip_Click;
            // Lang.Get may return an empty text for a key; a built-in Dutch fallback is used then.
            // The same pattern recurs for other labels.
            string lblFlip = Lang.Get("signtool_flip"); if (string.IsNullOrEmpty(lblFlip)) lblFlip = "Spiegelen";
            new ToolTip().SetToolTip(btnFlip, lblFlip);
            grpRect.Controls.Add(btnSelectRegion); grpRect.Controls.Add(btnCrop); grpRect.Controls.Add(btnRotLeft); grpRect.Controls.Add(btnRotRight); grpRect.Controls.Add(btnFlip);
            btnSkipCrop = new Button { Text = Lang.Get("signtool_skip"), Location = new Point(183, 28), Size = new Size(90, 25), AutoSize = true };
            btnSkipCrop.Click += btnSkipCrop_Click;
            btnUndo = new Button { Text = Lang.Get("signtool_undo"), Location = new Point(183, 72), Size = new Size(90, 25), AutoSize = true };
            btnUndo.Click += btnUndo_Click;
            grpCrop.Controls.Add(grpRect); grpCrop.Controls.Add(btnSkipCrop); grpCrop.Controls.Add(btnUndo);

            // ---- Stap 3: opschonen ----
            grpStatus = new GroupBox { Dock = DockStyle.Fill, BackColor = Color.Transparent, Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold), Visible = false };
            lblValue = new Label { AutoSize = true, Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold), Location = new Point(142, 14), Text = Lang.Get("signtool_status") };
            string stThick = Lang.Get("signtool_thickness"); if (string.IsNullOrEmpty(stThick)) stThick = "Lijndikte:";
            lblThickness = new Label { AutoSize = true, Font = new Font("Microsoft Sans Serif", 8.25F), Text = stThick, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            cmbThickness = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            string tNorm = Lang.Get("signtool_thick_0"); if (string.IsNullOrEmpty(tNorm)) tNorm = "Normaal";
            string tDikker = Lang.Get("signtool_thick_1"); if (string.IsNullOrEmpty(tDikker)) tDikker = "Dikker";
            string tExtra = Lang.Get("signtool_thick_2"); if (string.IsNullOrEmpty(tExtra)) tExtra = "Extra dik";
            cmbThickness.Items.AddRange(new object[] { tNorm, tDikker, tExtra });
            // Restores the stored thickness. A failed parse leaves 0, and any value outside 0..2
            // (for example "5") also becomes 0, which keeps it a valid index into the three combo
            // items.
            int stThickSel = 0; int.TryParse(Settings.Get("SignTool", "LineThickness", "0"), out stThickSel);
            if (stThickSel < 0 || stThickSel > 2) stThickSel = 0;
            _settings.Thickness = stThickSel;
            // The index is set before the SelectedIndexChanged handler is attached, so restoring
            // the stored value neither writes the setting back nor triggers a render.
            cmbThickness.SelectedIndex = stThickSel;
            // Persists every change. It re-renders only once luminosity mode is on, that is after
            // ConvertToSignature; before that, only the setting changes.
            cmbThickness.SelectedIndexChanged += (s, e) =>
            {
                _settings.Thickness = cmbThickness.SelectedIndex;
                Settings.Set("SignTool", "LineThickness", _settings.Thickness.ToString());
                if (_settings.Luminosity.Selected) { ApplyEffects(); UpdateUI(SignToolStatus.SaveSign); }
            };
            // Three columns: 30 px for the minimum label, the slider in the remaining width, and
            // 50 px for the maximum label.
            TableLayoutPanel tlpStatus = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 3, RowCount = 1, Height = 61 };
            tlpStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 30F));
            tlpStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpStatus.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
            tlpStatus.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            lblMin = new Label { AutoSize = true, Font = new Font("Microsoft Sans Serif", 11.25F) };
            lblMax = new Label { AutoSize = true, Font = new Font("Microsoft Sans Serif", 11.25F) };
            trkEffect = new TrackBar { BackColor = System.Drawing.SystemColors.ActiveBorder, Dock = DockStyle.Bottom };
            trkEffect.MouseUp += trkEffect_MouseUp;
            trkEffect.KeyUp += trkEffect_KeyUp;
            // Scroll-spam gebundeld met een korte timer: terwijl je sleept tekent trkEffect_Scroll
            // alleen de labels; de zware herberekening vuurt pas zodra je even stilvalt.
            _fxTimer = new System.Windows.Forms.Timer { Interval = 120 };
            // Start is skipped while the timer is already running, so a burst of Scroll events
            // yields at most one render per 120 ms, counted from the first event after the
            // previous tick.
            _fxTimer.Tick += (s, e) => { _fxTimer.Stop(); ApplyEffects(); UpdateUI(SignToolStatus.SaveSign); };
            // Before luminosity mode is on, slider movement is ignored. Afterwards the value and
            // label update at once, and the expensive render is left to the timer.
            trkEffect.Scroll += (s, e) =>
            {
                if (!_settings.Luminosity.Selected) return;
                lblValue.Text = Lang.Get("signtool_status") + ":  " + trkEffect.Value.ToString();
                _settings.Luminosity.Value = trkEffect.Value;
                if (!_fxTimer.Enabled) _fxTimer.Start();
            };
            tlpStatus.Controls.Add(lblMin, 0, 0);
            tlpStatus.Controls.Add(trkEffect, 1, 0);
            tlpStatus.Controls.Add(lblMax, 2, 0);
            grpStatus.Controls.Add(lblValue);
            grpStatus.Controls.Add(lblThickness);
            grpStatus.Controls.Add(cmbThickness);
            grpStatus.Controls.Add(tlpStatus);

            // ---- Stap 4: kleuren & opslaan ----
            GroupBox grpColors = new GroupBox { Dock = DockStyle.Fill, Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold) };
            btnColors = new Button { Text = Lang.Get("signtool_color"), Location = new Point(6, 22), Size = new Size(128, 25), AutoSize = true, Font = new Font("Microsoft Sans Serif", 8.25F), Image = _resColors, TextImageRelation = TextImageRelation.ImageBeforeText };
            btnColors.Click += btnColors_Click;
            btnSaveSignature = new Button { Text = Lang.Get("signtool_save"), Location = new Point(6, 53), Size = new Size(131, 25), AutoSize = true, Font = new Font("Microsoft Sans Serif", 8.25F) };
            btnSaveSignature.Click += btnSaveSignature_Click;
            grpColors.Controls.Add(btnColors);
            grpColors.Controls.Add(btnSaveSignature);

            tlpActions.Controls.Add(grpShot, 0, 0);
            tlpActions.Controls.Add(grpCrop, 1, 0);
            tlpActions.Controls.Add(grpStatus, 2, 0);
            tlpActions.Controls.Add(grpColors, 3, 0);

            // AutoScroll lets the panel scroll when the auto-sized PictureBox becomes larger than
            // the visible area.
            Panel pnlPicture = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            pcbImage = new PictureBox
            {
                BackColor = Color.Transparent, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.AutoSize
            };
            pcbImage.Paint += pcbImage_Paint;
            pcbImage.MouseDown += pcbImage_MouseDown;
            pcbImage.MouseMove += pcbImage_MouseMove;
            pcbImage.MouseUp += pcbImage_MouseUp;
            pnlPicture.Controls.Add(pcbImage);

            tlp.Controls.Add(pnlSteps, 0, 0);
            tlp.Controls.Add(grpActions, 0, 1);
            tlp.Controls.Add(pnlPicture, 0, 2);
            Controls.Add(tlp);
        }

        // ---- Stap-indicator + hint ----
        void pnlSteps_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Vertical space for the circles. With the 76 px row and the 28 px hint this is 48, so
            // cy = 24.
            float area = pnlSteps.Height - lblHint.Height;
            float r = 12F;
            // Eerst alles meten zodat de stappen als geheel gecentreerd staan.
            float[] w = new float[_stepNames.Length];
            float totalW = 0;
            for (int i = 0; i < _stepNames.Length; i++)
            {
                // The active label is measured in bold because bold changes its width. The drawing
                // loop makes the same font choice, so the measured widths match what is drawn.
                Font f = i + 1 == _activeStep ? _fntStepActive : _fntStep;
                w[i] = g.MeasureString(_stepNames[i], f).Width;
                totalW += 31F + w[i];
                if (i < _stepNames.Length - 1) totalW += 34F;
            }
            float x = Math.Max(8F, (pnlSteps.Width - totalW) / 2F);
            float cy = area / 2F;
            using (SolidBrush doneB = new SolidBrush(Color.FromArgb(0, 158, 84)))
            using (SolidBrush activeB = new SolidBrush(AccentColor))
            using (SolidBrush todoB = new SolidBrush(Color.FromArgb(205, 205, 205)))
            using (SolidBrush whiteB = new SolidBrush(Color.White))
            using (SolidBrush textB = new SolidBrush(Color.FromArgb(40, 40, 40)))
            using (SolidBrush mutedB = new SolidBrush(Color.FromArgb(150, 150, 150)))
            using (Pen linePen = new Pen(Color.FromArgb(205, 205, 205), 2F))
            {
                for (int i = 0; i < _stepNames.Length; i++)
                {
                    bool done = i + 1 < _activeStep;
                    bool active = i + 1 == _activeStep;
                    SolidBrush circle = done ? doneB : (active ? activeB : todoB);
                    g.FillEllipse(circle, x, cy - r, r * 2, r * 2);
                    // Completed steps show a check mark instead of their number.
                    string num = done ? "✓" : (i + 1).ToString();
                    SizeF ns = g.MeasureString(num, _fntStepNum);
                    g.DrawString(num, _fntStepNum, whiteB, x + (r * 2 - ns.Width) / 2F, cy - ns.Height / 2F);
                    float lx = x + r * 2 + 7;
                    Font f = active ? _fntStepActive : _fntStep;
                    SizeF ls = g.MeasureString(_stepNames[i], f);
                    g.DrawString(_stepNames[i], f, active || done ? textB : mutedB, lx, cy - ls.Height / 2F);
                    x = lx + w[i];
                    if (i < _stepNames.Length - 1)
                    {
                        // The connector is inset 9 px at both ends of the 34 px gap, leaving a 16
                        // px line between labels.
                        g.DrawLine(linePen, x + 9, cy, x + 34 - 9, cy);
                        x += 34;
                    }
                }
            }
        }

        /// <summary>
        /// Sole way to move the guide: it stores the step, loads the localised hint and invalidates
        /// the panel so pnlSteps_Paint redraws with the new active step.
        /// </summary>
        void SetGuide(int step, string hintKey)
        {
            _activeStep = step;
            lblHint.Text = Lang.Get(hintKey);
            pnlSteps.Invalidate();
        }

        /// <summary>
        /// Read only in OnLoad, so it must be set before the form is shown. A path that does not
        /// exist is ignored, and load errors are swallowed.
        /// </summary>
        public string InitialImagePath { get; set; }

        /// <summary>
        /// Places the thickness controls here because grpStatus has its real width only after
        /// layout. The combo box is right-aligned 10 px from the edge, with its label 6 px to its
        /// left.
        /// </summary>
        void OnLoad(object sender, EventArgs e)
        {
            // Normal size mode keeps the docked PictureBox at panel size while it has no image, so
            // the start guide has room to draw. LoadSourceImage switches it back to AutoSize.
            pcbImage.SizeMode = PictureBoxSizeMode.Normal;
            cmbThickness.Location = new Point(grpStatus.Width - cmbThickness.Width - 10, 10);
            lblThickness.Location = new Point(cmbThickness.Left - lblThickness.PreferredWidth - 6, 14);
            lblValue.Location = new Point(10, 14);
            // Initialize runs before any initial image is loaded, so a successful load afterwards
            // overrides its disabled buttons and hint.
            UpdateUI(SignToolStatus.Initialize);
            // Opstartbeeld meegegeven (bv. ingelezen paginabeeld hergebruiken): direct laden.
            if (!string.IsNullOrEmpty(InitialImagePath) && File.Exists(InitialImagePath))
            {
                try { LoadSourceImage(InitialImagePath); }
                catch { }
            }
        }

        /// <summary>
        /// Stops the camera-folder watcher first, so a photo arriving after closing cannot queue a
        /// load on this form.
        /// </summary>
        void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            StopCamWatcher();
            Settings.SaveFormPosition(this, "SignTool");
        }

        /// <summary>
        /// Escape cancels a drag and clears the selection. No repaint is forced here, so the dashed
        /// rectangle disappears on the next paint.
        /// </summary>
        void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) { _selecting = false; _selection = new Rectangle(); }
        }

        void OnResize(object sender, EventArgs e)
        {
            if (Width < 1123) Width = 1123;
            if (Height < 658) Height = 658;
            // Horizontaal gecentreerd: hou dezelfde afmeting en vang de middenpositie op.
            grpStatus.Left = Width / 2 - grpStatus.Width / 2;
            // Only the start guide depends on the control size, so only that state needs an
            // immediate repaint.
            if (!_haveValidImage) pcbImage.Invalidate();
        }

        /// <summary>
        /// Starts a zero-size selection at the click point, but only for the left button and only
        /// in region mode. X is checked against the image width and Y against the PictureBox
        /// height.
        /// </summary>
        void pcbImage_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_selectRegion || pcbImage.Image == null) return;
            if (e.X < pcbImage.Image.Width && e.Y < pcbImage.Height && e.Button == MouseButtons.Left)
            {
                _selecting = true;
                _selection = new Rectangle(new Point(e.X, e.Y), new Size());
            }
        }

        /// <summary>
        /// The cursor is reset to the default on every move and turned into a cross only in region
        /// mode with an image. Refresh repaints immediately so the dashed rectangle follows the
        /// pointer. It repaints on every move in that mode, even when no drag is in progress.
        /// </summary>
        void pcbImage_MouseMove(object sender, MouseEventArgs e)
        {
            Cursor.Current = Cursors.Default;
            if (!_haveValidImage || !_selectRegion) return;
            Cursor.Current = Cursors.Cross;
            if (_selecting)
            {
                _selection.Width = e.X - _selection.X;
                _selection.Height = e.Y - _selection.Y;
            }
            pcbImage.Refresh();
        }

        /// <summary>
        /// Ends the drag for any button. A release inside the checked bounds lets RegionSelected
        /// choose the hint, based on whether the selection exceeds 5 px in both directions.
        /// </summary>
        void pcbImage_MouseUp(object sender, MouseEventArgs e)
        {
            if (!_selectRegion || pcbImage.Image == null) return;
            _selecting = false;
            if (e.X < pcbImage.Image.Width && e.Y < pcbImage.Height)
            {
                UpdateUI(SignToolStatus.RegionSelected);
            }
        }

        /// <summary>
        /// With an image, it only adds the dashed selection rectangle on top of the picture the
        /// PictureBox itself paints.
        /// </summary>
        void pcbImage_Paint(object sender, PaintEventArgs e)
        {
            // Lege staat: toon een stap-voor-stap startgids i.p.v. een leeg vak.
            if (!_haveValidImage)
            {
                DrawEmptyState(e.Graphics);
                return;
            }
            using (Pen p = new Pen(Brushes.SkyBlue, 1F))
            {
                p.DashStyle = DashStyle.Dash;
                e.Graphics.DrawRectangle(p, _selection);
            }
        }

        // Startgids: grote titel, de vier stappen genummerd, en een voorbeeldhandtekening eronder.
        void DrawEmptyState(Graphics g)
        {
            Rectangle area = pcbImage.ClientRectangle;
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float y = 28;
            string title = Lang.Get("signtool_empty_title");
            string[] steps = new[] { Lang.Get("signtool_empty_step1"), Lang.Get("signtool_empty_step2"), Lang.Get("signtool_empty_step3"), Lang.Get("signtool_empty_step4") };
            using (Font titleFont = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold))
            using (Font stepFont = new Font("Microsoft Sans Serif", 9.75F))
            using (Font numberFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold))
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(50, 50, 50)))
            using (SolidBrush accent = new SolidBrush(AccentColor))
            using (SolidBrush white = new SolidBrush(Color.White))
            {
                // Titel
                SizeF ts = g.MeasureString(title, titleFont);
                g.DrawString(title, titleFont, accent, (area.Width - ts.Width) / 2, y);
                y += ts.Height + 14;
                // Stappen, genummerd in een accentkleurig bolletje
                float maxWidth = 0;
                foreach (string step in steps) maxWidth = Math.Max(maxWidth, g.MeasureString(step, stepFont).Width);
                const int bulletSize = 20;
                maxWidth += 28;
                float left = Math.Max(28, (area.Width - maxWidth) / 2);
                for (int i = 0; i < steps.Length; i++)
                {
                    SizeF ss = g.MeasureString(steps[i], stepFont);
                    g.FillEllipse(accent, left, y, bulletSize, bulletSize);
                    int n = i + 1;
                    string num = n.ToString();
                    SizeF ns = g.MeasureString(num, numberFont);
                    g.DrawString(num, numberFont, white, left + (bulletSize - ns.Width) / 2, y + (bulletSize - ns.Height) / 2);
                    g.DrawString(steps[i], stepFont, dark, left + bulletSize + 8, y + (bulletSize - ss.Height) / 2);
                    y += 30;
                }
            }
            // Voorbeeldhandtekening — alleen als de afbeelding in de resources zit
            if (_resIntro != null)
            {
                y += 6;
                string example = Lang.Get("signtool_example");
                using (Font exFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Italic))
                using (SolidBrush gray = new SolidBrush(Color.FromArgb(120, 120, 120)))
                {
                    SizeF es = g.MeasureString(example, exFont);
                    g.DrawString(example, exFont, gray, (area.Width - es.Width) / 2, y);
                    y += es.Height + 4;
                }
                // The example is limited to 320 px high with a 28 px bottom margin and 28 px side
                // margins. It is drawn only if both limits exceed 60, and it is never enlarged.
                // For an 800x400 image in a 700 px wide area with 320 px of room: scale =
                // min(644/800, 320/400) = 0.8, giving 640x320.
                float maxH = Math.Min(area.Height - y - 28, 320);
                float maxW = area.Width - 56;
                if (maxH > 60 && maxW > 60)
                {
                    float scale = Math.Min(maxW / _resIntro.Width, maxH / _resIntro.Height);
                    if (scale > 1) scale = 1;
                    float w = _resIntro.Width * scale, h = _resIntro.Height * scale;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(_resIntro, (area.Width - w) / 2, y, w, h);
                }
            }
        }

        /// <summary>
        /// Remembers the last folder used, starting from My Pictures. It stops the camera watcher
        /// so a late Camera app photo cannot replace the file just chosen.
        /// </summary>
        void btnSelectPicture_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Title = Lang.Get("signtool_fileopentitle");
                string sImgFilter = Lang.Get("filter_images"); if (string.IsNullOrEmpty(sImgFilter)) sImgFilter = "Afbeeldingen";
                ofd.Filter = sImgFilter + " (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|All Files (*.*)|*.*";
                ofd.InitialDirectory = Settings.Get("SignTool", "FileOpenLocation", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                if (ofd.ShowDialog() != DialogResult.OK) return;
                Settings.Set("SignTool", "FileOpenLocation", new FileInfo(ofd.FileName).Directory.FullName);
                StopCamWatcher();
                LoadSourceImage(ofd.FileName);
            }
        }

        // Laadt de bronafbeelding en past een kopie in de PictureBox, waarop de handtekening gemaakt wordt.
        void LoadSourceImage(string path)
        {
            Bitmap loaded = new Bitmap(path);
            if (_masterImage != null) _masterImage.Dispose();
            _masterImage = loaded;
            if (_masterImage.HorizontalResolution <= 0 || _masterImage.VerticalResolution <= 0) _masterImage.SetResolution(96, 96);   // Mono: 0 dpi waar Windows 96 geeft
            _originalImage = (Bitmap)((Bitmap)_masterImage.Clone()).Fit2PictureBox(pcbImage);
            _currentImage = (Bitmap)_originalImage.Clone();
            pcbImage.Image = _currentImage;
            pcbImage.SizeMode = PictureBoxSizeMode.AutoSize;
            _haveValidImage = true;
            btnSkipCrop.Enabled = true;
            btnSelectRegion.Enabled = true;
            btnUndo.Enabled = false;
            btnSelectRegion_Click(null, null);
            string sHintLoaded = Lang.Get("signtool_hint_loaded"); if (!string.IsNullOrEmpty(sHintLoaded)) lblHint.Text = string.Format(sHintLoaded, Path.GetFileName(path));
        }

        /// <summary>
        /// Skipping the crop cleans the whole current image and jumps the guide to step 3.
        /// </summary>
        void btnSkipCrop_Click(object sender, EventArgs e)
        {
            ConvertToSignature();
            UpdateUI(SignToolStatus.SkipCrop);
        }

        /// <summary>
        /// Three outcomes: a captured photo is loaded; a dialog closed without a photo while a
        /// device was found does nothing; otherwise it falls back to the Camera app. The watcher is
        /// started before the app is launched, so a photo saved quickly is not missed. If the
        /// launch fails, the watcher is stopped again and a message suggests selecting a file
        /// instead.
        /// </summary>
        void btnWebcam_Click(object sender, EventArgs e)
        {
            using (WebcamCaptureForm cam = new WebcamCaptureForm())
            {
                if (cam.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(cam.CapturedFile))
                {
                    StopCamWatcher();
                    Telemetry.WebcamPhotoUsed();
                    try { LoadSourceImage(cam.CapturedFile); }
                    catch { }
                    return;
                }
                if (cam.DeviceFound) return;   // gesloten zonder foto: het venster was een keus, geen falen
            }
            // Geen herkende camera -> fallback naar de Windows Camera-app.
            string camDir = GetCameraRollDir();
            // FileSystemWatcher rejects a folder that does not exist, so the folder is created
            // first. If the watcher still cannot be created, the field stays null and only the app
            // is opened.
            try { Directory.CreateDirectory(camDir); } catch { }
            StopCamWatcher();
            try
            {
                _camWatcher = new FileSystemWatcher(camDir);
                _camWatcher.Created += CamFileCreated;
                _camWatcher.EnableRaisingEvents = true;
            }
            catch { _camWatcher = null; }
            try
            {
                // Opens the app through its URI scheme via the shell.
                System.Diagnostics.Process.Start("microsoft.windows.camera:");
                string msgCam = Lang.Get("signtool_hint_webcam"); if (string.IsNullOrEmpty(msgCam)) msgCam = "Maak de foto in de Windows Camera-app — hij wordt hier daarna vanzelf geladen";
                lblHint.Text = msgCam;
            }
            catch
            {
                StopCamWatcher();
                string msgCamErr = Lang.Get("signtool_webcam_error"); if (string.IsNullOrEmpty(msgCamErr)) msgCamErr = "Kan de Camera-app niet openen. Maak de foto met je smartphone en kies hem via \"Foto selecteren\".";
                MessageBox.Show(this, msgCamErr, Lang.Get("signtool_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Nieuwe foto in Camera Roll -> pak 'm op (na het volledig schrijven).
        // Laden, Camera-app sluiten en het venster activeren gebeurt op de UI-thread.
        void CamFileCreated(object sender, FileSystemEventArgs e)
        {
            string ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
            if (ext != ".jpg" && ext != ".jpeg" && ext != ".png") return;   // ook .mp4/.lnk e.d. negeren

            for (int i = 0; i < 25; i++) // wachten tot het schrijven klaar is
            {
                try { using (File.Open(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) { } break; }
                catch (IOException) { Thread.Sleep(200); }
                catch { return; }
            }
            try
            {
                // Without a window handle, BeginInvoke cannot marshal the call, so the event is
                // dropped.
                if (!IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    try { LoadSourceImage(e.FullPath); Telemetry.WebcamFallbackUsed(); CloseCameraApp(); Activate(); }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Safe to call repeatedly. Events are switched off before disposal so no callback fires
        /// during teardown.
        /// </summary>
        void StopCamWatcher()
        {
            if (_camWatcher == null) return;
            try { _camWatcher.EnableRaisingEvents = false; _camWatcher.Dispose(); } catch { }
            _camWatcher = null;
        }

        // Sluit de Camera-app nadat de gefotografeerde afbeelding is opgepakt.
        static void CloseCameraApp()
        {
            try
            {
                foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcessesByName("WindowsCamera"))
                {
                    try { if (!proc.CloseMainWindow()) proc.Kill(); }
                    catch { try { proc.Kill(); } catch { } }
                }
            }
            catch { }
        }

        // Camera Roll-map via de known-folder-API, met terugval op Afbeeldingen\Camera Roll.
        static string GetCameraRollDir()
        {
            try
            {
                Guid id = new Guid("AB5FB87B-7CE2-4F83-915D-550846C9537B");
                IntPtr s;
                if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out s) == 0)
                {
                    string p = Marshal.PtrToStringUni(s);
                    Marshal.FreeCoTaskMem(s);
                    if (!string.IsNullOrEmpty(p)) return p;
                }
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Camera Roll");
        }

        /// <summary>
        /// Restores a fresh clone of the fitted original, which undoes cropping and the effect
        /// preview but not rotation or flip (those rebuild the original itself). It then re-enters
        /// region mode for a new selection.
        /// </summary>
        void btnUndo_Click(object sender, EventArgs e)
        {
            _currentImage = (Bitmap)_originalImage.Clone();
            pcbImage.Image = _currentImage;
            UpdateUI(SignToolStatus.Undo);
            btnSelectRegion_Click(null, null);
        }

        void btnSaveSignature_Click(object sender, EventArgs e)
        {
            SavePicture();
        }

        /// <summary>
        /// Turns on region mode and swaps in the active icon. The Crop case of UpdateUI puts the
        /// normal icon back.
        /// </summary>
        void btnSelectRegion_Click(object sender, EventArgs e)
        {
            _selectRegion = true;
            btnSelectRegion.Image = _resSelectRegionActive;
            UpdateUI(SignToolStatus.SelectRegion);
        }

        /// <summary>
        /// Selections of 5 px or less in either direction, including negative drags, are ignored.
        /// After the crop, region mode ends and the cropped image is cleaned at once, moving the
        /// guide to step 3.
        /// </summary>
        void btnCrop_Click(object sender, EventArgs e)
        {
            if (_selection.Width <= 5 || _selection.Height <= 5) return;
            _currentImage = _currentImage.Crop(_selection);
            _selection = new Rectangle();
            _selectRegion = false;
            pcbImage.Image = _currentImage;
            ConvertToSignature();
            UpdateUI(SignToolStatus.Crop);
        }

        void btnColors_Click(object sender, EventArgs e)
        {
            // Kleur wordt live doorgevoerd terwijl er gekeken/gekozen wordt in de dialog;
            // OK behoudt de gekozen kleur, Annuleren zet de vorige kleur en het effect terug.
            Color orgColor = _settings.Color;
            bool orgSelected = _settings.IsColorSelected;
            colorDialog1.FullOpen = true;
            // The dialog is preset only when a colour was chosen earlier; otherwise it keeps its
            // own current colour.
            if (orgSelected) colorDialog1.Color = orgColor;
            Action<Color> apply = c =>
            {
                _settings.Color = c;
                _settings.IsColorSelected = true;
                ApplyEffects();
            };
            // The live-preview handler is attached only for this dialog session and removed right
            // after, so later sessions do not run a stale closure.
            colorDialog1.ColorChanged += apply;
            DialogResult dr = colorDialog1.ShowDialog(this);
            colorDialog1.ColorChanged -= apply;
            colorDialog1.StopPreview();
            if (dr == DialogResult.OK)
            {
                _settings.Color = colorDialog1.Color;
                _settings.IsColorSelected = true;
                ApplyEffects();
                UpdateUI(SignToolStatus.Color);
            }
            else
            {
                _settings.Color = orgColor;
                _settings.IsColorSelected = orgSelected;
                ApplyEffects();
            }
        }

        /// <summary>
        /// In GDI+ positive angles turn clockwise on screen, so 270 turns left and 90 turns right.
        /// </summary>
        void btnRotLeft_Click(object sender, EventArgs e) { RotateImage(270F); }
        void btnRotRight_Click(object sender, EventArgs e) { RotateImage(90F); }

        /// <summary>
        /// Mirrors the full master in place and rebuilds the fitted and working copies from it,
        /// dropping any crop and selection. No effects are re-applied, so the unprocessed image is
        /// shown.
        /// </summary>
        void btnFlip_Click(object sender, EventArgs e)
        {
            if (_masterImage == null) return;
            _masterImage.RotateFlip(RotateFlipType.RotateNoneFlipX);
            if (_originalImage != null) _originalImage.Dispose();
            if (_currentImage != null) _currentImage.Dispose();
            _selection = new Rectangle();
            _originalImage = (Bitmap)((Bitmap)_masterImage.Clone()).Fit2PictureBox(pcbImage);
            _currentImage = (Bitmap)_originalImage.Clone();
            pcbImage.Image = _currentImage;
        }

        // Draaien gebeurt rond het midden van de masterafbeelding.
        void RotateImage(float angle)
        {
            if (_masterImage == null) return;
            Bitmap src = _masterImage;
            bool swap = angle == 90F || angle == 270F;
            int rw = swap ? src.Height : src.Width;
            int rh = swap ? src.Width : src.Height;
            Bitmap rotated = new Bitmap(rw, rh);
            // Copies the source dpi so the rotated master keeps the same physical size.
            rotated.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            using (Graphics g = Graphics.FromImage(rotated))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TranslateTransform(rw / 2F, rh / 2F);
                g.RotateTransform(angle);
                g.TranslateTransform(-src.Width / 2F, -src.Height / 2F);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), new Rectangle(0, 0, src.Width, src.Height), GraphicsUnit.Pixel);
            }
            // The old master is disposed only after drawing, then replaced. Original and working
            // copies are rebuilt from the new master, which also clears any crop.
            src.Dispose();
            _masterImage = rotated;
            if (_originalImage != null) _originalImage.Dispose();
            if (_currentImage != null) _currentImage.Dispose();
            _selection = new Rectangle();
            _originalImage = (Bitmap)((Bitmap)_masterImage.Clone()).Fit2PictureBox(pcbImage);
            _currentImage = (Bitmap)_originalImage.Clone();
            pcbImage.Image = _currentImage;
        }

        /// <summary>
        /// Stops any pending debounce tick so the immediate render here is not repeated 120 ms
        /// later. The event args are not used, which lets the KeyUp handler pass null.
        /// </summary>
        void trkEffect_MouseUp(object sender, MouseEventArgs e)
        {
            if (!_settings.Luminosity.Selected) return;
            _fxTimer.Stop();
            _settings.Luminosity.Value = trkEffect.Value;
            ApplyEffects();
            UpdateUI(SignToolStatus.SaveSign);
        }

        // Toetsaanpassingen (pijltjes e.d.) worden ook netjes afgehandeld.
        void trkEffect_KeyUp(object sender, KeyEventArgs e) { trkEffect_MouseUp(sender, null); }

        /// <summary>
        /// Shows the cleaning box, turns luminosity mode on and loads the slider from the settings.
        /// Minimum and Maximum are set before Value because a TrackBar rejects a value outside its
        /// current range, so Luminosity.Value must lie within Min..Max.
        /// </summary>
        void ConvertToSignature()
        {
            grpStatus.Visible = true;
            _settings.Luminosity.Selected = true;
            trkEffect.Minimum = _settings.Luminosity.Min;
            trkEffect.Maximum = _settings.Luminosity.Max;
            trkEffect.Value = _settings.Luminosity.Value;
            lblMin.Text = _settings.Luminosity.Min.ToString();
            lblMax.Text = _settings.Luminosity.Max.ToString();
            lblValue.Text = Lang.Get("signtool_status") + ":  " + _settings.Luminosity.Value.ToString();
            ApplyEffects();
        }

        // Rendert een kopie van de huidige afbeelding met de effecten; _currentImage blijft ongewijzigd.
        void ApplyEffects()
        {
            if (_currentImage == null) return;
            Bitmap src = (Bitmap)_currentImage.Clone();
            if (_settings.Luminosity.Selected)
                lblValue.Text = Lang.Get("signtool_status") + ":  " + _settings.Luminosity.Value.ToString();
            src = SignatureEngine.MakeTransparent(src, _settings);
            pcbImage.Image = src;
            btnSaveSignature.Enabled = true;
        }

        /// <summary>
        /// Nothing happens without a picture. It remembers the folder and last file in the
        /// settings, writes the currently displayed render, then closes with DialogResult.OK.
        /// Cancelling the save dialog keeps the form open.
        /// </summary>
        void SavePicture()
        {
            if (pcbImage.Image == null) return;
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = Lang.Get("signtool_filesavetitle");
                sfd.Filter = "PNG Files (*.png)|*.png";
                sfd.InitialDirectory = Settings.Get("SignTool", "FileSaveLocation", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
                if (sfd.ShowDialog() != DialogResult.OK) return;
                Settings.Set("SignTool", "FileSaveLocation", new FileInfo(sfd.FileName).Directory.FullName);
                Settings.Set("SignTool", "LastSignatureFile", sfd.FileName);
                pcbImage.Image.Save(sfd.FileName);
                Telemetry.TransparentSignatureMade();
                ObneVio.Startstap.ZetKlaar("sig");   // de stap "sig" van het dashboard, hoe de tool ook gestart is
                DialogResult = DialogResult.OK; // herkenbaar voor de aanroeper (bv. invoegen na stap Opslaan)
                Close();
            }
        }

        /// <summary>
        /// Statuses map to guide steps: Initialize is step 1; SelectImage, Undo, SelectRegion and
        /// RegionSelected are step 2; SkipCrop and Crop are step 3; Color and SaveSign are step 4.
        /// SelectRegion disables nothing, so after a load every button, including rotate and flip,
        /// is available.
        /// </summary>
        void UpdateUI(SignToolStatus status)
        {
            // Veiligheidsnet: in alle gevallen staat de navigatie open. Stappen schakelen
            // zelf de knoppen uit die op dat moment niet relevant zijn.
            btnSelectPicture.Enabled = true;
            btnSkipCrop.Enabled = true;
            btnCrop.Enabled = true;
            btnSelectRegion.Enabled = true;
            btnSaveSignature.Enabled = true;
            btnUndo.Enabled = true;
            trkEffect.Enabled = true;
            btnColors.Enabled = true;
            btnRotLeft.Enabled = true;
            btnRotRight.Enabled = true;

            switch (status)
            {
                case SignToolStatus.Initialize:
                    btnSkipCrop.Enabled = false;
                    btnCrop.Enabled = false;
                    btnSelectRegion.Enabled = false;
                    btnSaveSignature.Enabled = false;
                    btnUndo.Enabled = false;
                    trkEffect.Enabled = false;
                    btnColors.Enabled = false;
                    btnRotLeft.Enabled = false;
                    btnRotRight.Enabled = false;
                    SetGuide(1, "signtool_hint_start");
                    break;
                case SignToolStatus.SelectImage:
                    btnCrop.Enabled = false;
                    btnUndo.Enabled = false;
                    btnRotLeft.Enabled = false;
                    btnRotRight.Enabled = false;
                    SetGuide(2, "signtool_hint_crop");
                    break;
                case SignToolStatus.SkipCrop:
                    btnCrop.Enabled = false;
                    btnSelectRegion.Enabled = false;
                    btnRotLeft.Enabled = false;
                    btnRotRight.Enabled = false;
                    SetGuide(3, "signtool_hint_clean");
                    break;
                case SignToolStatus.Crop:
                    btnSelectRegion.Enabled = false;
                    btnSelectRegion.Image = _resSelectRegion;
                    btnSkipCrop.Enabled = false;
                    btnRotLeft.Enabled = false;
                    btnRotRight.Enabled = false;
                    SetGuide(3, "signtool_hint_clean");
                    break;
                case SignToolStatus.Undo:
                    btnCrop.Enabled = false;
                    btnUndo.Enabled = false;
                    btnRotLeft.Enabled = false;
                    btnRotRight.Enabled = false;
                    SetGuide(2, "signtool_hint_crop");
                    break;
                case SignToolStatus.SelectRegion:
                    if (_haveValidImage) SetGuide(2, "signtool_hint_crop");
                    break;
                case SignToolStatus.RegionSelected:
                    // Uses the same "more than 5 px" threshold as btnCrop_Click, so the region
                    // hint appears exactly when Crop would act.
                    if (_selection.Width > 5 && _selection.Height > 5) SetGuide(2, "signtool_hint_region");
                    else SetGuide(2, "signtool_hint_crop");
                    break;
                case SignToolStatus.Color:
                case SignToolStatus.SaveSign:
                    SetGuide(4, "signtool_hint_save");
                    break;
            }
            // Spiegelen is beschikbaar wanneer draaien dat is.
            if (btnFlip != null) btnFlip.Enabled = btnRotLeft.Enabled;
        }

        /// <summary>
        /// Double buffering and ResizeRedraw make the whole step indicator repaint without flicker
        /// whenever the panel changes size.
        /// </summary>
        class BufferedPanel : Panel
        {
            public BufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; }
        }
    }
}
