using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using TalbeNia;
using TalbeNia.Bewerken;
using PDFLibrary = DebenuPDFLibraryDLL1611.PDFLibrary;

namespace PDFixer.Ui2
{
    // Tekst en objecten in de pagina zelf (via TalbeNia.Bewerken), zoeken, en de formuliervelden.
    public sealed partial class DocumentController
    {
        private const string VeldInvullen = "Veld invullen";

        /// <summary>Eén glyph, terug te vinden in een vers gelezen paginamodel.</summary>
        internal struct GlyphPlek { public double X, Y; public string Tekst; }

        public sealed class RegelTreffer
        {
            public string Tekst = "";
            public RectangleF WeergaveVak;
            public float Links, Rechts, Onder, Boven;   // PDF-ruimte
            public BlokTreffer Blok;                    // het blok waar de regel in staat
            internal int Pagina;
            internal double Korps;
            internal int Rgb;
            internal string Font = "";
            internal List<GlyphPlek> Glyphs = new List<GlyphPlek>();
            /// <summary>
            /// Invariant: one rectangle per character of Tekst, inserted spaces included. Index i
            /// in Tekst is always Tekens[i]; WoordOp and ZoekTekst rely on this.
            /// </summary>
            internal List<RectangleF> Tekens = new List<RectangleF>();   // per teken van Tekst, in weergave
        }

        public sealed class BlokTreffer
        {
            public List<RegelTreffer> Regels = new List<RegelTreffer>();
            public string Tekst = "";
            public RectangleF WeergaveVak;
        }

        public sealed class WoordTreffer
        {
            public string Tekst = "";
            public RectangleF WeergaveVak;
            internal RegelTreffer Regel;
            internal List<GlyphPlek> Glyphs = new List<GlyphPlek>();
        }

        /// <summary>Iets in de pagina: 1 tekstblok, 2 vlak of lijn, 3 afbeelding.</summary>
        public sealed class ObjectTreffer
        {
            public int Soort;
            public string Tekst = "";
            public RectangleF WeergaveVak;
            internal int Pagina;
            internal BlokTreffer Blok;
            internal double[] Vak;       // PDF-ruimte: links, onder, rechts, boven
        }

        public sealed class VeldTreffer
        {
            public VeldInfo Info;
            public int Sleutel;
            public bool Invulbaar;
            public RectangleF WeergaveVak;
        }

        /// <summary>Waarom de laatste bewerking in de pagina niet kon ("ocr" bij een onzichtbare tekstlaag).</summary>
        public string LaatsteWeigering { get; private set; }

        // ------------------------------------------------------------------
        // Lezen: regels, blokken en woorden.

        private bool LeesModel(int pagina, out PdfDocument doc, out PaginaModel model)
        {
            doc = null; model = null;
            if (Info(pagina) == null) return false;
            try
            {
                doc = PdfDocument.Load(_t.Data);
                model = PaginaModel.Lees(doc, doc.Pages[pagina - 1]);
                return true;
            }
            catch (Exception ex) { Ui2Log.Fout("paginamodel " + pagina, ex); return false; }
        }

