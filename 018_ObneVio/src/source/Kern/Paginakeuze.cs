using System;
using System.Collections.Generic;

namespace ObneVio
{
    /// <summary>
    /// Welke PDF-pagina's een opdruk krijgen.
    ///
    /// De optie is een getal van 0 (GEEN) tot en met 9. Bij REEKS is de reeks een kommagescheiden lijst van
    /// paginanummers en reeksen met een streepje; een reeks zonder einde ("3-") loopt tot het eind van het bestand.
    /// Bij ELKE_N staat in de reeks het getal n.
    /// </summary>
    public static class Paginakeuze
    {
        /// <summary>
        /// Taalsleutels is indexed by these numbers; Optie maps anything outside 0–9 to GEEN.
        /// </summary>
        public const int GEEN = 0;
        public const int ALLE = 1;
        public const int EERSTE = 2;
        public const int VANAF2 = 3;
        public const int REEKS = 4;
        public const int ONEVEN = 5;
        public const int EVEN = 6;
        public const int ELKE_N = 7;
        public const int LAATSTE = 8;
        public const int BEHALVE_LAATSTE = 9;

        /// <summary>De Engelse namen die het klassieke beheer (Advance) voor de opties gebruikt.</summary>
        public static class Opties
        {
            public const int OddPageOnly = ONEVEN;
            public const int EvenPageOnly = EVEN;
            public const int Lastpage = LAATSTE;
            public const int NotLastPage = BEHALVE_LAATSTE;
        }

        /// <summary>
        /// Op positie n staat "moet op pagina n een opdruk", pagina's vanaf 1; positie 0 ligt erbuiten.
        /// </summary>
        public static bool[] Masker(int optie, string reeks, int paginas)
        {
            if (paginas < 0) paginas = 0;
            // One longer than the page count, so index 0 always stays false; GEEN and unknown
            // options leave everything false.
            var m = new bool[paginas + 1];
            int n;
            switch (optie)
            {
                case ALLE:
                    for (int p = 1; p <= paginas; p++) m[p] = true;
                    break;
                case EERSTE:
                    if (paginas >= 1) m[1] = true;
                    break;
                case VANAF2:
                    for (int p = 2; p <= paginas; p++) m[p] = true;
                    break;
                case REEKS:
                    foreach (var r in Reeksen(reeks))
                        for (int p = Math.Max(1, r[0]); p <= Math.Min(paginas, r[1]); p++) m[p] = true;
                    break;
                case ONEVEN:
                    for (int p = 1; p <= paginas; p += 2) m[p] = true;
                    break;
                case EVEN:
                    for (int p = 2; p <= paginas; p += 2) m[p] = true;
                    break;
                case ELKE_N:
                    // ElkeN is at least 1, so the loop always advances: n = 3 with 10 pages marks
                    // 3, 6 and 9.
                    n = ElkeN(reeks);
                    for (int p = n; p <= paginas; p += n) m[p] = true;
                    break;
                case LAATSTE:
                    if (paginas >= 1) m[paginas] = true;
                    break;
                case BEHALVE_LAATSTE:
                    // With one page, nothing is marked.
                    for (int p = 1; p < paginas; p++) m[p] = true;
                    break;
            }
            return m;
        }

        /// <summary>
        /// De keuze als tabel: 1 voor ja, 0 voor nee, op plaats n het paginanummer n.
        /// </summary>
        public static int[] Tabel(int optie, string reeks, int paginas)
        {
            var m = Masker(optie, reeks, paginas);
            var t = new int[m.Length];
            for (int i = 0; i < m.Length; i++) t[i] = m[i] ? 1 : 0;
            return t;
        }

        /// <summary>
        /// De optie uit een tekstveld; een ongeldige waarde komt als GEEN terug.
        /// </summary>
        public static int Optie(string s)
        {
            int n;
            return int.TryParse((s ?? "").Trim(), out n) && n >= 0 && n <= 9 ? n : GEEN;
        }

        /// <summary>Het getal n voor ELKE_N: het begin van de eerste reeks, anders het getal zelf, anders 1.</summary>
        public static int ElkeN(string reeks)
        {
            int n;
            // Uses the start of the first piece, at least 1: "3-5" gives 3, "abc" gives 1.
            foreach (var r in Reeksen(reeks)) return Math.Max(1, r[0]);
            return int.TryParse((reeks ?? "").Trim(), out n) && n > 0 ? n : 1;
        }

        /// <summary>
        /// De reeksen als stukken, elk als een paar van-tot; een open einde wordt int.MaxValue.
        /// </summary>
        public static List<int[]> Reeksen(string reeks)
        {
            var uit = new List<int[]>();
            foreach (var deel in (reeks ?? "").Split(','))
            {
                var t = deel.Trim();
                if (t.Length == 0) continue;
                // Splits on the first '-', so "-2" has an empty start and is dropped.
                int van, tot, p = t.IndexOf('-');
                if (p < 0)
                {
                    if (!int.TryParse(t, out van)) continue;
                    tot = van;
                }
                else
                {
                    if (!int.TryParse(t.Substring(0, p).Trim(), out van)) continue;
                    var t2 = t.Substring(p + 1).Trim();
                    // "3-" loopt tot het eind.
                    if (t2.Length == 0) tot = int.MaxValue;
                    else if (!int.TryParse(t2, out tot)) continue;
                }
                // A start below 1 is raised to 1: "0-3" becomes 1-3.
                if (van < 1) van = 1;
                // Reversed pieces are swapped: "5-2" becomes 2-5, "5-0" becomes 1-5.
                if (tot < van) { var x = van; van = Math.Max(1, tot); tot = x; }
                uit.Add(new[] { van, tot });
            }
            return uit;
        }

        /// <summary>
        /// De vertaalsleutels van de opties, in de volgorde van hun nummers.
        /// </summary>
        public static readonly string[] Taalsleutels =
        {
            "geen", "allepaginas", "eerstepagina", "p2toteind", "kiespagina",
            "OnEvenpagina", "Evenpagina", "Everynnpagina", "lastpage", "LH_PO_NOTLAST"
        };

        /// <summary>
        /// De reeks opgeschoond zoals die in een tekstveld hoort te staan;
        /// bij een andere keuze dan REEKS of ELKE_N blijft de reeks zoals ze is.
        /// </summary>
        public static string Normaliseer(string reeks, int optie)
        {
            reeks = (reeks ?? "").Trim();
            if (optie == ELKE_N)
            {
                int n;
                int.TryParse(reeks, out n);
                // An unreadable or non-positive value is written as "2", while ElkeN reads the
                // same input as 1.
                return n > 0 ? n.ToString() : "2";
            }
            if (optie != REEKS) return reeks;
            var stukken = new List<string>();
            foreach (var r in Reeksen(reeks))
                stukken.Add(r[0] + "-" + (r[1] == int.MaxValue ? "" : r[1].ToString()));
            return string.Join(",", stukken.ToArray());
        }
    }
}
