/*
 * Sends a once-a-day licence-expiry notice and a once-a-day usage report as URL-encoded form posts
 * through Aanbod.Post, and stores per-set signing settings, per-set PDF protection settings and an
 * encrypted licence key for the current user. Both reporters check several settings first, build
 * the request body, and write today's date only after the post succeeds, so a failed send is tried
 * again on a later call. Signing and protection settings are kept in registry subkeys below the
 * path FB.IniFile(null) returns, one subkey per set. Protection falls back to the older suite-wide
 * PDF_security values when a set has none of its own. WindowsVersie supplies the OS text for the
 * usage report, and Licentiekluis keeps the key in both the registry and a file so that either one
 * can serve a read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ObneVio
{
    // ==========================================================
    //  VERVALMELDING — meldt één keer per dag een naderend of
    //  verstreken verval van de licentie aan de server.
    // ==========================================================
    public static class Vervalmelding
    {
        /// <summary>
        /// Reporting window in days: a notice is allowed from 45 days before expiry until NALOOP
        /// (30) days after it.
        /// </summary>
        private const int VENSTER = 45;
        private const int NALOOP = 30;
        private const string SEC = "LicProc";

        /// <summary>
        /// A chain of guards, each of which can end the call quietly; any exception is swallowed,
        /// so callers never see a failure.
        /// </summary>
        public static void Meld()
        {
            try
            {
                // The value "1" is written further down when the server answers "melden":false,
                // which switches notices off for good.
                if (FB.linivar(SEC, "Vervalmeld_Uit", "0") == "1") return;
                string url = Eindpunt();
                if (url == "") return;
                string soort = FB.Linivar_hash(SEC, "License_Type", "0", "License_type");
                if (soort == "0") return;                 // nooit gekeurd
                int dgn = Vervaldatum.DagenOver();
                // An int.MaxValue result from DagenOver ends the call before the window test.
                if (dgn == int.MaxValue) return;
                // Worked values: dgn = 50 or dgn = -31 returns here, while dgn = 45, 0 or -30 goes
                // on.
                if (dgn > VENSTER || dgn < -NALOOP) return;
                string eind = FB.Linivar_hash(SEC, "license_valid_until", "", "Licensevaliduntil");
                if (eind == "") return;
                // één keer per dag per vervaldatum
                if (FB.linivar(SEC, "Vervalmeld_Datum", "") == DateTime.Now.ToString("yyyy-MM-dd")
                    && FB.linivar(SEC, "Vervalmeld_Voor", "") == eind)
                    return;
                string antw;
                // When Verstuur fails, the call returns before the date is written, so the next
                // call, even on the same day, tries again.
                if (!Verstuur(url, eind, soort, dgn, out antw)) return;
                FB.winivar(SEC, "Vervalmeld_Datum", DateTime.Now.ToString("yyyy-MM-dd"));
                // The expiry is stored together with the date, so a licence that gets a new end
                // date is reported again on the same day. Spaces are removed from the answer
                // before the case-insensitive search, so "melden" : false also matches.
                FB.winivar(SEC, "Vervalmeld_Voor", eind);
                // "melden":false — de server wil geen verdere meldingen
                if (antw != null && antw.Replace(" ", "").IndexOf(
                        "\"melden\":false", StringComparison.OrdinalIgnoreCase) >= 0)
                    FB.winivar(SEC, "Vervalmeld_Uit", "1");
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Runs Meld on a thread-pool thread so the caller is not held up by the HTTP post; a
        /// failure to queue is ignored.
        /// </summary>
        public static void MeldStil()
        {
            try { ThreadPool.QueueUserWorkItem(delegate(object o) { Meld(); }); }
            catch (Exception) {}
        }

        /// <summary>
        /// Returns "" to switch notices off unless the VERVAL_URL value is non-empty, is not "*"
        /// and begins with "http".
        /// </summary>
        private static string Eindpunt()
        {
            try
            {
                string u = FB.trkw("VERVAL_URL");
                return (!string.IsNullOrEmpty(u) && u != "*" && u.StartsWith("http"))
                    ? u : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Builds the form body; every free-text value is passed through Uri.EscapeDataString. The
        /// result is whatever Aanbod.Post returns, or false on any exception.
        /// </summary>
        private static bool Verstuur(string url, string eind, string soort,
                                     int dagen, out string antwoord)
        {
            antwoord = null;
            try
            {
                string lic = FB.Linivar_hash(SEC, "LicenseID", "", "LicID");
                string em = FB.Linivar_hash(SEC, "LicEmailadr", "", "license_email");
                StringBuilder gg = new StringBuilder();
                gg.Append("install=" + Uri.EscapeDataString(Aanbod.InstallId()));
                gg.Append("&licentie=" + Uri.EscapeDataString(lic));
                gg.Append("&einddatum=" + Uri.EscapeDataString(eind));
                // Formatted with the invariant culture, so a licence five days past expiry sends
                // "&dagen=-5".
                gg.Append("&dagen=" + dagen.ToString(CultureInfo.InvariantCulture));
                gg.Append("&soort=" + Uri.EscapeDataString(soort));
                // A fixed word chosen from FB.license_feature8, so it needs no escaping.
                gg.Append("&editie=" + (FB.license_feature8 ? "sendready" : "creator"));
                gg.Append("&taal=" + Uri.EscapeDataString(FB.linivar("Opties", "Country", "001")));
                gg.Append("&versie=" + Uri.EscapeDataString(FB.linivar("Version", "Current", "")));
                // The email field is left out entirely when no address is stored.
                if (em != "") gg.Append("&email=" + Uri.EscapeDataString(em));
                return Aanbod.Post(url, gg.ToString(), out antwoord);
            }
            catch (Exception) { return false; }
        }
    }

    // ==========================================================
    //  SET-ONDERTEKENING — per set in het register,
    //  onder Set_Sign\<set>.
    // ==========================================================
    public static class SetOndertekening
    {
        private const string Tak = "Set_Sign";
        /// <summary>
        /// Cached licence flag; null means it has not been read yet. MagOndertekenen fills it, and
        /// HerlaadLicentie resets it.
        /// </summary>
        private static bool? _feature8;

        /// <summary>
        /// Every set name goes through VeiligeNaam, so reads, writes and deletes of one set all
        /// land on the same subkey.
        /// </summary>
        private static string Sleutel(string set)
        {
            return FB.IniFile(null) + "\\" + Tak + "\\" + VeiligeNaam(set);
        }

        // een sleutelvriendelijke naam — puntkomma's en spaties worden streepjes
        public static string VeiligeNaam(string s)
        {
            if (s == null) return "";
            // Trims first, then turns each semicolon, space and non-breaking space into a dash. "
            // a b;c " becomes "a-b-c", and "a b" and "a;b" share one subkey.
            return s.Trim().Replace(';', '-').Replace(' ', '-').Replace('\u00A0', '-');
        }

        /// <summary>
        /// A missing key, a value that is not a string, or any exception all give terugval.
        /// </summary>
        private static string Lees(string set, string naam, string terugval)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Sleutel(set)))
                {
                    if (k == null) return terugval;
                    string w = k.GetValue(naam) as string;
                    return w ?? terugval;
                }
            }
            catch (Exception) { return terugval; }
        }

        /// <summary>
        /// Needs all three: a non-empty set name, the licence flag from MagOndertekenen, and an
        /// Enabled value of exactly "1".
        /// </summary>
        public static bool Aan(string set)
        {
            if (string.IsNullOrEmpty(set)) return false;
            if (!MagOndertekenen()) return false;
            return Lees(set, "Enabled", "0") == "1";
        }

        /// <summary>
        /// Reads the stored flag without the licence check, so copying and the office-certificate
        /// search see the real stored state.
        /// </summary>
        public static bool AanRuw(string set)
        {
            return Lees(set, "Enabled", "0") == "1";
        }

        public static string Vingerafdruk(string set)
        {
            return Lees(set, "Thumbprint", "");
        }

        public static string Reden(string set)
        {
            return Lees(set, "Reason", "");
        }

        public static string Plaats(string set)
        {
            return Lees(set, "Location", "");
        }

        /// <summary>
        /// CreateSubKey opens or creates the key, and all four values are written each time; null
        /// strings are stored as "".
        /// </summary>
        public static void Bewaar(string set, bool aan, string vingerafdruk,
                                    string reden, string plaats)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Sleutel(set)))
                {
                    if (k == null) return;
                    k.SetValue("Enabled",     aan ? "1" : "0");
                    k.SetValue("Thumbprint",  vingerafdruk ?? "");
                    k.SetValue("Reason",      reden ?? "");
                    k.SetValue("Location",    plaats ?? "");
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Uses AanRuw so an enabled flag is copied as it is, even when the licence does not allow
        /// signing.
        /// </summary>
        public static void Kopieer(string vanSet, string naarSet)
        {
            Bewaar(naarSet, AanRuw(vanSet), Vingerafdruk(vanSet), Reden(vanSet), Plaats(vanSet));
        }

        /// <summary>
        /// Opens the Set_Sign branch with write access; DeleteSubKeyTree with false does not throw
        /// when the set has no subkey.
        /// </summary>
        public static void Verwijder(string set)
        {
            try
            {
                using (RegistryKey tak = Registry.CurrentUser.OpenSubKey(
                        FB.IniFile(null) + "\\" + Tak, true))
                {
                    if (tak != null) tak.DeleteSubKeyTree(VeiligeNaam(set), false);
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// On the first call it loads the licence info and caches feature8. If that throws, false
        /// is cached and stays until HerlaadLicentie clears it.
        /// </summary>
        public static bool MagOndertekenen()
        {
            if (_feature8 == null)
            {
                try
                {
                    FB.Get_license_info();
                    _feature8 = FB.license_feature8;
                }
                catch (Exception) { _feature8 = false; }
            }
            return _feature8.Value;
        }

        /// <summary>
        /// Clears the cache before reloading, so the next MagOndertekenen reads the flag again
        /// instead of using the old value.
        /// </summary>
        public static void HerlaadLicentie()
        {
            _feature8 = null;
            try { FB.Get_license_info(); }
            catch (Exception) {}
        }

        // de vingerafdruk van de eerste set waarin ondertekenen aan staat,
        // de standaardset eerst
        public static bool KantoorCertificaat(out string vingerafdruk)
        {
            vingerafdruk = "";
            // The licence is checked once here; that is why the loop below can use AanRuw.
            if (!MagOndertekenen()) return false;
            try
            {
                using (RegistryKey tak = Registry.CurrentUser.OpenSubKey(
                        FB.IniFile(null) + "\\" + Tak))
                {
                    if (tak == null) return false;
                    string eerste = "";
                    // standaardset vooraan
                    using (RegistryKey kopt = Registry.CurrentUser.OpenSubKey(
                            FB.IniFile(null) + "\\Overlay_DB"))
                    {
                        // The default set name goes through VeiligeNaam so it compares equal to
                        // the subkey names.
                        if (kopt != null)
                            eerste = VeiligeNaam(kopt.GetValue("Standaard_set") as string ?? "");
                    }
                    List<string> namen = new List<string>(tak.GetSubKeyNames());
                    // Remove is true only when the default set has its own signing subkey, so a
                    // default without one is never added. Example: [A, B, C] with default B
                    // becomes [B, A, C].
                    if (eerste.Length > 0 && namen.Remove(eerste))
                        namen.Insert(0, eerste);
                    for (int i = 0; i < namen.Count; i++)
                    {
                        // The first set whose Enabled value is "1" wins, and its thumbprint may be
                        // "".
                        if (!AanRuw(namen[i])) continue;
                        vingerafdruk = Vingerafdruk(namen[i]);
                        return true;
                    }
                }
            }
            catch (Exception) {}
            return false;
        }

        public static string MeerInfoUrl()
        {
            try
            {
                string u = FB.trkw("sendready_url");
                // The configured sendready_url is used only when it begins with "http"; otherwise
                // the fixed default address below is returned.
                if (!string.IsNullOrEmpty(u) && u.StartsWith("http")) return u;
            }
            catch (Exception) {}
            return "https://ondertekenen.example";
        }
    }

    // ==========================================================
    //  SET-BEVEILIGING — per blokje eigen wachtwoord en rechten
    // ==========================================================
    // FileSuffix, Protect, UsePassword, PDFPassword,
    // RestrictPassword, AddNotes, Assemble, CanChange,
    // CanCopy, CanPrint, CopyAcces, FillFields, PrintFull.
    public static class SetBeveiliging
    {
        /// <summary>
        /// The field defaults mean unprotected with every right allowed. Ingesteld is true only
        /// when the set's key holds a Protect value.
        /// </summary>
        public sealed class Waarden
        {
            public bool Ingesteld;
            public bool Beveiligen;
            public string Achtervoegsel = "Output";
            public string OpenWachtwoord = "";
            public string BeperkingenWachtwoord = "";
            public bool MagAfdrukken = true;
            public bool MagKopieren = true;
            public bool MagOpmerkingen = true;
            public bool MagBewerken = true;
            public bool MagFormulieren = true;
            public bool MagPaginasOrdenen = true;
            public bool MagToegankelijkheid = true;
        }

        /// <summary>
        /// Uses the trimmed set name as it is; unlike SetOndertekening, spaces and semicolons are
        /// kept.
        /// </summary>
        private static string Sleutel(string set)
        {
            return FB.IniFile(null) + "\\Overlay_DB\\Set_Opt\\" + (set ?? "").Trim();
        }

        /// <summary>
        /// Same fallback rules as the signing reader, but on a key that is already open, so one key
        /// serves many values.
        /// </summary>
        private static string Lees(RegistryKey k, string naam, string terugval)
        {
            if (k == null) return terugval;
            string w = k.GetValue(naam) as string;
            return w ?? terugval;
        }

        /// <summary>
        /// Three paths: no key reads suite-wide values only; a key without Protect is the old
        /// format, read suite-wide plus an optional own password; a key with Protect reads fully
        /// per set. An empty set name returns bare defaults without any suite-wide values.
        /// </summary>
        public static Waarden Lees(string set)
        {
            Waarden w = new Waarden();
            if (string.IsNullOrEmpty(set)) return w;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Sleutel(set)))
                {
                    if (k == null)
                    {
                        VulSuiteBreed(w);
                        return w;
                    }
                    w.Achtervoegsel = Lees(k, "FileSuffix", "Output");
                    string prot = Lees(k, "Protect", null);
                    w.Ingesteld = prot != null;
                    if (!w.Ingesteld)
                    {
                        // oud: losse PDFPassword per set, nog zonder Protect
                        VulSuiteBreed(w);
                        // UsePassword "0" marks a set that has its own open password, as Bewaar
                        // writes it.
                        if (Lees(k, "UsePassword", "1") == "0")
                        {
                            string losw = FB.pswd_FromCrypt(Lees(k, "PDFPassword", ""));
                            // Only a non-empty decrypted password turns protection on and replaces
                            // the suite-wide open password; the other suite-wide values stay.
                            if (losw.Length > 0)
                            {
                                w.Beveiligen = true;
                                w.OpenWachtwoord = losw;
                            }
                        }
                        return w;
                    }
                    w.Beveiligen = prot == "1";
                    w.OpenWachtwoord = Lees(k, "UsePassword", "1") == "0"
                        ? FB.pswd_FromCrypt(Lees(k, "PDFPassword", "")) : "";
                    // A stored password forces protection on. Protect "0" with UsePassword "0" and
                    // a password still gives Beveiligen true.
                    if (!w.Beveiligen && w.OpenWachtwoord.Length > 0) w.Beveiligen = true;
                    // The restriction password is read whatever UsePassword holds, because Bewaar
                    // always writes it.
                    w.BeperkingenWachtwoord = FB.pswd_FromCrypt(Lees(k, "RestrictPassword", ""));
                    // A missing permission value counts as allowed ("1").
                    w.MagAfdrukken = Lees(k, "CanPrint", "1") == "1";
                    w.MagKopieren = Lees(k, "CanCopy", "1") == "1";
                    w.MagOpmerkingen = Lees(k, "AddNotes", "1") == "1";
                    w.MagBewerken = Lees(k, "CanChange", "1") == "1";
                    w.MagFormulieren = Lees(k, "FillFields", "1") == "1";
                    w.MagPaginasOrdenen = Lees(k, "Assemble", "1") == "1";
                    w.MagToegankelijkheid = Lees(k, "CopyAcces", "1") == "1";
                }
            }
            catch (Exception) {}
            return w;
        }

        // de oude suite-brede sleutels uit PDF_security
        private static void VulSuiteBreed(Waarden w)
        {
            try
            {
                // The suite-wide values only replace defaults; when PDF_security is absent, w
                // keeps what it had.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\PDF_security"))
                {
                    if (k == null) return;
                    bool drempel = Lees(k, "UseEnCryption", "0") == "1";
                    bool eis = Lees(k, "Password_required", "0") == "1";
                    bool rest = Lees(k, "Restrict_option", "0") == "1";
                    // Any one of the three flags turns protection on.
                    w.Beveiligen = drempel | eis | rest;
                    w.OpenWachtwoord = eis ? FB.pswd_FromCrypt(Lees(k, "Password", "")) : "";
                    w.BeperkingenWachtwoord = rest ? FB.pswd_FromCrypt(Lees(k, "Restrict_Password", "")) : "";
                    // Permissions are read only when Restrict_option is on; otherwise they keep
                    // the allow-all defaults.
                    if (rest)
                    {
                        w.MagAfdrukken = Lees(k, "CanPrint", "1") == "1";
                        w.MagKopieren = Lees(k, "CanCopy", "1") == "1";
                        w.MagOpmerkingen = Lees(k, "AddNotes", "1") == "1";
                        w.MagBewerken = Lees(k, "CanChange", "1") == "1";
                        w.MagFormulieren = Lees(k, "FillFields", "1") == "1";
                        w.MagPaginasOrdenen = Lees(k, "Assemble", "1") == "1";
                        w.MagToegankelijkheid = Lees(k, "CopyAcces", "1") == "1";
                    }
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Always writes Protect, so a later Lees on this set takes the full per-set path with
        /// Ingesteld true.
        /// </summary>
        public static void Bewaar(string set, Waarden w)
        {
            if (string.IsNullOrEmpty(set) || w == null) return;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Sleutel(set)))
                {
                    if (k == null) return;
                    string sfx = (w.Achtervoegsel ?? "").Trim();
                    // An empty or blank suffix is stored as "Output", the same default Lees uses.
                    k.SetValue("FileSuffix", sfx.Length == 0 ? "Output" : sfx);
                    k.SetValue("Protect",    w.Beveiligen ? "1" : "0");
                    // The open password is stored only when protection is on and it is not empty.
                    // Beveiligen true with "" stores UsePassword "1" and an empty PDFPassword.
                    bool heeftW = w.Beveiligen && !string.IsNullOrEmpty(w.OpenWachtwoord);
                    k.SetValue("UsePassword", heeftW ? "0" : "1");
                    k.SetValue("PDFPassword",
                        heeftW ? FB.pswd_ToCrypt(w.OpenWachtwoord) : "");
                    // The restriction password is always written, even when protection is off.
                    k.SetValue("RestrictPassword",
                        FB.pswd_ToCrypt(w.BeperkingenWachtwoord ?? ""));
                    // oude vlag opruimen
                    k.DeleteValue("WachtwoordOntbreekt", false);
                    k.SetValue("CanPrint",         w.MagAfdrukken ? "1" : "0");
                    // PrintFull always mirrors CanPrint; Lees does not read it.
                    k.SetValue("PrintFull",        w.MagAfdrukken ? "1" : "0");
                    k.SetValue("CanCopy",          w.MagKopieren ? "1" : "0");
                    k.SetValue("AddNotes",         w.MagOpmerkingen ? "1" : "0");
                    k.SetValue("CanChange",        w.MagBewerken ? "1" : "0");
                    k.SetValue("FillFields",       w.MagFormulieren ? "1" : "0");
                    k.SetValue("Assemble",         w.MagPaginasOrdenen ? "1" : "0");
                    k.SetValue("CopyAcces",        w.MagToegankelijkheid ? "1" : "0");
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// A fully set source is copied through Bewaar. An old-format source has only its raw
        /// FileSuffix, UsePassword and PDFPassword copied, still encrypted, so the target also
        /// stays old-format and keeps reading suite-wide values.
        /// </summary>
        public static void Kopieer(string vanSet, string naarSet)
        {
            if (string.IsNullOrEmpty(vanSet) || string.IsNullOrEmpty(naarSet)) return;
            Waarden w = Lees(vanSet);
            if (w.Ingesteld) { Bewaar(naarSet, w); return; }
            try
            {
                using (RegistryKey vanK = Registry.CurrentUser.OpenSubKey(Sleutel(vanSet)))
                using (RegistryKey naarK = Registry.CurrentUser.CreateSubKey(Sleutel(naarSet)))
                {
                    // The target key is created before this check, so a missing source can leave
                    // an empty target key. Lees treats that the same as no key, by using the
                    // suite-wide values.
                    if (vanK == null || naarK == null) return;
                    string[] sleutels = new string[] { "FileSuffix", "UsePassword", "PDFPassword" };
                    for (int i = 0; i < sleutels.Length; i++)
                    {
                        string naam = sleutels[i];
                        string w2 = vanK.GetValue(naam) as string;
                        if (w2 != null) naarK.SetValue(naam, w2);
                    }
                }
            }
            catch (Exception) {}
        }
    }

    // ==========================================================
    //  GEBRUIKMELDING — drie tellers per machine, dagelijks
    // ==========================================================
    public static class Gebruikmelding
    {
        private const string SEC = "Statistiek";

        /// <summary>
        /// Every value except "0" allows reporting, and so does any exception.
        /// </summary>
        public static bool Toegestaan()
        {
            try { return FB.linivar(SEC, "Melden", "1") != "0"; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Reports at most once per calendar day; the date is written only after a successful post.
        /// </summary>
        public static void Meld()
        {
            try
            {
                if (!Toegestaan()) return;
                string url = Eindpunt();
                if (url == "") return;
                // één keer per dag, ook als het proces vaker loopt
                if (FB.linivar(SEC, "Gebruik_Gemeld", "") == DateTime.Now.ToString("yyyy-MM-dd"))
                    return;
                string apps = Tellers();
                string pag = FB.linivar(SEC, "Aangemaakte paginas", "0");
                string fsd = FB.linivar(SEC, "Aangemaakte bestanden", "0");
                // Returns without posting when there are no counters and both totals read as "0".
                if (apps == "" && pag == "0" && fsd == "0") return;
                StringBuilder gg = new StringBuilder();
                gg.Append("install=" + Uri.EscapeDataString(Aanbod.InstallId()));
                gg.Append("&apps=" + Uri.EscapeDataString(apps));
                gg.Append("&paginas=" + Uri.EscapeDataString(pag));
                gg.Append("&bestanden=" + Uri.EscapeDataString(fsd));
                gg.Append("&editie=" + (FB.license_feature8 ? "sendready" : "creator"));
                gg.Append("&versie=" + Uri.EscapeDataString("3.0.104"));
                gg.Append("&licentie=" + Uri.EscapeDataString(
                    FB.Linivar_hash("LicProc", "LicenseID", "", "LicID")));
                gg.Append("&soort=" + Uri.EscapeDataString(Soort()));
                gg.Append("&taal=" + Uri.EscapeDataString(FB.linivar("Opties", "Country", "001")));
                gg.Append("&os=" + Uri.EscapeDataString(WindowsVersie.Kort()));
                // The outcome and first-PDF fields are added only when Verwerking returns
                // non-empty text.
                string uitk = Verwerking.Standen();
                if (uitk != "") gg.Append("&uitkomst=" + Uri.EscapeDataString(uitk));
                string eerste = Verwerking.EersteKeer();
                if (eerste != "") gg.Append("&eerstepdf=" + Uri.EscapeDataString(eerste));
                string antw;
                if (Aanbod.Post(url, gg.ToString(), out antw))
                    FB.winivar(SEC, "Gebruik_Gemeld", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Runs Meld on a thread-pool thread so the caller does not wait for the network.
        /// </summary>
        public static void MeldStil()
        {
            try { ThreadPool.QueueUserWorkItem(delegate(object o) { Meld(); }); }
            catch (Exception) {}
        }

        // "naam=aantal_" voor elke waarde Version_<naam> onder Version
        private static string Tellers()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                        FB.IniFile(null) + "\\Version"))
                {
                    if (k == null) return "";
                    foreach (string naam in k.GetValueNames())
                    {
                        // Only names that start with "Version_" count, in any letter case.
                        if (!naam.StartsWith("Version_", StringComparison.OrdinalIgnoreCase)) continue;
                        // Convert.ToString accepts both string and DWORD values; text that does
                        // not parse, zero and negative counts are skipped.
                        string w = Convert.ToString(k.GetValue(naam));
                        int tel; if (!int.TryParse(w, out tel) || tel <= 0) continue;
                        // Substring(8) drops the eight-letter "Version_" prefix. Version_Editor =
                        // 12 becomes "Editor=12_", with a trailing underscore after each entry.
                        sb.Append(naam.Substring(8)).Append('=').Append(tel).Append('_');
                    }
                }
            }
            catch (Exception) { return ""; }
            return sb.ToString();
        }

        /// <summary>
        /// Maps the licence type: "2" gives site, "1" gives betaald, and every other value,
        /// including the default "0", gives proef; "" on an exception.
        /// </summary>
        private static string Soort()
        {
            try
            {
                string s = FB.Linivar_hash("LicProc", "License_Type", "0", "License_type");
                if (s == "2") return "site";
                if (s == "1") return "betaald";
                return "proef";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Same rules as the expiry endpoint: non-empty, not "*", and beginning with "http", or
        /// else "" and no report.
        /// </summary>
        private static string Eindpunt()
        {
            try
            {
                string u = FB.trkw("GEBRUIK_URL");
                return (!string.IsNullOrEmpty(u) && u != "*" && u.StartsWith("http"))
                    ? u : "";
            }
            catch (Exception) { return ""; }
        }
    }

    // ==========================================================
    //  WINDOWSVERSIE — Environment.OSVersion geeft zonder manifest
    //  een oudere versie terug; daarom eerst RtlGetVersion.
    // ==========================================================
    public static class WindowsVersie
    {
        /// <summary>
        /// Sequential Unicode layout matching the native structure, so RtlGetVersion can fill it in
        /// place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// A fixed inline buffer of 128 characters, as the native structure holds it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Returns 0 on success; any other value sends Build to the Environment fallback.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW info);

        public static int Build()
        {
            try
            {
                OSVERSIONINFOEXW v = new OSVERSIONINFOEXW();
                // The size field must be set before the call.
                v.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEXW));
                if (RtlGetVersion(ref v) == 0) return v.dwBuildNumber;
            }
            catch (Exception) {}
            // Used when the native call fails or throws; 0 is returned only when this read throws
            // as well.
            try { return Environment.OSVersion.Version.Build; }
            catch (Exception) { return 0; }
        }

        // "Windows 11 24H2 (26100)" / "Windows 10 22H2 (19045)"
        public static string Kort()
        {
            int b = Build();
            // Build 22000 and up counts as Windows 11, and 10240 up to 21999 as Windows 10. Build
            // 0 gives plain "Windows". Build 9600 with neither registry value gives "Windows
            // (build 9600) (9600)".
            string naam = b >= 22000 ? "Windows 11"
                        : (b >= 10240 ? "Windows 10"
                        : (b > 0 ? "Windows (build " + b + ")" : "Windows"));
            string cv = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                {
                    if (k != null)
                    {
                        cv = Convert.ToString(k.GetValue("DisplayVersion", ""));
                        // ReleaseId is read only when DisplayVersion is missing or empty.
                        if (cv == "") cv = Convert.ToString(k.GetValue("ReleaseId", ""));
                    }
                }
            }
            catch (Exception) {}
            string s = naam;
            if (cv != "") s += " " + cv;
            if (b > 0) s += " (" + b + ")";
            return s;
        }
    }

    // ==========================================================
    //  LICENTIEKLUIS — de ingevoerde licentiesleutel, versleuteld
    //  voor de gebruiker, in het register en in een bestand
    // ==========================================================
    public static class Licentiekluis
    {
        /// <summary>
        /// Registry path built once, when the class is first used.
        /// </summary>
        private static readonly string REG_PAD = Opslagplek.Hkcu("Licentiekluis");
        private const string REG_NAAM = "Sleutel";

        private const string BESTAND = "licentiekluis.dat";

        private static string BestandPad()
        {
            string map = Opslagplek.Roaming;
            return Path.Combine(map, BESTAND);
        }

        /// <summary>
        /// DPAPI with CurrentUser scope, so only the same Windows user account can decrypt the
        /// blob.
        /// </summary>
        private static byte[] Versleutel(string tekst)
        {
            return System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(tekst), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Every decryption failure gives "", which Lees treats as no key.
        /// </summary>
        private static string Ontsleutel(byte[] blob)
        {
            try
            {
                return Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    blob, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// A blank key and a trial key are not stored. The registry and file writes are separate
        /// tries, so a failure in one still lets the other run.
        /// </summary>
        public static void Bewaar(string sleutel)
        {
            sleutel = (sleutel ?? "").Trim();
            if (sleutel.Length == 0) return;
            // proefsleutels worden niet bewaard
            if (EvrizaCloudLicense.IsProefSleutel(sleutel)) return;
            byte[] blob;
            try { blob = Versleutel(sleutel); } catch (Exception) { return; }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_PAD))
                {
                    if (k != null)
                    {
                        k.SetValue(REG_NAAM, blob, RegistryValueKind.Binary);
                        // A readable timestamp next to the blob; Lees does not use it.
                        k.SetValue("Bewaard", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                    }
                }
            }
            catch (Exception) {}
            try
            {
                // Creates the folder first, since WriteAllBytes needs it to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(BestandPad()));
                File.WriteAllBytes(BestandPad(), blob);
            }
            catch (Exception) {}
        }

        /// <summary>
        /// The registry comes first; the file is used when the registry value is missing, is not
        /// binary, or fails to decrypt. It returns "" when neither yields a key.
        /// </summary>
        public static string Lees()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_PAD))
                {
                    byte[] blob = k == null ? null : k.GetValue(REG_NAAM) as byte[];
                    if (blob != null)
                    {
                        string w = Ontsleutel(blob);
                        if (w.Length > 0) return w;
                    }
                }
            }
            catch (Exception) {}
            try
            {
                if (File.Exists(BestandPad()))
                {
                    string w = Ontsleutel(File.ReadAllBytes(BestandPad()));
                    if (w.Length > 0) return w;
                }
            }
            catch (Exception) {}
            return "";
        }

        /// <summary>
        /// Clears both copies separately; DeleteSubKeyTree with false does not throw when the key
        /// is already gone.
        /// </summary>
        public static void Wis()
        {
            try { Registry.CurrentUser.DeleteSubKeyTree(REG_PAD, false); }
            catch (Exception) {}
            try { if (File.Exists(BestandPad())) File.Delete(BestandPad()); }
            catch (Exception) {}
        }
    }
}