        public List<RegelTreffer> Tekstregels(int pagina)
        {
            if (!IsOpen || Info(pagina) == null) return new List<RegelTreffer>();
            List<RegelTreffer> l;
            if (_t.Regels.TryGetValue(pagina, out l)) return l;
            l = new List<RegelTreffer>();
            PdfDocument doc; PaginaModel model;
            if (LeesModel(pagina, out doc, out model))
            {
                var glyphs = model.Glyphs.Where(g => g.Zichtbaar && !g.Leeg && !string.IsNullOrEmpty(g.Tekst) && Math.Abs(g.Hoek) < 1).ToList();
                RegelTreffer r = null;
                Glyph vorige = null;
                // Rows are bucketed by Y in steps of 0.4 × korps (at least 1), top first, then
                // left to right. Example: korps 12 gives 4.8 pt buckets. The next test still
                // decides on the real distances.
                foreach (var g in glyphs.OrderByDescending(g => Math.Round(g.Y / Math.Max(1, g.Korps * 0.4))).ThenBy(g => g.X))
                {
                    double k = Math.Max(1, g.Korps);
                    // A new line starts on a vertical jump over 0.4 korps, a gap over 2.5 korps
                    // (another column), or a step back left over 0.2 korps. With korps 10 those
                    // are 4, 25 and 2 pt.
                    bool nieuw = vorige == null || Math.Abs(g.Y - vorige.Y) > k * 0.4 || g.X - vorige.EindX > k * 2.5 || g.X < vorige.X - k * 0.2;
                    if (nieuw) { r = new RegelTreffer { Pagina = pagina, Korps = g.Korps, Rgb = g.KleurRgb, Font = g.FontNaam ?? "" }; l.Add(r); }
                    else if (g.X - vorige.EindX > k * 0.2 && g.Tekst != " " && vorige.Tekst != " ")
                    {
                        r.Tekst += " ";
                        // The inserted space gets a box spanning the gap, so Tekens stays aligned
                        // with Tekst.
                        r.Tekens.Add(VakNaarWeergave(pagina, vorige.EindX, g.Onder, g.X, g.Boven));
                    }
                    r.Tekst += g.Tekst;
                    var vak = VakNaarWeergave(pagina, g.Links, g.Onder, g.Rechts, g.Boven);
                    // A glyph carrying several characters repeats its box once per character, for
                    // the same alignment.
                    for (int i = 0; i < g.Tekst.Length; i++) r.Tekens.Add(vak);
                    r.Glyphs.Add(new GlyphPlek { X = g.X, Y = g.Y, Tekst = g.Tekst });
                    // The first glyph sets the bounds; otherwise the default 0 would take part in
                    // min and max.
                    r.Links = r.Glyphs.Count == 1 ? (float)g.Links : Math.Min(r.Links, (float)g.Links);
                    r.Rechts = r.Glyphs.Count == 1 ? (float)g.Rechts : Math.Max(r.Rechts, (float)g.Rechts);
                    r.Onder = r.Glyphs.Count == 1 ? (float)g.Onder : Math.Min(r.Onder, (float)g.Onder);
                    r.Boven = r.Glyphs.Count == 1 ? (float)g.Boven : Math.Max(r.Boven, (float)g.Boven);
                    vorige = g;
                }
                foreach (var rg in l) rg.WeergaveVak = VakNaarWeergave(pagina, rg.Links, rg.Onder, rg.Rechts, rg.Boven);
                l.RemoveAll(rg => rg.Tekst.Trim().Length == 0);
            }
            // The result is cached even when reading failed, so an empty list is returned for this
            // page until the cache is cleared.
            _t.Regels[pagina] = l;
            return l;
        }

        /// <summary>Regels die bij elkaar horen (zelfde korps, kleine tussenruimte, overlappend) als blokken.</summary>
        public List<BlokTreffer> Tekstblokken(int pagina)
        {
            List<BlokTreffer> blokken;
            if (_t.Blokken.TryGetValue(pagina, out blokken)) return blokken;
            blokken = new List<BlokTreffer>();
            foreach (var r in Tekstregels(pagina).OrderBy(x => x.WeergaveVak.Top).ThenBy(x => x.WeergaveVak.Left))
            {
                BlokTreffer bij = null;
                foreach (var b in blokken)
                {
                    var laatste = b.Regels[b.Regels.Count - 1];
                    float h = Math.Max(1f, laatste.WeergaveVak.Height);
                    bool onder = r.WeergaveVak.Top - laatste.WeergaveVak.Bottom < h * 0.9f && r.WeergaveVak.Top >= laatste.WeergaveVak.Top;
                    bool overlap = r.WeergaveVak.Left < b.WeergaveVak.Right && r.WeergaveVak.Right > b.WeergaveVak.Left;
                    if (onder && overlap && Math.Abs(r.Korps - laatste.Korps) < 1.5) { bij = b; break; }
                }
                if (bij == null) { bij = new BlokTreffer { WeergaveVak = r.WeergaveVak }; blokken.Add(bij); }
                else bij.WeergaveVak = RectangleF.Union(bij.WeergaveVak, r.WeergaveVak);
                bij.Regels.Add(r);
                r.Blok = bij;
            }
            if (IsOpen) _t.Blokken[pagina] = blokken;
            // Tekst is filled after grouping; the cached blocks are the same objects, so they get
            // it too.
            foreach (var b in blokken) b.Tekst = string.Join(Environment.NewLine, b.Regels.Select(x => x.Tekst));
            return blokken;
        }

        public BlokTreffer BlokOp(int pagina, PointF punt)
        {
            return Tekstblokken(pagina).FirstOrDefault(b => RectangleF.Inflate(b.WeergaveVak, 2f, 2f).Contains(punt));
        }

        public RegelTreffer RegelOp(int pagina, PointF punt)
        {
            return Tekstregels(pagina).FirstOrDefault(r => RectangleF.Inflate(r.WeergaveVak, 1f, 2f).Contains(punt));
        }

        public WoordTreffer WoordOp(int pagina, PointF punt)
        {
            var r = RegelOp(pagina, punt);
            if (r == null) return null;
            int begin = 0;
            // The loop runs one past the end so the last word is handled without a trailing space.
            for (int i = 0; i <= r.Tekst.Length; i++)
            {
                if (i < r.Tekst.Length && r.Tekst[i] != ' ') continue;
                if (i > begin)
                {
                    var vak = r.Tekens.Skip(begin).Take(i - begin).Aggregate(RectangleF.Union);
                    if (RectangleF.Inflate(vak, 1f, 2f).Contains(punt))
                    {
                        var w = new WoordTreffer { Tekst = r.Tekst.Substring(begin, i - begin), WeergaveVak = vak, Regel = r };
                        w.Glyphs = GlyphsIn(r, vak);
                        return w;
                    }
                }
                begin = i + 1;
            }
            return null;
        }

