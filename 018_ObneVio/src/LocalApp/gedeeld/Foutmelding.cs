using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ObneVio
{
    /// <summary>
    /// Add-in-kant van het melden: POST /foutmelding met een eigen sleutel (fcl_…).
    /// Onderweg gaan geen bestandsnamen of e-mailadressen mee: pad reduceren + e-mail maskeren.
    /// </summary>
    public static class Foutmelding
    {
        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
        /// <summary>
        /// Matches a drive-letter path or a UNC path up to a line break or a character not allowed
        /// in paths. Spaces are included, which is why trailing punctuation is trimmed below.
        /// </summary>
        private static readonly Regex Pad = new Regex(@"(?:[A-Za-z]:\\|\\\\)[^\r\n""<>|:*?]+", RegexOptions.Compiled);

        /// <summary>Verstuurt de foutmelding; kenmerk is de regel-id van de server.</summary>
        public static bool Verstuur(string programma, Exception ex, string techniek, out string kenmerk)
        {
            kenmerk = "";
            try
            {
                var velden = new Dictionary<string, string>();
                // Every field is capped, and null becomes "".
                velden["app"] = Kap(programma, 40);
                velden["versie"] = Kap(VersieVeilig(), 20);
                velden["soort"] = Kap(ex == null ? "" : ex.GetType().FullName, 120);
                velden["melding"] = Kap(Opschonen(techniek), 8000);
                // The trace id set on this thread, or "" if none has been set.
                velden["trace"] = Spoor.Laatste;
                int code;
                string body = ApiHttp.Doe(ApiAdres.Stam + "/foutmelding", "POST", velden, 8000, "fcl_YOUR_API_KEY_HERE", null, out code);
                // Only a body with ok equal to true counts as sent. An empty or unreadable body
                // gives false.
                if (CloudToken.JsonWaarde(body, "ok") != "true") return false;
                kenmerk = CloudToken.JsonWaarde(body, "id");
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string VersieVeilig()
        {
            try { return "3.0.104"; }
            catch (Exception) { return "?"; }
        }
        private static string Kap(string s, int max) { s = s ?? ""; return s.Length > max ? s.Substring(0, max) : s; }

        /// <summary>
        /// Maskt e-mail en reduceert bestandspaden (C:\… en UNC). Van het laatste segment (bestandsnaam) blijft alleen de extensie over, want klantnamen zitten in elke bestandsnaam.
        /// </summary>
        public static string Opschonen(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return "";
            var r = Email.Replace(tekst, "<e-mail>");
            r = Pad.Replace(r, m =>
            {
                // Trailing punctuation is kept outside the replacement, so "(C:\x\a.docx)."
                // becomes "(<pad>.docx).".
                string kern = m.Value.TrimEnd(' ', '.', ',', ';', ')', '\'');
                string achter = m.Value.Substring(kern.Length);
                int csAt = kern.IndexOf(".cs", StringComparison.OrdinalIgnoreCase);
                // A ".cs" followed by a non-letter, as in a stack-trace line, keeps the whole
                // path.
                if (csAt > 0 && (csAt + 3 == kern.Length || !char.IsLetterOrDigit(kern[csAt + 3])))
                    return m.Value;   // Evriza-broncodepad (stack trace) blijft staan
                string ext = "";
                int dot = kern.LastIndexOf('.'), sep = Math.Max(kern.LastIndexOf('\\'), kern.LastIndexOf('/'));
                // The extension is kept only if it comes after the last separator and is at most 6
                // characters including the dot. For example, "C:\k\Offerte.docx" becomes
                // "<pad>.docx".
                if (dot > sep && kern.Length - dot <= 6) ext = kern.Substring(dot);
                return "<pad>" + ext + achter;
            });
            return r;
        }
    }
}
