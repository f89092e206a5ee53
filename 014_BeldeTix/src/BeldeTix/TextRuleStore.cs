/*
 * Reads and writes the name rules and tag definitions under HKCU at
 * SignatureStore.BaseKey\Sign_DB. Reading is delegated to Tekenopslag, while writing and deleting
 * work on the registry directly here. Each rule is its own subkey under String_Names, named by its
 * search text, and holds one value of the same name with the fields joined by semicolons. A tag is
 * spread over three subkeys: Tag_Defines, Tag_Names and Tag_Sizes. Renames and deletes are also
 * passed to Handtekeningsets so the sets follow them. Registry errors are swallowed, so a write
 * can fail without notice.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// De naamregels (Sign_DB\String_Names) en tag-definities in het register.
    /// </summary>
    public static class TextRuleStore
    {
        const string DB = "Sign_DB";

        static string Base { get { return SignatureStore.BaseKey; } }

        /// <summary>Alle regels, gelezen via Tekenopslag.</summary>
        public static List<Naamregel> GetRules()
        {
            return Tekenopslag.LeesRegels();
        }

        /// <summary>Zoektekst zonder de tekens &gt; &lt; \ en ;.</summary>
        public static string SafeSearch(string s)
        {
            // Example: " a<b;c " becomes "abc". A semicolon would split the stored value into
            // extra fields, and a backslash would turn the key name into a nested path.
            if (s == null) return "";
            return s.Replace(">", "").Replace("<", "").Replace("\\", "").
                     Replace(";", "").Trim();
        }

        /// <summary>Of er al een regel met deze zoektekst in Sign_DB staat.</summary>
        public static bool Exists(string search)
        {
            if (string.IsNullOrEmpty(search)) return false;
            try
            {
                // Registry key names ignore case, so this finds a rule whatever casing the stored
                // key has.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\String_Names\\" + search))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>De zoektekst zoals hij al in Sign_DB staat, zonder verschil tussen hoofd- en kleine letters. Geen gevonden is <c>null</c>.</summary>
        public static string BestaandeSchrijfwijze(string search)
        {
            if (string.IsNullOrEmpty(search)) return null;
            try
            {
                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\String_Names"))
                {
                    if (p == null) return null;
                    // Returns the stored casing, so a caller can tell a difference in case alone
                    // from a new search text.
                    foreach (string n in p.GetSubKeyNames())
                        if (string.Equals(n, search, StringComparison.OrdinalIgnoreCase))
                            return n;
                }
            }
            catch { }
            return null;
        }

        public static void Save(Naamregel rule, string originalSearch)
        {
            if (rule == null) return;
            string s = SafeSearch(rule.Search);
            // If nothing is left after cleaning, nothing is saved.
            if (s.Length == 0) return;

            // Hernoemen: in de handtekensets meenemen en de oude sleutel weg.
            if (!string.IsNullOrEmpty(originalSearch) && !string.Equals(originalSearch, s, StringComparison.Ordinal))
            {
                Handtekeningsets.Hernoem(Setlid.Regel, originalSearch, s, null);
                DeleteKey(originalSearch);
            }

            // Field order is Scale;File;OffsetH;OffsetV;A-or-I;Uitlijning. The invariant culture
            // keeps the decimal separator independent of the user's locale.
            string waarde = string.Join(";", new[] {
                rule.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture),
                rule.File ?? "",
                rule.OffsetH.ToString(System.Globalization.CultureInfo.InvariantCulture),
                rule.OffsetV.ToString(System.Globalization.CultureInfo.InvariantCulture),
                rule.Active ? "A" : "I",
                rule.Uitlijning.ToString(System.Globalization.CultureInfo.InvariantCulture) });

            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "\\" + DB + "\\String_Names\\" + s))
                    if (k != null) k.SetValue(s, waarde);
            }
            catch { }

            // This runs even when the registry write failed.
            SignatureWriter.EnsureLibraryFile(rule.File);
        }

        public static void Delete(string search)
        {
            if (string.IsNullOrEmpty(search)) return;
            DeleteKey(search);
            // en uit de handtekensets
            Handtekeningsets.Verwijder(Setlid.Regel, search, null);
        }

        static void DeleteKey(string search)
        {
            if (string.IsNullOrEmpty(search)) return;
            try
            {
                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\String_Names", true))
                    if (p != null && p.OpenSubKey(search) != null)
                        p.DeleteSubKeyTree(search);
            }
            catch { }
        }

        // ---------- tag-definities ----------

        /// <summary>De tag-definities, gelezen via Tekenopslag.</summary>
        public static List<Tagdefinitie> GetTags()
        {
            return Tekenopslag.LeesTags();
        }

        public static void SaveTag(Tagdefinitie tag, string originalName)
        {
            if (tag == null || string.IsNullOrEmpty(tag.Name)) return;

            // De oude naam uit Tag_Defines, Tag_Names en Tag_Sizes; bij hernoemen ook in de handtekensets.
            if (!string.IsNullOrEmpty(originalName))
            {
                if (!string.Equals(originalName, tag.Name, StringComparison.Ordinal))
                    Handtekeningsets.Hernoem(Setlid.Tag, originalName, tag.Name, null);
                DeleteTagKey(originalName);
            }

            try
            {
                // Tag_Defines: de waarde zelf is leeg en de sleutel is "naam;bestand".
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "\\" + DB + "\\Tag_Defines"))
                    if (k != null) k.SetValue(tag.Name + ";" + tag.File, "");
                // Tag_Names: de unieke lijst, de waarde leeg.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "\\" + DB + "\\Tag_Names"))
                    if (k != null) k.SetValue(tag.Name, "");
                // Tag_Sizes: naam = grootte.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Base + "\\" + DB + "\\Tag_Sizes"))
                    if (k != null) k.SetValue(tag.Name, tag.Size.ToString());
            }
            catch { }

            SignatureWriter.EnsureLibraryFile(tag.File);
        }

        public static void DeleteTag(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            DeleteTagKey(name);
            // en uit de handtekensets
            Handtekeningsets.Verwijder(Setlid.Tag, name, null);
        }

        static void DeleteTagKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            try
            {
                // The inner try keeps a missing Tag_Sizes value from skipping the cleanup of the
                // other two subkeys.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\Tag_Sizes", true))
                    if (k != null) { try { k.DeleteValue(name); } catch { } }

                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\Tag_Defines", true))
                    if (p != null)
                    {
                        // eerst de namen zoeken, niet tijdens het aanpassen van de set
                        List<string> weg = new List<string>();
                        foreach (string n in p.GetValueNames())
                        {
                            int i = n.IndexOf(';');
                            // The text is cut at the first semicolon, so "X;a.png" matches tag X;
                            // a name without a semicolon is compared whole.
                            string naam = i < 0 ? n : n.Substring(0, i);
                            if (string.Equals(naam, name, StringComparison.Ordinal)) weg.Add(n);
                        }
                        foreach (string n in weg) p.DeleteValue(n);
                    }

                using (RegistryKey p = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\Tag_Names", true))
                    if (p != null && p.GetValue(name) != null) p.DeleteValue(name);
            }
            catch { }
        }

        /// <summary>Het scan-id in Sign_DB.</summary>
        public static string ScanId
        {
            // Stored and read only through Tekenopslag.
            get { return Tekenopslag.ScanId; }
            set { Tekenopslag.ScanId = value; }
        }

        /// <summary>Of de tagtekst uit het document verwijderd wordt.</summary>
        public static bool TagTekstVerwijderen
        {
            get { return Tekenopslag.TagTekstVerwijderen; }
            set { Tekenopslag.TagTekstVerwijderen = value; }
        }
    }
}
