using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace PDFixer.Ui2
{
    // Pagina's: tellen, kiezen, maat, draaiing, renderen, en de bewerkingen van de paginastrook.
    public sealed partial class DocumentController
    {
        public int PaginaAantal { get { return IsOpen ? _t.Paginas.Count : 0; } }

        /// <summary>Het aantal pagina's in beeld: het document plus, in het briefpapiervoorbeeld, de omslagpagina's.</summary>
        public int WeergaveAantal { get { return IsOpen ? Weergave().Count : 0; } }

        /// <summary>
        /// Clamped into 1..PaginaAantal; 0 when no document is open.
        /// </summary>
        public int HuidigePagina { get { return IsOpen ? Math.Max(1, Math.Min(_t.Pagina, PaginaAantal)) : 0; } }

        public int HuidigeWeergavePagina
        {
            get
            {
                var w = Weergave();
                // A cover page in view takes precedence over the document page. An index beyond
                // the current view count falls back to the document page.
                if (_t.OmslagInBeeld > 0 && _t.OmslagInBeeld <= w.Count) return _t.OmslagInBeeld;
                int i = w.IndexOf(HuidigePagina);
                return i >= 0 ? i + 1 : 0;
            }
        }

        /// <summary>Het documentpaginanummer bij een weergavenummer; 0 voor een omslagpagina.</summary>
        public int NaarDocument(int weergave)
        {
            var w = Weergave();
            // Out-of-range numbers give 0, the same value as a cover.
            return weergave >= 1 && weergave <= w.Count ? w[weergave - 1] : 0;
        }

        public void KiesPagina(int pagina)
        {
            if (!IsOpen) return;
            pagina = Math.Max(1, Math.Min(pagina, PaginaAantal));
            // Choosing the page already shown still proceeds while a cover is in view, so that the
            // cover is left.
            if (pagina == _t.Pagina && _t.OmslagInBeeld == 0) return;
            _t.OmslagInBeeld = 0;
            _t.Pagina = pagina;
            MeldPagina();
        }

        public void KiesWeergavePagina(int weergave)
        {
            int doc = NaarDocument(weergave);
            if (doc > 0) { KiesPagina(doc); return; }
            // NaarDocument gives 0 both for a cover and for an out-of-range number. This range
            // check tells them apart.
            if (weergave < 1 || weergave > WeergaveAantal || weergave == _t.OmslagInBeeld) return;
            _t.OmslagInBeeld = weergave;
            MeldPagina();
        }

        /// <summary>De volgorde in beeld: documentnummers, 0 voor een omslag (alleen in het voorbeeld).</summary>
        private List<int> Weergave()
        {
            var l = new List<int>();
            if (!IsOpen) return l;
            int voor = 0, achter = 0;
            OmslagAantallen(out voor, out achter);
            // Covers first, then document pages 1..n, then covers again. Example: voor=1, achter=2
            // and 3 pages give [0,1,2,3,0,0], so view 2 is document page 1.
            for (int i = 0; i < voor; i++) l.Add(0);
            for (int p = 1; p <= _t.Paginas.Count; p++) l.Add(p);
            for (int i = 0; i < achter; i++) l.Add(0);
            return l;
        }

        private PaginaInfo Info(int pagina)
        {
            // Null for a closed document or a page outside 1..count. Callers use this as their
            // page check.
            return IsOpen && pagina >= 1 && pagina <= _t.Paginas.Count ? _t.Paginas[pagina - 1] : null;
        }

        /// <summary>De maat van een pagina zoals hij in beeld staat (na draaiing), in punten.</summary>
        public SizeF PaginaMaat(int pagina)
        {
            var i = Info(pagina);
            if (i == null) return SizeF.Empty;
            // At 90 or 270 degrees width and height swap, e.g. 595×842 becomes 842×595. Any other
            // value counts as unrotated.
            return i.Draaiing == 90 || i.Draaiing == 270
                ? new SizeF((float)i.Hoogte, (float)i.Breedte)
                : new SizeF((float)i.Breedte, (float)i.Hoogte);
        }

        public int PaginaDraaiing(int pagina)
        {
            var i = Info(pagina);
            return i != null ? i.Draaiing : 0;
        }

        /// <summary>Een punt in PDF-ruimte (oorsprong linksonder) naar weergavepunten (oorsprong linksboven, gedraaid).</summary>
        internal PointF NaarWeergave(int pagina, double x, double y)
        {
            var i = Info(pagina);
            if (i == null) return PointF.Empty;
            // Coordinates are taken relative to the page corner X0/Y0, so a page whose box does
            // not start at 0,0 still maps to 0..Breedte and 0..Hoogte.
            double u = x - i.X0, v = y - i.Y0;
            switch (i.Draaiing)
            {
                case 90: return new PointF((float)v, (float)u);
                case 180: return new PointF((float)(i.Breedte - u), (float)v);
                case 270: return new PointF((float)(i.Hoogte - v), (float)(i.Breedte - u));
                // Unrotated, y is flipped. Example: on a page 842 high, PDF point (X0+10, Y0+800)
                // becomes (10, 42).
                default: return new PointF((float)u, (float)(i.Hoogte - v));
            }
        }

        /// <summary>Een weergavepunt terug naar PDF-ruimte.</summary>
        internal void NaarPdf(int pagina, PointF p, out double x, out double y)
        {
            var i = Info(pagina);
            x = p.X; y = p.Y;
            // For an unknown page the point comes back unchanged.
            if (i == null) return;
            double u, v;
            switch (i.Draaiing)
            {
                // Each case here must stay the exact inverse of the matching case in NaarWeergave.
                // VakNaarPdf and DeltaNaarPdf rely on that round trip.
                case 90: u = p.Y; v = p.X; break;
                case 180: u = i.Breedte - p.X; v = p.Y; break;
                case 270: u = i.Breedte - p.Y; v = i.Hoogte - p.X; break;
                default: u = p.X; v = i.Hoogte - p.Y; break;
            }
            x = u + i.X0; y = v + i.Y0;
        }

        internal RectangleF VakNaarWeergave(int pagina, double links, double onder, double rechts, double boven)
        {
            PointF a = NaarWeergave(pagina, links, onder), b = NaarWeergave(pagina, rechts, boven);
            // A corner pair can swap under the flip or rotation, so min/max rebuilds a proper
            // rectangle.
            return RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }

        internal void VakNaarPdf(int pagina, RectangleF vak, out double links, out double onder, out double rechts, out double boven)
        {
            double x1, y1, x2, y2;
            NaarPdf(pagina, new PointF(vak.Left, vak.Top), out x1, out y1);
            NaarPdf(pagina, new PointF(vak.Right, vak.Bottom), out x2, out y2);
            links = Math.Min(x1, x2); rechts = Math.Max(x1, x2); onder = Math.Min(y1, y2); boven = Math.Max(y1, y2);
        }

        // ------------------------------------------------------------------
        // Renderen (PDFium, via 015).

        /// <summary>De pagina in beeld (weergavenummer) als plaatje op dpi; de aanroeper bewaart en ruimt het op.</summary>
        public Image RenderPagina(int weergave, int dpi)
        {
            if (!IsOpen) return null;
            int doc = NaarDocument(weergave);
            try
            {
                byte[] bron; int nr;
                if (doc == 0) { if (!OmslagBron(weergave, out bron, out nr)) return null; }
                else { bron = VoorbeeldActief ? (_voorbeeld ?? _t.Data) : _t.Data; nr = doc; }
                return TalbeNia.PdfiumRenderer.RenderPage(bron, nr, dpi);
            }
            catch (Exception ex) { Ui2Log.Fout("renderen pagina " + weergave, ex); return null; }
        }

        /// <summary>Een pagina van een bestand op schijf renderen (afdrukken, afdrukvoorbeeld); geeft ook het aantal pagina's.</summary>
        public Image RenderBestandsPagina(string pad, int pagina, int dpi, out int aantal)
        {
            aantal = 0;
            try
            {
                byte[] data = File.ReadAllBytes(pad);
                var d = TalbeNia.PdfDocument.Load(data);
                // aantal is set before the range check, so the caller gets the count even when the
                // page is out of range. On any error it stays 0.
                aantal = d.PageCount;
                if (pagina < 1 || pagina > aantal) return null;
                return TalbeNia.PdfiumRenderer.RenderPage(data, pagina, dpi);
            }
            catch (Exception ex) { Ui2Log.Fout("renderen " + pad, ex); return null; }
        }

        // ------------------------------------------------------------------
        // De paginastrook: draaien, verplaatsen, verwijderen, invoegen, nummeren.

        public void RoteerPagina(int pagina, int graden)
        {
            if (Info(pagina) == null) return;
            // Success only if both library calls return 1. Example: (270 + 90) % 360 = 0.
            Wijzig("Pagina draaien", pagina, dpl => dpl.SelectPage(pagina) == 1 && dpl.RotatePage((dpl.PageRotation() + graden) % 360) == 1);
        }

        public void RoteerBestand(int graden)
        {
            if (!IsOpen) return;
            int n = PaginaAantal;
            Wijzig("Bestand draaien", HuidigePagina, dpl =>
            {
                for (int p = 1; p <= n; p++)
                {
                    dpl.SelectPage(p);
                    // Return values are not checked here; this lambda always reports success.
                    dpl.RotatePage((dpl.PageRotation() + graden) % 360);
                }
                return true;
            });
        }

        /// <summary>Pagina van naar plek naar (beide vanaf 1); de objecten verhuizen mee.</summary>
        public void VerplaatsPagina(int van, int naar)
        {
            int n = PaginaAantal;
            if (van < 1 || van > n || naar < 1 || naar > n || van == naar) return;
            // Copies are taken before Wijzig because HernummerObjecten clears the live collections
            // and refills them from these. If Wijzig fails, nothing is renumbered.
            var oud = KopieOverlays(_t.Overlays);
            var oudG = new Dictionary<int, OverlayCanvas.History>(_t.Geschiedenis);
            if (!Wijzig("Pagina verplaatsen", van, dpl => dpl.SelectPage(van) == 1 && dpl.MovePage(naar) == 1)) return;
            // volgorde[i] is the old page that ends up at i+1. Example: with n=4, van=1 and
            // naar=3, the list is [2,3,1,4].
            var volgorde = Enumerable.Range(1, n).ToList();
            volgorde.RemoveAt(van - 1);
            volgorde.Insert(naar - 1, van);
            HernummerObjecten(volgorde, oud, oudG);
            bool huidig = _t.Pagina == van;
            if (huidig) _t.Pagina = naar;
            MeldDocument();
            MeldPagina();
        }

        public void VerwijderPagina(int pagina)
        {
            int n = PaginaAantal;
            // The last remaining page can never be deleted.
            if (pagina < 1 || pagina > n || n <= 1) return;
            var oud = KopieOverlays(_t.Overlays);
            var oudG = new Dictionary<int, OverlayCanvas.History>(_t.Geschiedenis);
            if (!Wijzig("Pagina verwijderen", pagina, dpl => dpl.DeletePages(pagina, 1) >= 1)) return;
            var volgorde = Enumerable.Range(1, n).Where(p => p != pagina).ToList();
            HernummerObjecten(volgorde, oud, oudG);
            // Pages after the deleted one move down one place. The clamp covers deleting the
            // current last page. Example: with n=3, current page 3 and page 3 deleted, it stays 3
            // here and is clamped to 2.
            if (_t.Pagina > pagina) _t.Pagina--;
            _t.Pagina = Math.Max(1, Math.Min(_t.Pagina, PaginaAantal));
            MeldDocument();
            MeldPagina();
        }

        /// <summary>Objecten en hun geschiedenis naar de nieuwe paginanummers; volgorde[i] is de oude pagina die nu i+1 is (0 = nieuw).</summary>
        private void HernummerObjecten(List<int> volgorde, Dictionary<int, List<PdfOverlayObject>> oud, Dictionary<int, OverlayCanvas.History> oudG)
        {
            // Both collections are rebuilt from scratch. Entries for pages not in volgorde (a
            // deleted page) are dropped.
            _t.Overlays.Clear();
            _t.Geschiedenis.Clear();
            for (int i = 0; i < volgorde.Count; i++)
            {
                int o = volgorde[i];
                if (o == 0) continue;
                List<PdfOverlayObject> l;
                if (oud.TryGetValue(o, out l))
                {
                    // Each object's PageNumber is kept equal to its new dictionary key.
                    foreach (var obj in l) obj.PageNumber = i + 1;
                    _t.Overlays[i + 1] = l;
                }
                OverlayCanvas.History h;
                if (oudG.TryGetValue(o, out h)) _t.Geschiedenis[i + 1] = h;
            }
        }

        /// <summary>Het aantal pagina's in een ander bestand (0 als het niet te lezen is).</summary>
        public int PaginasIn(string pad)
        {
            // Any failure, including an unreadable file, yields 0.
            try { return TalbeNia.PdfDocument.LoadFile(pad).PageCount; }
            catch (Exception) { return 0; }
        }

        /// <summary>Pagina's van een ander bestand invoegen na positie (0 = vooraan); bereik zoals "1-3,5" of null voor alles.</summary>
        public bool VoegBestandIn(string pad, int positie, string bereik)
        {
            if (!IsOpen || string.IsNullOrEmpty(pad) || !File.Exists(pad)) return false;
            int n = PaginaAantal;
            positie = Math.Max(0, Math.Min(positie, n));
            int ingevoegd = 0;
            var oud = KopieOverlays(_t.Overlays);
            var oudG = new Dictionary<int, OverlayCanvas.History>(_t.Geschiedenis);
            bool ok = Wijzig("Pagina's invoegen", positie + 1, dpl =>
            {
                int hoofd = dpl.SelectedDocument();
                if (dpl.LoadFromFile(pad, "") != 1) return false;
                int bron = dpl.SelectedDocument();
                try
                {
                    if (!string.IsNullOrEmpty(bereik))
                    {
                        // Trimming the source to the range first makes erbij count only the chosen
                        // pages.
                        if (dpl.ExtractPageRanges(bereik) != 1) return false;
                    }
                    int erbij = dpl.PageCount();
                    if (erbij < 1) return false;
                    // The main document must be selected again before merging; the source is
                    // merged into it.
                    dpl.SelectDocument(hoofd);
                    if (dpl.MergeDocument(bron) != 1) return false;
                    // Samengevoegd komen ze achteraan; daarna naar hun plek.
                    for (int i = 0; i < erbij; i++)
                    {
                        dpl.SelectPage(n + 1 + i);
                        dpl.MovePage(positie + 1 + i);
                    }
                    ingevoegd = erbij;
                    return true;
                }
                finally
                {
                    // This always runs, also on failure. It reselects the main document and drops
                    // the loaded source, so the main document is the selected one when Wijzig
                    // continues. Errors while removing are ignored.
                    dpl.SelectDocument(hoofd);
                    if (bron != hoofd) { try { dpl.RemoveDocument(bron); } catch (Exception) { } dpl.SelectDocument(hoofd); }
                }
            });
            if (!ok) return false;
            // Old pages up to positie, then one 0 per inserted page, then the rest. The example
            // above gives [1,0,0,2,3].
            var volgorde = new List<int>();
            for (int p = 1; p <= positie; p++) volgorde.Add(p);
            for (int i = 0; i < ingevoegd; i++) volgorde.Add(0);
            for (int p = positie + 1; p <= n; p++) volgorde.Add(p);
            HernummerObjecten(volgorde, oud, oudG);
            MeldDocument();
            return true;
        }

        /// <summary>
        /// Paginanummers op de pagina's zetten. sjabloon met # voor het nummer; font het standaardfont van de motor
        /// (0 Courier, 4 Helvetica, 8 Times-Roman, ...); horizontaal 0 links, 1 midden, 2 rechts; marges in millimeter.
        /// </summary>
        public bool VoegNummeringToe(int vanafPagina, int beginNummer, string sjabloon, int font, int grootte,
            bool boven, int horizontaal, int margeOnder, int margeZijkant)
        {
            if (!IsOpen) return false;
            int n = PaginaAantal;
            if (vanafPagina < 1 || vanafPagina > n) return false;
            if (string.IsNullOrEmpty(sjabloon) || !sjabloon.Contains("#")) sjabloon = "- # -";
            // Millimetres to points: 72/25.4 ≈ 2.835, so a 10 mm margin is about 28.35 pt.
            double mm = 72.0 / 25.4;
            return Wijzig("Paginanummers", vanafPagina, dpl =>
            {
                for (int p = vanafPagina; p <= n; p++)
                {
                    dpl.SelectPage(p);
                    dpl.NormalizePage(0);
                    dpl.SetOrigin(0);
                    dpl.SetMeasurementUnits(0);
                    int f = dpl.AddStandardFont(font);
                    // 0 means the font could not be added; the current font is then kept.
                    if (f != 0) dpl.SelectFont(f);
                    dpl.SetTextSize(Math.Max(4, grootte));
                    dpl.SetTextColor(0, 0, 0);
                    // Every # is replaced. Example: with vanafPagina 3 and beginNummer 1, page 3
                    // gets 1 and page 5 gets 3.
                    string tekst = sjabloon.Replace("#", (beginNummer + p - vanafPagina).ToString(CultureInfo.CurrentCulture));
                    double w = dpl.PageWidth(), h = dpl.PageHeight();
                    double tb = dpl.GetTextWidth(tekst);
                    double zij = margeZijkant * mm;
                    // 0 puts the text at the margin, 2 ends it at the right margin, and any other
                    // value centres it. Example: w=595, tb=20 centred gives x=287.5.
                    double x = horizontaal == 0 ? zij : horizontaal == 2 ? w - zij - tb : (w - tb) / 2;
                    // y is the baseline. At the top, margeOnder is also used, and the text size is
                    // subtracted so the text stays inside the page.
                    double y = boven ? h - margeOnder * mm - grootte : margeOnder * mm;
                    dpl.DrawText(x, y, tekst);
                }
                return true;
            });
        }
    }
}