        private List<GlyphPlek> GlyphsIn(RegelTreffer r, RectangleF vak)
        {
            var l = new List<GlyphPlek>();
            foreach (var g in r.Glyphs)
                if (vak.Contains(NaarWeergave(r.Pagina, g.X + 0.1, g.Y + 0.1)) || RectangleF.Inflate(vak, 0.5f, 0.5f).Contains(NaarWeergave(r.Pagina, g.X, g.Y))) l.Add(g);
            return l;
        }

        /// <summary>Het vak van de alinea (het tekstblok) op dit punt, of leeg.</summary>
        public RectangleF AlineaVakOp(int pagina, PointF punt)
        {
            var b = BlokOp(pagina, punt);
            return b != null ? b.WeergaveVak : RectangleF.Empty;
        }

        public WoordAttributen LeesWoordAttributen(WoordTreffer w)
        {
            var a = new WoordAttributen();
            if (w == null || w.Regel == null) return a;
            a.Korps = (float)Math.Max(1, w.Regel.Korps);
            // Rgb is packed 0xRRGGBB. Example: 0x336699 gives 51, 102, 153.
            a.R = (w.Regel.Rgb >> 16) & 255; a.G = (w.Regel.Rgb >> 8) & 255; a.B = w.Regel.Rgb & 255;
            string f = w.Regel.Font ?? "";
            int plus = f.IndexOf('+');
            // The subset prefix up to '+' is removed, unless '+' is the last character.
            if (plus >= 0 && plus < f.Length - 1) f = f.Substring(plus + 1);
            a.Vet = f.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0;
            a.Schuin = f.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0 || f.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0;
            int streep = f.IndexOfAny(new[] { '-', ',' });
            // The family is the part before the first '-' or ','. Example: "Arial-BoldItalic"
            // gives "Arial". A name starting with '-' is kept whole.
            a.Familie = streep > 0 ? f.Substring(0, streep) : f;
            return a;
        }

        /// <summary>Alle plekken waar de term staat.</summary>
        internal List<ZoekTreffer> ZoekTekst(string term)
        {
            var l = new List<ZoekTreffer>();
            if (!IsOpen || string.IsNullOrEmpty(term)) return l;
            for (int p = 1; p <= PaginaAantal; p++)
                foreach (var r in Tekstregels(p))
                {
                    int i = 0;
                    while ((i = r.Tekst.IndexOf(term, i, StringComparison.CurrentCultureIgnoreCase)) >= 0)
                    {
                        var vak = r.Tekens.Skip(i).Take(term.Length).Aggregate(RectangleF.Union);
                        l.Add(new ZoekTreffer { Pagina = p, Vak = vak });
                        // Matches do not overlap and never span two lines; each box comes from the
                        // same indices in Tekens.
                        i += term.Length;
                    }
                }
            return l;
        }

        // ------------------------------------------------------------------
        // Bewerken in de pagina.

        private static List<Glyph> Zoek(PaginaModel m, IEnumerable<GlyphPlek> plekken)
        {
            var l = new List<Glyph>();
            foreach (var p in plekken)
            {
                // Glyphs are found again by origin within 0.05 pt and equal text. A glyph already
                // taken is skipped, so two glyphs at one spot map to two different ones. Places
                // not found are left out, so the result can be shorter.
                var g = m.Glyphs.FirstOrDefault(x => Math.Abs(x.X - p.X) < 0.05 && Math.Abs(x.Y - p.Y) < 0.05 && x.Tekst == p.Tekst && !l.Contains(x));
                if (g != null) l.Add(g);
            }
            return l;
        }

        /// <summary>Een bewerking in het paginamodel, daarna de nieuwe versie als stap vastleggen.</summary>
        private bool BewerkPagina(int pagina, string wat, Func<Bewerking, bool> handeling, out string fout)
        {
            fout = "";
            LaatsteWeigering = null;
            PdfDocument doc; PaginaModel model;
            if (!LeesModel(pagina, out doc, out model)) { fout = "lezen"; return false; }
            try
            {
                var b = new Bewerking(doc, doc.Pages[pagina - 1], model);
                if (!handeling(b))
                {
                    // A refusal reports the first reason, or else the first warning. Nothing is
                    // saved in that case.
                    fout = b.Redenen.Count > 0 ? b.Redenen[0] : (b.Waarschuwingen.Count > 0 ? b.Waarschuwingen[0] : "");
                    LaatsteWeigering = fout;
                    return false;
                }
                b.PasToe();
                byte[] nieuw = doc.Save();
                // The page content changed, so the document is no longer changed in its fields
                // only.
                _t.AlleenVelden = false;
                ZetData(nieuw, wat, pagina, true);
                MeldDocument();
                return true;
            }
            catch (Exception ex) { Ui2Log.Fout(wat, ex); fout = ex.Message; LaatsteWeigering = fout; return false; }
        }

