using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ObneVio;
using TalbeNia;
using Microsoft.Win32;

namespace RensaRio
{
    /// <summary>
    /// Een overlay uit een set. Soort: 0 = papier (over pagina's gelegd),
    /// 1 = voorblad, 2 = achterblad. PageRange verfijnt welke pagina's de
    /// overlay krijgen.
    /// </summary>
    public class LetterheadOverlay
    {
        public string Name = "";
        public int    Soort = 0;
        public int    PageOpt = 0;
        public string PageRange = "";
        public string File = "";
    }

    /// <summary>
    /// Een voor- of achterblad uit "Add Pages". Function: 0 = voorblad,
    /// 1 = achterblad.
    /// </summary>
    public class LetterheadCover
    {
        public string Name = "";
        public int    Function = 0;
        public string File = "";
    }

    /// <summary>
    /// Eén complete briefpapier-overlay-set.
    /// </summary>
    public class LetterheadSet
    {
        public string               Name = "";
        public int                  FrontBack = 1;
        public bool                 WitVlakWeg = true;
        public string               FileSuffix = "Output";
        public List<LetterheadOverlay> Overlays = new List<LetterheadOverlay>();
        public List<LetterheadCover>   Covers   = new List<LetterheadCover>();

        /// <summary>
        /// De papier-overlay (Soort 0) op het gegeven volgnummer, of null.
        /// </summary>
        public LetterheadOverlay PaperOverlay(int index)
        {
            int n = 0;
            foreach (LetterheadOverlay o in Overlays)
            {
                if (o.Soort == 0)
                {
                    // The index counts only Soort 0 overlays. With [voorblad, A, B], index 0 gives
                    // A. A negative or too large index gives null.
                    if (n == index) return o;
                    n++;
                }
            }
            return null;
        }

        /// <summary>
        /// Both a Function 0 cover and a Soort 1 overlay count as a front cover.
        /// </summary>
        public bool HasFrontCover()
        {
            foreach (LetterheadCover c in Covers)
                if (c.Function == 0)
                    return true;
            foreach (LetterheadOverlay o in Overlays)
                if (o.Soort == 1)
                    return true;
            return false;
        }

        public bool HasBackCover()
        {
            foreach (LetterheadCover c in Covers)
                if (c.Function == 1)
                    return true;
            foreach (LetterheadOverlay o in Overlays)
                if (o.Soort == 2)
                    return true;
            return false;
        }
    }

    /// <summary>
    /// Leest briefpapier-sets rechtstreeks uit de Evriza-registry van de
    /// huidige gebruiker.
    /// </summary>
    public static class LetterheadStore
    {
        // Overlay_DB: map met lijsten —
        //   Setnames          (naam = volgnr-string)
        //   Set_Def\<naam>    (overlaynamen van de set)
        //   Ovl_Def\<naam>    (Opt1, Opt2, PageRange, File)
        //   Add_pages         (lijst: naam;functie;pad)
        //   Add_pages_connect (lijst: setnaam;bladnaam)
        //   Set_Opt\<naam>    (per set: FrontBack, WhiteFix, ...)
        public const string SETTINGS_SECTION = "Letterhead";

        public static string BaseKey
        {
            // All registry paths in this file are relative to HKCU under this key.
            get { return FB.IniFile(null); }
        }

