using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using ObneVio;

namespace BeldeTix
{
    public class SignPlacement
    {
        public string Name = "";          // [Sign_DB\Sign_Def\<Name>]
        public string File = "";
        public double Top;
        public double Left;
        /// <summary>
        /// These defaults match the ones GetPlacement uses when a registry value is absent.
        /// </summary>
        public int Scaling = 25;
        public int PageOpt = 1;
        public string PageRange = "";
    }

    public class SignSet
    {
        public string Name = "";
        public List<SignPlacement> Placements = new List<SignPlacement>();
    }

    /// <summary>
    /// Een bewerkbare kopie van een set.
    /// </summary>
    public class SignSetEdit
    {
        public string Name = "";
        public List<SignPlacement> Placements = new List<SignPlacement>();

        /// <summary>
        /// A null set gives an empty edit. The list is new, but the placement objects are shared
        /// with the set, so changing one also changes the set's copy.
        /// </summary>
        public static SignSetEdit FromSet(SignSet set)
        {
            SignSetEdit e = new SignSetEdit();
            if (set == null) return e;
            e.Name = set.Name;
            foreach (SignPlacement p in set.Placements) e.Placements.Add(p);
            return e;
        }
    }

    /// <summary>
    /// Handtekeningen in het register (onder HKCU\BaseKey\Sign_DB):
    ///
    /// Set_Names: Value = naam van de set
    /// Set_Defines\naam: per set de namen van de geplaatste handtekeningen
    /// Sign_Names: Value = naam van de plaatsing
    /// Sign_Def\naam: FileName, Top, Left, Scaling, Plaatsing, Range
    /// Sign_Files: losse bestanden in de bibliotheek
    /// Tag_Defines: "naam;pad" per tag
    /// </summary>
    public static class SignatureStore
    {
        private const string DB = "Sign_DB";

        /// <summary>
        /// All keys live under HKCU at the path given by FB.IniFile(null).
        /// </summary>
        public static string BaseKey { get { return FB.IniFile(null); } }