        /// <summary>Een verschuiving in weergavepunten naar PDF-ruimte.</summary>
        private void DeltaNaarPdf(int pagina, PointF d, out double dx, out double dy)
        {
            double x0, y0, x1, y1;
            // Converting two points and subtracting cancels the page offset and the y flip.
            // Example, unrotated: d=(10,5) gives dx=10, dy=-5.
            NaarPdf(pagina, PointF.Empty, out x0, out y0);
            NaarPdf(pagina, d, out x1, out y1);
            dx = x1 - x0; dy = y1 - y0;
        }

        /// <summary>Regels verschuiven (deltas in weergavepunten) of, met verwijderen, weghalen. vast = regels die niet mee konden.</summary>
        public bool VerschuifRegels(int pagina, List<RegelTreffer> regels, List<PointF> deltas, bool verwijderen, out int vast, out string fout)
        {
            int nietMee = 0;
            bool ok = BewerkPagina(pagina, verwijderen ? "Tekst verwijderen" : "Tekst verplaatsen", b =>
            {
                int gelukt = 0;
                for (int i = 0; i < regels.Count; i++)
                {
                    var gl = Zoek(b.Model, regels[i].Glyphs);
                    if (gl.Count == 0) { nietMee++; continue; }
                    bool g;
                    if (verwijderen) g = b.HaalWeg(gl);
                    else
                    {
                        double dx, dy;
                        // A missing delta means no shift.
                        DeltaNaarPdf(pagina, deltas != null && i < deltas.Count ? deltas[i] : PointF.Empty, out dx, out dy);
                        g = b.Verplaats(gl, dx, dy);
                    }
                    if (g) gelukt++; else nietMee++;
                }
                // Succeeds when at least one line could be moved or removed. nietMee counts lines
                // not found or refused.
                return gelukt > 0;
            }, out fout);
            vast = nietMee;
            // Every line failed without a reason; "vast" is reported instead.
            if (!ok && nietMee == regels.Count && string.IsNullOrEmpty(fout)) fout = "vast";
            return ok;
        }

        /// <summary>Alles in het vak weghalen: soort 1 tekst, 2 vlakken en lijnen, anders beide.</summary>
        public bool VerwijderInVak(int pagina, RectangleF vak, int soort, out int aantal, out string fout)
        {
            int n = 0;
            double l, o, r, t;
            VakNaarPdf(pagina, vak, out l, out o, out r, out t);
            bool ok = BewerkPagina(pagina, "Verwijderen", b =>
            {
                if (soort != 2)
                {
                    // Only visible glyphs wholly inside the box, with 0.5 pt slack, are removed.
                    var gl = b.Model.Glyphs.Where(g => g.Zichtbaar && g.Links >= l - 0.5 && g.Rechts <= r + 0.5 && g.Onder >= o - 0.5 && g.Boven <= t + 0.5).ToList();
                    if (gl.Count > 0 && b.HaalWeg(gl)) n += gl.Count;
                }
                if (soort != 1)
                    foreach (var e in b.Model.Elementen.Where(e => e.Links >= l - 0.5 && e.Rechts <= r + 0.5 && e.Onder >= o - 0.5 && e.Boven <= t + 0.5).ToList())
                        if (b.HaalElementWeg(e)) n++;
                return n > 0;
            }, out fout);
            aantal = n;
            return ok;
        }

        public List<ObjectTreffer> ObjectenOp(int pagina, PointF punt)
        {
            var l = new List<ObjectTreffer>();
            var blok = BlokOp(pagina, punt);
            if (blok != null) l.Add(new ObjectTreffer { Soort = 1, Tekst = blok.Tekst, WeergaveVak = blok.WeergaveVak, Pagina = pagina, Blok = blok });
            PdfDocument doc; PaginaModel model;
            if (!LeesModel(pagina, out doc, out model)) return l;
            double x, y;
            NaarPdf(pagina, punt, out x, out y);
            foreach (var e in model.Elementen)
            {
                if (x < e.Links - 1 || x > e.Rechts + 1 || y < e.Onder - 1 || y > e.Boven + 1) continue;
                var ot = new ObjectTreffer { Soort = e.Soort == 3 ? 3 : 2, Pagina = pagina, Vak = new[] { e.Links, e.Onder, e.Rechts, e.Boven },
                    WeergaveVak = VakNaarWeergave(pagina, e.Links, e.Onder, e.Rechts, e.Boven) };
                // Paginagrote vlakken (achtergrond) niet aanbieden.
                var maat = PaginaMaat(pagina);
                // A shape covering at least 95% of the page in both directions is skipped.
                if (ot.Soort == 2 && ot.WeergaveVak.Width >= maat.Width * 0.95f && ot.WeergaveVak.Height >= maat.Height * 0.95f) continue;
                l.Add(ot);
            }
            // Kleinste eerst: wat bovenop ligt is meestal het kleinst.
            return l.OrderBy(t => t.Soort == 1 ? 0 : 1).ThenBy(t => t.WeergaveVak.Width * t.WeergaveVak.Height).ToList();
        }

