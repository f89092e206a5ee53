/*
 * Builds a side column of collapsible blocks, each a header button followed by rows of controls,
 * all placed by hand inside one scrolling panel. The constructor registers blocks and rows through
 * NieuwBlok, Regel and Knop; ApplyTranslations sets texts, LaadLijsten fills the signature and
 * stamp lists, and Schik positions everything from the recorded row heights, which Nodig repeats
 * to measure the needed height. Buttons raise the column's events through Stuur at click time.
 * Font, colour and size go to the window's delegates first, and only when those are missing or
 * return false do they change the column's own defaults. Fold state is stored per block in
 * Settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// De kolom "AddEase" van het klassieke venster: inklapbare blokken met de knoppen om iets op de
    /// pagina te zetten (tekst, foto, invulveld, kruisje/vinkje, handtekening, naam, stempel), tekst te
    /// verbergen (witvlak met pipet) en te bewerken. De knoppen vragen het venster via events om het
    /// werk; de kolom houdt alleen de keuzes bij (tekst, lettertype, kleuren, handtekening).
    /// </summary>
    public class AddEasePanelControl : UserControl
    {
        /// <summary>
        /// Raised after a header click toggles a block and after AutoFoldToFit, both of which
        /// change the column's height.
        /// </summary>
        public event EventHandler FoldChanged;
        public event EventHandler OpenFileRequested, SaveFileRequested, SaveFileAsRequested, PreviewRequested;
        public event EventHandler PlaatsFotoRequested, PlaatsTekstRequested, PlaatsInvulVeldRequested, VerbergTekstRequested;
        public event EventHandler PickWhiteoutColorRequested, RemoveSelectedRequested, ImageResizePlusRequested, ImageResizeMinusRequested;
        public event EventHandler UndoRequested, RedoRequested, ScanPageRequested, ReplaceDetectedImageRequested, ReplaceDetectedTextRequested;
        public event EventHandler PlaceSignatureRequested, PlaceNameRequested, PlaceCrossRequested, PlaceCheckmarkRequested, TransparentSignatureRequested;
        /// <summary>
        /// Carries the full path of the image chosen in the file dialog.
        /// </summary>
        public event EventHandler<string> MakeTransparentRequested;
        /// <summary>
        /// Carries a key from StampFactory.PresetKeys.
        /// </summary>
        public event EventHandler<string> PlacePresetStampRequested;
        internal event EventHandler<StampFactory.CustomStamp> PlaceCustomStampRequested;

        /// <summary>Het venster opent de lettertype-/kleurkeuze voor het gekozen object; false = er is er geen.</summary>
        public Func<bool> FontDialogForSelection;
        /// <summary>
        /// Same contract as the font delegate: false, or no delegate, opens the column's own colour
        /// dialog instead.
        /// </summary>
        public Func<bool> ColorDialogForSelection;
        /// <summary>
        /// Receives the new size; true means the selection took it, so OverlayFont stays as it is.
        /// </summary>
        public Func<float, bool> SizeChangedForSelection;

        /// <summary>
        /// Headers and rows are direct children of this panel; Schik sets their bounds, there is no
        /// docking or flow layout.
        /// </summary>
        private readonly Panel _kolom = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        /// <summary>
        /// List order is display order, and AutoFoldToFit folds from the end of this list.
        /// </summary>
        private readonly List<Blok> _blokken = new List<Blok>();
        /// <summary>
        /// Controls enabled only while a document is loaded, toggled by SetDocumentLoaded.
        /// </summary>
        private readonly List<Control> _metDocument = new List<Control>();
        /// <summary>
        /// Maps each button made by Knop to its translation key and default text.
        /// </summary>
        private readonly Dictionary<Control, string[]> _teksten = new Dictionary<Control, string[]>();

        private readonly Label _bestand = new Label { AutoEllipsis = true };
        private readonly Label _terugmelding = new Label { ForeColor = Color.FromArgb(30, 140, 60) };
        private readonly TextBox _tekst = new TextBox();
        private readonly Button _fontKnop = new Button();
        private readonly Button _kleurKnop = new Button();
        /// <summary>
        /// Range 4–144 pt with one decimal; ShowSelectionFont clamps font sizes into this range.
        /// </summary>
        private readonly NumericUpDown _maat = new NumericUpDown { Minimum = 4, Maximum = 144, DecimalPlaces = 1, Value = 12 };
        private readonly Button _witKnop = new Button();
        private readonly Button _pipet = new Button();
        private readonly ComboBox _handtekeningen = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label _hint = new Label { ForeColor = Color.FromArgb(141, 46, 91) };
        private readonly TextBox _naam = new TextBox();
        private readonly ComboBox _stempels = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// True while ShowSelectionFont writes into _maat, so the ValueChanged handler ignores that
        /// change.
        /// </summary>
        private bool _vullen;
        /// <summary>
        /// Extra top offset set by AlignColumn; Schik and Nodig both start from it.
        /// </summary>
        private int _kolomTop;

        public AddEasePanelControl()
        {
            Width = 230;
            Controls.Add(_kolom);
            // Defaults must exist before any block is built, because ApplyTranslations reads
            // OverlayFont.Name.
            OverlayFont = new Font("Arial", 12f);
            OverlayColor = Color.Black;
            WhiteoutColor = Color.White;

            Blok b = NieuwBlok("ae_secFile", "Bestand");
            // The handler is a lambda returning the event rather than the event itself, so the
            // subscriber list is read at click time; a delegate taken now would still be null.
            Knop(b, "ae_open", "Openen…", () => OpenFileRequested, false);
            Knop(b, "ae_save", "Opslaan", () => SaveFileRequested, true);
            Knop(b, "ae_saveas", "Opslaan als…", () => SaveFileAsRequested, true);
            Knop(b, "ae_preview", "Voorbeeld", () => PreviewRequested, true);
            Regel(b, _bestand, 18);
            Regel(b, _terugmelding, 18);

            b = NieuwBlok("ae_secAdd", "Toevoegen");
            Regel(b, _tekst, 22);
            // The window handles a selected object; without a delegate, or when it returns false,
            // the column's own default font is chosen.
            _fontKnop.Click += (s, e) => { if (FontDialogForSelection == null || !FontDialogForSelection()) KiesFont(); };
            Regel(b, _fontKnop, 24);
            _kleurKnop.Click += (s, e) => { if (ColorDialogForSelection == null || !ColorDialogForSelection()) KiesKleur(); };
            Regel(b, _kleurKnop, 24);
            _maat.ValueChanged += (s, e) =>
            {
                // Skips programmatic changes and sizes taken by the selection; only then does the
                // size apply to new text.
                if (_vullen || (SizeChangedForSelection != null && SizeChangedForSelection((float)_maat.Value))) return;
                OverlayFont = new Font(OverlayFont.FontFamily, (float)_maat.Value, OverlayFont.Style);   // niets gekozen: de maat van nieuwe tekst
                // This sets _maat again, but with _vullen on, so the handler does not run a second
                // time.
                ShowSelectionFont(OverlayFont);
            };
            Regel(b, _maat, 22);
            Knop(b, "ae_plaatsTekst", "Tekst plaatsen", () => PlaatsTekstRequested, true);
            Knop(b, "ae_plaatsFoto", "Afbeelding invoegen", () => PlaatsFotoRequested, true);
            Knop(b, "ae_plaatsVeld", "Invulveld plaatsen", () => PlaatsInvulVeldRequested, true);
            Knop(b, "ae_cross", "✗ Kruisje", () => PlaceCrossRequested, true);
            Knop(b, "ae_check", "✓ Vinkje", () => PlaceCheckmarkRequested, true);

            b = NieuwBlok("ae_secHide", "Verbergen");
            _witKnop.Click += (s, e) => KiesWit();
            Regel(b, _witKnop, 24);
            _pipet.Click += (s, e) => Stuur(() => PickWhiteoutColorRequested);
            Regel(b, _pipet, 24);
            // The pipette is not made through Knop, so it joins the document-only list by hand.
            _metDocument.Add(_pipet);
            Knop(b, "ae_verberg", "Tekst verbergen", () => VerbergTekstRequested, true);

            b = NieuwBlok("ae_secSignature", "Handtekening");
            Regel(b, _handtekeningen, 22);
            Knop(b, "ae_placeSig", "Handtekening plaatsen", () => PlaceSignatureRequested, true);
            Knop(b, "ae_transparentSig", "Transparante handtekening maken", () => TransparentSignatureRequested, false);
            // No handler lambda, so Knop adds no Stuur click; with metDocument false the button
            // also works without an open document.
            Button uitBestand = Knop(b, "ae_transparentFile", "Van een afbeelding…", null, false);
            uitBestand.Click += (s, e) => MaakTransparantVanBestand();
            // The hint row is hidden while its text is empty (see Zichtbaar).
            Regel(b, _hint, 32);
            Regel(b, _naam, 22);
            Knop(b, "ae_placeName", "Naam plaatsen", () => PlaceNameRequested, true);

            b = NieuwBlok("ae_secStamps", "Stempels");
            Regel(b, _stempels, 22);
            Button stempel = Knop(b, "ae_placeStamp", "Stempel plaatsen", null, true);
            stempel.Click += (s, e) => PlaatsStempel();

            b = NieuwBlok("ae_secEdit", "Bewerken");
            Knop(b, "ae_undo", "Ongedaan maken", () => UndoRequested, true);
            Knop(b, "ae_redo", "Opnieuw", () => RedoRequested, true);
            Knop(b, "ae_remove", "Selectie verwijderen", () => RemoveSelectedRequested, true);
            Knop(b, "ae_imgPlus", "Afbeelding groter", () => ImageResizePlusRequested, true);
            Knop(b, "ae_imgMinus", "Afbeelding kleiner", () => ImageResizeMinusRequested, true);
            Knop(b, "ae_scan", "Pagina scannen", () => ScanPageRequested, true);
            Knop(b, "ae_replImg", "Gevonden afbeelding vervangen", () => ReplaceDetectedImageRequested, true);
            Knop(b, "ae_replText", "Gevonden tekst vervangen", () => ReplaceDetectedTextRequested, true);

            // ApplyTranslations already calls Schik, but LaadLijsten runs after it, so a final
            // Schik places everything with the filled lists.
            ApplyTranslations();
            LaadLijsten();
            Schik();
        }

        // ------------------------------------------------------------ keuzes

        public string UseText { get { return _tekst.Text; } }
        public Font OverlayFont { get; private set; }
        public Color OverlayColor { get; private set; }
        public Color WhiteoutColor { get; private set; }

        public string SignatureImagePath
        {
            get
            {
                // Null when nothing is chosen or when SignatureLibrary.PathFor throws.
                string naam = _handtekeningen.SelectedItem as string;
                if (string.IsNullOrEmpty(naam)) return null;
                try { return SignatureLibrary.PathFor(naam); } catch (Exception) { return null; }
            }
        }

        public string StampNameText { get { return _naam.Text; } }
        /// <summary>Lettertype en kleur van de naam: null = die van de tekst hierboven.</summary>
        public Font StampNameFont { get; set; }
        public Color? StampNameColor { get; set; }

        // ------------------------------------------------------------ vanuit het venster

        public void SetDocumentLoaded(bool geladen)
        {
            foreach (Control c in _metDocument) c.Enabled = geladen;
            // Clearing the hint removes its row, so the column is laid out again.
            if (!geladen) { _hint.Text = ""; Schik(); }
        }

        public void SetActiveFile(string pad)
        {
            // Only the file name is shown; old save feedback is cleared and the lists are reread
            // for the new file.
            _bestand.Text = string.IsNullOrEmpty(pad) ? "" : Path.GetFileName(pad);
            _terugmelding.Text = "";
            LaadLijsten();
        }

        public void ShowSavedFeedback(string pad)
        {
            // A null path shows the prefix with an empty name.
            _terugmelding.Text = Ui2.TekstFlyout.Vertaal("ae_saved", "Opgeslagen") + ": " + Path.GetFileName(pad ?? "");
        }

        public void ShowPlaceSignatureHint()
        {
            LaadLijsten();
            _hint.Text = Ui2.TekstFlyout.Vertaal("ae_sigHint", "Kies je handtekening en klik op Handtekening plaatsen.");
            // Opens only the signature block; unlike a header click, this neither saves the fold
            // to Settings nor raises FoldChanged.
            foreach (Blok b in _blokken) if (b.Sleutel == "ae_secSignature") b.Ingeklapt = false;
            Schik();
        }

        /// <summary>Vult de lijst opnieuw en kiest deze handtekening (null: de keuze blijft).</summary>
        public void RefreshSignatures(string naam)
        {
            LaadLijsten();
            if (naam != null) _handtekeningen.SelectedItem = naam;
        }

        public void ShowSelectionFont(Font f)
        {
            if (f == null) return;
            // Guard so writing _maat below is not mistaken for a user edit.
            _vullen = true;
            _fontKnop.Text = f.Name + ", " + f.SizeInPoints.ToString("0.#");
            // Clamped into the spinner's range: a 200 pt font shows 144, a 2 pt font shows 4.
            _maat.Value = Math.Max(_maat.Minimum, Math.Min(_maat.Maximum, (decimal)f.SizeInPoints));
            _vullen = false;
        }

        public void ShowSelectionColor(Color? kleur)
        {
            // Null means no selection colour, so the default text colour is shown.
            _kleurKnop.BackColor = kleur ?? OverlayColor;
        }

        public void SetWhiteoutColor(Color kleur)
        {
            WhiteoutColor = kleur;
            _witKnop.BackColor = kleur;
        }

        /// <summary>
        /// Preview and restore only repaint the button; WhiteoutColor changes only through
        /// SetWhiteoutColor.
        /// </summary>
        public void PreviewWhiteoutColor(Color kleur) { _witKnop.BackColor = kleur; }

        public void RestoreWhiteoutColor() { _witKnop.BackColor = WhiteoutColor; }

        public void SetWhiteoutPickActive(bool aan) { SetWhiteoutPickState(aan, false); }

        /// <summary>
        /// Three states: off, picking, and locked; the flat style marks both active states.
        /// </summary>
        public void SetWhiteoutPickState(bool aan, bool vast)
        {
            _pipet.FlatStyle = aan ? FlatStyle.Flat : FlatStyle.Standard;
            _pipet.Text = !aan ? Ui2.TekstFlyout.Vertaal("ae_pipette", "Kleur van de pagina nemen")
                : vast ? Ui2.TekstFlyout.Vertaal("ae_pipetteLocked", "Kleur vast — klik op de pagina")
                : Ui2.TekstFlyout.Vertaal("ae_pipetteActive", "Wijs de kleur aan op de pagina…");
        }

        // ------------------------------------------------------------ kolom en blokken

        public void ApplyTranslations()
        {
            // Header arrows show fold state: ▸ folded, ▾ open.
            foreach (KeyValuePair<Control, string[]> kv in _teksten) kv.Key.Text = Ui2.TekstFlyout.Vertaal(kv.Value[0], kv.Value[1]);
            foreach (Blok b in _blokken) b.Kop.Text = (b.Ingeklapt ? "▸ " : "▾ ") + Ui2.TekstFlyout.Vertaal(b.Sleutel, b.Titel);
            // When the window supplies FontDialogForSelection, the button keeps the text
            // ShowSelectionFont last gave it.
            if (FontDialogForSelection == null) _fontKnop.Text = OverlayFont.Name + ", " + OverlayFont.SizeInPoints.ToString("0.#");
            _kleurKnop.Text = Ui2.TekstFlyout.Vertaal("ae_color", "Kleur");
            _witKnop.Text = Ui2.TekstFlyout.Vertaal("ae_whiteColor", "Kleur van het vlak");
            // Resets the pipette to its off text and style, also when called during an active
            // pick.
            SetWhiteoutPickState(false, false);
            Schik();
        }

        /// <summary>Laat de kolom op dezelfde hoogte beginnen als de kolom ernaast.</summary>
        public void AlignColumn(int top)
        {
            // top is in the parent's coordinates; subtracting this control's Top makes it local,
            // e.g. 60 − 40 = 20, with negatives clamped to 0.
            _kolomTop = Math.Max(0, top - Top);
            Schik();
        }

        /// <summary>De ingeklapte blokken van de vorige keer.</summary>
        public void InitFold()
        {
            // "1" means folded; a missing setting reads as "0", so the block opens.
            foreach (Blok b in _blokken) b.Ingeklapt = Settings.Get("AddEase", "Fold_" + b.Sleutel, "0") == "1";
            ApplyTranslations();
        }

        /// <summary>Klapt van onderen blokken in tot de kolom in de hoogte past (het eerste blok blijft open).</summary>
        public void AutoFoldToFit(int hoogte)
        {
            // Folds from the last block towards the second, stopping once Nodig fits; block 0
            // always stays open. These folds are not saved to Settings.
            for (int i = _blokken.Count - 1; i > 0 && Nodig() > hoogte; i--) _blokken[i].Ingeklapt = true;
            ApplyTranslations();
            FoldChanged?.Invoke(this, EventArgs.Empty);
        }

        public void ScrollColumnToTop() { _kolom.AutoScrollPosition = Point.Empty; }

        private int Nodig()
        {
            // Repeats Schik's arithmetic, 24 px header plus 4 px gap per block and each visible
            // row plus 3 px; the two must change together.
            int h = _kolomTop;
            foreach (Blok b in _blokken)
            {
                h += 24 + 4;
                foreach (var r in b.Regels) if (Zichtbaar(b, r.Key)) h += r.Value + 3;
            }
            return h;
        }

        private sealed class Blok
        {
            public string Sleutel, Titel;
            public Button Kop;
            public readonly List<KeyValuePair<Control, int>> Regels = new List<KeyValuePair<Control, int>>();
            public bool Ingeklapt;
        }

        // De oefenhint staat er alleen als hij iets te zeggen heeft.
        private bool Zichtbaar(Blok b, Control c)
        {
            // Folded blocks hide all rows; the hint row also hides while empty.
            return !b.Ingeklapt && (c != _hint || _hint.Text.Length > 0);
        }

        private Blok NieuwBlok(string sleutel, string titel)
        {
            var b = new Blok { Sleutel = sleutel, Titel = titel };
            b.Kop = new Button { FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) };
            b.Kop.Click += (s, e) =>
            {
                // Toggle, save the new state, relabel and relayout, then tell listeners.
                b.Ingeklapt = !b.Ingeklapt;
                Settings.Set("AddEase", "Fold_" + b.Sleutel, b.Ingeklapt ? "1" : "0");
                ApplyTranslations();
                FoldChanged?.Invoke(this, EventArgs.Empty);
            };
            _kolom.Controls.Add(b.Kop);
            _blokken.Add(b);
            return b;
        }

        private void Regel(Blok b, Control c, int hoogte)
        {
            // The height is in pixels and is what Schik and Nodig use for this row.
            b.Regels.Add(new KeyValuePair<Control, int>(c, hoogte));
            _kolom.Controls.Add(c);
        }

        private Button Knop(Blok b, string sleutel, string tekst, Func<EventHandler> handler, bool metDocument)
        {
            var k = new Button { TextAlign = ContentAlignment.MiddleLeft };
            // Registered so ApplyTranslations can set and later change the text.
            _teksten[k] = new[] { sleutel, tekst };
            if (handler != null) k.Click += (s, e) => Stuur(handler);
            if (metDocument) _metDocument.Add(k);
            Regel(b, k, 26);
            return k;
        }

        private void Stuur(Func<EventHandler> handler)
        {
            // With no subscribers the event field is null and the click does nothing.
            EventHandler h = handler();
            if (h != null) h(this, EventArgs.Empty);
        }

        private void Schik()
        {
            // Children of a scrolled panel are placed relative to its visible area, so the
            // non-positive scroll offset is added; the width never drops below 120.
            int y = _kolomTop + _kolom.AutoScrollPosition.Y, b = Math.Max(120, _kolom.ClientSize.Width - 8);
            _kolom.SuspendLayout();
            foreach (Blok blok in _blokken)
            {
                blok.Kop.SetBounds(4, y, b, 24);
                y += 24;
                foreach (var r in blok.Regels)
                {
                    bool zicht = Zichtbaar(blok, r.Key);
                    // Hidden rows take no vertical space.
                    r.Key.Visible = zicht;
                    if (!zicht) continue;
                    // Rows are indented 10 px, 6 px narrower than headers, with 3 px above each.
                    r.Key.SetBounds(10, y + 3, b - 6, r.Value);
                    y += r.Value + 3;
                }
                y += 4;
            }
            _kolom.ResumeLayout();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Row widths follow the panel width, so every resize lays out again.
            Schik();
        }

        // ------------------------------------------------------------ eigen keuzes

        private void KiesFont()
        {
            using (var dlg = new FontDialog { Font = OverlayFont, ShowColor = false })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Replaces only the default for new text; a selected object is not touched here.
                OverlayFont = dlg.Font;
                ShowSelectionFont(dlg.Font);
            }
        }

        private void KiesKleur()
        {
            using (var dlg = new ColorDialog { Color = OverlayColor, FullOpen = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Only the default colour and its button change; ShowSelectionColor may later show
                // another colour.
                OverlayColor = dlg.Color;
                _kleurKnop.BackColor = dlg.Color;
            }
        }

        private void KiesWit()
        {
            using (var dlg = new ColorDialog { Color = WhiteoutColor, FullOpen = true })
                if (dlg.ShowDialog(this) == DialogResult.OK) SetWhiteoutColor(dlg.Color);
        }

        private void MaakTransparantVanBestand()
        {
            using (var dlg = new OpenFileDialog { Filter = Ui2.TekstFlyout.Vertaal("ae_imgFilter", "Afbeelding") + "|*.png;*.jpg;*.jpeg;*.bmp" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Cancel returns early; after OK the handlers run first, then the lists are reread
                // so anything they stored can appear.
                MakeTransparentRequested?.Invoke(this, dlg.FileName);
            }
            LaadLijsten();
        }

        private void PlaatsStempel()
        {
            object keuze = _stempels.SelectedItem;
            // A custom stamp wins; otherwise the preset key is sent; with nothing chosen no event
            // fires.
            var eigen = keuze is StempelRegel ? ((StempelRegel)keuze).Eigen : null;
            if (eigen != null) PlaceCustomStampRequested?.Invoke(this, eigen);
            else if (keuze is StempelRegel) PlacePresetStampRequested?.Invoke(this, ((StempelRegel)keuze).Sleutel);
        }

        private sealed class StempelRegel
        {
            public string Sleutel, Naam;
            public StampFactory.CustomStamp Eigen;
            /// <summary>
            /// The combo box shows this text for each entry.
            /// </summary>
            public override string ToString() { return Naam; }
        }

        /// <summary>Handtekeningen en stempels opnieuw inlezen (er kan intussen een bij gekomen zijn).</summary>
        private void LaadLijsten()
        {
            try
            {
                // Keeps the current choice, else the last used name from Settings; if neither is
                // in the new list the first entry is chosen.
                string gekozen = _handtekeningen.SelectedItem as string ?? Settings.Get("SignTool", "LastSignatureName", "");
                _handtekeningen.Items.Clear();
                foreach (string n in SignatureLibrary.GetNames()) _handtekeningen.Items.Add(n);
                if (_handtekeningen.Items.Contains(gekozen)) _handtekeningen.SelectedItem = gekozen;
                else if (_handtekeningen.Items.Count > 0) _handtekeningen.SelectedIndex = 0;

                // Stamps are restored by index, not identity, clamped to the new count; no
                // selection (−1) becomes 0.
                int stempel = Math.Max(0, _stempels.SelectedIndex);
                _stempels.Items.Clear();
                foreach (string k in StampFactory.PresetKeys) _stempels.Items.Add(new StempelRegel { Sleutel = k, Naam = StampFactory.PresetText(k) });
                foreach (StampFactory.CustomStamp cs in StampFactory.LoadCustom()) _stempels.Items.Add(new StempelRegel { Eigen = cs, Naam = cs.Text });
                if (_stempels.Items.Count > 0) _stempels.SelectedIndex = Math.Min(stempel, _stempels.Items.Count - 1);
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------ oefenfoto

        /// <summary>
        /// Een foto van een handtekening op papier om mee te oefenen (licht verloop, wat korrel, blauwe
        /// inkt), als JPEG in de tijdelijke map. Het pad, of null als het niet lukte.
        /// </summary>
        public static string ExtractSampleSignaturePhoto()
        {
            try
            {
                // Always the same file in a subfolder of the temp folder, overwritten on each
                // call.
                string map = Path.Combine(Path.GetTempPath(), "PDFixer");
                Directory.CreateDirectory(map);
                string pad = Path.Combine(map, "voorbeeld-handtekening-foto.jpg");
                const int b = 1200, h = 700;
                // A fixed seed gives the same grain on every call.
                var toeval = new Random(7);
                using (var beeld = new Bitmap(b, h, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(beeld))
                    {
                        // Papier onder een lamp: linksboven lichter dan rechtsonder.
                        using (var licht = new LinearGradientBrush(new Rectangle(0, 0, b, h), Color.FromArgb(236, 234, 226), Color.FromArgb(188, 184, 172), 35f))
                            g.FillRectangle(licht, 0, 0, b, h);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        Color inkt = Color.FromArgb(28, 40, 98);
                        // Pixel units keep the text size tied to the 1200×700 bitmap regardless of
                        // screen DPI.
                        using (var font = new Font(FontFamily.GenericSerif, 150f, FontStyle.Italic, GraphicsUnit.Pixel))
                        using (var kwast = new SolidBrush(inkt))
                            g.DrawString("J. de Vries", font, kwast, 150, 190);
                        using (var pen = new Pen(inkt, 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawBezier(pen, 170, 450, 420, 390, 760, 520, 1030, 400);
                    }
                    // Korrel van de camera.
                    var data = beeld.LockBits(new Rectangle(0, 0, b, h), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
                    // The buffer covers Stride × height, row padding included, and each byte gets
                    // an offset from −6 to 6 (the upper bound of Next is exclusive), clamped to
                    // 0–255.
                    byte[] px = new byte[data.Stride * h];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
                    for (int i = 0; i < px.Length; i++) px[i] = (byte)Math.Max(0, Math.Min(255, px[i] + toeval.Next(-6, 7)));
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, data.Scan0, px.Length);
                    beeld.UnlockBits(data);
                    // Saved while the bitmap is still alive inside the using block.
                    beeld.Save(pad, ImageFormat.Jpeg);
                }
                return pad;
            }
            catch (Exception)
            {
                // Any failure, from folder creation to saving, yields null instead of an
                // exception.
                return null;
            }
        }
    }
}
