/*
 * Fetches the purchase URLs from a fixed endpoint with a plain GET and keeps them under section
 * LicProcCloud. Vernieuw limits itself with two timestamps. SrvRouteTry is written before every
 * attempt and allows at most one per hour. SrvRouteCheck is written once a reply arrives and skips
 * fetching for 20 hours. Url reads the stored value for either edition and returns "" unless it
 * starts with http.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneVio
{
    // Haalt de koopadressen op bij de server en bewaart ze in de ini.
    public static class VerkoopRoute
    {
        private const string SEC = "LicProcCloud";
        private const string EP = "https://sales.example/wp-json/evriza-cloud/v1/sales-route";
        private const Int32 TIMEOUT_MS = 6000;

        // Het bewaarde koopadres, of leeg.
        public static string Url(Boolean sendready)
        {
            try
            {
                // sendready picks the SrvUrlSr key; otherwise SrvUrl is read.
                string v = FB.linivar(SEC, sendready ? "SrvUrlSr" : "SrvUrl", "").Trim();
                return v.StartsWith("http") ? v : "";
            }
            catch (Exception) { return ""; }
        }

        // Hooguit eens per 20 uur na een gelukte lezing, en een poging hooguit eens per uur.
        public static void Vernieuw()
        {
            try
            {
                if (Recent("SrvRouteCheck", 20)) return;
                // Eerst de poging noteren, zodat een mislukte lezing niet bij elke start opnieuw loopt.
                if (Recent("SrvRouteTry", 1)) return;
                FB.winivar(SEC, "SrvRouteTry", Nu());

                string r = Haal(EP);
                // A failed request leaves the attempt stamp in place, so the next try waits an
                // hour.
                if (r == null) return;
                // Any reply body counts as a successful read, even one without the fields, so the
                // 20-hour pause starts either way.
                FB.winivar(SEC, "SrvRouteCheck", Nu());

                string url = Veld(r, "url");
                string urlSr = Veld(r, "url_sr");
                // An empty field leaves the previously stored URL untouched.
                if (url != "") FB.winivar(SEC, "SrvUrl", url);
                if (urlSr != "") FB.winivar(SEC, "SrvUrlSr", urlSr);
            }
            catch (Exception) { }
        }

        private static string Nu()
        {
            // Local time in exactly the pattern that Recent parses back.
            return DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
        }

        private static bool Recent(string naam, int uren)
        {
            try
            {
                string d = FB.linivar(SEC, naam, "");
                DateTime dt;
                // This is true only for a parseable stamp newer than now minus uren hours, e.g.
                // with uren 20 a stamp 19 hours old is recent. A stamp dated in the future also
                // counts as recent.
                return d != "" && DateTime.TryParseExact(d, "yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out dt) && dt > DateTime.Now.AddHours(-uren);
            }
            catch (Exception) { return false; }
        }

        private static string Veld(string json, string naam)
        {
            try
            {
                Match m = Regex.Match(json, "\"" + naam + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                // Only \/ is unescaped; other escapes stay as written.
                return m.Success ? m.Groups[1].Value.Replace("\\/", "/") : "";
            }
            catch (Exception) { return ""; }
        }

        private static string Haal(string url)
        {
            try
            {
                try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch (Exception) { }

                var webReq = (HttpWebRequest)WebRequest.Create(url);
                webReq.Method = "GET";
                webReq.Timeout = TIMEOUT_MS;
                webReq.ReadWriteTimeout = TIMEOUT_MS;
                // A non-success status throws in GetResponse, and the caller gets null, the same
                // as after a timeout.
                using (var wr = (HttpWebResponse)webReq.GetResponse())
                using (var reader = new StreamReader(wr.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception) { return null; }
        }
    }
}