        private static PaginaElement ElementVan(PaginaModel m, ObjectTreffer t)
        {
            if (t.Vak == null) return null;
            // The element is found again by its bounds within 0.05 pt. If they changed, null is
            // returned.
            return m.Elementen.FirstOrDefault(e => Math.Abs(e.Links - t.Vak[0]) < 0.05 && Math.Abs(e.Onder - t.Vak[1]) < 0.05
                && Math.Abs(e.Rechts - t.Vak[2]) < 0.05 && Math.Abs(e.Boven - t.Vak[3]) < 0.05);
        }

        public bool VerwijderObject(ObjectTreffer t, out string fout)
        {
            fout = "";
            if (t == null) return false;
            return BewerkPagina(t.Pagina, "Object verwijderen", b =>
            {
                if (t.Blok != null) return b.HaalWeg(Zoek(b.Model, t.Blok.Regels.SelectMany(r => r.Glyphs)));
                var e = ElementVan(b.Model, t);
                return e != null && b.HaalElementWeg(e);
            }, out fout);
        }

        public bool VerplaatsObject(ObjectTreffer t, float dx, float dy, out string fout)
        {
            fout = "";
            if (t == null) return false;
            double px, py;
            DeltaNaarPdf(t.Pagina, new PointF(dx, dy), out px, out py);
            return BewerkPagina(t.Pagina, "Object verplaatsen", b =>
            {
                if (t.Blok != null) return b.Verplaats(Zoek(b.Model, t.Blok.Regels.SelectMany(r => r.Glyphs)), px, py);
                var e = ElementVan(b.Model, t);
                return e != null && b.VerplaatsElement(e, px, py);
            }, out fout);
        }

        public bool VervangAfbeelding(ObjectTreffer t, string pad, out string fout)
        {
            fout = "";
            if (t == null || t.Soort != 3) return false;
            byte[] beeld;
            // The image is read before the edit, so a read error records no step.
            try { beeld = System.IO.File.ReadAllBytes(pad); } catch (Exception ex) { fout = ex.Message; return false; }
            return BewerkPagina(t.Pagina, "Afbeelding vervangen", b =>
            {
                var e = ElementVan(b.Model, t);
                return e != null && b.VervangBeeld(e, beeld);
            }, out fout);
        }

        private static TekstStijl StijlVan(PaginaModel m, Glyph eerste, string familie, double korps, int rgb, bool? vet, bool? schuin)
        {
            return new TekstStijl
            {
                Origineel = eerste != null ? eerste.Lettertype : null,
                PlaatsBij = eerste, KleurVan = eerste,
                Familie = familie ?? "", Korps = korps, Rgb = rgb,
                Vet = vet ?? false, Cursief = schuin ?? false
            };
        }

        /// <summary>Een woord vervangen, eventueel met andere opmaak.</summary>
        public bool VervangWoord(WoordTreffer w, string nieuw, TekstAttributen attrs, out string wijze, out string fout)
        {
            wijze = ""; fout = "";
            if (w == null || w.Regel == null) return false;
            var a = LeesWoordAttributen(w);
            string gekozen = "";
            bool ok = BewerkPagina(w.Regel.Pagina, "Woord vervangen", b =>
            {
                var gl = Zoek(b.Model, w.Glyphs);
                if (gl.Count == 0) return false;
                var eerste = gl[0];
                double korps = attrs != null && attrs.Korps > 0 ? attrs.Korps : eerste.Korps;
                // R below 0 keeps the word's colour. Vet and Schuin are tri-state: below 0 keeps
                // the word's value, 1 is on, anything else off.
                int rgb = attrs != null && attrs.R >= 0 ? (attrs.R << 16) | (attrs.G << 8) | attrs.B : eerste.KleurRgb;
                var stijl = StijlVan(b.Model, eerste, a.Familie, korps, rgb,
                    attrs != null && attrs.Vet >= 0 ? attrs.Vet == 1 : a.Vet, attrs != null && attrs.Schuin >= 0 ? attrs.Schuin == 1 : a.Schuin);
                // The old glyphs go first; an empty replacement only deletes the word.
                if (!b.HaalWeg(gl)) return false;
                if (nieuw.Length == 0) return true;
                bool z = b.ZetTekst(new List<TekstRegel> { new TekstRegel { Tekst = nieuw, X = eerste.X, Y = eerste.Y } }, stijl);
                gekozen = b.Waarschuwingen.FirstOrDefault() ?? "";
                return z;
            }, out fout);
            wijze = gekozen;
            return ok;
        }

