using System.Collections.Generic;
using ObneVio;
using RensaRio;

namespace PDFixer
{
    /// <summary>
    /// Waar het briefpapier van een set komt (<see cref="LetterheadSet.FrontBack"/>), zoals het
    /// setbeheer van RensaRio het opslaat: 1 achter de inhoud (standaard), 0 ervoor.
    /// </summary>
    public static class LetterheadFrontBack
    {
        public const int Foreground = 0;
        public const int Background = 1;
    }

    /// <summary>
    /// Welke pagina's een briefpapierset van RensaRio raakt, volgens de paginakeuze van de suite
    /// (<see cref="Paginakeuze"/>) van elke papierlaag.
    /// </summary>
    internal static class LetterheadApplier
    {
        /// <summary>De pagina's (vanaf 1) die van minstens één papierlaag van de set iets krijgen.</summary>
        public static List<int> TargetPages(LetterheadSet set, int paginas)
        {
            var uit = new List<int>();
            if (set == null || paginas <= 0) return uit;
            bool[] krijgt = new bool[paginas + 1];
            foreach (LetterheadOverlay o in set.Overlays)
            {
                if (o.Soort != 0 || o.PageOpt == Paginakeuze.GEEN) continue;
                bool[] m = Paginakeuze.Masker(o.PageOpt, o.PageRange, paginas);
                for (int p = 1; p <= paginas; p++) krijgt[p] |= m[p];
            }
            for (int p = 1; p <= paginas; p++) if (krijgt[p]) uit.Add(p);
            return uit;
        }
    }
}
