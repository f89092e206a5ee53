/*
 * Packs letterhead sets, which live as values and subkeys under a path in the current user's
 * registry plus PDF and mail files in a folder, into a zip archive with a set.txt manifest, and
 * unpacks them again. Verzamel reads each set through LeesSet, stores its files in a Pakket under
 * content-derived keys and fingerprints the result with Afdruk. Opslaan writes that package
 * through a temporary file. Open checks an archive line by line and file by file and recomputes
 * the same fingerprints. Voorstellen compares each package set with the local ones by SetId or
 * name and proposes an action, and Toepassen carries out the chosen actions in the registry and
 * the folder. VolgBedrijfsmap chains Open, a newest-file-per-SetId choice and Toepassen for a
 * shared folder, remembering under Genomen which fingerprint it last took over.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Het in- en uitpakken van sets.
    ///
    /// Een set staat op deze computer in het register. Een .fabset bestand is een
    /// gewone zip. Er in staat set.txt met wat er in moet, en de bestanden van de
    /// sets: het briefpapier en de mailteksten.
    /// </summary>
    public static class Setpakket
    {
        /// <summary>De bestandsextensie van een setbestand.</summary>
        public const string Extensie = ".fabset";

        /// <summary>De eerste regel van set.txt. Staat er iets anders, dan wordt het bestand geweigerd.</summary>
        private const string Kopregel = "fabset=1";
        /// <summary>
        /// Name of the manifest entry at the root of the zip. Opslaan writes it as the first entry,
        /// and Open rejects an archive in which it is absent.
        /// </summary>
        private const string Manifest = "set.txt";

        /// <summary>
        /// Byte cap for each PDF entry read by Open: 52428800 = 50 × 1024 × 1024. Entries with any
        /// other extension are held to MAX_MAIL instead.
        /// </summary>
        public const long MAX_BESTAND = 52428800L;
        /// <summary>
        /// Cap on the sum of all referenced entries that Open reads, 200 × 1024 × 1024 bytes. It is
        /// checked after each entry has been read, so the entry that crosses it has already been
        /// loaded into memory.
        /// </summary>
        public const long MAX_TOTAAL = 209715200L;
        /// <summary>
        /// Cap for set.txt, applied through LeesBegrensd before the text is decoded as UTF-8.
        /// </summary>
        private const long MAX_MANIFEST = 4194304L;
        /// <summary>
        /// Cap for every entry whose key does not end in .pdf, whatever its role: mail text, RTF or
        /// a .bin layer.
        /// </summary>
        private const long MAX_MAIL = 4194304L;
        /// <summary>
        /// Registry subkey under Tak in which VolgBedrijfsmap stores, per SetId, the fingerprint of
        /// the package version it last applied or adopted.
        /// </summary>
        private const string Genomen = "Briefpapier\\Bedrijfssets";

        /// <summary>De opties die niet met een set meereizen: de wachtwoorden en wat alleen op deze computer wordt bijgehouden.</summary>
        private static readonly string[] OptiesApart =
            { "PDFPassword", "RestrictPassword", "WachtwoordOntbreekt", "SetId", "Gewijzigd", "Beheerd" };

        /// <summary>
        /// The only accepted form of a file key: 32 lowercase hex digits (the first half of the
        /// SHA-256 hex that Neem computes) plus one of four extensions. Open checks both the
        /// manifest's file lines and every reference against it, so a key can hold neither a path
        /// separator nor "..", and "bestanden/" + key always names an entry directly in that
        /// folder.
        /// </summary>
        private static readonly Regex _sleutel = new Regex("^[0-9a-f]{32}\\.(pdf|txt|rtf|bin)$", RegexOptions.CultureInvariant);

        private static bool Apart(string naam)
        {
            // Case-insensitive membership test on OptiesApart. Afdruk uses it to keep these
            // options out of fingerprints; LeesSet and Open use it to drop them from sets.
            return OptiesApart.Any(x => x.Equals(naam, StringComparison.OrdinalIgnoreCase));
        }

        public static string Nu()
        {
            // UTC time with seconds and a trailing Z, formatted with the invariant culture so that
            // Tijd can read it back unchanged as UTC on any machine.
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static DateTime Tijd(string s)
        {
            // AssumeUniversal treats a string without a zone as UTC, and AdjustToUniversal keeps
            // the result in UTC. Null, empty or unreadable input gives DateTime.MinValue, which
            // makes that side the oldest in comparisons such as the one in Voorstellen.
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t)) return t;
            return DateTime.MinValue;
        }

        public static string VeiligeNaam(string s)
        {
            // Null becomes "". The rest is trimmed, then ';', space and no-break space become '-'.
            // The ';' matters because Add_pages and Add_pages_connect value names join their
            // fields with ';'. Example: " Brief A;B " becomes "Brief-A-B".
            if (s == null) return "";
            return s.Trim().Replace(';', '-').Replace(' ', '-').Replace('\u00A0', '-');
        }

        public static string NaamUitPakket(string s)
        {
            // Set names from a package become registry subkey names and part of the Email_user_
            // file names, so invalid file name characters also turn into '-', which includes a
            // backslash that would otherwise add a registry level. Example: "..Brief/A.." becomes
            // "..Brief-A.." and then, after trimming dots and dashes, "Brief-A". The result is
            // capped at 100 characters.
            string n = VeiligeNaam(s);
            foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '-');
            n = n.Trim('.', '-');
            return n.Length > 100 ? n.Substring(0, 100) : n;
        }

        // ------------------------------------------------------------ wat er hier ligt

        /// <summary>De registertak en de map van deze installatie.</summary>
        public sealed class Plek
        {
            /// <summary>
            /// Tak is a path relative to HKEY_CURRENT_USER. Every registry helper below prefixes
            /// its subkey with Tak + "\\", so one Plek decides which installation is read and
            /// written.
            /// </summary>
            public string Tak = "";
            /// <summary>
            /// Folder for letterhead PDFs and the Email_user_ mail files, both read by LeesSet and
            /// written by Toepassen.
            /// </summary>
            public string Map = "";
            public static Plek Hier()
            {
                return new Plek { Tak = FB.IniFile(null), Map = FB.localdir };
            }
        }

        public sealed class Laag
        {
            /// <summary>
            /// Stored as Opt1 under the layer's Ovl_Def key. Open only accepts 0 to 2, and
            /// PaginaKeuze (Opt2) only 0 to 9.
            /// </summary>
            public int Soort;
            public int PaginaKeuze;
            public string Bereik = "";
            /// <summary>
            /// A full local path when read from the registry, and a file key such as the ones
            /// _sleutel accepts when inside a package. Toepassen turns it back into a path through
            /// Plaats.
            /// </summary>
            public string Bestand = "";
        }

        public sealed class Omslag
        {
            /// <summary>
            /// 0 or 1. LeesSet maps anything other than 1 to 0, and SchrijfSet names 0 as voorblad
            /// and any other value as achterblad.
            /// </summary>
            public int Functie;
            public string Bestand = "";
        }

        public sealed class Set
        {
            public string Naam = "";
            public string SetId = "";
            public string Gewijzigd = "";
            /// <summary>
            /// Always 0 or 1. It is written both as the Set_Def value for the set and as its
            /// FrontBack option.
            /// </summary>
            public int Voorgrond = 1;
            public readonly List<Laag> Lagen = new List<Laag>();
            public readonly List<Omslag> Omslagen = new List<Omslag>();
            /// <summary>
            /// The values of the set's Set_Opt subkey. Because the dictionary is sorted and
            /// case-insensitive, Afdruk and SchrijfManifest walk it in a stable order.
            /// </summary>
            public readonly SortedDictionary<string, string> Opties = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The values of the set's own Set_Sign subkey, one of which may be Thumbprint.
            /// </summary>
            public readonly SortedDictionary<string, string> Ondertekenen = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Path of the Email_user_ text file locally, or a file key in a package. An empty
            /// string means there is none.
            /// </summary>
            public string Mail = "";
            public string MailRtf = "";
            /// <summary>
            /// A marker list of which passwords the set needs. OntbrekendeWachtwoorden looks in it
            /// for "open" and "beperkingen".
            /// </summary>
            public string Wachtwoord = "";
            public string Afdruk = "";
            /// <summary>
            /// Paths that Neem could not read while packing; those files are left out of the packed
            /// set.
            /// </summary>
            public readonly List<string> Ontbreekt = new List<string>();
        }

        public sealed class Bestand
        {
            /// <summary>
            /// Sha is the full SHA-256 hex of Data. Hash is what fingerprints use:
            /// BriefpapierBron.InhoudsHash for PDFs and the same value as Sha for everything else.
            /// </summary>
            public byte[] Data;
            public string Sleutel = "";
            public string Naam = "";
            public string Sha = "";
            public string Hash = "";
        }

        public sealed class Pakket
        {
            public string Maker = "";
            public string Gemaakt = "";
            public readonly List<Set> Sets = new List<Set>();
            /// <summary>
            /// Keyed by Sleutel, case-insensitive, so a file used by several layers or sets is
            /// stored and written only once.
            /// </summary>
            public readonly Dictionary<string, Bestand> Bestanden = new Dictionary<string, Bestand>(StringComparer.OrdinalIgnoreCase);
        }

        private static string[] Waardenamen(Plek p, string sub)
        {
            // Returns an empty array when the key is absent or cannot be read, so callers can loop
            // over the result without a null check.
            try { using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\" + sub)) if (k != null) return k.GetValueNames(); }
            catch (Exception) { }
            return new string[0];
        }

        private static string Lees(Plek p, string sub, string naam, string terugval)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\" + sub))
                {
                    // A value that exists but is not a string, such as a DWORD, also falls through
                    // to terugval, as do a missing key and any exception.
                    string v = k == null ? null : k.GetValue(naam) as string;
                    if (v != null) return v;
                }
            }
            catch (Exception) { }
            return terugval;
        }

        private static void Zet(Plek p, string sub, string naam, string waarde)
        {
            // Creates the whole subkey path when needed and writes null as "". Unlike the other
            // helpers it lets exceptions through, which Toepassen then records in Fouten for that
            // set.
            using (var k = Registry.CurrentUser.CreateSubKey(p.Tak + "\\" + sub))
                if (k != null) k.SetValue(naam, waarde ?? "");
        }

        private static void WegWaarde(Plek p, string sub, string naam)
        {
            // Deleting a value that is not there, or under a key that is not there, is silently
            // ignored, as is any error.
            try { using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\" + sub, true)) if (k != null) k.DeleteValue(naam, false); }
            catch (Exception) { }
        }

        private static void WegBoom(Plek p, string sub)
        {
            // sub may hold several levels separated by backslashes. It is deleted with everything
            // below it, relative to Tak.
            try { using (var k = Registry.CurrentUser.OpenSubKey(p.Tak, true)) if (k != null) k.DeleteSubKeyTree(sub, false); }
            catch (Exception) { }
        }

        private static bool SleutelBestaat(Plek p, string sub)
        {
            // Only checks whether the subkey can be opened. A read error counts as not existing.
            try { using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\" + sub)) return k != null; }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------ een set opmaken

        public static List<string> Setnamen(Plek p)
        {
            // Each Setnames value holds the set's sequence id, and sets are sorted by that id as a
            // string. A two-digit id gets a leading zero so that "99" becomes "099" and sorts
            // before "100". A missing id falls back to "999", which puts that set after the other
            // three-digit ids.
            var l = new List<KeyValuePair<string, string>>();
            foreach (string naam in Waardenamen(p, "Overlay_DB\\Setnames"))
            {
                string id = Lees(p, "Overlay_DB\\Setnames", naam, "999");
                if (id.Length == 2) id = "0" + id;
                l.Add(new KeyValuePair<string, string>(id, naam));
            }
            return l.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Select(kv => kv.Value).ToList();
        }

        public static bool SetBestaat(Plek p, string naam)
        {
            // The value names under Setnames are the list of sets that exist. The comparison
            // ignores case, just like Windows registry names.
            return Waardenamen(p, "Overlay_DB\\Setnames").Any(n => n.Equals(naam, StringComparison.OrdinalIgnoreCase));
        }

        private static string EchteNaam(Plek p, string naam)
        {
            // Returns the spelling stored in the registry, so that later subkey paths and file
            // names use it. When there is no match, the given name comes back unchanged.
            return Waardenamen(p, "Overlay_DB\\Setnames").FirstOrDefault(n => n.Equals(naam, StringComparison.OrdinalIgnoreCase)) ?? naam;
        }

        public static string SetIdVan(Plek p, string naam)
        {
            // "" when the set has no SetId option. ZorgVoorId fills it in, and Open derives one
            // for package sets that lack it.
            return Lees(p, "Overlay_DB\\Set_Opt\\" + naam, "SetId", "");
        }

        public static string GewijzigdVan(Plek p, string naam)
        {
            return Lees(p, "Overlay_DB\\Set_Opt\\" + naam, "Gewijzigd", "");
        }

        public static bool IsBeheerd(Plek p, string naam)
        {
            // "1" marks a set written by the shared-folder sync, which is Toepassen called with
            // beheerd true.
            return Lees(p, "Overlay_DB\\Set_Opt\\" + naam, "Beheerd", "") == "1";
        }

        /// <summary>De set die hier dezelfde SetId draagt, ook al heet zij anders.</summary>
        public static string ZoekOpId(Plek p, string setId)
        {
            // An empty id never matches. When several local sets carry the same id, the first one
            // in registry value order wins.
            if (string.IsNullOrEmpty(setId)) return null;
            foreach (string naam in Waardenamen(p, "Overlay_DB\\Setnames"))
                if (SetIdVan(p, naam).Equals(setId, StringComparison.OrdinalIgnoreCase)) return naam;
            return null;
        }

        public static string ZorgVoorId(Plek p, string naam)
        {
            // Gives a set a random GUID and a modification time only when these are missing, and
            // writes both straight into the registry. Verzamel calls it before reading, so every
            // packed set carries an id and a time. An existing Gewijzigd is never refreshed here.
            string id = SetIdVan(p, naam);
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString("D");
                Zet(p, "Overlay_DB\\Set_Opt\\" + naam, "SetId", id);
            }
            if (GewijzigdVan(p, naam).Length == 0) Zet(p, "Overlay_DB\\Set_Opt\\" + naam, "Gewijzigd", Nu());
            return id;
        }

        /// <summary>Een set uit het register, met de paden van haar bestanden.</summary>
        public static Set LeesSet(Plek p, string naam, bool ruw)
        {
            // Returns null for an empty or unknown name. Otherwise it continues with the stored
            // spelling so that every subkey path below matches.
            if (string.IsNullOrEmpty(naam) || !SetBestaat(p, naam)) return null;
            naam = EchteNaam(p, naam);
            var s = new Set { Naam = naam };
            string sub = "Overlay_DB\\Set_Opt\\" + naam;
            s.SetId = SetIdVan(p, naam);
            s.Gewijzigd = GewijzigdVan(p, naam);
            // The FrontBack option takes precedence over the Set_Def value for the name, which in
            // turn takes precedence over "1". Only a value that parses as exactly 0 gives 0;
            // anything else, including text that cannot be parsed, gives 1.
            s.Voorgrond = int.TryParse(Lees(p, sub, "FrontBack", Lees(p, "Overlay_DB\\Set_Def", naam, "1")), out int f0) && f0 == 0 ? 0 : 1;

            // de lagen
            foreach (string banda in FB.WaardenamenOpVolgorde(p.Tak + "\\Overlay_DB\\Set_Def\\" + naam))
            {
                // Each value name under Set_Def\<set> is the name of a layer defined under
                // Ovl_Def. A layer without a File value is skipped, and unparsable Opt1 or Opt2
                // values become 0.
                string lag = "Overlay_DB\\Ovl_Def\\" + banda;
                string bestand = Lees(p, lag, "File", "");
                if (bestand.Length == 0) continue;
                int.TryParse(Lees(p, lag, "Opt1", "0"), out int o1);
                int.TryParse(Lees(p, lag, "Opt2", "0"), out int o2);
                s.Lagen.Add(new Laag { Soort = o1, PaginaKeuze = o2, Bereik = Lees(p, lag, "PageRange", ""), Bestand = bestand });
            }

            // de omslagen
            var omSchakels = Waardenamen(p, "Overlay_DB\\Add_pages")
                .Select(d => d.Split(new[] { ';' }, 3)).Where(d => d.Length == 3).ToList();
            // Add_pages value names have the form "cover;function;file" and are split into at most
            // three parts, so a path that contains ';' stays whole. Add_pages_connect names have
            // the form "set;cover". Every cover linked to this set is added once for each
            // Add_pages entry that carries its name.
            foreach (string d in Waardenamen(p, "Overlay_DB\\Add_pages_connect"))
            {
                string[] dd = d.Split(new[] { ';' }, 2);
                if (dd.Length != 2 || !dd[0].Equals(naam, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (string[] om in omSchakels.Where(x => x[0].Equals(dd[1], StringComparison.OrdinalIgnoreCase)))
                {
                    int.TryParse(om[1], out int f);
                    s.Omslagen.Add(new Omslag { Functie = f == 1 ? 1 : 0, Bestand = om[2] });
                }
            }

            // de opties
            try
            {
                // With ruw set, every string option is kept, passwords and local bookkeeping
                // included, which Hernoem needs for a full copy. Otherwise the OptiesApart options
                // are dropped and Wachtwoord is filled from Instellingenbestand.SetMarkering.
                using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\" + sub))
                {
                    if (k != null)
                    {
                        foreach (string naam2 in k.GetValueNames())
                        {
                            string w = k.GetValue(naam2) as string;
                            if (w == null) continue;
                            if (ruw || !Apart(naam2)) s.Opties[naam2] = w;
                        }
                        if (!ruw) s.Wachtwoord = Instellingenbestand.SetMarkering(k);
                    }
                }
            }
            catch (Exception) { }
            // Defaults are only filled in for comparisons and packing. A raw read leaves the
            // options exactly as stored, so Hernoem writes back no values that were not there.
            if (!ruw) Normaliseer(p, s);

            // het ondertekenen, op zijn eigen sleutel naast de set
            try
            {
                // The signing settings sit in a separate Set_Sign tree, under VeiligeNaam of the
                // set name rather than the name itself, and are read in both modes.
                using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\Set_Sign\\" + VeiligeNaam(naam)))
                {
                    if (k != null)
                    {
                        foreach (string naam2 in k.GetValueNames())
                        {
                            string w = k.GetValue(naam2) as string;
                            if (w != null) s.Ondertekenen[naam2] = w;
                        }
                    }
                }
            }
            catch (Exception) { }

            // The mail texts follow a naming convention in Map. A field only gets the path when
            // the file exists and otherwise stays "".
            string standa = Path.Combine(p.Map, "Email_user_" + naam + ".txt");
            string standaRtf = Path.Combine(p.Map, "Email_user_" + naam + ".rtf");
            if (File.Exists(standa)) s.Mail = standa;
            if (File.Exists(standaRtf)) s.MailRtf = standaRtf;
            return s;
        }

        /// <summary>Vult ontbrekende opties aan met hun standaardwaarde, zodat een set van hier en dezelfde set uit een pakket dezelfde afdruk geven.</summary>
        private static void Normaliseer(Plek p, Set s)
        {
            // d only adds an option when it is absent, so stored values win. FrontBack, however,
            // is always overwritten from Voorgrond so that the option and the field cannot
            // disagree in the fingerprint.
            Action<string, string> d = (n, v) => { if (!s.Opties.ContainsKey(n)) s.Opties[n] = v; };
            d("FileSuffix", "Output");
            d("OverwritePDF", "0");

            d("UseTemplate", "0");
            d("UsePassword", "1");
            // The default for WhiteFix comes from the global Opties subkey: "0" only when that
            // value is exactly "0", and "1" otherwise, also when it is missing.
            d("WhiteFix", Lees(p, "Opties", "WhiteFix", "1") == "0" ? "0" : "1");

            s.Opties["FrontBack"] = s.Voorgrond.ToString(CultureInfo.InvariantCulture);
        }

        // ------------------------------------------------------------ de afdruk

        /// <summary>Een regel per ding dat er toe doet, in een vaste volgorde, met de hash ervan: één getal om twee sets mee te vergelijken.</summary>
        public static string Afdruk(Set s, Func<string, string> hashVan)
        {
            // hashVan maps a file reference to a content hash. For a local set it is HashVanPad on
            // a path, and for a package set it is Bestanden[key].Hash, so the same content gives
            // the same text on both sides whatever the file is called. The set name is not
            // lowercased, so renaming a set changes its fingerprint.
            var b = new StringBuilder();
            b.Append("naam=").Append(s.Naam).Append('\n');
            b.Append("voorgrond=").Append(s.Voorgrond).Append('\n');
            foreach (Laag l in s.Lagen)
                b.Append("laag=").Append(l.Soort).Append('|').Append(l.PaginaKeuze).Append('|').Append(l.Bereik).Append('|').Append(hashVan(l.Bestand)).Append('\n');
            foreach (Omslag o in s.Omslagen)
                b.Append("omslag=").Append(o.Functie).Append('|').Append(hashVan(o.Bestand)).Append('\n');
            // The dictionaries are sorted and option names are lowercased, so neither order nor
            // the case of a name changes the fingerprint. Values are taken as they are.
            foreach (var kv in s.Opties.Where(kv => !Apart(kv.Key))) b.Append("optie=").Append(kv.Key.ToLowerInvariant()).Append('=').Append(kv.Value).Append('\n');
            // de thumbprint verschilt per computer en telt niet mee
            foreach (var kv in s.Ondertekenen.Where(kv => !kv.Key.Equals("Thumbprint", StringComparison.OrdinalIgnoreCase)))
                b.Append("teken=").Append(kv.Key.ToLowerInvariant()).Append('=').Append(kv.Value).Append('\n');
            // An absent mail file still writes the line with an empty value, so "no mail" and
            // "mail with some hash" always produce different text.
            b.Append("mail=").Append(s.Mail.Length > 0 ? hashVan(s.Mail) : "").Append('\n');
            b.Append("mailrtf=").Append(s.MailRtf.Length > 0 ? hashVan(s.MailRtf) : "").Append('\n');
            // The whole text is hashed once, which gives 64 lowercase hex characters. Voorstellen
            // and VolgBedrijfsmap compare only this string.
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(b.ToString())));
        }

        public static string LokaleAfdruk(Plek p, string naam)
        {
            Set s = LeesSet(p, naam, false);
            // An unknown set gives "", which can never equal a 64-character fingerprint, so an
            // unknown set is never treated as Gelijk.
            return s == null ? "" : Afdruk(s, HashVanPad);
        }

        private static string HashVanPad(string pad)
        {
            try
            {
                // Returns the marker words "ontbreekt" or "onleesbaar" instead of throwing. A
                // local set with a missing file therefore still gets a fingerprint, but one that
                // differs from that of a package whose file is present.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return "ontbreekt";
                byte[] b = File.ReadAllBytes(pad);
                // PDFs go through the same InhoudsHash that Neem and Open use for package PDFs;
                // every other file uses plain SHA-256.
                return IsPdf(pad) ? BriefpapierBron.InhoudsHash(b) : Sha(b);
            }
            catch (Exception) { return "onleesbaar"; }
        }

        private static bool IsPdf(string naam)
        {
            return (naam ?? "").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        }

        private static string Sha(byte[] b)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b));
        }

        private static string Hex(byte[] b)
        {
            // Example: the bytes 0xAB, 0x01 give "AB-01" from BitConverter, then "ab01" after
            // removing the dash and lowercasing.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        // ------------------------------------------------------------ verzamelen

        /// <summary>De genoemde sets uit het register, met hun bestanden erbij.</summary>
        public static Pakket Verzamel(Plek p, IEnumerable<string> namen, string maker)
        {
            // Names that do not exist are skipped without a message. For the others, ZorgVoorId
            // may write an id and a time into the registry as a side effect of packing.
            var pk = new Pakket { Maker = maker ?? "", Gemaakt = Nu() };
            foreach (string naam in namen)
            {
                if (!SetBestaat(p, naam)) continue;
                string echte = EchteNaam(p, naam);
                ZorgVoorId(p, echte);
                Set s = LeesSet(p, echte, false);
                if (s == null) continue;

                // A copy in which every file reference is replaced by a package key. LeesSet has
                // already dropped the OptiesApart options, so no password value is packed.
                var uit = new Set { Naam = s.Naam, SetId = s.SetId, Gewijzigd = s.Gewijzigd, Voorgrond = s.Voorgrond, Wachtwoord = s.Wachtwoord };
                foreach (var kv in s.Opties) uit.Opties[kv.Key] = kv.Value;
                foreach (var kv in s.Ondertekenen) uit.Ondertekenen[kv.Key] = kv.Value;
                foreach (Laag l in s.Lagen)
                {
                    // Neem returns null when the file cannot be read; the layer is then left out
                    // and its path is recorded in Ontbreekt.
                    string sl = Neem(pk, l.Bestand, uit);
                    if (sl != null) uit.Lagen.Add(new Laag { Soort = l.Soort, PaginaKeuze = l.PaginaKeuze, Bereik = l.Bereik, Bestand = sl });
                }
                foreach (Omslag o in s.Omslagen)
                {
                    string sl = Neem(pk, o.Bestand, uit);
                    if (sl != null) uit.Omslagen.Add(new Omslag { Functie = o.Functie, Bestand = sl });
                }
                // A mail file that cannot be read leaves Mail empty rather than null, which
                // SchrijfManifest and Afdruk expect.
                if (s.Mail.Length > 0) uit.Mail = Neem(pk, s.Mail, uit) ?? "";
                if (s.MailRtf.Length > 0) uit.MailRtf = Neem(pk, s.MailRtf, uit) ?? "";
                // The fingerprint is taken over the packed copy, so any layers left out are
                // reflected in it. Every key in uit came from Neem, so the lookup always finds it.
                uit.Afdruk = Afdruk(uit, sl => pk.Bestanden[sl].Hash);
                pk.Sets.Add(uit);
            }
            return pk;
        }

        private static string Neem(Pakket pk, string pad, Set s)
        {
            byte[] b;
            try
            {
                // A missing or unreadable file is not an error for the whole package; it is
                // recorded on the set and null is returned.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) { s.Ontbreekt.Add(pad ?? ""); return null; }
                b = File.ReadAllBytes(pad);
            }
            catch (Exception) { s.Ontbreekt.Add(pad); return null; }
            string sh = Sha(b);
            string ext = Path.GetExtension(pad).ToLowerInvariant();
            // Example: "Logo.PNG" gives ".png" and is stored as ".bin", while "Brief.PDF" gives
            // ".pdf". Only the four extensions that _sleutel accepts can ever occur.
            if (ext != ".pdf" && ext != ".txt" && ext != ".rtf") ext = ".bin";
            string sleutel = sh.Substring(0, 32) + ext;
            // Identical content with the same extension gets the same key and is stored once. The
            // Naam of the first path that produced it is the one kept.
            if (!pk.Bestanden.ContainsKey(sleutel))
                pk.Bestanden[sleutel] = new Bestand { Sleutel = sleutel, Naam = Path.GetFileName(pad), Sha = sh,
                    Data = b, Hash = ext == ".pdf" ? BriefpapierBron.InhoudsHash(b) : sh };
            return sleutel;
        }

        // ------------------------------------------------------------ opslaan en openen

        public static void Opslaan(Pakket pk, string pad)
        {
            // Writes everything to pad + ".tmp" and only then moves it into place with
            // File.Replace or File.Move, so pad holds either the old file or the complete new one.
            // A leftover tmp is removed first because FileMode.CreateNew would fail on it.
            string tmp = pad + ".tmp";
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { }
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                ZipArchiveEntry me = zip.CreateEntry(Manifest, CompressionLevel.Optimal);
                using (var w = new StreamWriter(me.Open(), new UTF8Encoding(false)))
                {
                    w.Write(SchrijfManifest(pk));
                }
                foreach (var b in pk.Bestanden.Values)
                {
                    // Files go under "bestanden/" with their key as the entry name, which is
                    // exactly where Open looks. PDFs use CompressionLevel.Fastest and everything
                    // else Optimal.
                    ZipArchiveEntry be = zip.CreateEntry("bestanden/" + b.Sleutel, IsPdf(b.Sleutel) ? CompressionLevel.Fastest : CompressionLevel.Optimal);
                    using (var st = be.Open()) st.Write(b.Data, 0, b.Data.Length);
                }
            }
            if (File.Exists(pad)) File.Replace(tmp, pad, null, true);
            else File.Move(tmp, pad);
        }

        /// <summary>
        /// Percent-encoding through Uri.EscapeDataString, so '|', '=' and line breaks in values
        /// cannot break the line format. Example: "a|b" becomes "a%7Cb". U reverses this, and both
        /// turn null into "".
        /// </summary>
        private static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        private static string U(string s) { return Uri.UnescapeDataString(s ?? ""); }

        private static string SchrijfManifest(Pakket pk)
        {
            var w = new StringBuilder();
            // Package-level lines (maker, gemaakt, bestand) come before the first "[set]", because
            // Open only reads those keys until it has met a set.
            w.Append(Kopregel).Append('\n');
            w.Append("maker=").Append(E(pk.Maker)).Append('\n');
            w.Append("gemaakt=").Append(E(pk.Gemaakt)).Append('\n');
            foreach (Bestand b in pk.Bestanden.Values)
                w.Append("bestand=").Append(b.Sleutel).Append('|').Append(E(b.Naam)).Append('|').Append(b.Sha).Append('\n');
            foreach (Set s in pk.Sets)
            {
                w.Append("[set]\n");
                w.Append("naam=").Append(E(s.Naam)).Append('\n');
                w.Append("id=").Append(E(s.SetId)).Append('\n');
                w.Append("gewijzigd=").Append(E(s.Gewijzigd)).Append('\n');
                w.Append("voorgrond=").Append(s.Voorgrond).Append('\n');
                // The line is only written when there is a marker, so Open leaves Wachtwoord empty
                // for sets without passwords.
                if (s.Wachtwoord.Length > 0) w.Append("wachtwoord=").Append(E(s.Wachtwoord)).Append('\n');
                // Numbers and file keys are written raw. Only the page range is escaped, because
                // it is the one free-text field of a layer.
                foreach (Laag l in s.Lagen) w.Append("laag=").Append(l.Soort).Append('|').Append(l.PaginaKeuze).Append('|').Append(E(l.Bereik)).Append('|').Append(l.Bestand).Append('\n');
                foreach (Omslag o in s.Omslagen) w.Append("omslag=").Append(o.Functie).Append('|').Append(o.Bestand).Append('\n');
                // optienamen en waarden kunnen alles bevatten, een waarde ook een | of een newline: vandaar geëscaped
                foreach (var kv in s.Opties) w.Append("optie=").Append(E(kv.Key)).Append('|').Append(E(kv.Value)).Append('\n');
                foreach (var kv in s.Ondertekenen) w.Append("teken=").Append(E(kv.Key)).Append('|').Append(E(kv.Value)).Append('\n');
                // Mail references are bare keys; Open checks them against _sleutel like every
                // other reference.
                if (s.Mail.Length > 0) w.Append("mail=").Append(s.Mail).Append('\n');
                if (s.MailRtf.Length > 0) w.Append("mailrtf=").Append(s.MailRtf).Append('\n');
            }
            return w.ToString();
        }

        public static Pakket Open(string pad)
        {
            // FileShare.Read lets other readers open the file while it is being checked.
            using (var fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.Read))
                return Open(fs);
        }

        public static Pakket Open(Stream st)
        {
            ZipArchive zip;
            // leaveOpen is true, so disposing the archive does not close the caller's stream. Any
            // failure to read it as a zip becomes a FormatException, the one exception type the
            // checks below throw.
            try { zip = new ZipArchive(st, ZipArchiveMode.Read, true); }
            catch (Exception) { throw new FormatException("geen setbestand (geen zip)"); }
            using (zip)
            {
                ZipArchiveEntry me = zip.GetEntry(Manifest);
                if (me == null) throw new FormatException("geen setbestand (set.txt ontbreekt)");
                // The manifest is read under MAX_MANIFEST before anything else is done with it.
                string tekst = Encoding.UTF8.GetString(LeesBegrensd(me, MAX_MANIFEST));

                var pk = new Pakket();
                var ver = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var om = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Set s = null;
                // CRLF is normalised first. The first line, after trimming and removing a BOM,
                // must be exactly the header; any other content rejects the whole file.
                string[] regels = tekst.Replace("\r\n", "\n").Split('\n');
                if (regels.Length == 0 || regels[0].Trim().TrimStart('\uFEFF') != Kopregel)
                    throw new FormatException("onbekende versie van het setbestand");
                foreach (string r in regels.Skip(1))
                {
                    // Blank lines are skipped. A set section starts only with the exact text
                    // "[set]", with no surrounding spaces. Every other line needs an '=' after at
                    // least one character.
                    if (r.Trim().Length == 0) continue;
                    if (r == "[set]") { s = new Set(); pk.Sets.Add(s); continue; }
                    int eq = r.IndexOf('=');
                    if (eq < 1) throw new FormatException("onleesbare regel in het setbestand");
                    string sl = r.Substring(0, eq);
                    string w = r.Substring(eq + 1);
                    // The value is split on '|' before unescaping. Escaped fields cannot contain
                    // '|', so the field counts below stay reliable.
                    string[] d = w.Split('|');
                    // Before the first set, only maker, gemaakt and bestand lines count. Other
                    // keys, and bestand lines without exactly three fields, are ignored. A bestand
                    // line with a malformed key rejects the file.
                    if (s == null)
                    {
                        if (sl == "maker") pk.Maker = U(w);
                        else if (sl == "gemaakt") pk.Gemaakt = U(w);
                        else if (sl == "bestand" && d.Length == 3)
                        {
                            if (!_sleutel.IsMatch(d[0])) throw new FormatException("ongeldige bestandsnaam in het setbestand");
                            om[d[0]] = U(d[1]);
                            // The declared SHA-256 is lowercased, because the check further down
                            // compares it with lowercase Hex output.
                            ver[d[0]] = d[2].ToLowerInvariant();
                        }
                        continue;
                    }
                    // Unknown keys inside a set are ignored. Layers and covers with the wrong
                    // field count or an out-of-range number reject the file, while malformed optie
                    // and teken lines are only skipped.
                    switch (sl)
                    {
                        case "naam": s.Naam = NaamUitPakket(U(w)); break;
                        case "id": s.SetId = U(w); break;
                        case "gewijzigd": s.Gewijzigd = U(w); break;
                        case "voorgrond": s.Voorgrond = w == "0" ? 0 : 1; break;
                        case "wachtwoord": s.Wachtwoord = U(w); break; // open,beperkingen: de wachtwoorden zelf staan er niet in
                        case "laag": if (d.Length != 4) throw new FormatException("onleesbare laag"); s.Lagen.Add(new Laag { Soort = Getal(d[0], 0, 2), PaginaKeuze = Getal(d[1], 0, 9), Bereik = U(d[2]), Bestand = d[3] }); break;
                        case "omslag": if (d.Length != 2) throw new FormatException("onleesbare omslag"); s.Omslagen.Add(new Omslag { Functie = Getal(d[0], 0, 1), Bestand = d[1] }); break;
                        // OptiesApart options are dropped even when the file contains them, so a
                        // package cannot set passwords or this computer's SetId, Gewijzigd or
                        // Beheerd options.
                        case "optie": if (d.Length == 2 && !Apart(U(d[0]))) s.Opties[U(d[0])] = U(d[1]); break;
                        case "teken": if (d.Length == 2) s.Ondertekenen[U(d[0])] = U(d[1]); break;
                        case "mail": s.Mail = w; break;
                        case "mailrtf": s.MailRtf = w; break;
                    }
                }
                // Only files that a set refers to are read; entries listed in the manifest but
                // never used stay unread and are not added to Bestanden. Distinct ignores case, so
                // a shared file is read and counted once.
                long gelezen = 0;
                foreach (string sl in pk.Sets.SelectMany(x => x.Lagen.Select(l => l.Bestand)
                    .Concat(x.Omslagen.Select(o => o.Bestand)).Concat(new[] { x.Mail, x.MailRtf }))
                    .Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // Each reference must have the key form and appear on a bestand line, and the
                    // entry must exist in the archive. Its size is capped by extension, the
                    // running total by MAX_TOTAAL, and its full SHA-256 must match the declared
                    // one.
                    if (!_sleutel.IsMatch(sl) || !ver.ContainsKey(sl)) throw new FormatException("het setbestand verwijst naar een bestand dat er niet in staat");
                    ZipArchiveEntry be = zip.GetEntry("bestanden/" + sl);
                    if (be == null) throw new FormatException("het setbestand is niet compleet (" + om[sl] + ")");
                    long grens = sl.EndsWith(".pdf") ? MAX_BESTAND : MAX_MAIL;
                    byte[] data = LeesBegrensd(be, grens);
                    gelezen += data.Length;
                    if (gelezen > MAX_TOTAAL) throw new FormatException("het setbestand is te groot");
                    if (Sha(data) != ver[sl]) throw new FormatException("het setbestand is beschadigd (" + om[sl] + ")");
                    // PDFs must also pass BriefpapierBron.LijktCompletePdf, after the hash check
                    // has already passed.
                    if (sl.EndsWith(".pdf") && !BriefpapierBron.LijktCompletePdf(data))
                        throw new FormatException("geen geldige PDF in het setbestand (" + om[sl] + ")");
                    pk.Bestanden[sl] = new Bestand { Sleutel = sl, Naam = om[sl], Sha = ver[sl], Data = data,
                        Hash = sl.EndsWith(".pdf") ? BriefpapierBron.InhoudsHash(data) : ver[sl] };
                }
                foreach (Set x in pk.Sets)
                {
                    if (x.Naam.Length == 0) throw new FormatException("een set in het bestand heeft geen naam");
                    // A set without an id gets one derived from its lowercased name: MD5 of
                    // "fabset:" + name gives 16 bytes, which become a Guid. Opening the same file
                    // again gives the same id, so later runs of Voorstellen and VolgBedrijfsmap
                    // match it with the set written earlier.
                    if (x.SetId.Length == 0)
                    {
                        using (var m = MD5.Create()) x.SetId = new Guid(m.ComputeHash(Encoding.UTF8.GetBytes("fabset:" + x.Naam.ToLowerInvariant()))).ToString("D");
                    }
                    // van wat er uit het bestand is gekomen, voordat er iets mee wordt gedaan
                    x.Afdruk = Afdruk(x, sl => pk.Bestanden[sl].Hash);
                }
                // Checked only at the end, so an archive without sets is still read through before
                // it is rejected.
                if (pk.Sets.Count == 0) throw new FormatException("er staat geen set in het bestand");
                return pk;
            }
        }

        private static int Getal(string s, int min, int max)
        {
            // Only an invariant-culture integer in [min, max] is accepted. Example: "3" for a
            // layer's Soort, which has range 0 to 2, throws.
            if (!(int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= min && n <= max)) throw new FormatException("ongeldige waarde in het setbestand");
            return n;
        }

        private static byte[] LeesBegrensd(ZipArchiveEntry e, long grens)
        {
            // The declared length can differ from what the stream actually yields, so the loop
            // counts real bytes as well. Example: with grens 4194304 and full 81920-byte reads, 51
            // reads reach 4177920 and the 52nd would make 4259840, so it throws before writing.
            if (e.Length > grens) throw new FormatException("een bestand in het setbestand is te groot"); // het bestand zegt het zelf
            using (Stream s = e.Open())
            using (var ms = new MemoryStream())
            {
                byte[] b = new byte[81920];
                int n;
                while ((n = s.Read(b, 0, b.Length)) > 0)
                {
                    if (ms.Length + n > grens) throw new FormatException("een bestand in het setbestand is te groot");
                    ms.Write(b, 0, n);
                }
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------ toepassen

        public sealed class Voorstel
        {
            public Set Set;
            public Situatie Situatie;                    // wat er al is
            public Actie Actie;                          // wat erover staat te doen
            /// <summary>
            /// Only set in the ZelfdeSetAnders case: true when the package's Gewijzigd is not older
            /// than the local one.
            /// </summary>
            public bool Nieuwer;
            public readonly List<Actie> Mogelijk = new List<Actie>();
            public string LokaleNaam = "";
            public string LokaalGewijzigd = "";
        }

        /// <summary>
        /// Lists of set names per outcome. Hernoemd entries have the form "old -&gt; new", and
        /// Fouten entries have the form "name: message", whose prefix VolgBedrijfsmap matches
        /// against package set names.
        /// </summary>
        public sealed class Uitkomst
        {
            public readonly List<string> Toegevoegd = new List<string>();
            public readonly List<string> Bijgewerkt = new List<string>();
            public readonly List<string> Overgeslagen = new List<string>();
            public readonly List<string> WachtwoordNodig = new List<string>();
            public readonly List<string> OndertekenenUit = new List<string>();
            public readonly List<string> Hernoemd = new List<string>();
            public readonly List<string> Fouten = new List<string>();
            public readonly List<string> Geschreven = new List<string>();
        }

        /// <summary>
        /// Gathers the Uitkomst lists of every file handled by VolgBedrijfsmap, plus readable
        /// Meldingen lines about skipped files, duplicates and errors.
        /// </summary>
        public sealed class Volgresultaat
        {
            public readonly List<string> Nieuw = new List<string>();
            public readonly List<string> Bijgewerkt = new List<string>();
            public readonly List<string> Hernoemd = new List<string>();
            public readonly List<string> WachtwoordNodig = new List<string>();
            public readonly List<string> OndertekenenUit = new List<string>();
            public readonly List<string> Geschreven = new List<string>();
            public readonly List<string> Meldingen = new List<string>();
        }

        /// <summary>
        /// Bijwerken and Vervangen both remove the local set named LokaleNaam and write the package
        /// set in its place. BeideBehouden and Toevoegen write beside what exists, with a unique
        /// name, and with a new id when the package id is already in use here.
        /// </summary>
        public enum Actie { Toevoegen, Bijwerken, Vervangen, BeideBehouden, Overslaan }
        public enum Situatie { Nieuw, Gelijk, ZelfdeSetAnders, NaamBezet }
        /// <summary>
        /// A replaceable static delegate for the certificate check; Toepassen only calls it through
        /// this field. By default it looks in the certificate stores.
        /// </summary>
        public static Func<string, bool> CertificaatAanwezig = CertificaatInWinkel;

        /// <summary>Per set uit het pakket: hoe zij zich verhoudt tot wat hier staat, en wat er mee kan.</summary>
        public static List<Voorstel> Voorstellen(Plek p, Pakket pk)
        {
            // Sets are matched by SetId first and by name second. Each match recomputes the local
            // fingerprint, which reads the registry and hashes local files again.
            var lijst = new List<Voorstel>();
            foreach (Set s in pk.Sets)
            {
                var v = new Voorstel { Set = s };
                string lokaal = ZoekOpId(p, s.SetId);
                if (lokaal != null)
                {
                    v.LokaleNaam = lokaal;
                    v.LokaalGewijzigd = GewijzigdVan(p, lokaal);
                    // Equal fingerprints mean nothing to do. Matched by id, Bijwerken is still
                    // offered so the set can be rewritten, for example to mark it as managed.
                    if (LokaleAfdruk(p, lokaal) == s.Afdruk)
                    {
                        v.Situatie = Situatie.Gelijk;
                        v.Actie = Actie.Overslaan;
                        v.Mogelijk.Add(Actie.Overslaan);
                        v.Mogelijk.Add(Actie.Bijwerken);
                    }
                    else
                    {
                        v.Situatie = Situatie.ZelfdeSetAnders;
                        // Equal times count as newer. Example: when both Gewijzigd values are
                        // empty, both parse to DateTime.MinValue, the comparison is true and the
                        // default becomes Bijwerken.
                        v.Nieuwer = Tijd(s.Gewijzigd) >= Tijd(v.LokaalGewijzigd);
                        v.Actie = v.Nieuwer ? Actie.Bijwerken : Actie.Overslaan;
                        v.Mogelijk.AddRange(new[] { Actie.Bijwerken, Actie.BeideBehouden, Actie.Overslaan });
                    }
                }
                else if (SetBestaat(p, s.Naam))
                {
                    v.LokaleNaam = EchteNaam(p, s.Naam);
                    v.LokaalGewijzigd = GewijzigdVan(p, v.LokaleNaam);
                    if (LokaleAfdruk(p, v.LokaleNaam) == s.Afdruk)
                    {
                        v.Situatie = Situatie.Gelijk;
                        v.Actie = Actie.Overslaan;
                        v.Mogelijk.Add(Actie.Overslaan);
                    }
                    else
                    {
                        // Same name, different id and different content: the default keeps both,
                        // and Vervangen would overwrite the local set.
                        v.Situatie = Situatie.NaamBezet;
                        v.Actie = Actie.BeideBehouden;
                        v.Mogelijk.AddRange(new[] { Actie.BeideBehouden, Actie.Vervangen, Actie.Overslaan });
                    }
                }
                else
                {
                    v.Situatie = Situatie.Nieuw;
                    v.Actie = Actie.Toevoegen;
                    v.Mogelijk.AddRange(new[] { Actie.Toevoegen, Actie.Overslaan });
                }
                lijst.Add(v);
            }
            return lijst;
        }

        private static bool CertificaatInWinkel(string vingerafdruk)
        {
            // Spaces are removed from the thumbprint; an empty one is never present.
            string vp = (vingerafdruk ?? "").Replace(" ", "").Trim();
            if (vp.Length == 0) return false;
            foreach (var loc in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                try
                {
                    // The personal ("My") store of the current user is searched, then that of the
                    // machine. OpenExistingOnly does not create a missing store, and an error on
                    // one store only skips that store. With validOnly false, an expired
                    // certificate also counts.
                    var store = new X509Store(StoreName.My, loc);
                    store.Open(OpenFlags.OpenExistingOnly);
                    try { if (store.Certificates.Find(X509FindType.FindByThumbprint, vp, false).Count > 0) return true; }
                    finally { store.Close(); }
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>Voert de gekozen acties uit en schrijft de sets met hun bestanden hier weg.</summary>
        public static Uitkomst Toepassen(Plek p, Pakket pk, List<Voorstel> keuzes, bool beheerd)
        {
            // Proposals are handled in list order, each in its own try. A failure adds "name:
            // message" to Fouten and moves on, and whatever that set already wrote stays in place.
            var uitkomst = new Uitkomst();
            // Shared across all sets in this call, so a file key is written at most once and every
            // later use gets the same path.
            var geplaatst = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> bibliotheek = null;
            foreach (Voorstel v in keuzes)
            {
                Set s = v.Set;
                if (v.Actie == Actie.Overslaan) { uitkomst.Overgeslagen.Add(s.Naam); continue; }
                try
                {
                    // The library of local PDFs is built lazily, and only once, when at least one
                    // set is actually applied.
                    if (bibliotheek == null) bibliotheek = Bibliotheek(p);
                    // Files are placed while the copy is being built, which is before any registry
                    // change, so a file write error leaves that set's registry entries as they
                    // were.
                    Func<string, string> plaats = sl => Plaats(p, pk.Bestanden[sl], geplaatst, bibliotheek);
                    var nieuw = new Set { Naam = s.Naam, SetId = s.SetId, Gewijzigd = s.Gewijzigd, Voorgrond = s.Voorgrond, Wachtwoord = s.Wachtwoord };
                    foreach (Laag l in s.Lagen) nieuw.Lagen.Add(new Laag { Soort = l.Soort, PaginaKeuze = l.PaginaKeuze, Bereik = l.Bereik, Bestand = plaats(l.Bestand) });
                    foreach (Omslag o in s.Omslagen) nieuw.Omslagen.Add(new Omslag { Functie = o.Functie, Bestand = plaats(o.Bestand) });
                    foreach (var kv in s.Opties) nieuw.Opties[kv.Key] = kv.Value;
                    foreach (var kv in s.Ondertekenen) nieuw.Ondertekenen[kv.Key] = kv.Value;

                    string oud = null;
                    string id = s.SetId;
                    // Replacing targets the local set only if it still exists. For a set written
                    // beside what exists, a local set with the same id gets the package set a
                    // fresh GUID so that the two ids stay distinct.
                    if (v.Actie == Actie.Bijwerken || v.Actie == Actie.Vervangen)
                        oud = SetBestaat(p, v.LokaleNaam) ? EchteNaam(p, v.LokaleNaam) : null;
                    else if (ZoekOpId(p, id) != null)
                        id = Guid.NewGuid().ToString("D");

                    // wat van de oude set hier blijft: de wachtwoorden, het certificaat, de plaats in de lijst
                    var bewaard = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    string volgId = null;
                    string oudeVingerafdruk = "";
                    bool wasStandaard = false;
                    if (oud != null)
                    {
                        // The password values are read straight from the registry, because LeesSet
                        // never passes them on. The old set is removed completely only after all
                        // of this has been saved.
                        foreach (string optie in new[] { "PDFPassword", "RestrictPassword" })
                        {
                            string w = Lees(p, "Overlay_DB\\Set_Opt\\" + oud, optie, "");
                            if (w.Length > 0) bewaard[optie] = w;
                        }
                        oudeVingerafdruk = Lees(p, "Set_Sign\\" + VeiligeNaam(oud), "Thumbprint", "");
                        volgId = Lees(p, "Overlay_DB\\Setnames", oud, null);
                        wasStandaard = oud.Equals(Lees(p, "Overlay_DB", "Standaard_set", ""), StringComparison.OrdinalIgnoreCase);
                        VerwijderSet(p, oud);
                    }

                    string naam = s.Naam;
                    // When the name is still taken, in managed mode the local set is moved aside
                    // as "<name>-eigen" (made unique) and the package set takes the name.
                    // Otherwise a replaced set keeps its local name, and a new one gets a free
                    // name such as "Brief-2".
                    if (v.Actie == Actie.BeideBehouden || v.Actie == Actie.Toevoegen || SetBestaat(p, naam))
                    {
                        if (beheerd && SetBestaat(p, naam))
                        {
                            string opzij = UniekeNaam(p, naam + "-eigen");
                            Hernoem(p, EchteNaam(p, naam), opzij);
                            uitkomst.Hernoemd.Add(naam + " -> " + opzij);
                        }
                        else if (SetBestaat(p, naam)) naam = oud ?? UniekeNaam(p, naam);
                    }

                    // The package's bookkeeping options were dropped on opening, so here they are
                    // set for this computer. Gewijzigd keeps the package time, or the current time
                    // if the package has none.
                    nieuw.Opties["SetId"] = id;
                    nieuw.Opties["Gewijzigd"] = s.Gewijzigd.Length > 0 ? s.Gewijzigd : Nu();
                    if (beheerd) nieuw.Opties["Beheerd"] = "1";
                    foreach (var kv in bewaard) nieuw.Opties[kv.Key] = kv.Value;
                    // Example: a marker "open" without a PDFPassword option gives "open"; the set
                    // is stored with WachtwoordOntbreekt and reported in WachtwoordNodig.
                    string ontbreekt = OntbrekendeWachtwoorden(nieuw);
                    if (ontbreekt.Length > 0)
                    {
                        nieuw.Opties["WachtwoordOntbreekt"] = ontbreekt;
                        uitkomst.WachtwoordNodig.Add(naam);
                    }
                    if (nieuw.Ondertekenen.Count > 0)
                    {
                        nieuw.Ondertekenen.TryGetValue("Thumbprint", out string meegekomen);
                        // The package thumbprint wins if that certificate exists here, then the
                        // old local one, and otherwise it is emptied. Without a certificate,
                        // signing that was "1" is switched off and the set is reported.
                        string vingerafdruk = CertificaatAanwezig(meegekomen) ? meegekomen : CertificaatAanwezig(oudeVingerafdruk) ? oudeVingerafdruk : "";
                        nieuw.Ondertekenen["Thumbprint"] = vingerafdruk;
                        if (vingerafdruk.Length == 0 && nieuw.Ondertekenen.TryGetValue("Enabled", out string aan) && aan == "1")
                        {
                            nieuw.Ondertekenen["Enabled"] = "0";
                            uitkomst.OndertekenenUit.Add(naam);
                        }
                    }
                    string mail = s.Mail.Length > 0 ? s.Mail : null;
                    string mailRtf = s.MailRtf.Length > 0 ? s.MailRtf : null;
                    // The registry is written first, then the mail files. A package set without
                    // mail deletes any old Email_user_ files under that name.
                    SchrijfSet(p, nieuw, naam, volgId);
                    SchrijfMail(p, naam, mail == null ? null : pk.Bestanden[mail].Data, mailRtf == null ? null : pk.Bestanden[mailRtf].Data);
                    // If the replaced set was the standard set and the package set ended up under
                    // a different name, the standard pointer moves with it.
                    if (wasStandaard && !naam.Equals(oud, StringComparison.OrdinalIgnoreCase)) Zet(p, "Overlay_DB", "Standaard_set", naam);
                    uitkomst.Geschreven.Add(naam);
                    if (oud != null) uitkomst.Bijgewerkt.Add(naam);
                    else uitkomst.Toegevoegd.Add(naam);
                }
                catch (Exception ex)
                {
                    uitkomst.Fouten.Add(s.Naam + ": " + ex.Message);
                }
            }
            return uitkomst;
        }

        private static string OntbrekendeWachtwoorden(Set s)
        {
            var lijst = new List<string>();
            string w;
            // A password counts as present only when its option exists and FB.pswd_FromCrypt of
            // the value is non-empty. The result joins the missing ones with commas, for example
            // "open,beperkingen".
            if (s.Wachtwoord.Contains("open") && (!s.Opties.TryGetValue("PDFPassword", out w) || FB.pswd_FromCrypt(w).Length == 0)) lijst.Add("open");
            if (s.Wachtwoord.Contains("beperkingen") && (!s.Opties.TryGetValue("RestrictPassword", out w) || FB.pswd_FromCrypt(w).Length == 0)) lijst.Add("beperkingen");
            return string.Join(",", lijst);
        }

        /// <summary>De PDF's die hier al staan, op inhoudshash.</summary>
        private static Dictionary<string, string> Bibliotheek(Plek p)
        {
            // Maps InhoudsHash to path for the PDFs directly in Map, not in subfolders. Files are
            // sorted by name, so among duplicates the alphabetically first one wins, and
            // unreadable files are skipped.
            var bib = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(p.Map))
                {
                    foreach (string pad in Directory.GetFiles(p.Map, "*.pdf").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            string h = BriefpapierBron.InhoudsHash(File.ReadAllBytes(pad));
                            if (!bib.ContainsKey(h)) bib[h] = pad;
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return bib;
        }

        private static string Plaats(Plek p, Bestand b, Dictionary<string, string> geplaatst, Dictionary<string, string> bibliotheek)
        {
            // A key already placed in this call returns the same path without writing anything.
            if (geplaatst.TryGetValue(b.Sleutel, out string pad)) return pad;
            Directory.CreateDirectory(p.Map);
            string doel = null;
            // A PDF whose content hash matches an existing local file reuses that file instead of
            // adding a copy.
            if (IsPdf(b.Sleutel) && bibliotheek.TryGetValue(b.Hash, out pad) && File.Exists(pad)) doel = pad;
            if (doel == null)
            {
                // The file name comes from the original name: invalid characters become '_',
                // leading dots are removed, an empty stem becomes "briefpapier", and the stem is
                // capped at 80 characters. Example: if "Brief.pdf" exists, the result is "Brief
                // (2).pdf", then "Brief (3).pdf".
                string stam = Path.GetFileNameWithoutExtension(b.Naam ?? "");
                foreach (char c in Path.GetInvalidFileNameChars()) stam = stam.Replace(c, '_');
                stam = stam.Trim().TrimStart('.');
                if (stam.Length == 0) stam = "briefpapier";
                if (stam.Length > 80) stam = stam.Substring(0, 80);
                doel = Path.Combine(p.Map, stam + ".pdf");
                for (int n = 2; File.Exists(doel); n++) doel = Path.Combine(p.Map, stam + " (" + n + ").pdf");
                File.WriteAllBytes(doel, b.Data);
                // The new file joins the library, so later sets in the same call can reuse it by
                // content.
                if (IsPdf(b.Sleutel)) bibliotheek[b.Hash] = doel;
            }
            geplaatst[b.Sleutel] = doel;
            return doel;
        }

        private static void SchrijfMail(Plek p, string naam, byte[] txt, byte[] rtf)
        {
            string txtPad = Path.Combine(p.Map, "Email_user_" + naam + ".txt");
            string rtfPad = Path.Combine(p.Map, "Email_user_" + naam + ".rtf");
            // null means "no mail": the old file is deleted so that a text from an earlier version
            // does not survive under this set name.
            if (txt != null) File.WriteAllBytes(txtPad, txt);
            else if (File.Exists(txtPad)) File.Delete(txtPad);
            if (rtf != null) File.WriteAllBytes(rtfPad, rtf);
            else if (File.Exists(rtfPad)) File.Delete(rtfPad);
        }

        public static string UniekeNaam(Plek p, string wens)
        {
            // An empty name becomes "Set". Example: when "Brief" and "Brief-2" both exist, the
            // result is "Brief-3".
            string basis = VeiligeNaam(wens);
            if (basis.Length == 0) basis = "Set";
            string naam = basis;
            for (int n = 2; SetBestaat(p, naam); n++) naam = basis + "-" + n;
            return naam;
        }

        private static string VolgendeId(Plek p)
        {
            // Takes the highest numeric sequence id plus one, as at least three digits: "007"
            // gives "008", and past 999 the result gets four digits. Ids that are not numbers are
            // ignored.
            int hoogste = 0;
            foreach (string naam in Waardenamen(p, "Overlay_DB\\Setnames"))
            {
                if (int.TryParse(Lees(p, "Overlay_DB\\Setnames", naam, "0"), out int n) && n > hoogste) hoogste = n;
            }
            return (hoogste + 1).ToString("D3");
        }

        private static void SchrijfSet(Plek p, Set s, string naam, string volgId)
        {
            string voorgrond = s.Voorgrond == 0 ? "0" : "1";
            // The set's layer list and cover links are cleared first, so rewriting leaves no stale
            // entries. The Ovl_Def and Add_pages definitions themselves are not removed here.
            WegBoom(p, "Overlay_DB\\Set_Def\\" + naam);
            foreach (string k in Waardenamen(p, "Overlay_DB\\Add_pages_connect"))
                if (k.Split(new[] { ';' }, 2)[0].Equals(naam, StringComparison.OrdinalIgnoreCase)) WegWaarde(p, "Overlay_DB\\Add_pages_connect", k);
            Zet(p, "Overlay_DB\\Setnames", naam, volgId ?? VolgendeId(p));
            Zet(p, "Overlay_DB\\Set_Def", naam, voorgrond);

            int nr = 0;
            foreach (Laag l in s.Lagen)
            {
                nr++;
                string basis = VeiligeNaam(naam + " laag " + nr);
                string laagNaam = basis;
                // Layer keys get new names such as "A-laag-1", with "-2" appended when that key
                // already exists, so a layer of another set is never overwritten.
                for (int i = 2; SleutelBestaat(p, "Overlay_DB\\Ovl_Def\\" + laagNaam); i++) laagNaam = basis + "-" + i;
                string sub = "Overlay_DB\\Ovl_Def\\" + laagNaam;
                Zet(p, sub, "Name", laagNaam);
                Zet(p, sub, "Opt1", l.Soort.ToString(CultureInfo.InvariantCulture));
                Zet(p, sub, "Opt2", l.PaginaKeuze.ToString(CultureInfo.InvariantCulture));
                Zet(p, sub, "PageRange", l.Bereik ?? "");
                Zet(p, sub, "File", l.Bestand ?? "");
                // The value under Set_Def\<set> is the 1-based position of the layer within the
                // set.
                Zet(p, "Overlay_DB\\Set_Def\\" + naam, laagNaam, nr.ToString(CultureInfo.InvariantCulture));
                Zet(p, "Overlay_DB\\Ovl_Files", l.Bestand ?? "", "0");
            }

            // Cover names must be unique across all existing Add_pages entries. Front and back
            // covers are counted separately: two front covers and one back cover give
            // "A-voorblad-1", "A-voorblad-2" and "A-achterblad-1".
            var omNamen = new HashSet<string>(Waardenamen(p, "Overlay_DB\\Add_pages").Select(d => d.Split(';')[0]), StringComparer.OrdinalIgnoreCase);
            int voor = 0, achter = 0;
            foreach (Omslag o in s.Omslagen)
            {
                int volg = o.Functie != 0 ? ++achter : ++voor;
                string basis = VeiligeNaam(naam + (o.Functie == 0 ? " voorblad " : " achterblad ") + volg);
                string omNaam = basis;
                for (int i = 2; omNamen.Contains(omNaam); i++) omNaam = basis + "-" + i;
                omNamen.Add(omNaam);
                Zet(p, "Overlay_DB\\Add_pages", omNaam + ";" + o.Functie + ";" + o.Bestand, "0");
                Zet(p, "Overlay_DB\\Add_pages_connect", naam + ";" + omNaam, "0");
            }

            // FrontBack is written after the options, so it always matches Voorgrond. Signing
            // settings are only written when there are any.
            foreach (var kv in s.Opties) Zet(p, "Overlay_DB\\Set_Opt\\" + naam, kv.Key, kv.Value);
            Zet(p, "Overlay_DB\\Set_Opt\\" + naam, "FrontBack", voorgrond);
            if (s.Ondertekenen.Count > 0)
            {
                foreach (var kv in s.Ondertekenen) Zet(p, "Set_Sign\\" + VeiligeNaam(naam), kv.Key, kv.Value);
            }
        }

        private static void VerwijderSet(Plek p, string naam)
        {
            // The layer list is read before its key is deleted, so that LaagInGebruik, asked
            // afterwards, only finds other sets; a layer that another set still lists is kept.
            List<string> lagen = Waardenamen(p, "Overlay_DB\\Set_Def\\" + naam).ToList();
            WegBoom(p, "Overlay_DB\\Set_Def\\" + naam);
            foreach (string laag in lagen)
                if (!LaagInGebruik(p, laag)) WegBoom(p, "Overlay_DB\\Ovl_Def\\" + laag);

            var omslagen = new List<string>();
            foreach (string k in Waardenamen(p, "Overlay_DB\\Add_pages_connect"))
            {
                string[] d = k.Split(new[] { ';' }, 2);
                if (d.Length == 2 && d[0].Equals(naam, StringComparison.OrdinalIgnoreCase))
                {
                    omslagen.Add(d[1]);
                    WegWaarde(p, "Overlay_DB\\Add_pages_connect", k);
                }
            }
            // A cover is removed only when no remaining link to any set still names it.
            foreach (string omslag in omslagen)
            {
                bool nogGebruikt = Waardenamen(p, "Overlay_DB\\Add_pages_connect").Any(c =>
                {
                    string[] d = c.Split(new[] { ';' }, 2);
                    return d.Length == 2 && d[1].Equals(omslag, StringComparison.OrdinalIgnoreCase);
                });
                if (nogGebruikt) continue;
                foreach (string k in Waardenamen(p, "Overlay_DB\\Add_pages"))
                    if (k.Split(new[] { ';' }, 3)[0].Equals(omslag, StringComparison.OrdinalIgnoreCase)) WegWaarde(p, "Overlay_DB\\Add_pages", k);
            }

            // Then come the name, the Set_Def value, the options, the signing settings and the
            // mail files. Errors on the mail files are ignored.
            WegWaarde(p, "Overlay_DB\\Setnames", naam);
            WegWaarde(p, "Overlay_DB\\Set_Def", naam);
            WegBoom(p, "Overlay_DB\\Set_Opt\\" + naam);
            WegBoom(p, "Set_Sign\\" + VeiligeNaam(naam));
            foreach (string ext in new[] { ".txt", ".rtf" })
            {
                try
                {
                    string pad = Path.Combine(p.Map, "Email_user_" + naam + ext);
                    if (File.Exists(pad)) File.Delete(pad);
                }
                catch (Exception) { }
            }
        }

        private static bool LaagInGebruik(Plek p, string ovl)
        {
            try
            {
                // Scans every set's layer list for a value with this layer name. A read error
                // counts as not in use.
                using (var k = Registry.CurrentUser.OpenSubKey(p.Tak + "\\Overlay_DB\\Set_Def"))
                {
                    if (k != null)
                    {
                        foreach (string setNaam in k.GetSubKeyNames())
                        {
                            using (var sk = k.OpenSubKey(setNaam))
                            {
                                if (sk != null && sk.GetValue(ovl) != null) return true;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        private static void Hernoem(Plek p, string oud, string nieuw)
        {
            // A raw read, so passwords and bookkeeping options move along. The sequence id is kept
            // so the set stays in its place in the list.
            Set s = LeesSet(p, oud, true);
            if (s == null) return;
            string volgId = Lees(p, "Overlay_DB\\Setnames", oud, null);
            // The mail bytes are read before VerwijderSet deletes those files, and written again
            // under the new name.
            byte[] txt = s.Mail.Length > 0 ? File.ReadAllBytes(s.Mail) : null;
            byte[] rtf = s.MailRtf.Length > 0 ? File.ReadAllBytes(s.MailRtf) : null;
            VerwijderSet(p, oud);
            SchrijfSet(p, s, nieuw, volgId);
            SchrijfMail(p, nieuw, txt, rtf);
        }

        /// <summary>Tijdelijke bestanden, verborgen bestanden, andere extensies en conflictkopieën van een synchronisatiedienst tellen niet mee.</summary>
        public static bool TeNegeren(string bestand)
        {
            // Example: "~Sets.fabset", ".Sets.fabset" and "Sets (pc conflict).fabset" are skipped,
            // while "Sets (conflictvrij).fabset" counts, because \b needs a word boundary after
            // "conflict".
            string naam = Path.GetFileName(bestand ?? "");
            if (naam.Length == 0 || naam.StartsWith("~") || naam.StartsWith(".")) return true;
            if (!naam.EndsWith(Extensie, StringComparison.OrdinalIgnoreCase)) return true;
            return Regex.IsMatch(naam, "\\((?:[^)]*\\s)?(conflicted copy|conflict)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>Neemt de sets over uit de setbestanden in een bedrijfsmap; per set telt het nieuwste bestand.</summary>
        public static Volgresultaat VolgBedrijfsmap(Plek p, string map)
        {
            var resultaat = new Volgresultaat();
            // A missing folder gives an empty result without any message. Only the top folder is
            // read, in sorted name order.
            if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) return resultaat;
            string[] bestanden;
            try
            {
                bestanden = Directory.GetFiles(map, "*.fabset", SearchOption.TopDirectoryOnly)
                    .Where(f => !TeNegeren(f)).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch (Exception ex)
            {
                resultaat.Meldingen.Add("bedrijfsmap niet te lezen: " + ex.Message);
                return resultaat;
            }

            var pakketten = new List<KeyValuePair<string, Pakket>>();
            var tijden = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            var bronnen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // First pass: every file is opened, and unreadable ones are reported and skipped. For
            // each SetId, the file with the latest last write time wins. On equal times the
            // earlier file in sorted order keeps it, because only a strictly newer time replaces
            // it.
            foreach (string pad in bestanden)
            {
                Pakket pk;
                try { pk = Open(pad); }
                catch (Exception ex)
                {
                    resultaat.Meldingen.Add("setbestand overgeslagen: " + Path.GetFileName(pad) + " (" + ex.Message + ")");
                    continue;
                }
                DateTime tijd;
                try { tijd = File.GetLastWriteTimeUtc(pad); }
                catch (Exception) { tijd = DateTime.MinValue; }
                foreach (Set s in pk.Sets)
                {
                    if (tijden.TryGetValue(s.SetId, out DateTime eerder) && eerder >= tijd)
                    {
                        resultaat.Meldingen.Add("set " + s.Naam + " staat ook in " + bronnen[s.SetId] + "; " + Path.GetFileName(pad) + " is ouder en telt niet");
                    }
                    else
                    {
                        if (bronnen.ContainsKey(s.SetId)) resultaat.Meldingen.Add("set " + s.Naam + " staat ook in " + bronnen[s.SetId] + "; " + Path.GetFileName(pad) + " is nieuwer en telt");
                        tijden[s.SetId] = tijd;
                        bronnen[s.SetId] = Path.GetFileName(pad);
                    }
                }
                pakketten.Add(new KeyValuePair<string, Pakket>(pad, pk));
            }

            // Second pass: each set is handled only in the file that won it.
            foreach (var kv in pakketten)
            {
                string pad = kv.Key;
                Pakket pk = kv.Value;
                var keuzes = new List<Voorstel>();
                foreach (Set s in pk.Sets)
                {
                    if (!bronnen[s.SetId].Equals(Path.GetFileName(pad), StringComparison.OrdinalIgnoreCase)) continue;
                    string genomen = Lees(p, Genomen, s.SetId, "");
                    string lokaal = ZoekOpId(p, s.SetId);
                    // This compares with the recorded fingerprint, not the local one, so local
                    // edits to a managed set stay until the package itself changes.
                    if (lokaal != null && genomen == s.Afdruk) continue;
                    // A set that already matches the package but was never recorded is adopted
                    // without writing: the fingerprint is recorded and the set is marked Beheerd.
                    if (lokaal != null && genomen.Length == 0 && LokaleAfdruk(p, lokaal) == s.Afdruk)
                    {
                        Zet(p, Genomen, s.SetId, s.Afdruk);
                        Zet(p, "Overlay_DB\\Set_Opt\\" + lokaal, "Beheerd", "1");
                    }
                    else
                    {
                        keuzes.Add(new Voorstel { Set = s, LokaleNaam = lokaal ?? "", Actie = lokaal == null ? Actie.Toevoegen : Actie.Bijwerken });
                    }
                }
                if (keuzes.Count == 0) continue;

                // Managed mode, so a local set that holds the name is moved aside rather than
                // overwritten.
                Uitkomst u = Toepassen(p, pk, keuzes, true);
                foreach (Voorstel v in keuzes)
                {
                    // The fingerprint is recorded only for sets without an error, matched on the
                    // "name: " prefix in Fouten, so a failed set is tried again on the next run.
                    if (!u.Fouten.Any(x => x.StartsWith(v.Set.Naam + ": "))) Zet(p, Genomen, v.Set.SetId, v.Set.Afdruk);
                }
                resultaat.Nieuw.AddRange(u.Toegevoegd);
                resultaat.Bijgewerkt.AddRange(u.Bijgewerkt);
                resultaat.Hernoemd.AddRange(u.Hernoemd);
                resultaat.WachtwoordNodig.AddRange(u.WachtwoordNodig);
                resultaat.OndertekenenUit.AddRange(u.OndertekenenUit);
                resultaat.Geschreven.AddRange(u.Geschreven);
                foreach (string n in u.Toegevoegd) resultaat.Meldingen.Add("set nieuw uit de bedrijfsmap: " + n + " <- " + Path.GetFileName(pad));
                foreach (string n in u.Bijgewerkt) resultaat.Meldingen.Add("set bijgewerkt uit de bedrijfsmap: " + n + " <- " + Path.GetFileName(pad));
                foreach (string n in u.Hernoemd) resultaat.Meldingen.Add("eigen set opzij gezet: " + n);
                foreach (string n in u.Fouten) resultaat.Meldingen.Add("set niet overgenomen: " + n);
            }
            return resultaat;
        }
    }
}