        private static string ReadValue(string subKey, string name, string defaultVal)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BaseKey + "\\" + subKey))
                {
                    if (k != null)
                    {
                        // Values that are not strings, such as a DWORD, fall back to defaultVal
                        // just like a missing key, a missing value or any registry error.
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
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(BaseKey + "\\" + subKey))
                {
                    if (k != null) return k.GetValueNames();
                }
            }
            catch { }
            return new string[0];
        }

        private static int ToInt(string s, int defaultVal)
        {
            int v;
            if (int.TryParse(s, out v)) return v;
            return defaultVal;
        }

        /// <summary>Alle beschikbare set-namen, op volgnr gesorteerd.</summary>
        public static List<string> GetSetNames()
        {
            List<string> pairs = new List<string>();
            foreach (string name in ValueNames("Overlay_DB\\Setnames"))
            {
                string nr = ReadValue("Overlay_DB\\Setnames", name, "999");
                // This pads a two-digit number to three so the string sort matches the numeric
                // one, e.g. "12" becomes "012" and sorts before "100". A missing number defaults
                // to "999", which puts the set near the end. Equal numbers fall back to name
                // order.
                if (nr.Length == 2) nr = "0" + nr;
                pairs.Add(nr + ";" + name);
            }
            pairs.Sort(StringComparer.OrdinalIgnoreCase);

            List<string> names = new List<string>();
            foreach (string p in pairs)
            {
                int semi = p.IndexOf(';');
                if (semi >= 0) names.Add(p.Substring(semi + 1));
            }
            return names;
        }

        public static bool HasAnySets()
        {
            string[] sn = ValueNames("Overlay_DB\\Setnames");
            return sn.Length > 0;
        }

        /// <summary>
        /// De naam van de overgezette standaardset; leeg als er geen is.
        /// </summary>
        public static string StandaardOvergezet
        {
            get { return ReadValue("Overlay_DB", "Standaard_set", ""); }
        }

        /// <summary>Naam waaronder het klassieke paar wordt getoond.</summary>
        public static string StandaardNaam
        {
            get
            {
                string v = Lang.Get("lh_default_name");
                // Falls back to "Standaard" when the translation is missing or empty.
                return string.IsNullOrEmpty(v) ? "Standaard" : v;
            }
        }

        /// <summary>
        /// Terugval op sample.pdf in LocalAppData, tenzij de gebruiker dat
        /// heeft uitgezet (Nosample=1).
        /// </summary>
        private static string StandaardTerugval()
        {
            try
            {
                // Only exactly "1" turns the fallback off.
                if (ReadValue("Opties", "Nosample", "0") == "1")
                    return "";
                string p = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "Evriza", "sample.pdf");
                return File.Exists(p) ? p : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Of het klassieke briefpapier is ingevuld en naar een bestaand
        /// bestand wijst, zonder terugval op sample.pdf.
        /// </summary>
        public static bool KlassiekIngevuld()
        {
            // Unlike StandaardBestaat, there is no fallback to sample.pdf. Conversion in
            // ZetStandaardOver therefore needs a real classic file.
            string f = ReadValue("Overlay", "Brief papier", "");
            try { return f.Length > 0 && File.Exists(f); }
            catch { return false; }
        }

        public static bool StandaardBestaat()
        {
            // The default only applies when "Brief papier" is absent. An existing empty value
            // stays empty, so sample.pdf is then not used.
            string f = ReadValue("Overlay", "Brief papier", StandaardTerugval());
            try { return f.Length > 0 && File.Exists(f); }
            catch { return false; }
        }

        /// <summary>
        /// De standaardset: de overgezette set wanneer er een is, anders
        /// het klassieke paar — zonder iets in de registry te schrijven.
        /// </summary>
        public static LetterheadSet GetStandaardSet()
        {
            if (StandaardOvergezet.Length > 0)
                return GetSet(StandaardOvergezet);
            return GetStandaardSetUitKlassiek();
        }

        /// <summary>
        /// Het klassieke briefpapier- en volgpapier-paar: briefpapier met
        /// de BriefPapier-instelling (standaard 2), volgpapier met de
        /// VolgPapier-instelling (standaard 3). Zonder bestanden: niets.
        /// </summary>
        public static LetterheadSet GetStandaardSetUitKlassiek()
        {
            if (!StandaardBestaat()) return null;
            LetterheadSet set = new LetterheadSet();
            set.Name = StandaardNaam;
            set.FrontBack = ToInt(ReadValue("Opties", "Voorgrond", "1"), 1);
            AddStandaardLaag(set,
                ReadValue("Overlay", "Brief papier", StandaardTerugval()),
                ToInt(ReadValue("Opties", "BriefPapier", "2"), 2));
            AddStandaardLaag(set,
                ReadValue("Overlay", "Volg papier", StandaardTerugval()),
                ToInt(ReadValue("Opties", "VolgPapier", "3"), 3));
            // Both files may exist while both PageOpt values are 0. The result is then null as
            // well.
            return set.Overlays.Count > 0 ? set : null;
        }

        private static void AddStandaardLaag(LetterheadSet set, string file,
            int pageOpt)
        {
            // PageOpt 0 marks the layer as off. SchrijfKlassiek writes "0" when it has no layer. A
            // skipped first layer means the next one is named "Standaard 1".
            if (string.IsNullOrEmpty(file) || pageOpt == 0) return;
            try { if (!File.Exists(file)) return; } catch { return; }
            LetterheadOverlay o = new LetterheadOverlay();
            o.Name = "Standaard " + (set.Overlays.Count + 1);
            o.Soort = 0;
            o.PageOpt = pageOpt;
            o.File = file;
            set.Overlays.Add(o);
        }

        /// <summary>
        /// De sets voor een keuzelijst: zonder overgezette standaardset
        /// komt het klassieke paar vooraan, als het bestaat.
        /// </summary>
        public static List<string> GetKiesbareSetNames()
        {
            List<string> names = GetSetNames();
            if (StandaardOvergezet.Length == 0 && StandaardBestaat())
            {
                bool al = false;
                foreach (string n in names)
                    if (string.Equals(n, StandaardNaam,
                        StringComparison.OrdinalIgnoreCase)) { al = true; break; }
                // A real set already named like the classic pair takes precedence, so the name is
                // not listed twice.
                if (!al) names.Insert(0, StandaardNaam);
            }
            return names;
        }

        /// <summary>
        /// Haalt één set op. Een onbekende naam levert de standaardset.
        /// </summary>
        public static LetterheadSet GetSet(string setName)
        {
            if (string.IsNullOrEmpty(setName)) return null;

            string nr = ReadValue("Overlay_DB\\Setnames", setName, "");
            if (nr.Length == 0)
            {
                // Without this check the lookup would loop: GetStandaardSet calls GetSet with the
                // converted default name, which would again fall back to GetStandaardSet. A
                // converted default name with no Setnames entry therefore yields null.
                if (!string.Equals(setName, StandaardOvergezet,
                    StringComparison.OrdinalIgnoreCase))
                    return GetStandaardSet();
                return null;
            }

            LetterheadSet set = new LetterheadSet();
            set.Name = setName;
            set.FrontBack = ToInt(
                ReadValue("Overlay_DB\\Set_Opt\\" + setName, "FrontBack", "1"), 1);
            // WhiteFix: in de set, terugval op de globale Opties\WhiteFix
            // voor sets waar de optie nog ontbreekt.
            set.WitVlakWeg =
                ReadValue("Overlay_DB\\Set_Opt\\" + setName, "WhiteFix",
                    ReadValue("Opties", "WhiteFix", "1")) != "0";
            set.FileSuffix =
                ReadValue("Overlay_DB\\Set_Opt\\" + setName, "FileSuffix",
                    "Output");

            foreach (string ovlName in FB.WaardenamenOpVolgorde(BaseKey + "\\Overlay_DB\\Set_Def\\" + setName))
            {
                string basis = "Overlay_DB\\Ovl_Def\\" + ovlName;
                string file = ReadValue(basis, "File", "");
                // An overlay definition without a file is skipped entirely.
                if (file.Length == 0) continue;

                LetterheadOverlay o = new LetterheadOverlay();
                o.Name = ovlName;
                o.Soort = ToInt(ReadValue(basis, "Opt1", "0"), 0);
                o.PageOpt = ToInt(ReadValue(basis, "Opt2", "0"), 0);
                o.PageRange = ReadValue(basis, "PageRange", "");
                o.File = file;
                set.Overlays.Add(o);
            }

            // Add_pages: alle toegevoegde pagina's; Add_pages_connect
            // koppelt ze aan een specifieke set.
            List<string[]> allAddPages = new List<string[]>();
            foreach (string lijnNaam in ValueNames("Overlay_DB\\Add_pages"))
            {
                // The name holds "naam;functie;pad". The split is limited to three parts so a path
                // containing ';' stays whole. The value data is not used.
                string[] p = lijnNaam.Split(new char[] { ';' }, 3);
                if (p.Length == 3) allAddPages.Add(p);
            }
            foreach (string lijnNaam in ValueNames("Overlay_DB\\Add_pages_connect"))
            {
                // The name holds "setnaam;bladnaam". Every Add_pages entry with that sheet name is
                // added, so one name can yield several covers.
                string[] p = lijnNaam.Split(new char[] { ';' }, 2);
                if (p.Length != 2) continue;
                if (!string.Equals(p[0], setName, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (string[] ap in allAddPages)
                {
                    if (!string.Equals(ap[0], p[1], StringComparison.OrdinalIgnoreCase))
                        continue;

                    LetterheadCover c = new LetterheadCover();
                    c.Name = ap[0];
                    c.Function = ToInt(ap[1], 0);
                    c.File = ap[2];
                    set.Covers.Add(c);
                }
            }

            return set;
        }

        /// <summary>
        /// Alle bestaande pdf's uit de overlaybibliotheek, de toegevoegde
        /// pagina's en de bibliotheekmap, zonder dubbele paden, op
        /// bestandsnaam gesorteerd.
        /// </summary>
        public static List<string> LibraryFiles()
        {
            Dictionary<string, string> seen =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Bestanden uit Sign_Files zijn handtekeningen en horen niet
            // in de lijst.
            Dictionary<string, string> sign =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string s in ValueNames("Sign_DB\\Sign_Files"))
                if (!string.IsNullOrEmpty(s)) sign[s] = s;
            Action<string> add = delegate (string p)
            {
                if (string.IsNullOrEmpty(p)) return;
                if (sign.ContainsKey(p)) return;
                try { if (!File.Exists(p)) return; }
                catch { return; }
                // The first spelling of a path wins, since keys compare case-insensitively.
                // Signature files are excluded by exact path text, not by normalized path.
                if (!seen.ContainsKey(p)) seen[p] = p;
            };
            foreach (string name in ValueNames("Overlay_DB\\Ovl_Files"))
                add(name);
            foreach (string name in ValueNames("Overlay_DB\\Add_pages"))
            {
                string[] pp = name.Split(new char[] { ';' }, 3);
                if (pp.Length == 3) add(pp[2]);
            }
            try
            {
                string dir = LetterheadImport.LibraryDir;
                if (Directory.Exists(dir))
                    foreach (string pdf in Directory.GetFiles(dir, "*.pdf"))
                        add(pdf);
            }
            catch { }

            List<string> result = new List<string>(seen.Values);
            result.Sort(delegate (string a, string b)
            {
                int c = string.Compare(Path.GetFileName(a), Path.GetFileName(b),
                    StringComparison.CurrentCultureIgnoreCase);
                // Ties in file name are broken by the full path, so the order is stable.
                return c != 0 ? c : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// Of het bestand rechtstreeks in de bibliotheekmap van dit
        /// programma ligt.
        /// </summary>
        public static bool IsInLibraryFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                // Only files directly in the folder match, not those in subfolders. Trailing
                // backslashes are trimmed on both sides so "C:\x\" equals "C:\x".
                return string.Equals(
                    (Path.GetDirectoryName(Path.GetFullPath(path)) ?? "")
                        .TrimEnd('\\'),
                    LetterheadImport.LibraryDir.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Welke sets dit bestand als overlay of als blad gebruiken.
        /// </summary>
        public static List<string> SetsDieGebruiken(string path)
        {
            List<string> result = new List<string>();
            if (string.IsNullOrEmpty(path)) return result;
            string volledigB;
            // If the path cannot be normalized, the raw text is compared instead.
            try { volledigB = Path.GetFullPath(path); }
            catch { volledigB = path; }
            foreach (string setnaam in GetSetNames())
            {
                LetterheadSet s = null;
                // A set that fails to load is skipped rather than aborting the search.
                try { s = GetSet(setnaam); } catch { }
                if (s == null) continue;
                bool treft = false;
                foreach (LetterheadOverlay o in s.Overlays)
                    treft |= ZelfdeBestand(o.File, volledigB);
                foreach (LetterheadCover c in s.Covers)
                    treft |= ZelfdeBestand(c.File, volledigB);
                if (treft) result.Add(setnaam);
            }
            return result;
        }

        private static bool ZelfdeBestand(string a, string volledigB)
        {
            if (string.IsNullOrEmpty(a)) return false;
            try { a = Path.GetFullPath(a); } catch { }
            return string.Equals(a, volledigB,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// De laatst gebruikte set van dit programma.
        /// </summary>
        public static string GetLastSet()
        {
            return ReadValue("Run", "LastSet", "");
        }

        public static void SetLastSet(string setName)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                    BaseKey + "\\Run"))
                {
                    // Null is stored as "".
                    if (k != null) k.SetValue("LastSet", setName ?? "");
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Eén papier-overlay in bewerking. <see cref="ExistingName"/> is gevuld
    /// voor een overlay die al in de set zit: die houdt zijn naam.
    /// </summary>
    public class LetterheadPaperLayer
    {
        public string File            = "";
        /// <summary>
        /// A new layer defaults to PageOpt 1.
        /// </summary>
        public int    PageOpt         = 1;
        public string PageRange       = "";
        public string ExistingName    = "";
    }

    /// <summary>
    /// Een voor- of achterblad in bewerking. Function: 0 = voorblad,
    /// 1 = achterblad.
    /// </summary>
    public class LetterheadCoverItem
    {
        public string File         = "";
        public int    Function     = 0;
        public string ExistingName = "";
    }

    /// <summary>
    /// Werkkopie van een set: papierlagen en voor- en achterbladen.
    /// </summary>
    public class LetterheadSetEdit
    {
        public const int MAX_LAYERS = 5;

        public string                    Name       = "";
        public int                       FrontBack  = 1;
        public bool                      WitVlakWeg = true;
        public List<LetterheadPaperLayer> Layers    =
            new List<LetterheadPaperLayer>();
        public List<LetterheadCoverItem>  Covers    =
            new List<LetterheadCoverItem>();

        /// <summary>
        /// Vult de werkkopie uit een bestaande set. Soort 0 gaat naar de
        /// lagen, soort 1 en 2 naar de bladen.
        /// </summary>
        public static LetterheadSetEdit FromSet(
            LetterheadSet set)
        {
            LetterheadSetEdit e = new LetterheadSetEdit();
            if (set == null) return e;
            e.Name = set.Name;
            e.FrontBack = set.FrontBack;
            e.WitVlakWeg = set.WitVlakWeg;
            foreach (LetterheadOverlay o in set.Overlays)
            {
                if (o.Soort == 0)
                {
                    LetterheadPaperLayer l = new LetterheadPaperLayer();
                    l.File = o.File;
                    l.PageOpt = o.PageOpt;
                    l.PageRange = o.PageRange;
                    l.ExistingName = o.Name;
                    e.Layers.Add(l);
                }
                else if (o.Soort == 1 || o.Soort == 2)
                {
                    LetterheadCoverItem c = new LetterheadCoverItem();
                    c.File = o.File;
                    // Soort and Function number the sheets differently: Soort 1 (front) becomes
                    // Function 0, Soort 2 (back) becomes Function 1. These items get no
                    // ExistingName, so SaveSet stores them as Add_pages entries with generated
                    // names rather than as overlays. Soort values other than 0, 1 and 2 are
                    // dropped.
                    c.Function = o.Soort == 1 ? 0 : 1;
                    e.Covers.Add(c);
                }
            }
            foreach (LetterheadCover c in set.Covers)
            {
                LetterheadCoverItem item = new LetterheadCoverItem();
                item.File = c.File;
                item.Function = c.Function;
                item.ExistingName = c.Name;
                e.Covers.Add(item);
            }
            return e;
        }
    }

    /// <summary>
    /// Schrijft ingevulde sets terug naar de Evriza-registry zodat
    /// het programma ze leest als zijn sets.
    /// </summary>
    public static class LetterheadWriter
    {
        // Geen ";", " " of NBSP in een sleutelnaam: de naam komt terug in
        // lijstnamen die met ";" worden gesplitst.
        private const char NBSP = '\u00A0';

        private static string Base
        {
            get { return LetterheadStore.BaseKey; }
        }

        public static string SafeName(string s)
        {
            if (s == null) return "";
            // For example, " Mijn set;A " becomes "Mijn-set-A". Null gives "".
            return s.Trim().Replace(';', '-').Replace(' ', '-')
                .Replace(NBSP, '-');
        }

        private static RegistryKey OpenW(string sub)
        {
            return Registry.CurrentUser.CreateSubKey(Base + "\\" + sub);
        }

        private static void SetVal(string sub, string name, string data)
        {
            // Unlike DelVal and DelTree, registry errors here are not caught and reach the caller.
            using (RegistryKey k = OpenW(sub))
            {
                if (k != null) k.SetValue(name, data ?? "");
            }
        }

        private static void DelVal(string sub, string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\" + sub, true))
                {
                    if (k != null && k.GetValue(name) != null)
                        k.DeleteValue(name);
                }
            }
            catch { }
        }

        private static void DelTree(string sub)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base, true))
                {
                    if (k != null && k.OpenSubKey(sub) != null)
                        k.DeleteSubKeyTree(sub);
                }
            }
            catch { }
        }

        private static string[] ValueNames(string sub)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\" + sub))
                {
                    if (k != null) return k.GetValueNames();
                }
            }
            catch { }
            return new string[0];
        }

        private static string ReadVal(string sub, string name, string def)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\" + sub))
                {
                    if (k != null)
                    {
                        string v = k.GetValue(name) as string;
                        if (v != null) return v;
                    }
                }
            }
            catch { }
            return def;
        }

        /// <summary>
        /// Het volgende vrije volgnummer (het hoogste bestaande + 1),
        /// met drie cijfers.
        /// </summary>
        public static string NextFreeId()
        {
            int hoogste = 0;
            foreach (string nm in ValueNames("Overlay_DB\\Setnames"))
            {
                int n;
                if (int.TryParse(ReadVal("Overlay_DB\\Setnames", nm, "0"), out n)
                    && n > hoogste)
                    hoogste = n;
            }
            // Non-numeric numbers are ignored. With none the result is "001". The highest 7 gives
            // "008" and 999 gives "1000".
            return (hoogste + 1).ToString("D3");
        }

        public static bool SetNameExists(string name)
        {
            foreach (string nm in ValueNames("Overlay_DB\\Setnames"))
                if (string.Equals(nm, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Zet alleen de voor/achtergrond-modus van een bestaande set, in
        /// Overlay_DB\Set_Def en in de opties van de set.
        /// </summary>
        /// <param name="setName">Te bewerken set</param>
        /// <param name="frontBack">0 wordt "0", elke andere waarde "1"</param>
        public static void SetFrontBack(string setName, int frontBack)
        {
            if (string.IsNullOrEmpty(setName)) return;
            if (!SetNameExists(setName)) return;
            string w = frontBack == 0 ? "0" : "1";
            // The Set_Def value named after the set and FrontBack in Set_Opt carry the same mode.
            // SaveSet writes both as well.
            SetVal("Overlay_DB\\Set_Def", setName, w);
            SetVal("Overlay_DB\\Set_Opt\\" + setName, "FrontBack", w);
        }

        public static void RemoveLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            DelVal("Overlay_DB\\Ovl_Files", path);
        }

        public static void EnsureLibraryFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            SetVal("Overlay_DB\\Ovl_Files", path, "0");
        }

        /// <summary>
        /// Normaliseert een paginakeuze via ObneVio.Paginakeuze.
        /// </summary>
        public static string NormalizeRange(string raw, int pageOpt)
        {
            return Paginakeuze.Normaliseer(raw, pageOpt);
        }

        private static void WriteOverlay(string ovlName, int soort,
            int pageOpt, string range, string file)
        {
            string basis = "Overlay_DB\\Ovl_Def\\" + ovlName;
            SetVal(basis, "Name", ovlName);
            SetVal(basis, "Opt1", soort.ToString());
            SetVal(basis, "Opt2", pageOpt.ToString());
            SetVal(basis, "PageRange", range ?? "");
            SetVal(basis, "File", file ?? "");
        }

        /// <summary>
        /// Schrijft een set naar de registry.
        /// </summary>
        /// <param name="edit">De ingevulde set</param>
        /// <param name="originalName">Naam van een bestaande set om te
        /// bewerken, of "" voor een nieuwe set</param>
        public static void SaveSet(LetterheadSetEdit edit, string originalName)
        {
            string naam = SafeName(edit.Name);
            if (naam.Length == 0) return;

            string volgnr = null;
            // An existing set keeps its number, and so its place in the list. A new set, or an
            // original name without an entry, gets the next free number.
            if (!string.IsNullOrEmpty(originalName))
                volgnr = ReadVal("Overlay_DB\\Setnames", originalName, null);
            if (volgnr == null)
                volgnr = NextFreeId();

            if (volgnr.Length == 2) volgnr = "0" + volgnr;

            // FrontBack is written as is here, whereas SetFrontBack reduces it to "0" or "1".
            string opties = edit.FrontBack.ToString();
            string fix    = edit.WitVlakWeg ? "1" : "0";

            // Overige per-set opties bewaren, zodat een bewerking geen
            // instellingen kwijtraakt.
            string bron = !string.IsNullOrEmpty(originalName) ? originalName : naam;
            Dictionary<string, string> overig =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string nm in ValueNames("Overlay_DB\\Set_Opt\\" + bron))
                overig[nm] = ReadVal("Overlay_DB\\Set_Opt\\" + bron, nm, "");
            if (!overig.ContainsKey("FileSuffix")) overig["FileSuffix"] = "Output";
            if (!overig.ContainsKey("OverwritePDF")) overig["OverwritePDF"] = "0";
            if (!overig.ContainsKey("UseTemplate")) overig["UseTemplate"] = "0";
            if (!overig.ContainsKey("UsePassword")) overig["UsePassword"] = "1";
            if (!overig.ContainsKey("PDFPassword")) overig["PDFPassword"] = "";

            // Een vast set-id (alleen aangemaakt als het ontbreekt) en het
            // tijdstip van de wijziging.
            if (!overig.ContainsKey("SetId") || overig["SetId"].Length == 0)
                overig["SetId"] = Guid.NewGuid().ToString("D");
            overig["Gewijzigd"] = ObneVio.Setpakket.Nu();

            // Hernoemen: de oude set verdwijnt helemaal; bij alleen een
            // verschil in hoofdletters volstaat het de lijstwaarden weg te
            // halen.
            if (!string.IsNullOrEmpty(originalName)
                && !string.Equals(originalName, naam,
                    StringComparison.OrdinalIgnoreCase))
            {
                bool wasStandaard = string.Equals(originalName,
                    LetterheadStore.StandaardOvergezet,
                    StringComparison.OrdinalIgnoreCase);
                // DeleteSet also clears the classic pair when this was the default. Standaard_set
                // is pointed at the new name here, so the check at the end of SaveSet writes the
                // pair again from the renamed set.
                DeleteSet(originalName);
                if (wasStandaard)
                    SetVal("Overlay_DB", "Standaard_set", naam);
            }
            else if (!string.IsNullOrEmpty(originalName)
                && !string.Equals(originalName, naam,
                    StringComparison.Ordinal))
            {
                DelVal("Overlay_DB\\Setnames", originalName);
                DelVal("Overlay_DB\\Set_Def", originalName);
            }

            // Opties opnieuw schrijven (ongeacht nieuw of bestaand).
            SetVal("Overlay_DB\\Setnames", naam, volgnr);
            SetVal("Overlay_DB\\Set_Def", naam, opties);
            SetVal("Overlay_DB\\Set_Opt\\" + naam, "FrontBack", opties);
            SetVal("Overlay_DB\\Set_Opt\\" + naam, "WhiteFix", fix);
            foreach (KeyValuePair<string, string> kv in overig)
            {
                // The two options just written take precedence over copies carried in overig.
                if (kv.Key.Equals("FrontBack", StringComparison.OrdinalIgnoreCase)
                    || kv.Key.Equals("WhiteFix", StringComparison.OrdinalIgnoreCase))
                    continue;
                SetVal("Overlay_DB\\Set_Opt\\" + naam, kv.Key, kv.Value);
            }

            // Oude verwijzingen wegnemen: elke overlay en elk blad die
            // hier stonden.
            RemoveSetLinks(naam);

            int laag = 0;
            foreach (LetterheadPaperLayer l in edit.Layers)
            {
                if (string.IsNullOrEmpty(l.File)) continue;
                // Only layers with a file are counted. The count is both the suffix of a generated
                // name and the position stored in Set_Def. Layers [A, empty, B] give 1 and 2.
                laag++;
                string oname = string.IsNullOrEmpty(l.ExistingName)
                    ? UniqueOverlayName(naam + " laag " + laag)
                    : l.ExistingName;
                string range = NormalizeRange(l.PageRange, l.PageOpt);
                WriteOverlay(oname, 0, l.PageOpt, range, l.File);
                SetVal("Overlay_DB\\Set_Def\\" + naam, oname, laag.ToString());
                EnsureLibraryFile(l.File);
                if (!LetterheadDemoSet.IsDemoBestand(l.File)) ObneVio.Startstap.ZetKlaar("lh");   // eigen briefpapier: de stap "lh" van het dashboard
            }

            int voor = 0, achter = 0;
            foreach (LetterheadCoverItem c in edit.Covers)
            {
                if (string.IsNullOrEmpty(c.File)) continue;
                // Een bestaand blad houdt zijn eigen naam; een nieuw blad
                // krijgt de naam van zijn soort met een telling.
                string lname = c.ExistingName;
                if (string.IsNullOrEmpty(lname))
                {
                    int n = c.Function == 0
                        ? ++voor : ++achter;
                    string zyde = c.Function == 0
                        ? " voorblad " : " achterblad ";
                    // Front and back sheets are counted separately. "Mijn set" gets
                    // "Mijn-set-voorblad-1". Any Function other than 0 is counted as a back sheet.
                    lname = SafeName(edit.Name + zyde + n);
                }
                SetVal("Overlay_DB\\Add_pages", lname + ";" + c.Function + ";" + c.File, "0");
                SetVal("Overlay_DB\\Add_pages_connect", naam + ";" + lname, "0");
            }

            // Only the default set is mirrored into the classic Overlay and Opties values.
            if (string.Equals(naam, LetterheadStore.StandaardOvergezet,
                StringComparison.OrdinalIgnoreCase))
                SchrijfKlassiek(edit);
        }

        /// <summary>
        /// Maakt het klassieke briefpapier- en volgpapier-paar tot een
        /// overgezette set. Is er al een standaardset gekozen, dan blijft
        /// die staan.
        /// </summary>
        public static string ZetStandaardOver()
        {
            string al = LetterheadStore.StandaardOvergezet;
            if (al.Length > 0) return al;

            string naam = SafeName(LetterheadStore.StandaardNaam);
            // The localized name may be empty, or all characters SafeName trims away.
            if (naam.Length == 0) naam = "Standaard";

            // Bestaat er al een set met de standaardnaam, dan wordt die
            // de standaardset.
            if (SetNameExists(naam))
            {
                SetVal("Overlay_DB", "Standaard_set", naam);
                return naam;
            }

            // Anders: bouwen uit het klassieke papier. Zonder papier is er
            // niets over te zetten.
            if (!LetterheadStore.KlassiekIngevuld()) return "";
            LetterheadSet standaard = LetterheadStore.GetStandaardSetUitKlassiek();
            if (standaard == null) return "";

            LetterheadSetEdit edit = LetterheadSetEdit.FromSet(standaard);
            edit.Name = naam;
            foreach (LetterheadPaperLayer l in edit.Layers)
                l.ExistingName = "";
            // Standaard_set is written before SaveSet, so its check at the end sees this set as
            // the default and mirrors it into the classic keys.
            SetVal("Overlay_DB", "Standaard_set", naam);
            SaveSet(edit, "");
            return naam;
        }

        /// <summary>
        /// Maakt <paramref name="naam"/> de standaardset.
        /// </summary>
        public static void MaakStandaardEcht(string naam)
        {
            naam = SafeName(naam);
            // The name is not checked against Setnames.
            if (naam.Length > 0)
                SetVal("Overlay_DB", "Standaard_set", naam);
        }

        /// <summary>
        /// Schrijft het wijzigingstijdstip van een bestaande set bij.
        /// </summary>
        public static void MarkeerGewijzigd(string setName)
        {
            if (string.IsNullOrEmpty(setName)
                || !SetNameExists(setName)) return;
            SetVal("Overlay_DB\\Set_Opt\\" + setName, "Gewijzigd",
                ObneVio.Setpakket.Nu());
        }

        /// <summary>
        /// Schrijft na het inlezen het klassieke paar bij uit de
        /// standaardset; andere sets blijven ongemoeid.
        /// </summary>
        public static void NaInlezen(string setName)
        {
            if (String.IsNullOrEmpty(setName)) return;
            // Only the default set has a classic mirror. Other names leave the registry untouched.
            if (!String.Equals(setName, LetterheadStore.StandaardOvergezet
                , StringComparison.OrdinalIgnoreCase) )
                return;
            LetterheadSet baan = LetterheadStore.GetSet(setName);
            if (baan != null) SchrijfKlassiek(LetterheadSetEdit.FromSet(baan));
        }

        /// <summary>
        /// Bouwt de standaardset opnieuw op uit het klassieke briefpapier-
        /// en volgpapier-paar. Zonder standaardset wordt er een overgezet.
        /// </summary>
        public static void HerstelStandaardUitKlassiek()
        {
            string cur = LetterheadStore.StandaardOvergezet;
            if (cur.Length == 0)
            {
                ZetStandaardOver();
                return;
            }
            LetterheadSet k = LetterheadStore.GetStandaardSetUitKlassiek();
            // Without a usable classic pair the default set is saved without paper layers. The
            // mode then comes from a new edit, not from the existing set.
            LetterheadSetEdit e = k == null
                ? new LetterheadSetEdit()
                : LetterheadSetEdit.FromSet(k);
            LetterheadSet bestaand = LetterheadStore.GetSet(cur);
            if (bestaand != null)
            {
                e.WitVlakWeg = bestaand.WitVlakWeg;
                // De losse bladen horen bij de set, niet bij het klassieke
                // paar.
                e.Covers = LetterheadSetEdit.FromSet(bestaand).Covers;
            }
            e.Name = cur;
            foreach (LetterheadPaperLayer l in e.Layers)
                l.ExistingName = "";
            // If Setnames no longer lists the current default, it is saved as a new set under that
            // name.
            SaveSet(e, SetNameExists(cur) ? cur : "");
        }

        /// <summary>
        /// Schrijft de eerste lagen van de set als klassiek briefpapier
        /// (bij voorkeur PageOpt 2) en volgpapier (bij voorkeur PageOpt 3)
        /// terug, met de voor/achtergrond-modus.
        /// </summary>
        private static void SchrijfKlassiek(LetterheadSetEdit edit)
        {
            LetterheadPaperLayer brief = null, volg = null;
            foreach (LetterheadPaperLayer l in edit.Layers)
            {
                if (string.IsNullOrEmpty(l.File)) continue;
                if (brief == null && l.PageOpt == 2) brief = l;
                else if (volg == null && l.PageOpt == 3) volg = l;
            }
            foreach (LetterheadPaperLayer l in edit.Layers)
            {
                // The second pass fills the remaining slots in layer order. For example, layers
                // A(PageOpt 1), B(3), C(1) give volg = B in the first pass and brief = A here. A
                // missing slot is written as file "" with option "0".
                if (string.IsNullOrEmpty(l.File) || object.ReferenceEquals(l, brief)
                    || object.ReferenceEquals(l, volg)) continue;
                if (brief == null) brief = l;
                else if (volg == null) volg = l;
            }
            try
            {
                FB.IniFile(null);
                FB.winivar("Overlay", "Brief papier", brief == null ? "" : brief.File);
                FB.winivar("Overlay", "Volg papier", volg == null ? "" : volg.File);
                FB.winivar("Opties", "BriefPapier", brief == null ? "0" : brief.PageOpt.ToString());
                FB.winivar("Opties", "VolgPapier", volg == null ? "0" : volg.PageOpt.ToString());
                FB.winivar("Opties", "Voorgrond", edit.FrontBack.ToString());
            }
            catch { }
        }

        private static string UniqueOverlayName(string wish)
        {
            string naam = SafeName(wish);
            string out_ = naam;
            int n = 1;
            while (OverlayExists(out_))
            {
                n++;
                // SafeName has already turned spaces in the wish into '-'; the counter is appended
                // with a space. "Mijn-set-laag-1" becomes "Mijn-set-laag-1 2".
                out_ = naam + " " + n;
            }
            return out_;
        }

        private static bool OverlayExists(string name)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\Overlay_DB\\Ovl_Def\\" + name))
                {
                    return k != null;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Haalt de overlay- en bladverwijzingen van een set weg, en de
        /// definities die geen andere set meer gebruikt.
        /// </summary>
        private static void RemoveSetLinks(string setName)
        {
            // Welke overlays hoorden bij deze set?
            List<string> refOvls = new List<string>();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\Overlay_DB\\Set_Def\\" + setName))
                {
                    if (k != null) refOvls.AddRange(k.GetValueNames());
                }
            }
            catch { }
            // The subtree is deleted before the usage checks below, so this set's own references
            // no longer count. An overlay is kept only when another set still lists it.
            DelTree("Overlay_DB\\Set_Def\\" + setName);

            foreach (string ovl in refOvls)
            {
                // Pas opruimen als geen enkele andere set hem ook gebruikt.
                if (!OverlayUsedByAnySet(ovl))
                    DelTree("Overlay_DB\\Ovl_Def\\" + ovl);
            }

            List<string> connected = new List<string>();
            foreach (string lijnNaam in ValueNames("Overlay_DB\\Add_pages_connect"))
            {
                string[] p = lijnNaam.Split(new char[] { ';' }, 2);
                if (p.Length == 2
                    && string.Equals(p[0], setName, StringComparison.OrdinalIgnoreCase))
                {
                    connected.Add(p[1]);
                    // The connection is removed before CoverUsedByAnySet runs for the same reason.
                    // Only links held by other sets keep the sheet in Add_pages.
                    DelVal("Overlay_DB\\Add_pages_connect", lijnNaam);
                }
            }
            foreach (string cover in connected)
            {
                // Removes every Add_pages entry with this sheet name, whatever its function or
                // path.
                if (!CoverUsedByAnySet(cover))
                {
                    // Het blad hoort bij geen enkele set meer: ook uit
                    // Add_pages weghalen.
                    foreach (string lijnNaam in ValueNames("Overlay_DB\\Add_pages"))
                    {
                        string[] p = lijnNaam.Split(new char[] { ';' }, 3);
                        if (p.Length == 3
                            && string.Equals(p[0], cover, StringComparison.OrdinalIgnoreCase))
                        {
                            DelVal("Overlay_DB\\Add_pages", lijnNaam);
                        }
                    }
                }
            }
        }

        private static bool OverlayUsedByAnySet(string ovlName)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                    Base + "\\Overlay_DB\\Set_Def"))
                {
                    if (k == null) return false;
                    foreach (string sname in k.GetSubKeyNames())
                    {
                        using (RegistryKey s = k.OpenSubKey(sname))
                        {
                            if (s != null && s.GetValue(ovlName) != null)
                                return true;
                        }
                    }
                }
            }
            catch { }
            // Any registry error reports the overlay as unused, so RemoveSetLinks then deletes its
            // definition.
            return false;
        }

        private static bool CoverUsedByAnySet(string coverName)
        {
            foreach (string lijnNaam in ValueNames("Overlay_DB\\Add_pages_connect"))
            {
                string[] p = lijnNaam.Split(new char[] { ';' }, 2);
                if (p.Length == 2
                    && string.Equals(p[1], coverName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Verwijdert een complete set. Voor de standaardset wordt ook het
        /// klassieke paar leeggemaakt.
        /// </summary>
        public static void DeleteSet(string setName)
        {
            if (string.IsNullOrEmpty(setName)) return;
            if (string.Equals(setName, LetterheadStore.StandaardOvergezet,
                StringComparison.OrdinalIgnoreCase))
                SchrijfKlassiek(new LetterheadSetEdit());
            RemoveSetLinks(setName);
            DelVal("Overlay_DB\\Setnames", setName);
            DelVal("Overlay_DB\\Set_Def", setName);
            DelTree("Overlay_DB\\Set_Opt\\" + setName);
        }
    }
}
