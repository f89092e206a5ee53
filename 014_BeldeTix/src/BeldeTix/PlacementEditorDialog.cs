/*
 * Editing dialog for a single signature placement. A sheet on the left (first page of a sample
 * PDF, or a blank A4) carries the signature as a draggable, resizable overlay; on the right there
 * are number fields for left, top and size in percent, a page choice with a range field, and
 * buttons for another signature and another sample document. PlaceObject rebuilds the overlay from
 * the numbers, and VanCanvas writes drags back into the numbers; the _vullen flag keeps these two
 * from triggering each other. Only Commit copies the values into the SignPlacement, so Annuleren
 * leaves it untouched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObneVio;
using SyreVik;

namespace BeldeTix
{
    /// <summary>
    /// Eén plaatsing van een vaste plek bewerken: welke handtekening, op welke pagina's, en waar en hoe groot
    /// op de pagina. Links het plaatsblad (het voorbeelddocument of een leeg blad) waarop je de handtekening
    /// sleept en aan een hoekje groter of kleiner trekt. Links, boven en grootte zijn procenten van de pagina.
    /// </summary>
    public class PlacementEditorDialog : Form
    {
        /// <summary>
        /// Short form for translated screen text with a fallback.
        /// </summary>
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }

        /// <summary>De namen van de paginakeuzes 0..9, in de volgorde van <see cref="Paginakeuze"/>.</summary>
        public static string[] PageOptionNames()
        {
            // The position in this array is the PageOpt value and must match the order of
            // Paginakeuze.Taalsleutels; the Dutch names serve as fallbacks.
            string[] namen = { "Uit (niet toepassen)", "Alle pagina's", "Alleen eerste pagina", "Pagina 2 t/m einde", "Eigen reeks…",
                "Oneven pagina's", "Even pagina's", "Elke n-de pagina…", "Alleen laatste pagina", "Alle pagina's behalve de laatste" };
            // Each name is replaced by its translation under the key at the same index.
            for (int i = 0; i < namen.Length; i++) namen[i] = T(Paginakeuze.Taalsleutels[i], namen[i]);
            return namen;
        }

        /// <summary>True als de plaatsing is opgeslagen; bij Annuleren blijft <paramref name="p"/> zoals hij was.</summary>
        public static bool Edit(IWin32Window owner, SignPlacement p)
        {
            // Without a placement there is nothing to edit, so the result is false and no dialog
            // appears.
            if (p == null) return false;
            using (PlacementEditorDialog d = new PlacementEditorDialog(p))
                return d.ShowDialog(owner) == DialogResult.OK;
        }

        /// <summary>
        /// The placement being edited; it is written only in Commit.
        /// </summary>
        private readonly SignPlacement _p;
        /// <summary>
        /// Path of the chosen signature image; empty when none is chosen.
        /// </summary>
        private string _file;
        /// <summary>
        /// Created in Load and disposed when the form closes; until Load it is null, and ShowSheet
        /// then falls back to a blank sheet.
        /// </summary>
        private SignatureRender _render;
        /// <summary>
        /// Size of the page shown, used to turn the image's aspect ratio into a relative height.
        /// </summary>
        private double _pageW = SignatureRender.A4_W, _pageH = SignatureRender.A4_H;
        /// <summary>
        /// Pixel size of the signature image, at least 1 so that PlaceObject never divides by zero.
        /// </summary>
        private int _imgW = 1, _imgH = 1;
        /// <summary>
        /// True while code is filling the number fields, so their ValueChanged does not rebuild the
        /// overlay.
        /// </summary>
        private bool _vullen;
        /// <summary>
        /// The single overlay on the canvas; PlaceObject replaces it each time.
        /// </summary>
        private ImageOverlayObject _obj;

        // links het plaatsblad; rechts de handtekening, de pagina's (met reeks) en links, boven en grootte in procenten
        private readonly Panel _host = new Panel();
        private readonly OverlayCanvas _canvas = new OverlayCanvas();
        private readonly SignThumb _thumb = new SignThumb();
        private readonly Label _lblFile = new Label(), _lblDoc = new Label();
        private readonly ComboBox _cmbPages = new ComboBox();
        private readonly TextBox _txtRange = new TextBox();
        private readonly NumericUpDown _numLeft = new NumericUpDown(), _numTop = new NumericUpDown(), _numSize = new NumericUpDown();

        private PlacementEditorDialog(SignPlacement p)
        {
            _p = p;
            _file = p.File ?? "";
            Text = T("sig_place_title", "Handtekening plaatsen");
            StartPosition = FormStartPosition.CenterParent;
            // All positions below are fixed pixels, so automatic scaling is switched off.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(800, 600);
            MinimumSize = new Size(700, 520);
            Font = Lang.UiFont(8.25f);

            _host.SetBounds(12, 12, 440, 576);
            _host.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _host.BackColor = Color.FromArgb(120, 124, 128);
            // When the host resizes, the sheet is laid out again to fit.
            _host.Resize += (s, e) => LayoutSheet();
            // Keeps the signature's aspect ratio while the user drags a corner.
            _canvas.LockAspect = true;
            _canvas.BackColor = Color.White;
            _canvas.BackgroundImageLayout = ImageLayout.Stretch;
            // Both during and after a drag the number fields follow the overlay.
            _canvas.ObjectManipulating += o => VanCanvas();
            _canvas.ObjectManipulated += o => VanCanvas();
            _host.Controls.Add(_canvas);

            // cx is the x of the right column, y the running top; each helper below places its
            // controls at y and moves y down.
            int cx = 468, y = 12;
            var kolom = new List<Control>();
            // Adds a bold heading at the current y and moves 20 pixels down.
            Action<string> kop = tekst =>
            {
                var l = new Label { Text = tekst, Font = Lang.UiFont(8.25f, FontStyle.Bold) };
                l.SetBounds(cx, y, 320, 16); y += 20; kolom.Add(l);
            };
            // Adds a label and a number field from 0 to max with one decimal; each change places
            // the overlay again unless the fields are being filled.
            Action<string, NumericUpDown, int> getal = (tekst, n, max) =>
            {
                var l = new Label { Text = tekst };
                l.SetBounds(cx, y + 3, 200, 16);
                n.Minimum = 0; n.Maximum = max; n.DecimalPlaces = 1;
                n.SetBounds(cx + 210, y, 80, 21);
                n.ValueChanged += (s, e) => { if (!_vullen) PlaceObject(); };
                kolom.Add(l); kolom.Add(n); y += 26;
            };

            kop(T("sig_place_sign", "Handtekening"));
            _thumb.SetBounds(cx, y, 120, 60);
            _lblFile.SetBounds(cx + 128, y, 190, 30); _lblFile.AutoEllipsis = true;
            var btnOther = new Button { Text = T("sig_edit_other", "Andere kiezen…") };
            btnOther.SetBounds(cx + 128, y + 34, 140, 26);
            // After choosing another image the thumbnail, the image size and the overlay are
            // refreshed; cancelling the choice changes nothing.
            btnOther.Click += (s, e) => { string f = SignatureLibraryDialog.Choose(this, _file); if (f != null) { _file = f; ShowSignature(); PlaceObject(); } };
            kolom.AddRange(new Control[] { _thumb, _lblFile, btnOther }); y += 72;

            kop(T("sig_place_pages", "Op welke pagina's"));
            _cmbPages.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbPages.Items.AddRange(PageOptionNames());
            _cmbPages.SetBounds(cx, y, 220, 21);
            // The range field can only be edited for the options "Eigen reeks" and "Elke n-de
            // pagina".
            _cmbPages.SelectedIndexChanged += (s, e) => _txtRange.Enabled = _cmbPages.SelectedIndex == Paginakeuze.REEKS || _cmbPages.SelectedIndex == Paginakeuze.ELKE_N;
            _txtRange.SetBounds(cx + 228, y, 80, 21);
            kolom.Add(_cmbPages); kolom.Add(_txtRange); y += 34;

            kop(T("sig_place_where", "Plek en grootte (% van de pagina)"));
            getal(T("sig_place_left", "vanaf links (%)"), _numLeft, 100);
            getal(T("sig_place_top", "vanaf boven (%)"), _numTop, 100);
            getal(T("sig_place_size", "grootte (% van de paginabreedte)"), _numSize, 100);
            // The size differs from the other two fields: at least 1 and whole percentages only.
            _numSize.Minimum = 1; _numSize.DecimalPlaces = 0;
            y += 8;

            kop(T("sig_rule_doc", "Voorbeeld: een document"));
            var btnDoc = new Button { Text = T("sig_edit_sample_pick", "Document kiezen…") };
            btnDoc.SetBounds(cx, y, 140, 26);
            btnDoc.Click += (s, e) => PickDoc();
            _lblDoc.SetBounds(cx + 148, y + 5, 170, 16); _lblDoc.AutoEllipsis = true;
            kolom.Add(btnDoc); kolom.Add(_lblDoc);

            // Opslaan has no DialogResult of its own; only Commit sets one, and only when a
            // signature is chosen.
            var ok = new Button { Text = Suitestijl.Tekst("KNOP_OPSLAAN", "Opslaan") };
            ok.SetBounds(600, 560, 90, 28);
            ok.Click += (s, e) => Commit();
            var cancel = new Button { Text = Suitestijl.Tekst("KNOP_ANNULEREN", "Annuleren"), DialogResult = DialogResult.Cancel };
            cancel.SetBounds(698, 560, 90, 28);
            // The right column stays against the right edge when the window is resized, while the
            // sheet grows.
            foreach (Control c in kolom) c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            ok.Anchor = cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            Controls.AddRange(kolom.ToArray());
            Controls.AddRange(new Control[] { _host, ok, cancel });
            AcceptButton = ok; CancelButton = cancel;

            // Order matters: the fields are filled under _vullen first, then ShowSignature reads
            // the image size, and only then does ShowSheet place the overlay, with the right
            // aspect ratio.
            Load += delegate
            {
                _render = new SignatureRender();
                _vullen = true;
                // Setting the index also fires SelectedIndexChanged, which enables or disables the
                // range field to match.
                _cmbPages.SelectedIndex = p.PageOpt >= 0 && p.PageOpt <= 9 ? p.PageOpt : Paginakeuze.ALLE;
                _txtRange.Text = p.PageRange ?? "";
                _numLeft.Value = Klem(_numLeft, p.Left);
                _numTop.Value = Klem(_numTop, p.Top);
                _numSize.Value = Klem(_numSize, p.Scaling);
                _vullen = false;
                ShowSignature();
                ShowSheet(SignatureStore.GetSampleDoc());
            };
            // Releases the renderer created in Load.
            FormClosed += (s, e) => { if (_render != null) _render.Dispose(); };
        }

        private static decimal Klem(NumericUpDown n, double v)
        {
            // Rounds to one decimal and clamps into the field's range: 123.45 becomes 100 for the
            // left field, and 0 becomes 1 for the size field.
            return Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)Math.Round(v, 1)));
        }

        private void ShowSignature()
        {
            // A path to a file that no longer exists gets a "missing" note after its name and an
            // empty thumbnail.
            bool er = _file.Length > 0 && File.Exists(_file);
            _thumb.File = er ? _file : "";
            _lblFile.Text = _file.Length == 0 ? "" : Path.GetFileName(_file) + (er ? "" : "  (" + T("sig_lib_missing", "bestand ontbreekt!") + ")");
            _imgW = _imgH = 1;
            // When the size cannot be read, the image size stays 1 by 1 and the overlay height is
            // worked out as for a square image.
            if (er) { try { Size m = Afbeelding.Maat(_file); _imgW = Math.Max(1, m.Width); _imgH = Math.Max(1, m.Height); } catch { } }
        }

        private void PickDoc()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Title = T("sig_edit_sample_pick", "Document kiezen…") })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The chosen document is stored as the sample document and shown.
                SignatureStore.SetSampleDoc(dlg.FileName);
                ShowSheet(dlg.FileName);
            }
        }

        /// <summary>De eerste pagina van het voorbeelddocument als plaatsblad, of een leeg A4.</summary>
        private void ShowSheet(string doc)
        {
            // Renders page 1 at 72 dpi; with no document or no renderer there is no image.
            Image blad = string.IsNullOrEmpty(doc) || _render == null ? null : _render.RenderPage(doc, 1, 72);
            // With a rendered page, the page size comes from the document itself.
            if (blad != null) { _pageW = _render.PageWidth; _pageH = _render.PageHeight; }
            else { _pageW = SignatureRender.A4_W; _pageH = SignatureRender.A4_H; blad = SignatureRender.BlankSheet(420, 594); }
            _lblDoc.Text = string.IsNullOrEmpty(doc) ? "" : Path.GetFileName(doc);
            // The old background is disposed only after the new one is in place.
            Image oud = _canvas.BackgroundImage;
            _canvas.BackgroundImage = blad;
            if (oud != null) oud.Dispose();
            // The sheet is laid out first, then the overlay is placed on it.
            LayoutSheet();
            PlaceObject();
        }

        private void LayoutSheet() { RuleEditorDialog.LayoutSheet(_host, _canvas, _pageW, _pageH); }

        /// <summary>De handtekening op het blad volgens de getallen; de hoogte volgt uit de breedte.</summary>
        private void PlaceObject()
        {
            // Size is a fraction of the page width. Example: 25% with a 400 by 100 image on a page
            // 600 wide and 848 high gives a height of 0.25 × 600 × 100 / 400 / 848 ≈ 0.044 of the
            // page height.
            float bx = (float)_numSize.Value / 100f;
            float hx = (float)(bx * _pageW * _imgH / _imgW / _pageH);
            _obj = new ImageOverlayObject(_file);
            _obj.NormalizedBounds = new RectangleF((float)_numLeft.Value / 100f, (float)_numTop.Value / 100f, bx, hx);
            // The canvas then carries only this one object, selected so that its handles show
            // straight away.
            _canvas.SetObjects(new List<PdfOverlayObject> { _obj });
            _canvas.Select(_obj);
        }

        private void VanCanvas()
        {
            // Only position and width are read back; the height follows from the width, as in
            // PlaceObject.
            RectangleF n = _obj.NormalizedBounds;
            // Stops the field changes from rebuilding the overlay while it is being dragged.
            _vullen = true;
            try
            {
                _numLeft.Value = Klem(_numLeft, n.X * 100);
                _numTop.Value = Klem(_numTop, n.Y * 100);
                _numSize.Value = Klem(_numSize, n.Width * 100);
            }
            finally { _vullen = false; }
        }

        private void Commit()
        {
            // Without a signature there is nothing to store; the dialog stays open.
            if (_file.Length == 0)
            {
                MessageBox.Show(this, T("sig_edit_nofile", "Kies eerst een handtekening."), "Evriza PDF Creator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _p.File = _file;
            _p.Left = (double)_numLeft.Value;
            _p.Top = (double)_numTop.Value;
            // The size is stored as a whole percentage.
            _p.Scaling = (int)Math.Round(_numSize.Value);
            _p.PageOpt = _cmbPages.SelectedIndex;
            // The range text is normalised together with the chosen page option.
            _p.PageRange = SignatureWriter.NormalizeRange(_txtRange.Text, _p.PageOpt);
            // Setting the result closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
