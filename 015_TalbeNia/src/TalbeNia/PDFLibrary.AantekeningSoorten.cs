/*
 * Turns interactive form fields into page content, creates new fields and reads field properties,
 * all on the document and active page held in _sel. Flattening visits the widget annotations on
 * every page. For each visible widget it takes the normal appearance stream, scales it into the
 * widget's rectangle and paints it as an XObject. It then removes the widgets, and the form itself
 * from the catalog. Creating a field builds a widget dictionary, registers it in both the form's
 * Fields array and the page's Annots, and only then draws its appearance with the helpers below.
 * Reading relies on Erf, VolleNaam and VeldDict, which climb a widget's Parent chain for inherited
 * keys and names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalbeNia.Cos;

namespace TalbeNia
{
    public partial class PDFLibrary
{      


        // ============ VORMPJESVELDEN ============

        /// <summary>Zet alle formuliervelden als vaste inhoud op hun pagina's en verwijdert het formulier.
        /// Geeft het aantal platgeslagen velden terug.</summary>
        public int MaakVeldenPlat()
        {
            // Without a selection there is no document, so nothing is flattened and 0 is returned.
            if (_sel == null) return 0;
            PdfDocument doc = _sel.Doc;
            int gemaakt = 0;
            // The active page changes below for each drawn widget and is restored from this value
            // at the end.
            int huidige = _sel.Page;

            PdfDict acro = AcroForm(false);
            // The form's default resources (DR) are merged into each appearance stream so the
            // fonts it names stay available once the form is removed.
            PdfDict dr = acro != null ? doc.ResolveDict(acro.Get("DR")) : null;

            for (int p = 0; p < doc.Pages.Count; p++)
            {
                PdfPage pagina = doc.Pages[p];
                PdfArray annots = doc.Resolve(pagina.Dict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                // Every widget is collected here, including ones skipped further on, so all of
                // them are removed from the page after the loop.
                List<PdfObject> veldenOpPagina = new List<PdfObject>();
                foreach (PdfObject ao in annots.Items)
                {
                    PdfDict w = doc.Resolve(ao) as PdfDict;
                    if (w == null || NaamVan(w.Get("Subtype")) != "Widget") continue;
                    veldenOpPagina.Add(ao);
                    int f = (int)Getal(w.Get("F"), 0);
                    // Flag bits 2 (Hidden) and 32 (NoView) mean the widget is not shown, so it is
                    // dropped without being painted.
                    if ((f & 2) != 0 || (f & 32) != 0) continue;
                    string ft = NaamVan(Erf(w, "FT"));
                    // Text and choice fields without an appearance get one generated from their
                    // value, so they still show after flattening.
                    if (!w.Has("AP") && (ft == "Tx" || ft == "Ch"))
                        MaakTekstWeergave(w, WaardeTekst(Erf(w, "V")));
                    PdfDict ap = doc.ResolveDict(w.Get("AP"));
                    PdfObject nObj = ap != null ? ap.Get("N") : null;
                    PdfStream form = doc.Resolve(nObj) as PdfStream;
                    PdfRef formRef = nObj as PdfRef;
                    // When N is not a stream it is a dictionary of states, as for checkboxes and
                    // radios. The entry named by the widget's AS state is used, and a widget
                    // without a matching state is skipped.
                    if (form == null)
                    {
                        PdfDict boom = doc.ResolveDict(nObj);
                        string aan = NaamVan(w.Get("AS"));
                        if (boom != null && aan != "" && boom.Has(aan))
                        {
                            formRef = boom.Get(aan) as PdfRef;
                            form = doc.Resolve(boom.Get(aan)) as PdfStream;
                        }
                    }
                    if (form == null) continue;
                    // Adding Subtype Form and Type XObject where missing lets the stream be
                    // painted with Do from the page.
                    if (!form.Dict.Has("Subtype")) form.Dict.Set("Subtype", new PdfName("Form"));
                    if (!form.Dict.Has("Type")) form.Dict.Set("Type", new PdfName("XObject"));
                    if (dr != null)
                    {  // lettertypes die het veld nodig heeft: meekopiëren
                        PdfDict res = doc.ResolveDict(form.Dict.Get("Resources"));
                        if (res == null) { res = new PdfDict(); form.Dict.Set("Resources", res); }
                        // For each resource category in DR, entries already in the stream's own
                        // resources win; non-dictionary categories are only copied when absent.
                        foreach (KeyValuePair<string, PdfObject> kv in dr.Items)
                        {
                            PdfDict klasse = doc.ResolveDict(res.Get(kv.Key));
                            PdfDict nieuw2 = doc.ResolveDict(kv.Value);
                            if (nieuw2 == null)
                            {
                                if (!res.Has(kv.Key)) res.Set(kv.Key, kv.Value);
                                continue;
                            }
                            if (klasse == null) { klasse = new PdfDict(); res.Set(kv.Key, klasse); }
                            foreach (KeyValuePair<string, PdfObject> nv in nieuw2.Items)
                                if (!klasse.Has(nv.Key)) klasse.Set(nv.Key, nv.Value);
                        }
                    }
                    // A direct appearance stream has no object number yet, so it is registered to
                    // let the page's XObject resources reference it.
                    if (formRef == null) formRef = new PdfRef(doc.AddObject(form), 0);
                    PdfArray rect = doc.Resolve(w.Get("Rect")) as PdfArray;
                    PdfArray bbox = doc.Resolve(form.Dict.Get("BBox")) as PdfArray;
                    // Widgets without a usable Rect or BBox are removed but not drawn.
                    if (rect == null || rect.Count < 4 || bbox == null || bbox.Count < 4) continue;
                    // de weergave kan geroteerd zijn of met /Matrix op een eigen steller staan:
                    // hoekpunten van de BBox door de Matrix werpen en pas die naar het vak schalen
                    double[] m = new double[] { 1, 0, 0, 1, 0, 0 };
                    PdfArray mat = doc.Resolve(form.Dict.Get("Matrix")) as PdfArray;
                    if (mat != null && mat.Count == 6)
                        for (int k = 0; k < 6; k++) m[k] = Getal(mat.Items[k], m[k]);
                    double bx1 = Getal(bbox.Items[0], 0), by1 = Getal(bbox.Items[1], 0),
                           bx2 = Getal(bbox.Items[2], 0), by2 = Getal(bbox.Items[3], 0);
                    double[] ux = new double[4], uy = new double[4];
                    double[][] hoekjes = new double[][] { new double[] { bx1, by1 }, new double[] { bx2, by1 },
                                                          new double[] { bx1, by2 }, new double[] { bx2, by2 } };
                    for (int k = 0; k < 4; k++)
                    {
                        // Example: BBox [0 0 100 20] with Matrix [0 1 -1 0 0 0], a quarter turn,
                        // maps to corners with x from -20 to 0 and y from 0 to 100, so the box
                        // that gets scaled is 20 wide and 100 high.
                        ux[k] = m[0] * hoekjes[k][0] + m[2] * hoekjes[k][1] + m[4];
                        uy[k] = m[1] * hoekjes[k][0] + m[3] * hoekjes[k][1] + m[5];
                    }
                    double wl = ux.Min(), wo = uy.Min(), wr = ux.Max(), wb = uy.Max();
                    double rl = Math.Min(Getal(rect.Items[0], 0), Getal(rect.Items[2], 0)),
                           ro = Math.Min(Getal(rect.Items[1], 0), Getal(rect.Items[3], 0)),
                           rr = Math.Max(Getal(rect.Items[0], 0), Getal(rect.Items[2], 0)),
                           rb = Math.Max(Getal(rect.Items[1], 0), Getal(rect.Items[3], 0));
                    // A transformed box with almost no width or height would mean dividing by
                    // nearly zero, so such widgets are skipped.
                    if (wr - wl < 0.001 || wb - wo < 0.001) continue;
                    // Example: a box 0..100 by 0..20 and Rect [50 700 250 740] give sx = 200/100 =
                    // 2 and sy = 40/20 = 2. The cm below becomes 2 0 0 2 50 700, which moves the
                    // box's lower-left corner onto the Rect's.
                    double sx = (rr - rl) / (wr - wl), sy = (rb - ro) / (wb - wo);
                    // Makes page p+1 the selected page before its XObject resource is added and
                    // drawing code is appended; the page saved in huidige is put back after the
                    // loop.
                    _sel.Page = p + 1;
                    // The resource name is built from the stream's object number, so the same
                    // stream always gets the same name.
                    string naamXo = EnsurePageResource("XObject", "FV" + formRef.Num, formRef);
                    StringBuilder sb = Buf();
                    if (sb == null) continue;
                    // The drawing is wrapped in q/Q so the scaling matrix does not affect later
                    // page content.
                    sb.Append("q ").Append(N(sx)).Append(" 0 0 ").Append(N(sy)).Append(' ')
                       .Append(N(rl - wl * sx)).Append(' ').Append(N(ro - wo * sy))
                       .Append(" cm /").Append(naamXo).Append(" Do Q\n");
                    gemaakt++;
                }
                // Removal waits until the loop over annots.Items has finished, and also covers
                // widgets that were skipped.
                foreach (PdfObject o in veldenOpPagina) annots.Items.Remove(o);
                // An emptied Annots array is removed from the page rather than left empty.
                if (annots.Count == 0) pagina.Dict.Remove("Annots");
            }
            _sel.Page = huidige;
            PdfDict cat = doc.Catalog;
            // With AcroForm and NeedsRendering gone from the catalog, the document no longer has
            // an interactive form.
            if (cat != null) { cat.Remove("AcroForm"); cat.Remove("NeedsRendering"); }
            return gemaakt;
        }

        /// <summary>Maak op de actieve pagina een veld (soort: tekst | meer | vink | datum) binnen
        /// links, onder, rechts, boven. Geeft het nieuwe veldnummer terug (0 bij fout).</summary>
        public int MaakVeld(string soort, string label, double links, double onder, double rechts, double boven, bool vereist, bool alleenLezen)
        {
            PdfPage hulp = Cur();
            // Fails with 0 when there is no active page, when the page has no object number for
            // the widget's P entry, or when the box is narrower or lower than 2 units.
            if (hulp == null || hulp.ObjNum == 0 || rechts - links < 2 || boven - onder < 2) return 0;
            PdfDocument doc = _sel.Doc;
            PdfDict acro = AcroForm(true);
            if (acro == null) return 0;
            EnsureAcroFontResource(4);
            label = (label ?? "").Trim();


            PdfDict w = new PdfDict();
            w.Set("Type", new PdfName("Annot"));
            w.Set("Subtype", new PdfName("Widget"));
            w.Set("F", new PdfNumber(4));   // afdrukken
            w.Set("P", new PdfRef(hulp.ObjNum, 0));
            w.Set("Rect", new PdfArray(new double[] { links, onder, rechts, boven }));
            // The name comes from the label, or from a default per kind when there is no label,
            // and VrijeVeldnaam makes it unique.
            w.Set("T", new PdfString(VrijeVeldnaam(label.Length > 0 ? label
                      : soort == "vink" ? "CheckBox" : soort == "datum" ? "Date" : "Text")));
            // TU holds the label as the field's tooltip text.
            if (label.Length > 0) w.Set("TU", Tekst(label));
            PdfDict mk = new PdfDict();
            // A one-component BC array is a grey value; 0.6 gives a medium grey border.
            mk.Set("BC", new PdfArray(new double[] { 0.6 })); // grijze rand
            w.Set("MK", mk);
            PdfDict bs = new PdfDict();
            bs.Set("W", new PdfNumber(1));
            // Border style S is a solid line, here 1 unit wide.
            bs.Set("S", new PdfName("S"));
            w.Set("BS", bs);
            // Field flag bit 2 marks the field as required and bit 1 as read-only; both kinds of
            // field share these bits.
            int ff = (vereist ? 2 : 0) | (alleenLezen ? 1 : 0);

            if (soort == "vink")
            {
                // ZapfDingbats: standaardlettertype van elke PDF-reader (4 = de vinkfiguur).
                VoegZapfDingbatsToe();
                w.Set("FT", new PdfName("Btn"));
                // CA gives the character drawn for the on state, and a DA font size of 0 means
                // automatic size.
                mk.Set("CA", new PdfString("4"));
                w.Set("DA", new PdfString("/ZaDb 0 Tf 0 g"));
                // New checkboxes start unchecked, with both value and appearance state Off;
                // MaakVinkWeergave names the on state Ja.
                w.Set("V", new PdfName("Off"));
                w.Set("AS", new PdfName("Off"));
                if (ff != 0) w.Set("Ff", new PdfNumber(ff));
            }
            else
            {
                w.Set("FT", new PdfName("Tx"));
                // Every kind other than vink becomes a text field, and meer adds the multiline
                // flag.
                if (soort == "meer") ff |= FfMeerregelig;
                if (ff != 0) w.Set("Ff", new PdfNumber(ff));
                // The font size leaves 4 units of padding and a 1.2 line height, clamped to 4..10.
                // A box 20 high gives 16/1.2 = 13.3, clamped to 10; a box 10 high gives 5.
                double korps = Math.Max(4, Math.Min(10, (boven - onder - 4) / 1.2));
                w.Set("DA", new PdfString("/Helv " + N(Math.Round(korps, 1)) + " Tf 0 g"));
                w.Set("V", new PdfString(""));
                if (soort == "datum")
                {   // het formaat blijft gewoon dd-mm-yyyy
                    PdfDict wa = new PdfDict();
                    // F formats the shown value and K checks keystrokes, both with the same
                    // dd-mm-yyyy pattern, so a date field is a text field with scripts attached.
                    wa.Set("F", JsActie("AFDate_FormatEx(\"dd-mm-yyyy\");"));
                    wa.Set("K", JsActie("AFDate_KeystrokeEx(\"dd-mm-yyyy\");"));
                    w.Set("AA", wa);
                }
            }

            // The widget doubles as the field because it carries T and FT itself, so the same
            // reference goes into Fields and into the page's Annots.
            int objNum = doc.AddObject(w);
            PdfArray fields = doc.Resolve(acro.Get("Fields")) as PdfArray;
            if (fields == null) { fields = new PdfArray(); acro.Set("Fields", fields); }
            fields.Add(new PdfRef(objNum, 0));
            PdfArray annots2 = doc.Resolve(hulp.Dict.Get("Annots")) as PdfArray;
            if (annots2 == null) { annots2 = new PdfArray(); hulp.Dict.Set("Annots", annots2); }
            annots2.Add(new PdfRef(objNum, 0));
            // Tabs R sets row order for tabbing, and only when the page has no tab order yet.
            if (!hulp.Dict.Has("Tabs"))
                hulp.Dict.Set("Tabs", new PdfName("R"));
            TagVeld(w, objNum, hulp, label);

            // The appearance is built after the widget is registered, from its Rect, MK and BS
            // entries.
            if (soort == "vink") MaakVinkWeergave(w);
            else MaakTekstWeergave(w, "");
            VerwijderXfa();
            RuimNeedAppearancesOp();
            // The returned number is the widget's object number, which Widget and LeesVeld accept
            // later.
            return objNum;
        }

        /// <summary>
        /// Builds a JavaScript action dictionary for the widget's additional-actions (AA) entries.
        /// </summary>
        private static PdfDict JsActie(string js)
        {
            PdfDict a = new PdfDict();
            a.Set("S", new PdfName("JavaScript"));
            a.Set("JS", new PdfString(js));
            return a;
        }

        /// <summary>Veldnaam die nog niet bij een ander veld hoort, op basis van het label.</summary>
        private string VrijeVeldnaam(string label)
        {
            // The full dotted names of every widget on every page count as taken.
            HashSet<string> bezet = new HashSet<string>(StringComparer.Ordinal);
            foreach (PdfPage p in _sel.Doc.Pages)
            {
                PdfArray aannots = _sel.Doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
                if (aannots == null) continue;
                foreach (PdfObject ao in aannots.Items)
                {
                    PdfDict w = _sel.Doc.Resolve(ao) as PdfDict;
                    if (w != null && NaamVan(w.Get("Subtype")) == "Widget") bezet.Add(VolleNaam(w));
                }
            }
            StringBuilder s = new StringBuilder();
            // Letters and digits stay, and space, hyphen and underscore become an underscore. Any
            // other character is marked with \0 and dropped below, so "Naam & adres" becomes
            // "Naam__adres".
            foreach (char c in label)
                s.Append(char.IsLetterOrDigit(c) ? c : (c == ' ' || c == '-' || c == '_') ? '_' : '\0');
            string basis = s.ToString().Replace("\0", "").Trim('_');
            if (basis.Length == 0) basis = "Veld";
            // Names are capped at 40 characters before any suffix is added.
            if (basis.Length > 40) basis = basis.Substring(0, 40);
            if (!bezet.Contains(basis)) return basis;
            // Suffixes start at _2, so a second "Naam" field gets "Naam_2". Only when every suffix
            // up to _9999 is taken are six hex digits of a new GUID appended instead.
            for (int i = 2; i < 10000; i++)
            {
                string naam = basis + "_" + i;
                if (!bezet.Contains(naam)) return naam;
            }
            return basis + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Makes sure the form's default resources hold a ZaDb entry for the ZapfDingbats font,
        /// creating DR and its Font dictionary as needed; an existing ZaDb entry is left as it is.
        /// </summary>
        private void VoegZapfDingbatsToe()
        {
            PdfDict acro = AcroForm(true);
            PdfDict dr = _sel.Doc.ResolveDict(acro.Get("DR"));
            if (dr == null) { dr = new PdfDict(); acro.Set("DR", dr); }
            PdfDict fonts = _sel.Doc.ResolveDict(dr.Get("Font"));
            if (fonts == null) { fonts = new PdfDict(); dr.Set("Font", fonts); }
            if (fonts.Has("ZaDb")) return;
            PdfDict f = new PdfDict();
            f.Set("Type", new PdfName("Font"));
            f.Set("Subtype", new PdfName("Type1"));
            f.Set("BaseFont", new PdfName("ZapfDingbats"));
            fonts.Set("ZaDb", new PdfRef(_sel.Doc.AddObject(f), 0));
        }

        /// <summary>Uit- en aangevinkt als XObject-formulieren; beide met de rand, aan ook met het vinkje.</summary>
        private void MaakVinkWeergave(PdfDict w)
        {
            PdfDocument doc = _sel.Doc;
            PdfArray rect = doc.Resolve(w.Get("Rect")) as PdfArray;
            // Width and height are absolute differences, so a Rect with swapped corners still
            // gives positive sizes.
            double b = Math.Abs(Getal(rect.Items[2], 0) - Getal(rect.Items[0], 0));
            double h = Math.Abs(Getal(rect.Items[3], 0) - Getal(rect.Items[1], 0));
            // If no ZaDb font reference is found, the on appearance is still written but has no
            // font in its resources.
            PdfRef zaDb; FormulierFont("ZaDb", out zaDb);
            string deel = RandVan(w, b, h);
            double korps = Math.Min(b, h) * 0.8;                 // dit laat het vinkje op 80% uitkomen
            // breedte en hoogte van de vinkfiguur als deel van het korps, om het vinkje te centreren
            double x = (b - korps * 0.846) / 2, y = (h - korps * 0.692) / 2 + korps * 0.03;
            // Example: a 20 by 20 box gives korps 16, x = (20 − 13.536)/2 = 3.232 and y = (20 −
            // 11.072)/2 + 0.48 = 4.944; "4" is the check glyph in ZapfDingbats.
            string aan = deel + "q BT /ZaDb " + N(korps) + " Tf 0 g " + N(x) + " " + N(y) + " Td (4) Tj ET Q\n";
            PdfDict res = new PdfDict();
            PdfDict lettertypen = new PdfDict();
            if (zaDb != null) lettertypen.Set("ZaDb", zaDb);
            res.Set("Font", lettertypen);
            PdfDict boom = new PdfDict();
            // Both states share the border drawing and only Ja adds the glyph. Off gets empty
            // resources because it draws no text.
            boom.Set("Ja", new PdfRef(doc.AddObject(FormStream(b, h, aan, res)), 0));
            boom.Set("Off", new PdfRef(doc.AddObject(FormStream(b, h, deel, new PdfDict())), 0));
            PdfDict ap = new PdfDict();
            ap.Set("N", boom);
            w.Set("AP", ap);
        }

        /// <summary>
        /// Builds a form XObject whose BBox starts at the origin and spans the widget size, with
        /// the content encoded as ASCII.
        /// </summary>
        private static PdfStream FormStream(double b, double h, string inhoud, PdfDict res)
        {
            PdfDict d = new PdfDict();
            d.Set("Type", new PdfName("XObject"));
            d.Set("Subtype", new PdfName("Form"));
            d.Set("BBox", new PdfArray(new double[] { 0, 0, b, h }));
            d.Set("Resources", res);
            return PdfStream.FromPlain(d, Encoding.ASCII.GetBytes(inhoud), true);
        }

        /// <summary>De rechthoek met vulling en rand; de rand ligt met zijn halve breedte binnen het vak.</summary>
        private string RandVan(PdfDict w, double b, double h)
        {
            PdfDict mk = _sel.Doc.ResolveDict(w.Get("MK"));
            // Fill comes from MK/BG and stroke from MK/BC; when MK or a color is absent, that part
            // is not drawn.
            string vul = mk != null ? Kleur(_sel.Doc.Resolve(mk.Get("BG")) as PdfArray, false) : null;
            string rand = mk != null ? Kleur(_sel.Doc.Resolve(mk.Get("BC")) as PdfArray, true) : null;
            StringBuilder sb = new StringBuilder();
            if (vul != null) sb.Append(vul).Append(" 0 0 ").Append(N(b)).Append(' ').Append(N(h)).Append(" re f\n");
            if (rand != null)
            {
                PdfDict bs = _sel.Doc.ResolveDict(w.Get("BS"));
                // Border width defaults to 1 when BS or its W is missing, and a width of 0 or less
                // draws no border.
                double band = bs != null ? Getal(bs.Get("W"), 1) : 1;
                // Insetting the rectangle by half the width keeps the stroke inside the box: width
                // 1 on a 20 by 10 box gives 0.5 0.5 19 9 re S.
                if (band > 0) sb.Append(rand).Append(' ').Append(N(band)).Append(" w ")
                   .Append(N(band / 2)).Append(' ').Append(N(band / 2)).Append(' ')
                   .Append(N(b - band)).Append(' ').Append(N(h - band)).Append(" re S\n");
            }
            return sb.ToString();
        }

        // ============ FORMULIERVELDEN ============

        private PdfDict Widget(int objNum)
        {
            // Looks the number up directly in the document's object table and returns null unless
            // it finds a dictionary with Subtype Widget.
            if (_sel == null) return null;
            PdfObject o;
            if (!_sel.Doc.Objects.TryGetValue(objNum, out o)) return null;
            PdfDict w = o as PdfDict;
            if (w == null || NaamVan(w.Get("Subtype")) != "Widget") return null;
            return w;
        }

        private int PaginaVanWidget(int objNum, PdfDict w)
        {
            List<PdfPage> pagina = _sel.Doc.Pages;
            for (int i = 0; i < pagina.Count; i++)
            {
                // Returns the 1-based number of the first page whose Annots holds an indirect
                // reference to objNum, or 0 when none does; direct widget dictionaries are not
                // matched.
                PdfArray annots = _sel.Doc.Resolve(pagina[i].Dict.Get("Annots")) as PdfArray;
                if (annots != null && annots.Items.Any(o => o is PdfRef r && r.Num == objNum))
                    return i + 1;
            }
            return 0;
        }

        private VeldInfo LeesVeld(PdfDict w, int objNum)
        {
            // FT is inherited, so it may sit on a parent field; without any FT the widget is not a
            // field and null is returned.
            string ft = NaamVan(Erf(w, "FT"));
            if (ft == "") return null;
            int ff = (int)Getal(Erf(w, "Ff"), 0);
            VeldInfo v = new VeldInfo { ObjNum = objNum, Naam = VolleNaam(w) };
            switch (ft)
            {
                case "Tx": v.Soort = "tekst"; break;
                case "Ch": v.Soort = "keuze"; break;
                case "Sig": v.Soort = "handtekening"; break;
                // For buttons the pushbutton flag is checked before the radio flag, and a button
                // with neither is a checkbox. An unknown FT leaves Soort unset.
                case "Btn":
                    v.Soort = (ff & FfKnop) != 0 ? "knop" : (ff & FfRondje) != 0 ? "rondje" : "vink";
                    break;
            }
            PdfArray rect = _sel.Doc.Resolve(w.Get("Rect")) as PdfArray;
            // A widget without a four-number Rect also yields null.
            if (rect == null || rect.Count < 4) return null;
            double x1 = Getal(rect.Items[0], 0), y1 = Getal(rect.Items[1], 0), x2 = Getal(rect.Items[2], 0), y2 = Getal(rect.Items[3], 0);
            // Corners are normalized so Links ≤ Rechts and Onder ≤ Boven, whatever order the Rect
            // uses.
            v.Links = Math.Min(x1, x2); v.Rechts = Math.Max(x1, x2);
            v.Onder = Math.Min(y1, y2); v.Boven = Math.Max(y1, y2);
            v.Waarde = WaardeTekst(Erf(w, "V"));
            v.AanNaam = AanNaamVan(w);
            string onState = NaamVan(w.Get("AS"));
            // Any appearance state other than Off counts as checked.
            v.Aan = onState != "" && onState != "Off";
            // Ff bit 1 is read-only and bit 2 required, both inherited; the hidden bit comes from
            // the widget's own F only.
            v.AlleenLezen = (ff & 1) != 0;
            v.Meerregelig = (ff & FfMeerregelig) != 0;
            v.Wachtwoord = (ff & FfWachtwoord) != 0;
            v.Verborgen = ((int)Getal(w.Get("F"), 0) & 2) != 0;
            v.HeeftWeergave = w.Has("AP");
            v.Vereist = (ff & 2) != 0;
            if (Erf(w, "TU") is PdfString tipP) v.Tooltip = tipP.Text;
            v.Opmaak = OpmaakVan(w);
            v.MaxLengte = (int)Getal(Erf(w, "MaxLen"), 0);
            v.Uitlijning = (int)Getal(Erf(w, "Q"), 0);
            // Only the size from the default appearance string is kept here.
            LeesDA(w, out string font, out double korps, out string kleur);
            v.Korps = korps;
            PdfArray opt = _sel.Doc.Resolve(Erf(w, "Opt")) as PdfArray;
            if (opt != null)
            {
                foreach (PdfObject o in opt.Items)
                {
                    PdfObject oo = _sel.Doc.Resolve(o);
                    // Opt entries are either [export value, display text] pairs or plain strings
                    // that serve as both.
                    if (oo is PdfArray paar && paar.Count >= 2)
                    {   // /Opt [opgeslagen weergave]
                        v.OptieWaarden.Add(WaardeTekst(paar.Items[0]));
                        v.Opties.Add(WaardeTekst(paar.Items[1]));
                    }
                    else
                    {
                        string tekst = WaardeTekst(oo);
                        v.OptieWaarden.Add(tekst);
                        v.Opties.Add(tekst);
                    }
                }
            }
            return v;
        }

        /// <summary>Zoekt in AA/F het opmaak-javascript, ook bij de ouders van het veld.
        /// Geeft bv. "datum:dd-mm-yyyy", "getal:0:2::true", of "" als er geen herkenbaar
        /// AFDate_/AFNumber_-script is.</summary>
        private string OpmaakVan(PdfDict w)
        {
            string java = "";
            // Climbs Parent links until a format script is found, so a script on a parent field
            // applies to its widgets.
            for (PdfDict d = w; d != null && java.Length == 0;)
            {
                PdfDict aa = _sel.Doc.ResolveDict(d.Get("AA"));
                PdfDict f = aa != null ? _sel.Doc.ResolveDict(aa.Get("F")) : null;
                if (f != null)
                {
                    PdfObject js = _sel.Doc.Resolve(f.Get("JS"));
                    if (js is PdfString s) java = s.Text;
                    else if (js is PdfStream st) java = PdfText.Latin1.GetString(st.GetDecoded(_sel.Doc.Resolve));
                }
                d = _sel.Doc.ResolveDict(d.Get("Parent"));
            }
            if (java.Length == 0) return "";
            // The date format is either a quoted pattern, returned as given, or a number that
            // selects from the fixed list below.
            Match m = Regex.Match(java, @"AFDate_Format(?:Ex)?\s*\(\s*(?:""([^""]*)""|(\d+))\s*\)");
            if (m.Success)
            {
                if (m.Groups[1].Success) return "datum:" + m.Groups[1].Value;
                string[] formaten = { "m/d", "m/d/yy", "mm/dd/yy", "mm/yy", "d-mmm", "d-mmm-yy", "dd-mmm-yy",
                                      "yy-mm-dd", "mmm-yy", "mmmm-yy", "mmm d, yyyy", "mmmm d, yyyy", "m/d/yy h:MM tt", "m/d/yy HH:MM" };
                int ix = int.Parse(m.Groups[2].Value);
                // An index outside the list's 14 entries gives "".
                return ix >= 0 && ix < formaten.Length ? "datum:" + formaten[ix] : "";
            }
            // Captures the decimals, separator style, currency text and whether the currency goes
            // in front; the two other numeric arguments are matched but not kept.
            m = Regex.Match(java, @"AFNumber_Format\s*\(\s*(-?\d+)\s*,\s*(\d+)\s*,\s*\d+\s*,\s*\d+\s*,\s*""([^""]*)""\s*,\s*(true|false)");
            if (m.Success) return "getal:" + m.Groups[1].Value + ":" + m.Groups[2].Value + ":" + Regex.Unescape(m.Groups[3].Value) + ":" + m.Groups[4].Value;   // JavaScript-escapes als \u20AC
            return "";
        }

        /// <summary>
        /// Looks up an inheritable key on the widget and then on its parents, stopping after 32
        /// levels. The value is resolved, and null means no level has the key.
        /// </summary>
        private PdfObject Erf(PdfDict w, string sleutel)
        {
            PdfDict d = w;
            for (int i = 0; d != null && i < 32; i++)
            {
                if (d.Has(sleutel)) return _sel.Doc.Resolve(d.Get(sleutel));
                d = _sel.Doc.ResolveDict(d.Get("Parent"));
            }
            return null;
        }

        /// <summary>
        /// Returns the nearest dictionary up the Parent chain that has a name (T), which is the
        /// field the widget belongs to; without one the widget itself is returned.
        /// </summary>
        private PdfDict VeldDict(PdfDict w)
        {
            PdfDict d = w;
            for (int i = 0; d != null && i < 32; i++)
            {
                if (d.Has("T")) return d;
                d = _sel.Doc.ResolveDict(d.Get("Parent"));
            }
            return w;
        }

        /// <summary>Alle weergaven (kinderen) van een veld.</summary>
        private List<PdfDict> WidgetsVan(PdfDict veld, PdfDict w)
        {
            List<PdfDict> l = new List<PdfDict>();
            PdfArray kinderen = _sel.Doc.Resolve(veld.Get("Kids")) as PdfArray;
            if (kinderen != null)
                foreach (PdfObject o in kinderen.Items)
                    if (_sel.Doc.Resolve(o) is PdfDict k && NaamVan(k.Get("Subtype")) == "Widget") l.Add(k);
            // A field without widget kids is merged with its widget, so the widget passed in is
            // its only appearance.
            if (l.Count == 0) l.Add(w);
            return l;
        }

        private string VolleNaam(PdfDict w)
        {
            List<string> delen = new List<string>();
            PdfDict d = w;
            for (int i = 0; d != null && i < 32; i++)
            {
                // Names are collected from the widget upward and each is inserted at the front, so
                // parent "adres" with child "straat" gives "adres.straat". Dictionaries without T
                // add no part.
                if (_sel.Doc.Resolve(d.Get("T")) is PdfString t) delen.Insert(0, t.Text);
                d = _sel.Doc.ResolveDict(d.Get("Parent"));
            }
            return string.Join(".", delen);
        }

        private string AanNaamVan(PdfDict w)
        {
            PdfDict ap = _sel.Doc.ResolveDict(w.Get("AP"));
            PdfDict n = ap != null ? _sel.Doc.ResolveDict(ap.Get("N")) : null;
            // The on state is the first key of the normal appearance dictionary that is not Off;
            // the result is "" when there is none or when N is a stream.
            if (n != null) foreach (string sleutel in n.Items.Keys) if (sleutel != "Off") return sleutel;
            return "";
        }
    }
}
