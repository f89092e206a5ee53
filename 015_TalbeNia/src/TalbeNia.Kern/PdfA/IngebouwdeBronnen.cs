using System.Collections.Generic;
using System.IO;

namespace TalbeNia.PdfA
{
    /// <summary>
    /// ICC-profielen (sRGB, CMYK) en de Liberation Sans/Serif/Mono lettertypen
    /// uit <c>TalbeNia.Kern/Resources</c> (embedded). Geen bestands- of
    /// netwerk-toegang nodig: de bronnen reizen mee in de DLL.
    /// </summary>
    internal static class IngebouwdeBronnen
    {
        /// <summary>
        /// Case-insensitive keys mean "sRGB.icc" and "srgb.icc" share one entry, so a later call in
        /// another casing gets the cached bytes without a resource lookup.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _cache =
            new Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>De bytes van het embedded bestand <paramref name="bestandsnaam"/>.</summary>
        public static byte[] Lees(string bestandsnaam)
        {
            lock (_cache)
            {
                byte[] gecached;
                if (_cache.TryGetValue(bestandsnaam, out gecached)) return gecached;
            }
            // The lock is not held during the read, so two threads may load the same resource at
            // once; the last write wins.
            byte[] resultaat;
            using (System.IO.Stream stroom = typeof(IngebouwdeBronnen).Assembly
                .GetManifestResourceStream("TalbeNia.Resources." + bestandsnaam))
            {
                // A missing resource throws before anything is cached, so a later call tries the
                // lookup again.
                if (stroom == null)
                    throw new FileNotFoundException("ingebouwde bron ontbreekt: " + bestandsnaam);
                using (var uit = new System.IO.MemoryStream())
                {
                    stroom.CopyTo(uit);
                    resultaat = uit.ToArray();
                }
            }
            lock (_cache)
            {
                _cache[bestandsnaam] = resultaat;
            }
            // Every caller gets the same cached array instance, so changing its contents affects
            // all later callers.
            return resultaat;
        }

        /// <summary>De sRGB IEC61966-2.1 profielbytes.</summary>
        public static byte[] SrgbProfiel()
        {
            return Lees("sRGB.icc");
        }

        /// <summary>De ISO CMYK-ChemicalProof profielbytes.</summary>
        public static byte[] CmykProfiel()
        {
            return Lees("CMYK-ChemicalProof.icc");
        }

        /// <summary>Bestandsnaam van de Liberation-family voor de opgegeven stijl.</summary>
        public static string LiberationBestand(string familie, bool vet, bool cursief)
        {
            // Example: familie "Serif", vet true, cursief true gives
            // "LiberationSerif-BoldItalic.ttf".
            string stijl = vet ? (cursief ? "BoldItalic" : "Bold") : (cursief ? "Italic" : "Regular");
            return "Liberation" + familie + "-" + stijl + ".ttf";
        }
    }
}
