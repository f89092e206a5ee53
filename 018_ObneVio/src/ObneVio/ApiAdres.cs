using System;

namespace ObneVio
{
    /// <summary>
    /// Het adres van de PDF-cloud. Standaard staat dat op het vaste adres.
    /// Alleen als de omgevingsvariabele EVRIZA_ONGESIGNEERD op "1" staat,
    /// wordt het adres uit de omgevingsvariabele EVRIZA_API genomen.
    /// </summary>
    public static class ApiAdres
    {
        private const string STANDAARD =
            "https://pdfcreator.example/wp-json/pdf-cloud/v1";
        private const string OMGEVING = "EVRIZA_API";

        /// <summary>
        /// This is read once when the type is first used, so later changes to the environment are
        /// not seen.
        /// </summary>
        private static readonly string _stam =
            Bepaal(
                Environment.GetEnvironmentVariable("EVRIZA_ONGESIGNEERD"),
                Environment.GetEnvironmentVariable(OMGEVING));

        /// <summary>Het werkelijke adres voor dit programma, zonder eindslash.</summary>
        public static string Stam
        {
            get { return _stam; }
        }

        /// <summary>Het standaardadres.</summary>
        public static string Standaard
        {
            get { return STANDAARD; }
        }

        /// <summary>True als dit programma niet het standaardadres gebruikt.</summary>
        public static bool Omgelegd
        {
            // An ordinal comparison, so an override that exactly equals the default counts as not
            // overridden.
            get { return _stam != STANDAARD; }
        }

        /// <summary>
        /// Adres kiezen: alleen als ongesigneerd "1" is en er een geldig
        /// http- of https-adres is, wordt van het standaard afgeweken.
        /// Anders het standaardadres, ook bij een fout.
        /// </summary>
        public static string Bepaal(string ongesigneerd, string adres)
        {
            try
            {
                // Only exactly "1" counts; null, " 1" and "true" keep the default.
                if (ongesigneerd != "1") return STANDAARD;
                var a = (adres ?? "").Trim().TrimEnd('/');
                if (a.Length == 0) return STANDAARD;
                if (!a.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !a.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return STANDAARD;
                return a;
            }
            catch (Exception)
            {
                return STANDAARD;
            }
        }
    }
}
