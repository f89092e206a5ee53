using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Kopie-adressen per ontvanger voor het label. Per adres (in kleine letters)
    /// wordt CC en BCC onthouden in het register (HKEY_CURRENT_USER):
    ///   ..\Labelkopie\{adres}\CC
    ///   ..\Labelkopie\{adres}\BCC
    /// </summary>
    public static class Labelkopie
    {
        /// <summary>
        /// The key path is built on FB.IniFile(null), so every address key sits under that location
        /// in HKEY_CURRENT_USER.
        /// </summary>
        public const string SECTIE = "Labelkopie";

        private static string Pad(string adres)
        {
            return FB.IniFile(null) + "\\" + SECTIE + "\\" + (adres ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>Leest de onthouden CC en BCC van een adres (leeg wanneer onbekend).</summary>
        public static void Lees(string adres, out string cc, out string bcc)
        {
            cc = "";
            bcc = "";
            // A blank address returns two empty strings without touching the registry.
            if (string.IsNullOrEmpty((adres ?? "").Trim())) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Pad(adres)))
                {
                    if (k == null) return;
                    // A missing value, or one that is not a string, reads as "".
                    cc = k.GetValue("CC") as string ?? "";
                    bcc = k.GetValue("BCC") as string ?? "";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Bewaart de CC en BCC bij dit adres. Allebei leeg wist het adres uit het register.
        /// </summary>
        public static void Bewaar(string adres, string cc, string bcc)
        {
            if (string.IsNullOrEmpty((adres ?? "").Trim())) return;
            // Normalising first means input with no valid address counts as empty. For example,
            // "@x.nl" becomes "", so the key is removed instead of stored.
            cc = Normaliseer(cc);
            bcc = Normaliseer(bcc);
            try
            {
                if (cc.Length == 0 && bcc.Length == 0)
                {
                    Weg(adres);
                    return;
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Pad(adres)))
                {
                    if (k == null) return;
                    k.SetValue("CC", cc);
                    k.SetValue("BCC", bcc);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Vergeet de onthouden kopie-adressen van dit adres.</summary>
        public static void Weg(string adres)
        {
            if (string.IsNullOrEmpty((adres ?? "").Trim())) return;
            // With false, a missing key raises no exception.
            try { Registry.CurrentUser.DeleteSubKeyTree(Pad(adres), false); }
            catch (Exception) { }
        }

        /// <summary>
        /// Haalt e-mailadressen uit een vrije invoer: gescheiden door ;, , spatie, tab of enter;
        /// omringende &lt; &gt; ( ) worden eraf gehaald. Alleen brokken met een naam vóór en
        /// iets na de '@' komen terug, in kleine letters en zonder dubbelen.
        /// </summary>
        public static List<string> Adressen(string invoer)
        {
            List<string> lijst = new List<string>();
            foreach (string brok in (invoer ?? "").Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
            {
                string adres = brok.Trim().Trim(new char[] { '<', '>', '(', ')' }).ToLowerInvariant();
                // This drops chunks with no '@', with '@' first, or with '@' last.
                if (adres.IndexOf('@') <= 0 || adres.EndsWith("@")) continue;
                if (!lijst.Contains(adres)) lijst.Add(adres);
            }
            return lijst;
        }

        /// <summary>
        /// Brokken in de invoer die eruitzien als een mislukt e-mailadres: een '@' vooraan of
        /// achteraan. Bevat de invoer helemaal geen adres maar wel tekst, dan komt de hele
        /// invoer terug.
        /// </summary>
        public static List<string> Ongeldig(string invoer)
        {
            List<string> lijst = new List<string>();
            foreach (string brok in (invoer ?? "").Split(new char[] { ';', ',', ' ', '\t', '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries))
            {
                // Unlike in Adressen, double quotes are stripped here too.
                string b = brok.Trim().Trim(new char[] { '<', '>', '(', ')', '"' });
                if (b.IndexOf('@') >= 0 && (b.IndexOf('@') == 0 || b.EndsWith("@"))) lijst.Add(b);
            }
            // The whole input is returned only when there is no malformed chunk and no valid
            // address, and something besides ';', ',' and whitespace remains. For example, "jan"
            // gives ["jan"], while ";," gives an empty list.
            if (lijst.Count == 0 && Adressen(invoer).Count == 0 && (invoer ?? "").Trim().Trim(new char[] { ';', ',' }).Trim().Length > 0)
                lijst.Add((invoer ?? "").Trim());
            return lijst;
        }

        /// <summary>
        /// Normaliseert een kopie-veld: schone adressen, gescheiden door '; '. Dubbelen vervallen.
        /// </summary>
        public static string Normaliseer(string invoer)
        {
            return string.Join("; ", Adressen(invoer).ToArray());
        }

        /// <summary>
        /// Tekst voor het klembord: eerst het label, dan elk kopieadres met zijn soort
        /// ('CC:' of 'BCC:'), één per regel.
        /// </summary>
        public static string Klembord(string label, string cc, string bcc)
        {
            List<string> regels = new List<string>();
            // The label is always the first line, even when it is empty.
            regels.Add(label ?? "");
            foreach (string a in Adressen(cc)) regels.Add("CC:" + a);
            foreach (string a in Adressen(bcc)) regels.Add("BCC:" + a);
            return string.Join("\r\n", regels.ToArray());
        }
    }
}
