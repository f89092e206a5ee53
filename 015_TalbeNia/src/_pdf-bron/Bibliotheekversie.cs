using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace TalbeNia
{
    /// <summary>
    /// De versie van het gereedschap zelf, voor de Producer-metagegevens van de bestanden die het
    /// aanmaakt of bewerkt. Gelezen uit de eigen assembly (AssemblyInformationalVersion), met een
    /// terugval naar de assemblyversie, aangevuld met het bouwmoment.
    /// </summary>
    public static class Bibliotheekversie
    {
        /// <summary>Merk waarmee de eigen versietekst begint.</summary>
        private const string MERK = "TalbeNia ";
        private const string SCHEIDING = " - ";

        /// <summary>
        /// Computed once, when the type is first used.
        /// </summary>
        private static readonly string _tekst = Bepaal();
        public static string Tekst { get { return _tekst; } }

        private static string Bepaal()
        {
            try
            {
                Assembly va = typeof(Bibliotheekversie).Assembly;
                object[] kenmerken = va.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                string v = kenmerken.Length > 0 ? ((AssemblyInformationalVersionAttribute)kenmerken[0]).InformationalVersion : null;
                string moment = Bouwmoment(va);
                if (!string.IsNullOrEmpty(v))
                {
                    // "0.1.0+abc1234..." →
                    // "0.1.0 (abc1234, yyyy-MM-dd HH:mm)"
                    int p = v.IndexOf('+');
                    // Without a '+', or with one at the start, the whole version is used as it
                    // stands.
                    if (p <= 0) return MERK + v + Haakjes(moment);
                    string snw = v.Substring(p + 1);
                    // Only the first seven characters after the '+' are kept.
                    if (snw.Length > 7) snw = snw.Substring(0, 7);
                    return MERK + v.Substring(0, p) + Haakjes(snw + (moment.Length > 0 ? ", " + moment : ""));
                }
                Version av = va.GetName().Version;
                if (av != null) return MERK + av.ToString(3) + Haakjes(moment);
            }
            catch (Exception) { }
            // Reached when neither attribute gives a version or reading them throws.
            return "TalbeNia ?";
        }

        /// <summary>
        /// Zet de eigen versie achter de bestaande Producer; een eerdere eigen stempel wordt
        /// eerst verwijderd. Zonder bestaande Producer alleen de eigen versie.
        /// </summary>
        public static string ZetIn(string producer)
        {
            // Example: "Writer - TalbeNia 0.1.0 (abc1234)" is cut back to "Writer" before the
            // current version is added, so repeated saves never stack stamps.
            string basis = ZonderStempel(producer);
            return basis.Length > 0 ? basis + SCHEIDING + _tekst : _tekst;
        }

        private static string ZonderStempel(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only the last stamp and everything after it is removed.
            int p = s.LastIndexOf(MERK, StringComparison.Ordinal);
            if (p < 0) return s.Trim();
            string r = s.Substring(0, p).TrimEnd();
            // Drops the dash of the separator left before the old stamp.
            if (r.EndsWith("-", StringComparison.Ordinal)) r = r.Substring(0, r.Length - 1).TrimEnd();
            return r;
        }

        private static string Haakjes(string s) { return string.IsNullOrEmpty(s) ? "" : " (" + s + ")"; }

        /// <summary>
        /// Bouwmoment als yyyy-MM-dd HH:mm (invariant), uit de schrijftijd van het assemblybestand.
        /// </summary>
        private static string Bouwmoment(Assembly asm)
        {
            try
            {
                string pad = asm.Location;
                // Location is empty for an assembly loaded from bytes; then no moment is added.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return "";
                // Uses the file's last write time, in local time.
                return File.GetLastWriteTime(pad).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception) { return ""; }
        }
    }
}
