using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// De paginastrip rechts: alle pagina's als miniatuur, klikken om te kiezen en sleepbaar om te verzetten.
    /// Onder elke pagina een nummer, de gekozen pagina krijgt de accentkleur.
    /// Onderaan twee brede knoppen: ‘Pagina toevoegen’ en ‘Paginanummers’.
    /// </summary>
    internal class PageStrip : UserControl
    {
        public event EventHandler PaginaToevoegenGeklikt;
        public event EventHandler NummeringGeklikt;
        public event EventHandler<int> MeerGeklikt;

        private readonly List<Mini> _minis = new List<Mini>();
        private readonly DocumentController _doc;
        private readonly Panel _lijst = new Panel();
        private readonly FlatKnop _pagina = new FlatKnop();
        private readonly FlatKnop _nummer = new FlatKnop();
        private readonly Label _kop = new Label();
        // Tooltips boven de knoppen die geen tekst tonen.
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 450, ReshowDelay = 120 };
        private string _tipNu = "";

        // De knoppen op de miniatuur waar de muis boven hangt: draaien, verwijderen en meer.
        private Mini _hover;
        private int _hoverActie = -1;          // -1 niet, 0 draaien, 1 verwijderen, 2 meer
        private Mini _sleep;                   // de miniatuur die je met de muis pakt
        private Point _sleepStart;             // waar het pakken begon, onder de 8 pixels is het een klik
        private int _sleepDoel = -1;           // de weergavepagina waar de voortgangslijn staat
        private const int MiniDpi = 36;        // klein genoeg om snel te blijven, ruim genoeg om scherp te blijven

        public PageStrip(DocumentController doc)
        {
            _doc = doc;
            Dock = DockStyle.Right;
            Width = 168;
            BackColor = Theme.StripBack;
            Padding = new Padding(0);

            _kop.Text = TekstFlyout.Vertaal("ui2_pages", "Pagina's");
            _kop.Font = Theme.Vet;
            _kop.ForeColor = Theme.Tekst;
            _kop.Dock = DockStyle.Top;
            _kop.Height = 26;
            // Dezelfde marge als de tekst in het boompaneel, zodat ‘Lagenstructuur’ en ‘Pagina’s’ op één lijn staan.
            _kop.Padding = new Padding(12, 6, 0, 0);
            Controls.Add(_kop);

            // De twee actieknoppen onderaan.
            var voet = new Panel { Dock = DockStyle.Bottom, Height = 66, BackColor = Theme.StripBack };
            _pagina.Text = TekstFlyout.Vertaal("ui2_add_page", "Pagina toevoegen");
            _pagina.Click += (s, e) => { if (PaginaToevoegenGeklikt != null) PaginaToevoegenGeklikt(this, EventArgs.Empty); };
            _nummer.Text = TekstFlyout.Vertaal("ui2_add_number", "Paginanummers");
            _nummer.Click += (s, e) => { if (NummeringGeklikt != null) NummeringGeklikt(this, EventArgs.Empty); };
            voet.Controls.Add(_pagina);
            voet.Controls.Add(_nummer);
            // Two 26-pixel buttons with 8-pixel side margins are placed at y 5 and y 35, which
            // fits the 66-pixel footer.
            voet.Layout += (s, e) => {
                int w = voet.ClientSize.Width - 16;
                _pagina.SetBounds(8, 5, w, 26);
                _nummer.SetBounds(8, 35, w, 26);
            };
            Controls.Add(voet);

            _lijst.Dock = DockStyle.Fill;
            _lijst.AutoScroll = true;
            _lijst.BackColor = Theme.StripBack;
            SetDubbelGebufferd(_lijst);
            _lijst.Paint += Lijst_Paint;
            _lijst.MouseMove += Lijst_MouseMove;
            _lijst.MouseLeave += (s, e) => { _hover = null; _hoverActie = -1; _lijst.Invalidate(); };
            _lijst.MouseDown += Lijst_MouseDown;
            _lijst.MouseUp += Lijst_MouseUp;
            _lijst.Resize += (s, e) => { HerberekenLayout(); _lijst.Invalidate(); };
            Controls.Add(_lijst);
            // Docking is resolved from the back of the z-order forward. Bringing the fill panel to
            // the front makes it dock last, so it takes only the space left between the header and
            // the footer.
            _lijst.BringToFront();

            _doc.DocumentGewijzigd += (s, e) => Vernieuw();
            // Changing pages keeps the current thumbnail fully visible.
            _doc.PaginaGewijzigd += (s, e) => { SchuifHuidigeInBeeld(); _lijst.Invalidate(); };
            _doc.ObjectenGewijzigd += (s, e) => _lijst.Invalidate();
            // Zonder document staan de knoppen uit.
            DocumentOpen(false);
        }

        private static void SetDubbelGebufferd(Control c)
        {
            // DoubleBuffered is protected on Control, so it is set through reflection. Without it
            // the frequent Invalidate calls on the list would flicker.
            typeof(Control).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(c, true, null);
        }

        /// <summary>Zonder open document zijn de onderdelen stil.</summary>
        public void DocumentOpen(bool open)
        {
            _pagina.Enabled = open;
            _nummer.Enabled = open;
        }

        /// <summary>
        /// Werkt de teksten van de strip opnieuw bij met de nieuwe taal.
        /// </summary>
        public void ApplyTranslations()
        {
            _pagina.Text = TekstFlyout.Vertaal("ui2_add_page", "Pagina toevoegen");
            _nummer.Text = TekstFlyout.Vertaal("ui2_add_number", "Paginanummers");
            string pag = TekstFlyout.Vertaal("ui2_pages", "Pagina's");
            _kop.Text = _doc.IsOpen ? pag + " (" + _doc.WeergaveAantal + ")" : pag;
            _lijst.Invalidate();
        }

        public void Vernieuw()
        {
            Ui2Log.Schrijf("strip: vernieuwen start");
            // Cached bitmaps are disposed before the list is rebuilt. New ones are rendered lazily
            // on the next paint.
            foreach (var m in _minis) if (m.Beeld != null) m.Beeld.Dispose();
            _minis.Clear();
            string pag = TekstFlyout.Vertaal("ui2_pages", "Pagina's");
            _kop.Text = _doc.IsOpen ? pag + " (" + _doc.PaginaAantal + ")" : pag;
            DocumentOpen(_doc.IsOpen);
            if (_doc.IsOpen)
            {
                for (int w = 1; w <= _doc.WeergaveAantal; w++)
                {
                    // Nr is the 1-based view page, and DocNr is the document page it shows.
                    var m = new Mini { Nr = w, DocNr = _doc.NaarDocument(w) };
                    try
                    {
                        SizeF f = _doc.PaginaMaat(w);
                        if (f.Width > 1 && f.Height > 1)
                            m.Verhouding = Math.Max(0.35f, Math.Min(3.0f, f.Width / f.Height));
                    }
                    catch { }
                    _minis.Add(m);
                }
                // De maat van de huidige pagina in het geheugen, zodat de canvas het daarna niet hoeft te doen.
                try { if (_doc.HuidigePagina > 0) _doc.PaginaMaat(_doc.HuidigePagina); }
                catch { }
                Ui2Log.Schrijf("strip: maten bepaald voor " + _minis.Count + " pagina's");
            }
            HerberekenLayout();
            _lijst.Invalidate();
            Ui2Log.Schrijf("strip: vernieuwen klaar");
        }

        /// <summary>Scrolt de lijst zo dat de gekozen pagina volledig in beeld staat.</summary>
        private void SchuifHuidigeInBeeld()
        {
            if (!_doc.IsOpen) return;
            Mini gevonden = null;
            foreach (var m in _minis) if (m.Nr == _doc.HuidigeWeergavePagina) { gevonden = m; break; }
            if (gevonden == null || gevonden.Vak.Height < 1) return;

            // AutoScrollPosition.Y is zero or negative while scrolled, so it is negated to get the
            // content offset at the top of the view.
            int boven = -_lijst.AutoScrollPosition.Y;
            int onder = boven + _lijst.ClientSize.Height;
            if (gevonden.Vak.Top >= boven && gevonden.Vak.Bottom + LabelHoogte <= onder) return;

            // When the page is above the view, its top lands 6 pixels below the view's top. When
            // it is below, the bottom of its number label lands 6 pixels above the view's bottom
            // edge.
            int doel = gevonden.Vak.Top < boven ? gevonden.Vak.Top - 6
                                                : (gevonden.Vak.Bottom + LabelHoogte + 6) - _lijst.ClientSize.Height;
            _lijst.AutoScrollPosition = new Point(0, Math.Max(0, doel));
        }

        private void HerberekenLayout()
        {
            int breed = Math.Max(60, _lijst.ClientSize.Width - 28);
            int y = 6;
            foreach (var m in _minis)
            {
                // Thumbnail height follows the page ratio. For example, a client width of 140
                // gives breed 112, and with a ratio of 0.707 that gives hoog 158. Each slot then
                // advances by hoog, the label height and 6 pixels.
                int hoog = (int)(breed / m.Verhouding);
                m.Vak = new Rectangle(14, y, breed, hoog);
                m.BeeldVak = m.Vak;
                y += hoog + LabelHoogte + 6;
            }
            // A width of 0 means only vertical scrolling. The total height y covers every slot.
            _lijst.AutoScrollMinSize = new Size(0, y);
        }

        private static Rectangle PassendVak(Rectangle vak, Image beeld)
        {
            if (beeld == null || beeld.Width < 1 || beeld.Height < 1) return vak;
            // Rekenen in double, pas aan het eind afronden.
            double f = Math.Min((double)vak.Width / beeld.Width, (double)vak.Height / beeld.Height);
            int beeldBreed = Math.Max(1, (int)Math.Round(beeld.Width * f));
            int beeldHoog = Math.Max(1, (int)Math.Round(beeld.Height * f));
            return new Rectangle(vak.X + (vak.Width - beeldBreed) / 2,
                                 vak.Y + (vak.Height - beeldHoog) / 2,
                                 beeldBreed, beeldHoog);
        }

        private Image BeeldVan(Mini m)
        {
            // The rendered bitmap is cached until Vernieuw disposes it. A null result is retried
            // on every paint.
            if (m.Beeld == null)
                m.Beeld = _doc.RenderPagina(m.Nr, MiniDpi);
            return m.Beeld;
        }

        private void Lijst_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.StripBack);
            // Painting happens in content coordinates. NaarInhoud applies the same shift to mouse
            // positions so that hit tests match the drawing.
            g.TranslateTransform(0, _lijst.AutoScrollPosition.Y);
            int zichtboven = -_lijst.AutoScrollPosition.Y;
            int zichtonder = zichtboven + _lijst.ClientSize.Height;
            foreach (var m in _minis)
            {
                // Thumbnails more than 40 pixels outside the view are skipped. Because BeeldVan is
                // only reached here, pages are rendered lazily as they scroll near the view.
                if (m.Vak.Bottom < zichtboven - 40 || m.Vak.Top > zichtonder + 40) continue;
                bool act = m.Nr == _doc.HuidigeWeergavePagina;
                Image beeld = BeeldVan(m);
                // BeeldVak starts equal to Vak in HerberekenLayout. It is narrowed here to the
                // image's real shape, and ActieVak and TekenObjecten then use that shape.
                m.BeeldVak = PassendVak(m.Vak, beeld);
                // The page background is filled first, so a missing or transparent image still
                // shows a page area.
                using (var wit = new SolidBrush(Theme.Vlak)) g.FillRectangle(wit, m.BeeldVak);
                if (beeld != null)
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(beeld, m.BeeldVak);
                }
                // De ingetekende objecten in dezelfde kleine maat.
                TekenObjecten(g, m);
                WatermerkInstelling w = _doc.Watermerk;
                if (w != null && m.DocNr != 0 && w.GeldigVoor(m.DocNr))
                    WatermerkTekenaar.Teken(g, w, new RectangleF(m.BeeldVak.X, m.BeeldVak.Y, m.BeeldVak.Width, m.BeeldVak.Height));
                using (var pen = new Pen(act ? Theme.Accent : Theme.RandDonker, act ? 2 : 1))
                    g.DrawRectangle(pen, m.BeeldVak);

                Rectangle nv = new Rectangle(m.Vak.Left, m.Vak.Bottom + 2, m.Vak.Width, LabelHoogte);
                using (var f = new StringFormat { Alignment = StringAlignment.Center })
                using (var b = new SolidBrush(act ? Theme.Accent : Theme.Tekst))
                    g.DrawString(m.Nr.ToString(), Theme.Normaal, b, nv, f);

                // De knoppen op de miniatuur, zolang je er met je muis op zit en niet aan het verzetten bent.
                if (ReferenceEquals(m, _hover) && _sleep == null)
                    TekenActies(g, m);
            }
            // Tijdens het verzetten de voortgangslijn op de plek waar het loslaten zou terechtkomen.
            if (_sleep != null && _sleepDoel >= 0 && _sleepDoel < _minis.Count)
            {
                Mini doel = _minis[_sleepDoel];
                using (var pen = new Pen(Theme.Accent, 3))
                    g.DrawLine(pen, doel.Vak.Left, doel.Vak.Top - 6, doel.Vak.Right, doel.Vak.Top - 6);
            }
        }

        /// <summary>Teken de objecten van de pagina in de grootte van de miniatuur.</summary>
        private void TekenObjecten(Graphics g, Mini m)
        {
            if (m.DocNr == 0) return;
            var lijst = _doc.OverlaysVan(m.DocNr);
            if (lijst == null || lijst.Count == 0) return;
            // Hele pagina in het vak, zelfde functie als bij de grote pagina, zodat posities kloppen.
            SizeF paginaWD = new SizeF(m.BeeldVak.Width, m.BeeldVak.Height);
            // Schaal van de objecten ten opzichte van het gerenderde beeld.
            float beeldBreed = m.Beeld != null ? m.Beeld.Width * 2f : 0f;
            float scale = beeldBreed > 0 ? (float)m.BeeldVak.Width / beeldBreed : 1.3333334f;

            // The clip is restored afterwards so that objects stay inside this page and the next
            // thumbnails are drawn unclipped.
            Region knip = g.Clip;
            g.SetClip(m.BeeldVak);
            foreach (var obj in lijst)
            {
                try
                {
                    RectangleF beeldr = obj.GetScreenBounds(paginaWD);
                    beeldr.Offset(m.BeeldVak.X, m.BeeldVak.Y);
                    obj.DrawContent(g, beeldr, scale);
                    // Achtergrond: de pagina erboven herhalen, zelfde als op de hele pagina.
                    if (obj is ImageOverlayObject && ((ImageOverlayObject)obj).Achter)
                        OverlayCanvas.PaginaErover(g, m.Beeld, m.BeeldVak, beeldr);
                }
                catch { /* een object dat niet kan tekenen houdt de rest niet tegen */ }
            }
            g.Clip = knip;
        }

        // Onder elke pagina een marge, zodat de nummering de rand niet raakt.
        private static int LabelHoogte { get { return Theme.Normaal.Height + 5; } }

        // De knoppen op de miniatuur: klein genoeg om de pagina niet te verbergen, groot genoeg om te raken.
        private static int ActieMaat { get { return Math.Max(22, Theme.Normaal.Height + 9); } }

        private Rectangle ActieVak(Mini m, int i)   // 0 draaien, 1 verwijderen, 2 meer
        {
            int g = ActieMaat, h = g - 2;
            // Falls back to Vak while BeeldVak has no width yet.
            Rectangle vak = m.BeeldVak.Width > 0 ? m.BeeldVak : m.Vak;
            // Buttons are laid out from the right edge, with index 2 rightmost. With a size of 22,
            // index 2 starts at Right−28 and index 0 at Right−76, each 4 pixels below the top.
            return new Rectangle(vak.Right - (3 - i) * (g + 2) - 4, vak.Top + 4, g, h);
        }

        private void TekenActies(Graphics g, Mini m)
        {
            // Dezelfde iconen als op de knoppen van de rail.
            RailIcoon.Actie[] a = { RailIcoon.Actie.Draaien, RailIcoon.Actie.Verwijderen, RailIcoon.Actie.Meer };
            for (int i = 0; i < 3; i++)
            {
                Rectangle vak = ActieVak(m, i);
                bool op = _hoverActie == i;
                using (var wit = new SolidBrush(op ? Theme.AccentLicht : Color.FromArgb(248, 248, 251)))
                    g.FillRectangle(wit, vak);
                using (var pen = new Pen(op ? Theme.Accent : Theme.RandDonker))
                    g.DrawRectangle(pen, vak);
                int klein = Math.Min(vak.Width, vak.Height) - 6;
                Rectangle rij = new Rectangle(vak.X + (vak.Width - klein) / 2,
                                              vak.Y + (vak.Height - klein) / 2, klein, klein);
                RailIcoon.TekenActie(g, a[i], rij, op ? Theme.Accent : Theme.Tekst);
            }
        }

        private void ZetTip(int actie)
        {
            string muur = "";
            if (actie == 0) muur = TekstFlyout.Vertaal("ui2_tip_rot", "Pagina een kwartslag draaien");
            else if (actie == 1) muur = TekstFlyout.Vertaal("ui2_tip_delpage", "Pagina verwijderen");
            else if (actie == 2) muur = TekstFlyout.Vertaal("ui2_tip_more", "Meer met deze pagina");
            // Setting the tooltip only when its text changes avoids resetting it on every mouse
            // move. An empty text clears it when no button is under the mouse.
            if (muur == _tipNu) return;
            _tipNu = muur;
            _tip.SetToolTip(_lijst, muur);
        }

        private Point NaarInhoud(Point p)
        {
            return new Point(p.X, p.Y - _lijst.AutoScrollPosition.Y);
        }

        private void Lijst_MouseMove(object sender, MouseEventArgs e)
        {
            Point p = NaarInhoud(e.Location);
            if (_sleep != null)
            {
                // Tijdens het verzetten zoeken we de plek waar het loslaten zou terechtkomen.
                int doel = -1;
                for (int i = 0; i < _minis.Count; i++)
                    if (p.Y < _minis[i].Vak.Top + _minis[i].Vak.Height / 2) { doel = i; break; }
                if (doel < 0) doel = _minis.Count - 1;
                if (doel != _sleepDoel) { _sleepDoel = doel; _lijst.Invalidate(); }
                return;
            }
            Mini nieuw = null;
            foreach (var m in _minis)
                if (new Rectangle(m.Vak.Left, m.Vak.Top, m.Vak.Width, m.Vak.Height + 18).Contains(p)) { nieuw = m; break; }
            int nieuwActie = -1;
            if (nieuw != null)
                for (int i = 0; i < 3; i++)
                    if (ActieVak(nieuw, i).Contains(p)) { nieuwActie = i; break; }
            ZetTip(nieuwActie);
            if (!ReferenceEquals(nieuw, _hover) || nieuwActie != _hoverActie)
            {
                _hover = nieuw;
                _hoverActie = nieuwActie;
                _lijst.Cursor = nieuw != null ? Cursors.Hand : Cursors.Default;
                _lijst.Invalidate();
            }
        }

        private void Lijst_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _hover == null) return;
            _sleepStart = e.Location;
            if (_hoverActie >= 0)
            {
                // DocNr 0 marks a thumbnail without a document page. Its action buttons do
                // nothing.
                int doc = _hover.DocNr;
                if (doc == 0) return;
                // MouseUp zou na de wijziging door de lijst heen lopen en de verkeerde kiezen.
                switch (_hoverActie)
                {
                    case 0: _doc.RoteerPagina(doc, 90); break;
                    // The last remaining page can never be deleted from the strip.
                    case 1: if (_doc.PaginaAantal > 1) _doc.VerwijderPagina(doc); break;
                    case 2: if (MeerGeklikt != null) MeerGeklikt(this, doc); break;
                }
                return;
            }
            // A press on the body selects the page at once and starts a possible drag. Action
            // buttons never set _sleep, so MouseUp ignores them.
            _doc.KiesWeergavePagina(_hover.Nr);
            _sleep = _hover;
            _sleepDoel = -1; // geen voortgangslijn tot er echt gesleept wordt
        }

        private void Lijst_MouseUp(object sender, MouseEventArgs e)
        {
            if (_sleep == null) return;
            int doc = _sleep.DocNr;
            // A drag on a thumbnail without a document page is dropped without any action.
            if (doc == 0) { _sleep = null; _lijst.Invalidate(); return; }
            Mini vannu = _sleep;
            _sleep = null;
            // Onder de 8 pixels was het een klik, er valt niets te verzetten.
            bool echtVerzetten = Math.Abs(e.Location.Y - _sleepStart.Y) > 8 && _sleepDoel >= 0;
            int doel = _sleepDoel;
            _sleepDoel = -1;
            if (echtVerzetten && doel >= 0 && doel < _minis.Count)
            {
                // Doel in documentpagina's omrekenen.
                int aan = _minis[doel].DocNr;
                // VerplaatsPagina takes document page numbers, not view numbers. Dropping a page
                // onto itself, or onto a slot without a document page, changes nothing.
                if (aan != 0 && aan != doc) _doc.VerplaatsPagina(doc, aan);
            }
            else
            {
                _doc.KiesWeergavePagina(vannu.Nr);
            }
            _lijst.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.Rand))
                e.Graphics.DrawLine(pen, 0, 0, 0, Height);
        }

        private class Mini
        {
            public int Nr;
            public int DocNr;
            public Rectangle Vak;
            public Rectangle BeeldVak;
            public Image Beeld;
            public float Verhouding = 0.707f;
        }
    }

    /// <summary>
    /// Een venstertje met titelbalk, sluitknop en bewaarmelding; klik op de titel klapt het in of uit.
    /// </summary>
    internal class Flyout : Panel
    {
        private readonly Label _titel = new Label();
        protected readonly Panel Inhoud = new Panel();
        private readonly ObneVio.Bewaarmelder _melder = new ObneVio.Bewaarmelder();

        /// <summary>
        /// Korte melding ‘Opgeslagen’ in de titelbalk.
        /// </summary>
        protected void MeldOpgeslagen()
        {
            _melder.Toon(TekstFlyout.Vertaal("lh_mgr_saved", "Opgeslagen"));
        }
        private bool _ingeklapt;

        // Eigen tooltips, met de tekst in de vertaling.
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 450, ReshowDelay = 120 };

        protected void Uitleg(Control c, string tekst)
        {
            if (c != null && !string.IsNullOrEmpty(tekst)) _tip.SetToolTip(c, tekst);
        }

        /// <summary>De speling aan beide zijden van de inhoud.</summary>
        public const int InhoudMarge = 10;

        /// <summary>Breedte van de inhoud.</summary>
        protected static int InhoudBreedte { get { return 190; } }

        /// <summary>Inhoud onder de titelbalk plaatsen, met de marge aan de zijkanten en onderaan.</summary>
        private void PlaatsInhoud()
        {
            // Content starts 4 pixels below the title. Width and height have minimums so that a
            // very small panel never gets negative bounds.
            int boven = _titel.Bottom + 4;
            Inhoud.SetBounds(InhoudMarge, boven,
                Math.Max(20, Width - 2 * InhoudMarge),
                Math.Max(InhoudMarge, Height - boven - InhoudMarge));
        }

        /// <summary>Afbeelding verkleind en gecentreerd in het vak, nooit vergroot, in hoge kwaliteit.</summary>
        protected static void TekenPassend(Graphics g, Image src, Rectangle vak)
        {
            if (src == null || vak.Width < 2 || vak.Height < 2) return;
            float schaal = Math.Min((float)vak.Width / src.Width, (float)vak.Height / src.Height);
            // A 400×300 image in a 200×200 box scales by 0.5 to 200×150, centred 25 pixels down. A
            // box larger than the image leaves it at its own size.
            if (schaal > 1f) schaal = 1f;           // niets groter dan het origineel
            int w = Math.Max(1, (int)Math.Round(src.Width * schaal));
            int h = Math.Max(1, (int)Math.Round(src.Height * schaal));
            var st = new Rectangle(vak.X + (vak.Width - w) / 2, vak.Y + (vak.Height - h) / 2, w, h);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(src, st);
        }
        public event EventHandler Gesloten;

        public Flyout(string titel, string icoon)
        {
            BackColor = Theme.Vlak;
            BorderStyle = BorderStyle.None; // de rand tekenen we zelf, zie OnPaint.
            Width = 210;
            Padding = new Padding(1);
            DoubleBuffered = true;

            _titel.Text = (string.IsNullOrEmpty(icoon) ? "" : icoon + "  ") + titel;
            _titel.Font = Theme.Vet;
            _titel.ForeColor = Theme.Tekst;
            _titel.Dock = DockStyle.Top;
            _titel.Height = 26;
            // Dezelfde marge als de inhoud.
            _titel.Padding = new Padding(InhoudMarge, 6, 0, 0);

            _titel.Cursor = Cursors.Hand;
            _titel.Click += (s, e) => { Ingeklapt = !Ingeklapt; };
            Uitleg(_titel, TekstFlyout.Vertaal("ui2_tip_fold", "Klik om in of uit te klappen"));
            Controls.Add(_titel);

            var sluit = new FlatKnop { Icoon = "✕", Naadloos = true, Width = 24, Height = 24 };
            Uitleg(sluit, TekstFlyout.Vertaal("ui2_tip_close", "Sluiten"));
            sluit.Click += (s, e) => { Sluit(); };
            Controls.Add(sluit);
            // The close button must be in front of the docked title label, or the label would
            // cover it.
            sluit.BringToFront();

            Layout += (s, e) => { sluit.Location = new Point(Width - sluit.Width - 4, 2); };

            // Bewaarmelding rechts in de titelbalk, zelfde plek in elk venstertje.
            _melder.Font = Theme.Normaal;
            _melder.Top = 6;
            Controls.Add(_melder);
            _melder.BringToFront();
            // The save message ends just left of the close button.
            Layout += (s, e) => _melder.RechterRand = Width - sluit.Width - InhoudMarge;

            Inhoud.BackColor = Theme.Vlak;
            Controls.Add(Inhoud);
            Inhoud.BringToFront();
            PlaatsInhoud();
        }

        /// <summary>Of een schermpunt in dit venstertje valt, voor het sluiten bij buitenklikken.</summary>
        public bool BevatSchermpunt(Point scherm)
        {
            // The screen point is converted to client coordinates before the test.
            return ClientRectangle.Contains(PointToClient(scherm));
        }

        /// <summary>Waar het venstertje vandaan komt, markeert de knop in de rail.</summary>
        public Gereedschap? Bij { get; set; }

        public bool Ingeklapt
        {
            get { return _ingeklapt; }
            set
            {
                // Setting the same value again raises no KlapGewijzigd.
                if (_ingeklapt == value) return;
                _ingeklapt = value;
                Inhoud.Visible = !value;
                if (KlapGewijzigd != null) KlapGewijzigd(this, EventArgs.Empty);
            }
        }
        public event EventHandler KlapGewijzigd;

        /// <summary>Hoogte van de titelbalk, met twee pixels lucht.</summary>
        public int TitelHoogte { get { return _titel.Height + 2; } }

        public void Sluit()
        {
            // Closing only hides the panel. It is not disposed, so it can be shown again.
            Visible = false;
            if (Gesloten != null) Gesloten(this, EventArgs.Empty);
        }

        public void PasHoogteAan()
        {
            // When collapsed, only the title bar and 2 pixels remain.
            if (_ingeklapt) { Height = TitelHoogte; return; }
            int onder = 0;
            foreach (Control c in Inhoud.Controls)
                if (c.Visible && c.Bounds.Bottom > onder) onder = c.Bounds.Bottom;
            // The height is the title, the 4-pixel gap used by PlaatsInhoud, the lowest visible
            // child, the bottom margin and 2 pixels of border. For example, 26 + 4 + 120 + 10 + 2
            // = 162.
            Height = _titel.Height + 4 + onder + InhoudMarge + 2;
            PlaatsInhoud();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            PlaatsInhoud();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.RandDonker))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WS_EX_COMPOSITED makes Windows paint the window and its children double-buffered
                // as a whole, which reduces flicker when content is rebuilt.
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }
    }
}