        /// <summary>De stijl van een blok voor het bewerken in de pagina, en de pagina zonder dat blok als achtergrond.</summary>
        public BlokStijl BereidBlokVoor(int pagina, BlokTreffer blok, RectangleF nieuwVak, out Bitmap achter)
        {
            achter = null;
            LaatsteWeigering = null;
            // A block without lines gives null with LaatsteWeigering left null.
            if (blok != null && blok.Regels.Count == 0) return null;
            PdfDocument doc; PaginaModel model;
            if (!LeesModel(pagina, out doc, out model)) return null;
            try
            {
                if (blok == null)
                {
                    // een nieuw vak: de opmaak en het lettertype die ZetBlok zal gebruiken
                    var op = CanvasHost.NieuweBlokOpmaak();
                    var nplan = new Bewerking(doc, doc.Pages[pagina - 1], model).KiesFont(StijlVan(model, null, op.Familie, op.Korps, (op.R << 16) | (op.G << 8) | op.B, false, false), "");
                    if (nplan.Meet == null) { LaatsteWeigering = nplan.Reden ?? nplan.RedenCode; return null; }
                    double nl, no, nr, nt;
                    VakNaarPdf(pagina, nieuwVak, out nl, out no, out nr, out nt);
                    return new BlokStijl { Familie = op.Familie, Korps = op.Korps, R = op.R / 255.0, G = op.G / 255.0, B = op.B / 255.0,
                        Links = nl, Rechts = nr, Onder = no, Boven = nt, EersteBasis = nt - op.Korps, Afstand = Regelafstand(null, op.Korps), Meet = nplan.Meet };
                }
                var gl = Zoek(model, blok.Regels.SelectMany(r => r.Glyphs));
                if (gl.Count == 0) { LaatsteWeigering = "leeg"; return null; }
                // Render mode 3 is invisible text, as in an OCR layer.
                if (gl.All(g => g.Tr == 3)) { LaatsteWeigering = "ocr"; return null; }
                var eerste = gl[0];
                string reden = Bewerking.KanNietWeg(eerste);
                if (reden != null) { LaatsteWeigering = reden; return null; }
                var b = new Bewerking(doc, doc.Pages[pagina - 1], model);
                var w = LeesWoordAttributen(new WoordTreffer { Regel = blok.Regels[0] });
                // The font is chosen for the whole block text, not just the first line.
                var plan = b.KiesFont(StijlVan(model, eerste, w.Familie, eerste.Korps, eerste.KleurRgb, w.Vet, w.Schuin), blok.Tekst);
                if (plan.Meet == null) { LaatsteWeigering = plan.Reden ?? plan.RedenCode; return null; }
                double l, o, r, t;
                VakNaarPdf(pagina, nieuwVak.IsEmpty ? blok.WeergaveVak : nieuwVak, out l, out o, out r, out t);
                var stijl = new BlokStijl
                {
                    Familie = w.Familie, Fontkeuze = eerste.FontNaam ?? "", Korps = eerste.Korps,
                    R = ((eerste.KleurRgb >> 16) & 255) / 255.0, G = ((eerste.KleurRgb >> 8) & 255) / 255.0, B = (eerste.KleurRgb & 255) / 255.0,
                    Links = l, Rechts = r, Onder = o, Boven = t,
                    EersteBasis = eerste.Y,
                    Afstand = Regelafstand(blok, eerste.Korps),
                    Meet = plan.Meet, Vervanging = plan.Vervanging
                };
                // The block is removed only in this local copy to render the background at 150
                // dpi. _t.Data is not changed. If removal fails, the style is still returned with
                // achter null.
                if (b.HaalWeg(gl))
                {
                    b.PasToe();
                    achter = TalbeNia.PdfiumRenderer.RenderPage(doc.Save(), pagina, 150);
                }
                return stijl;
            }
            catch (Exception ex) { Ui2Log.Fout("blok voorbereiden", ex); LaatsteWeigering = ex.Message; return null; }
        }

        /// <summary>De eigen regelafstand van een blok (tussen zijn eerste twee regels); bij één regel 1,2 × het korps.</summary>
        private static double Regelafstand(BlokTreffer blok, double korps)
        {
            // Distance between the first glyph baselines of the first two lines. Example: one line
            // at korps 10 gives 12.
            return blok != null && blok.Regels.Count > 1 ? Math.Abs(blok.Regels[0].Glyphs[0].Y - blok.Regels[1].Glyphs[0].Y) : korps * 1.2;
        }

