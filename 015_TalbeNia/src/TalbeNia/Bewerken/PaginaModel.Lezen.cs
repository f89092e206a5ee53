/*
 * Interprets the content streams of one PDF page and builds a model of them: the graphics and text
 * state per operation, every shown glyph with its position and box, painted paths and images as
 * page elements, state snapshots at ET and EMC, and warnings. Lees builds the model and runs
 * LeesPagina, which decodes and parses each content stream and feeds its operations one by one
 * through Voer to Stap. A Do on a form recurses through Vorm, which saves the caller's state and
 * restores it afterwards. The counter in Getekend lets a closing Q or Do link a q...Q group to an
 * element when exactly one thing was drawn inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalbeNia.Cos;

namespace TalbeNia.Bewerken
{
    /// <summary>
    /// Alle decodeerbare inhoudsstromen van een pagina, de vormen die ze aanroepen, de rekenstand
    /// per opdracht, de tekenbewerkingen, de tekstvakken en de lettertypen.
    /// </summary>
    public sealed class PaginaModel
    {
        /// <summary>
        /// Kind codes stored in PaginaElement.Soort: this one for a painted path, the next for an
        /// image.
        /// </summary>
        private const int SoortVakje = 2;
        private const int SoortBeeld = 3;

        public PdfPage Pagina;
        /// <summary>
        /// State snapshots (CTM and clip) keyed by the place of each ET and of each EMC that closes
        /// an open marker.
        /// </summary>
        public readonly Dictionary<Plek, PuntStaat> Punten = new Dictionary<Plek, PuntStaat>();

        public readonly List<Stroom> Stromen = new List<Stroom>();
        public readonly List<Glyph> Glyphs = new List<Glyph>();
        public readonly List<PaginaElement> Elementen = new List<PaginaElement>();
        public readonly List<string> Waarschuwingen = new List<string>();

        private readonly PdfDocument _doc;
        /// <summary>
        /// Cache keyed by font dictionary, so Lettertype.Maak runs once per dictionary however
        /// often Tf selects it.
        /// </summary>
        private readonly Dictionary<PdfDict, Lettertype> _fonts = new Dictionary<PdfDict, Lettertype>();

        // De staat; (Q) herstelt wat (q) bewaarde.
        private Staat _s = new Staat();
        /// <summary>
        /// Holds the copies pushed by q and by Vorm; Q pops only entries above _stapelBodem.
        /// </summary>
        private readonly Stack<Staat> _stapel = new Stack<Staat>();
        /// <summary>
        /// Vorm sets this to the stack height right after pushing the caller's state, so an
        /// unbalanced Q inside a form cannot pop that saved state or anything below it.
        /// </summary>
        private int _stapelBodem;           // een vorm herstelt niet voorbij zijn eigen begin

        // De tekstmatrix en de matrix van het regelbegin, alleen binnen BT/ET.
        private double[] _tm;
        /// <summary>
        /// Both are null outside BT/ET; Toon uses a null _tm to detect text shown outside a text
        /// object.
        /// </summary>
        private double[] _tlm;

        // Opeenvolgend getekend: een bewerking moet wat onmiddellijk vóór hem getekend is, en niets
        // ertussen, volledig mee kunnen nemen.
        private int _tekeningen;
        /// <summary>
        /// Last drawn object; sh records null here, so a group containing only a shading is never
        /// linked to an element.
        /// </summary>
        private object _laatste;

        // Het markeringsvenster dat op dit moment loopt, de plek waar het begon, en de glyphs die
        // er tot nog toe in gezien zijn. Een BMC/EMC kan om een tekst heen staan en die kop
        // overleven: dan hangt de glyph aan de begridding ervan vast.
        private readonly List<KeyValuePair<string, int>> _markering = new List<KeyValuePair<string, int>>();
        /// <summary>
        /// _markering, _markPlek and _markGlyphs are parallel stacks: index k in each describes the
        /// same open BMC/BDC, and all three are pushed and popped together.
        /// </summary>
        private readonly List<Plek> _markPlek = new List<Plek>();
        private readonly List<List<Glyph>> _markGlyphs = new List<List<Glyph>>();
        /// <summary>
        /// Glyphs shown since the last BT; ET stamps each of them with its own place and then
        /// clears the list.
        /// </summary>
        private readonly List<Glyph> _inBt = new List<Glyph>();

        // Het lopende pad: zijn begrenzingsvak in de bladruimte.
        private double _padL = double.MaxValue, _padO = double.MaxValue, _padR = double.MinValue, _padB = double.MinValue;
        private int _padRechthoeken;
        private bool _padAnders;
        /// <summary>
        /// -1 means no path is under construction; otherwise the index of its first operation in
        /// _padStroom.
        /// </summary>
        private int _padBegin = -1;
        /// <summary>
        /// Set by W or W*; the clip is only applied at the next painting operator, which ends the
        /// path.
        /// </summary>
        private bool _clipVolgt;
        private Stroom _padStroom;

        // De open groepen (q...Q), met de teller van wat al getekend was toen ze opengingen.
        private readonly Stack<QGroep> _qGroepen = new Stack<QGroep>();

        private PaginaModel(PdfDocument doc)
        {
            _doc = doc;
        }

        /// <summary>
        /// The only way to build a model: the constructor is private, and all reading happens here.
        /// </summary>
        public static PaginaModel Lees(PdfDocument doc, PdfPage pagina)
        {
            var m = new PaginaModel(doc) { Pagina = pagina };
            m.LeesPagina();
            return m;
        }

        /// <summary>
        /// Counts every drawing (glyph, element, shading) so SluitGroep can tell how many happened
        /// between two points.
        /// </summary>
        private void Getekend(object wat)
        {
            _tekeningen++;
            _laatste = wat;
        }

        /// <summary>
        /// Links a group to the last drawing only if the counter moved by exactly one since the
        /// group opened and that drawing is a PaginaElement. Example: teller 5 and _tekeningen 6
        /// means one drawing; 5 and 7 means two, and nothing is linked.
        /// </summary>
        private void SluitGroep(Stroom st, int begin, int eind, int teller, double[] ctm, double[] clipVak, int clipSoort)
        {
            var el = _laatste as PaginaElement;
            if (_tekeningen - teller != 1 || el == null) return;   // niets of meer dan één getekend

            el.GroepStroom = st;
            el.GroepBegin = begin;
            el.GroepEind = eind;
            el.GroepCtm = ctm;
            el.GroepClipVak = clipVak;
            el.GroepClipSoort = clipSoort;
        }

        private void LeesPagina()
        {
            // De bronnen kunnen op het pagina-object staan of vererfd zijn via de Pages-boom.
            var res = _doc.ResolveDict(Pagina.Dict.Get("Resources")) ?? (Pagina.Resources != null ? _doc.ResolveDict(Pagina.Resources) : null);

            // Alle inhoudsstromen, in de volgorde waarin ze bij de pagina horen.
            var streams = new List<Tuple<PdfRef, PdfStream, int>>();
            // Contents is either an array of streams or a single stream; array members that do not
            // resolve to a stream are skipped, but each kept stream keeps its position i in the
            // array, and a single stream gets -1.
            var content = Pagina.Dict.Get("Contents");
            var c = _doc.Resolve(content);
            if (c is PdfArray arr)
            {
                var items = arr.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    var s = _doc.Resolve(items[i]) as PdfStream;
                    if (s != null) streams.Add(Tuple.Create(items[i] as PdfRef, s, i));
                }
            }
            else if (c is PdfStream cs)
            {
                streams.Add(Tuple.Create(content as PdfRef, cs, -1));
            }

            // The leftover operands of one stream are handed to the parse of the next, and what
            // that parse leaves over comes back in rest; anything still left after the last stream
            // is reported.
            List<Operand> rest = null;
            foreach (var t in streams)
            {
                var st = new Stroom
                {
                    Index = Stromen.Count,
                    Ref = t.Item1,
                    Object = t.Item2,
                    Bronnen = res,
                    InhoudIndex = t.Item3,
                };
                // A stream that cannot be decoded still becomes a Stroom, with empty content, so
                // stream indexes stay in step with the Contents array.
                try { st.Inhoud = t.Item2.GetDecoded(_doc.Resolve); }
                catch (Exception ex) { Waarschuwingen.Add(st.Pad + ": niet te decoderen (" + ex.Message + ")"); st.Inhoud = new byte[0]; }

                st.Opdrachten = Inhoud.Lees(st.Inhoud, rest, out rest);
                Stromen.Add(st);
                // Each stream is executed right after parsing; the graphics state, the q stack and
                // the marker stacks are not reset, so they carry on into the next stream.
                Voer(st, 0);
            }
            if (rest != null)
                Waarschuwingen.Add("operanden zonder operator aan het eind van de inhoud");
        }

        private void Voer(Stroom st, int diepte)
        {
            // Nesting is limited to 12 levels of forms; deeper forms are reported and not
            // executed.
            if (diepte > 12) { Waarschuwingen.Add(st.Pad + ": te diep geneste vormen"); return; }
            for (int i = 0; i < st.Opdrachten.Count; i++)
            {
                var o = st.Opdrachten[i];
                // A failure in one operation becomes a warning naming stream, index and operator,
                // and execution continues with the next operation.
                try { Stap(st, i, o, diepte); }
                catch (Exception ex) { Waarschuwingen.Add(st.Pad + " #" + i + " " + o.Op + ": " + ex.Message); }
            }
        }

        private void Stap(Stroom st, int i, Opdracht o, int diepte)
        {
            // Operands are read counting from the end (n-1, n-2, ...), so surplus leading operands
            // are ignored, and an operator with too few operands changes nothing.
            int n = o.Operanden.Count;
            string op = o.Op;
            switch (op)
            {
                case "q":
                    // Besides the state copy, the group remembers the drawing counter and the CTM
                    // and clip at the q, for SluitGroep at the matching Q.
                    _qGroepen.Push(new QGroep { St = st, Op = i, Teller = _tekeningen, Ctm = (double[])_s.Ctm.Clone(), ClipVak = _s.ClipVak, ClipSoort = _s.ClipSoort });
                    _stapel.Push(_s.Kopie());
                    break;
                case "Q":
                    // A Q with nothing of its own on the stack (count at or below the bottom)
                    // leaves the state unchanged.
                    if (_stapel.Count > _stapelBodem) _s = _stapel.Pop();
                    // A group is only closed by a Q in the stream where its q stood; a Q in
                    // another stream leaves the group open.
                    if (_qGroepen.Count > 0 && ReferenceEquals(_qGroepen.Peek().St, st))
                    {
                        var gr = _qGroepen.Pop();
                        SluitGroep(st, gr.Op, i, gr.Teller, gr.Ctm, gr.ClipVak, gr.ClipSoort);
                    }
                    break;
                case "sh": Getekend(null); break;  // (schildering valt buiten wat we kunnen nemen)

                case "cm":
                    // The new matrix is multiplied in front of the CTM. Example: cm 1 0 0 1 10 20
                    // on the identity gives [1 0 0 1 10 20].
                    if (n >= 6) _s.Ctm = Mul(M6(o, n - 6), _s.Ctm);
                    break;
                case "W*": case "W":
                    _s.Clip = true;
                    _clipVolgt = true;
                    break;
                case "re":
                    // The first path operation marks where the path begins and in which stream.
                    if (_padBegin < 0) { _padBegin = i; _padStroom = st; }
                    if (n >= 4)
                    {
                        double x = o.Getal(n - 4), y = o.Getal(n - 3), w = o.Getal(n - 2), h = o.Getal(n - 1);
                        PadPunt(x, y); PadPunt(x + w, y); PadPunt(x + w, y + h); PadPunt(x, y + h);
                        _padRechthoeken++;
                        // With both an off-diagonal and a diagonal CTM entry non-zero, the
                        // rectangle is turned away from the axes, so the path no longer counts as
                        // a plain rectangle; a 90° turn, where a and d are 0, keeps it
                        // axis-aligned.
                        if ((Math.Abs(_s.Ctm[1]) > 1e-9 || Math.Abs(_s.Ctm[2]) > 1e-9) && (Math.Abs(_s.Ctm[0]) > 1e-9 || Math.Abs(_s.Ctm[3]) > 1e-9)) _padAnders = true;
                    }
                    break;
                case "l":
                case "m":
                    if (_padBegin < 0) { _padBegin = i; _padStroom = st; }
                    // Any line or move makes the path something other than plain rectangles.
                    if (n >= 2) { PadPunt(o.Getal(n - 2), o.Getal(n - 1)); _padAnders = true; }
                    break;
                case "c":
                    if (_padBegin < 0) { _padBegin = i; _padStroom = st; }
                    // Control points are added to the box as well, so the box of a curve can be
                    // larger than the curve itself.
                    if (n >= 6) { PadPunt(o.Getal(n - 6), o.Getal(n - 5)); PadPunt(o.Getal(n - 4), o.Getal(n - 3)); PadPunt(o.Getal(n - 2), o.Getal(n - 1)); _padAnders = true; }
                    break;
                case "v": case "y":
                    if (_padBegin < 0) { _padBegin = i; _padStroom = st; }
                    if (n >= 4) { PadPunt(o.Getal(n - 4), o.Getal(n - 3)); PadPunt(o.Getal(n - 2), o.Getal(n - 1)); _padAnders = true; }
                    break;
                case "f*": case "f": case "F":
                case "B*": case "B": case "b*": case "b":
                case "s": case "S": case "n":
                    // An element is only made for a visible painting (not n), when no clip is
                    // pending, the path began in this same stream and its box is not empty; a path
                    // that also sets a clip yields no element.
                    if (op != "n" && !_clipVolgt && _padBegin >= 0 && ReferenceEquals(_padStroom, st) && _padL <= _padR)
                    {
                        Elementen.Add(new PaginaElement
                        {
                            Soort = SoortVakje,
                            Volgorde = Elementen.Count + Glyphs.Count,
                            Stroom = st,
                            Eerste = _padBegin,
                            Laatste = i,
                            Links = _padL, Onder = _padO, Rechts = _padR, Boven = _padB,
                            Ctm = (double[])_s.Ctm.Clone(),
                            ClipVak = _s.ClipVak,
                            ClipSoort = _s.ClipSoort,
                        });
                        Getekend(Elementen[Elementen.Count - 1]);
                    }
                    _padBegin = -1; _padStroom = null;
                    // The pending clip uses the box of the path just ended, so it must run before
                    // the path box is reset.
                    if (_clipVolgt) { PasClipToe(); _clipVolgt = false; }
                    _padL = _padO = double.MaxValue; _padR = _padB = double.MinValue;
                    _padRechthoeken = 0; _padAnders = false; _clipVolgt = false;
                    break;

                case "gs":
                {
                    // A new list instead of Add on the old one: saved copies from Staat.Kopie
                    // share the list reference, and replacing it keeps their list unchanged.
                    var lijst = new List<Plek>(_s.Gs);
                    lijst.Add(new Plek(st, i));
                    _s.Gs = lijst;
                    break;
                }
                // A new stroke colour space voids the previous stroke value; RG, G and K below set
                // space and value in one operation, so no separate space is kept.
                case "CS": _s.LijnRuimte = new Plek(st, i); _s.LijnWaarde = null; break;
                case "SC": case "SCN": _s.LijnWaarde = new Plek(st, i); break;
                case "RG": case "G": case "K": _s.LijnRuimte = null; _s.LijnWaarde = new Plek(st, i); break;
                // Each BT restarts both text matrices at the identity and forgets any pending text
                // clip.
                case "BT": _tm = Id(); _tlm = Id(); _clipNaEt = false; _inBt.Clear(); break;
                case "ET":
                    _tm = null; _tlm = null;
                    foreach (var g in _inBt) g.Et = new Plek(st, i);
                    _inBt.Clear();
                    // A text render mode with clipping seen inside this BT/ET turns the clip on at
                    // ET, with kind 3.
                    if (_clipNaEt) { _s.Clip = true; _s.ClipSoort = 3; }
                    Punten[new Plek(st, i)] = PuntNu();
                    break;

                // Tekststaat
                case "Tf":
                    // Tf takes the size as the last operand and the font name just before it.
                    if (n >= 2) { _s.Tfs = o.Getal(n - 1); _s.FontNaam = o.Naam(n - 2); _s.Font = Font(st.Bronnen, _s.FontNaam); }
                    break;
                case "Tc": if (n >= 1) _s.Tc = o.Getal(n - 1); break;
                case "Tw": if (n >= 1) _s.Tw = o.Getal(n - 1); break;
                // Tz is a percentage: 100 becomes 1.
                case "Tz": if (n >= 1) _s.Th = o.Getal(n - 1) / 100; break;
                case "TL": if (n >= 1) _s.Tl = o.Getal(n - 1); break;
                case "Ts": if (n >= 1) _s.Ts = o.Getal(n - 1); break;
                case "Tr": if (n >= 1) _s.Tr = (int)o.Getal(n - 1); break;
                case "Td":
                    // The offset is applied in front of the line matrix, and the text matrix
                    // restarts from the new line start. Example: identity and Td 0 -14 gives [1 0
                    // 0 1 0 -14].
                    if (n >= 2) { _tlm = Mul(Trans(o.Getal(n - 2), o.Getal(n - 1)), _tlm ?? Id()); _tm = (double[])_tlm.Clone(); }
                    break;
                case "TD":
                    // TD also sets the leading to minus ty: TD 0 -14 gives Tl 14 before moving.
                    if (n >= 2) { _s.Tl = -o.Getal(n - 1); _tlm = Mul(Trans(o.Getal(n - 2), o.Getal(n - 1)), _tlm ?? Id()); _tm = (double[])_tlm.Clone(); }
                    break;
                case "Tm":
                    if (n >= 6) { _tlm = M6(o, n - 6); _tm = (double[])_tlm.Clone(); }
                    break;
                case "T*":
                    // T* moves to the next line by -Tl, using the leading set by TL or TD.
                    _tlm = Mul(Trans(0, -_s.Tl), _tlm ?? Id()); _tm = (double[])_tlm.Clone();
                    break;
                case "Tj":
                    if (n >= 1 && o.Operanden[n - 1].Soort == OperandSoort.Tekst)
                        Toon(st, i, n - 1, o.Operanden[n - 1].Tekst, false);
                    break;
                case "'":
                    _tlm = Mul(Trans(0, -_s.Tl), _tlm ?? Id()); _tm = (double[])_tlm.Clone();
                    if (n >= 1 && o.Operanden[n - 1].Soort == OperandSoort.Tekst) Toon(st, i, n - 1, o.Operanden[n - 1].Tekst, false);
                    break;
                case "\"":
                    // The " operator takes word spacing and character spacing from its first two
                    // of three operands before the line move and the show.
                    if (n >= 3) { _s.Tw = o.Getal(n - 3); _s.Tc = o.Getal(n - 2); }
                    _tlm = Mul(Trans(0, -_s.Tl), _tlm ?? Id()); _tm = (double[])_tlm.Clone();
                    if (n >= 1 && o.Operanden[n - 1].Soort == OperandSoort.Tekst) Toon(st, i, n - 1, o.Operanden[n - 1].Tekst, false);
                    break;
                case "TJ":
                    if (n >= 1 && o.Operanden[n - 1].Soort == OperandSoort.Array)
                    {
                        var items = o.Operanden[n - 1].Items;
                        // One TJ counts as one show: Toon with inTj true does not increment
                        // _tonen, so all strings in the array share one Tonen number.
                        _tonen++;
                        for (int d = 0; d < items.Count; d++)
                        {
                            // A number moves the text matrix by -number/1000 × Tfs × Th. Example:
                            // -250 at Tfs 12 and Th 1 moves 3 units to the right.
                            if (items[d].Soort == OperandSoort.Getal) _tm = Mul(Trans(-items[d].Getal / 1000.0 * _s.Tfs * _s.Th, 0), _tm ?? Id());
                            else if (items[d].Soort == OperandSoort.Tekst) Toon(st, i, d, items[d].Tekst, true);
                        }
                    }
                    break;

                // Kleur
                case "g":
                    // g, rg and k each set a whole device colour: the packed RGB value, the
                    // component count, no pattern, no separate colour space, and this place as the
                    // colour value.
                    if (n >= 1) { _s.Vul = Grijs(o.Getal(n - 1)); _s.VulComponenten = 1; _s.Patroon = false; _s.VulRuimte = null; _s.VulWaarde = new Plek(st, i); }
                    break;
                case "rg":
                    if (n >= 3) { _s.Vul = Rgb(o.Getal(n - 3), o.Getal(n - 2), o.Getal(n - 1)); _s.VulComponenten = 3; _s.Patroon = false; _s.VulRuimte = null; _s.VulWaarde = new Plek(st, i); }
                    break;
                case "k":
                    if (n >= 4) { _s.Vul = Cmyk(o.Getal(n - 4), o.Getal(n - 3), o.Getal(n - 2), o.Getal(n - 1)); _s.VulComponenten = 4; _s.Patroon = false; _s.VulRuimte = null; _s.VulWaarde = new Plek(st, i); }
                    break;
                case "cs":
                    if (n >= 1)
                    {
                        _s.VulComponenten = Componenten(st.Bronnen, o.Naam(n - 1), out _s.Patroon);
                        // Cmyk(0, 0, 0, 1) also yields 0, so the fill starts as black in every
                        // case until sc or scn sets a value.
                        _s.Vul = _s.VulComponenten == 4 ? Cmyk(0, 0, 0, 1) : 0;  // zwart bij een onbehandelde kleurruimte
                        _s.VulRuimte = new Plek(st, i);
                        _s.VulWaarde = null;
                    }
                    break;
                case "sc":
                case "scn":
                {
                    _s.VulWaarde = new Plek(st, i);
                    var goed = new List<double>();
                    // Only numeric operands count, so the pattern name of scn is skipped; with no
                    // numbers the fill stays as it was.
                    foreach (var op2 in o.Operanden) if (op2.Soort == OperandSoort.Getal) goed.Add(op2.Getal);
                    // Four or more numbers are read as CMYK only when the current space has 4
                    // components; otherwise the first three count as RGB, or the first one as
                    // gray.
                    if (goed.Count >= 4 && _s.VulComponenten == 4) _s.Vul = Cmyk(goed[0], goed[1], goed[2], goed[3]);
                    else if (goed.Count >= 3) _s.Vul = Rgb(goed[0], goed[1], goed[2]);
                    else if (goed.Count >= 1) _s.Vul = Grijs(goed[0]);
                    break;
                }
                case "BMC":
                    // BMC has no properties, so its MCID is -1; the tag comes from the first
                    // operand, empty when that is not a name.
                    _markering.Add(new KeyValuePair<string, int>(o.Naam(0) ?? "", -1));
                    _markPlek.Add(new Plek(st, i));
                    _markGlyphs.Add(new System.Collections.Generic.List<Glyph>());
                    break;
                case "BDC":
                    _markering.Add(new KeyValuePair<string, int>(o.Naam(0) ?? "", Mcid(st.Bronnen, o)));
                    _markPlek.Add(new Plek(st, i));
                    _markGlyphs.Add(new System.Collections.Generic.List<Glyph>());
                    break;
                case "EMC":
                    // An EMC without an open marker is ignored.
                    if (_markering.Count > 0)
                    {
                        // Only glyphs attached to this marker level, the ones that took their MCID
                        // from it, get its end place.
                        foreach (var g in _markGlyphs[_markGlyphs.Count - 1]) g.McidEinde = new Plek(st, i);
                        _markering.RemoveAt(_markering.Count - 1);
                        _markPlek.RemoveAt(_markPlek.Count - 1);
                        _markGlyphs.RemoveAt(_markGlyphs.Count - 1);
                        Punten[new Plek(st, i)] = PuntNu();
                    }
                    break;

                case "Do":
                    if (n >= 1 && o.Operanden[n - 1].Soort == OperandSoort.Naam)
                    {
                        string nm = o.Operanden[n - 1].Naam;
                        // A name that is an image in the XObject resources becomes an image
                        // element; every other name is tried as a form.
                        if (IsBeeld(st.Bronnen, nm)) VoegBeeldToe(st, i, nm, false);
                        else Vorm(st, i, nm, diepte);
                    }
                    break;
                // An inline image gets no name and, like a named image, covers the unit square
                // under the CTM.
                case "BI": VoegBeeldToe(st, i, null, true); break;
            }
        }

        // ---------- tonen ----------

        private int _tonen;
        /// <summary>
        /// Set when text is shown with render mode 4 or higher; ET then turns the clip on.
        /// </summary>
        private bool _clipNaEt;

        private void Toon(Stroom st, int opdracht, int element, byte[] tekst, bool inTj)
        {
            // Text outside BT/ET is reported and dropped.
            if (_tm == null) { Waarschuwingen.Add(st.Pad + " #" + opdracht + ": tekst buiten BT/ET"); return; }
            // The show counter is raised before the font check, so a show without a font still
            // uses up a number.
            if (!inTj) _tonen++;
            var f = _s.Font;
            if (f == null) { Waarschuwingen.Add(st.Pad + " #" + opdracht + ": tekst zonder font"); return; }
            if (_s.Tr >= 4) _clipNaEt = true;

            // The font splits the bytes into codes, each with its value, byte offset and length.
            foreach (var c in f.Codes(tekst))
            {
                double b = f.Breedte(c.Waarde);
                // De tekstruimte naar de bladruimte.
                var tmCtm = Mul(_tm, _s.Ctm);
                // De grondmatrix: Tfs, Tz en Ts vóór de tekstmatrix.
                var grond = Mul(new[] { _s.Tfs * _s.Th, 0, 0, _s.Tfs, 0, _s.Ts }, tmCtm);
                // The advance in text space: width × size plus character spacing, plus word
                // spacing for a word space, all scaled by Th. Example: width 0.5, Tfs 10, Tc 0, Th
                // 1 gives 5.
                double adv = (b * _s.Tfs + _s.Tc + (Lettertype.IsWoordSpatie(c) ? _s.Tw : 0)) * _s.Th;

                // The glyph stores a copy of the text state, the colour, the graphics state places
                // and both matrices as they were when it was shown.
                var g = new Glyph
                {
                    Tekst = f.Unicode(c.Waarde),
                    Code = c.Waarde,
                    Lettertype = f,
                    FontNaam = _s.FontNaam,
                    Stroom = st,
                    Opdracht = opdracht,
                    Element = element,
                    ByteOffset = c.Offset,
                    ByteLengte = c.Lengte,
                    Tonen = _tonen,
                    Tfs = _s.Tfs,
                    Tc = _s.Tc,
                    Tw = _s.Tw,
                    Th = _s.Th,
                    Ts = _s.Ts,
                    Tr = _s.Tr,
                    KleurRgb = _s.Vul,
                    Clip = _s.Clip,
                    Leeg = f.Type0 && c.Lengte == 2 && c.Waarde == 0xFFFF,
                    Tm = (double[])_tm.Clone(),
                    Ctm = (double[])_s.Ctm.Clone(),
                    KleurOps = _s.KleurOps(),
                    GsOps = _s.Gs,
                    ClipVak = _s.ClipVak,
                    ClipSoort = _s.ClipVak == null && _s.ClipSoort == 0 ? 0 : _s.ClipSoort,
                };
            // Remembered so ET can stamp this glyph with its own place.
            _inBt.Add(g);
            if (_markering.Count > 0)
            {
                // The innermost open marker with an MCID of 0 or more supplies MCID and tag, and
                // the glyph joins that level's list so its EMC can stamp the end.
                for (int i = _markering.Count - 1; i >= 0; i--) if (_markering[i].Value >= 0) { g.Mcid = _markering[i].Value; g.Tag = _markering[i].Key; _markGlyphs[i].Add(g); break; }
                // Without any marker that has an MCID, the tag comes from the innermost open
                // marker.
                if (g.Tag == null) g.Tag = _markering[_markering.Count - 1].Key;
                g.Markeringen = new List<Plek>(_markPlek);
            }
                    // The origin is (0,0) through the base matrix, so text rise Ts shifts it up;
                    // the end point adds the advance, measured through Tm × CTM without the rise.
                    Punt(grond, 0, 0, out g.X, out g.Y);
                    Punt(tmCtm, adv, 0, out double ex, out double ey);
                    Punt(tmCtm, 0, 0, out double bx, out double by);
                    g.EindX = g.X + (ex - bx);
                    g.EindY = g.Y + (ey - by);
                    // The angle in degrees of the base matrix's x axis in page space.
                    g.Hoek = Math.Atan2(grond[1], grond[0]) * 180 / Math.PI;
                    // The size in page space is |Tfs| × the square root of |det(Tm × CTM)|.
                    // Example: Tfs 12 and a text matrix scaling by 2 gives det 4, root 2, size 24;
                    // a near-zero result falls back to |Tfs|.
                    g.Korps = Math.Abs(_s.Tfs) * Math.Sqrt(Math.Abs(tmCtm[0] * tmCtm[3] - tmCtm[1] * tmCtm[2]));
                    if (g.Korps < 0.001) g.Korps = Math.Abs(_s.Tfs);

                    // Het kader: breedte, daling en stijging in het schrift, het schriftvak in het geheel.
                    double w = b;
                    // The four corners from descent to ascent over the width pass through the base
                    // matrix, and their extremes form the glyph box in page space.
                    var px = new double[4];
                    var py = new double[4];
                    Punt(grond, 0, f.Daling, out px[0], out py[0]);
                    Punt(grond, w, f.Daling, out px[1], out py[1]);
                    Punt(grond, w, f.Stijging, out px[2], out py[2]);
                    Punt(grond, 0, f.Stijging, out px[3], out py[3]);
                    g.Links = Math.Min(Math.Min(px[0], px[1]), Math.Min(px[2], px[3]));
                    g.Rechts = Math.Max(Math.Max(px[0], px[1]), Math.Max(px[2], px[3]));
                    g.Onder = Math.Min(Math.Min(py[0], py[1]), Math.Min(py[2], py[3]));
                    g.Boven = Math.Max(Math.Max(py[0], py[1]), Math.Max(py[2], py[3]));

                    Glyphs.Add(g);
                    Getekend(g);

                    // Het begin van het volgende teken: (tx + (b*Tfs + Tc + ...)*Th, 0) staat in de tekstruimte.
                    _tm = Mul(Trans(adv, 0), _tm);
            }
        }

        /// <summary>Het lettertype voor een naam uit /Resources /Font.</summary>
        private Lettertype Font(PdfDict bronnen, string naam)
        {
            // A missing resources dictionary or name gives no font and no warning; a name absent
            // from /Font gives a warning.
            if (bronnen == null || naam == null) return null;
            var ft = _doc.ResolveDict(bronnen.Get("Font"));
            var d = ft != null ? _doc.ResolveDict(ft.Get(naam)) : null;
            if (d == null) { Waarschuwingen.Add("font /" + naam + " ontbreekt in de bronnen"); return null; }
            Lettertype f;
            if (!_fonts.TryGetValue(d, out f)) { f = Lettertype.Maak(_doc, d); _fonts[d] = f; }
            return f;
        }

        /// <summary>
        /// The MCID comes from the second operand: a number under MCID in an inline dictionary, or
        /// the MCID of the named entry in /Properties; otherwise -1.
        /// </summary>
        private int Mcid(PdfDict bronnen, Opdracht o)
        {
            if (o.Operanden.Count < 2) return -1;
            var p = o.Operanden[1];
            if (p.Soort == OperandSoort.Dict)
            {
                var d = p.Zoek("MCID");
                return d != null && d.Soort == OperandSoort.Getal ? (int)d.Getal : -1;
            }
            if (p.Soort == OperandSoort.Naam && bronnen != null)
            {
                var ei = _doc.ResolveDict(bronnen.Get("Properties"));
                var d = ei != null ? _doc.ResolveDict(ei.Get(p.Naam)) : null;
                if (d != null) return d.IntValue("MCID", -1);
            }
            return -1;
        }

        /// <summary>Het aantal kleurcomponenten van een onbehandelde kleurruimte.</summary>
        private int Componenten(PdfDict bronnen, string naam, out bool patroon)
        {
            // Standard names and their short forms are answered directly; other names are looked
            // up under /ColorSpace, and anything not recognised counts as one component.
            patroon = false;
            switch (naam)
            {
                case "DeviceGray": case "G": return 1;
                case "DeviceRGB": case "RGB": return 3;
                case "DeviceCMYK": case "CMYK": return 4;
                case "Pattern": patroon = true; return 0;
            }
            var cs = bronnen != null ? _doc.ResolveDict(bronnen.Get("ColorSpace")) : null;
            var a = cs != null ? _doc.Resolve(cs.Get(naam)) as PdfArray : null;
            if (a != null && a.Count > 0)
            {
                var soort = (_doc.Resolve(a.Items[0]) as PdfName)?.Value;
                if (soort == "ICCBased" && a.Count > 1)
                {
                    var icc = _doc.Resolve(a.Items[1]) as PdfStream;
                    return icc != null ? icc.Dict.IntValue("N", 3) : 3;
                }
                if (soort == "Pattern") { patroon = true; return 0; }
                if (soort == "Separation") return 1;
                if (soort == "CalRGB" || soort == "Lab") return 3;
                if (soort == "CalGray") return 1;
                if (soort == "Indexed") return 1;
                if (soort == "DeviceN" && a.Count > 1)
                {
                    var n = _doc.Resolve(a.Items[1]) as PdfArray;
                    return n != null ? n.Count : 1;
                }
            }
            return 1;
        }

        // ---------- vormen en beelden ----------

        private void Vorm(Stroom ouder, int opdracht, string naam, int diepte)
        {
            // Only forms are executed here: anything that is missing or is not of subtype Form is
            // skipped without a warning.
            if (ouder.Bronnen == null) return;
            var xo = _doc.ResolveDict(ouder.Bronnen.Get("XObject"));
            if (xo == null) return;
            var d = xo.Get(naam);
            var s = _doc.Resolve(d) as PdfStream;
            if (s == null || s.Dict.NameValue("Subtype") != "Form") return;

            // Een vorm die zichzelf (via een keten) aanroept, zou oneindig doorgaan.
            for (var z = ouder; z != null; z = z.Ouder)
                if (ReferenceEquals(z.Object, s)) { Waarschuwingen.Add(ouder.Pad + ": vorm /" + naam + " roept zichzelf aan"); return; }

            // A form stream gets its own resources, or those of its caller when it has none, and
            // is linked to the caller and the Do operation.
            var st = new Stroom
            {
                Index = Stromen.Count,
                Ref = d as PdfRef,
                Object = s,
                Ouder = ouder,
                OuderOpdracht = opdracht,
                VormNaam = naam,
                Bronnen = _doc.ResolveDict(s.Dict.Get("Resources")) ?? ouder.Bronnen,
            };
            // Unlike a page stream, an undecodable form is reported and not added to Stromen at
            // all.
            try { st.Inhoud = s.GetDecoded(_doc.Resolve); }
            catch (Exception ex) { Waarschuwingen.Add(st.Pad + ": niet te decoderen (" + ex.Message + ")"); return; }
            st.Opdrachten = Inhoud.Lees(st.Inhoud);
            Stromen.Add(st);

            var tellerA = _tekeningen;
            int stapelA = _stapel.Count, qA = _qGroepen.Count;
            var ctmA = (double[])_s.Ctm.Clone();
            // Een vorm erft de staat, maar wijzigt hem niet voor wie hem aanroept.
            _stapel.Push(_s.Kopie());
            // Everything that the form might change is recorded first: drawing counter, stack
            // heights, CTM, stack bottom, text matrices and open markers.
            int bodemA = _stapelBodem;
            _stapelBodem = _stapel.Count;
            // De tekstmatrices van wie hem aanroept komen na de vorm terug.
            var tmA = _tm; var tlmA = _tlm;
            // The form Matrix is multiplied in front of the CTM, and the BBox then passes through
            // the new CTM and narrows the clip as a single rectangle.
            int mA = _markering.Count;
            var m = _doc.Resolve(s.Dict.Get("Matrix")) as PdfArray;
            if (m != null && m.Count == 6) _s.Ctm = Mul(new[] { m.NumAt(0), m.NumAt(1), m.NumAt(2), m.NumAt(3), m.NumAt(4), m.NumAt(5) }, _s.Ctm);
            var bb = _doc.Resolve(s.Dict.Get("BBox")) as PdfArray;
            if (bb != null && bb.Count == 4)
            {
                double x0 = bb.NumAt(0), y0 = bb.NumAt(1), x1 = bb.NumAt(2), y1 = bb.NumAt(3);
                PadPunt(x0, y0); PadPunt(x1, y0); PadPunt(x1, y1); PadPunt(x0, y1);
                _padRechthoeken = 1;
                _padAnders = (Math.Abs(_s.Ctm[1]) > 1e-9 || Math.Abs(_s.Ctm[2]) > 1e-9) && (Math.Abs(_s.Ctm[0]) > 1e-9 || Math.Abs(_s.Ctm[3]) > 1e-9);
                PasClipToe();
                _padL = _padO = double.MaxValue; _padR = _padB = double.MinValue;
                _padRechthoeken = 0; _padAnders = false;
            }
            Voer(st, diepte + 1);
            while (_stapel.Count > stapelA + 1) _stapel.Pop();
            // Entries pushed by unbalanced q inside the form are popped off first, along with its
            // open groups, before the caller's state is restored.
            _stapelBodem = bodemA;
            while (_qGroepen.Count > qA) _qGroepen.Pop();
            // This pop restores the state copy pushed before the form ran.
            _s = _stapel.Pop();
            // A form that drew exactly one element links it to a group that starts and ends at the
            // Do, with the CTM from before the form Matrix.
            SluitGroep(ouder, opdracht, opdracht, tellerA, ctmA, _s.ClipVak, _s.ClipSoort);
            _tm = tmA; _tlm = tlmA;
            while (_markering.Count > mA) { _markering.RemoveAt(_markering.Count - 1); _markPlek.RemoveAt(_markPlek.Count - 1); _markGlyphs.RemoveAt(_markGlyphs.Count - 1); }
        }

        private bool IsBeeld(PdfDict bronnen, string naam)
        {
            var xo = bronnen != null ? _doc.ResolveDict(bronnen.Get("XObject")) : null;
            var s = xo != null ? _doc.Resolve(xo.Get(naam)) as PdfStream : null;
            return s != null && s.Dict.NameValue("Subtype") == "Image";
        }

        private void VoegBeeldToe(Stroom st, int i, string naam, bool inline)
        {
            // Het vlak tussen (0,0) en (1,1) in de bladruimte.
            var px = new double[4];
            // The image occupies the unit square under the CTM; its four corners in page space
            // give the element box.
            var py = new double[4];
            Punt(_s.Ctm, 0, 0, out px[0], out py[0]);
            Punt(_s.Ctm, 1, 0, out px[1], out py[1]);
            Punt(_s.Ctm, 1, 1, out px[2], out py[2]);
            Punt(_s.Ctm, 0, 1, out px[3], out py[3]);
            Elementen.Add(new PaginaElement
            {
                Soort = SoortBeeld,
                Volgorde = Elementen.Count + Glyphs.Count,
                Stroom = st,
                Eerste = i,
                Laatste = i,
                Naam = naam,
                Inline = inline,
                Links = Math.Min(Math.Min(px[0], px[1]), Math.Min(px[2], px[3])),
                Rechts = Math.Max(Math.Max(px[0], px[1]), Math.Max(px[2], px[3])),
                Onder = Math.Min(Math.Min(py[0], py[1]), Math.Min(py[2], py[3])),
                Boven = Math.Max(Math.Max(py[0], py[1]), Math.Max(py[2], py[3])),
                Ctm = (double[])_s.Ctm.Clone(),
                ClipVak = _s.ClipVak,
                ClipSoort = _s.ClipSoort,
            });
            Getekend(Elementen[Elementen.Count - 1]);
        }

        // ---------- het lopende pad ----------

        private void PadPunt(double x, double y)
        {
            // Each point goes through the CTM current at that moment, so a cm between path
            // operations only affects later points.
            double px, py;
            Punt(_s.Ctm, x, y, out px, out py);
            if (px < _padL) _padL = px;
            if (px > _padR) _padR = px;
            if (py < _padO) _padO = py;
            if (py > _padB) _padB = py;
        }

        /// <summary>
        /// Applies the box of the current path as the clip: an empty path gives a zero box of kind
        /// 1, one axis-aligned rectangle gives kind 1, any other path kind 2.
        /// </summary>
        private void PasClipToe()
        {
            if (_padL > _padR) { _s.ClipVak = new double[4]; _s.ClipSoort = 1; return; }  // leeg pad: niets te zien
            // Eén rechthoek zonder schuine draaiing geeft soort 1, elk ander pad soort 2.
            int soort = _padRechthoeken == 1 && !_padAnders ? 1 : 2;
            // The new box is intersected with the clip already in force. Example: existing
            // [0,0,100,100] and path [50,50,200,200] give [50,50,100,100].
            var nw = new[] { _padL, _padO, _padR, _padB };
            // Het begrenzingsvak van de clip is de doorsnede met wat al gold.
            if (_s.ClipVak != null)
            {
                nw[0] = Math.Max(nw[0], _s.ClipVak[0]);
                nw[1] = Math.Max(nw[1], _s.ClipVak[1]);
                nw[2] = Math.Min(nw[2], _s.ClipVak[2]);
                nw[3] = Math.Min(nw[3], _s.ClipVak[3]);
            }
            // The clip array is replaced, never changed in place, so saved state copies that share
            // the old array keep it; the kind only rises, never falls.
            _s.ClipVak = nw;
            _s.ClipSoort = Math.Max(_s.ClipSoort, soort);
        }

        private PuntStaat PuntNu()
        {
            return new PuntStaat { Ctm = (double[])_s.Ctm.Clone(), ClipVak = _s.ClipVak, ClipSoort = _s.ClipSoort };
        }

        /// <summary>
        /// The graphics and text state; q and Vorm save it with Kopie, which copies only the CTM
        /// array, while ClipVak and Gs stay shared and are only ever replaced.
        /// </summary>
        private sealed class Staat
        {
            public double[] Ctm = Id();
            public Lettertype Font;
            public string FontNaam;
            public double Tc, Tw, Tl, Ts, Tfs = 1, Th = 1;
            public int Tr;
            public int Vul;
            public int VulComponenten = 1;
            public bool Patroon;
            public bool Clip;
            public Plek? VulRuimte, VulWaarde, LijnRuimte, LijnWaarde;
            public double[] ClipVak;
            public int ClipSoort;
            public List<Plek> Gs = new List<Plek>();
            public Staat Kopie() { var k = (Staat)MemberwiseClone(); k.Ctm = (double[])Ctm.Clone(); return k; }
            /// <summary>
            /// The places of the colour operators in force, in the order fill space, fill value,
            /// stroke space, stroke value, leaving out any that are unset.
            /// </summary>
            public List<Plek> KleurOps()
            {
                var r = new List<Plek>(4);
                if (VulRuimte != null) r.Add(VulRuimte.Value);
                if (VulWaarde != null) r.Add(VulWaarde.Value);
                if (LijnRuimte != null) r.Add(LijnRuimte.Value);
                if (LijnWaarde != null) r.Add(LijnWaarde.Value);
                return r;
            }
        }

        /// <summary>
        /// An open q: its stream, its operation index, the drawing counter at that moment and the
        /// CTM and clip in force then.
        /// </summary>
        private sealed class QGroep
        {
            public Stroom St;
            public int Op;
            public int Teller;
            public double[] Ctm;
            public double[] ClipVak;
            public int ClipSoort;
        }

        /// <summary>
        /// Matrix product in PDF order [a b c d e f]: the result applies a first and then b.
        /// Example: Trans(10, 0) times the identity gives [1 0 0 1 10 0].
        /// </summary>
        internal static double[] Mul(double[] a, double[] b)
        {
            return new[]
            {
                a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3],
                a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3],
                a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5],
            };
        }

        /// <summary>
        /// Maps (x, y) to (x·a + y·c + e, x·b + y·d + f).
        /// </summary>
        private static void Punt(double[] m, double x, double y, out double px, out double py)
        {
            px = x * m[0] + y * m[2] + m[4];
            py = x * m[1] + y * m[3] + m[5];
        }

        private static double[] Id() { return new double[] { 1, 0, 0, 1, 0, 0 }; }
        private static double[] Trans(double x, double y) { return new[] { 1.0, 0, 0, 1, x, y }; }
        private static double[] M6(Opdracht o, int s) { return new[] { o.Getal(s), o.Getal(s + 1), o.Getal(s + 2), o.Getal(s + 3), o.Getal(s + 4), o.Getal(s + 5) }; }

        /// <summary>
        /// Colours are packed as 0xRRGGBB. Example: gray 0.5 becomes channel 128 and 0x808080.
        /// </summary>
        private static int Grijs(double v) { int k = Kanaal(v); return (k << 16) | (k << 8) | k; }
        private static int Rgb(double r, double g, double b) { return (Kanaal(r) << 16) | (Kanaal(g) << 8) | Kanaal(b); }
        /// <summary>
        /// Each channel is 1 - min(1, colour + black). Example: c 0 with k 0.5 gives red 0.5,
        /// channel 128.
        /// </summary>
        private static int Cmyk(double c, double m, double y, double k) { return Rgb(1 - Math.Min(1, c + k), 1 - Math.Min(1, m + k), 1 - Math.Min(1, y + k)); }
        /// <summary>
        /// Clamps to 0..1 and scales to 0..255, rounding 127.5 to the even value 128.
        /// </summary>
        private static int Kanaal(double v) { return (int)Math.Round(Math.Max(0, Math.Min(1, v)) * 255); }
    }
}
