using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using RensaRio;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace PDFixer.Ui2
{
    // Briefpapier (de sets van 019), het voorbeeld met omslagpagina's, het watermerk en tekstherkenning.
    public sealed partial class DocumentController
    {
        private byte[] _voorbeeld;                      // de werkversie met briefpapier, voor in beeld
        /// <summary>
        /// Each entry holds the cover file's bytes and a 1-based page number, and all pages of one
        /// file share the same array. null means not loaded yet.
        /// </summary>
        private List<KeyValuePair<byte[], int>> _voor, _achter;   // omslagpagina's: bestand en paginanummer

        /// <summary>Na het werk van anderen met de gedeelde motor (setbeheer, demoset) de eigen instellingen terug.</summary>
        public void HerstelStand()
        {
            try { _dpl.SetOrigin(0); _dpl.SetMeasurementUnits(0); } catch (Exception) { }
        }

        public bool BriefpapierToegepast { get { return IsOpen && _t.BriefpapierSet != null; } }
        public string ToegepasteSet { get { return _t.BriefpapierSet ?? ""; } }

        /// <summary>De set die het briefpapierpaneel toont: de laatst gekozen, anders de eerste kiesbare.</summary>
        private static string GekozenSet()
        {
            try
            {
                string laatste = LetterheadStore.GetLastSet() ?? "";
                var namen = LetterheadStore.GetKiesbareSetNames();
                // If the last set is no longer selectable, the first one is used; the result is
                // empty when there is none or on any error.
                return namen.Contains(laatste) ? laatste : namen.FirstOrDefault() ?? "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Het briefpapier gaat mee bij opslaan (instelling Letterhead/ApplyOnSave), als het er nog niet in zit.</summary>
        private bool BriefpapierBijOpslaan()
        {
            return IsOpen && _t.BriefpapierSet == null && Settings.Get("Letterhead", "ApplyOnSave", "0") == "1" && GekozenSet().Length > 0;
        }

        /// <summary>Het voorbeeld van het briefpapier staat in beeld.</summary>
        public bool VoorbeeldActief
        {
            get { return IsOpen && _voorbeeld != null && _t.BriefpapierSet == null && Settings.Get("Letterhead", "ShowPreview", "0") == "1"; }
        }

        /// <summary>Wat in beeld staat, komt bij opslaan ook in het bestand.</summary>
        public bool VoorbeeldWordtBewaard { get { return VoorbeeldActief && BriefpapierBijOpslaan(); } }

        /// <summary>Het voorbeeld opnieuw opbouwen na een andere set of instelling.</summary>
        public void VernieuwBriefpapierVoorbeeld()
        {
            _voorbeeld = null;
            VergeetOmslagen();
            // The preview is only built when ApplyOnSave is also on, so what is shown matches what
            // saving writes. Covers are left out of these bytes and shown separately through _voor
            // and _achter.
            if (IsOpen && _t.BriefpapierSet == null && Settings.Get("Letterhead", "ShowPreview", "0") == "1"
                && Settings.Get("Letterhead", "ApplyOnSave", "0") == "1" && GekozenSet().Length > 0)
            {
                string reden;
                _voorbeeld = MetBriefpapier(_t.Data, out reden, false);
            }
            LaatCachesLos(_t);
            var h = DocumentGewijzigd; if (h != null) h(this, EventArgs.Empty);
        }

        public void VergeetOmslagen() { _voor = null; _achter = null; }

        public bool HeeftOmslagen { get { int v, a; OmslagAantallen(out v, out a); return v + a > 0 || (VoorbeeldActief && OmslagenInSet()); } }

        public bool OmslagenTonen
        {
            get { return _t.OmslagenTonen; }
            // The view index shifts when covers appear or vanish, so the shown cover is reset.
            set { _t.OmslagenTonen = value; _t.OmslagInBeeld = 0; VergeetOmslagen(); LaatCachesLos(_t); var h = DocumentGewijzigd; if (h != null) h(this, EventArgs.Empty); }
        }

        /// <summary>Er staat een omslagpagina (geen documentpagina) in beeld.</summary>
        public bool OmslagInBeeld { get { return IsOpen && _t.OmslagInBeeld > 0 && _t.OmslagInBeeld <= WeergaveAantal; } }

        private bool OmslagenInSet()
        {
            var set = SetOfNull(GekozenSet());
            return set != null && (set.HasFrontCover() || set.HasBackCover());
        }

        private static LetterheadSet SetOfNull(string naam)
        {
            if (string.IsNullOrEmpty(naam)) return null;
            try { return LetterheadStore.GetSet(naam); } catch (Exception) { return null; }
        }

        private void OmslagAantallen(out int voor, out int achter)
        {
            voor = achter = 0;
            // Covers count only while the preview is active and covers are shown; the lists are
            // loaded lazily on first need.
            if (!VoorbeeldActief || !_t.OmslagenTonen) return;
            if (_voor == null) LaadOmslagen();
            voor = _voor.Count; achter = _achter.Count;
        }

        /// <summary>
        /// weergave is a 1-based view index: v front pages, then n document pages, then a back
        /// pages. Example: v 2, n 5, a 1 maps view 8 to _achter[0]. Document pages return false.
        /// </summary>
        private bool OmslagBron(int weergave, out byte[] bron, out int nr)
        {
            bron = null; nr = 0;
            int v, a; OmslagAantallen(out v, out a);
            int n = PaginaAantal;
            KeyValuePair<byte[], int> kv;
            if (weergave >= 1 && weergave <= v) kv = _voor[weergave - 1];
            else if (weergave > v + n && weergave <= v + n + a) kv = _achter[weergave - v - n - 1];
            else return false;
            bron = kv.Key; nr = kv.Value;
            return bron != null;
        }

        private void LaadOmslagen()
        {
            _voor = new List<KeyValuePair<byte[], int>>();
            _achter = new List<KeyValuePair<byte[], int>>();
            var set = SetOfNull(GekozenSet());
            if (set == null) return;
            foreach (var bestand in OmslagBestanden(set, true)) VoegOmslagToe(_voor, bestand);
            foreach (var bestand in OmslagBestanden(set, false)) VoegOmslagToe(_achter, bestand);
        }

        private static void VoegOmslagToe(List<KeyValuePair<byte[], int>> lijst, string bestand)
        {
            try
            {
                byte[] d = File.ReadAllBytes(bestand);
                // If loading fails, the file is logged and adds no pages.
                int n = TalbeNia.PdfDocument.Load(d).PageCount;
                for (int p = 1; p <= n; p++) lijst.Add(new KeyValuePair<byte[], int>(d, p));
            }
            catch (Exception ex) { Ui2Log.Fout("omslag " + bestand, ex); }
        }

        private static List<string> OmslagBestanden(LetterheadSet set, bool voor)
        {
            var l = new List<string>();
            // Front covers come from Covers with Function 0 and Overlays with Soort 1; back covers
            // from Function 1 and Soort 2. Missing files are skipped.
            foreach (var c in set.Covers) if (c.Function == (voor ? 0 : 1) && File.Exists(c.File)) l.Add(c.File);
            foreach (var o in set.Overlays) if (o.Soort == (voor ? 1 : 2) && File.Exists(o.File)) l.Add(o.File);
            return l;
        }

        private byte[] MetBriefpapier(byte[] data, out string reden) { return MetBriefpapier(data, out reden, true); }

        /// <summary>De gekozen set op de werkversie: de vellen op hun pagina's (achter of voor de inhoud), met omslagen.</summary>
        private byte[] MetBriefpapier(byte[] data, out string reden, bool omslagen)
        {
            reden = null;
            string naam = GekozenSet();
            if (naam.Length == 0) { reden = "geenset"; return null; }
            var set = SetOfNull(naam);
            if (set == null) { reden = "setweg:" + naam; return null; }
            // This overwrites FrontBack on the loaded set: InFront "1" gives 0 (over the content),
            // anything else gives 1 (behind).
            set.FrontBack = Settings.Get("Letterhead", "InFront", "0") == "1" ? 0 : 1;   // de plaats die het paneel toont
            // Only sheets must exist on disk; missing cover files are skipped in OmslagBestanden
            // instead.
            foreach (var o in set.Overlays.Where(o => o.Soort == 0 && o.PageOpt != 0)) if (!File.Exists(o.File)) { reden = "ontbreekt:" + o.File; return null; }
            bool iets = false;
            string fout = null;
            byte[] uit = MetDocument(data, dpl => iets = LegBriefpapier(dpl, set, LetterheadDekking.Standaard, omslagen, out fout));
            // A reason from LegBriefpapier wins. Otherwise "fout" means something was placed but
            // no output came back, and "leeg" means nothing was placed.
            if (uit == null) reden = fout ?? (iets ? "fout" : "leeg");
            return uit;
        }

        /// <summary>De set op het gekozen document van dpl (ook het klassieke venster legt zo): elke papierlaag op de pagina's
        /// van zijn paginakeuze, achter de inhoud (set.FrontBack, niet bij dekking Voorgrond; bij Vermenigvuldigen met de inhoud
        /// doorzichtig erover) of ervoor, met de omslagen. Geeft of er iets op kwam; fout is "fout" zolang het niet af is.</summary>
        internal static bool LegBriefpapier(PDFLibrary dpl, LetterheadSet set, LetterheadDekking dekking, bool omslagen, out string fout)
        {
            // fout stays "fout" unless the method reaches its end.
            fout = "fout";
            var vellen = set.Overlays.Where(o => o.Soort == 0 && o.PageOpt != 0).ToList();
            var voor = omslagen ? OmslagBestanden(set, true) : new List<string>();
            var achter = omslagen ? OmslagBestanden(set, false) : new List<string>();
            // The sheet goes behind the content only when FrontBack is non-zero and the coverage
            // is not Voorgrond.
            bool achterInhoud = set.FrontBack != 0 && dekking != LetterheadDekking.Voorgrond;
            var doorzichtig = new HashSet<int>();
            bool iets = false;
            {
                int hoofd = dpl.SelectedDocument();
                int n = dpl.PageCount();
                foreach (var o in vellen)
                {
                    bool[] masker = ObneVio.Paginakeuze.Masker(o.PageOpt, o.PageRange, n);
                    var doelen = Enumerable.Range(1, n).Where(p => masker[p]).ToList();
                    if (doelen.Count == 0) continue;
                    // A sheet that cannot load stops the whole run with its file name as the
                    // reason.
                    if (dpl.LoadFromFile(o.File, "") != 1) { fout = "ontbreekt:" + o.File; return false; }
                    int bron = dpl.SelectedDocument();
                    dpl.SelectDocument(hoofd);
                    dpl.MergeDocument(bron);
                    dpl.RemoveDocument(bron);
                    dpl.SelectDocument(hoofd);
                    int vel = dpl.CapturePage(dpl.PageCount());
                    // Alleen de eerste pagina van het vel telt; eventuele volgende weer weg.
                    while (dpl.PageCount() > n) dpl.DeletePages(dpl.PageCount(), 1);
                    // A capture result of 0 skips this sheet; the extra pages are already removed.
                    if (vel == 0) continue;
                    dpl.MarkeerCaptureAlsBriefpapier(vel);
                    foreach (int p in doelen)
                    {
                        dpl.SelectPage(p);
                        // HashSet.Add returns true only the first time a page is seen, so the
                        // Multiply blend mode is set once per page even when several sheets hit
                        // it.
                        if (achterInhoud && dekking == LetterheadDekking.Vermenigvuldigen && doorzichtig.Add(p)) dpl.SetPageContentBlendMode("Multiply");
                        // The origin and units set here are restored by HerstelStand after others
                        // use the shared engine.
                        dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
                        dpl.NormalizePage(3);
                        NieuweStroom(dpl);
                        dpl.DrawCapturedPage(vel, 0, 0, dpl.PageWidth(), dpl.PageHeight());
                        if (achterInhoud)
                        {
                            int laatste = dpl.ContentStreamCount();
                            // Moving the newly drawn stream, the last one, to position 1 makes it
                            // paint first, so the sheet lies under the existing page content.
                            dpl.MoveContentStream(laatste, 1);
                            if (set.WitVlakWeg) { int weg; dpl.AnalyzePageCoverage(true, out weg); }
                        }
                        iets = true;
                    }
                }
                int ervoor = 0;
                // ervoor grows with each file, so front covers stay in set order at the start.
                // Example: files of 1 and 2 pages land on page 1 and then on pages 2 to 3.
                foreach (string b in voor) ervoor += VoegPaginasIn(dpl, hoofd, b, ervoor);
                foreach (string b in achter) VoegPaginasIn(dpl, hoofd, b, dpl.PageCount());
                // Covers alone also count as something placed.
                iets |= voor.Count + achter.Count > 0;
                fout = null;
                return iets;
            }
        }

        /// <summary>Alle pagina's van bestand invoegen na positie; geeft het aantal.</summary>
        private static int VoegPaginasIn(PDFLibrary dpl, int hoofd, string bestand, int positie)
        {
            int n = dpl.PageCount();
            // If loading fails, the main document is selected again and nothing is inserted.
            if (dpl.LoadFromFile(bestand, "") != 1) { dpl.SelectDocument(hoofd); return 0; }
            int bron = dpl.SelectedDocument();
            int erbij = dpl.PageCount();
            dpl.SelectDocument(hoofd);
            dpl.MergeDocument(bron);
            dpl.RemoveDocument(bron);
            dpl.SelectDocument(hoofd);
            // Merged pages arrive at n+1 to n+erbij and are moved one by one to positie+1+i, which
            // keeps their order. Example: positie 0, erbij 2 puts page n+1 at 1 and then page n+2
            // at 2.
            for (int i = 0; i < erbij; i++) { dpl.SelectPage(n + 1 + i); dpl.MovePage(positie + 1 + i); }
            return erbij;
        }

        /// <summary>Het gekozen briefpapier nu in het document zetten (terug te draaien).</summary>
        public bool PasBriefpapierNuToe(out string reden)
        {
            reden = null;
            if (!IsOpen) { reden = "fout"; return false; }
            byte[] nieuw = MetBriefpapier(_t.Data, out reden);
            if (nieuw == null) return false;
            string set = GekozenSet();
            _t.AlleenVelden = false;
            // Overlays and history are copied before ZetData so HernummerObjecten can remap them
            // from the old page numbers.
            var oud = KopieOverlays(_t.Overlays);
            var oudG = new Dictionary<int, OverlayCanvas.History>(_t.Geschiedenis);
            int n = PaginaAantal;
            ZetData(nieuw, "Briefpapier", HuidigePagina, true);
            // Omslagen vooraan schuiven de pagina's op.
            int voor = 0;
            var s = SetOfNull(set);
            if (s != null) foreach (string b in OmslagBestanden(s, true)) voor += PaginasIn(b);
            if (voor > 0)
            {
                // For each new page, this lists the old page it came from, with 0 for a cover
                // page. Example: voor 2, n 3 gives [0,0,1,2,3].
                var volgorde = Enumerable.Repeat(0, voor).Concat(Enumerable.Range(1, n)).ToList();
                HernummerObjecten(volgorde, oud, oudG);
                // The same document page stays in view after the covers are put in front.
                _t.Pagina += voor;
            }
            _t.BriefpapierSet = set;
            // This records the last undo index so BewerkingenNaBriefpapier can count the entries
            // that came after it.
            _t.BriefpapierStap = _t.DocTerug.Count - 1;
            _voorbeeld = null;
            VergeetOmslagen();
            MeldDocument();
            return true;
        }

        /// <summary>Hoeveel documentbewerkingen na het briefpapier kwamen; -1 als het niet meer los terug te draaien is.</summary>
        public int BewerkingenNaBriefpapier()
        {
            // -1 when the recorded index is no longer inside the undo list.
            if (!BriefpapierToegepast || _t.BriefpapierStap < 0 || _t.BriefpapierStap >= _t.DocTerug.Count) return -1;
            return _t.DocTerug.Count - 1 - _t.BriefpapierStap;
        }

        /// <summary>Terug naar de versie van vóór het briefpapier; geplaatste objecten blijven staan.</summary>
        public bool ZetTerugVoorBriefpapier()
        {
            if (BewerkingenNaBriefpapier() < 0) return false;
            var voor = _t.DocTerug[_t.BriefpapierStap];
            // Omslagen vooraan schoven de pagina's op; die verschuiving gaat terug.
            int omslag = 0;
            // The cover count needs the set name, so it must be read before BriefpapierSet is
            // cleared below.
            var s = SetOfNull(_t.BriefpapierSet);
            if (s != null) foreach (string b in OmslagBestanden(s, true)) omslag += PaginasIn(b);
            var oud = KopieOverlays(_t.Overlays);
            var oudG = new Dictionary<int, OverlayCanvas.History>(_t.Geschiedenis);
            _t.BriefpapierSet = null;
            var huidig = _t.Pagina;
            ZetData(voor.Data, "Briefpapier eraf", huidig, true);
            int n = PaginaAantal;
            // New page i maps to old page omslag+i. Example: omslag 2, n 3 gives [3,4,5].
            if (omslag > 0) HernummerObjecten(Enumerable.Range(omslag + 1, n).ToList(), oud, oudG);
            // Clamped to 1..n because the shown page may have been a cover page that no longer
            // exists.
            _t.Pagina = Math.Max(1, Math.Min(n, huidig - omslag));
            _t.BriefpapierStap = -1;
            VernieuwBriefpapierVoorbeeld();
            MeldDocument();
            return true;
        }

        // ------------------------------------------------------------------
        // Watermerk: per document, getekend door de canvas, ingebakken bij opslaan.

        internal WatermerkInstelling Watermerk { get { return IsOpen ? _t.Watermerk : null; } }

        internal void ZetWatermerk(WatermerkInstelling w)
        {
            if (!IsOpen) return;
            // Empty text removes the watermark. A copy is kept, so later changes to w do not
            // affect it.
            _t.Watermerk = w == null || string.IsNullOrEmpty(w.Tekst) ? null : w.Kopie();
            _t.Gewijzigd = true;
            var h = ObjectenGewijzigd; if (h != null) h(this, EventArgs.Empty);
        }

        // ------------------------------------------------------------------
        // Tekstherkenning: pagina's zonder tekstlaag krijgen onzichtbare tekst (Tesseract).

        public bool MaakDoorzoekbaar(Action<int, int> voortgang, out int paginas, out int woorden)
        {
            paginas = 0; woorden = 0;
            if (!IsOpen) return false;
            int n = PaginaAantal;
            var zonder = new List<int>();
            var data = _t.Data;
            MetDocument(data, dpl =>
            {
                for (int p = 1; p <= n; p++) { dpl.SelectPage(p); if (dpl.PaginaRegels().Count == 0) zonder.Add(p); }
                return false;
            });
            // When every page already has text, this returns true with zero counts.
            if (zonder.Count == 0) return true;
            const int dpi = 300;
            var herkend = new Dictionary<int, List<OcrWoord>>();
            int gedaan = 0;
            foreach (int p in zonder)
            {
                if (voortgang != null) voortgang(gedaan, zonder.Count);
                try { herkend[p] = Herken(data, p, dpi); }
                catch (Exception ex) { Ui2Log.Fout("tekstherkenning pagina " + p, ex); return false; }
                gedaan++;
            }
            if (voortgang != null) voortgang(gedaan, zonder.Count);
            int totaal = herkend.Values.Sum(l => l.Count);
            if (totaal == 0) return true;
            bool ok = false;
            // The shared engine is locked while the recognized words are written.
            lock (_dpl)
                ok = Wijzig("Tekst herkennen", zonder[0], dpl =>
                {
                    foreach (var kv in herkend)
                    {
                        if (kv.Value.Count == 0) continue;
                        dpl.SelectPage(kv.Key);
                        dpl.SetOrigin(1); dpl.SetMeasurementUnits(0);
                        dpl.NormalizePage(3);
                        NieuweStroom(dpl);
                        int f = dpl.AddStandardFont(4);
                        // If the font cannot be added, the currently selected font is used.
                        if (f != 0) dpl.SelectFont(f);
                        foreach (var w in kv.Value)
                        {
                            dpl.SetTextSize(w.Grootte);
                            dpl.DrawInvisibleText(w.X, w.Basislijn, w.Breedte, w.Tekst);
                        }
                    }
                    return true;
                });
            // Only pages that actually received words are counted.
            if (ok) { paginas = herkend.Count(kv => kv.Value.Count > 0); woorden = totaal; }
            return ok;
        }

        /// <summary>Eén pagina renderen en door Tesseract (<see cref="OcrLaag"/>) halen.</summary>
        private List<OcrWoord> Herken(byte[] data, int pagina, int dpi)
        {
            // There is one temporary image per page, deleted even when recognition throws; delete
            // errors are ignored.
            string beeld = Path.Combine(_temp, "ocr_" + pagina + ".png");
            using (var bmp = TalbeNia.PdfiumRenderer.RenderPage(data, pagina, dpi))
                bmp.Save(beeld, System.Drawing.Imaging.ImageFormat.Png);
            try { return OcrLaag.Herken(beeld, dpi); }
            finally { try { File.Delete(beeld); } catch (Exception) { } }
        }
    }
}
