/*
 * Fetches a daily offer from a server and keeps the reply for the rest of that day. Vernieuw posts
 * a form-encoded profile of the installation to the URL from Eindpunt, at most once per local
 * calendar day. The profile covers edition, licence kind, trial, days left and usage counts. After
 * a successful post it stores the raw reply and today's date with FB.winivar. Huidig only reads
 * that stored reply back and parses it with Lees, so showing an offer needs no network.
 * VernieuwStil runs the refresh plus two other checks on a pool thread, and Gebeurtenis reports
 * offer events to the same host.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneVio
{
    /// <summary>
    /// Parsed offer. Soort "geen" means nothing to show, and Huidig treats it the same as a missing
    /// reply; all other fields start empty.
    /// </summary>
    public class AanbodInfo
    {
        public String Soort = "geen";
        public String Id = "";
        public String Titel = "";
        public String Tekst = "";
        public String Knop = "";
        public String Regel = "";
        public String Toelichting = "";
        public String Url = "";
        public String AanmeldUrl = "";
        public String Code = "";
    }

    public static class AanbodOphalen
    {
        private const string SEC = "Aanbod";

        // Het bewaarde antwoord van vandaag, of niets te tonen. Bewust geen netwerkgang hier.
        public static AanbodInfo Huidig()
        {
            try
            {
                // The stored date is the freshness stamp. A reply saved on any earlier day is
                // ignored, so an old offer is not shown even when today's refresh failed. Both
                // sides use local time as "yyyy-MM-dd" and are compared as strings.
                if (FB.linivar(SEC, "SrvDatum", "") != DateTime.Now.ToString("yyyy-MM-dd")) return null;
                string json = FB.linivar(SEC, "SrvAanbod", "");
                // A text this short cannot contain an "aanbod" string field, so it counts as no
                // reply.
                if (json.Length < 10) return null;
                AanbodInfo a = Lees(json);
                return a != null && a.Soort != "geen" ? a : null;
            }
            catch (Exception) { return null; }
        }

        // Een keer per dag. Mislukt het, dan blijft het oude antwoord staan.
        public static void Vernieuw()
        {
            try
            {
                string url = Eindpunt();
                if (url == "") return;
                // This is the same date test as Huidig. The date is written only after a
                // successful post, so a failed attempt is retried on the next call, and a
                // successful one blocks further calls until the date changes.
                if (FB.linivar(SEC, "SrvDatum", "") == DateTime.Now.ToString("yyyy-MM-dd")) return; // nog vers

                StringBuilder body = new StringBuilder();
                body.Append("install=").Append(Uri.EscapeDataString(Aanbod.InstallId()));
                body.Append("&editie=").Append(FB.license_feature8 ? "sendready" : "creator");
                body.Append("&versie=").Append(Uri.EscapeDataString(FB.linivar("Version", "Current", "")));
                body.Append("&taal=").Append(Uri.EscapeDataString(FB.linivar("Opties", "Country", "001")));
                body.Append("&land=").Append(Uri.EscapeDataString(Land()));
                body.Append("&soort=").Append(Uri.EscapeDataString(Soort()));
                body.Append("&proef=").Append(Uri.EscapeDataString(Proef()));
                // This sends 999 when no trial, demo or licence end is known.
                body.Append("&dagen_over=").Append(DagenOver());
                body.Append("&verlopen=").Append(FB.license_expired ? "1" : "0");
                body.Append("&dagen=").Append(Aanbod.DagenInGebruik());
                body.Append("&pdfs=").Append(Aanbod.BestandenGemaakt());
                body.Append("&briefpapier=").Append(FB.linivar("Overlay", "Addletterhead", "1") == "1" ? "1" : "0");
                body.Append("&tags=").Append(Uri.EscapeDataString(FB.linivar("Statistiek", "Tags gebruikt", "0")));
                body.Append("&verlengd=").Append(FB.linivar(SEC, "Verlengd", "0") == "1" ? "1" : "0");

                string res;
                // A failed post or a null reply returns before anything is written, which leaves
                // the earlier stored reply and date as they were.
                if (!Aanbod.Post(url, body.ToString(), out res) || res == null) return;

                FB.winivar(SEC, "SrvDatum", DateTime.Now.ToString("yyyy-MM-dd"));
                // Only the first 3800 characters are kept. A field past that cut, or one cut
                // through, will not be found by Veld later.
                FB.winivar(SEC, "SrvAanbod", res.Length > 3800 ? res.Substring(0, 3800) : res);
                try
                {
                    // The confirm fields are read from the full reply, not the shortened copy. An
                    // absent field is passed as "", and errors here are swallowed so they cannot
                    // undo the stored reply.
                    EvrizaCloudLicense.ZetConfirmStand(
                        Veld(res, "confirm_stand"), Veld(res, "confirm_pilot_adres"));
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        public static void VernieuwStil() { VernieuwStil(null); }

        // Op de achtergrond: het aanbod, de controle op intrekken, de verkooproute en dan klaar.
        public static void VernieuwStil(Action klaar)
        {
            try
            {
                // Everything runs on a pool thread, so klaar is called there and not on the UI
                // thread. Each step catches its own errors, so one failure does not skip the
                // others, and klaar still runs when all of them fail.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    Vernieuw();
                    try { EvrizaDemo.ControleerIngetrokken(); }
                    catch (Exception) { }
                    try { VerkoopRoute.Vernieuw(); }
                    catch (Exception) { }
                    if (klaar != null) { try { klaar(); } catch (Exception) { } }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Onboarding steps are reported as events of the fixed offer id "onboarding-checklist".
        /// </summary>
        public static void Onboarding(string wat)
        {
            try { Gebeurtenis("onboarding-checklist", wat); }
            catch (Exception) { }
        }

        // Meldt of het aanbod is getoond en hoe iemand erop antwoordde.
        public static void Gebeurtenis(string aanbodId, string wat)
        {
            try
            {
                string url = Eindpunt();
                if (url == "" || string.IsNullOrEmpty(aanbodId)) return;
                // Every "/aanbod" in the URL becomes "/gebeurtenis", so a path ending in /aanbod
                // ends in /gebeurtenis.
                url = url.Replace("/aanbod", "/gebeurtenis");
                string body = "install=" + Uri.EscapeDataString(Aanbod.InstallId()) +
                    "&aanbod=" + Uri.EscapeDataString(aanbodId) +
                    "&wat=" + Uri.EscapeDataString(wat);
                // The post is fire-and-forget and its result is dropped. A null wat throws in
                // EscapeDataString before this point, the catch swallows it, and nothing is sent.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    string res;
                    Aanbod.Post(url, body, out res);
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// This returns null when the text has no "aanbod" string field. Every other field is
        /// searched for on its own anywhere in the text, so nesting is ignored and an absent field
        /// stays "".
        /// </summary>
        private static AanbodInfo Lees(string json)
        {
            AanbodInfo a = new AanbodInfo();
            a.Soort = Veld(json, "aanbod");
            if (a.Soort == "") return null;
            a.Id = Veld(json, "id");
            a.Titel = Veld(json, "titel");
            a.Tekst = Veld(json, "tekst");
            a.Knop = Veld(json, "knop");
            a.Regel = Veld(json, "regel");
            a.Toelichting = Veld(json, "toelichting");
            a.Url = Veld(json, "url");
            a.AanmeldUrl = Veld(json, "aanmeld_url");
            a.Code = Veld(json, "code");
            return a;
        }

        private static string Veld(string json, string naam)
        {
            // The pattern matches "naam" : "value" with optional whitespace and allows backslash
            // escapes inside the value. Only string values match, so a number or null gives "",
            // and the first occurrence in the text wins.
            Match m = Regex.Match(json, "\"" + naam + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return "";
            string v = m.Groups[1].Value;
            v = v.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\n", "\n");
            // Non-ASCII staat in het antwoord als \uXXXX
            v = Regex.Replace(v, "\\\\u([0-9a-fA-F]{4})", delegate(Match u)
            {
                return ((char)Convert.ToInt32(u.Groups[1].Value, 16)).ToString();
            });
            return v;
        }

        private static string Soort()
        {
            try
            {
                // "2" maps to site and "1" to betaald. Any other value, or an error, maps to
                // proef.
                string lt = FB.Linivar_hash("LicProc", "License_Type", "0", "License_type");
                if (lt == "2") return "site";
                if (lt == "1") return "betaald";
                return "proef";
            }
            catch (Exception) { return "proef"; }
        }

        private static string Proef()
        {
            try
            {
                if (FB.SendReadyProefDagenOver() > 0) return "sendready30";
                if (EvrizaDemo.HeeftFeature(8)) return "sendready30";
                return FB.SendReadyGewenst() ? "sendready14" : "creator14";
            }
            catch (Exception) { return "creator14"; }
        }

        // Eerst de SendReady-proef, dan de demo, dan de cloudlicentie; anders 999.
        private static int DagenOver()
        {
            try
            {
                int sr = FB.SendReadyProefDagenOver();
                if (sr > 0) return sr;

                // An active demo with 0 days left falls through to the cloud licence.
                if (EvrizaDemo.Active())
                {
                    int dd = EvrizaDemo.DaysLeft();
                    if (dd > 0) return dd;
                }

                int dov = EvrizaCloudLicense.DagenOver();
                return dov >= 0 ? dov : 999;
            }
            catch (Exception) { return 999; }
        }

        private static string Land()
        {
            // This is the two-letter code of the current regional settings, e.g. "NL", or "" if
            // that fails.
            try { return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch (Exception) { return ""; }
        }

        private static string Eindpunt()
        {
            try
            {
                // An empty, "*" or non-http value returns "". Vernieuw and Gebeurtenis both stop
                // on "", so this switches off all network calls here.
                string url = FB.trkw("AANBOD_URL");
                if (String.IsNullOrEmpty(url) || url == "*" || !url.StartsWith("http")) return "";
                // Bij een omgelegde stam hetzelfde pad op de omgelegde host.
                if (ApiAdres.Omgelegd)
                {
                    Uri vast = new Uri(ApiAdres.Stam);
                    Uri wens = new Uri(url);
                    // This keeps the scheme, host and port of ApiAdres.Stam and the path and query
                    // of the configured URL. A malformed Stam throws, and the result is "".
                    url = vast.GetLeftPart(UriPartial.Authority) + wens.PathAndQuery;
                }
                return url;
            }
            catch (Exception) { return ""; }
        }
    }
}