        /// <summary>Een blok (of, zonder blok, nieuwe tekst) in het vak zetten, over de breedte verdeeld.</summary>
        public bool ZetBlok(int pagina, BlokTreffer blok, RectangleF vak, string tekst, BlokOpmaak opmaak, out string wijze, out string fout)
        {
            wijze = ""; fout = "";
            double l, o, r, t;
            VakNaarPdf(pagina, vak.IsEmpty && blok != null ? blok.WeergaveVak : vak, out l, out o, out r, out t);
            string gekozen = "";
            var w = blok != null && blok.Regels.Count > 0 ? LeesWoordAttributen(new WoordTreffer { Regel = blok.Regels[0] }) : null;
            bool ok = BewerkPagina(pagina, blok == null ? "Tekst toevoegen" : "Tekst bewerken", b =>
            {
                Glyph eerste = null;
                if (blok != null)
                {
                    var gl = Zoek(b.Model, blok.Regels.SelectMany(x => x.Glyphs));
                    if (gl.Count > 0) { eerste = gl[0]; if (!b.HaalWeg(gl)) return false; }
                }
                // Defaults when neither opmaak nor the old block give a value: korps 11, black,
                // Helvetica.
                double korps = opmaak != null && opmaak.Korps > 0 ? opmaak.Korps : eerste != null ? eerste.Korps : 11;
                int rgb = opmaak != null && opmaak.R >= 0 ? (opmaak.R << 16) | (opmaak.G << 8) | opmaak.B : eerste != null ? eerste.KleurRgb : 0;
                string familie = opmaak != null && !string.IsNullOrEmpty(opmaak.Familie) ? opmaak.Familie : w != null ? w.Familie : "Helvetica";
                var stijl = StijlVan(b.Model, eerste, familie, korps, rgb, w != null && w.Vet, w != null && w.Schuin);
                // Empty text on an existing block means remove only. For a new block it is a
                // failure.
                if (string.IsNullOrEmpty(tekst)) return blok != null;
                var plan = b.KiesFont(stijl, tekst);
                if (plan.Meet == null) { b.Redenen.Add(plan.RedenCode ?? plan.Reden); return false; }
                // NaN keeps the box edge.
                double links = opmaak != null && !double.IsNaN(opmaak.NieuwLinks) ? opmaak.NieuwLinks : l;
                double rechts = opmaak != null && !double.IsNaN(opmaak.NieuwRechts) ? opmaak.NieuwRechts : r;
                double afstand = opmaak != null && opmaak.Regelafstand > 0 ? opmaak.Regelafstand : Regelafstand(blok, korps);
                var regels = new List<TekstRegel>();
                double y = eerste != null ? eerste.Y : t - korps;
                foreach (var deel in tekst.Replace("\r\n", "\n").Split('\n'))
                {
                    // The available width is at least 10 pt.
                    foreach (var br in Zetwerk.Indeling(deel, Math.Max(10, rechts - links), s => plan.Meet(s) * korps / Math.Max(1, stijl.Korps)))
                    {
                        regels.Add(new TekstRegel { Tekst = deel.Substring(br.Start, br.Lengte), X = links, Y = y });
                        y -= afstand;
                    }
                    // An empty paragraph still moves the next line down by one spacing.
                    if (deel.Length == 0) y -= afstand;
                }
                // Each line carries its own X and Y here, unlike in VervangWoord.
                stijl.PlaatsBij = null;
                bool z = b.ZetTekst(regels, stijl);
                gekozen = plan.Beschrijving ?? "";
                return z;
            }, out fout);
            wijze = gekozen;
            return ok;
        }

        // ------------------------------------------------------------------
        // Formuliervelden.

        private VeldTreffer Treffer(VeldInfo v)
        {
            return new VeldTreffer
            {
                Info = v, Sleutel = v.ObjNum,
                Invulbaar = !v.AlleenLezen && !v.Verborgen && v.Soort != "handtekening",
                WeergaveVak = VakNaarWeergave(v.Pagina > 0 ? v.Pagina : HuidigePagina, v.Links, v.Onder, v.Rechts, v.Boven)
            };
        }

        public List<VeldTreffer> Velden(int pagina)
        {
            var l = new List<VeldTreffer>();
            if (!IsOpen || Info(pagina) == null) return l;
            MetDocument(_t.Data, dpl =>
            {
                // Hidden fields are left out; a field without a page gets the page asked for.
                foreach (var v in dpl.Velden(pagina)) if (!v.Verborgen) { if (v.Pagina == 0) v.Pagina = pagina; l.Add(Treffer(v)); }
                return false;
            });
            return l;
        }

        public bool HeeftVelden()
        {
            if (!IsOpen) return false;
            bool er = false;
            // Stops at the first page that has fields.
            MetDocument(_t.Data, dpl => { for (int p = 1; p <= dpl.PageCount() && !er; p++) er = dpl.Velden(p).Count > 0; return false; });
            return er;
        }

        public VeldTreffer VeldOp(int pagina, PointF punt)
        {
            // On overlap, the last field in the list wins.
            return Velden(pagina).LastOrDefault(v => RectangleF.Inflate(v.WeergaveVak, 1f, 1f).Contains(punt));
        }

        private VeldInfo VeldInfoVan(int sleutel)
        {
            VeldInfo info = null;
            MetDocument(_t.Data, dpl => { info = dpl.Veld(sleutel); return false; });
            return info;
        }

