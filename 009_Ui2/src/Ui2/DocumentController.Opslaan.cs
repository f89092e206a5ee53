using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace PDFixer.Ui2
{
    // Opslaan, platte kopie, voorbeeld en afdrukbestand; PDF/A, beveiliging en de ondertekenstand.
    public sealed partial class DocumentController
    {
        /// <summary>Wachtwoorden en rechten voor het volgende opslaan (AES-256).</summary>
        public sealed class Beveiligingswens
        {
            public string Openwachtwoord;
            public string Rechtenwachtwoord;
            public int Rechten;
        }

        /// <summary>Wat de ontvanger van een beveiligd bestand mag.</summary>
        public sealed class Rechtenkeuze
        {
            public bool Afdrukken, Kopieren, Aantekenen, Bewerken, Formulieren, Ordenen, Toegankelijkheid;
        }

        /// <summary>Een handtekening die als beeld op een pagina is geplaatst.</summary>
        public sealed class GeplaatsteHandtekening
        {
            public string Naam;
            public string BeeldPad;
            public int Pagina;
            internal ImageOverlayObject Object;
        }

        /// <summary>De beveiliging voor het volgende opslaan; null = zonder (of met het bestaande openwachtwoord).</summary>
        public Beveiligingswens Beveiliging { get; set; }

        public bool PdfAGewenst { get; set; }
        public TalbeNia.PdfA.PdfABijlagen PdfABijlagen { get; set; }
        public TalbeNia.PdfA.PdfAResultaat PdfAResultaat { get; private set; }
        public TalbeNia.PdfA.PdfAOpslagUitkomst PdfAOpslag { get; private set; }

        /// <summary>De melding van de PDF/A-opslag is getoond; het volgende opslaan is weer gewoon.</summary>
        public void PdfAResultaatGemeld()
        {
            PdfAResultaat = null;
            PdfAGewenst = false;
            PdfABijlagen = TalbeNia.PdfA.PdfABijlagen.Behouden;
        }

        public List<string> PdfABijlageNamen()
        {
            var namen = new List<string>();
            MetDocument(_t.Data, dpl => { namen.AddRange(dpl.PdfABijlageNamen()); return false; });
            return namen;
        }

        public int Rechtenwaarde(Rechtenkeuze k)
        {
            return _dpl.EncodePermissions(k.Afdrukken ? 1 : 0, k.Kopieren ? 1 : 0, k.Bewerken ? 1 : 0, k.Aantekenen ? 1 : 0,
                k.Formulieren ? 1 : 0, k.Toegankelijkheid ? 1 : 0, k.Ordenen ? 1 : 0, k.Afdrukken ? 1 : 0);
        }

        // ------------------------------------------------------------------
        // Het eindresultaat: de werkversie met objecten, watermerk en (bij opslaan) briefpapier.

        /// <summary>De werkversie met alle objecten en het watermerk erin getekend.</summary>
        private byte[] Gebakken(byte[] data, bool briefpapier, bool proefstempel)
        {
            bool objecten = _t.Overlays.Any(kv => kv.Value.Count > 0 && (_t.Apart == null || kv.Value.Any(o => o != _t.Apart.Object)));
            byte[] uit = data;
            if (objecten || _t.Watermerk != null || proefstempel)
            {
                var wm = _t.Watermerk;
                uit = MetDocument(data, dpl => { TekenObjecten(dpl, wm, proefstempel); return true; });
                if (uit == null) return null;
            }
            if (briefpapier && BriefpapierBijOpslaan())
            {
                string reden;
                byte[] met = MetBriefpapier(uit, out reden);
                if (met != null) uit = met;
            }
            return uit;
        }

        private void TekenObjecten(PDFLibrary dpl, WatermerkInstelling wm, bool proefstempel)
        {
            var fonts = new Dictionary<string, int>();
            var namen = new List<string>();
            var ids = new List<int>();
            int n = dpl.PageCount();
            for (int p = 1; p <= n; p++)
            {
                List<PdfOverlayObject> objs;
                _t.Overlays.TryGetValue(p, out objs);
                var lijst = objs == null ? new List<PdfOverlayObject>() : objs.Where(o => _t.Apart == null || o != _t.Apart.Object).ToList();
                bool merk = wm != null && wm.GeldigVoor(p);
                if (lijst.Count == 0 && !merk && !proefstempel) continue;
                dpl.SelectPage(p);
                dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
                dpl.NormalizePage(3);
                double w = dpl.PageWidth(), h = dpl.PageHeight();
                // Achtergrondbeelden eerst, zodat ze onder de rest liggen; hun stroom gaat vóór de eigen inhoud (zoals briefpapier achter).
                int onder = 0;
                foreach (var obj in lijst.OrderBy(o => o is ImageOverlayObject && ((ImageOverlayObject)o).Achter ? 0 : 1))
                {
                    NieuweStroom(dpl);
                    try { obj.ApplyToPdf(dpl, w, h, fonts, namen, ids); }
                    catch (Exception ex) { Ui2Log.Fout("object tekenen", ex); }
                    if (obj is ImageOverlayObject && ((ImageOverlayObject)obj).Achter) dpl.MoveContentStream(dpl.ContentStreamCount(), ++onder);
                }
                if (merk) { NieuweStroom(dpl); TekenWatermerk(dpl, wm, w, h); }
                if (proefstempel) { NieuweStroom(dpl); TekenProefstempel(dpl, w, h); }
            }
        }

        private static void NieuweStroom(PDFLibrary dpl)
        {
            int csn = dpl.ContentStreamCount();
            if (csn != 0) csn = dpl.NewContentStream();
            dpl.SelectContentStream(csn);
            dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
        }

        private static void TekenWatermerk(PDFLibrary dpl, WatermerkInstelling wm, double w, double h)
        {
            // Het gekozen lettertype ingebed (met "Bold" in de naam het vette bestand); zonder keuze of bestand Helvetica.
            string bestand = string.IsNullOrEmpty(wm.Lettertype) ? null : TalbeNia.Zetwerk.InbedbaarFontBestand(wm.Lettertype + (wm.Vet ? " Bold" : ""));
            int f = bestand != null ? dpl.AddTrueTypeFontFromFile(bestand) : 0;
            if (f <= 0) f = dpl.AddStandardFont(wm.Vet ? 5 : 4);
            if (f != 0) dpl.SelectFont(f);
            // Zoals het voorbeeld (WatermerkTekenaar): 0,55 van de diagonaal bij schuin, anders 0,7 van de breedte.
            dpl.SetTextSize(40);
            double breed40 = dpl.GetTextWidth(wm.Tekst), gewenst = wm.Schuin ? Math.Sqrt(w * w + h * h) * 0.55 : w * 0.7;
            double korps = breed40 > 0 ? Math.Max(6, Math.Min(400, 40 * gewenst / breed40)) : 40;
            dpl.SetTextSize(korps);
            dpl.SetTextColor(wm.Kleur.R / 255.0, wm.Kleur.G / 255.0, wm.Kleur.B / 255.0);
            dpl.SetTransparency(Math.Max(0, Math.Min(95, wm.Transparantie)));
            double tb = dpl.GetTextWidth(wm.Tekst);
            if (wm.Schuin)
            {
                double hoek = Math.Atan2(h, w);
                double cx = w / 2 - Math.Cos(hoek) * tb / 2 + Math.Sin(hoek) * korps / 3;
                double cy = h / 2 + Math.Sin(hoek) * tb / 2 + Math.Cos(hoek) * korps / 3;
                dpl.DrawRotatedText(cx, cy, hoek * 180 / Math.PI, wm.Tekst);
            }
            else dpl.DrawText((w - tb) / 2, h / 2 + korps / 3, wm.Tekst);
            dpl.SetTransparency(0);
        }

        private static void TekenProefstempel(PDFLibrary dpl, double w, double h)
        {
            string tekst = "SelraVio - " + TekstFlyout.Vertaal("ui2_trial_stamp", "proefversie");
            int f = dpl.AddStandardFont(5);
            if (f != 0) dpl.SelectFont(f);
            dpl.SetTextSize(11);
            dpl.SetTextColor(0.8, 0.1, 0.1);
            dpl.DrawText((w - dpl.GetTextWidth(tekst)) / 2, 18, tekst);
        }

        /// <summary>Versleutelen volgens de wens, anders met het wachtwoord waarmee het bestand open ging.</summary>
        private byte[] Beveiligd(byte[] data)
        {
            if (!Versleutelt) return data;
            return MetDocument(data, Versleutel);
        }

        private bool Versleutelt { get { return Beveiliging != null || _t.Beveiligd != null; } }

        /// <summary>Het geselecteerde document in de motor versleutelt bij het bewaren: volgens de wens, anders zoals het bestand was.</summary>
        private bool Versleutel(PDFLibrary dpl)
        {
            var wens = Beveiliging ?? _t.Beveiligd;
            string open = wens.Openwachtwoord ?? "";
            string eigen = wens.Rechtenwachtwoord;
            if (string.IsNullOrEmpty(eigen)) eigen = Guid.NewGuid().ToString("N");
            return dpl.Encrypt(eigen, open, 4, wens.Rechten) == 1 || dpl.Encrypt(eigen, open, 3, wens.Rechten) == 1;
        }

        /// <summary>Of opslaan de digitale handtekening laat staan: alleen velden ingevuld, als toevoeging achteraan.</summary>
        public bool OpslaanBehoudtHandtekening
        {
            get
            {
                return IsOpen && _t.Ondertekend && _t.AlleenVelden && _t.VeldWijzigingen.Count > 0
                    && _t.DocTerug.All(s => s.Wat == VeldInvullen) && !_t.Overlays.Values.Any(l => l.Count > 0)
                    && _t.Watermerk == null && Beveiliging == null && !PdfAGewenst
                    && !string.IsNullOrEmpty(_t.Pad) && File.Exists(_t.Pad);
            }
        }

        /// <summary>Opslaan naar pad, met alles erin. Daarna is pad het bestand van dit document.</summary>
        public bool SchrijfNaar(string pad)
        {
            if (!IsOpen || string.IsNullOrEmpty(pad)) return false;
            PdfAOpslag = null;
            try
            {
                byte[] uit;
                if (OpslaanBehoudtHandtekening)
                {
                    string reden;
                    uit = TalbeNia.PDFLibrary.VeldenIncrementeel(File.ReadAllBytes(_t.Pad), _t.Wachtwoord ?? "", _t.VeldWijzigingen, out reden);
                    if (uit == null) { Ui2Log.Schrijf("velden als toevoeging niet gelukt: " + reden); return false; }
                    File.WriteAllBytes(pad, uit);
                    _t.Pad = pad;
                    _t.Gewijzigd = false;
                    _t.VeldWijzigingen.Clear();
                    MeldDocument();
                    return true;
                }

                byte[] gebakken = Gebakken(_t.Data, true, false);
                if (gebakken == null) return false;
                byte[] werk = gebakken;
                if (PdfAGewenst)
                {
                    TalbeNia.PdfA.PdfAResultaat res = null;
                    var bijlagen = PdfABijlagen;
                    werk = MetDocument(gebakken, dpl =>
                    {
                        dpl.PdfABijlagenBeleid = bijlagen;
                        res = dpl.MakePdfA(bijlagen == TalbeNia.PdfA.PdfABijlagen.Behouden && dpl.PdfABijlageNamen().Count > 0 ? 3 : 2, "B");
                        return res != null && res.Gelukt;
                    });
                    PdfAResultaat = res;
                    if (werk == null) return false;
                }
                // Via de motor naar het doel, zodat de PDF/A-bewaking van 015 meekijkt; de motor
                // versleutelt bij dat bewaren (een versleuteld bestand laadt hij zonder wachtwoord niet).
                int id = Laad(werk);
                if (id == 0) return false;
                try
                {
                    if (Versleutelt && !Versleutel(_dpl)) return false;
                    string tijdelijk = pad + ".tmp";
                    _dpl.OutputPdf20Brotli = Settings.Get("Opslaan", "Pdf20Brotli", "0") == "1";   // InstellingenFlyout; alleen voor dit bestand
                    if (_dpl.SaveToFile(tijdelijk) != 1) { if (Versleutelt) return false; File.WriteAllBytes(tijdelijk, werk); }
                    PdfAOpslag = _dpl.LastPdfAOpslag;
                    if (File.Exists(pad)) File.Delete(pad);
                    File.Move(tijdelijk, pad);
                }
                finally { _dpl.OutputPdf20Brotli = false; Verwijder(id); }

                // De objecten zitten nu in het bestand: de werkversie wordt wat er staat (terug te draaien).
                if (!ReferenceEquals(gebakken, _t.Data))
                {
                    _t.DocTerug.Add(new DocStap { Data = _t.Data, Overlays = KopieOverlays(_t.Overlays), Wat = "Opslaan", Pagina = HuidigePagina });
                    _t.DocVooruit.Clear();
                    _t.Terug.Add(new Stap { Document = true, Wat = "Opslaan", Pagina = HuidigePagina });
                    _t.Vooruit.Clear();
                    var bewaard = _t.Apart != null ? _t.Apart.Object : null;
                    foreach (var l in _t.Overlays.Values) l.RemoveAll(o => o != bewaard);
                    _t.Watermerk = null;
                    if (BriefpapierBijOpslaan() && _t.BriefpapierSet == null) { _t.BriefpapierSet = GekozenSet(); _t.BriefpapierStap = _t.DocTerug.Count - 1; }
                    _t.Data = gebakken;
                    LaatCachesLos(_t);
                    VulPaginaInfo(_t);
                }
                _t.Pad = pad;
                if (Beveiliging != null) { _t.Wachtwoord = string.IsNullOrEmpty(Beveiliging.Openwachtwoord) ? null : Beveiliging.Openwachtwoord; _t.Beveiligd = Beveiliging; }
                _t.Gewijzigd = false;
                _t.Ondertekend = false;
                _t.AlleenVelden = true;
                _t.VeldWijzigingen.Clear();
                Beveiliging = null;
                if (PdfAResultaat == null) PdfAGewenst = false;
                MeldDocument();
                return true;
            }
            catch (Exception ex) { Ui2Log.Fout("opslaan " + pad, ex); return false; }
        }

        /// <summary>Een kopie waarin de formuliervelden als vaste tekst staan. Geeft het aantal platgemaakte velden, -1 bij een fout.</summary>
        public int SchrijfPlatteKopie(string pad)
        {
            if (!IsOpen) return -1;
            try
            {
                byte[] gebakken = Gebakken(_t.Data, true, false);
                if (gebakken == null) return -1;
                int aantal = -1;
                byte[] plat = MetDocument(gebakken, dpl => { aantal = dpl.MaakVeldenPlat(); return aantal >= 0; });
                if (plat == null) return -1;
                plat = Beveiligd(plat);
                if (plat == null) return -1;
                File.WriteAllBytes(pad, plat);
                return aantal;
            }
            catch (Exception ex) { Ui2Log.Fout("platte kopie", ex); return -1; }
        }

        /// <summary>Het eindresultaat als tijdelijk bestand, zoals het bij opslaan zou worden (met proefstempel zonder licentie).</summary>
        public string MaakVoorbeeldKopie()
        {
            if (!IsOpen) return null;
            try
            {
                bool stempel = HeeftOngebakkenWerk && !LicentiePoort.MagOpslaanStil();
                byte[] data = Gebakken(_t.Data, true, stempel);
                if (data == null) return null;
                string pad = Path.Combine(_temp, (BestandsNaam.Length > 0 ? BestandsNaam : "PDFixer") + " - " + TekstFlyout.Vertaal("ui2_preview_suffix", "voorbeeld") + ".pdf");
                File.WriteAllBytes(pad, data);
                return pad;
            }
            catch (Exception ex) { Ui2Log.Fout("voorbeeldkopie", ex); return null; }
        }

        /// <summary>Een tijdelijk bestand om af te drukken: alles erin, zonder wachtwoord.</summary>
        public string AfdrukBestand()
        {
            if (!IsOpen) return null;
            try
            {
                byte[] data = Gebakken(_t.Data, true, false);
                if (data == null) return null;
                string pad = TijdelijkBestand("afdruk");
                File.WriteAllBytes(pad, data);
                return pad;
            }
            catch (Exception ex) { Ui2Log.Fout("afdrukbestand", ex); return null; }
        }

        // ------------------------------------------------------------------
        // Ondertekenstand.

        public bool DocumentOndertekend { get { return IsOpen && _t.Ondertekend; } }

        /// <summary>De gebruiker heeft bevestigd dat bewerken de handtekening mag verbreken.</summary>
        public bool OndertekendBevestigd
        {
            get { return _t.OndertekendBevestigd; }
            set { _t.OndertekendBevestigd = value; }
        }

        /// <summary>0 geen XFA, 1 XFA met gewone velden erbij, 2 alleen XFA.</summary>
        public int XfaSoort() { return IsOpen ? _t.Xfa : 0; }

        /// <summary>De handtekeningen die als beeld op de pagina's staan.</summary>
        public List<GeplaatsteHandtekening> GeplaatsteHandtekeningen()
        {
            var l = new List<GeplaatsteHandtekening>();
            if (!IsOpen) return l;
            foreach (var kv in _t.Overlays.OrderBy(k => k.Key))
                foreach (var o in kv.Value.OfType<ImageOverlayObject>())
                    if (IsHandtekening(o))
                        l.Add(new GeplaatsteHandtekening { Naam = Path.GetFileNameWithoutExtension(o.FilePath ?? ""), BeeldPad = o.PdfPad, Pagina = kv.Key, Object = o });
            if (_t.Apart != null && !l.Any(h => h.Object == _t.Apart.Object)) l.Insert(0, _t.Apart);
            return l;
        }

        /// <summary>Een beeld uit de handtekeningenmap (geen stempel).</summary>
        private static bool IsHandtekening(ImageOverlayObject o)
        {
            if (o == null || !string.IsNullOrEmpty(o.StampId) || string.IsNullOrEmpty(o.FilePath)) return false;
            string map = (Path.GetDirectoryName(o.FilePath) ?? "").ToLowerInvariant();
            return map.Contains("signature") || map.Contains("handtekening") || map.Contains("signtool");
        }

        /// <summary>De handtekening niet in de pagina tekenen: ze wordt een zichtbaar ondertekeningsveld op dezelfde plek.</summary>
        public void HoudHandtekeningApart(GeplaatsteHandtekening hs)
        {
            if (hs == null || hs.Object == null) return;
            _t.Apart = hs;
            _t.AparteRect = null;
            var i = Info(hs.Pagina);
            if (i == null) return;
            SizeF maat = PaginaMaat(hs.Pagina);
            var nb = hs.Object.NormalizedBounds;
            var vak = new RectangleF(nb.X * maat.Width, nb.Y * maat.Height, nb.Width * maat.Width, nb.Height * maat.Height);
            double l, o, r, b;
            VakNaarPdf(hs.Pagina, vak, out l, out o, out r, out b);
            if (r - l >= 4 && b - o >= 4) _t.AparteRect = new[] { l, o, r - l, b - o };
        }

        /// <summary>De plek van de aparte handtekening in PDF-punten (x, y, breedte, hoogte), of null.</summary>
        public double[] AparteRectPt { get { return _t.Apart != null ? _t.AparteRect : null; } }

        public void ZetHandtekeningTerug() { _t.Apart = null; _t.AparteRect = null; }

        /// <summary>Na het ondertekenen: de handtekening staat in het veld, het beeld hoeft niet meer.</summary>
        public void VergeetHandtekeningApart()
        {
            if (_t.Apart != null)
                foreach (var l in _t.Overlays.Values) l.Remove(_t.Apart.Object);
            _t.Apart = null; _t.AparteRect = null;
        }
    }
}
