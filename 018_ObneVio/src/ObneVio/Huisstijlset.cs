/*
 * Decides which names stand for the default set and maps them to a stored set. The default words
 * are gathered once into a static cache: "Default", "Standaard", and the values found after
 * DNDDEFAULT: and LH_DEFAULT_NAME:. The set saved under Overlay_DB is read from the registry on
 * every call. The list helpers put a default caption first and leave the saved set out of the
 * rest, Index maps a remembered name back to a position, and Weergave(naam) shows the saved set
 * under that caption.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ObneVio
{
    public static class Huisstijlset
    {
        private static HashSet<string> _woorden;

        public static string Weergave()
        {
            string gebruiksnaam;
            try { gebruiksnaam = (FB.trkw("DNDDEFAULT") ?? "").Trim(); } catch (Exception) { gebruiksnaam = ""; }
            return gebruiksnaam.Length == 0 || gebruiksnaam == "*" ? "Default" : gebruiksnaam;
        }

        public static bool IsStandaard(string naam, string root = null)
        {
            naam = (naam ?? "").Trim();
            if (naam.Length == 0) return false;
            // Built once per process; later calls reuse it even if the source lines change.
            if (_woorden == null)
            {
                HashSet<string> woorden = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Default", "Standaard" };
                try
                {
                    foreach (string regel in FB.alldata)
                    {
                        // Only lines whose fourth character is ':' count. Example:
                        // "ABC:DNDDEFAULT: Eigen stijl" adds "Eigen stijl" and "Eigen-stijl"; the
                        // second has spaces and non-breaking spaces turned into hyphens.
                        if (regel == null || regel.Length < 5 || regel[3] != ':') continue;
                        string tekst = regel.Substring(4);
                        foreach (string sleutel in new[] { "DNDDEFAULT:", "LH_DEFAULT_NAME:" })
                            if (tekst.StartsWith(sleutel, StringComparison.OrdinalIgnoreCase))
                            {
                                string waarde = tekst.Substring(sleutel.Length).Trim();
                                if (waarde.Length > 0)
                                {
                                    woorden.Add(waarde);
                                    woorden.Add(waarde.Replace(' ', '-').Replace('\u00A0', '-'));
                                }
                            }
                    }
                }
                catch (Exception) { }
                _woorden = woorden;
            }
            if (_woorden.Contains(naam)) return true;
            string opgeslagen = Opgeslagen(root);
            return opgeslagen.Length > 0 && string.Equals(naam, opgeslagen, StringComparison.OrdinalIgnoreCase);
        }

        public static string Opgeslagen(string root = null)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey((root ?? FB.IniFile(null)) + "\\Overlay_DB"))
                {
                    // The saved name only counts when Setnames also has a value by that name, so a
                    // stale setting reads as no saved set.
                    string naam = rk == null ? "" : Convert.ToString(rk.GetValue("Standaard_set", "")).Trim();
                    if (naam.Length == 0) return "";
                    using (RegistryKey setnames = Registry.CurrentUser.OpenSubKey((root ?? FB.IniFile(null)) + "\\Overlay_DB\\Setnames"))
                        if (setnames == null || setnames.GetValue(naam) == null) return "";
                    return naam;
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// A default name becomes the saved set if there is one, otherwise klassiek. Any other name
        /// passes through unchanged.
        /// </summary>
        public static string NaarSet(string naam, string klassiek, string root = null)
        {
            if (!IsStandaard(naam, root)) return naam;
            string gekozen = Opgeslagen(root);
            return gekozen.Length > 0 ? gekozen : klassiek;
        }

        public static List<string> Keuzelijst(List<string> ovldb, string root = null)
        {
            var namen = new List<string>();
            foreach (string regel in ovldb ?? new List<string>())
            {
                string[] d = regel.Split(';');
                // Only records whose first semicolon field is "1" contribute, and their third
                // field is taken as the name.
                if (d.Length >= 3 && d[0] == "1") namen.Add(d[2]);
            }
            return KeuzelijstUitNamen(namen, root);
        }

        public static List<string> KeuzelijstUitNamen(IEnumerable<string> namen, string root = null)
        {
            // Entry 0 is always the default caption. The saved set and names equal to that caption
            // are therefore skipped, and blank names are dropped too.
            List<string> lijst = new List<string> { Weergave() };
            string opgeslagen = Opgeslagen(root);
            foreach (string naam in namen ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(naam)) continue;
                if (opgeslagen.Length > 0 && string.Equals(naam, opgeslagen, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(naam, lijst[0], StringComparison.OrdinalIgnoreCase)) continue;
                lijst.Add(naam);
            }
            return lijst;
        }

        public static int Index(IList<string> lijst, string bewaard, string root = null)
        {
            // Returns -1 only for a null or empty list. Blank names, default names and names not
            // found all give 0, the default entry.
            if (lijst == null || lijst.Count == 0) return -1;
            if (string.IsNullOrEmpty(bewaard) || IsStandaard(bewaard, root)) return 0;
            for (int i = 0; i < lijst.Count; i++)
                if (string.Equals(lijst[i], bewaard, StringComparison.OrdinalIgnoreCase)) return i;
            return 0;
        }

        public static int Index(IEnumerable items, string bewaard, string root = null)
        {
            return Index(items == null ? null : items.Cast<object>().Select(o => Convert.ToString(o)).ToList(), bewaard, root);
        }

        /// <summary>
        /// The reverse of the list building: the saved set is shown under the default caption.
        /// </summary>
        public static string Weergave(string naam, string root = null)
        {
            string opgeslagen = Opgeslagen(root);
            return opgeslagen.Length > 0 && string.Equals(naam, opgeslagen, StringComparison.OrdinalIgnoreCase)
                ? Weergave() : naam;
        }
    }
}
