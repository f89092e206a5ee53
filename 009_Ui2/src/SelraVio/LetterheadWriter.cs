/*
 * Stores letterhead sets in the current user's registry below LetterheadStore.BaseKey, spread over
 * several keys. Setnames maps a set name to a three-digit id, and Set_Def holds its front/back
 * value plus a subkey listing its overlays. Set_Opt holds per-set options and Ovl_Def holds each
 * overlay definition, while Add_pages and Add_pages_connect hold cover definitions and their links
 * to sets. SaveSet rewrites all of these from a LetterheadSetEdit, after RemoveSetLinks has
 * dropped the old links and pruned overlays and covers that no set references any more. When the
 * default set is saved or deleted, SchrijfKlassiek mirrors it into the classic Overlay and Opties
 * keys.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Schrijven naar de registersleutels Overlay_DB, Overlay en Opties.
    /// </summary>
    public static class LetterheadWriter
    {
        /// <summary>
        /// Replaced together with the ordinary space, so a no-break space also ends up as '-'.
        /// </summary>
        const char NBSP = '\u00A0';
        static string Base { get { return LetterheadStore.BaseKey; } }

        /// <summary>
        /// Trims, then turns ';', space and no-break space into '-', so the name cannot break the
        /// ';'-separated Add_pages keys; e.g. " Mijn set;A " becomes "Mijn-set-A". Null gives "".
        /// </summary>
        public static string SafeName(string s)
        {
            if (s == null) return "";
            return s.Trim().Replace(';', '-').Replace(' ', '-').Replace(NBSP, '-');
        }

        static RegistryKey OpenW(string sub)
        {
            // CreateSubKey also creates any missing keys in the path, so writes to a brand-new set
            // succeed.
            return Registry.CurrentUser.CreateSubKey(Base + "\\" + sub);
        }

        static void SetVal(string sub, string name, string data)
        {
            // A null key skips the write silently; null data is stored as an empty string.
            using (var k = OpenW(sub))
                if (k != null) k.SetValue(name, data ?? "");
        }

        static void DelVal(string sub, string name)
        {
            // Deletes only a value that exists; any registry error is swallowed.
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + sub, true))
                    if (k != null && k.GetValue(name) != null) k.DeleteValue(name);
            }
            catch { }
        }

        /// <summary>
        /// sub is a path relative to Base and may contain backslashes; the whole subtree is removed
        /// if present.
        /// </summary>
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
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + sub))
                    if (k != null) return k.GetValueNames();
            }
            catch { }
            // A missing key or an error yields an empty array, so callers simply loop zero times.
            return new string[0];
        }

        static string ReadVal(string sub, string name, string def)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\" + sub))
                    if (k != null)
                    {
                        object v = k.GetValue(name);
                        // Non-string values such as DWORDs fall through to the default.
                        if (v is string) return (string)v;
                    }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Takes the highest numeric id in Setnames and adds one, three digits wide; ids "001" and
        /// "007" give "008", no sets give "001", and non-numeric ids are ignored.
        /// </summary>
        public static string NextFreeId()
        {
            int highest = 0;
            foreach (var n in ValueNames("Overlay_DB\\Setnames"))
            {
                int v;
                if (int.TryParse(ReadVal("Overlay_DB\\Setnames", n, "0"), out v) && v > highest)
                    highest = v;
            }
            return (highest + 1).ToString("D3");
        }

        /// <summary>Standaardset leidt af uit klassieke Overlay-sleutels; dit schrijft expliciet.</summary>
        public static string ZetStandaardOver()
        {
            // Returns the default set's name: an existing real default, else a set built from the
            // classic keys, or "" if those are empty.
            string naam = LetterheadStore.StandaardOvergezet;
            if (naam.Length > 0) return naam;                 // al een echte Standaard-set
            if (!LetterheadStore.KlassiekIngevuld()) return "";   // niets te zetten

            // The name comes from StandaardNaam made safe, with "Standaard" as the fallback when
            // that is empty.
            string wens = SafeName(LetterheadStore.StandaardNaam);
            if (wens.Length == 0) wens = "Standaard";

            // set met die naam bestaat al
            if (SetNameExists(wens))
            {
                // A set with that name already exists, so it is only marked as default and left
                // unchanged.
                SetVal("Overlay_DB", "Standaard_set", wens);
                return wens;
            }

            var set = LetterheadStore.GetStandaardSetUitKlassiek();
            if (set == null) return "";

            var edit = LetterheadSetEdit.FromSet(set);
            edit.Name = wens;
            // Cleared layer names make SaveSet create fresh overlays named "<set>-laag-N"; the
            // empty originalName makes it allocate a new id.
            foreach (var p in edit.Layers) p.ExistingName = "";   // netjes opnieuw benoemen
            SetVal("Overlay_DB", "Standaard_set", wens);
            SaveSet(edit, "");
            return wens;
        }

        /// <summary>Expliciete Standaard-keuze opslaan.</summary>
        public static void MaakStandaardEcht(string naam)
        {
            // A name that is empty after SafeName leaves the current choice untouched.
            naam = SafeName(naam);
            if (naam.Length > 0) SetVal("Overlay_DB", "Standaard_set", naam);
        }

        public static bool SetNameExists(string name)
        {
            // Set names are matched case-insensitively against the value names in Setnames.
            foreach (var n in ValueNames("Overlay_DB\\Setnames"))
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static void SetFrontBack(string setName, int frontBack)
        {
            if (string.IsNullOrEmpty(setName)) return;
            if (!SetNameExists(setName)) return;   // nooit een fantoomset wegschrijven
            // Any non-zero value is stored as "1", in both places SaveSet also writes.
            string fb = frontBack == 0 ? "0" : "1";
            SetVal("Overlay_DB\\Set_Def", setName, fb);
            SetVal("Overlay_DB\\Set_Opt\\" + setName, "FrontBack", fb);
        }

        public static void EnsureLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // The lowercased path is the value name, so paths differing only in case share one
            // entry.
            SetVal("Overlay_DB\\Ovl_Files", path.ToLowerInvariant(), "0");
        }

        public static void RemoveLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            DelVal("Overlay_DB\\Ovl_Files", path.ToLowerInvariant());
        }

        /// <summary>
        /// Paginabereik-waarde normaliseren:
        /// paginaoptie 7: alleen een geheel getal (anders 2). Paginaoptie 4: komma-lijst
        /// van van-tot (enkele pagina wordt n-n). Anders ongewijzigd.
        /// </summary>
        public static string NormalizeRange(string raw, int pageOpt)
        {
            // Examples: option 7 with "abc" fails to parse, n stays 0 and the result is "2".
            // Option 4 with " 3, 5-2 ,x, 0-4" becomes "3-3,5-5,1-4", because "x" is skipped, tot
            // is raised to van and van to 1.
            raw = (raw ?? "").Trim();
            if (pageOpt == 7)
            {
                int n;
                int.TryParse(raw, out n);
                if (n <= 0) return "2";
                return n.ToString();
            }
            if (pageOpt == 4)
            {
                var delen = new List<string>();
                foreach (string deel in raw.Split(','))
                {
                    string t = deel.Trim();
                    if (t.Length == 0) continue;
                    // Splits at the first '-', so "-3" has an empty start and is skipped.
                    int streep = t.IndexOf('-');
                    int van, tot;
                    if (streep < 0)
                    {
                        if (!int.TryParse(t, out van)) continue;   // enkele pagina
                        tot = van;
                    }
                    else
                    {
                        if (!int.TryParse(t.Substring(0, streep).Trim(), out van)) continue;
                        if (!int.TryParse(t.Substring(streep + 1).Trim(), out tot)) continue;
                    }
                    if (van < 1) van = 1;
                    if (tot < van) tot = van;
                    delen.Add(van + "-" + tot);
                }
                return string.Join(",", delen.ToArray());
            }
            return raw;
        }

        public static void SaveSet(LetterheadSetEdit edit, string originalName)
        {
            // A name that is empty after SafeName makes the whole save a no-op.
            string name = SafeName(edit.Name);
            if (name.Length == 0) return;

            string id = null;
            // Renaming keeps the original set's id; a two-character id such as "07" is padded to
            // "007".
            if (!string.IsNullOrEmpty(originalName))
                id = ReadVal("Overlay_DB\\Setnames", originalName, null);
            if (id == null) id = NextFreeId();
            if (id.Length == 2) id = "0" + id;

            // Options are read from the old name before DeleteSet removes its Set_Opt tree; read
            // afterwards they would be lost.
            string origKey = !string.IsNullOrEmpty(originalName) ? originalName : name;
            var oudeOpt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ValueNames("Overlay_DB\\Set_Opt\\" + origKey))
                oudeOpt[n] = ReadVal("Overlay_DB\\Set_Opt\\" + origKey, n, "");
            // Options missing from the old set get these default values.
            if (!oudeOpt.ContainsKey("FileSuffix")) oudeOpt["FileSuffix"] = "Output";
            if (!oudeOpt.ContainsKey("OverwritePDF")) oudeOpt["OverwritePDF"] = "0";
            if (!oudeOpt.ContainsKey("UseTemplate")) oudeOpt["UseTemplate"] = "0";
            if (!oudeOpt.ContainsKey("UsePassword")) oudeOpt["UsePassword"] = "1";
            if (!oudeOpt.ContainsKey("PDFPassword")) oudeOpt["PDFPassword"] = "";

            // Must be worked out before DeleteSet, which resets the classic keys for the default
            // set; the default is then moved to the new name.
            bool wasStandaard = !string.IsNullOrEmpty(originalName) &&
                string.Equals(originalName, LetterheadStore.StandaardOvergezet, StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(originalName) &&
                !string.Equals(originalName, name, StringComparison.OrdinalIgnoreCase))
                DeleteSet(originalName);
            if (wasStandaard) MaakStandaardEcht(name);

            // Written as-is, unlike SetFrontBack, which stores only "0" or "1".
            string fb = edit.FrontBack.ToString();

            SetVal("Overlay_DB\\Setnames", name, id);
            SetVal("Overlay_DB\\Set_Def", name, fb);
            SetVal("Overlay_DB\\Set_Opt\\" + name, "FrontBack", fb);
            SetVal("Overlay_DB\\Set_Opt\\" + name, "WhiteFix", edit.WitVlakWeg ? "1" : "0");

            // Old options are carried over, except FrontBack and WhiteFix, which come from the
            // edit.
            foreach (var kv in oudeOpt)
            {
                if (kv.Key.Equals("FrontBack", StringComparison.OrdinalIgnoreCase)) continue;
                if (kv.Key.Equals("WhiteFix", StringComparison.OrdinalIgnoreCase)) continue;
                SetVal("Overlay_DB\\Set_Opt\\" + name, kv.Key, kv.Value);
            }

            // Clears the set's overlay list and cover links; overlays no other set uses are
            // deleted here and rewritten by WriteOverlay below.
            RemoveSetLinks(name);

            // Only layers with a file are counted, so generated names are numbered 1, 2, ...
            // without gaps.
            int layerNr = 0;
            foreach (var p in edit.Layers)
            {
                if (string.IsNullOrEmpty(p.File)) continue;
                layerNr++;
                string ovlName = !string.IsNullOrEmpty(p.ExistingName)
                    ? p.ExistingName
                    : UniqueOverlayName(name + " laag " + layerNr);

                string range = NormalizeRange(p.PageRange, p.PageOpt);
                WriteOverlay(ovlName, 0, p.PageOpt, range, p.File);
                // Membership is a value named after the overlay, with empty data, under
                // Set_Def\<set>.
                SetVal("Overlay_DB\\Set_Def\\" + name, ovlName, "");
                EnsureLibraryFile(p.File);
            }

            int nV = 0, nA = 0;
            foreach (var c in edit.Covers)
            {
                if (string.IsNullOrEmpty(c.File)) continue;

                // Generated cover names use separate counters: Function 0 gives "voorblad N", any
                // other value "achterblad N".
                string cov = c.ExistingName;
                if (string.IsNullOrEmpty(cov))
                {
                    if (c.Function != 0) cov = SafeName(edit.Name + " achterblad " + (++nA));
                    else cov = SafeName(edit.Name + " voorblad " + (++nV));
                }

                // Add_pages = definitie/bestand, Add_pages_connect = koppeling aan set
                SetVal("Overlay_DB\\Add_pages", cov + ";" + c.Function + ";" + c.File, "0");
                // Keys are "cover;function;file" and "set;cover"; RemoveSetLinks splits them with
                // limits 3 and 2, so a ';' in the file path stays in the last field.
                SetVal("Overlay_DB\\Add_pages_connect", name + ";" + cov, "0");
            }

            // The classic keys follow the set that was, or now is, the default.
            if (wasStandaard || string.Equals(name, LetterheadStore.StandaardOvergezet, StringComparison.OrdinalIgnoreCase))
                SchrijfKlassiek(edit);
        }

        /// <summary>
        /// Houdt de klassieke Overlay/Opties-sleutels gelijk met de standaardset:
        /// eerst een laag met paginaoptie 2 (briefpapier) en 3 (volgpapier), anders
        /// de eerste overige lagen. Voorbladen gaan nooit via de klassieke sleutels.
        /// </summary>
        static void SchrijfKlassiek(LetterheadSetEdit edit)
        {
            // The first pass takes the first layer with page option 2 as letter paper and the
            // first with option 3 as follow paper.
            LetterheadPaperLayer bp = null, vp = null;
            foreach (var p in edit.Layers)
            {
                if (string.IsNullOrEmpty(p.File)) continue;
                if (bp == null && p.PageOpt == 2) bp = p;
                else if (vp == null && p.PageOpt == 3) vp = p;
            }
            // overige lagen vullen de nog lege plekken
            foreach (var p in edit.Layers)
            {
                // The second pass fills empty slots in layer order; e.g. layers A (option 4) and B
                // (option 3) give vp=B, then bp=A.
                if (string.IsNullOrEmpty(p.File) || p == bp || p == vp) continue;
                if (bp == null) bp = p;
                else if (vp == null) vp = p;
            }

            // A missing slot writes file "" and option "0"; DeleteSet's empty edit thus clears
            // both and writes Voorgrond "1", the FrontBack default.
            SetVal("Overlay", "Brief papier", bp == null ? "" : bp.File);
            SetVal("Overlay", "Volg papier", vp == null ? "" : vp.File);
            SetVal("Opties", "BriefPapier", bp == null ? "0" : bp.PageOpt.ToString());
            SetVal("Opties", "VolgPapier", vp == null ? "0" : vp.PageOpt.ToString());
            SetVal("Opties", "Voorgrond", edit.FrontBack.ToString());
        }

        static void WriteOverlay(string ovlName, int soort, int pageOpt, string range, string file)
        {
            // Opt1 holds the kind (SaveSet always passes 0) and Opt2 the page option; the file is
            // lowercased like the library entries.
            string key = "Overlay_DB\\Ovl_Def\\" + ovlName;
            SetVal(key, "Name", ovlName);
            SetVal(key, "Opt1", soort.ToString());
            SetVal(key, "Opt2", pageOpt.ToString());
            SetVal(key, "PageRange", range ?? "");
            SetVal(key, "File", (file ?? "").ToLowerInvariant());
        }

        static string UniqueOverlayName(string wish)
        {
            // "Set laag 1" becomes "Set-laag-1", then "Set-laag-1 2", "Set-laag-1 3" and so on
            // while a definition by that name exists.
            string baseName = SafeName(wish);
            string candidate = baseName;
            int i = 1;
            while (OverlayExists(candidate))
            {
                i++;
                candidate = baseName + " " + i;
            }
            return candidate;
        }

        static bool OverlayExists(string name)
        {
            try
            {
                // An overlay exists if its subkey exists under Ovl_Def; an error counts as absent.
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\Overlay_DB\\Ovl_Def\\" + name))
                    return k != null;
            }
            catch { return false; }
        }

        /// <summary>Verwijder regels in Set_Def + losse overlays die niet meer gebruikt worden.</summary>
        static void RemoveSetLinks(string setName)
        {
            // Overlay names are collected before the tree is deleted; after the deletion the usage
            // check no longer sees this set, so overlays only it used are removed.
            var ovlInSet = new List<string>();
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\Overlay_DB\\Set_Def\\" + setName))
                    if (k != null) ovlInSet.AddRange(k.GetValueNames());
            }
            catch { }

            DelTree("Overlay_DB\\Set_Def\\" + setName);

            foreach (var ovl in ovlInSet)
            {
                if (!OverlayUsedByAnySet(ovl))
                    DelTree("Overlay_DB\\Ovl_Def\\" + ovl);
            }

            // Links whose set part matches case-insensitively are collected and deleted.
            var coversInSet = new List<string>();
            foreach (var n in ValueNames("Overlay_DB\\Add_pages_connect"))
            {
                string[] parts = n.Split(new[] { ';' }, 2);
                if (parts.Length == 2 && string.Equals(parts[0], setName, StringComparison.OrdinalIgnoreCase))
                {
                    coversInSet.Add(parts[1]);
                    DelVal("Overlay_DB\\Add_pages_connect", n);
                }
            }

            foreach (var cov in coversInSet)
            {
                // A cover definition goes only once no link names it, and then every definition
                // with that name goes, whatever its function or file.
                if (!CoverUsedByAnySet(cov))
                {
                    foreach (var n in ValueNames("Overlay_DB\\Add_pages"))
                    {
                        string[] parts = n.Split(new[] { ';' }, 3);
                        if (parts.Length == 3 && string.Equals(parts[0], cov, StringComparison.OrdinalIgnoreCase))
                            DelVal("Overlay_DB\\Add_pages", n);
                    }
                }
            }
        }

        static bool OverlayUsedByAnySet(string ovlName)
        {
            try
            {
                // Looks for a value named after the overlay in every set's subkey under Set_Def;
                // errors count as unused.
                using (var k = Registry.CurrentUser.OpenSubKey(Base + "\\Overlay_DB\\Set_Def"))
                {
                    if (k == null) return false;
                    foreach (var setName in k.GetSubKeyNames())
                    {
                        using (var sk = k.OpenSubKey(setName))
                            if (sk != null && sk.GetValue(ovlName) != null) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        static bool CoverUsedByAnySet(string coverName)
        {
            // True if any remaining link's cover part matches, case-insensitively.
            foreach (var n in ValueNames("Overlay_DB\\Add_pages_connect"))
            {
                string[] parts = n.Split(new[] { ';' }, 2);
                if (parts.Length == 2 && string.Equals(parts[1], coverName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static void DeleteSet(string setName)
        {
            if (string.IsNullOrEmpty(setName)) return;
            // Bij de standaardset eerst de klassieke sleutels leegmaken.
            if (string.Equals(setName, LetterheadStore.StandaardOvergezet,
                    StringComparison.OrdinalIgnoreCase))
                SchrijfKlassiek(new LetterheadSetEdit());
            // Removes, in turn, the links, the Setnames entry, the front/back value and the
            // options tree.
            RemoveSetLinks(setName);
            DelVal("Overlay_DB\\Setnames", setName);
            DelVal("Overlay_DB\\Set_Def", setName);
            DelTree("Overlay_DB\\Set_Opt\\" + setName);
        }
    }
}
