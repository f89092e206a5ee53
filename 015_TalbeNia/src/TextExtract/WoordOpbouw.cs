using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeNia.TextExtract {

    /// <summary>
    /// Bouwt van de getekende tekstbrokjes (runs) woorden met hun GEMETEN
    /// plaats. Een woord is een aaneengesloten reeks tekens zonder spatie.
    ///
    /// Twee tekstbrokjes maken slechts dan deel uit van hetzelfde woord als
    /// ze op dezelfde regel staan EN de kloof ertussen niet groter is dan
    /// een normaal tussenwoord-gat. Iedere grotere kloof is een spatie.
    /// </summary>
    public static class WoordOpbouw {

        /// <summary>Maximale verticale afwijking van dezelfde regel (pt).</summary>
        public const double RegelMarge = 2.0;

        /// <summary>
        /// Ruimte groter dan deze drempel is een tussenwoord-gat: 0.15 maal de
        /// lettergrootte (12 als die ontbreekt), minstens 0.5 pt.
        /// </summary>
        public static double WoordMarge(double grootte) {
            // Size 10 gives 1.5 pt; size 0 or 1 falls back to 12 and gives 1.8 pt; size 2 gives
            // 0.3, raised to 0.5.
            return Math.Max(0.5, 0.15 * (grootte > 1 ? grootte : 12));
        }

        /// <summary>Bouwt de woorden van één pagina uit haar tekstbrokjes.</summary>
        public static List<PaginaRegel> Bouw(List<TextRun> runs) {
            // 0. Zinnen die een ' ' bevatten worden eerst over hun woorden
            //    verdeeld (TextRun.Pieces). Kon dat niet veilig (indeling wijkt
            //    af): heel laten. Geen ' ' in de zin: ongewijzigd.
            List<TextRun> uitgesplitst = new List<TextRun>();
            foreach (TextRun r in runs) {
                // Null runs are dropped before any grouping.
                if (r == null) continue;
                List<TextRun> delen = SplitsOpSpaties(r);
                if (delen != null) uitgesplitst.AddRange(delen);
                else uitgesplitst.Add(r);
            }

            // 1. Per regel op basislijn groeperen en links-rechts sorteren,
            //    dan de brokjes tot woorden samenvoegen.
            List<PaginaRegel> uit = new List<PaginaRegel>();
            foreach (List<TextRun> regelRunsRaw in GroepeerRegels(uitgesplitst)) {
                PaginaRegel r = new PaginaRegel();
                PaginaWoord actueel = null;
                double vorigRechts = double.MinValue;
                foreach (TextRun run in regelRunsRaw) {
                    // The gap is measured from the previous run's right edge. At size 12 the limit
                    // is 1.8: a gap of 1.5 joins, while 2.0 or -4 starts a new word.
                    double kloof = run.XStart - vorigRechts;
                    // Een kleine negatieve kloof (tot -3, bv. door kerning) hoort nog bij hetzelfde woord.
                    if (actueel == null || !(kloof <= WoordMarge(actueel.Grootte) && kloof >= -3)) {
                        // Nieuw woord.
                        actueel = new PaginaWoord();
                        actueel.Links = run.XStart;
                        actueel.Basislijn = run.Baseline;
                        r.Woorden.Add(actueel);
                    }
                    actueel.Tekst += run.Text;
                    // Fragmenten volgen dezelfde stap als Tekst: elk tekstbrokje apart.
                    actueel.Fragmenten.Add(run.Text);
                    // Rechts keeps the maximum, since with a negative gap a run can end left of an
                    // earlier one.
                    actueel.Rechts = Math.Max(actueel.Rechts, run.XEnd);
                    // The word's margin follows the largest size seen so far in the word.
                    if (run.Size > actueel.Grootte) actueel.Grootte = run.Size;
                    if (run.Ascent  > actueel.Stijg) actueel.Stijg  = run.Ascent;
                    if (run.Descent < actueel.Daal)  actueel.Daal   = run.Descent;
                    vorigRechts = run.XEnd;
                }

                // 2. Regeltekst opbouwen.
                if (r.Woorden.Count == 0) continue;
                // The line's baseline is taken from its leftmost word; runs on the same line may
                // differ by up to RegelMarge.
                r.Basislijn = r.Woorden[0].Basislijn;
                foreach (var w in r.Woorden) if (w.Grootte > r.Grootte) r.Grootte = w.Grootte;
                // Words are always joined with a single space, whatever the width of the gap.
                r.Tekst = String.Join(" ", r.Woorden.Select(w => w.Tekst));
                uit.Add(r);
            }
            return uit;
        }

        /// <summary>
        /// Voegt de tekstbrokjes per regel samen tot woorden, elk als één
        /// tekstbrok met zijn eigen begrenzing en, waar volledig bekend, de
        /// herkomst van ieder teken.
        /// </summary>
        internal static List<TextRun> GeoWoorden(List<TextRun> runs) {
            List<TextRun> uit = new List<TextRun>();
            foreach (List<TextRun> regelRuns in GroepeerRegels(runs)) {
                TextRun actueel = null;
                double vorigRechts = double.MinValue;
                double grootte = 12;
                foreach (TextRun run in regelRuns) {
                    double kloof = run.XStart - vorigRechts;
                    // The threshold uses the largest run size in the current word, or 12 when a
                    // size is 1 or less.
                    if (actueel == null || !(kloof <= WoordMarge(grootte) && kloof >= -3)) {
                        // Size keeps the first run's size; only the local grootte grows.
                        actueel = new TextRun { Text = "", Baseline = run.Baseline, XStart = run.XStart, Size = run.Size, Bron = new List<TekenBron>() };
                        uit.Add(actueel);
                        grootte = run.Size > 1 ? run.Size : 12;
                    }
                    // Tekenherkomst alleen meenemen als die voor ieder teken bekend is; anders vervalt ze voor het hele woord.
                    if (actueel.Bron != null && run.Bron != null && run.Bron.Count == run.Text.Length)
                        actueel.Bron.AddRange(run.Bron);
                    else actueel.Bron = null;
                    actueel.Text += run.Text;
                    // XEnd is taken from the last run added, not the largest right edge.
                    actueel.XEnd = run.XEnd;
                    if (run.Size > grootte) grootte = run.Size;
                    vorigRechts = run.XEnd;
                }
            }
            return uit;
        }

        /// <summary>
        /// Deelt één tekstbrok (zin) met ' ' over zijn woorden via de
        /// doorgereikte woordgrenzen <see cref="TextRun.Pieces"/> /
        /// <see cref="TextRun.PieceX"/>. Geeft één brok per woord terug,
        /// met de tekenherkomst erbij.
        ///
        /// Geeft null als dit brok niet veilig te delen is: geen ' ', geen
        /// Pieces/PieceX, indeling wijkt af, of de delen tellen niet exact
        /// op tot de Text. Null = ongewijzigd.
        /// </summary>
        private static List<TextRun> SplitsOpSpaties(TextRun r) {
            // Null means "keep this run unchanged": no space, or text missing.
            if (r.Text == null || r.Text.IndexOf(' ') < 0) return null;
            // PieceX holds a start and an end position per piece, so there must be exactly two per
            // piece.
            if (r.Pieces == null || r.PieceX == null || r.PieceX.Count != r.Pieces.Count * 2) return null;
            // Character origin is split only when there is one entry per character of Text.
            bool metBron = r.Bron != null && r.Bron.Count == r.Text.Length;
            List<TextRun> uit = new List<TextRun>();
            int delen = 0;
            int i = 0;
            while (i < r.Text.Length) {
                // Spaties tussen de woorden overslaan.
                while (i < r.Text.Length && r.Text[i] == ' ') i++;
                // Trailing spaces end the loop without adding an empty word.
                if (i >= r.Text.Length) break;
                int be = i;
                while (i < r.Text.Length && r.Text[i] != ' ') i++;
                // "ab  cd" with Pieces ["ab","cd"] and PieceX [x0,x1,x2,x3] gives "ab" at x0..x1
                // and "cd" at x2..x3; be is also the offset into Bron.
                string stuk = r.Text.Substring(be, i - be);
                // Moet passen op het volgende doorgereikte woord, in volgorde.
                if (delen >= r.Pieces.Count || r.Pieces[delen] != stuk) return null;
                TextRun nr = new TextRun {
                    Text = stuk, FontName = r.FontName,
                    Size = r.Size, ColorR = r.ColorR, ColorG = r.ColorG, ColorB = r.ColorB,
                    XStart = r.PieceX[delen * 2], XEnd = r.PieceX[delen * 2 + 1],
                    // Dezelfde basislijn en ascent-descent als de zin.
                    Baseline = r.Baseline, Ascent = r.Ascent, Descent = r.Descent,
                };
                // De tekenherkomst van precies dit woord.
                if (metBron) nr.Bron = r.Bron.GetRange(be, stuk.Length);
                uit.Add(nr);
                delen++;
            }
            // Alle doorgereikte woorden moeten zijn toegewezen.
            if (delen != r.Pieces.Count) return null;
            // Each word of the text matched its piece in order, and none were left over.
            return uit;
        }

        private static IEnumerable<List<TextRun>> GroepeerRegels(List<TextRun> runs) {
            // Null and empty runs are dropped. A higher baseline is higher on the page in PDF
            // coordinates, so lines come top to bottom.
            List<TextRun> gesorteerd = runs.Where(r => r != null && r.Text != null && r.Text.Length>0)
                                           .OrderByDescending(r => r.Baseline).ToList();
            List<TextRun> buffer = new List<TextRun>();
            double basis = Double.NaN;
            foreach (TextRun r in gesorteerd) {
                // Each run is compared with the first baseline of the line, not the previous
                // run's. With baselines 700, 699 and 698 all stay on one line; 697.5 starts a new
                // line.
                if (buffer.Count>0 && Math.Abs(r.Baseline - basis)>RegelMarge) {
                    // Within a line, runs are ordered left to right; runs with the same XStart
                    // keep their earlier order.
                    yield return buffer.OrderBy(x=>x.XStart).ToList();
                    buffer = new List<TextRun>();
                }
                if (buffer.Count==0) basis = r.Baseline;
                buffer.Add(r);
            }
            if (buffer.Count>0) yield return buffer.OrderBy(x=>x.XStart).ToList();
        }
    }
}