        private static string ReadValue(string subKey, string name, string defaultVal)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BaseKey + @"\" + subKey))
                {
                    if (k != null)
                    {
                        // A non-string value comes back as null through "as" and falls back to the
                        // default, as do a missing key and any registry error.
                        string v = k.GetValue(name) as string;
                        if (v != null) return v;
                    }
                }
            }
            catch { }
            return defaultVal;
        }

        private static string[] ValueNames(string subKey)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BaseKey + @"\" + subKey))
                    if (k != null) return k.GetValueNames();
            }
            catch { }
            // A missing key or any error gives an empty array, never null.
            return new string[0];
        }

        /// <summary>
        /// Getal uit het register: eerst met de huidige cultuur, dan invariant, en dan met
        /// komma's vervangen door punten. Lukt niets, dan <paramref name="defaultVal"/>.
        /// </summary>
        public static double ParseNum(string s, double defaultVal)
        {
            // Current culture is tried first. For example, in a Dutch culture "12,5" parses in the
            // first step as 12.5.
            if (string.IsNullOrEmpty(s)) return defaultVal;
            s = s.Trim();
            double v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v;
            if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return defaultVal;
        }

        public static string FormatNum(double v)
        {
            // N2 writes two decimals with group separators in the current culture. For example,
            // 1234.5 becomes "1.234,50" in a Dutch culture, and ParseNum reads it back in the same
            // culture.
            return v.ToString("N2", CultureInfo.CurrentCulture);
        }

        private static int ToInt(string s, int defaultVal)
        {
            int v;
            // Plain integers parse directly. "24,6" or "24.6" fall through to ParseNum and are
            // rounded to 25. Math.Round rounds halves to even, so 24.5 gives 24.
            if (int.TryParse((s ?? "").Trim(), out v)) return v;
            return (int)Math.Round(ParseNum(s, defaultVal));
        }

        /// <summary>
        /// Set_Names, gesorteerd op naam.
        /// </summary>
        public static List<string> GetSetNames()
        {
            List<string> l = new List<string>(ValueNames(DB + @"\Set_Names"));
            // Registry value order is not guaranteed, so the list is sorted to keep it stable.
            l.Sort(StringComparer.CurrentCultureIgnoreCase);
            return l;
        }

        public static bool SetNameExists(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            foreach (string s in ValueNames(DB + @"\Set_Names"))
                if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static List<string> GetPlacementNames()
        {
            return new List<string>(ValueNames(DB + @"\Sign_Names"));
        }

        /// <summary>
        /// Sign_Def\naam. Null als er geen FileName staat — <see cref="GetSet"/> slaat hem dan over.
        /// </summary>
        public static SignPlacement GetPlacement(string defName)
        {
            if (string.IsNullOrEmpty(defName)) return null;
            string key = DB + @"\Sign_Def\" + defName;

            string file = ReadValue(key, "FileName", null);
            // A definition without FileName counts as absent. Other missing values fall back to
            // defaults.
            if (file == null) return null;

            SignPlacement p = new SignPlacement();
            p.Name = defName;
            p.File = file;
            p.Top = ParseNum(ReadValue(key, "Top", "0"), 0.0);
            p.Left = ParseNum(ReadValue(key, "Left", "0"), 0.0);
            p.Scaling = ToInt(ReadValue(key, "Scaling", "25"), 25);
            p.PageOpt = ToInt(ReadValue(key, "Plaatsing", "1"), 1);
            p.PageRange = ReadValue(key, "Range", "");
            return p;
        }

        /// <summary>
        /// Set_Defines\naam met de bijbehorende Sign_Def's. Null als de set niet bestaat.
        /// </summary>
        public static SignSet GetSet(string setName)
        {
            if (string.IsNullOrEmpty(setName)) return null;
            // A Set_Defines key without a matching Set_Names entry is not returned.
            if (!SetNameExists(setName)) return null;

            SignSet s = new SignSet();
            s.Name = setName;
            // Definitions without a file are skipped, so a set can hold fewer placements than
            // names.
            foreach (string defName in FB.WaardenamenOpVolgorde(BaseKey + @"\" + DB + @"\Set_Defines\" + setName))
            {
                SignPlacement p = GetPlacement(defName);
                if (p != null) s.Placements.Add(p);
            }
            return s;
        }

        /// <summary>
        /// Elk bestand dat in het register genoemd wordt: losse bibliotheekbestanden, plaatsingen
        /// en tags. Uniek op pad en gesorteerd op bestandsnaam.
        /// </summary>
        public static List<string> LibraryFiles()
        {
            // The case-insensitive dictionary makes paths that differ only in case count once. The
            // first spelling seen is kept.
            Dictionary<string, string> seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            Action<string> add = delegate(string p)
            {
                if (string.IsNullOrEmpty(p)) return;
                if (!seen.ContainsKey(p)) seen[p] = p;
            };

            // 1. losse bestanden in de bibliotheek
            foreach (string n in ValueNames(DB + @"\Sign_Files")) add(n);
            // 2. elk Sign_Def FileName
            foreach (string n in GetPlacementNames()) { SignPlacement p = GetPlacement(n); if (p != null) add(p.File); }
            // 3. "naam;pad" van elke tag
            foreach (string n in ValueNames(DB + @"\Tag_Defines"))
            {
                // Only the text after the first ';' is the path. Entries with no ';' or nothing
                // after it are ignored.
                int at = n.IndexOf(';');
                if (at >= 0 && at + 1 < n.Length) add(n.Substring(at + 1));
            }

            List<string> l = new List<string>(seen.Values);
            l.Sort(delegate(string a, string b)
            {
                // Sorting is by file name, with the full path as tie-break so equal names in
                // different folders keep a fixed order.
                int by = string.Compare(System.IO.Path.GetFileName(a), System.IO.Path.GetFileName(b), StringComparison.CurrentCultureIgnoreCase);
                return by != 0 ? by : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            return l;
        }

        /// <summary>
        /// Signing\Lastusedset: de laatst gebruikte set, "" als er geen is.
        /// </summary>
        public static string GetLastSet()
        {
            return ReadValue("Signing", "Lastusedset", "");
        }

        public static void SetLastSet(string setName)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BaseKey + @"\Signing"))
                {
                    // Null is stored as "", which GetLastSet reports as no set.
                    if (k != null) k.SetValue("Lastusedset", setName ?? "");
                }
            }
            catch { }
        }

        /// <summary>
        /// Voorbeeldbestand voor het plaatsblad. "" als er geen is of het bestand niet meer bestaat.
        /// </summary>
        public static string GetSampleDoc()
        {
            string cur;
            cur = ReadValue("Signing", "SetsSampleDoc", "");
            // A path to a deleted file is reported as "", but the stale value stays in the
            // registry.
            try { if (cur.Length > 0 && !File.Exists(cur)) return ""; } catch { return ""; }
            return cur;
        }

        public static void SetSampleDoc(string path)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(BaseKey + @"\Signing"))
                {
                    if (k != null) k.SetValue("SetsSampleDoc", path ?? "");
                }
            }
            catch { }
        }

    }
}
