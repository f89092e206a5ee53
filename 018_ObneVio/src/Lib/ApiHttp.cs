/*
 * Sends one request to the API and returns the response body as UTF-8 text. If fields are given,
 * they are form-encoded into the body. The api and seat keys, any extra headers and a traceparent
 * from Spoor.Nieuw are added as headers. The shorter overload passes null extra headers, and
 * verstuurd reports the body size in bytes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// HTTP-verzoek naar de API, één plek. De api-sleutel en het seat-bewijs
    /// gaan als header mee.
    /// </summary>
    internal static class ApiHttp
    {
        /// <param name="verstuurd">Aantal bytes verzoek.</param>
        internal static string Doe(string url, string methode,
            System.Collections.Generic.Dictionary<string, string> velden,
            int timeoutMs, string apiSleutel, string seatSleutel,
            out int verstuurd)
        {
            return Doe(url, methode, velden, timeoutMs, apiSleutel, seatSleutel,
                null, out verstuurd);
        }

        /// <summary>
        /// Zelfde als Doe, maar met extra HTTP-koppen mee.
        /// </summary>
        internal static string Doe(string url, string methode,
            System.Collections.Generic.Dictionary<string, string> velden,
            int timeoutMs, string apiSleutel, string seatSleutel,
            System.Collections.Generic.Dictionary<string, string> koppen,
            out int verstuurd)
        {
            // Stays 0 when velden is null, so a request without a body reports zero bytes sent.
            verstuurd = 0;
            byte[] body = null;
            if (velden != null)
            {
                var sb = new StringBuilder();
                foreach (var kv in velden)
                {
                    // The ampersand goes before every pair but the first, so {a=1, b="x y"} gives
                    // a=1&b=x%20y.
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Uri.EscapeDataString(kv.Key)).Append('=')
                      .Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
                body = Encoding.UTF8.GetBytes(sb.ToString());
                // This counts bytes, not characters, so a field with é counts it as two.
                verstuurd = body.Length;
            }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = methode;
            req.Timeout = timeoutMs;
            // A null or empty key sends no header at all.
            if (!string.IsNullOrEmpty(apiSleutel))
                req.Headers["X-Evriza-Api-Key"] = apiSleutel;
            if (!string.IsNullOrEmpty(seatSleutel))
                req.Headers["X-Evriza-Seat-Key"] = seatSleutel;
            // Extra headers come after the key headers, so an entry with the same name replaces
            // them, and a null value becomes an empty string.
            if (koppen != null)
                foreach (var kv in koppen)
                    req.Headers[kv.Key] = kv.Value ?? "";
            string spoorKop;
            Spoor.Nieuw(out spoorKop);
            // This is set after koppen, so it wins over any traceparent passed there.
            req.Headers["traceparent"] = spoorKop;
            if (body != null)
            {
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            // GetResponse throws a WebException on error statuses and timeouts, and this method
            // does not catch it.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
