/*
 * Edits one PDF page through its parsed model. Callers queue deletions and moves of glyphs and
 * elements, image swaps and new text; each request is checked first and, if refused, leaves a
 * reason code plus a warning. Nothing is written until PasToe. PasToe turns every queued request
 * into a Vervanging (a byte range of one content stream to replace, or an insertion point) and
 * collects them per stream, then splices each stream with Pas. Deepest streams go first, because a
 * changed form becomes a new XObject whose name must then be patched into its parent stream;
 * page-level streams replace their entry in the page's Contents. PasToe may run only once per
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.Bewerken
{
    /// <summary>
    /// Bewerken van één pagina aan de hand van haar model (<see cref="PaginaModel"/>).
    /// Glyphs worden weggehaald of verplaatst, en er kan nieuwe tekst bijkomen in het eigen lettertype van het bestand of in een vervangingslettertype.
    ///   * Elke glyph wordt eerst gecontroleerd; kan één ervan niet, dan gebeurt er niets.
    ///   * Weggehaalde glyphs worden in hun toonopdracht vervangen door een `TJ`-afstand.
    ///   * Weggehaalde elementen vallen uit hun opdrachtenstroom; een verplaatst element wordt omhuld met `q <matrix> cm … Q`.
    /// </summary>
    public sealed class Bewerking
    {
        public readonly PdfDocument Doc;
        public readonly PdfPage Pagina;
        public readonly PaginaModel Model;

        /// <summary>
        /// Reads the page model with PaginaModel.Lees and then chains to the main constructor, so
        /// every later check uses the one model read here.
        /// </summary>
        public Bewerking(PdfDocument doc, PdfPage pagina) : this(doc, pagina, PaginaModel.Lees(doc, pagina)) { }

        /// <summary>
        /// Readable messages: one per refusal, plus notices such as a substituted font or an
        /// ActualText that could not be updated.
        /// </summary>
        public readonly List<string> Waarschuwingen = new List<string>();

        /// <summary>
        /// De redencodes van de weigeringen; <see cref="Weigering"/> maakt er tekst van.
        /// </summary>
        public readonly List<string> Redenen = new List<string>();

        /// <summary>Weiger, en noteer waarom; alle weigeringsredenen lopen langs deze plek.</summary>
        private void Weiger(string code, string wat)
        {
            // Code and message are added together, so each refusal routed through here leaves
            // exactly one entry in both lists; ZetTekst adds its font failures to the same two
            // lists directly.
            Redenen.Add(code);
            Waarschuwingen.Add((wat == null ? "" : "'" + wat + "': ") + Weigering.Tekst(code));
        }

        /// <summary>
        /// Glyphs whose bytes are cut out of their show operator. Moved glyphs are in here too,
        /// because a move removes the glyph and redraws it at the offset in _naar.
        /// </summary>
        readonly HashSet<Glyph> _weg = new HashSet<Glyph>();
        /// <summary>
        /// Offset (dx, dy) in page space for each moved glyph; TekenOpnieuw also compares these
        /// arrays to decide which glyphs can share one redraw.
        /// </summary>
        readonly Dictionary<Glyph, double[]> _naar = new Dictionary<Glyph, double[]>();
        readonly HashSet<PaginaElement> _elementWeg = new HashSet<PaginaElement>();
        readonly Dictionary<PaginaElement, double[]> _elementNaar = new Dictionary<PaginaElement, double[]>();
        /// <summary>
        /// Image bytes per element whose image XObject is to be swapped; the element itself stays
        /// where it is.
        /// </summary>
        readonly Dictionary<PaginaElement, byte[]> _nieuwBeeld = new Dictionary<PaginaElement, byte[]>();
        /// <summary>
        /// Accepted text requests, each with the font plan chosen in ZetTekst; drawn by PasToe
        /// either at an anchor glyph or in a separate page stream.
        /// </summary>
        readonly List<NieuweTekst> _nieuw = new List<NieuweTekst>();

        public Bewerking(PdfDocument doc, PdfPage pagina, PaginaModel model)
        {
            Doc = doc;
            Pagina = pagina;
            Model = model;
        }

        /// <summary>Waarom een glyph niet weggehaald kan worden (<c>null</c> = het kan).</summary>
        public static string KanNietWeg(Glyph g)
        {
            // Checks run in this order and the first failing one gives the code. A zero font size
            // is refused because HerschrijfToon divides by Tfs when it turns a removed glyph's
            // advance into a TJ adjustment.
            if (g.Stroom.IsBriefpapier) return "briefpapier";
            if (g.Tr >= 4) return "clipmodus";
            if (g.Lettertype.Verticaal) return "verticaal";
            if (g.Lettertype.CodesOnzeker) return "codes";
            if (Math.Abs(g.Tfs) < 1e-9) return "korps0";
            if (g.Stroom.Opdrachten[g.Opdracht].OverStroomgrens) return "stroomgrens";
            return null;
        }

        /// <summary>Glyphs weghalen; kan één ervan niet, dan gebeurt er niets.</summary>
        public bool HaalWeg(IEnumerable<Glyph> glyphs)
        {
            // The input is materialised once so the check loop and the commit loop see the same
            // glyphs; nothing is added until every glyph has passed, which keeps the
            // all-or-nothing rule.
            var gekozen = glyphs.ToList();
            foreach (var g in gekozen)
            {
                string code = KanNietWeg(g);
                if (code != null) { Weiger(code, g.Tekst); return false; }
            }
            foreach (var g in gekozen) _weg.Add(g);
            return true;
        }

        /// <summary>Waarom een element niet bewerkt kan worden (<c>null</c> = het kan).</summary>
        public static string KanElementNiet(PaginaElement e)
        {
            if (e.Stroom.IsBriefpapier) return "briefpapier";
            // Every operator from Eerste through Laatste is scanned, because deleting or wrapping
            // the element cuts that whole range out of one stream's bytes.
            for (int i = e.Eerste; i <= e.Laatste; i++)
                if (e.Stroom.Opdrachten[i].OverStroomgrens) return "stroomgrens";
            return null;
        }

        /// <summary>
        /// Een heel element (vorm, beeld) weghalen: zijn opdrachten worden uit de opdrachtenstroom gelaten.
        /// </summary>
        public bool HaalElementWeg(PaginaElement e)
        {
            string code = KanElementNiet(e);
            if (code != null) { Weiger(code, null); return false; }
            _elementWeg.Add(e);
            return true;
        }

        /// <summary>Een element verschuiven; het mag daarbij niet buiten zijn clip raken.</summary>
        public bool VerplaatsElement(PaginaElement e, double dx, double dy)
        {
            string code = KanElementNiet(e);
            // An element that sits inside a group is moved as the whole group, so the group's clip
            // and the group's operator range apply instead of the element's own.
            double[] clipVak = e.GroepStroom != null ? e.GroepClipVak : e.ClipVak;
            int clipSoort = e.GroepStroom != null ? e.GroepClipSoort : e.ClipSoort;
            // bij een groep tellen ook de opdrachten van de hele groep mee
            if (code == null && e.GroepStroom != null)
            {
                for (int i = e.GroepBegin; i <= e.GroepEind; i++)
                    if (e.GroepStroom.Opdrachten[i].OverStroomgrens) { code = "stroomgrens"; break; }
            }
            if (code == null && clipSoort == 3) code = "clip-onbekend";
            if (code == null && clipVak != null)
            {
                // Only the part of the element inside the clip must stay inside it. Example: with
                // clip [0,0,100,100] and Links = -10, l becomes 0, so dx = -0.3 gives -0.3, which
                // is within the 0.5 tolerance and passes.
                double l = Math.Max(e.Links, clipVak[0]), o = Math.Max(e.Onder, clipVak[1]);
                double r = Math.Min(e.Rechts, clipVak[2]), b = Math.Min(e.Boven, clipVak[3]);
                if (l + dx < clipVak[0] - 0.5 || r + dx > clipVak[2] + 0.5 || o + dy < clipVak[1] - 0.5 || b + dy > clipVak[3] + 0.5)
                    code = "buiten-clip";
            }
            if (code != null) { Weiger(code, null); return false; }
            _elementNaar[e] = new[] { dx, dy };
            return true;
        }

        /// <summary>
        /// Een beeld vervangen: het nieuwe beeld komt als XObject bij de bronnen en de naam in de aanroep wordt omgezet.
        /// Inline-beelden kunnen niet.
        /// </summary>
        public bool VervangBeeld(PaginaElement e, byte[] beeld)
        {
            string code = KanElementNiet(e);
            // The same code is also given when the element is not an image at all; only a
            // non-inline image has a name operand that can be redirected.
            if (code == null && (e.Soort != PaginaElementSoort.Beeld || e.Inline)) code = "inline-beeld";
            if (code != null) { Weiger(code, null); return false; }
            _nieuwBeeld[e] = beeld;
            return true;
        }

        /// <summary>Glyphs verplaatsen: ze worden weggehaald en op de nieuwe plek opnieuw getekend.</summary>
        public bool Verplaats(IEnumerable<Glyph> glyphs, double dx, double dy)
        {
            var gekozen = glyphs.ToList();
            foreach (var g in gekozen)
            {
                // A glyph must pass both the removal checks and the move checks; ?? stops at the
                // first code that is not null.
                string code = KanNietWeg(g) ?? KanNietVerplaatsen(g, dx, dy);
                if (code != null) { Weiger(code, g.Tekst); return false; }
            }
            foreach (var g in gekozen)
            {
                _weg.Add(g);
                _naar[g] = new[] { dx, dy };
            }
            return true;
        }

        private string KanNietVerplaatsen(Glyph g, double dx, double dy)
        {
            // The redraw is inserted at a point derived from the glyph's ET, so a glyph without
            // one has nowhere to go.
            if (g.Et == null) return "geen-et";
            if (g.ClipSoort == 3) return "clip-onbekend";
            Plek k = Invoegplek(g);
            PuntStaat staat;
            // Model.Punten holds the CTM and clip state recorded at each insertion point; without
            // an entry the redraw matrix cannot be built.
            if (!Model.Punten.TryGetValue(k, out staat)) return "geen-staat";
            if (staat.ClipSoort == 3) return "clip-onbekend";
            if (staat.ClipVak != null)
            {
                double eps = 0.5;
                // Example: with clip box [0,0,100,100], Rechts = 99.8 and dx = 1, the right edge
                // reaches 100.8, which is past 100.5, so the move is refused.
                if (g.Links + dx < staat.ClipVak[0] - eps || g.Rechts + dx > staat.ClipVak[2] + eps || g.Onder + dy < staat.ClipVak[1] - eps || g.Boven + dy > staat.ClipVak[3] + eps)
                    return "buiten-clip";
            }
            // kleur- en gs-opdrachten uit een andere stroom moeten daar dezelfde bronnen noemen
            foreach (var m in g.KleurOps.Concat(g.GsOps))
                if (!ReferenceEquals(m.Stroom, g.Stroom) && !NamenBekend(m, g.Stroom)) return "andere-stroom";
            return null;
        }

        /// <summary>Waar nieuwe opdrachten ingevoegd worden: bij het einde van de eigen markering, anders bij de ET.</summary>
        static Plek Invoegplek(Glyph g)
        {
            // The end of the glyph's marked content is used only if it lies in the same stream and
            // after the ET; otherwise the insertion goes right after the ET.
            if (g.McidEinde != null && ReferenceEquals(g.McidEinde.Value.Stroom, g.Stroom) && g.Et != null
                && g.McidEinde.Value.Opdracht > g.Et.Value.Opdracht)
                return g.McidEinde.Value;
            return g.Et.Value;
        }

        /// <summary>Een opdracht uit een andere stroom is alleen bruikbaar als elke naam die ze noemt in beide bronnenbladen naar hetzelfde object wijst.</summary>
        bool NamenBekend(Plek k, Stroom doel)
        {
            var opdracht = k.Stroom.Opdrachten[k.Opdracht];
            foreach (var o in opdracht.Operanden)
            {
                // Device color-space names and the Pattern space name are built in and need no
                // resource entry, so they are skipped.
                if (o.Soort != OperandSoort.Naam || o.Naam == "DeviceRGB" || o.Naam == "DeviceGray" || o.Naam == "DeviceCMYK" || o.Naam == "Pattern") continue;
                // The resource category follows the operator: gs names an ExtGState, scn and SCN
                // name a pattern, and any other operator is taken as naming a color space.
                string soort = opdracht.Op == "gs" ? "ExtGState" : (opdracht.Op == "scn" || opdracht.Op == "SCN" ? "Pattern" : "ColorSpace");
                var bronA = k.Stroom.Bronnen != null ? Doc.ResolveDict(k.Stroom.Bronnen.Get(soort)) : null;
                var bronB = doel.Bronnen != null ? Doc.ResolveDict(doel.Bronnen.Get(soort)) : null;
                if (bronA == null || bronB == null) return false;
                // Both names must resolve to the very same object; equal-looking copies in
                // different dictionaries count as different.
                if (!ReferenceEquals(Doc.Resolve(bronA.Get(o.Naam)), Doc.Resolve(bronB.Get(o.Naam)))) return false;
            }
            return true;
        }


        // ---------------- nieuwe tekst ----------------

        public TekstPlan KiesFont(TekstStijl stijl, string tekst)
        {
            var plan = new TekstPlan();
            // The file's own font is used only when its Unicode mapping is not guessed and the
            // anchor glyph is drawn in that same font, so the new text shares the anchor's font
            // resource name.
            if (stijl.Origineel != null && !stijl.Origineel.UnicodeGeraden && stijl.PlaatsBij != null
                && ReferenceEquals(stijl.PlaatsBij.Lettertype, stijl.Origineel))
            {
                // de codes die het bestand zelf gebruikt: eerst van de getekende glyphs, dan van de font zelf
                var codes = new Dictionary<int, byte[]>();
                foreach (var g in Model.Glyphs)
                {
                    // First pass: collects the byte codes of glyphs drawn on this page in the
                    // original font, one per codepoint.
                    if (!ReferenceEquals(g.Lettertype, stijl.Origineel) || g.Leeg) continue;
                    var cps = NieuwFont.Codepunten(g.Tekst).ToList();
                    // Only glyphs that map to exactly one codepoint are used, and the first one
                    // found for a codepoint wins.
                    if (cps.Count != 1 || codes.ContainsKey(cps[0])) continue;
                    var el = ElementVan(g);
                    var bytes = new byte[g.ByteLengte];
                    Array.Copy(el.Tekst, g.ByteOffset, bytes, 0, g.ByteLengte);
                    codes[cps[0]] = bytes;
                }
                // Codes the font itself reports fill the gaps, without overriding codes taken from
                // drawn glyphs.
                foreach (var paar in stijl.Origineel.AlleCodes())
                    if (!codes.ContainsKey(paar.Key)) codes[paar.Key] = paar.Value;

                // The text fits only if every codepoint is either a space or has a code; a missing
                // space can still be drawn as a gap.
                bool pasbaar = NieuwFont.Codepunten(tekst).All(cp => cp == 32 || codes.ContainsKey(cp));
                double spatie = stijl.Origineel.Breedte(32);
                // A Type0 font must have a real code for space; any other font may instead use its
                // space width, emitted later as a TJ number.
                if (pasbaar && (codes.ContainsKey(32) || (!stijl.Origineel.Type0 && spatie > 0)))
                {
                    plan.Codes = codes;
                    plan.SpatieBreedte = spatie;
                    // Widths from the original font are summed per codepoint and scaled by the
                    // font size (Korps).
                    plan.Meet = s => MeetOrigineel(stijl.Origineel, codes, spatie, s) * stijl.Korps;
                    plan.Beschrijving = "origineel";
                    return plan;
                }
            }

            string bestand, fout;
            var font = NieuwFont.Kies(stijl.Familie, stijl.Vet, stijl.Cursief, tekst, out bestand, out fout);
            if (font == null)
            {
                plan.Reden = fout;
                // With no fitting font, the code is "schrift" when any codepoint needs shaping,
                // and "teken" otherwise.
                plan.RedenCode = NieuwFont.Codepunten(tekst).Any(c => NieuwFont.VraagtVorming(c)) ? "schrift" : "teken";
                return plan;
            }
            plan.Font = font;
            plan.Vervanging = bestand;
            plan.Meet = s => font.Breedte(s, stijl.Korps);
            // A null substitution file means a system font was picked; the description then names
            // the font file without its extension.
            plan.Beschrijving = bestand == null ? "systeem:" + Path.GetFileNameWithoutExtension(font.Bestand) : "vervangen:" + bestand;
            return plan;
        }

        static double MeetOrigineel(Lettertype f, Dictionary<int, byte[]> codes, double spatie, string s)
        {
            double w = 0;
            foreach (int cp in NieuwFont.Codepunten(s))
            {
                byte[] bytes;
                // Each mapped codepoint adds the width of the first code decoded from its bytes; a
                // space without a code adds the space width instead.
                if (codes.TryGetValue(cp, out bytes)) w += f.Breedte(f.Codes(bytes)[0].Waarde);
                else if (cp == 32) w += spatie;
            }
            return w;
        }

        public bool ZetTekst(IList<TekstRegel> regels, TekstStijl stijl)
        {
            // All lines are planned together, so one font has to cover the text of every line.
            var tekst = string.Concat(regels.Select(r => r.Tekst));
            var plan = KiesFont(stijl, tekst);
            // A null Meet is how KiesFont reports failure, since it sets Meet only on the two
            // success paths.
            if (plan.Meet == null) { Redenen.Add(plan.RedenCode); Waarschuwingen.Add(plan.Reden); return false; }
            if (stijl.PlaatsBij != null)
            {
                // Anchored text is inserted at the anchor's insertion point, so the anchor must
                // pass the same checks as a move by (0, 0).
                string reden = KanNietVerplaatsen(stijl.PlaatsBij, 0, 0);
                if (reden != null) { Weiger(reden, null); return false; }
            }
            if (plan.Font != null) plan.Font.Gebruik(tekst + " ");
            if (plan.Vervanging != null) Waarschuwingen.Add("font vervangen door " + plan.Vervanging);
            _nieuw.Add(new NieuweTekst
            {
                Regels = regels.ToList(), Stijl = stijl, PlaatsBij = stijl.PlaatsBij,
                Font = plan.Font, Codes = plan.Codes,
                SpatieTj = plan.Codes != null && !plan.Codes.ContainsKey(32) ? -plan.SpatieBreedte * 1000 : 0
            });
            return true;
        }

        sealed class NieuweTekst
        {
            public List<TekstRegel> Regels;
            public TekstStijl Stijl;
            public Glyph PlaatsBij;
            public NieuwFont Font;
            public Dictionary<int, byte[]> Codes;
            public double SpatieTj;
        }

        sealed class Vervanging
        {
            public int Start;
            public int Eind;
            public byte[] Bytes;
        }

        /// <summary>
        /// Builds a self-contained q … Q block: a fill color, then BT with a reset text state, then
        /// one Tm and one TJ for each non-empty line.
        /// </summary>
        string TekenNieuw(NieuweTekst nt, string fontNaam, double[] ctmHier)
        {
            double[] inv = Omgekeerd(ctmHier);
            var sb = new StringBuilder("\nq\n");
            // The color operators of KleurVan are copied raw only if they come from the anchor's
            // own stream; otherwise the style's RGB value is written with rg.
            if (nt.Stijl.KleurVan != null && nt.PlaatsBij != null && ReferenceEquals(nt.Stijl.KleurVan.Stroom, nt.PlaatsBij.Stroom))
            {
                foreach (var m in nt.Stijl.KleurVan.KleurOps) sb.Append(Ruw(m)).Append('\n');
            }
            else
            {
                int rgb = nt.Stijl.Rgb;
                // Example: Rgb 0xFF8000 gives 1, 128/255 and 0, written as "1 0.501961 0 rg".
                sb.Append(G6(((rgb >> 16) & 255) / 255.0)).Append(' ').Append(G6(((rgb >> 8) & 255) / 255.0)).Append(' ')
                  .Append(G6((rgb & 255) / 255.0)).Append(" rg\n");
            }
            // Tc, Tw, Tz, Ts and Tr are reset explicitly, so the new text does not inherit text
            // state left by the surrounding content.
            sb.Append("BT\n").Append(Naam(fontNaam)).Append(' ').Append(G6(nt.Stijl.Korps)).Append(" Tf 0 Tc 0 Tw 100 Tz 0 Ts 0 Tr\n");
            foreach (var r in nt.Regels)
            {
                if (r.Tekst.Length == 0) continue;
                // The line's X and Y are in the space where the CTM is the identity; multiplying
                // by the inverse of ctmHier maps that position into the local space at the
                // insertion point.
                double[] tm = PaginaModel.Mul(new[] { 1, 0, 0, 1, r.X, r.Y }, inv);
                sb.Append(string.Join(" ", tm.Select(G6))).Append(" Tm\n[");
                if (nt.Font != null)
                {
                    sb.Append(Hex(nt.Font.Codes(r.Tekst).ToList()));
                }
                else
                {
                    var bytes = new List<byte>();
                    foreach (int cp in NieuwFont.Codepunten(r.Tekst))
                    {
                        byte[] code;
                        if (nt.Codes.TryGetValue(cp, out code)) bytes.AddRange(code);
                        else if (cp == 32) { if (bytes.Count > 0) { sb.Append(Hex(bytes)); bytes.Clear(); } sb.Append(' ').Append(G6(nt.SpatieTj)).Append(' '); }
                    }
                    if (bytes.Count > 0) sb.Append(Hex(bytes));
                }
                sb.Append("] TJ\n");
            }
            return sb.Append("ET\nQ\n").ToString();
        }

        /// <summary>
        /// An existing entry that already references this font is reused; otherwise a new name is
        /// added to the Font dictionary, which is created if missing.
        /// </summary>
        string RegistreerFont(PdfDict bronnen, PdfRef font)
        {
            var fontdict = Doc.ResolveDict(bronnen.Get("Font"));
            if (fontdict == null) bronnen.Set("Font", fontdict = new PdfDict());
            foreach (var a in fontdict.Items)
                if (a.Value is PdfRef && a.Value.Equals(font)) return a.Key;
            // Names are tried as FbT1, FbT2, … until one is not yet in the dictionary.
            string naam; int i = 1; do naam = "FbT" + i++; while (fontdict.Has(naam));
            fontdict.Set(naam, font);
            return naam;
        }

        PdfDict PaginaBronnen()
        {
            // If the page has its own Resources they are edited in place. Otherwise the inherited
            // entries are copied into a new dictionary on the page, so additions do not change the
            // ancestor's dictionary.
            var bronnen = Doc.ResolveDict(Pagina.Dict.Get("Resources"));
            if (bronnen != null) return bronnen;
            bronnen = new PdfDict();
            var erfgoed = Pagina.Resources != null ? Doc.ResolveDict(Pagina.Resources) : null;
            if (erfgoed != null) foreach (var a in erfgoed.Items) bronnen.Set(a.Key, a.Value);
            Pagina.Dict.Set("Resources", bronnen);
            return bronnen;
        }

        // ---------------- de inhoud ----------------

        // de bestaande inhoud kan een grafische toestand achterlaten; die wordt eenmalig in q … Q gevat,
        // zodat de toegevoegde inhoud vanuit de begintoestand tekent
        bool _omhuld;

        /// <summary>
        /// Example: with Contents holding a single reference R, the first call gives [q, R, Q,
        /// new]; a later call appends to that array, giving [q, R, Q, new1, new2].
        /// </summary>
        void VoegPaginastroomToe(byte[] inhoud)
        {
            var cur = Doc.Resolve(Pagina.Dict.Get("Contents"));
            var arr = new PdfArray();
            if (cur is PdfArray) arr.Items.AddRange(((PdfArray)cur).Items);
            else if (Pagina.Dict.Get("Contents") != null) arr.Items.Add(Pagina.Dict.Get("Contents"));
            if (!_omhuld)
            {
                // The q and Q streams are added once per instance, so anything the existing
                // content leaves in the graphics state is undone before the added streams draw.
                arr.Items.Insert(0, new PdfRef(Doc.AddObject(PdfStream.FromPlain(new PdfDict(), Latin1("q\n"), false)), 0));
                arr.Items.Add(new PdfRef(Doc.AddObject(PdfStream.FromPlain(new PdfDict(), Latin1("\nQ\n"), false)), 0));
                _omhuld = true;
            }
            arr.Items.Add(new PdfRef(Doc.AddObject(PdfStream.FromPlain(new PdfDict(), inhoud, true)), 0));
            Pagina.Dict.Set("Contents", arr);
        }

        public int AantalWeg => _weg.Count;

        bool _toegepast;

        // ---------------- toepassen ----------------

        public void PasToe()
        {
            // A second run would reapply edits to streams already replaced and write objects
            // again, so it is refused.
            if (_toegepast) throw new InvalidOperationException("al toegepast");
            _toegepast = true;
            // New fonts are written first, so Font.Ref exists before any resource dictionary
            // refers to it.
            foreach (var nt in _nieuw)
                if (nt.Font != null && nt.Font.Ref == null) nt.Font.Schrijf(Doc);

            var perStroom = new Dictionary<Stroom, List<Vervanging>>();
            // Collects the edits per stream; Pas later applies them in order of their start
            // offset.
            Action<Stroom, Vervanging> voeg = (s, v) =>
            {
                List<Vervanging> l;
                if (!perStroom.TryGetValue(s, out l)) perStroom[s] = l = new List<Vervanging>();
                l.Add(v);
            };

            // geschrapte glyphs: de hele toonopdracht wordt opnieuw opgebouwd
            foreach (var groep in Model.Glyphs.Where(_weg.Contains).GroupBy(g => new Plek(g.Stroom, g.Opdracht)))
            {
                // Glyphs are grouped by their show operator. The whole operator is rebuilt from
                // all its glyphs, kept and removed, so the kept bytes and the gaps stay in their
                // original order.
                var stroom = groep.Key.Stroom; var opdr = stroom.Opdrachten[groep.Key.Opdracht];
                var alle = Model.Glyphs.Where(g => ReferenceEquals(g.Stroom, stroom) && g.Opdracht == groep.Key.Opdracht).ToList();
                voeg(stroom, new Vervanging { Start = opdr.Start, Eind = opdr.Eind, Bytes = HerschrijfToon(stroom, opdr, alle) });
            }

            // de ActualText van de markeringen rond geschrapte glyphs klopt niet meer: weghalen
            var werkzaam = new HashSet<Plek>();
            // Every marking around a removed glyph is collected once; a marking shared by several
            // glyphs is rewritten only once.
            foreach (var g in _weg)
            {
                if (g.Markeringen != null) foreach (var k in g.Markeringen) werkzaam.Add(k);
            }
            foreach (var k in werkzaam)
            {
                var opdr = k.Stroom.Opdrachten[k.Opdracht];
                // Only BDC operators with a property operand can carry ActualText.
                if (opdr.Op != "BDC" || opdr.Operanden.Count < 2) continue;
                var attr = opdr.Operanden[1];
                if (attr.Soort == OperandSoort.Dict)
                {
                    // An inline dictionary without ActualText is left untouched.
                    if (attr.Zoek("ActualText") == null) continue;
                    var sb = new StringBuilder();
                    // The BDC is written again from the raw bytes of its tag and values, leaving
                    // out only the ActualText key.
                    sb.Append(Ruw(k.Stroom, opdr.Operanden[0])).Append(" <<");
                    foreach (var a in attr.Sleutels) if (a.Key != "ActualText")
                        sb.Append(' ').Append(Naam(a.Key)).Append(' ').Append(Ruw(k.Stroom, a.Value));
                    sb.Append(" >> BDC");
                    voeg(k.Stroom, new Vervanging { Start = opdr.Start, Eind = opdr.Eind, Bytes = Latin1(sb.ToString()) });
                }
                else if (attr.Soort == OperandSoort.Naam)
                    Waarschuwingen.Add("marked content /" + attr.Naam + " met eigenschappen in de bronnen: ActualText niet bijgewerkt");
            }
            // Moved glyphs are grouped by insertion point, so each point receives one block of
            // redraws.
            foreach (var groep in _naar.Keys.GroupBy(g => Invoegplek(g)))
            {
                var st = groep.Key.Stroom; var opdr = st.Opdrachten[groep.Key.Opdracht];
                int punt = opdr.Op == "EMC" ? opdr.OpStart : opdr.Eind; // vóór de EMC, zodat de glyph binnen de markering blijft
                // Model order keeps the redraws stacked as they were drawn originally.
                var gesorteerd = groep.OrderBy(g => Model.Glyphs.IndexOf(g)).ToList();
                voeg(st, new Vervanging { Start = punt, Eind = punt, Bytes = Latin1(TekenOpnieuw(gesorteerd, Model.Punten[groep.Key].Ctm)) });
            }

            // nieuwe tekst met plaats: bij de invoegplek van de glyph waar hij bij hoort
            foreach (var nt in _nieuw.Where(x => x.PlaatsBij != null))
            {
                var steunpunt = nt.PlaatsBij;
                // An ordinary page stream without resources falls back to the page's resources; a
                // form without its own resources stops the run.
                var bronnen = steunpunt.Stroom.Bronnen ?? (steunpunt.Stroom.IsVorm ? null : PaginaBronnen());
                if (bronnen == null) throw new InvalidOperationException("stroom zonder bronnen");
                // zonder nieuw lettertype wordt de fontnaam van de glyph hergebruikt
                string fontNaam = nt.Font != null ? RegistreerFont(bronnen, nt.Font.Ref) : steunpunt.FontNaam;
                var plek = Invoegplek(steunpunt);
                var plekNodig = plek.Stroom.Opdrachten[plek.Opdracht];
                int punt = plekNodig.Op == "EMC" ? plekNodig.OpStart : plekNodig.Eind;
                // Pas keeps equal start offsets in the order they were queued, so at a shared
                // insertion point the redrawn glyphs come before the new text.
                voeg(plek.Stroom, new Vervanging { Start = punt, Eind = punt, Bytes = Latin1(TekenNieuw(nt, fontNaam, Model.Punten[plek].Ctm)) });
            }

            // weggehaalde elementen: hun opdrachten vallen weg
            foreach (var e in _elementWeg)
            {
                var opdr = e.Stroom.Opdrachten;
                // The removed element's bytes run from the start of its first operator to the end
                // of its last.
                voeg(e.Stroom, new Vervanging { Start = opdr[e.Eerste].Start, Eind = opdr[e.Laatste].Eind, Bytes = new byte[0] });
            }
            // verplaatste elementen: in hun opdrachtenstroom omhuld met `q <matrix> cm … Q`
            foreach (var paar in _elementNaar)
            {
                var e = paar.Key;
                // Deletion wins: an element that is both removed and moved is only removed.
                if (_elementWeg.Contains(e)) continue;
                bool geWeergegroepeerd = e.GroepStroom != null;
                var stroom = geWeergegroepeerd ? e.GroepStroom : e.Stroom; int von = geWeergegroepeerd ? e.GroepBegin : e.Eerste, bis = geWeergegroepeerd ? e.GroepEind : e.Laatste;
                double[] matrix = geWeergegroepeerd ? e.GroepCtm : e.Ctm;
                var opdr = stroom.Opdrachten;
                // The result is matrix × translate(dx, dy) × inverse(matrix), in the same order as
                // Tm × CTM in TekenOpnieuw. Put in front of the element's own matrix, it moves the
                // drawing by (dx, dy) in page space.
                double[] relatief = PaginaModel.Mul(PaginaModel.Mul(matrix, new[] { 1, 0, 0, 1, paar.Value[0], paar.Value[1] }), Omgekeerd(matrix));
                // The original bytes are copied unchanged between the added cm and Q.
                string uitgeschreven = System.Text.Encoding.GetEncoding(28591).GetString(stroom.Inhoud, opdr[von].Start, opdr[bis].Eind - opdr[von].Start);
                voeg(stroom, new Vervanging
                {
                    Start = opdr[von].Start, Eind = opdr[bis].Eind,
                    Bytes = Latin1("q " + string.Join(" ", relatief.Select(G6)) + " cm\n" + uitgeschreven + "\nQ")
                });
            }
            foreach (var paar in _nieuwBeeld)
            {
                var e = paar.Key;
                if (_elementWeg.Contains(e)) continue;
                int breedte, hoogte;
                // The new image becomes a new object; the returned width and height are not used
                // here.
                int nb = PDFLibrary.EmbedImage(Doc, paar.Value, out breedte, out hoogte);
                // de nieuwe afbeelding registreren onder een naam die nog niet in het beeldbronnenblad staat
                var beelden = Doc.ResolveDict((e.Stroom.Bronnen ?? PaginaBronnen()).Get("XObject"));
                string naam; int j = 1;
                // Names are tried as FbI1, FbI2, … until one is free.
                do naam = "FbI" + j++; while (beelden.Has(naam));
                beelden.Set(naam, new PdfRef(nb, 0));
                var opdr = e.Stroom.Opdrachten[e.Eerste];
                // Only the name operand of the image operator is replaced; the operator and the
                // rest of the stream keep their bytes.
                var naamOpera = opdr.Operanden[opdr.Operanden.Count - 1];
                voeg(e.Stroom, new Vervanging { Start = naamOpera.Start, Eind = naamOpera.Eind, Bytes = Latin1(Naam(naam)) });
            }

            // per stroom afwerken, diepste eerst: een gewijzigde vorm verandert ook de aanroep in zijn ouder
            var stroomWacht = perStroom.Keys.ToList();
            while (stroomWacht.Count > 0)
            {
                // The stream with the most ancestors goes first. Its parent may receive a new name
                // edit from it, so the parent must still be waiting when that happens.
                var st = stroomWacht.OrderByDescending(Diepte).First();
                stroomWacht.Remove(st);
                byte[] nieuw = Pas(st.Inhoud, perStroom[st]);
                // een vorm wordt niet overschreven: er komt een nieuw XObject bij de bronnen en de aanroep wordt omgehangen
                if (st.IsVorm) { string nm = KopieerVorm(st, nieuw); var o = st.Ouder.Opdrachten[st.OuderOpdracht]; var n = o.Operanden[o.Operanden.Count - 1];
                    voeg(st.Ouder, new Vervanging { Start = n.Start, Eind = n.Eind, Bytes = Latin1(Naam(nm)) }); if (!stroomWacht.Contains(st.Ouder)) stroomWacht.Add(st.Ouder); }
                else ZetPaginastroom(st, nieuw);
            }
            // tekst zonder plaats: op het eind van de pagina in een nieuwe paginastroom
            foreach (var nt in _nieuw.Where(x => x.PlaatsBij == null))
            {
                // Unplaced text always uses the page's resources and an identity CTM.
                string bron = RegistreerFont(PaginaBronnen(), nt.Font.Ref);
                VoegPaginastroomToe(Latin1(TekenNieuw(nt, bron, new[] { 1.0, 0, 0, 1, 0, 0 })));
            }
        }

        // ------------ herbouw van een toonopdracht ------------

        string TekenOpnieuw(List<Glyph> glyphs, double[] ctmHier)
        {
            // Consecutive glyphs that share their drawing state and offset are drawn by one Tj.
            // Each run gets its own q … Q with its gs operators, color operators and full text
            // state.
            double[] inv = Omgekeerd(ctmHier);
            var sb = new StringBuilder();
            for (int i = 0; i < glyphs.Count;)
            {
                var g = glyphs[i]; int eind = i + 1;
                // A run grows while the next glyph has the same state as the previous one, starts
                // where that one ended, and has an equal move offset.
                while (eind < glyphs.Count && ZelfdeStaat(glyphs[eind - 1], glyphs[eind])
                    && _naar[glyphs[eind - 1]].SequenceEqual(_naar[glyphs[eind]])) eind++;
                double[] naar = _naar[g];
                // Tm × Ctm gives the glyph's page-space matrix; the move is applied there, and the
                // inverse of ctmHier brings the result into the space at the insertion point.
                double[] tm = PaginaModel.Mul(PaginaModel.Mul(PaginaModel.Mul(g.Tm, g.Ctm), new[] { 1.0, 0, 0, 1, naar[0], naar[1] }), inv);
                sb.Append("\nq\n");
                foreach (var m in g.GsOps) sb.Append(Ruw(m)).Append('\n');
                foreach (var m in g.KleurOps) sb.Append(Ruw(m)).Append('\n');
                // Tz is a percentage, so a horizontal scale Th of 1.0 is written as 100.
                sb.Append("BT\n").Append(Naam(g.FontNaam)).Append(' ').Append(G6(g.Tfs)).Append(" Tf ")
                  .Append(G6(g.Tc)).Append(" Tc ").Append(G6(g.Tw)).Append(" Tw ").Append(G6(g.Th * 100)).Append(" Tz ")
                  .Append(G6(g.Ts)).Append(" Ts ").Append(g.Tr).Append(" Tr\n");
                sb.Append(string.Join(" ", tm.Select(G6))).Append(" Tm\n");
                var bytes = new List<byte>();
                for (int k = i; k < eind; k++)
                {
                    var h = glyphs[k];
                    var el = ElementVan(h);
                    // The glyph's bytes are copied from its original string operand, so its codes
                    // stay the same.
                    for (int b = 0; b < h.ByteLengte; b++) bytes.Add(el.Tekst[h.ByteOffset + b]);
                }
                sb.Append(Hex(bytes)).Append(" Tj\nET\nQ\n");
                i = eind;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same stream, font name, text parameters, color and gs operators and CTM, and b must
        /// start within 1e-4 of where a ended, so no explicit repositioning is needed between them.
        /// </summary>
        static bool ZelfdeStaat(Glyph a, Glyph b)
        {
            if (!ReferenceEquals(a.Stroom, b.Stroom) || a.FontNaam != b.FontNaam || a.Tfs != b.Tfs || a.Tc != b.Tc
                || a.Tw != b.Tw || a.Th != b.Th || a.Ts != b.Ts || a.Tr != b.Tr) return false;
            if (!a.KleurOps.SequenceEqual(b.KleurOps) || !ReferenceEquals(a.GsOps, b.GsOps) && !a.GsOps.SequenceEqual(b.GsOps)) return false;
            if (!a.Ctm.SequenceEqual(b.Ctm)) return false;
            return Math.Abs(b.X - a.EindX) < 1e-4 && Math.Abs(b.Y - a.EindY) < 1e-4;
        }

        /// <summary>
        /// For Tj-like operators Element indexes the operands; for TJ it indexes the items of the
        /// final array operand.
        /// </summary>
        static Operand ElementVan(Glyph g)
        {
            var opdr = g.Stroom.Opdrachten[g.Opdracht];
            if (opdr.Op != "TJ") return opdr.Operanden[g.Element];
            return opdr.Operanden[opdr.Operanden.Count - 1].Items[g.Element];
        }

        static string Ruw(Plek k)
        {
            // Returns the operator's exact source text, operands included, for copying into
            // another position.
            var opdr = k.Stroom.Opdrachten[k.Opdracht];
            return System.Text.Encoding.GetEncoding(28591).GetString(k.Stroom.Inhoud, opdr.Start, opdr.Eind - opdr.Start);
        }

        static double[] Omgekeerd(double[] m)
        {
            // Example: for [2,0,0,2,10,20] det = 4, giving a = d = 0.5, b = c = 0 and translation
            // (-5, -10), so the inverse is [0.5,0,0,0.5,-5,-10]. A singular matrix stops the run.
            double det = m[0] * m[3] - m[1] * m[2];
            if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("CTM niet om te keren");
            double a = m[3] / det, b = -m[1] / det, c = -m[2] / det, d = m[0] / det;
            return new[] { a, b, c, d, -(m[4] * a + m[5] * c), -(m[4] * b + m[5] * d) };
        }

        static string G6(double v)
        {
            // Rounds to 6 decimals, for example 0.50196078 becomes 0.501961; a tiny negative value
            // that rounds to "-0" is written as "0".
            string s = Math.Round(v, 6).ToString("0.######", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        /// <summary>
        /// Counts ancestors: a page stream has 0, a form drawn from it has 1.
        /// </summary>
        static int Diepte(Stroom s)
        {
            int i = 0;
            for (var o = s.Ouder; o != null; o = o.Ouder) i++;
            return i;
        }

        // ------------ patchen ------------

        byte[] HerschrijfToon(Stroom st, Opdracht o, List<Glyph> glyphs)
        {
            // Rebuilds a show operator as a single TJ: kept glyph bytes become hex strings, and
            // removed glyphs become negative numbers that keep the same total advance.
            var sb = new StringBuilder();
            int n = o.Operanden.Count;
            // ' is replayed as T* and " as its Tw and Tc operands followed by T*, so the line move
            // and spacing the old operator carried survive the switch to TJ.
            if (o.Op == "'") sb.Append("T* ");
            else if (o.Op == "\"")
            {
                sb.Append(Ruw(st, o.Operanden[n - 3])).Append(" Tw ").Append(Ruw(st, o.Operanden[n - 2])).Append(" Tc T* ");
            }
            sb.Append('[');
            double hangend = 0; // extra afstand (in TJ-eenheden) voor de eerstvolgende tekst
            // Writes the pending adjustment, if it is not about zero, before the next string or at
            // the end.
            Action sluitHangend = () =>
            {
                if (Math.Abs(hangend) > 1e-6) sb.Append(' ').Append(Getal(hangend)).Append(' ');
                hangend = 0;
            };
            List<Operand> items;
            // For TJ the items are the elements of its array; other operators have a single string
            // as last operand.
            if (o.Op == "TJ") items = o.Operanden[n - 1].Items;
            else items = new List<Operand> { o.Operanden[n - 1] };
            for (int k = 0; k < items.Count; k++)
            {
                var item = items[k];
                if (item.Soort == OperandSoort.Getal)
                {
                    // Existing TJ numbers merge with the gaps from removed glyphs into one pending
                    // value.
                    hangend += item.Getal;
                    continue;
                }
                if (item.Soort != OperandSoort.Tekst) continue;
                // Glyph.Element holds the array index for TJ and the operand index otherwise, so
                // the string's index is compared in the same way.
                int element = o.Op == "TJ" ? k : n - 1;
                var here = glyphs.Where(g => g.Element == element).OrderBy(g => g.ByteOffset).ToList();
                var duw = new List<byte>();
                foreach (var g in here)
                {
                    if (_weg.Contains(g))
                    {
                        if (duw.Count > 0) { sluitHangend(); sb.Append(Hex(duw)); duw.Clear(); }
                        double breedte = g.Lettertype.Breedte(g.Code);
                        double spatie = g.ByteLengte == 1 && g.Code == 32 ? g.Tw : 0;
                        // The TJ number needed is -(w·1000 + (Tc + Tw)·1000 / Tfs). Example: width
                        // 0.5, Tc 0, no word spacing gives -500, which moves by 0.5 × Tfs, the
                        // glyph's own advance.
                        hangend += -(breedte * 1000 + (g.Tc + spatie) * 1000 / g.Tfs);
                    }
                    else
                    {
                        // A pending gap is flushed before the first byte of a new run of kept
                        // glyphs.
                        if (duw.Count == 0) sluitHangend();
                        for (int b = 0; b < g.ByteLengte; b++) duw.Add(item.Tekst[g.ByteOffset + b]);
                    }
                }
                if (duw.Count > 0) { sluitHangend(); sb.Append(Hex(duw)); }
            }
            // Adjustments left at the end are written too, so a fully removed text still advances
            // the pen as before.
            sluitHangend();
            sb.Append("] TJ");
            return Latin1(sb.ToString());
        }

        // ------------ opbouw ------------

        static byte[] Pas(byte[] inhoud, List<Vervanging> vervangingen)
        {
            // Example: content "ABCDEF" with one edit Start 2, Eind 4 and bytes "x" gives "ABxEF".
            // An insertion has Start equal to Eind, and edits may touch but not overlap.
            var gesorteerd = vervangingen.OrderBy(v => v.Start).ToList();
            for (int i = 1; i < gesorteerd.Count; i++)
                if (gesorteerd[i].Start < gesorteerd[i - 1].Eind) throw new InvalidOperationException("overlappende wijzigingen in één stroom");
            var buit = new List<byte>(inhoud.Length + 64);
            int plek = 0;
            foreach (var v in gesorteerd)
            {
                for (; plek < v.Start; plek++) buit.Add(inhoud[plek]);
                buit.AddRange(v.Bytes);
                plek = v.Eind;
            }
            for (; plek < inhoud.Length; plek++) buit.Add(inhoud[plek]);
            return buit.ToArray();
        }

        PdfStream NieuwObject(PdfStream oud, byte[] inhoud)
        {
            // The old stream dictionary is copied without Length, Filter, DecodeParms and DL,
            // because the new bytes are plain and these keys describe the old data.
            var d = new PdfDict();
            foreach (var a in oud.Dict.Items)
                if (a.Key != "Length" && a.Key != "Filter" && a.Key != "DecodeParms" && a.Key != "DL") d.Set(a.Key, a.Value);
            return PdfStream.FromPlain(d, inhoud, true);
        }

        void ZetPaginastroom(Stroom st, byte[] inhoud)
        {
            // The edited stream is added as a new object and takes over the old one's slot in
            // Contents, either at InhoudIndex in the array or as the single entry.
            var ref_ = new PdfRef(Doc.AddObject(NieuwObject(st.Object, inhoud)), 0);
            var cur = Doc.Resolve(Pagina.Dict.Get("Contents"));
            if (cur is PdfArray)
            {
                var arr = (PdfArray)cur;
                var nieuw = new PdfArray();
                nieuw.Items.AddRange(arr.Items);
                // PasToe calls this before VoegPaginastroomToe inserts its leading q, so
                // InhoudIndex still matches the array positions.
                nieuw.Items[st.InhoudIndex] = ref_;
                Pagina.Dict.Set("Contents", nieuw);
            }
            else Pagina.Dict.Set("Contents", ref_);
            // The stream's bytes are updated too, so later raw reads of this stream see the new
            // content.
            st.Inhoud = inhoud;
        }

        string KopieerVorm(Stroom st, byte[] inhoud)
        {
            // The new form is added next to the old one under FbB1, FbB2, …, so other uses of the
            // old form are left as they were.
            var ref_ = new PdfRef(Doc.AddObject(NieuwObject(st.Object, inhoud)), 0);
            var bladen = st.Ouder.Bronnen;
            if (bladen == null) throw new InvalidOperationException("vorm zonder bronnen bij de ouder");
            var vormen = Doc.ResolveDict(bladen.Get("XObject"));
            string naam; int i = 1;
            do naam = "FbB" + i++; while (vormen.Has(naam));
            vormen.Set(naam, ref_);
            return naam;
        }

        static string Ruw(Stroom st, Operand o) => System.Text.Encoding.GetEncoding(28591).GetString(st.Inhoud, o.Start, o.Eind - o.Start);

        /// <summary>
        /// Text built here is turned into bytes with the same single-byte encoding that Ruw uses to
        /// read stream bytes.
        /// </summary>
        static byte[] Latin1(string s) => System.Text.Encoding.GetEncoding(28591).GetBytes(s);

        static string Hex(List<byte> b)
        {
            // Writes the bytes as an uppercase hex string, for example 0x0A 0xFF as <0AFF>.
            var sb = new StringBuilder(b.Count * 2 + 2);
            sb.Append('<');
            foreach (var x in b) sb.Append(x.ToString("X2"));
            return sb.Append('>').ToString();
        }

        static string Getal(double v)
        {
            // Rounds to 3 decimals for TJ numbers, for example -500.0004 becomes -500; "-0"
            // becomes "0".
            string s = Math.Round(v, 3).ToString("0.###", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;
        }

        static string Naam(string n)
        {
            var sb = new StringBuilder("/");
            // Characters outside '!' to '~' and the delimiters are written as # plus two hex
            // digits, for example "F 1" becomes "/F#201".
            foreach (var c in n)
                if (c > ' ' && c < 127 && "()<>[]{}/%#".IndexOf(c) < 0) sb.Append(c);
                else sb.Append('#').Append(((int)c & 255).ToString("X2"));
            return sb.ToString();
        }
    }
}
