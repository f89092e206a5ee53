/*
 * Finds configured search texts (Naamregel) and tag codes on every page of a PDF and turns each
 * hit into a Treffer: a text rectangle with y measured down from the top of the page, and an image
 * rectangle derived from it. Zoek and ZoekInBestand both go through ZoekIn, which anchors each hit
 * with Anker (narrowed by AlleenDeCode for tags), sizes and positions the image with Positie or
 * PositieTag, and keeps it on the page with Klem. Plaats then takes that list, draws the images
 * into one new content stream per page and can remove the tag text afterwards. SchrijfStatistiek
 * counts the same list per rule and per tag. The only shared state is the static Log callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using TalbeNia;
using TalbeNia.TextExtract;

namespace ObneVio
{
    // ============================================================
    //  Zoeken en plaatsen
    //  Deze klasse vindt de zoekteksten van de regels en de tagcodes
    //  in de pagina's. Elke treffer krijgt zijn paginanummer, soort,
    //  de rechthoek van de gevonden tekst en de plaats en maat van
    //  de afbeelding.
    // ============================================================
    public sealed class Treffer
    {
        /// <summary>
        /// 1-based, because ZoekIn numbers pages from 1 and Plaats passes this value straight to
        /// SelectPage.
        /// </summary>
        public int Pagina;
        /// <summary>
        /// Decides whether Plaats draws the hit (see Plaatsbaar) and which statistics line counts
        /// it.
        /// </summary>
        public TrefferSoort Soort;
        // De regel, of de tagcode en al wat erover bekend is.
        public Naamregel Regel;
        /// <summary>
        /// Set only for Tag and TagNietInSet hits; SchrijfStatistiek matches on it by reference.
        /// </summary>
        public Tagdefinitie Tag;
        /// <summary>
        /// For tags, the exact text LeesTag read, which Plaats later passes to RemovePageText. For
        /// RegelBijna, the differently cased text that was found.
        /// </summary>
        public string Code = "";
        /// <summary>
        /// Filled even when the tag is unknown, so unknown names can still be counted in the
        /// statistics.
        /// </summary>
        public string Tagnaam = "";
        // gevonden tekst, in PDF-punten vanaf de bovenkant.
        public string Tekst = "";
        /// <summary>
        /// Filled by Anker. Left and right are page x values; top and bottom have y flipped, so
        /// TekstBoven is smaller than TekstOnder.
        /// </summary>
        public double TekstLinks;
        public double TekstRechts;
        public double TekstBoven;
        public double TekstOnder;
        // plaatsen
        public string Bestand = "";
        /// <summary>
        /// Percentage used by Breedte: 1 px equals 1 pt at 100.
        /// </summary>
        public int Schaal;
        /// <summary>
        /// X and Y are the image's top-left corner with y measured from the top, as Klem treats
        /// them, after clamping to the page.
        /// </summary>
        public double X;
        public double Y;
        public double Breedte;
        public double Hoogte;

        /// <summary>
        /// RegelBijna, TagOngeldig, TagOnbekend and TagNietInSet are reported but never drawn.
        /// </summary>
        public bool Plaatsbaar
        {
            get { return Soort == TrefferSoort.Regel
                         || Soort == TrefferSoort.Tag; }
        }
    }

    // Wat een bestand opleverde: de treffers, maar ook hoeveel pagina's
    // er zijn en of er wel tekst gelezen kon worden — gescande PDF's
    // hebben vaak geen tekstlaag.
    public sealed class Zoekresultaat
    {
        public string Bestand = "";
        /// <summary>
        /// Stays 0 when ZoekIn returns early, that is with null input or with no usable rules and
        /// no tags.
        /// </summary>
        public int Paginas;
        // De PDF heeft een tekstlaag waar iets op te vinden is.
        public bool HeeftTekstlaag;
        public List<Treffer> Treffers = new List<Treffer>();
        /// <summary>
        /// Null on success. Otherwise a translated message or an exception message, and the
        /// treffers may be partial.
        /// </summary>
        public string Fout;
    }

    public static class Stempelen
    {
        // Een venster kan hier de meldingen opvangen.
        public static Action<string> Log;

        /// <summary>
        /// Exceptions from the handler are swallowed, so a failing log window never aborts a search
        /// or a placement.
        /// </summary>
        private static void Zeg(string s)
        {
            try
            {
                if (Log != null) Log(s);
            }
            catch (Exception)
            {
            }
        }

        // Vind alle treffers in de PDF.
        public static List<Treffer> Zoek(PDFLibrary pdf, Tekenopslag opslag)
        {
            // Page count and text-layer flag are dropped here. Exceptions from pdf calls outside
            // PaginaRegels reach the caller.
            Zoekresultaat r = new Zoekresultaat();
            ZoekIn(pdf, opslag, r);
            return r.Treffers;
        }

        private static void ZoekIn(PDFLibrary pdf, Tekenopslag opslag,
                                    Zoekresultaat res)
        {
            if (pdf == null || opslag == null)
                return;
            // Rules with an empty Search are dropped, since IndexOf would match an empty string at
            // position 0 of every line. Active is not checked here.
            List<Naamregel> regels = new List<Naamregel>();
            foreach (Naamregel r in opslag.Regels)
                if (r != null && !string.IsNullOrEmpty(r.Search))
                    regels.Add(r);
            string tag = string.IsNullOrEmpty(opslag.TagVoorvoegsel)
                         ? ">#>" : opslag.TagVoorvoegsel;
            bool zoektags = opslag.Tags.Count > 0;
            // Nothing to look for, so the pages are not even read.
            if (regels.Count == 0 && !zoektags)
                return;
            // Per-call cache keyed case-insensitively on path, so each image file is measured once
            // per search.
            Dictionary<string, Size> maten =
                new Dictionary<string, Size>(StringComparer.OrdinalIgnoreCase);
            pdf.SetMeasurementUnits(0);          // punten
            int n = pdf.PageCount();
            res.Paginas = n;
            for (int bl = 1; bl <= n; bl++)
            {
                pdf.SelectPage(bl);
                pdf.NormalizePage(2);
                // pw and ph are needed to flip y in Anker and to clamp in Klem.
                double pw = pdf.PageWidth();
                double ph = pdf.PageHeight();
                List<PaginaRegel> regs;
                // A page whose text cannot be extracted is skipped; the remaining pages are still
                // searched.
                try
                {
                    regs = pdf.PaginaRegels();
                }
                catch (Exception)
                {
                    continue;
                }
                if (regs == null)
                    continue;
                foreach (PaginaRegel regel in regs)
                {
                    if (regel.Woorden.Count == 0)
                        continue;
                    if (regel.Tekst.Trim().Length > 0)
                        res.HeeftTekstlaag = true;
                    // (1) regels op naam; alleen hoofdlettergevoelig gevonden tekst wordt geplaatst.
                    foreach (Naamregel reg in regels)
                    {
                        // Case-sensitive, and IndexOf finds only the first occurrence, so one rule
                        // yields at most one hit per line.
                        int pos = regel.Tekst.IndexOf(reg.Search,
                                        StringComparison.Ordinal);
                        if (pos < 0)
                        {
                            // Case-insensitive fallback for a near miss. For example, search
                            // "Handtekening" against line text "HANDTEKENING" gives a RegelBijna
                            // hit with Code "HANDTEKENING", no position and no image.
                            int hoofdletters = regel.Tekst.IndexOf(reg.Search,
                                                   StringComparison.OrdinalIgnoreCase);
                            if (hoofdletters >= 0)
                                res.Treffers.Add(new Treffer
                                {
                                    Pagina = bl,
                                    Soort  = TrefferSoort.RegelBijna,
                                    Regel  = reg,
                                    Tekst  = regel.Tekst,
                                    Code   = regel.Tekst.Substring(hoofdletters,
                                                                   reg.Search.Length)
                                });
                            continue;
                        }
                        // Maps the match to its first and last word. For example, words "Naam:",
                        // "Jan", "Jansen" with search "Jan Jansen": pos 6 gives word 1, and end
                        // 6+10-1=15 gives word 2.
                        int ein = WoordIndexBij(regel, pos);
                        int elaat = WoordIndexBij(regel, pos + reg.Search.Length - 1);
                        Treffer t = new Treffer();
                        t.Pagina  = bl;
                        t.Soort   = TrefferSoort.Regel;
                        t.Regel   = reg;
                        t.Tekst   = regel.Tekst;
                        t.Bestand = reg.File;
                        t.Schaal  = reg.Scale;
                        // Must run before Positie, which reads TekstLinks, TekstRechts and
                        // TekstOnder.
                        Anker(regel, ein, elaat, ph, t);
                        // Pixel size of the image, used with the rule's scale to get points.
                        Size m = Maat(maten, reg.File);
                        Positie(reg, t, m.Width, m.Height, pw, ph);
                        res.Treffers.Add(t);
                        Zeg("regel \"" + reg.Search + "\" pagina " + bl.ToString()
                            + " x=" + F(t.X) + " y=" + F(t.Y) + " b=" + F(t.Breedte));
                    }
                    // (2) tags; per woord ('>#>xxxx-25%' staat altijd in één woord).
                    if (!zoektags)
                        continue;
                    // The prefix is matched case-insensitively per word, and only its first
                    // occurrence in a word is read.
                    for (int wi = 0; wi < regel.Woorden.Count; wi++)
                    {
                        PaginaWoord w = regel.Woorden[wi];
                        int tpos = w.Tekst.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
                        if (tpos < 0)
                            continue;
                        Treffer t = new Treffer();
                        t.Pagina = bl;
                        t.Tekst  = regel.Tekst;
                        // Anchored on the single word that holds the code.
                        Anker(regel, wi, wi, ph, t);
                        string naam;
                        int graad;
                        bool goed;
                        t.Code = LeesTag(w.Tekst, tpos, tag, out naam, out graad, out goed);
                        t.Tagnaam = naam;
                        // Runs after Anker because it narrows the width Anker computed, down to
                        // the code's share of the word.
                        AlleenDeCode(w, tpos, t.Code.Length, t);
                        // No "-digits%" follows the name, or the name is empty.
                        if (!goed)
                        {
                            t.Soort = TrefferSoort.TagOngeldig;
                            res.Treffers.Add(t);
                            continue;
                        }
                        // Case-insensitive lookup by name; with duplicate definitions the first
                        // one wins.
                        Tagdefinitie d = ZoekTag(opslag, naam);
                        if (d == null)
                        {
                            t.Soort = TrefferSoort.TagOnbekend;
                            res.Treffers.Add(t);
                            continue;
                        }
                        // De tag is bekend, maar niet in de gekozen tekenset;
                        // dus niet geplaatst en niet verwijderd.
                        if (opslag.TagsInSet != null && !opslag.TagsInSet.Contains(d.Name))
                        {
                            t.Soort = TrefferSoort.TagNietInSet;
                            t.Tag   = d;
                            res.Treffers.Add(t);
                            Zeg("tag " + t.Code + " pagina " + bl.ToString()
                                + " niet in " + opslag.Setnaam);
                            continue;
                        }
                        t.Soort   = TrefferSoort.Tag;
                        t.Tag     = d;
                        t.Bestand = d.File;
                        // A size in the code wins when above 0. ">#>logo-40%" gives 40, while
                        // "-0%" or an unparsable number falls back to d.Size.
                        t.Schaal  = graad > 0 ? graad : d.Size;
                        Size m = Maat(maten, d.File);
                        PositieTag(t, m.Width, m.Height, pw, ph);
                        res.Treffers.Add(t);
                        Zeg("tag " + t.Code + " pagina " + bl.ToString()
                            + " x=" + F(t.X) + " y=" + F(t.Y) + " b=" + F(t.Breedte));
                    }
                }
            }
        }

        // Alleen zoeken in een bestand, zonder iets te plaatsen. Een bestand dat niet
        // gevonden of geopend kan worden, geeft een foutmelding in het resultaat.
        public static Zoekresultaat ZoekInBestand(string pad, Tekenopslag opslag)
        {
            Zoekresultaat r = new Zoekresultaat();
            r.Bestand = pad;
            try
            {
                // A missing or empty path, or a path check that throws, gives the same not-found
                // message.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad))
                {
                    r.Fout = Tekst("SIG_SCAN_NOFILE", "Bestand niet gevonden.");
                    return r;
                }
            }
            catch (Exception)
            {
                r.Fout = Tekst("SIG_SCAN_NOFILE", "Bestand niet gevonden.");
                return r;
            }
            PDFLibrary lib = null;
            try
            {
                lib = new PDFLibrary();
                lib.UnlockKey(FB.debenukey);
                // Any return value other than 1 is reported as unreadable, and no search is done.
                if (lib.LoadFromFile(pad, "") != 1)
                {
                    r.Fout = Tekst("SIG_SCAN_UNREADABLE",
                        "Deze PDF kon niet worden geopend (mogelijk met een wachtwoord beveiligd).");
                    return r;
                }
                // Searches into the same result, so Bestand stays set and Paginas is filled.
                ZoekIn(lib, opslag, r);
            }
            catch (Exception ex)
            {
                // Hits found before the exception stay in r next to the message.
                r.Fout = ex.Message;
            }
            finally
            {
                // Release errors are ignored so they cannot replace the result or its Fout.
                try { if (lib != null) lib.ReleaseLibrary(); }
                catch (Exception) { }
            }
            return r;
        }

        // ------------------------------------------------------------
        //  Plaatsing
        // ------------------------------------------------------------

        // De rechthoek van de woorden van..tot, in punten met y vanaf de bovenkant
        // van de pagina; stijg- en daalhoogte bepalen boven- en onderkant.
        private static void Anker(PaginaRegel regel, int van, int tot, double ph,
                                   Treffer t)
        {
            // Swapped so the loop also works when the range is given backwards.
            if (van > tot)
            {
                int tel = van;
                van = tot;
                tot = tel;
            }
            // Start extremes. If no word index is in range, these values remain.
            t.TekstLinks  = double.MaxValue;
            t.TekstRechts = double.MinValue;
            t.TekstBoven  = double.MaxValue;
            t.TekstOnder  = double.MinValue;
            for (int i = van; i <= tot && i < regel.Woorden.Count; i++)
            {
                PaginaWoord w = regel.Woorden[i];
                // Ascent falls back to the font size when it is not positive. Descent counts only
                // when negative.
                double stijg = w.Stijg  > 0 ? w.Stijg  : w.Grootte;
                double daal  = w.Daal   < 0 ? w.Daal   : 0;   // negatief
                if (w.Links  < t.TekstLinks)  t.TekstLinks  = w.Links;
                if (w.Rechts > t.TekstRechts) t.TekstRechts = w.Rechts;
                // Flips y. For example, ph 842, baseline 100, daal -2 and stijg 10 give onder 744
                // and boven 732.
                double onder = ph - (w.Basislijn + daal);
                double boven = ph - (w.Basislijn + stijg);
                if (onder > t.TekstOnder) t.TekstOnder = onder;
                if (boven < t.TekstBoven) t.TekstBoven = boven;
            }
        }

        // Staat de tagcode in een langer woord, dan wordt de breedte van het anker
        // teruggebracht tot het deel van de code, naar rato van het aantal tekens.
        private static void AlleenDeCode(PaginaWoord woord, int begin, int lengte, Treffer t)
        {
            // Assumes equal-width characters. "Zie>#>logo-25%" has 14 characters over 70 pt, so
            // per is 5; begin 3 shifts left by 15, and code length 11 makes the width 55.
            int tekenen = woord.Tekst.Length;
            if (tekenen == 0 || lengte <= 0)
                return;
            // The whole word is the code, so the anchor stays as it is.
            if (begin == 0 && lengte >= tekenen)
                return;
            double per = (t.TekstRechts - t.TekstLinks) / tekenen;
            t.TekstLinks  = t.TekstLinks + per * begin;
            // Uses the already shifted TekstLinks, so the width counts from the code's own start.
            t.TekstRechts = t.TekstLinks + per * Math.Min(lengte, tekenen - begin);
        }

        // Het woordnummer bij een tekenpositie in de regeltekst. De woorden
        // staan in de regeltekst gescheiden door één spatie.
        private static int WoordIndexBij(PaginaRegel regel, int index)
        {
            // Walks the word lengths plus one space each. If regel.Tekst is not joined this way,
            // the index drifts. Positions past the end map to the last word.
            int van = 0;
            for (int i = 0; i < regel.Woorden.Count; i++)
            {
                PaginaWoord w = regel.Woorden[i];
                if (index < van + w.Tekst.Length)
                    return i;
                van += w.Tekst.Length + 1;     // spatie
            }
            return regel.Woorden.Count - 1;
        }

        public static void Positie(Naamregel r, Treffer t, int pxBreed, int pxHoog,
                                    double pw, double ph)
        {
            // A scale of 0 or less falls back to 15 and is written back to the hit.
            int graad = r.Scale <= 0 ? 15 : r.Scale;
            t.Schaal  = graad;
            // Height uses the same percentage. A 200×80 px image at 15 gives 30×12 pt.
            t.Breedte = Breedte(pxBreed, graad);
            t.Hoogte  = Breedte(pxHoog, graad);
            t.X       = TextRuleUitlijning.LinkerkantVoor(r.Uitlijning, t.TekstLinks, t.TekstRechts, t.Breedte, r.OffsetH);
            // The image top sits on the lower edge of the text, moved down by OffsetV.
            t.Y       = t.TekstOnder + r.OffsetV;
            // Clamping may cancel part of the offsets, which OffsetUit does not account for.
            Klem(t, pw, ph);
        }

        // Rekent een plaats van een afbeelding terug naar offset en schaal van
        // de regel. linksPt, bovenPt en breedtePt zijn in punten;
        // de schaal is een percentage van minstens 1.
        public static void OffsetUit(Naamregel r, Treffer t, double linksPt,
                    double bovenPt, double breedtePt, int pxBreed,
                    out int offH, out int offV, out int schaal)
        {
            // Inverse of Positie. A width of 30 pt over 200 px gives 15. Max(1, …) avoids division
            // by zero, and the floor of 1 avoids a zero scale.
            int geheel = (int)Math.Round(breedtePt / Math.Max(1, pxBreed) * 100);
            if (geheel < 1)
                geheel = 1;
            schaal = geheel;
            // The base left edge without offset; the distance from it to linksPt becomes OffsetH.
            double verrekend = TextRuleUitlijning.LinkerkantVoor(r.Uitlijning, t.TekstLinks, t.TekstRechts, breedtePt, 0);
            offH = (int)Math.Round(linksPt - verrekend);
            offV = (int)Math.Round(bovenPt - t.TekstOnder);
        }

        /// <summary>
        /// Centres the image on the code horizontally and on the text's lower edge vertically. Code
        /// from 100 to 160 with a 40×20 image gives X 110 and Y = TekstOnder - 10.
        /// </summary>
        private static void PositieTag(Treffer t, int pxBreed, int pxHoog,
                                        double pw, double ph)
        {
            t.Breedte = Breedte(pxBreed, t.Schaal);
            t.Hoogte  = Breedte(pxHoog, t.Schaal);
            double tx = (t.TekstLinks + t.TekstRechts) / 2;
            t.X = tx - t.Breedte / 2;
            t.Y = t.TekstOnder - t.Hoogte / 2;
            Klem(t, pw, ph);
        }

        /// <summary>
        /// The left/top checks run before the right/bottom ones, so an image larger than the page
        /// ends with a negative X or Y. A page size of 0 or less skips the right/bottom check.
        /// </summary>
        private static void Klem(Treffer t, double pw, double ph)
        {
            if (t.X < 0) t.X = 0;
            if (pw > 0 && t.X + t.Breedte > pw) t.X = pw - t.Breedte;
            if (t.Y < 0) t.Y = 0;
            if (ph > 0 && t.Y + t.Hoogte > ph) t.Y = ph - t.Hoogte;
        }
        // ------------------------------------------------------------
        //  Tagcodes
        // ------------------------------------------------------------

        // Lees de tagcode vanaf pos: voorvoegsel, dan naam, dan -grootte%.
        // Geeft de gelezen code terug.
        public static string LeesTag(string tekst, int pos, string voorvoegsel,
                                      out string naam, out int grootte, out bool geldig)
        {
            // ">#>logo-25%" at pos 0 gives name "logo", grootte 25, the whole code and geldig
            // true. ">#>logo-25x" is invalid and returns ">#>logo". A number too large for int
            // leaves grootte 0 but still counts as geldig.
            naam = "";
            grootte = 0;
            geldig = false;
            int i = pos + voorvoegsel.Length;
            StringBuilder sb = new StringBuilder();
            // The name stops at '-', '%' or whitespace, so such characters can never be part of
            // it.
            while (i < tekst.Length && tekst[i] != '-' && tekst[i] != '%'
                   && !char.IsWhiteSpace(tekst[i]))
                sb.Append(tekst[i++]);
            naam = sb.ToString();
            int tot = i;
            // -graad%
            if (naam.Length > 0 && i < tekst.Length && tekst[i] == '-')
            {
                i++;
                StringBuilder gb = new StringBuilder();
                while (i < tekst.Length && char.IsDigit(tekst[i]))
                    gb.Append(tekst[i++]);
                if (gb.Length > 0 && i < tekst.Length && tekst[i] == '%')
                {
                    int g;
                    if (int.TryParse(gb.ToString(),
                                     System.Globalization.NumberStyles.Integer,
                                     CultureInfo.InvariantCulture, out g))
                        grootte = g;
                    tot = i + 1;
                    geldig = true;
                }
            }
            // For an invalid code, the returned text covers at least prefix plus name and never
            // runs past the string.
            if (!geldig)
                tot = Math.Min(tekst.Length, Math.Max(tot,
                      pos + voorvoegsel.Length + naam.Length));
            return tekst.Substring(pos, tot - pos);
        }

        // Een geschikte naam: niet leeg, geen witruimte en geen teken dat een tag
        // zou breken ('-','%',';','>','<').
        public static bool GeldigeTagnaam(string naam)
        {
            // Rejects exactly the characters MaakTagnaam strips, so a name passing here comes
            // through MaakTagnaam unchanged.
            if (string.IsNullOrEmpty(naam))
                return false;
            foreach (char c in naam)
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == '%' || c == ';'
                    || c == '>' || c == '<')
                    return false;
            }
            return true;
        }

        // Stel een tagnaam op die intact blijft; witruimte en tekens die de
        // tag zouden breken gaan eruit.
        public static string MaakTagnaam(string naam)
        {
            // "Mijn logo-2" becomes "Mijnlogo2". Null gives "", which GeldigeTagnaam rejects.
            StringBuilder sb = new StringBuilder();
            foreach (char c in naam ?? "")
            {
                if (!char.IsWhiteSpace(c) && c != '-' && c != '%' && c != ';'
                    && c != '>' && c != '<')
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the form LeesTag parses. TagCode(null, "logo", 25) gives "&gt;#&gt;logo-25%". A
        /// negative size yields "--5%", which LeesTag reads as invalid.
        /// </summary>
        public static string TagCode(string voorvoegsel, string naam, int grootte)
        {
            return (string.IsNullOrEmpty(voorvoegsel) ? ">#>" : voorvoegsel)
                   + naam + "-" + grootte.ToString() + "%";
        }

        public static double Breedte(int pixelsBreed, double procent)
        {
            return pixelsBreed * procent / 100.0;   // 1 px = 1 pt bij 100%
        }

        /// <summary>
        /// Case-insensitive; the first matching definition wins.
        /// </summary>
        private static Tagdefinitie ZoekTag(Tekenopslag opslag, string naam)
        {
            foreach (Tagdefinitie d in opslag.Tags)
                if (string.Equals(d.Name, naam, StringComparison.OrdinalIgnoreCase))
                    return d;
            return null;
        }

        // ------------------------------------------------------------
        //  Schrijven in PDF
        // ------------------------------------------------------------

        // Plaats de afbeeldingen van de treffers in de PDF. Geeft het aantal geplaatste afbeeldingen.
        public static int Plaats(PDFLibrary pdf, List<Treffer> treffers,
                                  bool tagTekstWeg)
        {
            // Expects hits from Zoek on this same document, since only page numbers and
            // coordinates are carried.
            if (pdf == null || treffers == null)
                return 0;
            // Each image file is added once per call and then reused by its id, case-insensitive
            // on path.
            Dictionary<string, int> afbeeldingen =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // One new content stream per page, shared by all later hits on that page.
            Dictionary<int, int> inhoud = new Dictionary<int, int>();
            // Only hits that were actually drawn have their tag text removed later.
            HashSet<Treffer> getekend = new HashSet<Treffer>();
            int geplaatst = 0;
            pdf.SetMeasurementUnits(0);
            foreach (Treffer t in treffers)
            {
                if (!t.Plaatsbaar)
                    continue;
                if (string.IsNullOrEmpty(t.Bestand) || !File.Exists(t.Bestand))
                {
                    Zeg("afbeelding niet gevonden: " + t.Bestand);
                    continue;
                }
                // A zero size, for example from a 0-pixel measurement, is skipped without a log
                // line.
                if (t.Breedte <= 0 || t.Hoogte <= 0)
                    continue;
                pdf.SelectPage(t.Pagina);
                pdf.NormalizePage(2);
                int cs;
                if (!inhoud.TryGetValue(t.Pagina, out cs))
                {
                    cs = pdf.NewContentStream();
                    inhoud[t.Pagina] = cs;
                }
                pdf.SelectContentStream(cs);
                pdf.SetOrigin(1);
                int pic;
                if (!afbeeldingen.TryGetValue(t.Bestand, out pic))
                {
                    pic = pdf.AddImageFromFile(t.Bestand, 6);
                    // A failed load is not cached, so every later hit with that file tries again
                    // and logs again.
                    if (pic == 0)
                    {
                        Zeg("afbeelding niet te lezen: " + t.Bestand);
                        continue;
                    }
                    afbeeldingen[t.Bestand] = pic;
                }
                pdf.SelectImage(pic);
                pdf.DrawImage(t.X, t.Y, t.Breedte, t.Hoogte);
                geplaatst++;
                getekend.Add(t);
                Zeg("geplaatst pagina " + t.Pagina.ToString()
                    + " l=" + F(t.X) + " t=" + F(t.Y)
                    + " w=" + F(t.Breedte) + " h=" + F(t.Hoogte));
            }
            // De tekst van geplaatste tags uit de pagina verwijderen.
            if (tagTekstWeg)
            {
                // Runs after all drawing is done, and once per drawn tag hit, so repeated codes on
                // a page are passed once per hit.
                foreach (Treffer t in treffers)
                {
                    if (t.Soort != TrefferSoort.Tag || string.IsNullOrEmpty(t.Code)
                        || !getekend.Contains(t))
                        continue;
                    pdf.SelectPage(t.Pagina);
                    int aant = pdf.RemovePageText(t.Code);
                    Zeg("tagtekst verwijderd (" + aant.ToString() + "): " + t.Code);
                }
            }
            return geplaatst;
        }

        // Statistieken van tags en regels in ScanTagStats.csv en ScanStrStats.csv
        // in de map Evriza\Temp onder de lokale applicatiegegevens.
        public static void SchrijfStatistiek(List<Treffer> treffers, Tekenopslag opslag)
        {
            try
            {
                string map = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Evriza\\Temp");
                Directory.CreateDirectory(map);
                using (StreamWriter w = new StreamWriter(
                           Path.Combine(map, "ScanTagStats.csv")))
                {
                    w.WriteLine("Scan Tag results\t");
                    // Counts hits of kind Tag per definition, found and positioned rather than
                    // drawn. TagNietInSet hits are not counted.
                    foreach (Tagdefinitie d in opslag.Tags)
                    {
                        int aant = 0;
                        foreach (Treffer t in treffers)
                            if (t.Soort == TrefferSoort.Tag && t.Tag == d) aant++;
                        w.WriteLine(d.Name + ";" + aant.ToString() + ";In DB;" + d.File);
                    }
                    // Unknown names are grouped case-insensitively under the first spelling seen.
                    Dictionary<string, int> vreemd =
                        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (Treffer t in treffers)
                        if (t.Soort == TrefferSoort.TagOnbekend && t.Tagnaam.Length > 0)
                            vreemd[t.Tagnaam] = (vreemd.ContainsKey(t.Tagnaam)
                                                 ? vreemd[t.Tagnaam] : 0) + 1;
                    foreach (KeyValuePair<string, int> p in vreemd)
                        w.WriteLine(p.Key + ";" + p.Value.ToString()
                                    + ";Not In DB;No Filename");
                }
                // Label texts for the string statistics, joined with spaces around the rule's
                // Search.
                string def = FB.trkw("statusdef");
                string akt = FB.trkw("statusact");
                string inak = FB.trkw("statusinact");
                string aantr = FB.trkw("statnumused");
                using (StreamWriter w = new StreamWriter(
                           Path.Combine(map, "ScanStrStats.csv")))
                {
                    foreach (Naamregel r in opslag.Regels)
                    {
                        int aant = 0;
                        foreach (Treffer t in treffers)
                            if (t.Soort == TrefferSoort.Regel && t.Regel == r) aant++;
                        // A rule with no Regel hits gets the inactive label. RegelBijna hits are
                        // not counted.
                        w.WriteLine(def + " " + r.Search + " "
                                    + (aant == 0 ? inak : akt)
                                    + " " + aantr + aant.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null opslag or treffers, is only logged.
                Zeg("statistiek niet geschreven: " + ex.Message);
            }
        }

        // ------------------------------------------------------------
        //  Gedeelde helpers
        // ------------------------------------------------------------

        private static string F(double d)
        {
            // Invariant culture, at most one decimal: 12.34 becomes "12.3".
            return d.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string Tekst(string sleutel, string terugval)
        {
            try
            {
                string t = FB.trkw(sleutel);
                // An empty translation or "*" counts as missing, so the built-in text is used.
                return (string.IsNullOrEmpty(t) || t == "*") ? terugval : t;
            }
            catch (Exception)
            {
                return terugval;
            }
        }

        // De maat van een afbeelding, met cache.
        private static Size Maat(Dictionary<string, Size> cache, string pad)
        {
            Size s;
            // A null path is mapped to "" so it can serve as a dictionary key.
            string leeg = pad ?? "";
            if (!cache.TryGetValue(leeg, out s))
            {
                s = Afbeelding.Maat(leeg);
                cache[leeg] = s;
            }
            return s;
        }
    }
}
