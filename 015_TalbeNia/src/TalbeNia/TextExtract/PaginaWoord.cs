/*
 * Plain data holders for extracted page text: a word with its horizontal extent, baseline, size,
 * rise and drop, text, fragments and glyphs, and a line grouping such words under one baseline and
 * size.
 */
using System.Collections.Generic;
using TalbeNia.Bewerken;

namespace TalbeNia.TextExtract
{
    public sealed class PaginaWoord
    {
        public double Links, Rechts, Basislijn, Grootte, Stijg, Daal;
        public string Tekst = "";
        public readonly List<string> Fragmenten = new List<string>();
        public List<Glyph> Glyphs;
    }

    public sealed class PaginaRegel
    {
        public double Basislijn, Grootte;
        public string Tekst = "";
        public readonly List<PaginaWoord> Woorden = new List<PaginaWoord>();
    }
}
