using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TalbeNia.TextExtract
{
    public sealed class TextRun
    {
        public string Text = "";
        public string FontName = "";
        public double Size;
        public double ColorR, ColorG, ColorB;       // 0..1
        public double XStart, XEnd, Baseline, Ascent, Descent;
        public List<double> PieceX;                  // x-position of each piece (same count as Pieces)
        public List<string> Pieces;                  // display pieces (incl. synthetic spaces)
        public List<TekenBron> Bron;                 // per stuk: van welke bron en op welke plek
    }

    public sealed class TekenBron
    {
        public byte[] Blok;       // de stroom waar het stuk uit komt
        public int Offset;        // positie in Blok
        public int Lengte;        // aantal bytes
    }

    /// <summary>
    /// Een tekstblok: een samenhangende bundel regels (zoals een alinea of een tabelcel),
    /// zodat de hele alinea in één keer te lezen is.
    /// </summary>
    public sealed class Tekstblok
    {
        public readonly List<PaginaRegel> Regels = new List<PaginaRegel>();
        public double Links, Rechts, Onder, Boven;     // totale omhulsel, in pt
        public double Korps;                           // korps van de bovenste regel
        public double EersteBasislijn;                 // van de bovenste regel
        public double Regelafstand;                    // 0 bij één regel

        // De hele tekst in één keer, met een spatie tussen de regels en zonder spatie waar
        // een woord met een afbreekstreepje over de regel werd afgebroken.
        public string Tekst
        {
            get
            {
                var keuze = new System.Text.StringBuilder();
                foreach (var r in Regels)
                {
                    string zin = r.Tekst.Trim();
                    if (zin.Length == 0) continue;
                    if (keuze.Length > 0)
                    {
                        // A hyphen after a letter, followed by a lowercase start, rejoins the
                        // word, so "voor-" and "beeld" give "voorbeeld". Before an uppercase start
                        // the hyphen and the space are kept.
                        if (keuze[keuze.Length - 1] == '-' && keuze.Length > 1 && char.IsLetter(keuze[keuze.Length - 2]) && char.IsLower(zin[0]))
                            keuze.Length--;               // afgebroken woord: koppel zonder spatie
                        else keuze.Append(' ');
                    }
                    keuze.Append(zin);
                }
                return keuze.ToString();
            }
        }
    }

    public static class Tekstblokken
    {
        public const double RegelMarge = 0.5;

        // De regels per blok bijeenzetten: een regel hoort bij het eerste blok
        // waarvan de laatste regel erbij past.
        public static List<Tekstblok> Bouw(List<PaginaRegel> regels)
        {
            var blokken = new List<Tekstblok>();
            if (regels == null) return blokken;
            var opVolgorde = new List<Tekstblok>();

            foreach (var rk in regels)
            {
                // Every block therefore has at least one line, which Afronden relies on.
                if (rk.Woorden.Count == 0 || rk.Tekst.Trim().Length == 0) continue;  // een regel zonder tekens is geen blok
                Maat m = Meet(rk);
                Tekstblok doel = null;
                // Blocks are tried in creation order, and a line is compared only with the last
                // line of each block. The order of the input lines therefore decides the grouping.
                foreach (var b in opVolgorde)
                {
                    if (HoortBij(Meet(b.Regels[b.Regels.Count - 1]), m)) { doel = b; break; }
                }
                if (doel == null) { doel = new Tekstblok(); opVolgorde.Add(doel); blokken.Add(doel); }
                doel.Regels.Add(rk);
            }

            foreach (var b in blokken) { Afronden(b); }
            return blokken;
        }

        /// <summary>Het blok op dit punt, of null als er geen is.</summary>
        public static Tekstblok Op(List<Tekstblok> blokken, double x, double y, double marge = 2)
        {
            if (blokken == null) return null;
            foreach (var b in blokken)
            {
                if (x < b.Links - marge || x > b.Rechts + marge) continue;
                if (y < b.Onder - marge || y > b.Boven + marge) continue;
                return b;
            }
            return null;
        }

        /// <summary>Het vak om een losse regel.</summary>
        public static void RegelVak(PaginaRegel r, out double links, out double onder, out double rechts, out double boven)
        {
            Maat m = Meet(r);
            links = m.Links; onder = m.Onder; rechts = m.Rechts; boven = m.Boven;
        }

        // --- hulpjes -----------------------------------------------------------------------------
        private struct Maat
        {
            public double Links, Rechts, Onder, Boven;
            public double Hoogte;            // boven - onder
            public double Basislijn;
            public double Korps;             // grootste korps in de regel
        }
        private static Maat Meet(PaginaRegel r)
        {
            // With no words the bounds stay at the extremes. Hoogte then becomes 1 through the Max
            // below.
            var m = new Maat { Links = double.MaxValue, Rechts = double.MinValue, Onder = double.MaxValue, Boven = double.MinValue };
            foreach (var w in r.Woorden)
            {
                // Fallback sizes give, for a size of 10, an ascent of 8 and a descent of -2.
                double korps = w.Grootte > 0 ? w.Grootte : (r.Grootte > 0 ? r.Grootte : 10);
                double stijg = w.Stijg > 0 ? w.Stijg : korps * .8;
                double daal = w.Daal < 0 ? w.Daal : -korps * .2;
                m.Links = System.Math.Min(m.Links, w.Links);
                m.Rechts = System.Math.Max(m.Rechts, w.Rechts);
                m.Boven = System.Math.Max(m.Boven, w.Basislijn + stijg);
                m.Onder = System.Math.Min(m.Onder, w.Basislijn + daal);
                m.Korps = System.Math.Max(m.Korps, korps);
            }
            m.Hoogte = System.Math.Max(1, m.Boven - m.Onder);
            m.Basislijn = r.Basislijn;
            return m;
        }

        // Regel b hoort onder regel a als ze ongeveer even hoog zijn en hetzelfde korps hebben,
        // b lager en dicht onder a staat, en ze links, rechts of in het midden uitgelijnd zijn.
        private static bool HoortBij(Maat a, Maat b)
        {
            double hoofd = System.Math.Max(a.Hoogte, b.Hoogte);
            // Heights may differ by at most half the larger one. Heights of 12 and 7 differ by 5,
            // which is within 6, so they still match.
            if (System.Math.Abs(a.Hoogte - b.Hoogte) > 0.5 * hoofd) return false;
            if (a.Korps > 0 && b.Korps > 0
                && System.Math.Max(a.Korps, b.Korps) > 1.2 * System.Math.Min(a.Korps, b.Korps))
                return false;                           // korps te verschillend
            // y increases upward, so a lower line has a smaller baseline.
            if (b.Basislijn >= a.Basislijn) return false;   // b staat niet onder a
            if (a.Onder - b.Boven > 0.5 * hoofd) return false;    // de regels horen dicht bij elkaar
            double span = 0.5 * hoofd * 2;
            bool linksOk = System.Math.Abs(a.Links - b.Links) <= span;
            bool rechtsOk = System.Math.Abs(a.Rechts - b.Rechts) <= span;
            bool cOk = System.Math.Abs((a.Links + a.Rechts) / 2 - (b.Links + b.Rechts)/ 2) <= span;
            return linksOk || rechtsOk || cOk;
        }

        private static void Afronden(Tekstblok b)
        {
            // The outer bounds are built from the measured boxes of all lines. The size and the
            // baseline are taken from the first line only.
            b.Links = double.MaxValue; b.Rechts = double.MinValue; b.Onder = double.MaxValue; b.Boven = double.MinValue;
            foreach (var rk in b.Regels)
            {
                Maat m = Meet(rk);
                b.Links = System.Math.Min(b.Links, m.Links);
                b.Rechts = System.Math.Max(b.Rechts, m.Rechts);
                b.Onder = System.Math.Min(b.Onder, m.Onder);
                b.Boven = System.Math.Max(b.Boven, m.Boven);
            }
            var eerste = b.Regels[0];
            b.EersteBasislijn = eerste.Basislijn;
            // This uses the line's own Grootte, not the largest word size that Meet finds.
            b.Korps = eerste.Grootte > 0 ? eerste.Grootte : 10;
            // This is the average baseline step. With baselines 700 and 676 over three lines, the
            // result is (700 - 676) / 2 = 12.
            b.Regelafstand = b.Regels.Count > 1 ? (eerste.Basislijn - b.Regels[b.Regels.Count - 1].Basislijn) / (b.Regels.Count - 1) : 0;
        }
    }
}
