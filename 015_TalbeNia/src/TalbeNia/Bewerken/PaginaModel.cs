/*
 * Checks a page model against the characters PDFium reads from the same page, and groups the
 * model's glyphs into lines and words. Vergelijk gets PDFium characters from LeesPdfium and splits
 * both sides into drawn text and whitespace-only positions. It then matches each PDFium character
 * to a nearby unused model glyph through a 10-unit grid index, checks the reverse direction, and
 * tallies the counts in an Uitkomst. ModelRegels.Bouw filters glyphs, marks repeated runs, groups
 * glyphs by baseline from the top down, splits lines at wide gaps and builds PaginaRegel and
 * PaginaWoord objects in Voeg. All native PDFium calls run while holding
 * PdfiumRenderer.PdfiumSlot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalbeNia.TextExtract;

namespace TalbeNia.Bewerken
{
    public static class Modelcontrole
    {

        private const System.Runtime.InteropServices.CallingConvention CC = System.Runtime.InteropServices.CallingConvention.Cdecl;
        /// <summary>
        /// Each import binds a pdfium.dll export with the cdecl convention; for
        /// FPDF_LoadMemDocument the password is marshalled as a string, and LeesPdfium passes null.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDF_CloseDocument(IntPtr doc);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDF_ClosePage(IntPtr page);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern void FPDFText_ClosePage(IntPtr tp);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_CountChars(IntPtr tp);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern uint FPDFText_GetUnicode(IntPtr tp, int i);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_IsGenerated(IntPtr tp, int i);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern int FPDFText_GetCharOrigin(IntPtr tp, int i, out double x, out double y);
        [System.Runtime.InteropServices.DllImport("pdfium.dll", CallingConvention = CC)]
        private static extern double FPDFText_GetFontSize(IntPtr tp, int i);

        /// <summary>
        /// Tallies from one Vergelijk run; the first pass fills the PDFium-side counts and the
        /// second pass fills the model-side counts.
        /// </summary>
        public sealed class Uitkomst
        {
            public int PdfiumTekens;
            public int ModelGlyphs;
            public int GevondenInModel;
            /// <summary>
            /// Raised in both passes, so it is not a subset of either side's total.
            /// </summary>
            public int AlleenPlek;
            public int GevondenInPdfium;
            public int AndereTekst;
            public int Verklaard;
            /// <summary>
            /// Share of non-white PDFium characters matched to the model, and 1 when there are
            /// none; for example 90 matched of 100 gives 0.9.
            /// </summary>
            public double DekkingPdfium => PdfiumTekens == 0 ? 1 : (double)GevondenInModel / PdfiumTekens;
            /// <summary>
            /// Model glyphs confirmed by PDFium plus those excused by a symbol font, over all drawn
            /// model glyphs; for example (95 + 3) / 100 gives 0.98.
            /// </summary>
            public double DekkingModel => ModelGlyphs == 0 ? 1 : (double)(GevondenInPdfium + Verklaard) / ModelGlyphs;
            /// <summary>
            /// The PDFium pass adds entries only while fewer than 8 exist, and the model pass adds
            /// until the list holds 16.
            /// </summary>
            public readonly List<string> Missers = new List<string>();
        }

        /// <summary>
        /// One character as PDFium reports it; control codes below 32 arrive with empty Tekst, and
        /// Wit marks printable whitespace-like characters.
        /// </summary>
        public sealed class Teken
        {
            public string Tekst;
            public double X, Y, Korps;
            public bool Wit;
        }

        /// <summary>
        /// pagina1 is one-based, and both the byte array and the model must describe the same page.
        /// </summary>
        public static Uitkomst Vergelijk(byte[] pdfVoorPdfium, PaginaModel model, int pagina1)
        {
            var u = new Uitkomst();
            var pdfium = LeesPdfium(pdfVoorPdfium, pagina1);
            // Whitespace characters are kept apart, so they can only confirm empty-text model
            // glyphs in the reverse pass.
            var pdfiumTekst = pdfium.FindAll(t => !t.Wit);
            var alleenPlek = pdfium.FindAll(t => t.Wit);
            var modelTekst = new List<Glyph>();                 // wat daadwerkelijk wordt getekend
            var modelPlek  = new List<Glyph>();
            // Glyphs that are not Zichtbaar are left out of both lists; IsWit is false for empty
            // text, so empty-text glyphs land in modelTekst and can serve as position-only
            // matches.
            foreach (var g in model.Glyphs)
                if (g.Zichtbaar) (IsWit(g.Tekst) ? modelPlek : modelTekst).Add(g);
            u.PdfiumTekens = pdfiumTekst.Count;
            u.ModelGlyphs = modelTekst.Count;

            // Cells are 10 units wide via Sleutel; the 3x3 cell search below reaches every glyph
            // within 10 units of a character in x and y.
            var index = new Dictionary<long, List<Glyph>>();
            foreach (var g in modelTekst)
            {
                long k = Sleutel(g.X, g.Y);
                if (!index.TryGetValue(k, out var lijst)) index[k] = lijst = new List<Glyph>();
                lijst.Add(g);
            }
            // Een model-glyph is opgebruikt zodra er evenveel pdfium-tekens mee
            // overeenkwamen als zijn genormaliseerde tekst lang is.
            var gebruikt = new HashSet<Glyph>();
            // Capacity is the normalized text length, at least 1; for example a ligature glyph
            // that normalizes to "fi" can absorb two PDFium characters.
            var ruimte = new Dictionary<Glyph, int>();
            var normaal = new Dictionary<Glyph, string>();
            foreach (var g in modelTekst)
            {
                normaal[g] = Normaal(g.Tekst);
                ruimte[g] = Math.Max(1, normaal[g].Length);
            }
            // Each match consumes one unit, and a glyph is excluded from further matching once its
            // capacity reaches zero.
            Action<Glyph> Gebruik = g => { if (--ruimte[g] <= 0) gebruikt.Add(g); };

            // Eerst de tekst, dan de plek, dan de rest.
            foreach (var t in pdfiumTekst)
            {
                // Three candidate kinds, each holding the closest by Manhattan distance: text
                // contained in the glyph's normalized text, either side empty, or different text.
                Glyph exact = null, plek = null, anders = null;
                double de = double.MaxValue, dp = double.MaxValue, da = double.MaxValue;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (!index.TryGetValue(Sleutel(t.X + dx * 10, t.Y + dy * 10), out var buren)) continue;
                        foreach (var g in buren)
                        {
                            if (gebruikt.Contains(g)) continue;
                            // Tolerance scales with the glyph's font size with a floor of 1; for
                            // example Korps 12 gives 3, and Korps 2 gives 1.
                            double tol = Math.Max(1.0, 0.25 * g.Korps);
                            double ddx = Math.Abs(g.X - t.X), ddy = Math.Abs(g.Y - t.Y);
                            if (ddx > tol || ddy > tol) continue;
                            double d = ddx + ddy;
                            if (g.Tekst.Length > 0 && t.Tekst.Length > 0 &&
                                normaal[g].IndexOf(Normaal(t.Tekst), StringComparison.Ordinal) >= 0)
                            { if (d < de) { de = d; exact = g; } }
                            else if (g.Tekst.Length == 0 || t.Tekst.Length == 0) { if (d < dp) { dp = d; plek = g; } }
                            else if (d < da) { da = d; anders = g; }
                        }
                    }
                // For an empty PDFium character, this is the distance to the nearest whitespace
                // model glyph within tolerance, or MaxValue when none qualifies.
                var aanleg = t.Tekst.Length == 0 ? Afstand(modelPlek, t.X, t.Y) : double.MaxValue;
                // Priority order is exact text, then a closer whitespace glyph (which consumes
                // nothing), then an empty-text candidate, then different text; anything else
                // becomes a miss annotated with the nearest model glyph.
                if (exact != null) { u.GevondenInModel++; Gebruik(exact); }
                else if (aanleg < dp && aanleg < double.MaxValue) { u.GevondenInModel++; u.AlleenPlek++; }
                else if (plek != null) { u.GevondenInModel++; u.AlleenPlek++; Gebruik(plek); }
                else if (anders != null) { u.GevondenInModel++; u.AndereTekst++; Gebruik(anders); }
                else if (t.Tekst.Length == 0 && Dichtbij(modelPlek, t.X, t.Y)) { u.GevondenInModel++; u.AlleenPlek++; }
                else if (u.Missers.Count < 8) u.Missers.Add(
                    "pdfium '" + t.Tekst + "' @" + t.X.ToString("0.0") + "," + t.Y.ToString("0.0") + " " + t.Korps.ToString("0.0") + "pt" +
                    Dichtste(modelTekst, t));
            }

            // Andersom: elke getekende glyph moet van pdfium komen, anders hebben we een nieuw teken.
            var index2 = new Dictionary<long, List<Teken>>();
            // Non-white PDFium characters are indexed on the same grid so that each model glyph
            // can look for any character near it.
            foreach (var t in pdfiumTekst)
            {
                long k = Sleutel(t.X, t.Y);
                if (!index2.TryGetValue(k, out var lijst)) index2[k] = lijst = new List<Teken>();
                lijst.Add(t);
            }
            foreach (var g in modelTekst)
            {
                // A glyph counts as found when it is used up or partly consumed; for example a
                // "fi" glyph with capacity 2 that took one character has ruimte 1 < 2.
                if (gebruikt.Contains(g) || ruimte[g] < Math.Max(1, normaal[g].Length)) { u.GevondenInPdfium++; continue; }
                double tol = Math.Max(1.0, 0.25 * g.Korps);
                bool gevonden = false;
                for (int dx = -1; dx <= 1 && !gevonden; dx++)
                    for (int dy = -1; dy <= 1 && !gevonden; dy++)
                    {
                        if (!index2.TryGetValue(Sleutel(g.X + dx * 10, g.Y + dy * 10), out var buren)) continue;
                        foreach (var t in buren)
                            if (Math.Abs(g.X - t.X) <= tol && Math.Abs(g.Y - t.Y) <= tol) { gevonden = true; break; }
                    }
                // An empty-text glyph can also be confirmed by a PDFium whitespace character
                // within tolerance, and that also counts as position-only.
                if (!gevonden && g.Tekst.Length == 0)
                    foreach (var t in alleenPlek)
                        if (Math.Abs(g.X - t.X) <= tol && Math.Abs(g.Y - t.Y) <= tol) { gevonden = true; u.AlleenPlek++; break; }
                if (gevonden) { u.GevondenInPdfium++; continue; }
                // Unmatched glyphs in a font flagged SymboolMetEigenCodering are counted as
                // Verklaard, which DekkingModel adds to the covered total.
                if (g.Lettertype.SymboolMetEigenCodering) { u.Verklaard++; continue; }
                if (u.Missers.Count < 16) u.Missers.Add(
                    "model '" + g.Tekst + "' @" + g.X.ToString("0.0") + "," + g.Y.ToString("0.0") + " " + g.Korps.ToString("0.0") + "pt " +
                    g.Stroom.Pad + " font " + g.Lettertype.BaseFont);
            }
            return u;
        }

        /// <summary>Welke model-glyph ligt het dichtst bij het pdfium-teken? Zo zie je of het
        /// verschil een pixel is of een hele regel verplaatst, en of de tekst wat anders is.</summary>
        private static string Dichtste(List<Glyph> glyphs, Teken t)
        {
            // Only glyphs with empty text or text containing the character qualify, without
            // normalization, and an empty string is returned when none does.
            Glyph best = null; double bestd = double.MaxValue;
            foreach (var g in glyphs)
            {
                double d = Math.Abs(g.X - t.X) + Math.Abs(g.Y - t.Y);
                if (d < bestd && (g.Tekst.Length == 0 || g.Tekst.Contains(t.Tekst))) { bestd = d; best = g; }
            }
            return best == null ? "" : " (dichtste model '" + best.Tekst + "' @" + best.X.ToString("0.0") + "," + best.Y.ToString("0.0") + ")";
        }

        /// <summary>Hoe ver het dichtstbijzijnde model-teken ligt (Manhattan,
        /// binnen dezelfde tolerantie als de gewone beoordeling).</summary>
        private static double Afstand(List<Glyph> modelPlek, double x, double y)
        {
            // No tolerance hit leaves MaxValue, which is why the caller checks aanleg <
            // double.MaxValue before treating it as a match.
            double best = double.MaxValue;
            foreach (var g in modelPlek)
            {
                double tol = Math.Max(1.0, 0.25 * g.Korps);
                double dx = Math.Abs(g.X - x), dy = Math.Abs(g.Y - y);
                if (dx <= tol && dy <= tol && dx + dy < best) best = dx + dy;
            }
            return best;
        }
        private static bool Dichtbij(List<Glyph> modelPlek, double x, double y)
        {
            foreach (var g in modelPlek)
            {
                // Uses the same per-glyph tolerance test as Afstand and returns true at the first
                // glyph inside it.
                double tol = Math.Max(1.0, 0.25 * g.Korps);
                if (Math.Abs(g.X - x) <= tol && Math.Abs(g.Y - y) <= tol) return true;
            }
            return false;
        }

        /// <summary>Zonder normalisatie vergelijken "fi" (één glyph, pdfium twee) niet.</summary>
        private static string Normaal(string s)
        {
            // String.Normalize throws ArgumentException on invalid input such as a lone surrogate,
            // and the text is then compared unnormalized.
            try { return s.Normalize(System.Text.NormalizationForm.FormKD); } catch (ArgumentException) { return s; }
        }

        private static long Sleutel(double x, double y)
        {
            // The x cell goes in the high 32 bits, and the y cell is cast through uint so that a
            // negative y cell does not sign-extend over them; for example (25, 37) gives cell (2,
            // 3), so the key is (2 << 32) ^ 3.
            return ((long)Math.Floor(x / 10) << 32) ^ (uint)(int)Math.Floor(y / 10);
        }

        private static bool IsWit(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            // Empty text is not white, while whitespace, no-break space, soft hyphen and
            // U+FFFE/U+FFFF all count as white.
            foreach (char c in s) if (!char.IsWhiteSpace(c) && c != '\u00A0' && c != '\u00AD' && c != '\uFFFE' && c != '\uFFFF') return false;
            return true;
        }

        /// <summary>PDFium opnieuw ondervragen over dezelfde pagina, teken voor teken.</summary>
        public static List<Teken> LeesPdfium(byte[] pdf, int pagina1)
        {
            var uit = new List<Teken>();
            // Beschikbaar supplies the reason text that is thrown when PDFium cannot be used.
            if (!PdfiumRenderer.Beschikbaar(out string r)) throw new InvalidOperationException(r);
            // The shared lock keeps these calls from overlapping with any other code that takes
            // PdfiumSlot.
            lock (PdfiumRenderer.PdfiumSlot)
            {
                // The array is pinned so that the address handed to PDFium stays valid until the
                // document is closed; the handle is freed last in the outer finally.
                var h = System.Runtime.InteropServices.GCHandle.Alloc(pdf, System.Runtime.InteropServices.GCHandleType.Pinned);
                try
                {
                    IntPtr doc = FPDF_LoadMemDocument(h.AddrOfPinnedObject(), pdf.Length, null);
                    if (doc == IntPtr.Zero) throw new InvalidOperationException("PDFium kan het document niet lezen");
                    try
                    {
                        // PDFium page indices are zero-based, while pagina1 is one-based.
                        IntPtr pg = FPDF_LoadPage(doc, pagina1 - 1);
                        if (pg == IntPtr.Zero) throw new InvalidOperationException("PDFium kan de pagina niet laden");
                        try
                        {
                            IntPtr tp = FPDFText_LoadPage(pg);
                            try
                            {
                                int n = FPDFText_CountChars(tp);
                                for (int i = 0; i < n; i++)
                                {
                                    // Characters that PDFium reports as generated are skipped, so
                                    // only characters it reports as not generated are compared.
                                    if (FPDFText_IsGenerated(tp, i) == 1) continue;
                                    uint cp = FPDFText_GetUnicode(tp, i);
                                    if (cp == 0xFFFE || cp == 0xFFFF) continue;
                                    // Control codes give empty text (position only), and values
                                    // beyond U+10FFFF or in the surrogate range become "?".
                                    string s = cp < 32 ? "" : (cp <= 0x10FFFF && (cp < 0xD800 || cp > 0xDFFF) ? char.ConvertFromUtf32((int)cp) : "?");
                                    // Wit is only set for printable code points, so control
                                    // characters stay in the text list with empty Tekst.
                                    bool wit = cp >= 32 && (s.Trim().Length == 0 || s == "\u00A0" || s == "\u00AD");
                                    // Characters without an origin are dropped because matching
                                    // relies on position.
                                    if (FPDFText_GetCharOrigin(tp, i, out double x, out double y) == 0) continue;
                                    uit.Add(new Teken { Tekst = s, X = x, Y = y, Korps = FPDFText_GetFontSize(tp, i), Wit = wit });
                                }
                            }
                            finally { FPDFText_ClosePage(tp); }
                        }
                        finally { FPDF_ClosePage(pg); }
                    }
                    finally { FPDF_CloseDocument(doc); }
                }
                finally { h.Free(); }
            }
            return uit;
        }
    }

    /// <summary>Dezelfde regels als de viewer/zoeker toont, nu vanuit de inhoud zelf.
    /// Zo bewerk je op wat je ziet, niet op wat de inhoud er aan de binnenkant van maakt.</summary>
    public static class ModelRegels
    {

        public static List<PaginaRegel> Bouw(PaginaModel m)
        {
            var uit = new List<PaginaRegel>();
            // Keeps non-empty, near-horizontal glyphs (angle under 0.5 in absolute value) in
            // non-vertical fonts whose stream is not IsBriefpapier.
            var glyphs = m.Glyphs.Where(g => !g.Leeg && Math.Abs(g.Hoek) < 0.5 && !g.Lettertype.Verticaal && !g.Stroom.IsBriefpapier).ToList();
            var dubbel = Dubbel(glyphs);
            // Sorting by descending Y walks the page from top to bottom.
            var bovenaf = glyphs.OrderByDescending(g => g.Y).ToList();
            var lopend = new List<Glyph>();
            double y0 = double.NaN;
            foreach (var g in bovenaf)
            {
                // The anchor is the first glyph of the line, not the previous one; for example
                // 700, 699 and 698.5 stay together, but 697.9 is 2.1 away and starts a new line.
                if (lopend.Count > 0 && Math.Abs(g.Y - y0) > 2.0)
                {
                    SplitsEnVoeg(lopend, uit, dubbel);
                    lopend = new List<Glyph>();
                }
                if (lopend.Count == 0) y0 = g.Y;
                lopend.Add(g);
            }
            if (lopend.Count > 0) SplitsEnVoeg(lopend, uit, dubbel);
            return uit;
        }

        /// <summary>Welke glyphs zijn de tweede *klok* van een vetgedrukt teken?</summary>
        private static HashSet<Glyph> Dubbel(List<Glyph> glyphs)
        {
            // Groups glyphs by Tonen and marks every glyph of a group that repeats the group one
            // or two Tonen values earlier.
            var uit = new HashSet<Glyph>();
            var opTonen = new Dictionary<int, List<Glyph>>();
            foreach (var g in glyphs)
            {
                if (!opTonen.TryGetValue(g.Tonen, out var lijst)) opTonen[g.Tonen] = lijst = new List<Glyph>();
                lijst.Add(g);
            }
            foreach (var kv in opTonen)
                for (int d = 1; d <= 2; d++)
                {
                    if (!opTonen.TryGetValue(kv.Key - d, out var voor)) continue;
                    // The counts must be equal before ZelfdeReeks is called, because it indexes
                    // both lists by the same position.
                    if (voor.Count != kv.Value.Count || !ZelfdeReeks(voor, kv.Value)) continue;
                    foreach (var g in kv.Value) uit.Add(g);
                    // Stops at the first earlier group that matches, so each group is compared at
                    // most twice.
                    break;
                }
            return uit;
        }

        private static bool ZelfdeReeks(List<Glyph> a, List<Glyph> b)
        {
            double dx = b[0].X - a[0].X, dy = b[0].Y - a[0].Y;
            // The starting offset must be under 8% of the font size; for example Korps 10 allows
            // up to 0.8 units.
            double m = 0.08 * b[0].Korps;
            if (Math.Abs(dx) >= m || Math.Abs(dy) >= m) return false;
            for (int i = 0; i < a.Count; i++)
            {
                // Every pair needs the same code, the very same font object, and an offset within
                // 0.01 of the first pair's offset.
                if (a[i].Code != b[i].Code || !ReferenceEquals(a[i].Lettertype, b[i].Lettertype)) return false;
                if (Math.Abs((b[i].X - a[i].X) - dx) > 0.01 || Math.Abs((b[i].Y - a[i].Y) - dy) > 0.01) return false;
            }
            return true;
        }

        private static void SplitsEnVoeg(List<Glyph> basis, List<PaginaRegel> uit, HashSet<Glyph> dubbel)
        {
            // A line is split into segments where the gap from the rightmost end reached so far
            // exceeds 1.2 times the larger font size; for example Korps 10 with rechts at 100 and
            // the next glyph at 113 gives 13 > 12, which splits.
            var gesorteerd = basis.OrderBy(g => g.X).ToList();
            var woord = new List<Glyph>();
            double rechts = double.MinValue;
            foreach (var g in gesorteerd)
            {
                if (woord.Count > 0 && g.X - rechts > 1.2 * Math.Max(g.Korps, woord[woord.Count - 1].Korps))
                {
                    Voeg(woord, uit, dubbel);
                    woord = new List<Glyph>();
                    rechts = double.MinValue;
                }
                woord.Add(g);
                // Taking the maximum keeps an overlapping narrow glyph from pulling the right edge
                // back.
                rechts = Math.Max(rechts, g.EindX);
            }
            if (woord.Count > 0) Voeg(woord, uit, dubbel);
        }

        private static void Voeg(List<Glyph> glyphs, List<PaginaRegel> uit, HashSet<Glyph> dubbel)
        {
            var regel = new PaginaRegel();
            PaginaWoord act = null;
            Glyph vorig = null;
            foreach (var g in glyphs)
            {
                bool spatie = g.Tekst.Length > 0 && g.Tekst.Trim().Length == 0;
                // Repeated glyphs are attached to the current word's glyph list without adding
                // text, and are dropped when no word is open.
                if (dubbel.Contains(g))
                {
                    if (act != null) act.Glyphs.Add(g);
                    continue;
                }
                // A space from another Tonen that starts more than 0.5 before the previous glyph's
                // end is skipped entirely.
                if (spatie && act != null && vorig != null && g.Tonen != vorig.Tonen && g.X < vorig.EindX - 0.5)
                    continue;
                if (spatie)
                {
                    // Een spatie sluit het lopende woord af.
                    if (act != null) act.Glyphs.Add(g);
                    act = null;
                    vorig = g;
                    continue;
                }
                // With no previous glyph the gap is infinite, so the first visible glyph always
                // opens a word.
                double gat = vorig != null ? g.X - vorig.EindX : double.MaxValue;
                // A new word starts after a gap wider than WoordMarge or when the glyph jumps back
                // more than 3 units.
                if (act == null || gat > WoordOpbouw.WoordMarge(g.Korps) || gat < -3)
                {
                    act = new PaginaWoord { Links = g.X, Basislijn = g.Y };
                    act.Glyphs = new List<Glyph>();
                    regel.Woorden.Add(act);
                }
                act.Glyphs.Add(g);
                act.Tekst += g.Tekst; act.Fragmenten.Add(g.Tekst); act.Rechts = Math.Max(act.Rechts, g.EindX);
                if (g.Korps > act.Grootte) act.Grootte = g.Korps;
                // Ascent and descent are measured relative to the glyph's baseline, so words at
                // different heights can be compared.
                double boven = g.Boven - g.Y, onder = g.Onder - g.Y;
                if (boven > act.Stijg) act.Stijg = boven;
                if (onder < act.Daal) act.Daal = onder;
                vorig = g;
            }
            // Words whose text is only whitespace are removed before the line is kept, and a line
            // left without words is not added.
            regel.Woorden.RemoveAll(x => x.Tekst.Trim().Length == 0);
            if (regel.Woorden.Count > 0)
            {
                // The line's baseline is taken from its first word, its size is the largest word
                // size, and its text joins the words with single spaces.
                regel.Basislijn = regel.Woorden[0].Basislijn;
                foreach (var x in regel.Woorden) if (x.Grootte > regel.Grootte) regel.Grootte = x.Grootte;
                regel.Tekst = string.Join(" ", regel.Woorden.Select(x => x.Tekst));
                uit.Add(regel);
            }
        }

        /// <summary>Alle glyphs van een regel, in de oorspronkelijke volgorde.</summary>
        public static List<Glyph> Glyphs(PaginaRegel r)
        {
            var uit = new List<Glyph>();
            // Includes spaces and repeated glyphs attached to words, but not glyphs that arrived
            // while no word was open.
            foreach (var w in r.Woorden) if (w.Glyphs != null) uit.AddRange(w.Glyphs);
            return uit;
        }
    }
}
