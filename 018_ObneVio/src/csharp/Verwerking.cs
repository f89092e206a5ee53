using System;
using System.Text;
using Microsoft.Win32;

namespace ObneVio
{
    // Telt alleen hoe een PDF-maak-poging is afgelopen. Niet wat er in stond en geen identifier;
    // de tellers staan op dit apparaat in het register.
    public static class Verwerking
    {
        /// <summary>
        /// Counters live in HKCU under FB.IniFile(null) + "\Statistiek\Uitkomst". The ini date
        /// EerstePdf uses the same section name.
        /// </summary>
        private const string SEC = "Statistiek";

        /// <summary>
        /// Routes become part of counter names as "route-" + value, so renaming one starts a new
        /// counter.
        /// </summary>
        public const string ROUTE_RIBBON = "ribbon";
        public const string ROUTE_WERKBALK = "werkbalk";
        public const string ROUTE_DRAGDROP = "dragdrop";
        public const string ROUTE_PRINTER = "printer";
        public const string ROUTE_PDFIXER = "pdfixer";
        public const string ROUTE_ANDERS = "anders";

        // Foutcodes
        public const int FOUT_GEEN_BRIEFPAPIER = 1;
        public const int FOUT_GEEN_LINT = 2;
        public const int FOUT_GEEN_PRINTER = 3;
        public const int FOUT_MAP_GEEN_TOEGANG = 4;
        public const int FOUT_BESTAND_VAST = 5;
        public const int FOUT_PDF_ONGELDIG = 6;
        public const int FOUT_LICENTIE = 7;
        public const int FOUT_AFGEBROKEN = 8;
        /// <summary>
        /// Mislukt books codes below 1 as FOUT_ONBEKEND.
        /// </summary>
        public const int FOUT_ONBEKEND = 9;

        // Manieren van kennismaking
        public const string MANIER_SET = "set";
        public const string MANIER_AUTO = "auto";
        public const string MANIER_TAG = "tag";

        public static void Gelukt(string route)
        {
            Tel("ok");
            // A null or empty route counts only "ok".
            if (!String.IsNullOrEmpty(route)) Tel("route-" + route);
            EersteKeerVastleggen();
        }

        public static void Mislukt(int code)
        {
            if (code < 1) code = FOUT_ONBEKEND;
            // The code is padded to two digits: 8 becomes "fout-08", 12 becomes "fout-12".
            Tel("fout-" + code.ToString("00"));
        }

        // manier = MANIER_SET of MANIER_AUTO.
        public static void Kennismaking(string manier, bool overgenomen)
        {
            if (String.IsNullOrEmpty(manier)) return;
            // For example, "tryout-set-adopted" or "tryout-auto-shown". Any non-empty manier is
            // accepted.
            Tel("tryout-" + manier + (overgenomen ? "-adopted" : "-shown"));
        }

        public static void HandtekeningGeplaatst()
        {
            Tel(TELLER_HANDTEKENING);
        }

        public static void Ondertekend()
        {
            Tel(TELLER_ONDERTEKEND);
        }

        // Eigen tellernamen voor handtekeningen.
        public const string TELLER_HANDTEKENING = "sig-placed";
        public const string TELLER_ONDERTEKEND = "dsig-signed";

        // Tellers voor wat er met het voorbeeld gedaan is.
        public const string TELLER_VOORBEELD = "sample-letter";
        public const string TELLER_VOORBEELD_HANDTEKENING = "sample-signed";
        public const string TELLER_VOORBEELD_MAIL = "sample-mailed";

        public static void VoorbeeldGebruikt()
        {
            Tel(TELLER_VOORBEELD);
        }

        public static void VoorbeeldGetekend()
        {
            Tel(TELLER_VOORBEELD_HANDTEKENING);
        }

        public static void VoorbeeldGemaild()
        {
            Tel(TELLER_VOORBEELD_MAIL);
        }

        // Stand van een teller (0 als ze er niet (nog) is)
        public static int Stand(string naam)
        {
            try
            {
                // OpenSubKey only reads and never creates the key. A missing key or a non-numeric
                // value gives 0.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\" + SEC + "\\Uitkomst"))
                {
                    int v;
                    return k != null && Int32.TryParse((k.GetValue(naam) ?? "0").ToString(), out v) ? v : 0;
                }
            }
            catch (Exception) { return 0; }
        }

        // Ja als hij helemaal doorgelopen is, nee als de klant hem heeft overgeslagen.
        public static void Rondleiding(bool afgemaakt)
        {
            Tel(afgemaakt ? "tour-completed" : "tour-skipped");
        }

        // Uit de letter van de starter:
        //   R ribbon, T werkbalk, D dragdrop, M printerdriver
        public static string RouteVanStarter(string starter)
        {
            // Matching ignores case. null and unknown letters give anders.
            switch ((starter ?? "").ToUpperInvariant())
            {
                case "R": return ROUTE_RIBBON;
                case "T": return ROUTE_WERKBALK;
                case "D": return ROUTE_DRAGDROP;
                case "M": return ROUTE_PRINTER;
                default: return ROUTE_ANDERS;
            }
        }

        // Formaat:
        //   ok=3;fout-08=1;route-ribbon=2
        // Alleen getallen groter dan nul.
        public static string Standen()
        {
            StringBuilder s = new StringBuilder();
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\" + SEC + "\\Uitkomst"))
                {
                    if (k == null) return "";
                    foreach (string naam in k.GetValueNames())
                    {
                        string ruw = (k.GetValue(naam) ?? "").ToString();
                        int v;
                        // Non-numeric and non-positive values are left out. Names are not sorted.
                        if (!Int32.TryParse(ruw, out v) || v <= 0) continue;
                        if (s.Length > 0) s.Append(';');
                        s.Append(naam).Append('=').Append(v);
                    }
                }
            }
            catch (Exception) { return ""; }
            return s.ToString();
        }

        // Datum van de eerste geslaagde PDF, of leeg.
        public static string EersteKeer()
        {
            try { return FB.linivar(SEC, "EerstePdf", ""); }
            catch (Exception) { return ""; }
        }

        // Legt eenmalig de datum van de eerste geslaagde PDF vast.
        private static void EersteKeerVastleggen()
        {
            try
            {
                // Only the first success writes the date; later successes leave it alone.
                if (FB.linivar(SEC, "EerstePdf", "") != "") return;
                FB.winivar(SEC, "EerstePdf", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception) { }
        }

        private static void Tel(string naam)
        {
            try
            {
                // CreateSubKey opens or creates the key, so the first count creates it. Counts are
                // stored as strings, which Stand and Standen parse.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(FB.IniFile(null) + "\\" + SEC + "\\Uitkomst"))
                {
                    if (k == null) return;
                    int v;
                    // An unreadable value starts over, so the next stored count is 1.
                    if (!Int32.TryParse((k.GetValue(naam) ?? "0").ToString(), out v)) v = 0;
                    k.SetValue(naam, (v + 1).ToString());
                }
            }
            catch (Exception) { } // telling mag het nooit laten haperen
        }
    }
}
