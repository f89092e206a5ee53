/*
 * Manages this workstation's cloud seat license by talking to a license portal over HTTP and
 * keeping every result as string values in one per-user registry section. A cloud key is
 * normalized first, then registered or checked. A check only turns the license on when CloudToken
 * accepts the returned token and signature. Otherwise a DPAPI-protected cache of the last verified
 * contact decides, within a grace limit of 30 days past the expiry date, or 365 days past that
 * contact when there is no expiry date. A stored license proof takes precedence over the cloud key
 * and contacts the server at most once per 20 hours. The other flows (trial, old-code takeover,
 * licence request polling, sendready seat) all end in RegisterSeat or BevestigGetekend and share
 * the same registry values and the laatsteFout reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Evriza Cloud License: plek aanmelden en controle bij het cloudportaal.
    /// De uitspraak komt als gewoon JSON terug.
    /// </summary>
    public static class EvrizaCloudLicense
    {
        public const int PROEF_DAGEN = 30;
        public const int PROEF_RESPIJT_DAGEN = 14;
        // API-sleutel, meegestuurd op elke server-call.
        internal const string API_KEY = "YOUR_API_KEY";

        // Marge na het laatste servercontact als er geen einddatum is.
        private const int OFFLINE_GRACE_DAYS = 365;
        /// <summary>
        /// Passed as the timeout to every ApiHttp.Doe call in this class: Get, GetMetGeheim, Post,
        /// the request calls and the sendready call.
        /// </summary>
        private const int API_TIMEOUT_MS = 6000;

        /// <summary>
        /// The same subkey name is written out literally in SectionPath.
        /// </summary>
        private const string REG_SECTION = "LicProcCloud";
        /// <summary>
        /// Written into bytes 16 to 19 of every cache payload. GetCachedStatus and
        /// LaatsteContactUtc return null when those bytes differ, so a damaged or unrelated Cache
        /// value never counts as a verified contact.
        /// </summary>
        private const uint CACHE_MARKER = 0xFBEC1234;

        /// <summary>
        /// Local timestamps such as BewijsCheck, ClaimTry, OvernamePoging and AanvraagOp are stored
        /// in this form. Recent, AanvraagVerlopen and MinutenGeleden parse them exactly in this
        /// form, with dots between the time parts, so a value stored any other way reads as absent.
        /// </summary>
        private const string TimeFmt = "yyyy-MM-dd HH.mm.ss";

        /// <summary>
        /// Marge boven op de einddatum van het abonnement (ExpiresAt uit de server).
        /// </summary>
        private const int MARGE_DAGEN = 30;

        /// <summary>
        /// Geldigheid van een aanvraag in dagen.
        /// </summary>
        public const int AANVRAAG_GELDIG_DAGEN = 14;
        // Minuten tussen twee controles van een aanvraag, en korter in het eerste uur na het versturen
        private const int AANVRAAG_NAKIJKEN_MINUTEN = 5;
        private const int AANVRAAG_NAKIJKEN_VERS_MINUTEN = 1;
        /// <summary>
        /// Example: sent 30 minutes ago gives a 1-minute interval; sent 90 minutes ago gives 5
        /// minutes.
        /// </summary>
        private const int AANVRAAG_VERS_MINUTEN = 60;

        /// <summary>
        /// Fallback returned by ConfirmPilotAdres when the stored pilot address fails its checks.
        /// </summary>
        public const string CONFIRM_PILOT_ADRES_STANDAARD = "pilot@evriza.example";

        /// <summary>
        /// Is de invoer een sleutel van het cloudformaat?
        /// </summary>
        public static bool IsCloudKey(string key)
        {
            // True exactly when Normalize finds the 18-character form. Stray dashes, spaces or
            // lowercase letters in the input therefore still count.
            return Normalize(key).Length > 0;
        }

        /// <summary>
        /// Zet de invoer op de presentatievorm met streepjes. Spaties, streepjes en regeleinden
        /// in de invoer worden genegeerd. Leeg als er geen sleutel van het formaat in zit.
        /// </summary>
        private static string Normalize(string raw)
        {
            // Null and empty input both give "", which every caller treats as "no key".
            if (string.IsNullOrEmpty(raw))
                return "";

            // Every character that is not a letter or digit is dropped, not only spaces, dashes
            // and line breaks. The rest is uppercased with the invariant culture, so the result
            // does not depend on the machine's culture.
            StringBuilder sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToUpperInvariant(c));
            }

            string compact = sb.ToString();

            // Example: "fbr-abcde-12345-xyz99" compacts to "FBRABCDE12345XYZ99", which has 18
            // characters, and is returned as "FBR-ABCDE-12345-XYZ99". Input with 17 or 19
            // significant characters, or not starting with FBR, returns "".
            if (compact.Length == 18 && compact.StartsWith("FBR", StringComparison.Ordinal))
                return "FBR-" + compact.Substring(3, 5) + "-" + compact.Substring(8, 5) + "-" + compact.Substring(13, 5);

            return "";
        }

        /// <summary>
        /// Lokale spiegel van Active.
        /// </summary>
        public static bool IsActive()
        {
            // Reads only the local mirror: the value is "1" after RegisterSeat, ActiveerBewijs or
            // an own trial key succeeds, and no server is contacted here.
            return ReadReg("Active") == "1";
        }

        /// <summary>
        /// The flag is stored as "1" or as an empty string. ActiveerBewijs also clears it.
        /// </summary>
        public static bool ServerUnreachable()
        {
            return ReadReg("PaidUnreachable") == "1";
        }
        public static void SetServerUnreachable(bool v)
        {
            WriteReg("PaidUnreachable", v ? "1" : "");
        }

        /// <summary>
        /// Windows-account van deze werkplek. In een terminalserversessie met het domein ervoor,
        /// anders met de machinenaam.
        /// </summary>
        private static string Origin()
        {
            return SystemInformation.TerminalServerSession
                ? Environment.UserDomainName + "\\" + Environment.UserName
                : Environment.MachineName + "\\" + Environment.UserName;
        }

        /// <summary>
        /// Apparaatmarker voor het per-apparaat tellen: het machinekenmerk, in een
        /// terminalserversessie leeg.
        /// </summary>
        private static string Device()
        {
            // Any exception, including one from the machine id, yields "", the same as a terminal
            // session. DeviceParam then leaves the device parameter out altogether.
            try
            {
                if (SystemInformation.TerminalServerSession)
                    return "";

                return Proefanker.MachineKenmerk();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string DeviceParam()
        {
            // The result is appended to a URL that already has its '?' and other parameters, so it
            // starts with '&' and is empty when there is no device marker.
            string d = Device();
            return d.Length == 0 ? "" : "&device=" + Uri.EscapeDataString(d);
        }

        # region server-uitspraken

        /// <summary>
        /// Meldt deze plek aan bij het cloudportaal en controleert daarna de getekende uitspraak.
        /// </summary>
        public static Status RegisterSeat(string key)
        {
            // After this step the key is in dashed form, so the value later stored under Key is
            // always the normalized one.
            key = Normalize(key);

            if (key.Length == 0)
                return Status.Invalid;

            // The short Windows user name goes out as username; the long name is only a display
            // value with the login name as fallback.
            string username = Environment.UserName;
            // volledige naam uit de instellingen, anders de Windows-inlog
            FB.Read_ini_vars();
            string fullname = string.IsNullOrEmpty(FB.ds.usernamlong) ? username : FB.ds.usernamlong;
            string url =
                EP_REGISTER +
                "?key=" + Uri.EscapeDataString(key) +
                "&username=" + Uri.EscapeDataString(username) +
                "&fullname=" + Uri.EscapeDataString(fullname) +
                "&origin=" + Uri.EscapeDataString(Origin()) +
                DeviceParam() +
                "&geheim=1";

            // GetMetGeheim sends the stored seat secret. It returns null on any exception, leaving
            // the reason in laatsteFout for the log line below.
            string json = GetMetGeheim(url);

            // Server niet bereikbaar: eerder geregistreerd blijft werken binnen de coulance.
            if (json == null)
            {
                // A cache from an earlier verified contact with this same key keeps the seat
                // usable while the grace limit in OfflineGrens has not passed.
                Status? lokaal = GetCachedStatus(key);
                Licentielog.Schrijf("aanmelden " + Licentielog.Sleutel(key)
                    + ": geen antwoord (" + laatsteFout + "), " + (lokaal.HasValue ? "cache " + lokaal.Value : "geen cache: offline"));
                // GetCachedStatus yields Active or null, so an offline call with no usable cache
                // reports Offline, never Invalid.
                return lokaal ?? Status.Offline;
            }

            // A case-insensitive text match on the raw response, not a JSON parse. "ok": true
            // written with a space would not match and falls through to the refusal branches.
            if (Contains(json, "\"ok\":true"))
            {
                // The seat secret is stored before the check below, so the GetMetGeheim call
                // inside BevestigGetekend already sends it.
                PlekgeheimBewaren(key, json, "aanmelden");
                bool aanmeldingGetekend;
                // The portal's ok alone does not switch the license on. A second round trip to the
                // check endpoint must give Active, either from an accepted signed statement or,
                // failing that, from a still-valid cache.
                Status aanmeldingLezing = BevestigGetekend(key, out aanmeldingGetekend);
                Licentielog.Schrijf("aanmelden " + Licentielog.Sleutel(key) + ": server zegt ok, controle " + aanmeldingLezing
                    + (aanmeldingGetekend ? " (getekend token)" : aanmeldingLezing == Status.Active ? " (uit de cache)" : " - NIET aangezet"));
                // Key and Active are not written on any non-Active result, so an earlier
                // activation stays as it was.
                if (aanmeldingLezing != Status.Active)
                    return aanmeldingLezing;
                // This is the only place in RegisterSeat where Key and Active are set, and it runs
                // only after the Active verdict.
                WriteReg("Key", key);
                WriteReg("Active", "1");
                return Status.Active;
            }

            // The all-seats-taken refusal is reported separately as LimitReached; every other
            // refusal becomes Invalid.
            if (Contains(json, "no_licenses_left"))
            {
                Licentielog.Schrijf("aanmelden " + Licentielog.Sleutel(key) + ": geweigerd, alle plekken bezet (no_licenses_left)");
                return Status.LimitReached;
            }

            Licentielog.Schrijf("aanmelden " + Licentielog.Sleutel(key) + ": geweigerd (" + Kort(JsonWaarde(json, "reason") + " " + JsonWaarde(json, "code")) + ")");
            return Status.Invalid;
        }

        /// <summary>
        /// Een serverantwoord in een logregel: te lange redenen worden ingekort.
        /// </summary>
        private static string Kort(string t)
        {
            // Line breaks become spaces so that a server reason cannot split a log entry over
            // several lines.
            t = (t ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Example: a 150-character reason is logged as its first 120 characters plus "..."; an
            // empty or null reason is logged as "geen reden".
            return t.Length == 0 ? "geen reden" : t.Length > 120 ? t.Substring(0, 120) + "..." : t;
        }

        /// <summary>
        /// Controleert of de lokaal opgeslagen sleutel of het licentiebewijs nog geldig is.
        /// </summary>
        public static Status Check()
        {
            // A readable, non-expired proof takes over completely: the cloud key path below is
            // then not used.
            Licentiebewijs bewijs = HuidigBewijs();
            if (bewijs != null)
            {
                // Licentiebewijs: hooguit eens per 20 uur bij de server nagaan.
                if (Recent("BewijsCheck", 20))
                    return Status.Active;
                // The timestamp is written before the request, so a failed or offline attempt also
                // starts a new 20-hour wait.
                WriteReg("BewijsCheck", DateTime.Now.ToString(TimeFmt));
                // A plain Get: no seat secret, username or origin is sent for a proof, only its
                // key and the screen language.
                string b = Get(EP_CHECK + "?key=" + Uri.EscapeDataString(bewijs.Sleutel) + "&lang=" + SchermTaal());
                // When the server cannot be reached, the proof alone keeps the license active.
                if (b == null)
                    return Status.Active;
                // Only a reachable server without "valid":true ends the proof path with Invalid.
                // The stored fields are then left untouched.
                if (!Contains(b, "\"valid\":true"))
                    return Status.Invalid;
                // A valid answer refreshes expiry, seats, owner and the other cached license
                // fields.
                BewaarLicentiegegevens(b);
                return Status.Active;
            }

            // Without a proof, the stored key is normalized again, so a corrupted value reads as
            // empty and gives Invalid without any network call.
            string key = Normalize(ReadReg("Key"));

            if (key.Length == 0)
                return Status.Invalid;

            bool getekend;
            return BevestigGetekend(key, out getekend);
        }

        /// <summary>
        /// Asks the check endpoint for a verdict on this key, seat and app version, and returns the
        /// first outcome that applies. No answer gives the cache or Offline. Not valid gives
        /// Invalid, after clearing an own trial. Seat not registered gives Invalid with
        /// LaatsteWeigering set. A token that CloudToken rejects gives the cache or Offline. A
        /// blocked version gives Invalid. Otherwise all fields are stored, the cache is refreshed
        /// and the result is Active. getekend is true only when CloudToken accepted the statement.
        /// </summary>
        private static Status BevestigGetekend(string key, out bool getekend)
        {
            // Both outputs are reset per call, so a reason from an earlier refusal never appears
            // under a later result.
            getekend = false;
            LaatsteWeigering = "";

            string json = GetMetGeheim(
                EP_CHECK +
                "?key=" + Uri.EscapeDataString(key) +
                "&username=" + Uri.EscapeDataString(Environment.UserName) +
                "&origin=" + Uri.EscapeDataString(Origin()) +
                DeviceParam() +
                "&geheim=1" +
                "&version=" + Uri.EscapeDataString(HuidigeVersie()) +
                "&lang=" + SchermTaal());

            if (json != null)
            {
                // From here the server is reachable: anything other than an active license is decisive.
                if (!Contains(json, "\"valid\":true"))
                {
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": server zegt ongeldig ("
                        + Kort(JsonWaarde(json, "status") + " " + JsonWaarde(json, "reason")) + ")");
                    // ProefVoorbij does nothing unless this key equals the stored own trial key.
                    ProefVoorbij(key);
                    return Status.Invalid;
                }

                // The license itself is valid here, but this user's seat is not registered; the
                // server's reason is kept for the message shown to the user.
                if (Contains(json, "\"seat_registered\":false"))
                {
                    // Reden van de server bewaren voor in de melding.
                    LaatsteWeigering = JsonWaarde(json, "reason");
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": deze plek is niet (meer) geregistreerd; gebruiker " + Environment.UserName
                        + (LaatsteWeigering.Length > 0 ? " (" + Kort(LaatsteWeigering) + ")" : ""));
                    return Status.Invalid;
                }

                // Alleen een getekende uitspraak zet de licentie aan.
                string getekendeUitspraak = CloudToken.Uitspraak(JsonWaarde(json, "token"), JsonWaarde(json, "signature"), key, Environment.UserName);
                if (getekendeUitspraak == null)
                {
                    // The cache is not refreshed in this case, so the grace limit keeps counting
                    // from the last accepted statement.
                    Status? lokaalOfOffline = GetCachedStatus(key);
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": handtekening ontbreekt of klopt niet - geen oordeel, "
                        + (lokaalOfOffline.HasValue ? "cache " + lokaalOfOffline.Value : "geen cache: niet actief"));
                    return lokaalOfOffline ?? Status.Offline;
                }
                getekend = true;

                // Versiestand bewaren
                WriteReg("VersieStand", JsonWaarde(json, "version_status"));
                WriteReg("VersieTekst", JsonWaarde(json, "version_message"));
                WriteReg("VersieNieuwste", JsonWaarde(json, "newest_version"));
                // Only the exact text "blokkeer" blocks. It wins over a valid signature, and
                // getekend stays true while the cache is not refreshed.
                if (JsonWaarde(json, "version_status") == "blokkeer")
                {
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": deze versie (" + HuidigeVersie() + ") is geblokkeerd door de server");
                    return Status.Invalid;
                }

                PlekgeheimBewaren(key, json, "controle");

                // Features are read before and after BewaarFeatures, so that a change is logged at
                // once.
                string vorigeFeatures = ReadReg("Features");
                BewaarFeatures(getekendeUitspraak);
                string nieuweFeatures = ReadReg("Features");

                // Een logregel bij gewijzigde features, anders hooguit een per dag
                string vandaag = DateTime.UtcNow.ToString("yyyy-MM-dd");
                // If the features are unchanged, a validity line is logged only when LogGeldigOp
                // is not today's UTC date, which gives at most one line per day.
                if (vorigeFeatures != nieuweFeatures)
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": geldig (getekend), features '" + vorigeFeatures + "' -> '" + nieuweFeatures + "'");
                else if (ReadReg("LogGeldigOp") != vandaag)
                    Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": geldig (getekend), features '" + nieuweFeatures + "'");
                WriteReg("LogGeldigOp", vandaag);

                // Expiry, seats, managers, trial dates and the sendready and Confirm state all
                // come from the unsigned raw response, whereas features come only from the signed
                // statement.
                BewaarLicentiegegevens(json);
                // Moves the last verified contact to now. Apart from ActiveerBewijs and the
                // self-test, this is the only call that does so.
                WriteCache(key);
                return Status.Active;
            }

            // Reached only when GetMetGeheim returned null, that is when no response arrived at
            // all.
            Status? cached = GetCachedStatus(key);
            Licentielog.Schrijf("controle " + Licentielog.Sleutel(key) + ": geen antwoord (" + laatsteFout + "), " + (cached.HasValue ? "cache " + cached.Value : "geen cache: offline"));
            return cached ?? Status.Offline;
        }

        /// <summary>
        /// Haalt de features uit de getekende uitspraak en slaat ze op.
        /// </summary>
        private static void BewaarFeatures(string uitspraak)
        {
            // Features are taken from the statement CloudToken accepted, not from the raw
            // response. If extraction throws, the previous Features value stays.
            try { WriteReg("Features", CloudToken.JsonWaarde(uitspraak, "features")); } catch (Exception) { }
        }

        /// <summary>
        /// Text scan, not a JSON parse. It looks from "managers" up to the first ']' after it,
        /// takes each "email" value in turn, skips those whose text before the next "email"
        /// mentions "pending", and drops duplicates. Example:
        /// [{"email":"A"},{"email":"B","state":"pending"},{"email":"A"}] gives "A".
        /// </summary>
        private static string BeheerdersUitJson(string json)
        {
            try
            {
                int k = json.IndexOf("\"managers\"", StringComparison.OrdinalIgnoreCase);
                if (k < 0) return "";
                // The first ']' after the "managers" key ends the region that is scanned.
                int eind = json.IndexOf(']', k);
                if (eind < 0) return "";
                string sub = json.Substring(k, eind - k);
                List<string> mails = new List<string>();
                int p = 0;
                while (true)
                {
                    int ke = sub.IndexOf("\"email\"", p, StringComparison.OrdinalIgnoreCase);
                    if (ke < 0) break;
                    // q1 is the opening quote of the value: the first quote after the colon that
                    // follows "email".
                    int q1 = sub.IndexOf('"', sub.IndexOf(':', ke) + 1);
                    if (q1 < 0) break;
                    int q2 = sub.IndexOf('"', q1 + 1);
                    if (q2 < 0) break;
                    string mail = sub.Substring(q1 + 1, q2 - q1 - 1);
                    int volgend = sub.IndexOf("\"email\"", q2, StringComparison.OrdinalIgnoreCase);
                    // The text between this value's closing quote and the next "email" (or the
                    // end) is the entry's surroundings that the "pending" test looks at.
                    string rond = volgend > 0 ? sub.Substring(q2, volgend - q2) : sub.Substring(q2);
                    bool bevestigd = rond.IndexOf("pending", StringComparison.OrdinalIgnoreCase) < 0;
                    if (mail.Length > 0 && bevestigd && !mails.Contains(mail))
                        mails.Add(mail);
                    // Scanning resumes after the closing quote, so the same "email" key is never
                    // matched twice.
                    p = q2 + 1;
                }
                return string.Join(", ", mails.ToArray());
            }
            catch (Exception) { return ""; }
        }

        internal static string JsonWaarde(string json, string veld)
        {
            return CloudToken.JsonWaarde(json, veld);
        }

        /// <summary>
        /// Bewaart de einddatum, het licentietype en de overige licentievelden uit de serveruitspraak.
        /// </summary>
        private static void BewaarLicentiegegevens(string json)
        {
            // One try covers all the writes: an exception part way keeps the values already
            // written and skips the rest.
            try
            {
                string expires = JsonWaarde(json, "expires_at");
                // The literal text "null" is treated like a missing date, both here and in
                // DagenOver and OfflineGrens.
                if (!string.IsNullOrEmpty(expires) && expires != "null")
                {
                    DateTime dt;
                    if (DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    {
                        FB.Winivar_hash("LicProc", "license_valid_until", dt.ToString("dd-MM-yyyy"), "Licensevaliduntil");
                    }
                }

                int seats;
                if (int.TryParse(JsonWaarde(json, "seat_limit"), out seats))
                {
                    // Code rule: type "proef" gives 0, otherwise more than one seat gives 2 and
                    // one seat gives 1. Example: seat_limit 5 with type jaarlicentie gives "2".
                    // Nothing is written when seat_limit does not parse.
                    FB.Winivar_hash(
                        "LicProc",
                        "License_Type",
                        JsonWaarde(json, "type") == "proef" ? "0" : (seats > 1 ? "2" : "1"),
                        "License_type");
                    WriteReg("SeatLimit", seats.ToString());
                }

                // Licentie-eigenaar
                string eigenaar = JsonWaarde(json, "owner_email");
                if (!string.IsNullOrEmpty(eigenaar))
                    FB.Winivar_hash("LicProc", "LicEmailadr", eigenaar, "license_email");

                // Managers, company and contact are only overwritten when the response carries a
                // "company" key; responses without it keep the older values.
                bool bijgewerkt = json.IndexOf("\"company\"", StringComparison.Ordinal) >= 0;

                // Beheerders (eigenaar plus bevestigde extra mensen)
                if (bijgewerkt)
                    WriteReg("Beheerders", BeheerdersUitJson(json));

                if (bijgewerkt)
                {
                    WriteReg("Bedrijf", Wachtwoordportaal.JsonTekst(json, "company"));
                    WriteReg("Contact", Wachtwoordportaal.JsonTekst(json, "contact"));
                }

                WriteReg("Product", JsonWaarde(json, "product"));
                // Written as received, even when empty, "null" or unparsable. OfflineGrens and
                // DagenOver then fall back to their no-date rules.
                WriteReg("ExpiresAt", expires);
                BewaarPlekstand(json);
                WriteReg("FeaturesTekst", Wachtwoordportaal.JsonTekst(json, "features_tekst"));
                WriteReg("ProductNaam", Wachtwoordportaal.JsonTekst(json, "product_naam"));
                WriteReg("Status", JsonWaarde(json, "status"));
                WriteReg("Soort", JsonWaarde(json, "type"));          // jaarlicentie / proef
                WriteReg("SeatsUsed", JsonWaarde(json, "seats_used"));
                WriteReg("Portal", JsonWaarde(json, "portal"));

                Wachtwoordportaal.BewaarStand(json);

                // In this path the trial end and erase time come from proef_tot and
                // proef_wissen_op; ProefAanvragen reads wissen_op instead.
                WriteReg("ProefTot", JsonWaarde(json, "proef_tot"));
                WriteReg("ProefWissenOp", JsonWaarde(json, "proef_wissen_op"));
                // Zodra de server meldt dat de proefsleutel gewist is, eenmalig doorgeven.
                if (JsonWaarde(json, "proef_gewist") == "1" && ReadReg("ProefGewistGemeld") != "1")
                {
                    // Setting the flag first means Wachtwoordportaal.ProefGewist is called once.
                    // ProefAanvragen clears the flag when a new trial starts, so a later erase is
                    // reported again.
                    WriteReg("ProefGewistGemeld", "1");
                    Wachtwoordportaal.ProefGewist();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Vraagt bij het cloudportaal een proef aan met de standaardduur van de server.
        /// </summary>
        public static bool ProefAanvragen(string email, out string melding, out string soort)
        {
            // Zero days and no features leave both choices to the server; ProefAanvragen then
            // sends neither field.
            return ProefAanvragen(email, 0, "", out melding, out soort);
        }

        /// <summary>
        /// Vraagt bij het cloudportaal een proef aan; dagen 0 betekent de standaard van de server.
        /// </summary>
        public static bool ProefAanvragen(string email, int dagen, string features, out string melding, out string soort)
        {
            // Both outputs are empty unless a step below sets them, so callers can read them on
            // every return path.
            melding = "";
            soort = "";

            // Bij een actieve licentie op deze pc de eigen sleutel meesturen.
            string sleutel = IsActive() ? HuidigeSleutel() : "";

            // The same full-name rule as in RegisterSeat: the long name, or the Windows login when
            // it is empty.
            string gebruiker = Environment.UserName;
            FB.Read_ini_vars();
            string volledig = string.IsNullOrEmpty(FB.ds.usernamlong) ? gebruiker : FB.ds.usernamlong;
            var velden = new Dictionary<string, string>
            {
                { "username", gebruiker },
                { "fullname", volledig },
                { "origin", Origin() },
                { "email", (email ?? "").Trim() },
                { "lang", Wachtwoordportaal.Taal() },
                { "akkoord", "1" },
                { "version", HuidigeVersie() },
            };
            // The current key is sent only when this pc is active, so a trial on an existing
            // license names that license.
            if (sleutel.Length > 0)
                velden["key"] = sleutel;
            string apparaat = Device();
            if (apparaat.Length > 0)
                velden["device"] = apparaat;
            try
            {
                // The machine id is sent as kenmerk even in a terminal session, where Device()
                // returns "" and no device field is sent.
                string kenmerk = Proefanker.MachineKenmerk();
                if (kenmerk.Length > 0)
                    velden["kenmerk"] = kenmerk;
            }
            catch (Exception) { }
            // The invariant culture keeps the number in plain digits whatever the machine's
            // culture.
            if (dagen > 0)
                velden["dagen"] = dagen.ToString(CultureInfo.InvariantCulture);
            velden["install"] = Aanbod.InstallId();
            // The demo end goes along only when no key is sent, as UTC text "yyyy-MM-dd HH:mm:ss".
            if (sleutel.Length == 0)
            {
                DateTime? demoTot = EvrizaDemo.Expiry();
                if (demoTot.HasValue)
                    velden["demo_tot"] = demoTot.Value.ToUniversalTime()
                        .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (!string.IsNullOrEmpty(features))
                velden["features"] = features;
            velden["geheim"] = "1";

            // Post sends no seat secret, unlike the check calls.
            string json = Post(EP_PROEF, velden);
            if (json == null)
            {
                melding = "offline";
                Licentielog.Schrijf("proef: geen antwoord (" + laatsteFout + ")");
                return false;
            }
            // A refusal sets melding to the server's reason or "fout". A confirm_pilot reason also
            // switches Confirm to pilot, using the address from the response.
            if (!Contains(json, "\"ok\":true"))
            {
                melding = JsonWaarde(json, "reason");
                if (melding.Length == 0)
                    melding = "fout";
                Licentielog.Schrijf("proef: geweigerd (" + melding + ")");
                if (melding == "confirm_pilot")
                    ZetConfirmStand("pilot", JsonWaarde(json, "adres"));
                return false;
            }

            soort = JsonWaarde(json, "soort");

            // Openbare proef: de server geeft een eigen sleutel
            string nieuwSleutel = Normalize(JsonWaarde(json, "key"));
            // The key to verify: the server's own trial key when soort is "proef" and that key
            // normalizes, otherwise the key that was sent. Example: not active and soort not
            // "proef" leaves bekeken empty and gives niet_bevestigd.
            bool eigenProefsleutel = soort == "proef" && nieuwSleutel.Length > 0;
            string bekeken = eigenProefsleutel ? nieuwSleutel : sleutel;
            if (bekeken.Length == 0)
            {
                melding = "niet_bevestigd";
                return false;
            }
            if (eigenProefsleutel)
            {
                // Plekgeheim bewaren vóór de controle hieronder.
                PlekgeheimBewaren(nieuwSleutel, json, "proef");
            }
            bool proefGetekend;
            // On success BevestigGetekend already stores the features, version state, license
            // fields and cache for this key.
            Status test = BevestigGetekend(bekeken, out proefGetekend);
            // Zonder getekend token wordt niets bewaard.
            if (!proefGetekend)
            {
                // Invalid maps to "fout"; Offline, or Active taken only from the cache, maps to
                // "niet_bevestigd".
                melding = test == Status.Invalid ? "fout" : "niet_bevestigd";
                Licentielog.Schrijf("proef " + soort + ": server zegt ok, maar geen getekend token (" + test + ") - niets aangezet");
                return false;
            }
            Licentielog.Schrijf("proef " + soort + " gestart op " + Licentielog.Sleutel(bekeken) + ", tot " + JsonWaarde(json, "proef_tot"));
            // The trial end is stored as sent by the server; ProefDagenOver later parses it as UTC
            // "yyyy-MM-dd HH:mm:ss".
            WriteReg("ProefTot", JsonWaarde(json, "proef_tot"));
            WriteReg("ProefWissenOp", JsonWaarde(json, "wissen_op"));
            WriteReg("ProefGewistGemeld", "");
            // Key and Active change only for a new own trial key; a trial on the existing license
            // leaves them as they were.
            if (eigenProefsleutel)
            {
                WriteReg("ProefSleutel", nieuwSleutel);
                WriteReg("Key", nieuwSleutel);
                WriteReg("Active", "1");
            }
            return true;
        }

        /// <summary>
        /// Klopt de opgegeven sleutel met de opgeslagen proefsleutel?
        /// </summary>
        public static bool IsProefSleutel(string sleutel)
        {
            // An empty stored value never matches, so without an own trial every key is reported
            // as not a trial key.
            string opgeslagen = ReadReg("ProefSleutel");
            return opgeslagen.Length > 0 && Normalize(sleutel) == opgeslagen;
        }

        /// <summary>
        /// Draait er nu een proef (opgeslagen eindtijdstip)?
        /// </summary>
        public static bool IsProef()
        {
            // Only checks that a trial end is stored, not whether it has already passed.
            return ReadReg("ProefTot").Length > 0;
        }

        public static bool ProefAfgewezen()
        {
            return ReadReg("ProefAfgewezen") == "1";
        }

        public static void ZetProefAfgewezen()
        {
            WriteReg("ProefAfgewezen", "1");
        }

        /// <summary>
        /// Tijdstip waarop de server de proefsleutel wist; leeg als dat onbekend is.
        /// </summary>
        public static string ProefWissenOp()
        {
            return ReadReg("ProefWissenOp");
        }

        /// <summary>
        /// Hele dagen tot het eindtijdstip van de lopende proef; 0 als er geen proef draait
        /// of het tijdstip niet te lezen is.
        /// </summary>
        public static int ProefDagenOver()
        {
            try
            {
                string tot = ReadReg("ProefTot");
                if (tot.Length == 0)
                    return 0;
                DateTime einde;
                // Parsed as UTC so that the subtraction from UtcNow does not depend on the time
                // zone.
                if (!DateTime.TryParseExact(tot, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out einde))
                    return 0;
                double dagen = (einde - DateTime.UtcNow).TotalDays;
                // Partial days round up. Example: 2.1 days left gives 3, 0.2 days gives 1, and a
                // passed end gives 0.
                return dagen <= 0 ? 0 : (int)Math.Ceiling(dagen);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Na een ongeldige proef: eigen proefsleutel en eindtijdstip weg.
        /// </summary>
        private static void ProefVoorbij(string key)
        {
            if (!IsProefSleutel(key))
                return;
            // Only the trial key and end are cleared: Key and Active stay as they are.
            WriteReg("ProefSleutel", "");
            WriteReg("ProefTot", "");
            Wachtwoordportaal.ProefGewist();
        }

        public static int DagenOver()
        {
            try
            {
                string e = ReadReg("ExpiresAt");
                // -1 means no usable date, both when the value is missing or "null" and when it
                // cannot be parsed.
                if (string.IsNullOrEmpty(e) || e == "null") return -1;
                DateTime dt;
                if (!DateTime.TryParse(e, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return -1;
                // Rounded up against local time. Example: 3.2 days left gives 4, and a date half a
                // day past gives 0.
                return (int)Math.Ceiling((dt - DateTime.Now).TotalDays);
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Taal van het scherm, uit de landinstelling in de opties; Engels als terugval.
        /// </summary>
        internal static string SchermTaal()
        {
            try
            {
                // Maps the stored country code to a language code as listed. Any other value, and
                // any exception, gives "en".
                switch (FB.linivar("Opties", "Country", "001"))
                {
                    case "031": return "nl";
                    case "049": return "de";
                    case "033": return "fr";
                    case "034": return "es";
                    case "039": return "it";
                    default:    return "en";
                }
            }
            catch (Exception) { return "en"; }
        }

        public static string HuidigeSleutel()
        {
            // Normalized on every read, so a stored value that is not a valid cloud key reads as
            // "".
            return Normalize(ReadReg("Key"));
        }

        public static string Product()
        {
            return ReadReg("Product");
        }

        public static string ProductNaam()
        {
            return ReadReg("ProductNaam");
        }

        /// <summary>
        /// Feature-omschrijvingen als regels voor het licentiescherm.
        /// </summary>
        public static string[] FeatureRegels()
        {
            List<string> regels = new List<string>();
            // Entries are separated by ';' and only the text after the first '|' is kept. Example:
            // "a|Export;b|Print;" gives "Export" and "Print", and the empty last part is dropped.
            foreach (string deel in ReadReg("FeaturesTekst").Split(';'))
            {
                int i = deel.IndexOf('|');
                string regel = (i >= 0 ? deel.Substring(i + 1) : deel).Trim();
                if (regel.Length > 0)
                    regels.Add(regel);
            }
            return regels.ToArray();
        }

        public static string SeatLimit()
        {
            return ReadReg("SeatLimit");
        }

        public static string SeatsGebruikt()
        {
            return ReadReg("SeatsUsed");
        }

        /// <summary>
        /// Gebruikersregel met het aantal plekken in gebruik erbij wanneer de licentie meer dan
        /// een gebruiker heeft.
        /// </summary>
        public static string GebruikersTekstMetGebruik()
        {
            string basis = GebruikersTekst();
            int limiet = 0, gebruikt;
            // Usage is added only when the limit parses and is at least 2 and the used count
            // parses and is not negative. Example: limit 5, used 3 with the default formats gives
            // "5 user(s), 3 in use".
            if (!int.TryParse(SeatLimit(), out limiet) || limiet < 2 || !int.TryParse(SeatsGebruikt(), out gebruikt) || gebruikt < 0)
                return basis;
            string fmt = FB.trkw("CL_INGEBRUIK");
            // A lookup result of "*" or an empty string is treated as missing text, and the
            // English default format is used instead.
            if (fmt == "*" || fmt == "")
                fmt = "{0} in use";
            return basis + ", " + string.Format(fmt, gebruikt);
        }
        /// <summary>
        /// Licentietype-code (0 proef, 1 een gebruiker, 2 meerdere gebruikers), afgeleid van de cachevelden.
        /// </summary>
        public static string LicentieType()
        {
            // The same rule as in BewaarLicentiegegevens, but applied to the cached Soort and
            // SeatLimit values.
            if (ReadReg("Soort") == "proef")
                return "0";

            int seats;
            return int.TryParse(SeatLimit(), out seats) && seats > 1 ? "2" : "1";
        }

        /// <summary>
        /// Beheerders van de licentie, gescheiden door komma's.
        /// </summary>
        public static string Beheerders()
        {
            return ReadReg("Beheerders");
        }

        public static string HuidigeVersie()
        {
            // Any exception while reading the version gives "", and VersieStandOphalen then skips
            // its request.
            try { return FB.Evriza_versie.Value.ToString(); }
            catch (Exception) { return ""; }
        }

        public static void VersieStandOphalen()
        {
            try
            {
                string v = HuidigeVersie();
                if (v == "") return;
                // This endpoint's answer uses the keys message and newest, while the check
                // response uses version_message and newest_version.
                string json = Get(EP_VERSIE + "?versie=" + Uri.EscapeDataString(v));
                if (json == null) return;
                string s = JsonWaarde(json, "status");
                // An answer without a status leaves the three stored version values untouched.
                if (s == "") return;
                WriteReg("VersieStand", s);
                WriteReg("VersieTekst", JsonWaarde(json, "message"));
                WriteReg("VersieNieuwste", JsonWaarde(json, "newest"));
            }
            catch (Exception) { }
        }

        public static string VersieStand() { return ReadReg("VersieStand"); }
        public static string VersieTekst() { return ReadReg("VersieTekst"); }
        public static string VersieNieuwste() { return ReadReg("VersieNieuwste"); }

        # endregion

        # region plek vrijmaken

        /// <summary>
        /// Meldt bij het cloudportaal dat deze plek vrijkomt.
        /// </summary>
        public static bool ReleaseSeat()
        {
            try
            {
                // Without a normalized key there is nothing to release, so false is returned
                // without a network call.
                string key = HuidigeSleutel();
                if (key.Length == 0)
                    return false;

                string url =
                    EP_RELEASE +
                    "?key=" + Uri.EscapeDataString(key) +
                    "&username=" + Uri.EscapeDataString(Environment.UserName) +
                    "&origin=" + Uri.EscapeDataString(Origin()) +
                    DeviceParam();
                // A plain Get without seat secret. Key and Active on this pc stay as they are
                // whatever the answer.
                string json = Get(url);
                bool gelukt = json != null && Contains(json, "\"ok\":true");
                Licentielog.Schrijf("plek vrijgeven " + Licentielog.Sleutel(key) + ": "
                    + (gelukt ? "gelukt" : json == null ? "geen antwoord (" + laatsteFout + ")" : "geweigerd (" + Kort(JsonWaarde(json, "reason")) + ")"));
                return gelukt;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Bedrijfsnaam uit de cache; leeg als er nog geen serverantwoord is geweest.
        /// </summary>
        public static string Bedrijf()
        {
            return ReadReg("Bedrijf");
        }

        public static string Contact()
        {
            return ReadReg("Contact");
        }

        /// <summary>
        /// De eerste beheerders voor het licentiescherm: het adres uit de instellingen voorop,
        /// daarna de beheerders van de licentie, tot 'max' regels met een vervolgregel
        /// voor de rest.
        /// </summary>
        public static string BeheerderRegels(int max)
        {
            List<string> adressen = new List<string>();
            string apparaatAdres = "";
            // The address from the local settings comes first; any exception while reading it
            // simply leaves it out.
            try { apparaatAdres = FB.Linivar_hash("LicProc", "LicEmailadr", "", "license_email").Trim(); } catch (Exception) { }
            if (apparaatAdres.Length > 0)
                adressen.Add(apparaatAdres);
            foreach (string deel in Beheerders().Split(','))
            {
                string gevonden = deel.Trim();
                // Duplicates are removed by exact, case-sensitive comparison, so the same address
                // in another case is listed twice.
                if (gevonden.Length > 0 && !adressen.Contains(gevonden))
                    adressen.Add(gevonden);
            }
            if (adressen.Count == 0)
                return "";
            // A max below 1 is treated as 1. Example: five addresses with max 3 show three lines
            // plus the "and 2 more" line.
            int zichtbaar = Math.Min(adressen.Count, Math.Max(1, max));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < zichtbaar; i++)
            {
                if (i > 0) sb.Append(Environment.NewLine);
                sb.Append(adressen[i]);
            }
            if (adressen.Count > zichtbaar)
            {
                string fmt = FB.trkw("CL_MEERBEHEER");
                if (fmt == "*" || fmt == "") fmt = "and {0} more";
                sb.Append(Environment.NewLine).Append(string.Format(fmt, adressen.Count - zichtbaar));
            }
            return sb.ToString();
        }

        public static string GebruikersTekst()
        {
            int aantal;
            // A missing, unparsable or zero limit is shown as 1 user.
            if (!int.TryParse(SeatLimit(), out aantal) || aantal < 1)
                aantal = 1;
            string fmt = FB.trkw("CL_GEBRUIKERS");
            if (fmt == "*" || fmt == "") fmt = "{0} user(s)";
            return string.Format(fmt, aantal);
        }

        /// <summary>
        /// Debugregel met de opgeslagen licentievelden.
        /// </summary>
        public static string Debugregel()
        {
            try
            {
                // The output includes the full license key.
                return "key=" + HuidigeSleutel()
                    + " product=" + Product()
                    + " features=" + ReadReg("Features")
                    + " tot=" + ReadReg("ExpiresAt")
                    + " status=" + ReadReg("Status")
                    + " soort=" + ReadReg("Soort")
                    + " gebruikers=" + ReadReg("SeatsUsed") + "/" + ReadReg("SeatLimit")
                    + " beheer=" + ReadReg("Beheerders")
                    + " portaal=" + ReadReg("Portal");
            }
            catch (Exception) { return ""; }
        }

        public static string ExpiresAt()
        {
            return ReadReg("ExpiresAt");
        }

        /// <summary>
        /// Staat de gevraagde feature in de opgeslagen features uit de getekende uitspraak?
        /// </summary>
        public static bool HeeftFeature(string slug)
        {
            if (string.IsNullOrEmpty(slug))
                return false;

            try
            {
                string features = ReadReg("Features");
                if (string.IsNullOrEmpty(features))
                    return false;

                // Features are stored comma-separated. Each item is trimmed and compared whole and
                // case-insensitively, so "sendready" does not match "sendready2".
                foreach (string onderdeel in features.Split(','))
                {
                    if (string.Equals(onderdeel.Trim(), slug, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Zet een licentiebewijs aan: lezen, verloop nagaan en de licentievelden bewaren.
        /// </summary>
        public static Status ActiveerBewijs(string code)
        {
            // Lees returns null for unreadable input, which is reported as Invalid before anything
            // is written.
            Licentiebewijs bewijs = EvrizaLicentiebewijs.Lees(code);
            if (bewijs == null) return Status.Invalid;
            // Een verlopen bewijs wordt niet aangezet.
            if (bewijs.Verlopen) return Status.Invalid;
            try
            {
                FB.Read_ini_vars();
                // The normalized proof is stored, so that HuidigBewijs and Check can read it again
                // later.
                WriteReg("Bewijs", EvrizaLicentiebewijs.Normaliseer(code));
                WriteReg("Key", bewijs.Sleutel);
                WriteReg("Active", "1");
                WriteReg("Features", bewijs.FeatureSlugs);
                WriteReg("Product", bewijs.Product);
                WriteReg("SeatLimit", bewijs.Seats.ToString(CultureInfo.InvariantCulture));
                // No expiry is stored as "", so OfflineGrens then uses 365 days from the last
                // contact.
                WriteReg("ExpiresAt", bewijs.Verloopt.HasValue ? bewijs.Verloopt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "");
                WriteReg("PaidUnreachable", "");
                // Clearing BewijsCheck makes the next Check go to the server instead of waiting up
                // to 20 hours.
                WriteReg("BewijsCheck", "");
                if (bewijs.Verloopt.HasValue)
                    FB.Winivar_hash("LicProc", "license_valid_until", bewijs.Verloopt.Value.ToString("dd-MM-yyyy"), "Licensevaliduntil");
                FB.Winivar_hash("LicProc", "License_Type", bewijs.LicentieType, "License_type");
                if (!string.IsNullOrEmpty(bewijs.Email))
                    FB.Winivar_hash("LicProc", "LicEmailadr", bewijs.Email, "license_email");
                // Starts the cache grace limit for the proof's key at this moment, with no server
                // contact.
                WriteCache(bewijs.Sleutel);
                return Status.Active;
            }
            catch (Exception)
            {
                return Status.Invalid;
            }
        }
        /// <summary>
        /// Het opgeslagen licentiebewijs als het te lezen en niet verlopen is, anders null.
        /// </summary>
        private static Licentiebewijs HuidigBewijs()
        {
            // Returns null both when nothing is stored and when the stored proof no longer reads
            // or has expired; callers then fall back to the cloud key.
            string ruw = ReadReg("Bewijs");
            if (string.IsNullOrEmpty(ruw)) return null;
            Licentiebewijs lees = EvrizaLicentiebewijs.Lees(ruw);
            if (lees == null || lees.Verlopen) return null;
            return lees;
        }

        /// <summary>
        /// Draait deze pc op een geldig licentiebewijs?
        /// </summary>
        public static bool OpBewijs()
        {
            return HuidigBewijs() != null;
        }

        # endregion

        # region overname van een oude code

        /// <summary>
        /// Vraagt bij het portaal de sleutel op die bij een oude code hoort en meldt deze plek
        /// daarmee aan.
        /// </summary>
        public static bool ProbeerOvernameMetCode(string code)
        {
            try
            {
                if (string.IsNullOrEmpty(code)) return false;
                FB.IniFile(null);
                code = code.Trim();
                // Input that does not look like an old code is rejected before any hash is made or
                // any request is sent.
                if (!CryptoOverblijfsel.LijktCode(code)) return false;
                string id = CryptoOverblijfsel.Id(code);
                string hash = CryptoOverblijfsel.Hash(code);
                if (hash.Length == 0) return false;
                // Only the code's id, a hash of it and its e-mail are sent, not the code itself.
                string json = Get(API_BASE + "/crypto-claim?crypto_id=" + Uri.EscapeDataString(id)
                    + "&code_hash=" + Uri.EscapeDataString(hash)
                    + "&code_email=" + Uri.EscapeDataString(CryptoOverblijfsel.Email(code)));
                if (json == null) return false;
                if (!Contains(json, "\"gevonden\":true")) return false;
                string korteSleutel = JsonWaarde(json, "key");
                string langeSleutel = JsonWaarde(json, "long_key");
                // The short key must normalize to the cloud form, otherwise nothing is activated.
                if (Normalize(korteSleutel).Length == 0) return false;
                // De lange sleutel eerst aanzetten.
                if (!string.IsNullOrEmpty(langeSleutel))
                    ActiveerBewijs(langeSleutel);
                // The result of ActiveerBewijs above is not checked; registration of the short key
                // runs either way.
                Status regStatus = RegisterSeat(korteSleutel);
                // If registration fails, success still counts when a long key was given and Active
                // reads "1", which a successful ActiveerBewijs sets. An Active value already
                // present before this call also satisfies the test.
                if (regStatus == Status.Active) return true;
                // De lange sleutel is los al aangezet: toch melden als de pc er licentie op heeft.
                return !string.IsNullOrEmpty(langeSleutel) && IsActive();
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Lijkt de invoer op een oude losse sleutel (minstens 40 tekens base64 of hex)?
        /// </summary>
        public static bool LijktOudeSleutel(string invoer)
        {
            if (string.IsNullOrEmpty(invoer)) return false;
            string x = invoer.Trim();
            // Anything shorter than 40 characters after trimming is not an old key.
            if (x.Length < 40) return false;
            // Cloud keys and license proofs are excluded first, so a valid key of either kind is
            // never taken for an old one.
            if (IsCloudKey(x)) return false;
            if (EvrizaLicentiebewijs.IsBewijs(x)) return false;
            foreach (char c in x)
            {
                // Only base64, base64url and hex characters, plus spaces and line breaks, are
                // allowed. A single other character rejects the whole input.
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '+' || c == '/' || c == '=' || c == '-' || c == '_' || c == '\r' || c == '\n'
                    || c == ' ';
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// Er staat een oude code op deze pc en deze pc heeft geen eigen licentie.
        /// </summary>
        public static bool OudeLicentieAanwezig()
        {
            // Both conditions must hold: this pc is not active and an old code can be read.
            return !IsActive() && CryptoOverblijfsel.LeesCode().Length > 0;
        }

        # endregion
        /// <summary>
        /// De code overnemen mag alleen bij een pc zonder eigen licentie.
        /// </summary>
        public static bool OvernameMogelijk()
        {
            return !IsActive();
        }

        /// <summary>
        /// De keuze van de klant om de code wel of niet over te nemen: "1" voor ja, anders de tijd
        /// van de weigering; leeg zolang er nog niet gekozen is.
        /// </summary>
        public static string OvernameToestemming()
        {
            return ReadReg("OvernameToestemming");
        }

        public static void ZetOvernameToestemming(bool ja)
        {
            // A "no" is stored as its time, so only the exact value "1" passes the consent test in
            // ProbeerOvernameVanCrypto.
            WriteReg("OvernameToestemming", ja ? "1" : DateTime.Now.ToString(TimeFmt));
        }

        /// <summary>
        /// Wanneer de overname voor het laatst geprobeerd is en hoe die afliep.
        /// Leeg zolang nog niet geprobeerd.
        /// </summary>
        public static string OvernameStand()
        {
            // Empty until ProbeerOvernameVanCrypto has sent a request; then the attempt time plus
            // the last stored outcome.
            string wanneer = ReadReg("OvernamePoging");
            if (wanneer.Length == 0)
                return "";
            return wanneer + ": " + ReadReg("OvernameUitkomst");
        }

        /// <summary>
        /// Overname nu proberen: de wachttijd en de vorige uitkomst worden eerst gewist.
        /// </summary>
        public static bool ProbeerOvernameNu()
        {
            try
            {
                if (IsActive())
                    return false;
                if (CryptoOverblijfsel.LeesCode().Length == 0)
                    return false;
                // Clearing ClaimTry removes the 20-hour wait, and clearing OvernameUitkomst
                // removes a stored "niet gevonden" that would block the attempt. Consent is still
                // required.
                WriteReg("ClaimTry", "");
                WriteReg("OvernameUitkomst", "");
            }
            catch (Exception) { return false; }
            return ProbeerOvernameVanCrypto();
        }

        /// <summary>
        /// Neemt met toestemming de sleutel over die bij de oude code op deze pc hoort;
        /// hooguit eens per 20 uur.
        /// </summary>
        public static bool ProbeerOvernameVanCrypto()
        {
            try
            {
                // The gates run in this order: not active, consent "1", no earlier "not found"
                // outcome, and more than 20 hours since the last try.
                if (IsActive())
                    return false;
                FB.IniFile(null);
                if (OvernameToestemming() != "1")
                    return false;
                // After a "not found" answer no automatic attempt is made again until
                // ProbeerOvernameNu clears the outcome.
                if (ReadReg("OvernameUitkomst").StartsWith("niet gevonden"))
                    return false;
                if (Recent("ClaimTry", 20))
                    return false;
                // The try time is written before the network call, so a failed or offline attempt
                // also waits 20 hours.
                WriteReg("ClaimTry", DateTime.Now.ToString(TimeFmt));

                string code = CryptoOverblijfsel.LeesCode();
                if (code.Length == 0)
                    return false;
                string id = CryptoOverblijfsel.Id(code);
                string hash = CryptoOverblijfsel.Hash(code);
                if (hash.Length == 0)
                    return false;

                // OvernamePoging is only stamped once a request is really about to be sent.
                WriteReg("OvernamePoging", DateTime.Now.ToString(TimeFmt));
                string json = Get(API_BASE + "/crypto-claim?crypto_id=" + Uri.EscapeDataString(id)
                    + "&code_hash=" + Uri.EscapeDataString(hash)
                    + "&code_email=" + Uri.EscapeDataString(CryptoOverblijfsel.Email(code)));
                if (json == null)
                {
                    WriteReg("OvernameUitkomst", "geen verbinding");
                    return false;
                }
                if (!Contains(json, "\"gevonden\":true"))
                {
                    WriteReg("OvernameUitkomst", "niet gevonden op de server");
                    return false;
                }
                string key = JsonWaarde(json, "key");
                string langeSleutel = JsonWaarde(json, "long_key");
                if (Normalize(key).Length == 0)
                {
                    WriteReg("OvernameUitkomst", "geen sleutel in het antwoord");
                    return false;
                }
                WriteReg("OvernameUitkomst", "sleutel ontvangen");
                // De lange sleutel eerst aanzetten.
                if (!string.IsNullOrEmpty(langeSleutel))
                    ActiveerBewijs(langeSleutel);
                // The long key is activated first, so OpBewijs below can keep the license even
                // when seat registration fails.
                Status registratie = RegisterSeat(key);
                // A failed registration without a proof clears Active and Key, so the takeover
                // leaves nothing half switched on.
                if (registratie != Status.Active && !OpBewijs())
                {
                    // Aanmelden mislukt en geen bewijs: niets aan laten staan.
                    WriteReg("Active", "");
                    WriteReg("Key", "");
                    return false;
                }
                // The old code's id and the time are recorded only on success.
                WriteReg("OvergezetVan", id);
                WriteReg("OvergezetOp", DateTime.Now.ToString(TimeFmt));
                return true;
            }
            catch (Exception) { return false; }
        }
        #region controle van de coulance-rekenregels

        /// <summary>
        /// Zelftest van de coulance-regels. Leeg als alle gevallen kloppen, anders een
        /// omschrijving van het eerste geval dat faalt. De registerwaarden worden na afloop hersteld.
        /// </summary>
        public static string CoulanceZelftest()
        {
            // Runs the grace rules against the real registry section. The five values listed are
            // saved first and written back in finally.
            FB.IniFile(null);
            string[] hetBewaren = new string[] { "Key", "Active", "Cache", "ExpiresAt", "Bewijs" };
            var vooraf = new Dictionary<string, string>();
            foreach (string n in hetBewaren) vooraf[n] = ReadReg(n);
            try
            {
                // The proof is cleared and a fresh cache is written for the test key, so every
                // case starts from a verified contact made just now.
                WriteReg("Bewijs", "");
                WriteReg("Key", "FBR-ZELFT-ESTXX");
                WriteReg("Active", "1");
                WriteCache("FBR-ZELFT-ESTXX");

                // 1: lopende licentie, verse cache
                WriteReg("ExpiresAt", DateTime.Now.AddDays(200).ToString("yyyy-MM-dd HH:mm:ss"));
                // Case 1: expiry 200 days ahead gives a limit at 230 days ahead, so Active.
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != Status.Active)
                    return "1: verse cache met lopende licentie hoort Active te zijn";

                // 2: licentie lopend, 100 dagen geen servercontact
                SchrijfCacheMetLeeftijd("FBR-ZELFT-ESTXX", 100);
                // Case 2: with an expiry date, the limit is expiry plus 30 days whatever the cache
                // age, so 100 days without contact is still Active.
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != Status.Active)
                    return "2: 100 dagen offline met lopende licentie hoort Active te zijn";

                // 3: einddatum 10 dagen gepasseerd, binnen de marge
                WriteReg("ExpiresAt", DateTime.Now.AddDays(-10).ToString("yyyy-MM-dd HH:mm:ss"));
                // Case 3: expiry 10 days ago plus 30 days of margin gives a limit 20 days ahead,
                // so still Active.
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != Status.Active)
                    return "3: 10 dagen na de einddatum hoort de marge nog te gelden";

                // 4: einddatum 60 dagen gepasseerd, buiten de marge
                WriteReg("ExpiresAt", DateTime.Now.AddDays(-60).ToString("yyyy-MM-dd HH:mm:ss"));
                // Case 4: expiry 60 days ago plus 30 gives a limit 30 days ago, so the cache must
                // return null.
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != null)
                    return "4: 60 dagen na de einddatum hoort de cache niet meer te tellen";

                // 5: abonnement zonder einddatum, 100 dagen offline
                WriteReg("ExpiresAt", "");
                // Case 5: without an expiry, the limit is last contact plus 365 days; 100 days is
                // inside it.
                SchrijfCacheMetLeeftijd("FBR-ZELFT-ESTXX", 100);
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != Status.Active)
                    return "5: abonnement zonder einddatum hoort 365 dagen coulance te krijgen";

                // 6: abonnement zonder einddatum, 400 dagen zonder contact: buiten de marge
                SchrijfCacheMetLeeftijd("FBR-ZELFT-ESTXX", 400);
                // Case 6: 400 days is past the 365-day limit, so null.
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != null)
                    return "6: na 400 dagen zonder enig servercontact hoort het op te houden";

                // 7: cache van een andere sleutel mag niet tellen
                WriteReg("ExpiresAt", DateTime.Now.AddDays(200).ToString("yyyy-MM-dd HH:mm:ss"));
                // Case 7: the cache now holds another key's hash, and the first 8 bytes differ, so
                // the test key gets null even within the limit.
                WriteCache("FBR-ANDER-EXXXX");
                if (GetCachedStatus("FBR-ZELFT-ESTXX") != null)
                    return "7: een cache van een andere sleutel hoort niet te tellen";

                return "";
            }
            catch (Exception err)
            {
                return "uitzondering: " + err.Message;
            }
            finally
            {
                // Runs on every return and on exceptions too. Values that did not exist before
                // come back as empty strings, because ReadReg gives "" and WriteReg writes it.
                foreach (string n in hetBewaren) WriteReg(n, vooraf[n]);
            }
        }

        /// <summary>
        /// Zelfde cachevorm als WriteCache, maar met een tijdstempel in het verleden: simuleert
        /// dat er al dat aantal dagen geen contact met de licentieserver is geweest.
        /// </summary>
        private static void SchrijfCacheMetLeeftijd(string key, int dagen)
        {
            // The payload layout must match WriteCache exactly: 8 bytes of key hash, 8 bytes of
            // UTC ticks, then 4 marker bytes.
            byte[] keyHash = Sha256(key);
            byte[] ticks = BitConverter.GetBytes(DateTime.UtcNow.AddDays(-dagen).Ticks);
            byte[] marker = BitConverter.GetBytes(CACHE_MARKER);
            byte[] payload = new byte[20];
            Array.Copy(keyHash, 0, payload, 0, 8);
            Array.Copy(ticks, 0, payload, 8, 8);
            Array.Copy(marker, 0, payload, 16, 4);
            byte[] encrypted = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            WriteReg("Cache", Convert.ToBase64String(encrypted));
        }

        #endregion

        #region registertest

        /// <summary>
        /// Wist de licentievelden en de stoptijd; geeft de namen van de gewiste velden terug.
        /// </summary>
        public static string TestReset()
        {
            // Only these names are cleared. Values such as SeatKey, trial, request and version
            // values stay as they are.
            string[] waarden = {
                "Active", "Key", "Bewijs", "Features", "Product", "SeatLimit",
                "Bedrijf", "Contact", "ExpiresAt", "Cache", "PaidUnreachable",
                "BewijsCheck", "ClaimTry", "OvergezetVan", "OvergezetOp"
            };
            FB.IniFile(null);
            StringBuilder wissen = new StringBuilder();
            foreach (string naam in waarden)
            {
                // Values that are already empty are skipped, so the result lists only what was
                // really cleared. Example: "Active, Key".
                if (ReadReg(naam) == "") continue;
                if (wissen.Length > 0) wissen.Append(", ");
                wissen.Append(naam);
                WriteReg(naam, "");
            }
            // Ook de stoptijd leegmaken.
            try
            {
                FB.Read_ini_vars();
                FB.ds.time_stop_processing = "";
                FB.Save_stop_time();
            }
            catch (Exception) { }
            return wissen.ToString();
        }

        #endregion

        /// <summary>SHA-256 van een tekst als hex.</summary>
        private static string Sha256Hex(string tekst)
        {
            try
            {
                // The input is trimmed and null becomes "", so " x " and "x" give the same
                // 64-character lowercase hex text.
                byte[] hash = Sha256((tekst ?? "").Trim());
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static bool Recent(string naam, int uren)
        {
            string raw = ReadReg(naam);
            DateTime t;
            // A missing or unparsable timestamp counts as not recent, so the action it guards goes
            // ahead.
            if (string.IsNullOrEmpty(raw) ||
                !DateTime.TryParseExact(raw, TimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return false;
            // Example: a timestamp 19 hours old with uren 20 gives true. A timestamp in the future
            // also gives true.
            return t > DateTime.Now.AddHours(-uren);
        }

        /// <summary>
        /// Retourneert null als de server niet bereikbaar is.
        /// </summary>
        private static string Get(string url)
        {
            try
            {
                // The reason is reset on every call, so a log line never shows the failure of an
                // earlier request.
                laatsteFout = "";
                int code;
                // The response body is returned and the status code output is not used; only an
                // exception makes the result null.
                return ApiHttp.Doe(url, "GET", null, API_TIMEOUT_MS, API_KEY, null, out code);
            }
            catch (Exception ex)
            {
                laatsteFout = Reden(ex);
                return null;
            }
        }

        private static string Reden(Exception ex)
        {
            // Example reasons: "http 503" for a WebException that carries an HTTP response, the
            // WebException status name when there is no response, otherwise the exception's type
            // name.
            WebException w = ex as WebException;
            if (w != null && w.Response is HttpWebResponse)
                return "http " + (int)((HttpWebResponse)w.Response).StatusCode;
            if (w != null) return w.Status.ToString();
            return ex.GetType().Name;
        }

        /// <summary>
        /// Als Get, maar met het plekgeheim meegestuurd. Retourneert null als de server niet bereikbaar is.
        /// </summary>
        private static string GetMetGeheim(string url)
        {
            try
            {
                laatsteFout = "";
                int code;
                // SeatGeheim() gives "" when no secret has been stored yet.
                return ApiHttp.Doe(url, "GET", null, API_TIMEOUT_MS, API_KEY, SeatGeheim(), out code);
            }
            catch (Exception ex)
            {
                laatsteFout = Reden(ex);
                return null;
            }
        }

        private static string Post(string url, Dictionary<string, string> velden)
        {
            try
            {
                laatsteFout = "";
                int code;
                // Same pattern as Get, but the fields go as a POST body and no seat secret is
                // sent.
                return ApiHttp.Doe(url, "POST", velden, API_TIMEOUT_MS, API_KEY, null, out code);
            }
            catch (Exception ex)
            {
                laatsteFout = Reden(ex);
                return null;
            }
        }

        private static bool Contains(string json, string token)
        {
            // Case-insensitive substring test on the raw text; a null response never matches.
            return json != null && json.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        #region cache

        private static void WriteCache(string key)
        {
            try
            {
                // Only the first 8 bytes of the key's SHA-256 go into the payload, enough to tell
                // keys apart without storing the key.
                byte[] keyHash = Sha256(key);
                byte[] ticks = BitConverter.GetBytes(DateTime.UtcNow.Ticks);
                byte[] marker = BitConverter.GetBytes(CACHE_MARKER);

                byte[] payload = new byte[20];
                Array.Copy(keyHash, 0, payload, 0, 8);
                Array.Copy(ticks, 0, payload, 8, 8);
                Array.Copy(marker, 0, payload, 16, 4);

                // DPAPI with CurrentUser scope: only the same Windows user profile can unprotect
                // the value. Failures are ignored, which leaves the previous Cache in place.
                byte[] encrypted = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
                WriteReg("Cache", Convert.ToBase64String(encrypted));
            }
            catch
            {
            }
        }

        private static Status? GetCachedStatus(string key)
        {
            try
            {
                // Returns only Active or null, never another status. Callers map null to Offline
                // or to a log text.
                string raw = ReadReg("Cache");
                if (string.IsNullOrEmpty(raw))
                    return null;

                byte[] encrypted = Convert.FromBase64String(raw);
                // A value protected under another user, or damaged base64, throws, and the catch
                // turns that into null.
                byte[] payload = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);

                if (payload.Length < 20)
                    return null;

                if (BitConverter.ToUInt32(payload, 16) != CACHE_MARKER)
                    return null;

                long last = BitConverter.ToInt64(payload, 8);
                DateTime lastUtc = new DateTime(last, DateTimeKind.Utc);

                // The grace limit is tested before the key hash, and both must pass for Active.
                if (!Coulance(lastUtc))
                    return null;

                byte[] savedHash = Sha256(key);
                // Comparing the first 8 hash bytes ties the cache to the key that was verified, so
                // switching keys does not inherit another key's grace.
                for (int i = 0; i < 8; i++)
                {
                    if (payload[i] != savedHash[i])
                        return null;
                }

                return Status.Active;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Offline grace period: is the moment of the last successful server contact still within
        /// the limit given by OfflineGrens?
        /// </summary>
        private static bool Coulance(DateTime laatsteControleUtc)
        {
            // The limit is compared with local time, because OfflineGrens returns a local or
            // unspecified time.
            return DateTime.Now <= OfflineGrens(laatsteControleUtc, ReadReg("ExpiresAt"));
        }

        /// <summary>
        /// Grens van de coulance-regels: bij een abonnement met einddatum 30 dagen na die datum,
        /// anders 365 dagen na het laatste serverbericht.
        /// </summary>
        public static DateTime OfflineGrens(DateTime laatsteControleUtc, string expiresAt)
        {
            // Example: ExpiresAt 10 days ago gives a limit 20 days ahead. Without a parsable date,
            // a last contact 100 days ago gives a limit 265 days ahead.
            DateTime eind;
            if (!string.IsNullOrEmpty(expiresAt) && expiresAt != "null"
                && DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out eind))
                return eind.AddDays(MARGE_DAGEN);
            // The UTC contact time is turned into local time, so the comparison with DateTime.Now
            // in Coulance is like with like.
            return laatsteControleUtc.ToLocalTime().AddDays(OFFLINE_GRACE_DAYS);
        }

        /// <summary>
        /// Mag er verwerkt worden? Alleen bij Active.
        /// </summary>
        public static bool MagVerwerken(Status s)
        {
            return s == Status.Active;
        }

        /// <summary>
        /// Laatste verificatie met de server volgens de cache. Met een andere sleutel
        /// levert dit niets op.
        /// </summary>
        public static DateTime? LaatsteContactUtc()
        {
            try
            {
                // The same checks as GetCachedStatus but without the grace limit, and against the
                // currently stored key.
                string raw = ReadReg("Cache");
                if (string.IsNullOrEmpty(raw))
                    return null;
                byte[] payload = ProtectedData.Unprotect(Convert.FromBase64String(raw), null, DataProtectionScope.CurrentUser);
                if (payload.Length < 20 || BitConverter.ToUInt32(payload, 16) != CACHE_MARKER)
                    return null;
                // A stored key that does not normalize is hashed as "", so an existing cache then
                // normally reads as no contact.
                byte[] savedHash = Sha256(HuidigeSleutel());
                for (int i = 0; i < 8; i++)
                    if (payload[i] != savedHash[i])
                        return null;
                return new DateTime(BitConverter.ToInt64(payload, 8), DateTimeKind.Utc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Grens op basis van de laatste cache-verificatie.</summary>
        public static DateTime? OfflineGrensNu()
        {
            // Null means there is no verified contact for the current key, and then there is no
            // limit to report.
            DateTime? laatste = LaatsteContactUtc();
            return laatste == null ? (DateTime?)null : OfflineGrens(laatste.Value, ReadReg("ExpiresAt"));
        }

        #endregion

        private static byte[] Sha256(string s)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null is hashed as the empty string; text is encoded as UTF-8 before hashing.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
            }
        }

        /// <summary>
        /// Registerpad van de cloudlicentievelden.
        /// </summary>
        private static string SectionPath()
        {
            // Every read and write goes through this, so the section always lies under the path
            // returned by FB.IniFile(null) within HKEY_CURRENT_USER.
            string root = FB.IniFile(null);
            return root + "\\LicProcCloud";
        }

        internal static string SeatGeheim()
        {
            return ReadReg("SeatKey") ?? "";
        }

        /// <summary>
        /// Het plekgeheim op de pc: alleen bewaren, nooit wissen bij een antwoord zonder veld.
        /// Een wijziging van de stand wordt gelogd.
        /// </summary>
        private static void PlekgeheimBewaren(string key, string json, string waar)
        {
            // Three states: "heeft" (a secret is stored), "wacht" (the server asks this seat to
            // wait for approval) and "geen". A response without a secret never erases a stored
            // one.
            string geheim = JsonWaarde(json, "seat_secret");
            string stand;
            if (!string.IsNullOrEmpty(geheim))
            {
                WriteReg("SeatKey", geheim);
                stand = "heeft";
                Licentielog.Schrijf("plek " + Licentielog.Sleutel(key) + ": plekgeheim ontvangen bij " + waar + " voor " + Origin());
            }
            else if (Contains(json, "\"seat_secret_wacht\":true"))
                stand = "wacht";
            else
                stand = SeatGeheim().Length > 0 ? "heeft" : "geen";
            // The state is only logged when it changes, except that each received secret is logged
            // as it arrives.
            if (ReadReg("PlekStand") == stand)
                return;
            WriteReg("PlekStand", stand);
            if (stand == "wacht")
                Licentielog.Schrijf("plek " + Licentielog.Sleutel(key) + ": " + Origin() + " wacht op goedkeuring door de beheerder (portaal en Confirm werken pas daarna)");
            else if (stand == "geen")
                Licentielog.Schrijf("plek " + Licentielog.Sleutel(key) + ": " + Origin() + " heeft geen plekgeheim en de server laat hem niet wachten; portaal en Confirm werken hier niet");
        }

        private static void WriteReg(string name, string value)
        {
            try
            {
                // CreateSubKey creates the section on the first write; null values are stored as
                // "". Errors are swallowed, so a failed write leaves the old value for later
                // reads.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SectionPath()))
                {
                    if (key != null)
                        key.SetValue(name, value ?? "");
                }
            }
            catch
            {
            }
        }

        private static string ReadReg(string name)
        {
            try
            {
                // A missing section, a missing value or a non-string value all read as "", so
                // callers only need to test for an empty string.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SectionPath()))
                {
                    return (key != null ? key.GetValue(name) as string : null) ?? "";
                }
            }
            catch
            {
                return "";
            }
        }

        #region wachtplek

        public enum Aanvraaguitkomst
        {
            Verstuurd,
            Ongeldig,
            Offline
        }

        public enum Aanvraagstand
        {
            Geen,
            Wacht,
            Afgesloten,
            Goedgekeurd
        }

        /// <summary>
        /// Only Active lets MagVerwerken allow processing. Offline and LimitReached block it just
        /// like Invalid.
        /// </summary>
        public enum Status
        {
            Active,
            Invalid,
            LimitReached,
            Offline
        }

        /// <summary>
        /// Een aanvraag indienen voor een licentie. De server geeft een aanvraagnummer en een
        /// geheim terug; het geheim wordt beschermd bewaard om later de stand op te vragen.
        /// </summary>
        public static Aanvraaguitkomst AanvraagVersturen(string adres)
        {
            adres = (adres ?? "").Trim();
            // Rules: after trimming, 1 to 190 characters and an '@' that is not the first
            // character. Example: "@x" is rejected without a network call.
            if (adres.Length == 0 || adres.Length > 190 || adres.IndexOf('@') <= 0)
                return Aanvraaguitkomst.Ongeldig;
            // The device field is sent even when empty, unlike the query-string calls that leave
            // it out.
            var velden = new Dictionary<string, string>
            {
                { "email", adres },
                { "username", Environment.UserName },
                { "origin", Origin() },
                { "device", Device() },
                { "app", "suite" }
            };
            string json;
            try
            {
                laatsteFout = "";
                int code;
                // ApiHttp.Doe is called directly here, so the WebException can be caught and its
                // error body read.
                json = ApiHttp.Doe(EP_AANVRAGEN, "POST", velden, API_TIMEOUT_MS, API_KEY, null, out code);
            }
            catch (WebException w)
            {
                string inh = FoutInhoud(w);
                // Only the aanvraag_invoer code in the error body means bad input; any other
                // failure counts as Offline.
                if (Contains(inh, "aanvraag_invoer"))
                {
                    Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(adres) + ": geweigerd, adres of Windows-naam ongeldig (aanvraag_invoer)");
                    return Aanvraaguitkomst.Ongeldig;
                }
                Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(adres) + ": geen antwoord (" + Reden(w) + ")");
                return Aanvraaguitkomst.Offline;
            }
            catch (Exception ex)
            {
                Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(adres) + ": geen antwoord (" + Reden(ex) + ")");
                return Aanvraaguitkomst.Offline;
            }
            string id = JsonWaarde(json, "aanvraag");
            string geheim = JsonWaarde(json, "geheim");
            // A success answer without ok, id or secret is reported as Offline rather than
            // Ongeldig.
            if (!(Contains(json, "\"ok\":true") && !string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(geheim)))
            {
                Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(adres) + ": onverwacht antwoord (" + Kort(JsonWaarde(json, "code")) + ")");
                return Aanvraaguitkomst.Offline;
            }
            WriteReg("AanvraagId", id);
            // The request secret is stored DPAPI-protected; AanvraagNakijken decrypts it again
            // with Ontsleutel.
            WriteReg("AanvraagGeheim", Bescherm(geheim));
            WriteReg("AanvraagAdres", adres);
            WriteReg("AanvraagOp", DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture));
            // Clearing the last-checked time makes MinutenGeleden return its maximum, so the first
            // poll is never throttled.
            WriteReg("AanvraagNakeken", "");
            WriteReg("AanvraagStand", "wacht");
            Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(adres) + ": verstuurd voor " + Origin()
                + " (de server zegt niet of het adres bij een licentie hoort)");
            return Aanvraaguitkomst.Verstuurd;
        }

        /// <summary>
        /// Stand van de aanvraag die op deze pc openstaat. Afgesloten geldt ook voor een
        /// verlopen aanvraag.
        /// </summary>
        public static Aanvraagstand AanvraagStand()
        {
            // Goedgekeurd is never returned here; only AanvraagNakijken reports it, after which
            // the request is forgotten.
            if (ReadReg("AanvraagId").Length == 0)
                return Aanvraagstand.Geen;
            // A request older than 14 days counts as closed even when the server never said so.
            if (ReadReg("AanvraagStand") == "afgesloten" || AanvraagVerlopen())
                return Aanvraagstand.Afgesloten;
            return Aanvraagstand.Wacht;
        }

        /// <summary>Windows-account waar deze pc voor aanvraagt.</summary>
        public static string AanvraagHerkomst()
        {
            return Origin();
        }

        public static string AanvraagAdres()
        {
            return ReadReg("AanvraagAdres");
        }

        public static void AanvraagVergeten()
        {
            foreach (string naam in new[] { "AanvraagId", "AanvraagGeheim", "AanvraagAdres", "AanvraagOp", "AanvraagNakeken", "AanvraagStand" })
                WriteReg(naam, "");
        }

        /// <summary>
        /// Kijkt bij de server of de aanvraag goedgekeurd is en meldt dan de plek aan met de
        /// opgehaalde sleutel. Zonder 'direct' hooguit eens per paar minuten.
        /// </summary>
        public static Aanvraagstand AanvraagNakijken(bool direct)
        {
            string id = ReadReg("AanvraagId");
            if (id.Length == 0)
                return Aanvraagstand.Geen;
            // Once this pc is active, an open request no longer matters and all its values are
            // cleared.
            if (IsActive())
            {
                Licentielog.Schrijf("aanvraag: vergeten, deze pc heeft al een actieve licentie");
                AanvraagVergeten();
                return Aanvraagstand.Geen;
            }
            if (AanvraagStand() == Aanvraagstand.Afgesloten)
                return Aanvraagstand.Afgesloten;
            // In het eerste uur na het versturen elke minuut kijken, daarna om de 5 minuten
            int kijkMinuten = MinutenGeleden("AanvraagOp") < AANVRAAG_VERS_MINUTEN
                ? AANVRAAG_NAKIJKEN_VERS_MINUTEN : AANVRAAG_NAKIJKEN_MINUTEN;
            // direct skips the throttle. Example: sent 90 minutes ago and last checked 3 minutes
            // ago gives a 5-minute interval, so Wacht is returned without a network call.
            if (!direct && MinutenGeleden("AanvraagNakeken") < kijkMinuten)
                return Aanvraagstand.Wacht;
            // The check time is written before the request, so failed attempts are throttled too.
            WriteReg("AanvraagNakeken", DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture));
            string json;
            try
            {
                laatsteFout = "";
                // The decrypted secret goes in a request header. If decryption fails, an empty
                // value is sent.
                var koppen = new Dictionary<string, string>
                {
                    { "X-Evriza-Aanvraag", Ontsleutel(ReadReg("AanvraagGeheim")) }
                };
                int code;
                json = ApiHttp.Doe(EP_AANVRAAG_STATUS + "?aanvraag=" + Uri.EscapeDataString(id),
                    "GET", null, API_TIMEOUT_MS, API_KEY, null, koppen, out code);
            }
            catch (Exception ex)
            {
                // Any failure keeps the request open as Wacht, to be retried on a later poll.
                laatsteFout = Reden(ex);
                return Aanvraagstand.Wacht;
            }
            // Only "afgesloten" and "goedgekeurd" change the state; any other status leaves the
            // request waiting.
            string status = JsonWaarde(json, "status");
            if (status == "afgesloten")
            {
                if (ReadReg("AanvraagStand") != "afgesloten")
                    Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(AanvraagAdres()) + ": afgesloten (niet goedgekeurd, vervallen of niet bekend)");
                WriteReg("AanvraagStand", "afgesloten");
                return Aanvraagstand.Afgesloten;
            }
            if (status != "goedgekeurd")
                return Aanvraagstand.Wacht;
            string sleutel = JsonWaarde(json, "key");
            // An approval without a valid cloud key is treated as still waiting, so the next poll
            // asks again.
            if (!IsCloudKey(sleutel))
            {
                Licentielog.Schrijf("aanvraag: goedgekeurd, maar zonder bruikbare sleutel in het antwoord");
                return Aanvraagstand.Wacht;
            }
            Licentielog.Schrijf("aanvraag naar " + AdresVoorLog(AanvraagAdres()) + ": goedgekeurd, " + Licentielog.Sleutel(sleutel)
                + " opgehaald; aanmelden");
            // The request is forgotten only when registration gives Active. Any other result keeps
            // it, so a later poll registers again with the key fetched anew.
            Status regStatus = RegisterSeat(sleutel);
            if (regStatus == Status.Active)
            {
                AanvraagVergeten();
                return Aanvraagstand.Goedgekeurd;
            }
            Licentielog.Schrijf("aanvraag: aanmelden met de opgehaalde sleutel gaf " + regStatus + "; later opnieuw");
            return Aanvraagstand.Wacht;
        }

        /// <summary>
        /// Gives other classes in the assembly access to values in this same registry section.
        /// </summary>
        internal static string LeesStand(string naam) { return ReadReg(naam); }
        internal static void SchrijfStand(string naam, string waarde) { WriteReg(naam, waarde); }

        private static bool AanvraagVerlopen()
        {
            DateTime op;
            // An unreadable send time never counts as expired. Example: a request sent 15 days ago
            // is past the 14 days.
            if (!DateTime.TryParseExact(ReadReg("AanvraagOp"), TimeFmt, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out op))
                return false;
            return op.AddDays(AANVRAAG_GELDIG_DAGEN) < DateTime.Now;
        }

        private static double MinutenGeleden(string naam)
        {
            DateTime op;
            // A missing timestamp gives double.MaxValue, which is larger than any interval, so
            // checks guarded by it go ahead.
            if (!DateTime.TryParseExact(ReadReg(naam), TimeFmt, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out op))
                return double.MaxValue;
            return (DateTime.Now - op).TotalMinutes;
        }

        /// <summary>Alleen het domein van het adres, voor in een logregel.</summary>
        private static string AdresVoorLog(string adres)
        {
            // Only the domain after the last '@' reaches the log, prefixed with "...@"; input
            // without '@' is logged as "(geen adres)".
            int apen = (adres ?? "").LastIndexOf('@');
            return apen < 0 ? "(geen adres)" : "...@" + adres.Substring(apen + 1);
        }

        /// <summary>
        /// De inhoud van een foutantwoord, gelezen als UTF-8; leeg als er geen antwoord is.
        /// </summary>
        private static string FoutInhoud(WebException ex)
        {
            try
            {
                // Without an HTTP response (for example after a timeout) there is no body, and ""
                // is returned.
                if (ex.Response == null)
                    return "";
                using (StreamReader leesr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                    return leesr.ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string Bescherm(string tekst)
        {
            try
            {
                // A protection failure stores "", which Ontsleutel later turns back into "".
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(tekst), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string Ontsleutel(string opgeslagen)
        {
            try
            {
                // Returns "" for empty or damaged input and for a value protected by another
                // Windows user.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(opgeslagen), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }

        #endregion

        #region Send_Ready-plek

        /// <summary>
        /// Bewaart de Send_Ready- en Confirm-stand uit een serverantwoord.
        /// </summary>
        private static void BewaarPlekstand(string json)
        {
            WriteReg("SrLicentie", JsonWaarde(json, "sr_licentie"));
            WriteReg("SrVrij", JsonWaarde(json, "sr_vrij"));
            WriteReg("ConfirmAan", JsonWaarde(json, "confirm_aan"));
            // ZetConfirmStand ignores states other than "pilot" and "open", so a response without
            // confirm_stand leaves the stored state unchanged.
            ZetConfirmStand(JsonWaarde(json, "confirm_stand"), JsonWaarde(json, "confirm_pilot_adres"));
        }

        /// <summary>Staat Confirm in de pilotstand (alles behalve "open")?</summary>
        public static bool ConfirmPilot()
        {
            // Anything but "open" counts as pilot, including the empty value before any server
            // answer.
            return ReadReg("ConfirmStand") != "open";
        }

        public static string ConfirmPilotAdres()
        {
            string vast = ReadReg("ConfirmPilotAdres").Trim();
            // A stored address is used only when its '@' is not first and it contains no space,
            // '?', '&' or line break; otherwise the fallback constant is returned.
            return vast.IndexOf('@') > 0 && vast.IndexOfAny(new[] { ' ', '?', '&', '\r', '\n' }) < 0
                ? vast : CONFIRM_PILOT_ADRES_STANDAARD;
        }

        internal static void ZetConfirmStand(string stand, string adres)
        {
            // Unknown states are ignored completely, including the address that comes with them.
            if (stand != "pilot" && stand != "open")
                return;
            if (ReadReg("ConfirmStand") != stand)
                Licentielog.Schrijf("Confirm: stand " + stand + " (van de server)");
            WriteReg("ConfirmStand", stand);
            // An empty address keeps the one already stored.
            if (!string.IsNullOrEmpty(adres))
                WriteReg("ConfirmPilotAdres", adres);
        }

        /// <summary>
        /// Hoort Send_Ready bij de actieve licentie van deze pc?
        /// </summary>
        public static bool SendReadyOpLicentie()
        {
            return IsActive() && ReadReg("SrLicentie") == "1";
        }

        /// <summary>
        /// Hoeveel Send_Ready-plekken er nog vrij zijn.
        /// </summary>
        public static int SendReadyPlekkenVrij()
        {
            int vrij;
            // Missing, unparsable, zero and negative values all give 0.
            return int.TryParse(ReadReg("SrVrij"), out vrij) && vrij > 0 ? vrij : 0;
        }

        /// <summary>
        /// Staat Confirm aan op de licentie (leeg telt als aan)?
        /// </summary>
        public static bool ConfirmOpLicentie()
        {
            string b = ReadReg("ConfirmAan");
            // An empty value counts as on, so Confirm is on until the server sends another value.
            return b.Length == 0 || b == "1";
        }

        /// <summary>
        /// Kan deze pc een Send_Ready-plek nemen: op de licentie, nog geen eigen feature en een plek vrij.
        /// </summary>
        public static bool SendReadyPlekTeNemen()
        {
            // For the same stored values, this and SendReadyPlekkenVol differ only in free seats
            // above 0 or exactly 0; both are false once the feature is present.
            return SendReadyOpLicentie() && !HeeftFeature("sendready") && SendReadyPlekkenVrij() > 0;
        }

        /// <summary>
        /// Op de licentie, zonder eigen Send_Ready-feature en geen plek meer vrij.
        /// </summary>
        public static bool SendReadyPlekkenVol()
        {
            return SendReadyOpLicentie() && !HeeftFeature("sendready") && SendReadyPlekkenVrij() == 0;
        }

        /// <summary>
        /// Vraagt een Send_Ready-plek aan bij het portaal en controleert daarna of de getekende
        /// uitspraak de feature bevat. Bij een weigering komt de reden van de server.
        /// </summary>
        public static bool SendReadyPlekNemen(out string reden)
        {
            reden = "";
            string key = HuidigeSleutel();
            // Without an active normalized key the request is not sent, and the reason is
            // geen_sendready.
            if (!IsActive() || key.Length == 0)
            {
                reden = "geen_sendready";
                return false;
            }
            var velden = new Dictionary<string, string>
            {
                { "key", key }, { "username", Environment.UserName }, { "actie", "nemen" },
                { "client", HuidigeVersie() }
            };
            string json;
            try
            {
                laatsteFout = "";
                int code;
                // Sent with the seat secret, like the check calls, and with the app version as the
                // client field.
                json = ApiHttp.Doe(EP_PLEK_SR, "POST", velden, API_TIMEOUT_MS, API_KEY, SeatGeheim(), out code);
            }
            catch (WebException w)
            {
                // Bij een weigering staat de oorzaak in het veld code van het foutantwoord
                LaatstePlekFout = FoutInhoud(w) ?? "";
                // The raw error body is kept in LaatstePlekFout, and its code field becomes the
                // reason; with no code the call counts as offline.
                string code = JsonWaarde(LaatstePlekFout, "code");
                reden = code.Length > 0 ? code : "offline";
                Licentielog.Schrijf("SendReady-plek nemen: " + (code.Length > 0
                    ? "geweigerd (" + code + ")" : "geen antwoord (" + Reden(w) + ")"));
                return false;
            }
            catch (Exception ex)
            {
                reden = "offline";
                Licentielog.Schrijf("SendReady-plek nemen: geen antwoord (" + Reden(ex) + ")");
                return false;
            }
            if (json == null)
            {
                reden = "offline";
                return false;
            }
            // The seat and Confirm state from the answer is stored even when the request is
            // refused.
            BewaarPlekstand(json);
            if (!Contains(json, "\"ok\":true"))
            {
                reden = JsonWaarde(json, "reason");
                if (reden.Length == 0)
                    reden = "fout";
                Licentielog.Schrijf("SendReady-plek nemen: geweigerd (" + reden + ")");
                return false;
            }
            // Vers ophalen: de feature sendready moet in de getekende uitspraak staan
            bool getekend;
            // A fresh check must return a signed statement whose features include sendready; the
            // portal's ok alone is not enough.
            BevestigGetekend(key, out getekend);
            if (!getekend || !HeeftFeature("sendready"))
            {
                reden = "niet_bevestigd";
                Licentielog.Schrijf("SendReady-plek nemen: de server zegt ok, maar het getekende token heeft geen SendReady");
                return false;
            }
            Licentielog.Schrijf("SendReady-plek genomen door " + Environment.UserName);
            return true;
        }

        #endregion

        #region endpointconstanten

        /// <summary>
        /// Static field initializers run in text order, so API_BASE must stay above the endpoint
        /// fields built from it, or they would be built from null.
        /// </summary>
        private static readonly string API_BASE = ApiAdres.Stam;
        /// <summary>Eindpunt voor de controle, query: key, username, origin, device, geheim=1, version, lang.</summary>
        private static readonly string EP_CHECK = API_BASE + "/check";
        /// <summary>Versiestand van deze app-versie.</summary>
        private static readonly string EP_VERSIE = API_BASE + "/versie";
        /// <summary>Eindpunt voor het aanmelden van een plek.</summary>
        private static readonly string EP_REGISTER = API_BASE + "/register-or-check-seat";
        /// <summary>Eindpunt voor het vrijgeven, query: key, username, origin, device.</summary>
        private static readonly string EP_RELEASE = API_BASE + "/release-seat";
        /// <summary>Eindpunt voor de proefaanvraag.</summary>
        private static readonly string EP_PROEF = API_BASE + "/proef";
        /// <summary>Reden van de laatste weigering van deze plek door de server.</summary>
        internal static string LaatsteWeigering = "";
        /// <summary>
        /// Set by every network helper at the start of a call and read right after it for log
        /// lines; it is shared by all callers.
        /// </summary>
        private static string laatsteFout = "";

        private static readonly string EP_AANVRAGEN = API_BASE + "/licentie/aanvragen";
        private static readonly string EP_AANVRAAG_STATUS = API_BASE + "/licentie/aanvraag-status";
        private static readonly string EP_PLEK_SR = API_BASE + "/plek/sendready";
        /// <summary>
        /// Holds the raw error body of the last sendready request refused through a WebException;
        /// other results leave it unchanged.
        /// </summary>
        internal static string LaatstePlekFout = "";

        #endregion
    }
}
