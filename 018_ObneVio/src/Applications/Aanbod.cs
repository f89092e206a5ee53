/*
 * Decides when to ask the user for an email address, stores the answer and sends it as a
 * form-encoded HTTP POST. Usage figures (install id, first-start date, created-file count) are
 * read, and seeded on first use, through FB.linivar and FB.winivar under "Statistiek". Prompt
 * state (count, last date, opt-out, address, queue) is kept under the "Aanbod" section. Callers
 * check MoetVragen before showing the screen, call Getoond once it is shown, then NooitMeer or
 * Bewaar/BewaarNaar depending on the answer. A submission is first written to the "Wachtrij" key
 * and cleared only after a POST answered with a status below 300, so Verstuur can retry it later.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// Vraagt na het aanmaken van een aantal bestanden om een e-mailadres.
    /// </summary>
    public static class Aanbod
    {
        /// <summary>
        /// The first prompt needs 10 files or 3 days in use. The second needs 40 files or 10 days,
        /// plus at least 7 days since the first prompt. MAX_VRAGEN caps the number of prompts.
        /// </summary>
        const int EERSTE_BESTANDEN = 10;
        const int EERSTE_DAGEN = 3;
        const int TWEEDE_BESTANDEN = 40;
        const int TWEEDE_DAGEN = 10;
        const int MAX_VRAGEN = 2;
        const string SEC = "Aanbod";

        /// <summary>
        /// Returns the stored id, or generates a 32-hex-digit Guid ("N" format) and stores it when
        /// the value is missing or shorter than 8 characters. Any exception yields "", which Regel
        /// then sends as an empty install parameter.
        /// </summary>
        public static string InstallId()
        {
            try
            {
                string id = FB.linivar("Statistiek", "InstallId", "");
                if (string.IsNullOrEmpty(id) || id.Length < 8)
                {
                    id = Guid.NewGuid().ToString("N");
                    FB.winivar("Statistiek", "InstallId", id);
                }
                return id;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// On the first call, or when the stored value does not parse as yyyy-MM-dd, today's date
        /// is stored and 0 returned. Later calls count whole calendar days, ignoring the time of
        /// day, so a first start three days back gives 3. A stored date in the future is clamped to
        /// 0.
        /// </summary>
        public static int DagenInGebruik()
        {
            try
            {
                string e = FB.linivar("Statistiek", "EersteStart", "");
                DateTime v;
                if (string.IsNullOrEmpty(e) || !DateTime.TryParseExact(e, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out v))
                {
                    FB.winivar("Statistiek", "EersteStart", DateTime.Now.ToString("yyyy-MM-dd"));
                    return 0;
                }
                int d = (int)(DateTime.Now.Date - v.Date).TotalDays;
                return d < 0 ? 0 : d;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Only reads the count. A missing or non-numeric value gives 0.
        /// </summary>
        public static int BestandenGemaakt()
        {
            try
            {
                int n;
                return int.TryParse(FB.linivar("Statistiek", "Aangemaakte bestanden", "0"), out n) ? n : 0;
            }
            catch (Exception) { return 0; }
        }

        static int Gevraagd()
        {
            int n;
            return int.TryParse(FB.linivar(SEC, "Gevraagd", "0"), out n) ? n : 0;
        }

        /// <summary>
        /// Returns 9999 when no prompt date is stored, so the 7-day wait in MoetVragen counts as
        /// already passed.
        /// </summary>
        static int DagenSindsVraag()
        {
            string e = FB.linivar(SEC, "Laatst", "");
            DateTime v;
            if (string.IsNullOrEmpty(e) || !DateTime.TryParseExact(e, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out v)) return 9999;
            return (int)(DateTime.Now.Date - v.Date).TotalDays;
        }

        /// <summary>
        /// An address counts as given once the trimmed stored value is longer than 3 characters.
        /// </summary>
        public static bool AlGegeven()
        {
            return FB.linivar(SEC, "Email", "").Trim().Length > 3;
        }

        /// <summary>Mag het scherm nu getoond worden?</summary>
        public static bool MoetVragen()
        {
            try
            {
                // Each early exit suppresses the prompt: the opt-out flag "1", an address already
                // given, a license_type other than "0", or MAX_VRAGEN prompts already shown. Any
                // exception also gives false.
                if (FB.linivar(SEC, "Nooit", "0") == "1") return false;
                if (AlGegeven()) return false;
                if (FB.license_type != "0") return false; // al een licentie
                int n = Gevraagd();
                if (n >= MAX_VRAGEN) return false;

                int besta = BestandenGemaakt();
                int dagen = DagenInGebruik();

                // Example: the first prompt with 4 files after 3 days shows, because dagen >= 3. A
                // second prompt with 12 files after 9 days does not show, because neither 40 files
                // nor 10 days is reached.
                if (n == 0)
                    return besta >= EERSTE_BESTANDEN || dagen >= EERSTE_DAGEN;

                // tweede keer: pas na een week en echt meer werk
                return DagenSindsVraag() >= 7 && (besta >= TWEEDE_BESTANDEN || dagen >= TWEEDE_DAGEN);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Increments the prompt count and stamps today's date. These values drive the n == 0
        /// branch and DagenSindsVraag in MoetVragen, so call this once per display.
        /// </summary>
        public static void Getoond()
        {
            try
            {
                FB.winivar(SEC, "Gevraagd", (Gevraagd() + 1).ToString());
                FB.winivar(SEC, "Laatst", DateTime.Now.ToString("yyyy-MM-dd"));
            }
            catch (Exception) { }
        }

        public static void NooitMeer()
        {
            try { FB.winivar(SEC, "Nooit", "1"); }
            catch (Exception) { }
        }

        /// <summary>Bewaar lokaal en probeer direct te versturen.</summary>
        public static bool Bewaar(string email, bool toestemming)
        {
            // An empty url makes BewaarNaar hand off to Verstuur, which takes its endpoint from
            // FB.trkw("AANBOD_URL").
            return BewaarNaar("", email, toestemming);
        }

        public static bool BewaarNaar(string url, string email, bool toestemming)
        {
            try
            {
                email = (email ?? "").Trim();
                // An invalid address is rejected before anything is written. Once the address is
                // stored the method returns true even if sending fails; it returns false only for
                // invalid input or an exception.
                if (!LijktOpEmail(email)) return false;

                FB.winivar(SEC, "Email", email);
                FB.winivar(SEC, "Toestemming", toestemming ? "1" : "0");
                FB.winivar(SEC, "Gegeven", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

                // eerst in de wachtrij zetten, dan een poging; lukt het niet,
                // dan blijft de regel in de wachtrij staan
                FB.winivar(SEC, "Wachtrij", Regel(email, toestemming));

                // An explicit url is used only when it starts with "http"; otherwise the
                // configured endpoint is tried.
                if (!string.IsNullOrEmpty(url) && url.StartsWith("http"))
                {
                    if (Post(url, FB.linivar(SEC, "Wachtrij", ""))) FB.winivar(SEC, "Wachtrij", "");
                }
                else
                {
                    Verstuur();
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Probeer een eerder mislukte verzending alsnog te sturen.</summary>
        public static void Verstuur()
        {
            string wacht = "";
            try
            {
                wacht = FB.linivar(SEC, "Wachtrij", "");
                if (wacht.Trim().Length == 0) return;

                string url = FB.trkw("AANBOD_URL");
                // A missing value, "*" or a value without an "http" prefix means there is no
                // endpoint, so the line stays queued.
                if (string.IsNullOrEmpty(url) || url == "*" || !url.StartsWith("http")) return;

                // Every "/aanbod" occurrence in the looked-up address becomes "/aanvraag" before
                // posting.
                url = url.Replace("/aanbod", "/aanvraag");
                if (Post(url, wacht)) FB.winivar(SEC, "Wachtrij", "");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Free-text values are percent-escaped through Url, while the counters and the consent
        /// flag are appended as they are; the timestamp is UTC. Calling InstallId and
        /// DagenInGebruik here can write first-run values as a side effect.
        /// </summary>
        static string Regel(string email, bool toestemming)
        {
            StringBuilder b = new StringBuilder();
            b.Append("install=").Append(Url(InstallId()));
            b.Append("&email=").Append(Url(email));
            b.Append("&toestemming=").Append(toestemming ? "1" : "0");
            b.Append("&editie=").Append(Url(Editie()));
            b.Append("&versie=").Append(Url(FB.linivar("Version", "Current", "")));
            b.Append("&bestanden=").Append(BestandenGemaakt());
            b.Append("&dagen=").Append(DagenInGebruik());
            b.Append("&land=").Append(Url(Land()));
            b.Append("&taal=").Append(Url(FB.linivar("Opties", "Country", "001")));
            b.Append("&datum=").Append(Url(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")));
            return b.ToString();
        }

        static string Editie()
        {
            try
            {
                // Returns "sendready" when license_feature8 is set; otherwise, and on an
                // exception, "creator".
                return FB.license_feature8 ? "sendready" : "creator";
            }
            catch (Exception) { return "creator"; }
        }

        static string Land()
        {
            // The two-letter region of the current regional settings, or "" when it cannot be
            // read.
            try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch (Exception) { return ""; }
        }

        static string Url(string s)
        {
            // Null is escaped as an empty string.
            return Uri.EscapeDataString(s ?? "");
        }

        static bool Post(string url, string body)
        {
            string dummy;
            return Post(url, body, out dummy);
        }

        internal static bool Post(string url, string body, out string antwoord)
        {
            antwoord = null;
            try
            {
                // The OR adds TLS 1.2 to the allowed protocols without removing the ones already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                // Both the connect timeout and the read/write timeout are 8 seconds.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                req.UserAgent = "Evriza";
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                {
                    // The response body goes to antwoord; if it cannot be read, antwoord stays
                    // null but the status still decides the result.
                    try { using (StreamReader sr = new StreamReader(r.GetResponseStream())) { antwoord = sr.ReadToEnd(); } }
                    catch (Exception) { }
                    // GetResponse throws on 4xx/5xx replies, and the outer catch turns those and
                    // network failures into false.
                    return (int)r.StatusCode < 300;
                }
            }
            catch (Exception) { return false; }
        }

        public static bool LijktOpEmail(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            int at = s.IndexOf('@');
            int dot = s.LastIndexOf('.');
            return at > 0 && dot > at + 1 && dot < s.Length - 2 && s.IndexOf(' ') < 0;
        }

        public static bool IsGratisAdres(string s)
        {
            if (!LijktOpEmail(s)) return false;
            // The domain is taken after the first '@' and lowercased.
            string dom = s.Substring(s.IndexOf('@') + 1).ToLowerInvariant();
            string[] gratis = { "gmail.", "hotmail.", "outlook.", "live.", "yahoo.", "icloud.", "ziggo.", "kpnmail.", "telfort.", "home.nl", "planet.nl", "gmx.", "web.de", "proton.me", "protonmail." };
            // An entry ending in '.' matches any domain that begins with it, or the domain equal
            // to it without the dot. Full entries also match by prefix, so "live.nl" matches
            // "live.". Any other domain gives false.
            foreach (string g in gratis) if (dom.StartsWith(g) || dom == g.TrimEnd('.')) return true;
            return false;
        }
    }
}