        /// <summary>Een veldbewerking; invullen laat een handtekening staan (als toevoeging bij opslaan).</summary>
        private bool WijzigVeld(int sleutel, string wat, Func<PDFLibrary, bool> handeling, TalbeNia.PDFLibrary.VeldWaarde waarde)
        {
            if (!IsOpen) return false;
            bool alleen = _t.AlleenVelden;
            byte[] nieuw = MetDocument(_t.Data, handeling);
            if (nieuw == null) return false;
            var info = VeldInfoVan(sleutel);
            ZetData(nieuw, wat, info != null && info.Pagina > 0 ? info.Pagina : HuidigePagina, true);
            // Fields-only stays true only if it was and this change fills a value. Removing or
            // hiding clears it.
            _t.AlleenVelden = alleen && waarde != null;
            if (waarde != null)
            {
                // One entry per field number; a newer value replaces the older one.
                _t.VeldWijzigingen.RemoveAll(v => v.Volgnummer == waarde.Volgnummer);
                _t.VeldWijzigingen.Add(waarde);
            }
            MeldDocument();
            return true;
        }

        public void VulVeldIn(int sleutel, string waarde)
        {
            var info = VeldInfoVan(sleutel);
            WijzigVeld(sleutel, VeldInvullen, dpl => dpl.ZetVeldWaarde(sleutel, waarde ?? ""),
                new TalbeNia.PDFLibrary.VeldWaarde { Volgnummer = sleutel, Naam = info != null ? info.Naam : "", Waarde = waarde ?? "" });
        }

        public void ZetVeldAan(int sleutel, bool aan)
        {
            var info = VeldInfoVan(sleutel);
            WijzigVeld(sleutel, VeldInvullen, dpl => dpl.ZetVeldAan(sleutel, aan),
                new TalbeNia.PDFLibrary.VeldWaarde { Volgnummer = sleutel, Naam = info != null ? info.Naam : "", IsKnop = true, Aan = aan });
        }

        public void VerwijderVeld(int sleutel)
        {
            WijzigVeld(sleutel, "Veld verwijderen", dpl => dpl.VerwijderVeld(sleutel), null);
        }

        public void LeegVelden()
        {
            WijzigVeld(0, "Velden leegmaken", dpl => dpl.LeegVelden() >= 0, null);
        }

        /// <summary>Een bestaand veld wordt een verplaatsbaar object: het veld verdwijnt tot het object bij opslaan weer wordt toegepast.</summary>
        public FormFieldOverlayObject NeemVeldOver(VeldTreffer veld)
        {
            if (veld == null || veld.Info == null) return null;
            int pagina = veld.Info.Pagina > 0 ? veld.Info.Pagina : HuidigePagina;
            // The field is hidden, not deleted, until the object is applied when saving.
            if (!WijzigVeld(veld.Sleutel, "Veld verplaatsen", dpl => dpl.VerbergVeld(veld.Sleutel, true), null)) return null;
            var maat = PaginaMaat(pagina);
            var vak = veld.WeergaveVak;
            var obj = new FormFieldOverlayObject
            {
                Soort = veld.Info.Soort, Text = veld.Info.Naam, BestaandVeld = veld.Info.Naam, Waarde = veld.Info.Waarde ?? "",
                Aan = veld.Info.Aan, Vereist = veld.Info.Vereist, AlleenLezen = veld.Info.AlleenLezen, LabelOpPagina = false,
                PageNumber = pagina,
                NormalizedBounds = maat.Width > 0 ? new RectangleF(vak.X / maat.Width, vak.Y / maat.Height, vak.Width / maat.Width, vak.Height / maat.Height) : RectangleF.Empty
            };
            OverlaysVan(pagina).Add(obj);
            OverlaysGewijzigd();
            return obj;
        }

        /// <summary>Het objectnummer van het veld met deze naam in het geselecteerde document van dpl, of 0.</summary>
        public static int VeldNummer(PDFLibrary dpl, string naam)
        {
            if (dpl == null || string.IsNullOrEmpty(naam)) return 0;
            for (int p = 1; p <= dpl.PageCount(); p++)
                foreach (var v in dpl.Velden(p)) if (v.Naam == naam) return v.ObjNum;
            return 0;
        }

        /// <summary>Invullen van dit veld laat de digitale handtekening intact (niet vergrendeld, DocMDP staat invullen toe).</summary>
        public bool InvullenBehoudtHandtekening(int sleutel)
        {
            if (!DocumentOndertekend) return false;
            bool mag = false;
            MetDocument(_t.Data, dpl =>
            {
                var v = dpl.Veld(sleutel);
                int mdp = dpl.DocMdpNiveau();
                // DocMDP level 0 (none) or 2 and up allow filling; level 1 does not.
                mag = v != null && !dpl.VeldVergrendeld(v.Naam) && (mdp == 0 || mdp >= 2);
                return false;
            });
            return mag;
        }
    }
}
