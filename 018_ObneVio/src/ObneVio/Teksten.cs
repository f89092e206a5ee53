using System;

namespace ObneVio
{
    /// <summary>
    /// Vertaling van de teksten in deze bibliotheek. Zonder Vertaler worden de
    /// meegegeven terugvalteksten gebruikt.
    /// </summary>
    public static class Teksten
    {
        /// <summary>
        /// Zoekt de tekst bij een sleutel op, of null als er niets is ingesteld.
        /// </summary>
        public static Func<string, string> Vertaler;

        /// <param name="terugval">
        /// De tekst die gebruikt wordt als er geen vertaler is of de vertaling leeg is.
        /// </param>
        public static string T(string sleutel, string terugval)
        {
            // Copied to a local so a Vertaler set to null by another thread between the check and
            // the call is never invoked.
            Func<string, string> varr = Vertaler;
            if (varr == null || String.IsNullOrEmpty(sleutel)) return terugval;
            try
            {
                // Exceptions from the translator fall back to terugval. A literal backslash-n in a
                // translation becomes a real line break.
                string gevonden = varr(sleutel);
                // Een lege tekst of "*" telt als: geen vertaling.
                if (!String.IsNullOrEmpty(gevonden) && gevonden != "*") return gevonden.Replace("\\n", "\n");
            }
            catch (Exception) { /* terugval gebruiken */ }
            return terugval;
        }
    }
}
