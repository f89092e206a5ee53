/*
 * Writes signature data into the current user's registry under SignatureStore.BaseKey, in a
 * Sign_DB subtree. Set_Names lists the sets, Set_Defines\<set> maps placement definition names to
 * their order, Sign_Names and Sign_Def\<def> hold each placement's fields, and Sign_Files lists
 * library files. SaveSet is the central path: it handles a rename, clears the set's old links, and
 * rewrites each placement and link in list order. Unlinking deletes a placement definition only
 * when no set still references it. The registry helpers swallow every exception, so a failed write
 * raises no error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BeldeTix
{
    public static class SignatureWriter
    {
        const string DB = "Sign_DB";
        const char NBSP = '\u00A0';

        static string Base { get { return SignatureStore.BaseKey; } }

        public static string SafeName(string s)
        {
            if (s == null) return "";
            // Null gives "". Otherwise the text is trimmed and ';', space and non-breaking space
            // become '-', so "  My set; A " becomes "My-set--A".
            return s.Trim().Replace(';', '-').Replace(' ', '-').Replace(NBSP, '-');
        }

        public static bool NeedsRename(string existingName)
        {
            // True when a non-empty name would change under SafeName.
            return !string.IsNullOrEmpty(existingName) && existingName != SafeName(existingName);
        }

        // ——— registry-helpers ———

        static void SetVal(string sub, string name, string data)
        {
            // CreateSubKey builds any missing path levels, and null data is stored as "".
            try { using (var k = Registry.CurrentUser.CreateSubKey(Base + "\\" + sub)) if (k != null) k.SetValue(name, data ?? ""); } catch { }
        }

        static void DelVal(string sub, string name)
        {
            // Deletes the value only if it exists.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + sub, true)) { if (k != null && k.GetValue(name) != null) k.DeleteValue(name); } } catch { }
        }

        static void DelTree(string sub)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base, true))
                    if (k != null && k.OpenSubKey(sub) != null) k.DeleteSubKeyTree(sub);
            }
            catch { }
        }

        static string[] ValueNames(string sub)
        {
            // Returns an empty array when the key is missing or reading fails.
            try { using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + sub)) return k != null ? k.GetValueNames() : new string[0]; } catch { }
            return new string[0];
        }

        // ——— bestandenbibliotheek ———

        public static void EnsureLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // The path itself is the value name and the data is empty, so adding it again only
            // overwrites the same value.
            SetVal(DB + "\\Sign_Files", path, "");
        }

        public static void RemoveLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            DelVal(DB + "\\Sign_Files", path);
        }

        /// <summary>True when any placement or tag definition still references this file.</summary>
        public static bool FileInUse(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (string n in SignatureStore.GetPlacementNames())
            {
                SignPlacement p = SignatureStore.GetPlacement(n);
                if (p != null && string.Equals(p.File, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            // Tag_Defines value names are compared after their first ';' against the path,
            // ignoring case.
            foreach (string v in ValueNames(DB + "\\Tag_Defines"))
            {
                int cut = v.IndexOf(';');
                if (cut >= 0 && string.Equals(v.Substring(cut + 1), path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static string NormalizeRange(string raw, int pageOpt)
        {
            return ObneVio.Paginakeuze.Normaliseer(raw, pageOpt);
        }

        // ——— schrijven ———

        /// <summary>
        /// Stores a set (and any brand-new placements in it) back into the registry.
        /// originalName is the set's name before editing (null/empty for a brand-new set).
        /// </summary>
        public static void SaveSet(SignSetEdit edit, string originalName)
        {
            if (edit == null) return;
            string name = SafeName(edit.Name);
            if (name.Length == 0) return;

            // hernoemen via core (handtekenset)
            if (!string.IsNullOrEmpty(originalName) && !string.Equals(originalName, name, StringComparison.Ordinal))
                ObneVio.Handtekeningsets.Hernoem(ObneVio.Setlid.Vast, originalName, name, null);

            // When the name differs beyond letter case, the old set is unlinked (its definitions
            // are freed if unused) and its name is removed. When only the case differs, the
            // old-cased name value is replaced. The Set_Defines key is the same one, because
            // registry key names ignore case, and it is cleared just below.
            if (!string.IsNullOrEmpty(originalName) && !string.Equals(originalName, name, StringComparison.OrdinalIgnoreCase))
            {
                RemoveSetLinks(originalName);
                DelVal(DB + "\\Set_Names", originalName);
            }
            else if (!string.IsNullOrEmpty(originalName) && !string.Equals(originalName, name, StringComparison.Ordinal))
            {
                DelVal(DB + "\\Set_Names", originalName);
            }

            SetVal(DB + "\\Set_Names", name, "");
            // Clears this set's links and unused definitions before rewriting, so removed
            // placements disappear. Definitions still in the list are written again by
            // WritePlacement.
            RemoveSetLinks(name);

            int n = 0;
            foreach (SignPlacement p in edit.Placements)
            {
                // Placements without a file are dropped, and n counts only the written ones. If
                // three placements are saved and the second has no file, the links are numbered 1
                // and 2.
                if (string.IsNullOrEmpty(p.File)) continue;
                n++;
                // A placement with no name gets one built from the set name and passed through
                // SafeName. For set "A" that is "A-plaatsing-1", or "A-plaatsing-1 2" and so on if
                // the name is taken. Storing the name back in p.Name makes the next save reuse it.
                string defName = (!string.IsNullOrEmpty(p.Name)) ? p.Name : UniquePlacementName(name + " plaatsing " + n);
                WritePlacement(defName, p);
                SetVal(DB + "\\Set_Defines\\" + name, defName, n.ToString());
                EnsureLibraryFile(p.File);
                p.Name = defName;
            }
        }

        static void WritePlacement(string defName, SignPlacement p)
        {
            // Registers the name in Sign_Names and writes the six fields. Range is normalized for
            // the page option first.
            string psub = DB + "\\Sign_Def\\" + defName;
            SetVal(DB + "\\Sign_Names", defName, "");
            SetVal(psub, "Top", SignatureStore.FormatNum(p.Top));
            SetVal(psub, "Left", SignatureStore.FormatNum(p.Left));
            SetVal(psub, "Plaatsing", p.PageOpt.ToString());
            SetVal(psub, "Scaling", p.Scaling.ToString());
            SetVal(psub, "Range", NormalizeRange(p.PageRange, p.PageOpt));
            SetVal(psub, "FileName", p.File ?? "");
        }

        static string UniquePlacementName(string wish)
        {
            string baseName = SafeName(wish);
            string n = baseName;
            int i = 1;
            while (PlacementExists(n)) { i++; n = baseName + " " + i; }
            return n;
        }

        static bool PlacementExists(string name)
        {
            try { using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\Sign_Def\\" + name)) return k != null; }
            catch { return false; }
        }

        static void RemoveSetLinks(string setName)
        {
            // The link names are read before the subtree is deleted, so the usage check below no
            // longer counts this set.
            var old = new List<string>(ValueNames(DB + "\\Set_Defines\\" + setName));
            DelTree(DB + "\\Set_Defines\\" + setName);
            foreach (string def in old)
            {
                if (PlacementUsedByAnySet(def)) continue;
                DelTree(DB + "\\Sign_Def\\" + def);
                DelVal(DB + "\\Sign_Names", def);
            }
        }

        /// <summary>
        /// Scans every set's Set_Defines subkey for a value named defName. A read error counts as
        /// not used.
        /// </summary>
        static bool PlacementUsedByAnySet(string defName)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + DB + "\\Set_Defines"))
                {
                    if (k == null) return false;
                    foreach (string s in k.GetSubKeyNames())
                        using (var sk = k.OpenSubKey(s))
                            if (sk != null && sk.GetValue(defName) != null) return true;
                }
            }
            catch { }
            return false;
        }

        public static void DeleteSet(string setName)
        {
            if (string.IsNullOrEmpty(setName)) return;
            RemoveSetLinks(setName);
            DelVal(DB + "\\Set_Names", setName);
            // Clears the registry entries first and then removes the set through
            // Handtekeningsets.Verwijder.
            ObneVio.Handtekeningsets.Verwijder(ObneVio.Setlid.Vast, setName, null);
        }

        public static void SavePlacement(SignPlacement p)
        {
            // Writes one named placement and its library file without touching any set links;
            // placements without a name are skipped.
            if (p == null || string.IsNullOrEmpty(p.Name)) return;
            WritePlacement(p.Name, p);
            EnsureLibraryFile(p.File);
        }
    }
}
