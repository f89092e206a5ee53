/*
 * Manages named sets stored per user in the registry. Each set is a subkey under the
 * Handtekeningsets branch, holding multi-string lists of fixed names, rule search texts and tag
 * names. The sentinel AlleAan stands for enabling everything and is never stored as a set; the
 * display helpers swap it for a caption and back. Oplossen turns a requested name into a
 * Tekenkeuze, matching stored fixed names to the names currently available; RegelDoetMee and
 * TagDoetMee then filter rules and tags by that result. Renaming or removing a rule, tag or fixed
 * name is pushed into every stored set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// One set held in memory. Bewaar writes the three lists back as they are, while Lees fills
    /// them without empty entries or case-insensitive duplicates.
    /// </summary>
    public sealed class Handtekeningset
    {
        public string Naam = "";
        public List<string> Vast = new List<string>();
        public List<string> Regels = new List<string>();
        public List<string> Tags = new List<string>();

        /// <summary>
        /// Any Setlid other than Vast and Regel selects Tags. The live list is returned, so changes
        /// made through it alter the set itself.
        /// </summary>
        public List<string> Lijst(Setlid soort)
        {
            switch (soort)
            {
                case Setlid.Vast: return Vast;
                case Setlid.Regel: return Regels;
                default: return Tags;
            }
        }

        public bool Bevat(Setlid soort, string naam)
        {
            foreach (string s in Lijst(soort)) if (string.Equals(s, naam, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// First removes every case variant of naam, then adds it once when aan is true. An empty
        /// name is only ever removed, so toggling never leaves duplicates.
        /// </summary>
        public void Zet(Setlid soort, string naam, bool aan)
        {
            List<string> lijst = Lijst(soort);
            lijst.RemoveAll(s => string.Equals(s, naam, StringComparison.OrdinalIgnoreCase));
            if (aan && !string.IsNullOrEmpty(naam)) lijst.Add(naam);
        }
    }

    /// <summary>
    /// The result of Oplossen. A null Regels or Tags means every rule or tag takes part. A fresh
    /// instance has an empty Regels set, so no rule takes part, and a null Tags, so every tag does.
    /// </summary>
    public sealed class Tekenkeuze
    {
        public enum Wat { Geen, AlleAan, Set, VastePlek, Onbekend }

        public Wat Soort = Wat.Geen;
        public string Gevraagd = "";
        public List<string> Vast = new List<string>();
        public HashSet<string> Regels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Tags;

        public string Omschrijving
        {
            get
            {
                switch (Soort)
                {
                    case Wat.AlleAan: return Handtekeningsets.AlleAan;
                    case Wat.Set: return Gevraagd;
                    case Wat.VastePlek: return "vaste plek \"" + Gevraagd + "\"";
                    case Wat.Onbekend: return "onbekend \"" + Gevraagd + "\", dus geen set (alleen tags)";
                    default: return "geen set (alleen tags)";
                }
            }
        }

        public bool RegelDoetMee(string zoektekst)
        {
            return Regels == null || Regels.Contains(zoektekst ?? "");
        }

        public bool TagDoetMee(string naam)
        {
            return Tags == null || Tags.Contains(naam ?? "");
        }
    }

    public static class Handtekeningsets
    {
        /// <summary>
        /// The sentinel for the choice that enables everything. GeldigeNaam refuses it as a set
        /// name, and Namen skips any registry subkey spelled like it.
        /// </summary>
        public const string AlleAan = "all-signatures-enabled";

        private static string Tak(string root)
        {
            // Every set lives under this branch of HKEY_CURRENT_USER. When root is null, the base
            // comes from FB.IniFile(null).
            return (root ?? FB.IniFile(null)) + "\\Handtekeningsets";
        }

        public static bool IsAlleAan(string naam)
        {
            return string.Equals((naam ?? "").Trim(), AlleAan, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The caption is the value FB.trkw returns for HSET_ALLE. The sentinel string is shown
        /// instead when that value is empty, "*", the sentinel itself, or equal to an existing set
        /// name. This way UitWeergave can never map a real set back to the sentinel.
        /// </summary>
        public static string AlleAanWeergave(string root = null)
        {
            string gebruiksnaam;
            try { gebruiksnaam = (FB.trkw("HSET_ALLE") ?? "").Trim(); } catch (Exception) { gebruiksnaam = ""; }
            if (gebruiksnaam.Length == 0 || gebruiksnaam == "*") return AlleAan;
            if (IsAlleAan(gebruiksnaam)) return AlleAan;
            foreach (string bestaand in Namen(root))
                if (string.Equals(bestaand, gebruiksnaam, StringComparison.OrdinalIgnoreCase)) return AlleAan;
            return gebruiksnaam;
        }

        public static string Weergave(string naam, string root = null)
        {
            return IsAlleAan(naam) ? AlleAanWeergave(root) : naam;
        }

        /// <summary>
        /// The inverse of Weergave. Text equal to the current caption, ignoring case and
        /// surrounding spaces, becomes the sentinel; any other text passes through untrimmed.
        /// </summary>
        public static string UitWeergave(string tekst, string root = null)
        {
            if (tekst == null) return null;
            return string.Equals(tekst.Trim(), AlleAanWeergave(root), StringComparison.OrdinalIgnoreCase) ? AlleAan : tekst;
        }

        /// <summary>
        /// Keuzelijst always puts the sentinel first, so index 0 is the entry replaced by its
        /// caption.
        /// </summary>
        public static List<string> KeuzelijstWeergave(string root = null)
        {
            List<string> keuzelijst = Keuzelijst(root);
            keuzelijst[0] = AlleAanWeergave(root);
            return keuzelijst;
        }

        /// <summary>
        /// Subkeys named like the sentinel are skipped. A read error ends enumeration, and whatever
        /// was gathered is still sorted case-insensitively by current culture and returned.
        /// </summary>
        public static List<string> Namen(string root = null)
        {
            var lijst = new List<string>();
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(Tak(root)))
                    if (rk != null) foreach (string n in rk.GetSubKeyNames()) if (!IsAlleAan(n))
                        using (RegistryKey s = rk.OpenSubKey(n)) lijst.Add(s?.GetValue("Naam") as string ?? n); // Mono geeft sleutelnamen in kleine letters
            }
            catch (Exception) { }
            lijst.Sort(StringComparer.CurrentCultureIgnoreCase);
            return lijst;
        }

        public static List<string> Keuzelijst(string root = null)
        {
            var lijst = new List<string> { AlleAan };
            lijst.AddRange(Namen(root));
            return lijst;
        }

        /// <summary>
        /// A missing key, a missing SignsetName value or any error yields the sentinel. A stored
        /// empty value yields an empty string, which Oplossen treats as Wat.Geen.
        /// </summary>
        public static string Onthouden(string sectie, string root = null)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey((root ?? FB.IniFile(null)) + "\\" + sectie))
                {
                    object w = rk == null ? null : rk.GetValue("SignsetName");
                    return w == null ? AlleAan : Convert.ToString(w).Trim();
                }
            }
            catch (Exception) { return AlleAan; }
        }

        /// <summary>
        /// Returns the stored spelling of a matching set, the sentinel for the sentinel, or null
        /// for blank or unknown names. Callers use it both as an existence test and to normalise
        /// case.
        /// </summary>
        public static string Bestaat(string naam, string root = null)
        {
            naam = (naam ?? "").Trim();
            if (naam.Length == 0) return null;
            if (IsAlleAan(naam)) return AlleAan;
            foreach (string bestaand in Namen(root))
                if (string.Equals(bestaand, naam, StringComparison.OrdinalIgnoreCase)) return bestaand;
            return null;
        }

        /// <summary>
        /// Returns null for unknown names and for the sentinel. If the key is gone when opened, or
        /// reading throws midway, the set comes back with its name and whatever lists were read.
        /// </summary>
        public static Handtekeningset Lees(string naam, string root = null)
        {
            string echt = Bestaat(naam, root);
            if (echt == null || IsAlleAan(echt)) return null;
            Handtekeningset resultaat = new Handtekeningset { Naam = echt };
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Tak(root) + "\\" + echt))
                {
                    if (k == null) return resultaat;
                    resultaat.Vast = Multi(k, "Vast");
                    resultaat.Regels = Multi(k, "Regels");
                    resultaat.Tags = Multi(k, "Tags");
                }
            }
            catch (Exception) { }
            return resultaat;
        }

        /// <summary>
        /// A value that is not a multi-string reads as an empty list. Empty entries and
        /// case-insensitive repeats are dropped, keeping the first spelling.
        /// </summary>
        private static List<string> Multi(RegistryKey k, string naam)
        {
            var lijst = new List<string>();
            string[] waarde = k.GetValue(naam) as string[];
            if (waarde != null)
                foreach (string x in waarde)
                    if (!string.IsNullOrEmpty(x) && !lijst.Exists(y => string.Equals(y, x, StringComparison.OrdinalIgnoreCase))) lijst.Add(x);
            return lijst;
        }

        /// <summary>
        /// CreateSubKey also opens a key that already exists, so saving a set with the same trimmed
        /// name overwrites its Naam value and all three lists.
        /// </summary>
        public static bool Bewaar(Handtekeningset s, string root = null)
        {
            if (s == null || !GeldigeNaam(s.Naam)) return false;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Tak(root) + "\\" + s.Naam.Trim()))
                {
                    if (k == null) return false;
                    k.SetValue("Naam", s.Naam.Trim());
                    k.SetValue("Vast", s.Vast.ToArray(), RegistryValueKind.MultiString);
                    k.SetValue("Regels", s.Regels.ToArray(), RegistryValueKind.MultiString);
                    k.SetValue("Tags", s.Tags.ToArray(), RegistryValueKind.MultiString);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool GeldigeNaam(string naam)
        {
            naam = (naam ?? "").Trim();
            if (naam.Length == 0 || IsAlleAan(naam)) return false;
            // A backslash would split the registry path into nested keys. The sentinel is refused
            // so it can never become a real set.
            return naam.IndexOfAny(new[] { ':', ';', '\\', '<', '>' }) < 0;
        }

        public static bool Nieuw(string naam, string root = null)
        {
            if (!GeldigeNaam(naam) || Bestaat(naam, root) != null) return false;
            return Bewaar(new Handtekeningset { Naam = naam.Trim() }, root);
        }

        /// <summary>
        /// Copying from the sentinel builds a set from every fixed name passed in, plus every
        /// non-empty rule search text and tag name in opslag. Otherwise the stored set is read. The
        /// target name must be valid and must not exist yet.
        /// </summary>
        public static bool Kopieer(string van, string naar, Tekenopslag opslag, IEnumerable<string> alleVast, string root = null)
        {
            if (!GeldigeNaam(naar) || Bestaat(naar, root) != null) return false;
            Handtekeningset s;
            if (IsAlleAan(van))
            {
                s = new Handtekeningset();
                if (alleVast != null) s.Vast.AddRange(alleVast);
                if (opslag != null)
                {
                    foreach (Naamregel r in opslag.Regels) if (r.Search.Length > 0) s.Regels.Add(r.Search);
                    foreach (Tagdefinitie t in opslag.Tags) if (t.Name.Length > 0) s.Tags.Add(t.Name);
                }
            }
            else s = Lees(van, root);
            if (s == null) return false;
            s.Naam = naar.Trim();
            return Bewaar(s, root);
        }

        public static bool HernoemSet(string oud, string nieuw, string root = null)
        {
            Handtekeningset s = Lees(oud, root);
            if (s == null || !GeldigeNaam(nieuw)) return false;
            string bestaand = Bestaat(nieuw, root);
            if (bestaand != null && !string.Equals(bestaand, s.Naam, StringComparison.OrdinalIgnoreCase)) return false;
            // Bestaat treats a change of case alone as the same set. Deleting the old key before
            // saving lets the new key carry the new spelling.
            if (!VerwijderSet(s.Naam, root)) return false;
            s.Naam = nieuw.Trim();
            return Bewaar(s, root);
        }

        public static bool VerwijderSet(string naam, string root = null)
        {
            string echt = Bestaat(naam, root);
            if (echt == null || IsAlleAan(echt)) return false;
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(Tak(root) + "\\" + echt, false);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Visits every stored set and swaps oud for nieuw only in sets that contain oud. Each
        /// changed set is saved on its own, and a failed save is ignored.
        /// </summary>
        public static void Hernoem(Setlid soort, string oud, string nieuw, string root = null)
        {
            if (string.IsNullOrEmpty(oud) || string.IsNullOrEmpty(nieuw)) return;
            foreach (string naam in Namen(root))
            {
                Handtekeningset s = Lees(naam, root);
                if (s == null || !s.Bevat(soort, oud)) continue;
                s.Zet(soort, oud, false);
                s.Zet(soort, nieuw, true);
                Bewaar(s, root);
            }
        }

        public static void Verwijder(Setlid soort, string naam, string root = null)
        {
            if (string.IsNullOrEmpty(naam)) return;
            foreach (string set in Namen(root))
            {
                Handtekeningset s = Lees(set, root);
                if (s == null || !s.Bevat(soort, naam)) continue;
                s.Zet(soort, naam, false);
                Bewaar(s, root);
            }
        }

        /// <summary>
        /// Unknown names and the sentinel do nothing, because Lees returns null for them.
        /// </summary>
        public static void ZetIn(string set, Setlid soort, string naam, bool aan, string root = null)
        {
            Handtekeningset s = Lees(set, root);
            if (s == null) return;
            s.Zet(soort, naam, aan);
            Bewaar(s, root);
        }

        /// <summary>
        /// Example: a set with Vast {"a","X"} and alleVast {"A","B"} gives Vast ["A"]. Stored names
        /// are matched case-insensitively to their current spelling, and names no longer available
        /// drop out. A name that is not a set but equals an available fixed name becomes VastePlek
        /// with just that name; anything else becomes Onbekend.
        /// </summary>
        public static Tekenkeuze Oplossen(string naam, Handtekeningset set, IEnumerable<string> alleVast)
        {
            var k = new Tekenkeuze { Gevraagd = (naam ?? "").Trim() };
            var alle = new List<string>(alleVast ?? new string[0]);
            if (k.Gevraagd.Length == 0) k.Soort = Tekenkeuze.Wat.Geen;
            else if (IsAlleAan(k.Gevraagd))
            {
                k.Soort = Tekenkeuze.Wat.AlleAan;
                k.Vast = alle;
                // A null Regels and Tags let every rule and tag take part through RegelDoetMee and
                // TagDoetMee.
                k.Regels = null;
                k.Tags = null;
            }
            else if (set == null)
            {
                string hit = alle.Find(x => string.Equals(x, k.Gevraagd, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    k.Soort = Tekenkeuze.Wat.VastePlek;
                    k.Gevraagd = hit;
                    k.Vast.Add(hit);
                }
                else k.Soort = Tekenkeuze.Wat.Onbekend;
            }
            else
            {
                k.Soort = Tekenkeuze.Wat.Set;
                k.Gevraagd = set.Naam;
                foreach (string naamVast in set.Vast)
                {
                    string echt = alle.Find(x => string.Equals(x, naamVast, StringComparison.OrdinalIgnoreCase));
                    if (echt != null) k.Vast.Add(echt);
                }
                foreach (string r in set.Regels) k.Regels.Add(r);
                k.Tags = new HashSet<string>(set.Tags, StringComparer.OrdinalIgnoreCase);
            }
            return k;
        }

        /// <summary>
        /// Lees returns null for anything not stored as a set, which sends the overload above into
        /// its fixed-name or Onbekend branch. If FB.Get_Sign_Set_Names throws or returns null, the
        /// list of available names stays empty.
        /// </summary>
        public static Tekenkeuze Oplossen(string naam, string root = null)
        {
            string[] alle = new string[0];
            try { alle = FB.Get_Sign_Set_Names() ?? new string[0]; } catch (Exception) { }
            return Oplossen(naam, Lees(naam, root), alle);
        }

        /// <summary>
        /// Counts only the rules and tags of opslag that take part, or all of them when the
        /// choice's list is null. For Geen and Onbekend only the tag count is shown. The format
        /// arguments are {0} description, {1} fixed count, {2} rules and {3} tags.
        /// </summary>
        public static string Samenvatting(Tekenkeuze k, Tekenopslag opslag)
        {
            int tags = opslag == null ? 0
                : k.Tags == null ? opslag.Tags.Count : opslag.Tags.FindAll(t => k.Tags.Contains(t.Name)).Count;
            if (k.Soort == Tekenkeuze.Wat.Geen || k.Soort == Tekenkeuze.Wat.Onbekend)
                return string.Format(Tekst("SIG_SET_STATUS_GEEN", "no set: only tags ({0})"), tags);
            int regels = opslag == null ? 0
                : k.Regels == null ? opslag.Regels.Count : opslag.Regels.FindAll(r => k.Regels.Contains(r.Search)).Count;
            return string.Format(Tekst("SIG_SET_STATUS", "{1} fixed, {2} rules, {3} tags"),
                k.Omschrijving, k.Vast.Count, regels, tags);
        }

        /// <summary>
        /// Returns terug when the lookup gives an empty value or "*", or throws.
        /// </summary>
        private static string Tekst(string sleutel, string terug)
        {
            try
            {
                string tekst = FB.trkw(sleutel);
                return string.IsNullOrEmpty(tekst) || tekst == "*" ? terug : tekst;
            }
            catch (Exception) { return terug; }
        }
    }
}
