/*
 * Builds a print dialog that collects a printer, a number of copies and a page range, and shows a
 * preview of the file's pages that the DocumentController renders. One PrinterSettings field is
 * the shared state. Choosing a printer replaces it, the Voorkeuren button edits its DEVMODE
 * through winspool, and PasToeOp fills in copies and range before assigning it to a PrintDocument.
 * The preview keeps its own page cursor: Blader moves it and Toon renders that page, taking the
 * real page count from the render. The same namespace holds the app-wide theme constants, a
 * watermark settings record and a painter that scales and centres watermark text in a box.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// De afdrukdialoog: de Windows-printerkeuze, het aantal exemplaren en welke pagina's, met een voorbeeld waarin je
    /// pagina's terug en vooruit bladert. PasToeOp zet de keuzes als PrinterSettings in het document dat je meegeeft.
    /// Knop Voorkeuren opent het eigen instellingenvenster van de printer. Het voorbeeld toont wat afgedrukt wordt,
    /// het watermerk en het briefpapier erbij.
    /// </summary>
    internal class AfdrukForm : Form
    {
        /// <summary>
        /// Shortcut constructor that opens the dialog without the trial notice.
        /// </summary>
        public AfdrukForm(DocumentController doc, string pad, int aantalPaginas, int huidigePagina) : this(doc, pad, aantalPaginas, huidigePagina, false) { }

        /// <summary>
        /// The whole layout is built here. The preview always starts on page 1, whatever
        /// huidigePagina is, because _pagina starts at 1.
        /// </summary>
        public AfdrukForm(DocumentController doc, string pad, int aantalPaginas, int huidigePagina, bool proefStempel)
        {
            _doc = doc;
            _pad = pad;
            // A count of 0 means the count is still unknown. The range spinners then get a maximum
            // of 9999, and Volgende stays disabled until a render reports the count.
            _aantal = Math.Max(0, aantalPaginas);
            // huidigePagina is raised to at least 1, so the "this page" option never asks for page
            // 0 or below.
            _huidigePagina = Math.Max(1, huidigePagina);
            Text = TekstFlyout.Vertaal("ui2_tip_print", "Afdrukken");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ClientSize = new Size(900, 620);
            MinimumSize = new Size(700, 480);
            BackColor = Theme.CanvasBack;
            // If the icon cannot be extracted, the error is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // De onderbalk met de uitleg en de knoppen Afdrukken en Annuleren.
            Panel onderbalk = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Theme.TopBarBack };
            Controls.Add(onderbalk);
            Label uitleg = new Label
            {
                Text = TekstFlyout.Vertaal("ui2_print_hint", "Dit is precies wat er wordt afgedrukt, inclusief watermerk en briefpapier."),
                Font = Theme.Klein, ForeColor = Theme.TekstZacht, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft
            };
            // At the initial width of 900, the label is 632 wide, the print button sits at x 656
            // and the cancel button at x 784. The right anchors keep this spacing when the form is
            // resized.
            uitleg.SetBounds(12, 11, ClientSize.Width - 268, 30);
            uitleg.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            onderbalk.Controls.Add(uitleg);
            FlatKnop afdrukKnop = new FlatKnop { Text = TekstFlyout.Vertaal("ui2_tip_print", "Afdrukken"), Primair = true };
            afdrukKnop.SetBounds(ClientSize.Width - 244, 11, 120, 30);
            afdrukKnop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The OK and Cancel buttons only set DialogResult and close the form. Nothing is
            // written to a document until PasToeOp is called.
            afdrukKnop.Click += (s, e) => { DialogResult = DialogResult.OK; Close(); };
            onderbalk.Controls.Add(afdrukKnop);
            FlatKnop annuleerKnop = new FlatKnop { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren") };
            annuleerKnop.SetBounds(ClientSize.Width - 116, 11, 104, 30);
            annuleerKnop.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            annuleerKnop.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            onderbalk.Controls.Add(annuleerKnop);
            Panel rechts = new Panel { Dock = DockStyle.Left, Width = 312, BackColor = Theme.TopBarBack };
            Controls.Add(rechts);
            // y is a running vertical cursor. Each block adds its own height plus a gap before the
            // next control is placed.
            int y = 16;
            // With the trial notice shown, every control below it moves down by 66 pixels.
            if (proefStempel)
            {
                Label trial = new Label
                {
                    Text = TekstFlyout.Vertaal("ui2_print_trial", "Proefversie: de afdruk krijgt een stempel omdat het document is bewerkt. Klik hier voor een licentie zonder stempel."),
                    Font = Theme.Klein, ForeColor = Theme.Oranje, Cursor = Cursors.Hand
                };
                trial.SetBounds(16, y, 280, 58);
                // A telemetry failure is swallowed so that the license window still opens.
                trial.Click += (s, e) => { try { Telemetry.LicentieGeopendVia("print"); } catch { } LicentiePoort.ToonLicentieVenster(this); };
                rechts.Controls.Add(trial);
                y += 66;
            }
            Label lblPr = new Label { Text = TekstFlyout.Vertaal("ui2_print_printer", "Printer"), Font = Theme.Klein, ForeColor = Theme.TekstZacht };
            lblPr.SetBounds(16, y, 280, 16);
            rechts.Controls.Add(lblPr);
            y += 18;
            _printer.DropDownStyle = ComboBoxStyle.DropDownList;
            _printer.Font = Theme.Normaal;
            _printer.SetBounds(16, y, 280, 24);
            rechts.Controls.Add(_printer);
            y += 32;
            FlatKnop voorkeuren = new FlatKnop { Text = TekstFlyout.Vertaal("ui2_print_prefs", "Voorkeuren…") };
            voorkeuren.SetBounds(16, y, 280, 26);
            voorkeuren.Click += (s, e) => ToonVoorkeuren();
            rechts.Controls.Add(voorkeuren);
            y += 42;
            Label lblAan = new Label { Text = TekstFlyout.Vertaal("ui2_print_copies", "Aantal exemplaren"), Font = Theme.Klein, ForeColor = Theme.TekstZacht };
            lblAan.SetBounds(16, y, 280, 16);
            rechts.Controls.Add(lblAan);
            y += 18;
            // Copies are limited to 1 through 99, which keeps the cast to short in PasToeOp in
            // range.
            _exemplaren.Minimum = 1; _exemplaren.Maximum = 99; _exemplaren.Value = 1;
            _exemplaren.Font = Theme.Normaal;
            _exemplaren.SetBounds(16, y, 70, 24);
            rechts.Controls.Add(_exemplaren);
            y += 40;
            Label lblWelke = new Label { Text = TekstFlyout.Vertaal("ui2_print_pages", "Pagina's"), Font = Theme.Klein, ForeColor = Theme.TekstZacht };
            lblWelke.SetBounds(16, y, 280, 16);
            rechts.Controls.Add(lblWelke);
            y += 18;
            _alle.Text = TekstFlyout.Vertaal("ui2_print_all", "Alle pagina's");
            _alle.Font = Theme.Normaal;
            _alle.Checked = true;
            _alle.SetBounds(16, y, 280, 22);
            rechts.Controls.Add(_alle);
            y += 24;
            _deze.Text = TekstFlyout.Vertaal("ui2_print_current", "Deze pagina") + " (" + _huidigePagina + ")";
            _deze.Font = Theme.Normaal;
            _deze.SetBounds(16, y, 280, 22);
            rechts.Controls.Add(_deze);
            y += 24;
            _bereik.Text = TekstFlyout.Vertaal("ui2_print_from", "Van");
            _bereik.Font = Theme.Normaal;
            _bereik.SetBounds(16, y, 70, 22);
            rechts.Controls.Add(_bereik);
            // When the page count is unknown, 9999 is the upper bound for both range spinners.
            int max = _aantal > 0 ? _aantal : 9999;
            _van.Minimum = 1; _van.Maximum = max; _van.Value = 1;
            _van.Font = Theme.Normaal;
            _van.SetBounds(90, y, 58, 24);
            // Focusing either spinner selects the range option, so typed values are the ones
            // PasToeOp uses.
            _van.Enter += (s, e) => _bereik.Checked = true;
            rechts.Controls.Add(_van);
            Label lblTot = new Label { Text = TekstFlyout.Vertaal("ui2_print_to", "tot"), Font = Theme.Normaal, ForeColor = Theme.Tekst, TextAlign = ContentAlignment.MiddleCenter };
            lblTot.SetBounds(150, y, 36, 24);
            rechts.Controls.Add(lblTot);
            // With a known count the "tot" spinner starts at the last page, for example 1 tot 12
            // for 12 pages. With the 9999 fallback it starts at 1.
            _tot.Minimum = 1; _tot.Maximum = max; _tot.Value = max > 9000 ? 1 : max;
            _tot.Font = Theme.Normaal;
            _tot.SetBounds(188, y, 58, 24);
            _tot.Enter += (s, e) => _bereik.Checked = true;
            rechts.Controls.Add(_tot);
            // Het voorbeeld rechts: de afbeelding ruim en de Vorige en Volgende pijlen eronder.
            Panel blad = new Panel { Dock = DockStyle.Fill, BackColor = Theme.CanvasBack, Padding = new Padding(12) };
            Controls.Add(blad);
            // Brings the fill panel to the front so WinForms docks it last, after the bottom bar
            // and the left panel have taken their edges.
            blad.BringToFront();
            Panel voet = new Panel { Dock = DockStyle.Bottom, Height = 38, BackColor = Theme.CanvasBack };
            blad.Controls.Add(voet);
            _vorige.Text = "◀";
            _vorige.SetBounds(12, 4, 34, 28);
            _vorige.Click += (s, e) => Blader(-1);
            voet.Controls.Add(_vorige);
            _volgende.Text = "▶";
            _volgende.SetBounds(50, 4, 34, 28);
            _volgende.Click += (s, e) => Blader(1);
            voet.Controls.Add(_volgende);
            _teller.Font = Theme.Normaal; _teller.ForeColor = Theme.Tekst;
            _teller.TextAlign = ContentAlignment.MiddleLeft;
            _teller.SetBounds(94, 4, 220, 28);
            voet.Controls.Add(_teller);
            _beeld.Dock = DockStyle.Fill;
            _beeld.SizeMode = PictureBoxSizeMode.Zoom;
            _beeld.BackColor = Theme.CanvasBack;
            blad.Controls.Add(_beeld);
            // The picture box is also brought to the front so it fills the space left above the
            // footer with the arrows.
            _beeld.BringToFront();
            // VulPrinters runs before the first render, so _instellingen already matches the
            // selected printer when the dialog appears.
            VulPrinters();
            Toon();
        }

        private readonly DocumentController _doc;
        private readonly string _pad;
        private readonly int _huidigePagina;
        private readonly ComboBox _printer = new ComboBox();
        private readonly NumericUpDown _exemplaren = new NumericUpDown();
        private readonly RadioButton _alle = new RadioButton();
        private readonly RadioButton _deze = new RadioButton();
        private readonly RadioButton _bereik = new RadioButton();
        private readonly NumericUpDown _van = new NumericUpDown();
        private readonly NumericUpDown _tot = new NumericUpDown();
        private readonly PictureBox _beeld = new PictureBox();
        private readonly FlatKnop _vorige = new FlatKnop();
        private readonly FlatKnop _volgende = new FlatKnop();
        private readonly Label _teller = new Label();
        /// <summary>
        /// The page shown in the preview, starting at 1. It moves independently of _huidigePagina,
        /// which only feeds the "this page" option.
        /// </summary>
        private int _pagina = 1;
        /// <summary>
        /// Not readonly, because Toon overwrites it with the count reported by the render.
        /// </summary>
        private int _aantal;
        /// <summary>
        /// Replaced as a whole whenever another printer is chosen. Preferences set for the previous
        /// printer are dropped when the user switches.
        /// </summary>
        private PrinterSettings _instellingen = new PrinterSettings();

        /// <summary>
        /// Selects the printer that a fresh PrinterSettings reports, or the first installed printer
        /// if that name is not in the list. If no printers are listed, nothing is selected and the
        /// settings keep their defaults.
        /// </summary>
        private void VulPrinters()
        {
            string huidig = "";
            // Reading the name can throw when no printer is configured. An empty name then simply
            // matches nothing in the list.
            try { huidig = _instellingen.PrinterName; } catch { }
            try
            {
                foreach (string p in PrinterSettings.InstalledPrinters) _printer.Items.Add(p);
            }
            catch (Exception ex) { Ui2Log.Fout("printers opsommen", ex); }
            // The handler is attached before SelectedIndex is set, so the initial selection also
            // creates the settings for that printer.
            _printer.SelectedIndexChanged += (s, e) =>
            {
                // If the chosen name is rejected, the code falls back to default settings rather
                // than keeping those of the previous printer.
                try { _instellingen = new PrinterSettings { PrinterName = (string)_printer.SelectedItem }; }
                catch { _instellingen = new PrinterSettings(); }
            };
            // For example, if the default name is missing from the list, IndexOf gives -1. The
            // next line then picks index 0 when at least one printer exists.
            int idx = _printer.Items.IndexOf(huidig);
            if (idx < 0 && _printer.Items.Count > 0) idx = 0;
            if (idx >= 0) _printer.SelectedIndex = idx;
        }

        /// <summary>Schrijft de gekozen printer, het aantal exemplaren en het gekozen paginabereik in het document.</summary>
        public void PasToeOp(PrintDocument document)
        {
            // Safe to cast because the spinner range is 1 to 99.
            _instellingen.Copies = (short)_exemplaren.Value;
            if (_alle.Checked)
            {
                _instellingen.PrintRange = PrintRange.AllPages;
            }
            else
            {
                _instellingen.PrintRange = PrintRange.SomePages;
                // Uses the page that was current when the dialog opened, not the page showing in
                // the preview.
                if (_deze.Checked) { _instellingen.FromPage = _huidigePagina; _instellingen.ToPage = _huidigePagina; }
                else { _instellingen.FromPage = (int)Math.Min(_van.Value, _tot.Value); _instellingen.ToPage = (int)Math.Max(_van.Value, _tot.Value); }
            }
            // Copies, range and any driver preferences from ToonVoorkeuren all arrive through this
            // one settings object.
            document.PrinterSettings = _instellingen;
        }

        /// <summary>
        /// Opent het eigen instellingenvenster van het stuurprogramma van de gekozen printer en neemt de keuzes
        /// over in de afdrukinstelling.
        /// </summary>
        private void ToonVoorkeuren()
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr devModeOrigineel = IntPtr.Zero;
            IntPtr devModeNieuw = IntPtr.Zero;
            try
            {
                string naam = _instellingen.PrinterName;
                // If the printer cannot be opened, the method returns and the finally block has
                // nothing to free.
                if (!OpenPrinter(naam, out hPrinter, IntPtr.Zero)) return;
                // GetHdevmode returns a new global memory handle holding the current DEVMODE. The
                // finally block releases it with GlobalFree.
                devModeOrigineel = _instellingen.GetHdevmode(_instellingen.DefaultPageSettings);
                // Locking turns the moveable handle into a pointer that the native call can read.
                IntPtr vast = GlobalLock(devModeOrigineel);
                // Mode 0 asks only for the buffer size the driver needs for its full DEVMODE,
                // including its private data.
                int grootte = DocumentProperties(Handle, hPrinter, naam, IntPtr.Zero, vast, 0);
                if (grootte > 0)
                {
                    // Allocates a zero-filled, moveable block of exactly that size for the driver
                    // to write into.
                    devModeNieuw = GlobalAlloc(GHND, new UIntPtr((uint)grootte));
                    IntPtr nieuw = GlobalLock(devModeNieuw);
                    // Shows the driver's own dialog as a child of this form, starting from the
                    // original DEVMODE and writing the user's choices into the new buffer.
                    int resultaat = DocumentProperties(Handle, hPrinter, naam, nieuw, vast, DM_IN_PROMPT | DM_IN_BUFFER | DM_OUT_BUFFER);
                    GlobalUnlock(devModeNieuw);
                    // A result of 1 means the user confirmed with OK. On cancel or failure the
                    // settings stay as they were.
                    if (resultaat == 1) _instellingen.SetHdevmode(devModeNieuw);
                }
                GlobalUnlock(devModeOrigineel);
            }
            catch (Exception ex) { Ui2Log.Fout("printervoorkeuren", ex); }
            finally
            {
                // Both DEVMODE blocks and the printer handle are freed here on every path,
                // including the early return and exceptions.
                if (devModeOrigineel != IntPtr.Zero) GlobalFree(devModeOrigineel);
                if (devModeNieuw != IntPtr.Zero) GlobalFree(devModeNieuw);
                if (hPrinter != IntPtr.Zero) ClosePrinter(hPrinter);
            }
        }

        /// <summary>
        /// Moves the preview by stap pages. With 5 pages, stepping forward from page 5 gives 6 and
        /// returns without change. While the count is still 0, only the lower bound of 1 is
        /// checked.
        /// </summary>
        private void Blader(int stap)
        {
            int nieuw = _pagina + stap;
            if (nieuw < 1 || (_aantal > 0 && nieuw > _aantal)) return;
            _pagina = nieuw;
            Toon();
        }

        private void Toon()
        {
            Cursor = Cursors.WaitCursor;
            try
            {
                int n;
                // The out value n reports the page count of the file. A value of 0 or less leaves
                // the known count unchanged.
                Image beeld = _doc.RenderBestandsPagina(_pad, _pagina, 110, out n);
                if (n > 0) _aantal = n;
                // The new image is set before the old one is disposed, so the PictureBox never
                // paints a disposed image.
                Image oud = _beeld.Image;
                _beeld.Image = beeld;
                if (oud != null) oud.Dispose();
            }
            finally { Cursor = Cursors.Default; }
            // The total shown is at least 1, so "Pagina 1 van 1" appears while the count is still
            // unknown.
            _teller.Text = string.Format(TekstFlyout.Vertaal("ui2_print_page_of", "Pagina {0} van {1}"), _pagina, Math.Max(_aantal, 1));
            _vorige.Enabled = _pagina > 1;
            // Volgende needs a known count. Until a render reports one, only Vorige can become
            // enabled.
            _volgende.Enabled = _aantal > 0 && _pagina < _aantal;
        }

        /// <summary>
        /// Page Up en Page Down bladeren door het voorbeeld. Enter drukt af en Esc breekt af, tenzij de lijst van een
        /// keuzevak openstaat; dan doet de toets gewoon zijn eigen ding.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // When a combobox has its list open, Enter and Escape are passed on so the list can
            // confirm or close its own choice.
            ComboBox cb = ActiveControl as ComboBox;
            bool InVakje = cb != null && cb.DroppedDown;
            if (keyData == Keys.Escape && !InVakje) { DialogResult = DialogResult.Cancel; Close(); return true; }
            if (keyData == Keys.Return && !InVakje) { DialogResult = DialogResult.OK; Close(); return true; }
            // Prior and Next are Page Up and Page Down. They turn the preview even while a
            // combobox list is open.
            if (keyData == Keys.Prior) { Blader(-1); return true; }
            if (keyData == Keys.Next) { Blader(1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // The preview owns its last rendered image, so the image is released here once the
            // form closes.
            if (_beeld.Image != null) { _beeld.Image.Dispose(); _beeld.Image = null; }
        }

        // Native hulpmiddelen: het eigen instellingenvenster van de Windows-printerstuurprogramma's.
        private const int DM_OUT_BUFFER = 2;
        private const int DM_IN_PROMPT = 4;
        private const int DM_IN_BUFFER = 8;
        /// <summary>
        /// GHND asks GlobalAlloc for moveable, zero-initialised memory, as GlobalLock expects.
        /// </summary>
        private const uint GHND = 0x0042;

        /// <summary>
        /// The null default argument opens the printer with the standard access rights.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string naam, out IntPtr h, IntPtr standaard);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr h);

        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string apparaat, IntPtr uitDevMode, IntPtr inDevMode, int modus);

        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc")]
        private static extern IntPtr GlobalAlloc(uint vlaggen, UIntPtr maat);

        [DllImport("kernel32.dll", EntryPoint = "GlobalLock")]
        private static extern IntPtr GlobalLock(IntPtr h);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock")]
        private static extern bool GlobalUnlock(IntPtr h);

        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern IntPtr GlobalFree(IntPtr h);
    }

    /// <summary>
    /// De vormgeving van de hele app: vaste maten, kleuren en lettertypen op één plek.
    ///
    /// De vaste maten: 40 hoog de bovenbalk, 52 breed de smalle rail, 118 breed de brede rail, 62 hoog elke railknop,
    /// 44 hoog een smalle railknop, 28 groot het icoon, 168 breed de knoppenstrip, 210 breed elke flyout. De tekst:
    /// Segoe UI 6.75 klein, 8.25 normaal en vet, 7.75 voor de raillabels, met Segoe UI Symbol voor de iconen.
    /// </summary>
    internal static class Theme
    {
        public const int TopBarHoogte = 40;
        public const int RailSmal = 52;
        public const int RailMaxBreed = 118;
        public const int RailKnopHoog = 62;
        public const int RailKnopHoogSmal = 44;
        public const int RailKnopMinLabel = 44;
        public const int RailIcoonMaat = 28;
        public const int StripBreedte = 168;
        public const int FlyoutBreedte = 210;
        public const int Marge = 8;

        public static readonly Color TopBarBack = Color.FromArgb(252, 252, 253);
        public static readonly Color RailBack = Color.FromArgb(246, 246, 248);
        public static readonly Color StripBack = Color.FromArgb(246, 246, 248);
        public static readonly Color CanvasBack = Color.FromArgb(229, 230, 234);
        public static readonly Color Rand = Color.FromArgb(205, 205, 210);
        public static readonly Color RandDonker = Color.FromArgb(150, 150, 155);
        public static readonly Color Tekst = Color.FromArgb(40, 40, 45);
        public static readonly Color TekstZacht = Color.FromArgb(115, 115, 125);
        public static readonly Color Accent = Color.FromArgb(90, 84, 200);
        public static readonly Color AccentLicht = Color.FromArgb(238, 237, 248);
        public static readonly Color AccentHover = Color.FromArgb(228, 227, 245);
        public static readonly Color Groen = Color.FromArgb(0, 140, 90);
        public static readonly Color GroenLicht = Color.FromArgb(235, 246, 240);
        public static readonly Color Oranje = Color.FromArgb(200, 90, 0);
        public static readonly Color Vlak = Color.White;
        /// <summary>
        /// The fonts are created once and shared by every control that uses them for the whole life
        /// of the app.
        /// </summary>
        public static readonly Font Klein = new Font("Segoe UI", 6.75f);
        public static readonly Font Normaal = new Font("Segoe UI", 8.25f);
        public static readonly Font Vet = new Font("Segoe UI", 8.25f, FontStyle.Bold);
        public static readonly Font Icoon = new Font("Segoe UI Symbol", 12f);
        public static readonly Font RailLabel = new Font("Segoe UI", 7.75f);
        public static readonly Font IcoonGroot = new Font("Segoe UI Symbol", 14f);
    }

    /// <summary>
    /// De instellingen van het watermerk op de pagina's: welke tekst, hoe het eruitziet en op welke pagina's.
    /// </summary>
    internal class WatermerkInstelling
    {
        /// <summary>
        /// An empty text means no watermark. Both GeldigVoor and WatermerkTekenaar.Teken check for
        /// it.
        /// </summary>
        public string Tekst = "";
        public Color Kleur = Color.FromArgb(120, 120, 130);
        public int Transparantie = 60;            // percentage, 0 volop en 95 heel lichtjes
        public bool Schuin = true;
        public bool AllePaginas = true;
        public int Pagina;                        // paginanummer, van 1, gebruikt als AllePaginas uitstaat
        public string Lettertype = "";            // Arial als leeg
        public bool Vet = true;

        /// <summary>Geldt dit watermerk voor de gegeven pagina bij het getoonde nummer?</summary>
        public bool GeldigVoor(int pagina)
        {
            // For example, with AllePaginas off and Pagina 3, the result is true only for page 3,
            // and only if Tekst is not empty.
            return !string.IsNullOrEmpty(Tekst) && (AllePaginas || pagina == Pagina);
        }

        /// <summary>
        /// Copies the record field by field. Color is a struct and strings are immutable, so
        /// changing the copy never affects the original. Any new field must be added here as well.
        /// </summary>
        public WatermerkInstelling Kopie()
        {
            return new WatermerkInstelling
            {
                Tekst = Tekst, Kleur = Kleur, Transparantie = Transparantie, Schuin = Schuin,
                AllePaginas = AllePaginas, Pagina = Pagina, Lettertype = Lettertype, Vet = Vet
            };
        }
    }

    /// <summary>
    /// Tekent het watermerk gecentreerd in een vak, schuin langs de diagonaal of recht.
    /// </summary>
    internal static class WatermerkTekenaar
    {
        /// <summary>Teken het watermerk op het gegeven vak, het gebied van de pagina in beeldscherm- of afdrukruimte. Zet anti-aliasing tijdelijk aan.</summary>
        public static void Teken(Graphics g, WatermerkInstelling wm, RectangleF vak)
        {
            if (wm == null || string.IsNullOrEmpty(wm.Tekst)) return;
            // Boxes smaller than 8 units in either direction are skipped.
            if (vak.Width < 8f || vak.Height < 8f) return;
            // The smoothing and text hints are saved separately because they are changed before
            // g.Save. The finally block puts them back after restoring the saved transform.
            System.Drawing.Drawing2D.SmoothingMode sm = g.SmoothingMode;
            System.Drawing.Text.TextRenderingHint th = g.TextRenderingHint;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            System.Drawing.Drawing2D.GraphicsState opgeslagen = g.Save();
            try
            {
                // Gewenste tekstbreedte: een deel van de diagonaal bij schuin, anders een deel van de breedte.
                double gewenst = wm.Schuin ? Math.Sqrt((double)(vak.Width * vak.Width + vak.Height * vak.Height)) * 0.55 : vak.Width * 0.7;
                string naam = string.IsNullOrEmpty(wm.Lettertype) ? "Arial" : wm.Lettertype;
                FontStyle stijl = wm.Vet ? FontStyle.Bold : FontStyle.Regular;
                // An unknown family name throws, which falls back to Arial. A family without bold
                // falls back to the regular style.
                try { using (FontFamily ff = new FontFamily(naam)) { if (!ff.IsStyleAvailable(stijl)) stijl = FontStyle.Regular; } }
                catch { naam = "Arial"; }
                GraphicsUnit fontUnit = GraphicsUnit.Pixel;
                // The text is measured at a 40-pixel font and then scaled in proportion. If it is
                // 200 wide at 40 pixels and the target is 550, the size becomes 40 times 550
                // divided by 200, which is 110 pixels.
                using (Font basis = new Font(naam, 40f, stijl, fontUnit))
                {
                    SizeF bmaat = g.MeasureString(wm.Tekst, basis);
                    if (bmaat.Width < 1f) return;
                    float grootte = (float)(40d * gewenst / bmaat.Width);
                    // The size is kept between 6 and 400 pixels, so extreme boxes or very short
                    // texts stay readable and bounded.
                    grootte = Math.Max(6f, Math.Min(400f, grootte));
                    using (Font font = new Font(naam, grootte, stijl, fontUnit))
                    {
                        // Transparency is limited to 0 through 95. A value of 60 gives an alpha of
                        // 255 times 40 divided by 100, which is 102. The next line lifts any alpha
                        // below 12, such as 95 giving 12.75 and then 12, to a minimum of 12.
                        int alpha = (int)(255d * (100 - Math.Max(0, Math.Min(95, wm.Transparantie))) / 100d);
                        using (SolidBrush pen = new SolidBrush(Color.FromArgb(Math.Max(12, alpha), wm.Kleur)))
                        using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        {
                            // Moving the origin to the box centre lets the centred StringFormat
                            // draw the text around point 0,0, before and after rotation.
                            g.TranslateTransform(vak.X + vak.Width / 2f, vak.Y + vak.Height / 2f);
                            if (wm.Schuin)
                            {
                                // This is the angle of the box diagonal, about 53.13 degrees for
                                // 600 by 800. It is negated so the text rises from the bottom left
                                // to the top right of the page.
                                double graad = Math.Atan2((double)vak.Height, (double)vak.Width) * 180d / Math.PI;
                                g.RotateTransform((float)(-graad));
                            }
                            g.DrawString(wm.Tekst, font, pen, 0f, 0f, sf);
                        }
                    }
                }
            }
            catch { }
            finally { g.Restore(opgeslagen); g.SmoothingMode = sm; g.TextRenderingHint = th; }
        }
    }
}
