using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Het middendeel: de te bewerken pagina groot in beeld, met het overlay-vlak
    /// er precies bovenop (zie OverlayCanvas).
    /// </summary>
    internal partial class CanvasHost : Panel
    {
        /// <summary>
        /// 100 means the page as rendered at 150 dpi, pixel for pixel.
        /// </summary>
        private int _zoom = 100;                 // % van de weergave op 150 dpi
        private bool _passend = true;
        private Image _pagina;
        private int _paginaNr;
        public event EventHandler ZoomVeranderd;
        private int _weergaveNr;
        private Rectangle _paginaVak;
        private readonly OverlayCanvas _overlay = new OverlayCanvas();
        private readonly DocumentController _doc;
        private ContextBar _balk;
        private int _wielRest;
        private int _laatsteWielTijd;        // tijdstip van de vorige wielbeweging
        private bool _aanRand;               // vorige beweging stond vast: nu mag er bladeren
        private int _wielStilTot;            // wachttijd na een pagina: geen nieuwe beweging binnen een halve seconde erna
        private int _laatsteBlader;          // vorige paginawissel: minstens 350 ms tussen bladeren
        private Bitmap _paginaOpMaat;        // reeds op maat geschaalde pagina
        /// <summary>
        /// The size the cached copy was made for; Size.Empty means there is no copy.
        /// </summary>
        private Size _paginaOpMaatVoor;

        private bool _blokZicht;
        private DocumentController.BlokTreffer _ebBlok;
        private RectangleF _ebVak;
        private BlokStijl _ebStijl;
        private Bitmap _ebAchter;
        private bool _ebVervangingAkkoord;
        private bool _ebHerplanBezig;
        private int _ebGoedeCursor;
        private TextBox _ebVakje;
        private Panel _ebHouder;
        private Timer _ebKnipper;
        private bool _ebSleep;
        private int _ebGreep;
        private double _ebGreepStartX;
        private double _ebGreepRand;
        private bool _ebGreepBewogen;
        private double _ebOrigLinks;
        private double _ebOrigRechts;
        private FontFamily _ebFamilie;
        private FontStyle _ebStijlFont;
        private static bool _standaardFontGemeld;
        private bool _groepIsBlok;
        private HashSet<DocumentController.RegelTreffer> _ebAlOverlap;
        private TextBox _bewerkVak;
        private DocumentController.WoordTreffer _bewerkWoord;
        private Panel _bewerkStrip;
        private CheckBox _atVet;
        private CheckBox _atSchuin;
        private NumericUpDown _atKorps;
        private Button _atKleur;
        private Button _atLettertype;
        private Button _atDatum;
        private Point? _nieuwTekstPunt;
        private TextOverlayObject _bewerkTekstObj;
        private RichTextBox _rijkVak;
        private bool _vulVak;
        private float _vakBasisPx;
        private float _vakBasisKorps;
        private string _nieuwFamilie;
        private WoordAttributen _atOrigineel;
        private bool _atKorpsGewijzigd;
        private bool _atVullen;
        private Panel _cursorBalk;
        private Timer _cursorKlop;
        private int _vakGegroeid;
        private PdfOverlayObject _kopieerBuffer;
        private bool? _hintGezien;
        private Point? _selectieStart;
        private bool _selectieShift;
        private PdfOverlayObject _wachtendObject;
        private SizeF _wachtendeMaat;
        private bool _tekstvakModus;
        private Point? _groepStart;
        private PointF _groepDelta;
        private object _groepGeraakt;
        private UitlijnBalk _uitlijnBalk;
        private DocumentController.ObjectTreffer _verplaats;
        private PointF _verplaatsDelta;
        private Point? _verplaatsMuis;
        private DocumentController.ObjectTreffer _afbHover;
        private ZoekBalk _zoek;
        private List<ZoekTreffer> _zoekTreffers;
        private TextBox _veldVak;
        private DocumentController.VeldTreffer _veldInBewerking;
        private DocumentController.VeldTreffer _veldHover;
        private string _veldFocus;
        private bool _veldNaarPagina;
        private ToolTip _veldTip;

        private string _ebOrigineel = "";
        private string _ebGoedeTekst = "";
        private bool _ebCursorAan = true;
        private int _ebAnker = -1;
        private float _vakMeetFactor = 1f;
        private DateTime _dubbelklikTijd = DateTime.MinValue;
        private Rectangle _hintVak = Rectangle.Empty;
        private Rectangle _omslagVak = Rectangle.Empty;
        private RectangleF _objKader = RectangleF.Empty;
        private RectangleF _selectieVak = RectangleF.Empty;
        private readonly List<DocumentController.RegelTreffer> _selRegels = new List<DocumentController.RegelTreffer>();
        private readonly List<PdfOverlayObject> _selObjecten = new List<PdfOverlayObject>();
        private RectangleF _selGebied = RectangleF.Empty;
        private readonly List<RectangleF> _selOverlap = new List<RectangleF>();
        private RectangleF _selOverlapVak = RectangleF.Empty;
        private int _zoekIndex = -1;
        private string _zoekTerm = "";

        [DllImport("user32.dll", EntryPoint = "HideCaret")]
        private static extern bool HideCaret(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowCaret")]
        private static extern bool ShowCaret(IntPtr hWnd);

        public CanvasHost(DocumentController doc)
        {
            _doc = doc;
            // The overlay may reuse the cached page only while it matches the overlay size
            // exactly. For any other size it gets null.
            _overlay.PaginaBeeld = () =>
                (_paginaOpMaat != null && _paginaOpMaat.Size == _overlay.Size) ? _paginaOpMaat : null;
            Dock = DockStyle.Fill;
            BackColor = Theme.CanvasBack;
            AutoScroll = true;
            DoubleBuffered = true;
            // Bij elk formaatverschil opnieuw tekenen.
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            AllowDrop = true;

            MouseWheel += (s, e) => WielGebruikt(e.Delta);
            MouseDown += (s, e) => Focus();
            MouseDown += (s, e) => KlikNaastPagina(e);
            MouseUp += (s, e) =>
            {
                // Client coordinates are turned into content coordinates. AutoScrollPosition is
                // negative, so subtracting it adds the scroll offset.
                Point p = new Point(e.X - AutoScrollPosition.X, e.Y - AutoScrollPosition.Y);
                if (!_hintVak.IsEmpty && _hintVak.Contains(p))
                {
                    MarkeerHintGezien();
                }
                else if (!_omslagVak.IsEmpty && _omslagVak.Contains(p))
                {
                    _doc.OmslagenTonen = !_doc.OmslagenTonen;
                    Invalidate();
                }
            };
            _overlay.BackColor = Color.Transparent;
            _overlay.RustCursor = Cursors.Default;
            _overlay.Visible = false;
            _overlay.BovenlaagTekenen = (g, maat) =>
            {
                WatermerkInstelling wm = _doc.Watermerk;
                // The watermark is drawn over the overlay, and only on pages it applies to.
                if (wm != null && wm.GeldigVoor(_paginaNr))
                    WatermerkTekenaar.Teken(g, wm, new RectangleF(0, 0, maat.Width, maat.Height));
            };
            Controls.Add(_overlay);
            _overlay.ContentChanged += (s, e) => _doc.OverlaysGewijzigd();
            // De geschiedenis loopt over alle pagina's, dus ook de overlays van een
            // andere pagina herstellen.
            _overlay.UndoStap += (h, r) => _doc.ObjectStap(h, r);
            // Een bestaand woord openen om te bewerken.
            _overlay.MouseDoubleClick += (s, e) => BewerkOpDubbelklik(e.Location);
            _overlay.MouseUp += (s, e) =>
            {
                // Each running drag finishes on release before anything else is checked, and then
                // the handler stops.
                if (_verplaats != null) { VerplaatsMuis(e, true); return; }
                if (_ebSleep)
                {
                    _ebSleep = false;
                    // A grip that was never moved is cleared, so release leaves the text as it
                    // was.
                    _ebGreep = 0;   // zonder beweging blijft de tekst onaangeroerd
                    return;
                }
                if (_groepStart.HasValue) { GroepKlaar(e.Location); return; }
                if (_selectieStart.HasValue) { SelectieKlaar(e.Location); return; }
                if (e.Button != MouseButtons.Right) return;
                // Terwijl de pipet kleuren oppakt, hoort een rechterklik geen menu te openen.
                if (_overlay.ColorPickMode) return;

                // Er is meer geselecteerd dan één ding: dan hoort het rechtermenu
                // bij die keuze, niet bij het object waar toevallig op is geklikt.
                if (SelectieMenuOp(e.Location)) return;
                // Staat er net een object geselecteerd (bv. de tekststempel die daarna
                // is geplaatst): het rechtermenu hoort dan bij dát object, niet bij een veld
                // eronder.
                if (_overlay.SelectedObject != null)
                {
                    GeplaatstMenuOp(e.Location);
                    return;
                }
                if (VeldMenuOp(e.Location)) return;
                ObjectMenuOp(e.Location);
            };
            _overlay.MouseMove += (s, e) =>
            {
                if (_verplaats != null) { VerplaatsMuis(e, false); return; }
                if (_ebSleep) { EbMuisSleep(e.Location); return; }
                if (_groepStart.HasValue) { GroepSleep(e.Location); return; }
                EbHoverCursor(e.Location);             // de ↔-pijl boven een bewerkbaar blok
                AfbeeldingHover(e.Location);            // ingelijste afbeelding: omlijnen bij de muis
                VeldHover(e.Location);                 // form field onder de muis: blauw kaderen
                if (_selectieStart.HasValue) SelectieSleep(e.Location);
            };
            _overlay.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // Een open tekstblok krijgt de klik eerst.
                if (EbMuisOmlaag(e.Location)) { _overlay.MuisOverslaan = true; return; }
                if (_overlay.ColorPickMode || _verplaats != null || !_doc.IsOpen) return;
                bool uitbreiden = (ModifierKeys & Keys.Shift) != 0;
                // Tekstvak tekenen: een klik (of sleep) start meteen met het kader.
                if (_tekstvakModus)
                {
                    _overlay.MuisOverslaan = true;
                    SelectieStart(e.Location);
                    return;
                }
                if (_wachtendObject == null)
                {
                    // Shift + klik: groepskeuze uitbreiden met wat onder de muis zit.
                    if (!uitbreiden && GroepStart(e.Location))
                    {
                        _overlay.MuisOverslaan = true;
                        return;
                    }
                    PdfOverlayObject geraakt = GeplaatstObjectOp(e.Location);
                    if (uitbreiden && geraakt != null)
                    {
                        _overlay.MuisOverslaan = true;
                        WisselInSelectie(geraakt);
                        return;
                    }
                    // A click on an overlay object clears the group selection and leaves the
                    // handling to the overlay.
                    if (geraakt != null || RaaktOverlayObject(e.Location))
                    {
                        // Het overlay handelt de klik op het object zelf af.
                        WisSelectie();
                        return;
                    }
                    if (!uitbreiden && VeldMuisOmlaag(e.Location))
                    {
                        _overlay.MuisOverslaan = true;
                        return;
                    }
                    // Een afbeelding op de pagina direct verslepen, anders een tekstblok.
                    if (!uitbreiden)
                    {
                        DocumentController.BlokTreffer onderAfb = _doc.BlokOp(_paginaNr,
                            OverlayNaarWeergave(e.Location));
                        DocumentController.ObjectTreffer afb = SleepbareAfbeelding(e.Location, onderAfb);
                        if (afb != null)
                        {
                            StartVerplaatsen(afb);
                            _verplaatsMuis = e.Location;
                            _overlay.MuisOverslaan = true;
                            return;
                        }
                        if (StartBlokSlepen(onderAfb, e.Location))
                        {
                            _overlay.MuisOverslaan = true;
                            return;
                        }
                    }
                }
                // Met Shift de bestaande keuze uitbreiden, anders een nieuwe selectie starten.
                if (uitbreiden) NeemOverlaySelectieOver();
                // Stored so SelectieKlaar knows whether to add to the selection or replace it.
                _selectieShift = uitbreiden;
                SelectieStart(e.Location);
            };

            _balk = new ContextBar(_overlay);
            _balk.Gewijzigd += (s, e) => { _doc.OverlaysGewijzigd(); OnthoudStempel(_overlay.SelectedObject); };
            Controls.Add(_balk);
            _overlay.SelectionChanged += (s, e) => WerkContextBalkBij();
            _overlay.ObjectManipulated += o => { PlaatsContextBalk(); OnthoudStempel(o); };
            // Pipet: de kleur uit de afgebeelde pagina halen.
            _overlay.ColorSampler = pt =>
            {
                Bitmap bron = _pagina as Bitmap;
                // No rendered page or a zero-size overlay gives no colour and avoids division by
                // zero.
                if (bron == null || _overlay.Width < 1 || _overlay.Height < 1) return null;
                // Maps an overlay point to a pixel of the rendered page. The product is taken in
                // long so it cannot overflow int. Example: overlay 600 wide, bitmap 1275 wide, X
                // 300 gives 300 * 1275 / 600 = 637.
                int x = (int)((long)pt.X * bron.Width / _overlay.Width);
                int y = (int)((long)pt.Y * bron.Height / _overlay.Height);
                // The clamp keeps a point on the right or bottom edge inside the bitmap, because X
                // equal to the overlay width would map to the bitmap width itself.
                x = Math.Max(0, Math.Min(bron.Width - 1, x));
                y = Math.Max(0, Math.Min(bron.Height - 1, y));
                // A failed pixel read gives no colour rather than an exception in the picker.
                try { return bron.GetPixel(x, y); } catch { return null; }
            };
            // The page is redrawn before the search runs again; if the document was closed, the
            // search bar closes instead.
            _doc.DocumentGewijzigd += (s, e) => HertekenGeforceerd();
            _doc.DocumentGewijzigd += (s, e) =>
            {
                if (_zoek == null || !_zoek.Visible) return;
                if (!_doc.IsOpen) { ZoekSluiten(); return; }
                ZoekUitvoeren(_zoekTerm);
            };
            _doc.ObjectenGewijzigd += (s, e) => { Invalidate(); _overlay.Invalidate(); };
            // Bij een andere pagina de overlays van die pagina tonen.
            _doc.PaginaGewijzigd += (s, e) => { WisselOverlayNaarPagina(); Herteken(); };
            _doc.PaginaGewijzigd += (s, e) => EbToepassen();
            KoppelVelden();
            _doc.PaginaGewijzigd += (s, e) => WisSelectie();
            _doc.DocumentGewijzigd += (s, e) => WisSelectie();
            _doc.PaginaGewijzigd += (s, e) => _afbHover = null;
            _doc.DocumentGewijzigd += (s, e) => _afbHover = null;

            // Muis eruit: een omlijning mag niet blijven hangen.
            _overlay.MouseLeave += (s, e) =>
            {
                if (_afbHover != null) { _afbHover = null; Invalidate(); }
            };

        }

        // Niet verspringen als een kind-control de focus krijgt.
        protected override Point ScrollToControl(Control activeControl)
        {
            // Returning the current scroll origin keeps the view where it is.
            return DisplayRectangle.Location;
        }

        /// <summary>Het overlay-vlak boven de pagina.</summary>
        public OverlayCanvas Overlay { get { return _overlay; } }

        /// <summary>
        /// Verwerkt een wielbeweging: schuiven binnen de pagina, aan de rand bladeren.
        /// </summary>
        public void WielGebruikt(int delta)
        {
            Ui2Log.Wiel("wiel delta=" + delta + " open=" + _doc.IsOpen + " zoom=" + _zoom
                + " passend=" + _passend + " inhoud=" + AutoScrollMinSize.Height
                + " venster=" + ClientSize.Height + " stand=" + (-AutoScrollPosition.Y));
            // An event with no delta is ignored, and so is any event without an open document.
            if (!_doc.IsOpen || delta == 0) return;

            // Ctrl+wiel: zoomen in plaats van scrollen.
            if (ModifierKeys == Keys.Control)
            {
                // Exactly Ctrl: Ctrl+Shift with the wheel scrolls instead of zooming.
                ZoomAanpassen(delta > 0 ? 10 : -10);
                return;
            }

            int nu = Environment.TickCount;
            int wijle = nu - _laatsteWielTijd;
            _laatsteWielTijd = nu;
            // Vlak na het bladeren even geen wielbewegingen.
            if (_wielStilTot - nu > 0)
            {
                _wielRest = 0;
                return;
            }
            // Wielstappen van 120 optellen tot hele detentes.
            _wielRest += delta;
            int stappen = _wielRest / 120;
            if (stappen == 0) return;
            _wielRest -= stappen * 120;
            // The size comes from the step count and the direction from the sign of delta, so
            // several detents in one event scroll several steps.
            int stap = Stapgrootte() * Math.Abs(stappen);

            if (this.SchuifDoorPagina(delta, stap))
            {
                _aanRand = false;
                return;
            }
            // Only a page taller than the window gets the pause at the edge. A page that fits
            // flips on the first detent that gets this far.
            if (AutoScrollMinSize.Height > ClientSize.Height)
            {
                // Aan de rand eerst stilstaan; pas een volgende beweging na een korte
                // pauze bladert.
                if (!_aanRand || wijle < 400)
                {
                    _aanRand = true;
                    Ui2Log.Wiel("  -> aan de rand; volgende beweging bladert");
                    return;
                }
            }
            _aanRand = false;
            _wielRest = 0;

            Blader(delta);
            // Set after Blader and counted from the current time, so wheel movement is swallowed
            // for 500 ms after the flip. The remainder is dropped too (see above).
            _wielStilTot = Environment.TickCount + 500;
        }

        // ---------- bladeren en schuiven ----------

        /// <summary>Ga naar de weergave-pagina (1-gebaseerd) en maak die zichtbaar.</summary>
        public void GaNaarPagina(int nieuw)
        {
            if (!_doc.IsOpen) return;
            // Numbers are 1-based; anything outside 1..WeergaveAantal is ignored.
            if (nieuw < 1 || nieuw > _doc.WeergaveAantal) return;
            if (nieuw == _doc.HuidigeWeergavePagina)
            {
                // The same page is only scrolled to the top.
                ScrollNaar(true);
                return;
            }
            _doc.KiesPagina(nieuw);
            // The scroll is deferred until the page change has been processed and laid out. The
            // control may have been disposed by then.
            BeginInvoke(new System.Action(() => { if (!IsDisposed) ScrollNaar(true); }));
        }

        /// <summary>
        /// Pagina- en cursortoetsen: binnen de pagina schuiven, en als er niets meer
        /// te schuiven valt naar de buurpagina bladeren.
        /// </summary>
        public void ToetsSchuif(bool omlaag)
        {
            ToetsSchuif(omlaag, false);
        }

        /// <summary>
        /// <paramref name="perScherm"/>: per stap bijna een vensterhoogte schuiven
        /// (Page Up/Down) in plaats van de wielstap.
        /// </summary>
        public void ToetsSchuif(bool omlaag, bool perScherm)
        {
            if (!_doc.IsOpen) return;
            // Same sign convention as a wheel delta: negative means down.
            int richting = omlaag ? -1 : 1;
            // Page Up/Down leaves 48 px of the previous view in sight, with at least 60 px per
            // step. Example: a window 700 high scrolls 652.
            int stap = perScherm
                ? System.Math.Max(60, ClientSize.Height - 48)
                : Stapgrootte();
            if (SchuifDoorPagina(richting, stap)) return;

            // Niets meer te schuiven: bladeren.
            _laatsteBlader = 0;
            Blader(richting);
        }

        /// <summary>Direct in het nieuwe blad bovenaan of onderaan beginnen.</summary>
        private void ScrollNaar(bool bovenaan)
        {
            // A page that fits has no scroll range, so the maximum position is 0.
            int maxStand = Math.Max(0, AutoScrollMinSize.Height - ClientSize.Height);
            AutoScrollPosition = new Point(0, bovenaan ? 0 : maxStand);
            Invalidate();
        }

        /// <summary>
        /// Blader naar de buurpagina en zet het beeld bovenaan (bij omlaag bladeren)
        /// of onderaan (bij omhoog bladeren).
        /// </summary>
        private void Blader(int delta)
        {
            bool omlaag = delta < 0;
            int doel = _doc.HuidigeWeergavePagina + (omlaag ? 1 : -1);
            // At the first or last page nothing happens.
            if (doel < 1 || doel > _doc.WeergaveAantal)
            {
                Ui2Log.Wiel("  -> aan de rand van het document, niets te bladeren");
                return;
            }
            // Binnen 350 ms niet nog eens bladeren.
            int nu = Environment.TickCount;
            if (nu - _laatsteBlader < 350)
            {
                Ui2Log.Wiel("  -> nog in dezelfde wielbeweging, niet nog eens bladeren");
                return;
            }
            _laatsteBlader = nu;

            Ui2Log.Wiel("  -> naar pagina " + doel);
            // Scrolling now would work on the old page's scroll range; the deferred call below
            // uses the new one.
            _doc.KiesPagina(doel);
            // De schuifstand pas zetten nadat de nieuwe pagina is ingedeeld.
            BeginInvoke(new System.Action(() =>
            {
                if (IsDisposed) return;
                int maxStand = Math.Max(0, AutoScrollMinSize.Height - ClientSize.Height);
                // Flipping down starts at the top of the new page; flipping up starts at its
                // bottom.
                AutoScrollPosition = new Point(0, omlaag ? 0 : maxStand);
                Invalidate();
            }));
        }

        /// <summary>
        /// Verschuif het beeld binnen de pagina, geklemd tegen de rand.
        /// Geeft False terug als er niets te schuiven valt.
        /// </summary>
        private bool SchuifDoorPagina(int delta)
        {
            return SchuifDoorPagina(delta, Stapgrootte());
        }

        private bool SchuifDoorPagina(int delta, int stap)
        {
            // Zero or less means the page fits in the window.
            int maxStand = AutoScrollMinSize.Height - ClientSize.Height;
            if (maxStand <= 0)
            {
                Ui2Log.Wiel("  -> niets te schuiven (pagina past in beeld)");
                return false;
            }
            // AutoScrollPosition reads back negative, so the sign is flipped to get a position
            // from 0 up to maxStand.
            int huidig = -AutoScrollPosition.Y;
            // A positive wheel delta means upward, so it lowers the position.
            int nieuw = delta > 0 ? huidig - stap : huidig + stap;    // positieve delta: omhoog
            nieuw = Math.Max(0, Math.Min(maxStand, nieuw));
            if (nieuw == huidig)
            {
                Ui2Log.Wiel("  -> al aan de rand (stand=" + huidig + " bereik=" + maxStand + ")");
                return false;
            }
            // Setting takes positive values; passing the negated X keeps the horizontal position.
            AutoScrollPosition = new Point(-AutoScrollPosition.X, nieuw);
            Invalidate();
            Ui2Log.Wiel("  -> geschoven van " + huidig + " naar " + (-AutoScrollPosition.Y)
                + " (gevraagd " + nieuw + ", bereik " + maxStand + ")");
            return true;
        }

        private int Stapgrootte()
        {
            int lijnen;
            try { lijnen = SystemInformation.MouseWheelScrollLines; }
            catch { lijnen = 3; }
            // A negative system setting means "one screen per notch", so a window-sized step is
            // returned.
            if (lijnen < 0)
                return Math.Max(60, ClientSize.Height - 48);
            if (lijnen == 0) lijnen = 3;
            // One "line" is a thirtieth of the window height, at least 16 px. Example: a window
            // 900 high with 3 lines gives 3 * 30 = 90 px.
            int perLijn = Math.Max(16, ClientSize.Height / 30);
            return Math.Max(30, lijnen * perLijn);
        }

        /// <summary>Ligt een scherm-punt binnen dit paneel?</summary>
        public bool BevatSchermpunt(Point scherm)
        {
            return ClientRectangle.Contains(PointToClient(scherm));
        }

        public int ZoomProcent { get { return _zoom; } }

        /// <summary>De zoomstand bewaren en terughalen (bij het schakelen tussen documenten).</summary>
        internal Weergave BewaarWeergave()
        {
            return new Weergave
            {
                Zoom = _zoom,
                Passend = _passend,
                Schuif = new Point(-AutoScrollPosition.X, -AutoScrollPosition.Y),   // positief, zoals ZetWeergave ze zet
            };
        }

        /// <summary>
        /// Een bewaarde weergave terugzetten; zonder weergave in beeld passend.
        /// </summary>
        internal void ZetWeergave(Weergave w)
        {
            if (w == null)
            {
                ZoomPassend();      // nieuw document: altijd in beeld passend
                return;
            }
            _zoom = w.Zoom;
            _passend = w.Passend;
            // The layout has to take the new zoom before the scroll position is set. Otherwise the
            // position is clamped to the scroll range of the old zoom.
            Meld();
            PerformLayout();
            AutoScrollPosition = w.Schuif;
            Invalidate();
        }

        /// <summary>Zoomen in procentstappen, tussen 25 % en 400 %.</summary>
        public void ZoomAanpassen(int stap)
        {
            _passend = false;
            // Any step is clamped, so 395 + 10 stays at 400.
            _zoom = Math.Max(25, Math.Min(400, _zoom + stap));
            Meld();
            PerformLayout();
            Invalidate();
        }

        /// <summary>Ga weer terug naar "in beeld passend".</summary>
        public void ZoomPassend()
        {
            _passend = true;
            WisselOverlayNaarPagina();

            Herteken();
        }

        /// <summary>
        /// Ware grootte: de zoom die de op 150 dpi getekende pagina op de
        /// schermresolutie brengt.
        /// </summary>
        public void ZoomWareGrootte()
        {
            int dpi = 96;
            try
            {
                dpi = ObneVio.Beeld.Dpi(this);
            }
            catch (Exception) { }
            // The page is rendered at 150 dpi, so true size is dpi/150. Example: 96 dpi gives
            // round(64.0) = 64 %, and 144 dpi gives 96 %. Without a readable dpi, 96 is used.
            ZetZoom((int)Math.Round(100.0 * dpi / 150.0));
        }

        /// <summary>De breedte van de pagina passend in het venster.</summary>
        public void ZoomPassendeBreedte()
        {
            if (_pagina == null) { ZoomPassend(); return; }
            int marge = 24;   // marge aan elke kant
            // The width of a vertical scroll bar is kept free because a zoomed page may get one.
            // Example: a window 1000 wide with a 17 px bar leaves 935, and a bitmap 1275 wide then
            // gives floor(73.3) = 73 %.
            int breedte = ClientSize.Width - 2 * marge - SystemInformation.VerticalScrollBarWidth;
            // Prevents division by zero and a negative zoom in a very narrow window.
            if (breedte <= 0 || _pagina.Width <= 0) return;
            ZetZoom((int)Math.Floor(100.0 * breedte / _pagina.Width));
        }

        private void ZetZoom(int zoom)
        {
            _passend = false;
            _zoom = Math.Max(25, Math.Min(400, zoom));
            Meld();
            PerformLayout();
            Invalidate();
        }

        private void Meld() { if (ZoomVeranderd != null) ZoomVeranderd(this, System.EventArgs.Empty); }

        /// <summary>Volledige vernieuwing, ook bij een wijziging aan een bestaande pagina.</summary>
        public void HertekenGeforceerd()
        {
            Wis();
            WisselOverlayNaarPagina();

            Herteken();
        }

        /// <summary>Maak huidige weergavepagina van het document zichtbaar.</summary>
        public void Herteken()
        {
            if (!_doc.IsOpen)
            {
                Wis();
                Invalidate();
                return;
            }
            int huidigeWeergave = _doc.HuidigeWeergavePagina;      // 1-gebaseerd in de weergave
            // The page is re-rendered only when another display page is shown or nothing is
            // rendered yet. HertekenGeforceerd calls Wis first to force it.
            if (_weergaveNr != huidigeWeergave || _pagina == null)
            {
                Wis();
                _weergaveNr = huidigeWeergave;
                // Display and document numbering can differ. The overlays and the watermark use
                // the document number.
                _paginaNr = _doc.NaarDocument(_weergaveNr);         // 1-gebaseerd in het document (voor tekenen)
                _pagina = _doc.RenderPagina(_weergaveNr, 150);      // op 150 dpi
            }

            Invalidate();
        }

        private void TekenPagina(Graphics g, Rectangle vak)
        {
            if (_pagina == null || vak.Width < 1 || vak.Height < 1) return;

            // Above 4000 px on either side no scaled copy is cached, since a 4000 × 4000 copy at 4
            // bytes per pixel already takes 64 MB. The page is then resampled on every paint
            // instead.
            if (vak.Width > 4000 || vak.Height > 4000)
            {
                VergeetPaginaOpMaat();
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(_pagina, vak);
                return;
            }

            // The scaled copy is rebuilt only when the target size changes. After that it is drawn
            // 1:1 without resampling, hence nearest neighbour.
            if (_paginaOpMaat == null || _paginaOpMaatVoor != vak.Size)
            {
                VergeetPaginaOpMaat();
                try
                {
                    Bitmap maat = new Bitmap(vak.Width, vak.Height, PixelFormat.Format32bppPArgb);
                    using (Graphics t = Graphics.FromImage(maat))
                    {
                        t.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        t.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        t.DrawImage(_pagina, new Rectangle(0, 0, vak.Width, vak.Height));
                    }
                    _paginaOpMaat = maat;
                    _paginaOpMaatVoor = vak.Size;
                }
                catch (Exception)
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(_pagina, vak);
                    return;
                }
            }
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImageUnscaled(_paginaOpMaat, vak.X, vak.Y);
        }

        private void VergeetPaginaOpMaat()
        {
            if (_paginaOpMaat != null)
            {
                _paginaOpMaat.Dispose();
                _paginaOpMaat = null;
            }
            // The empty size makes the next paint rebuild the copy even if the size is unchanged.
            _paginaOpMaatVoor = Size.Empty;
        }

        private void Wis()
        {
            VergeetPaginaOpMaat();
            // This control owns the rendered page and disposes it here; it must not be used after
            // Wis.
            if (_pagina != null) { _pagina.Dispose(); _pagina = null; }
            _paginaNr = 0; _weergaveNr = 0;
            // With a document still open the overlays stay, since WisselOverlayNaarPagina reloads
            // them.
            if (!_doc.IsOpen)
            {
                // Niets te tonen: het vlak weg, en geen stille overlays meenemen
                // naar het volgende document.
                _overlay.Visible = false;
                _overlay.SetObjects(new List<PdfOverlayObject>());
            }
        }

        /// <summary>De overlays (en hun ongedaan/opnieuw-geschiedenis) van de getekende pagina tonen.</summary>
        private void WisselOverlayNaarPagina()
        {
            if (!_doc.IsOpen) return;
            int pagina = _doc.HuidigePagina;
            _overlay.ToonPagina(_doc.OverlaysVan(pagina), _doc.ObjectGeschiedenis(pagina));
        }

        /// <summary>
        /// Ongedaan. Geeft een omschrijving van de teruggedraaide stap: leeg bij een
        /// objectstap, null als er niets terug te draaien was.
        /// </summary>
        internal string Ongedaan() { return VoerStapUit(false); }

        /// <summary>Opnieuw. Geeft een omschrijving van de opnieuw uitgevoerde stap.</summary>
        internal string Opnieuw() { return VoerStapUit(true); }

        private string VoerStapUit(bool opnieuw)
        {
            if (!_doc.IsOpen) return null;
            // The open text is committed first so it is part of the history before a step is taken
            // back.
            EbToepassen();       // een open tekst telt eerst mee in dit document
            WisSelectie();       // een losse uitverkiezing past niet over een andere stap heen

            DocumentController.Stap stap = _doc.VolgendeStap(opnieuw);
            if (stap == null) return null;
            if (stap.Document)
            {
                // If the document step fails, StapUitgevoerd is not called and null is returned,
                // as when there is nothing to undo.
                if (!(opnieuw ? _doc.BewerkingOpnieuw() : _doc.BewerkingOngedaan())) return null;
                _doc.StapUitgevoerd(stap, opnieuw);
                // "" when the document gives no description, so the caller can tell it from null.
                return _doc.LaatsteOngedaanWat ?? "";
            }

            // Objectstap: eerst naar de pagina van die objecten.
            int p = _doc.PaginaVan(stap.Objecten);
            // The page is switched before the overlay is loaded, so Undo/Redo runs on the history
            // of the page that holds the objects.
            if (p != _doc.HuidigePagina) _doc.KiesPagina(p);
            WisselOverlayNaarPagina();
            // The overlay replays the step itself; StapUitgevoerd then moves the shared history
            // along.
            if (opnieuw) _overlay.Redo(); else _overlay.Undo();
            _doc.StapUitgevoerd(stap, opnieuw);
            return "";
        }

        /// <summary>
        /// Plaats een object in het midden van de zichtbare pagina, met de
        /// opgegeven breedte en hoogte ten opzichte van de hele pagina
        /// (in relatieve eenheden 0..1).
        /// </summary>
        public void PlaatsObject(PdfOverlayObject obj, SizeF verhoudingVanPagina)
        {
            if (!_doc.IsOpen || obj == null) return;
            // The overlay must show the current page before the object is added to it.
            WisselOverlayNaarPagina();
            obj.PageNumber = _doc.HuidigePagina;
            // Width is clamped to 0.02..0.9 and height to 0.01..0.9 of the page, so an object is
            // never invisible or wider than the page.
            float bredte = Math.Min(0.9f, Math.Max(0.02f, verhoudingVanPagina.Width));
            float hoogte = Math.Min(0.9f, Math.Max(0.01f, verhoudingVanPagina.Height));
            // Eerst de onthouden plek van deze stempel.
            if (!ZetOnthoudenStempelPlek(obj, ref bredte, ref hoogte))
            {
                // Anders midden in het zichtbare deel van de pagina.
                PointF plek = ZichtbaarMidden();
                // Keeps the object on the page: X stays in [0, 1 - width]. Example: centre 0.95
                // with width 0.2 gives 0.85, limited to 0.8.
                obj.NormalizedBounds = new RectangleF(
                    Math.Min(1f - bredte, Math.Max(0f, plek.X - bredte / 2f)),
                    Math.Min(1f - hoogte, Math.Max(0f, plek.Y - hoogte / 2f)),
                    bredte, hoogte);
            }
            _overlay.AddObject(obj);
            _doc.OverlaysGewijzigd();
            _overlay.Focus();
        }
    }
}
