/*
 * Helpers behind form field appearances. They resolve PDF objects through the selected document,
 * read field values and the DA string, and make sure a usable font sits in the form's /DR.
 * MaakTekstWeergave ties them together: LeesDA and FormulierFont supply the font and colour, and a
 * Type0 subset replaces that font when the value holds characters outside WinAnsi. BandVan and the
 * width functions size and wrap the text, and the finished stream is stored as /AP /N on the
 * widget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalbeNia.Bewerken;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Hulpen van de formuliercode: waarden lezen, de DA-tekenreeks ontleden en de
    /// weergave (/AP) van tekst- en keuzevelden opbouwen.
    /// </summary>
    public partial class PDFLibrary
    {
        // Afkortingen van de standaardlettertypes in /DR zoals Acrobat ze gebruikt.
        private static readonly string[] FormulierAfkortingen =
            { "Cour", "CoBo", "CoBO", "CoOb", "Helv", "HeBo", "HeBO", "HeOb", "TiRo", "TiBo", "TiIt", "TiBI", "Symb", "ZaDb" };

        /// <summary>
        /// Resolves through the selected document when one is set; anything that is not a name
        /// gives an empty string.
        /// </summary>
        private string NaamVan(PdfObject o)
        {
            var n = (_sel != null ? _sel.Doc.Resolve(o) : o) as PdfName;
            return n != null ? n.Value : "";
        }

        /// <summary>
        /// Resolves the same way; a value that is not a number gives the default.
        /// </summary>
        private double Getal(PdfObject o, double standaard)
        {
            var n = (_sel != null ? _sel.Doc.Resolve(o) : o) as PdfNumber;
            return n != null ? n.Value : standaard;
        }

        /// <summary>De waarde als tekst: tekenreeks, naam, getal, of de delen van een array.</summary>
        private string WaardeTekst(PdfObject o)
        {
            // Arrays are joined recursively, so [(a) /B 3] reads as "a, B, 3"; other object types
            // give an empty string.
            o = _sel != null ? _sel.Doc.Resolve(o) : o;
            if (o is PdfString) return ((PdfString)o).Text;
            if (o is PdfName) return ((PdfName)o).Value;
            if (o is PdfNumber) return ((PdfNumber)o).Value.ToString(CultureInfo.InvariantCulture);
            var a = o as PdfArray;
            if (a == null) return "";
            var delen = new List<string>();
            foreach (var x in a.Items) delen.Add(WaardeTekst(x));
            return string.Join(", ", delen);
        }

        private static PdfString Tekst(string s)
        {
            return new PdfString(s ?? "");
        }

        /// <summary>
        /// Ontleedt de DA van het veld (of van het formulier): lettertypenaam, korps (0 = automatisch)
        /// en de kleuropdracht, bv. "0 g" of "1 0 0 rg".
        /// </summary>
        private void LeesDA(PdfDict w, out string font, out double size, out string kleur)
        {
            // Helv, size 0 (automatic) and black hold when no DA is found. Tokens are scanned for
            // operators with their operand counts, so "/TiRo 10 Tf 1 0 0 rg" gives font TiRo, size
            // 10 and colour "1 0 0 rg". A later colour operator overrides an earlier one, and an
            // operator with too few preceding tokens is ignored.
            font = "Helv"; size = 0; kleur = "0 g";
            var da = Erf(w, "DA") as PdfString;
            // Falls back to the AcroForm DA when the field lookup finds none.
            if (da == null) { var acro = AcroForm(false); da = acro != null ? _sel.Doc.Resolve(acro.Get("DA")) as PdfString : null; }
            if (da == null) return;
            var t = da.Text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < t.Length; i++)
            {
                int n = t[i] == "Tf" ? 2 : t[i] == "g" ? 1 : t[i] == "rg" ? 3 : t[i] == "k" ? 4 : 0;
                if (n == 0 || i < n) continue;
                if (n == 2)
                {
                    if (t[i - 2].StartsWith("/")) font = t[i - 2].Substring(1);
                    // An unparsable size leaves 0, which means automatic.
                    double.TryParse(t[i - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out size);
                }
                else kleur = string.Join(" ", t, i - n, n + 1);
            }
        }

        /// <summary>Kleuropdracht bij een kleurarray (1 grijs, 3 RGB, 4 CMYK); null zonder kleur.</summary>
        private static string Kleur(PdfArray a, bool stroke)
        {
            // Any other array length counts as no colour; [1 0 0] for a stroke gives "1 0 0 RG".
            if (a == null || (a.Count != 1 && a.Count != 3 && a.Count != 4)) return null;
            var sb = new StringBuilder();
            for (int i = 0; i < a.Count; i++) sb.Append(N(a.NumAt(i))).Append(' ');
            string op = a.Count == 1 ? "g" : a.Count == 3 ? "rg" : "k";
            return sb.Append(stroke ? op.ToUpperInvariant() : op).ToString();
        }

        /// <summary>
        /// Het lettertype onder deze naam in /DR van het formulier. Een ontbrekende afkorting van een
        /// standaardlettertype (Helv, ZaDb, ...) wordt toegevoegd; een onbekende naam valt terug op Helv.
        /// Geeft de naam die gebruikt is.
        /// </summary>
        private string FormulierFont(string naam, out PdfRef font)
        {
            // Creates /DR and /DR /Font when they are missing, so the form dictionary is changed
            // as a side effect.
            var doc = _sel.Doc;
            var acro = AcroForm(true);
            var dr = doc.ResolveDict(acro.Get("DR"));
            if (dr == null) { dr = new PdfDict(); acro.Set("DR", dr); }
            var fonts = doc.ResolveDict(dr.Get("Font"));
            if (fonts == null) { fonts = new PdfDict(); dr.Set("Font", fonts); }
            // The index into FormulierAfkortingen is also the index into StdFontMetrics.BaseNames;
            // std 4 is Helv.
            int std = Array.IndexOf(FormulierAfkortingen, naam);
            // A name already present in /DR is used as it is, even when it is not a standard
            // abbreviation.
            if (string.IsNullOrEmpty(naam) || (!fonts.Has(naam) && std < 0)) { naam = "Helv"; std = 4; }
            if (!fonts.Has(naam))
            {
                var fd = new PdfDict();
                fd.Set("Type", new PdfName("Font"));
                fd.Set("Subtype", new PdfName("Type1"));
                fd.Set("BaseFont", new PdfName(StdFontMetrics.BaseNames[std]));
                // The first 12 abbreviations get WinAnsiEncoding; Symb and ZaDb keep their own
                // encoding.
                if (std < 12) fd.Set("Encoding", new PdfName("WinAnsiEncoding"));
                fonts.Set(naam, fd);
            }
            // A direct font dictionary is moved into its own object, so the appearance resources
            // can refer to it.
            font = fonts.Get(naam) as PdfRef;
            if (font == null)
            {
                font = new PdfRef(doc.AddObject(fonts.Get(naam)), 0);
                fonts.Set(naam, font);
            }
            return naam;
        }

        /// <summary>
        /// Bouwt de normale weergave (/AP /N) van een tekst- of keuzeveld met deze waarde: vulling en
        /// rand uit /MK, het lettertype, korps (0 = passend) en de kleur uit de DA, uitlijning /Q,
        /// meerdere regels bij de meerregelig-vlag en sterretjes bij een wachtwoordveld. Tekens die
        /// WinAnsi niet kent gaan in een ingebed deelset-lettertype.
        /// </summary>
        private void MaakTekstWeergave(PdfDict w, string waarde)
        {
            var doc = _sel.Doc;
            var rect = doc.Resolve(w.Get("Rect")) as PdfArray;
            string ft = NaamVan(Erf(w, "FT"));
            // Buttons, signatures, a missing or short Rect and a box under 1 point all leave the
            // widget unchanged.
            if (rect == null || rect.Count < 4 || ft == "Btn" || ft == "Sig") return;
            double b = Math.Abs(Getal(rect.Items[2], 0) - Getal(rect.Items[0], 0));
            double h = Math.Abs(Getal(rect.Items[3], 0) - Getal(rect.Items[1], 0));
            if (b < 1 || h < 1) return;
            int ff = (int)Getal(Erf(w, "Ff"), 0), q = (int)Getal(Erf(w, "Q"), 0);
            waarde = waarde ?? "";
            // Password fields show one asterisk per character.
            if ((ff & FfWachtwoord) != 0) waarde = new string('*', waarde.Length);
            bool meer = ft == "Tx" && (ff & FfMeerregelig) != 0;

            string fontNaam, kleur; double korps;
            LeesDA(w, out fontNaam, out korps, out kleur);
            PdfRef fref;
            fontNaam = FormulierFont(fontNaam, out fref);
            var fd = doc.ResolveDict(fref);

            // Tekens buiten WinAnsi: een deelset van een passend systeemlettertype (Type0, Identity-H).
            NieuwFont uni = null;
            // Line breaks are dropped for the WinAnsi round trip; if encoding and decoding change
            // the text, some character is outside WinAnsi.
            string platte = waarde.Replace("\r", "").Replace("\n", "");
            if (PdfText.WinAnsi.GetString(PdfText.WinAnsi.GetBytes(platte)) != platte)
            {
                string vervanging, reden;
                uni = NieuwFont.Kies(fd != null ? fd.NameValue("BaseFont") : null, false, false, platte, out vervanging, out reden);
                // The space is added so that wrapped lines can use it; when no font is chosen, the
                // WinAnsi font stays.
                if (uni != null) { uni.Gebruik(platte + " "); fref = uni.Schrijf(doc); fontNaam = "FBuni"; }
            }
            Func<string, double, double> breedte = (s, k) => uni != null ? uni.Breedte(s, k) : WinAnsiBreedte(fd, s, k);

            // Text is kept 2 points inside the border, and vak is the usable width.
            double band = BandVan(w), rand = band + 2, vak = b - 2 * rand;
            if (korps <= 0)
            {
                // Automatic size is 12 for multiline; otherwise the inner height over 1.15,
                // clamped to 4..12, then shrunk to fit. With b 100, h 20 and border 1: rand is 3,
                // (20-6)/1.15 ≈ 12.2 gives 12, and a text 150 wide at size 12 against vak 94 gives
                // 12·94/150 ≈ 7.5.
                korps = meer ? 12 : Math.Max(4, Math.Min(12, (h - 2 * rand) / 1.15));
                double tw = breedte(platte, korps);
                if (!meer && tw > vak && tw > 0) korps = Math.Max(4, korps * vak / tw);
            }

            var regels = new List<string>();
            if (!meer) regels.Add(platte);
            else foreach (string alinea in waarde.Replace("\r\n", "\n").Split('\n'))
            {
                // Greedy word wrap within each paragraph; a single word wider than vak stays on
                // its own line.
                string cur = "";
                foreach (string woord in alinea.Split(' '))
                {
                    string test = cur.Length == 0 ? woord : cur + " " + woord;
                    if (cur.Length > 0 && breedte(test, korps) > vak) { regels.Add(cur); cur = woord; }
                    else cur = test;
                }
                regels.Add(cur);
            }

            var sb = new StringBuilder(RandVan(w, b, h));
            // Clips to the box inset by the border width before any text is drawn.
            sb.Append("/Tx BMC\nq ").Append(N(band)).Append(' ').Append(N(band)).Append(' ')
              .Append(N(b - 2 * band)).Append(' ').Append(N(h - 2 * band)).Append(" re W n\nBT\n/").Append(fontNaam).Append(' ')
              .Append(N(korps)).Append(" Tf ").Append(kleur).Append('\n');
            // A single line has its baseline centred and raised by 0.22·size; multiline text puts
            // the first baseline 0.9·size below the top inset and steps down 1.15·size per line.
            double y = meer ? h - rand - korps * 0.9 : (h - korps) / 2 + korps * 0.22, vorigX = 0, vorigY = 0;
            foreach (string regel in regels)
            {
                double rw = breedte(regel, korps);
                // Q 1 centres the line, 2 aligns it right, and any other value aligns it left at
                // rand.
                double x = q == 1 ? (b - rw) / 2 : q == 2 ? b - rand - rw : rand;
                // Td is relative, so each line moves by its difference from the previous line.
                sb.Append(N(x - vorigX)).Append(' ').Append(N(y - vorigY)).Append(" Td <");
                // Text is written as a hex string of the font's codes.
                byte[] codes = uni != null ? uni.Codes(regel) : PdfText.WinAnsi.GetBytes(regel);
                foreach (byte c in codes) sb.Append(c.ToString("X2"));
                sb.Append("> Tj\n");
                vorigX = x; vorigY = y; y -= korps * 1.15;
            }
            sb.Append("ET\nQ\nEMC\n");

            var lettertypen = new PdfDict();
            lettertypen.Set(fontNaam, fref);
            var res = new PdfDict();
            res.Set("Font", lettertypen);
            var ap = new PdfDict();
            // Replaces any existing /AP with a dictionary that holds only /N.
            ap.Set("N", new PdfRef(doc.AddObject(FormStream(b, h, sb.ToString(), res)), 0));
            w.Set("AP", ap);
        }

        /// <summary>
        /// The border width counts only when /MK has a border colour; it then comes from /BS /W,
        /// defaulting to 1.
        /// </summary>
        private double BandVan(PdfDict w)
        {
            var mk = _sel.Doc.ResolveDict(w.Get("MK"));
            if (mk == null || Kleur(_sel.Doc.Resolve(mk.Get("BC")) as PdfArray, true) == null) return 0;
            var bs = _sel.Doc.ResolveDict(w.Get("BS"));
            return bs != null ? Getal(bs.Get("W"), 1) : 1;
        }

        /// <summary>Breedte van tekst in WinAnsi in een eenbyte-lettertype: /Widths, anders de standaardmaten, anders een halve em.</summary>
        private double WinAnsiBreedte(PdfDict fd, string s, double korps)
        {
            // Per byte the width is /Widths at code minus FirstChar, else the standard font width
            // for codes from 32, else 500. The sum is in 1/1000 em, so widths 600 and 400 at size
            // 10 give 10 points.
            var doc = _sel.Doc;
            var widths = fd != null ? doc.Resolve(fd.Get("Widths")) as PdfArray : null;
            int first = fd != null ? (int)Getal(fd.Get("FirstChar"), 0) : 0;
            int std = fd != null ? Array.IndexOf(StdFontMetrics.BaseNames, fd.NameValue("BaseFont")) : -1;
            double som = 0;
            foreach (byte c in PdfText.WinAnsi.GetBytes(s))
            {
                if (widths != null && c - first >= 0 && c - first < widths.Count) som += Getal(widths[c - first], 0);
                else if (std >= 0 && c >= 32) som += StdFontMetrics.Widths[std][c - 32];
                else som += 500;
            }
            return som / 1000 * korps;
        }
    }
}
