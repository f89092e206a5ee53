using System;

namespace ObneVio
{
    /// <summary>
    /// De trefwoorden in de regels van een mail (TO:, CC:, BCC:, CONFIRM:, CONFIRMCODE:).
    ///
    /// Aan het begin van de regel telt een trefwoord in kleine letters alleen met een geldige waarde erachter;
    /// elders moet het in hoofdletters staan en niet direct na een letter of cijfer ("XTO:" is geen TO:).
    /// </summary>
    public static class Markering
    {
        public enum Soort { Geen, To, Cc, Bcc, Confirm, ConfirmCode }

        public struct Vondst
        {
            public Soort Soort;             // Geen = niets gevonden
            public int Positie;
            public bool AanBegin;
            public string Trefwoord;
            public string Rest;              // alles na het trefwoord
            public bool Gevonden { get { return Soort != Soort.Geen; } }
        }

        /// <summary>Of een markering van deze soort uit de PDF gaat.</summary>
        public static bool GaatUitPdf(Soort s)
        {
            switch (s)
            {
                case Soort.To: case Soort.Bcc: case Soort.Confirm: case Soort.ConfirmCode: return true;
            }
            return false;
        }

        /// <summary>
        /// De eerste markering in de regel.
        /// </summary>
        public static Vondst Herken(string regel)
        {
            // When nothing is found, Positie is -1 and the strings are empty.
            var leeg = new Vondst { Soort = Soort.Geen, Positie = -1, Rest = "", Trefwoord = "" };
            if (string.IsNullOrEmpty(regel)) return leeg;
            var begin = 0;
            while (begin < regel.Length && char.IsWhiteSpace(regel[begin])) begin++;
            // One leading '(' is skipped, matching Adrestag.Lees, which drops parentheses.
            if (begin < regel.Length && regel[begin] == '(') begin++;
            // Eerst aan het begin van de regel.
            for (int i = 0; i < Woorden.Length; i++)
            {
                var w = Woorden[i];
                if (regel.Length - begin < w.Length) continue;
                if (string.Compare(regel, begin, w, 0, w.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                var staart = regel.Substring(begin + w.Length);
                // Exact uppercase always counts at the start. Other casing counts only with a
                // valid value: "to: jan" without '@' is no TO:.
                if (string.CompareOrdinal(regel, begin, w, 0, w.Length) != 0 && !Geldig(Soorten[i], staart)) continue;
                return new Vondst { Soort = Soorten[i], Positie = begin, AanBegin = true, Trefwoord = w, Rest = staart };
            }
            // Otherwise the keyword is searched anywhere, case-sensitive, and the earliest
            // position wins.
            var beste = -1;
            var soort = -1;
            for (int i = 0; i < Woorden.Length; i++)
            {
                var p = ZoekLos(regel, Woorden[i], begin);
                if (p >= 0 && (beste < 0 || p < beste)) { beste = p; soort = i; }
            }
            if (beste < 0) return leeg;
            return new Vondst
            {
                Soort = Soorten[soort], Positie = beste, AanBegin = beste <= begin,
                Trefwoord = Woorden[soort], Rest = regel.Substring(beste + Woorden[soort].Length)
            };
        }

        /// <summary>
        /// Vanaf waar de markering begint (-1 als ze er niet is).
        /// </summary>
        public static int Zoek(string regel, string trefwoord)
        {
            if (string.IsNullOrEmpty(regel)) return -1;
            var begin = 0;
            while (begin < regel.Length && char.IsWhiteSpace(regel[begin])) begin++;
            if (begin < regel.Length && regel[begin] == '(') begin++;
            // Array.IndexOf is exact, so a keyword passed as "to:" skips the start rule and gets
            // only the case-sensitive loose search.
            var i = Array.IndexOf(Woorden, trefwoord);
            if (i >= 0 && regel.Length - begin >= trefwoord.Length &&
                string.Compare(regel, begin, trefwoord, 0, trefwoord.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
                (string.CompareOrdinal(regel, begin, trefwoord, 0, trefwoord.Length) == 0 || Geldig(Soorten[i], regel.Substring(begin + trefwoord.Length))))
                return begin;
            return ZoekLos(regel, trefwoord, begin);
        }

        /// <summary>Het trefwoord ergens in de regel, niet direct na een letter of cijfer.</summary>
        private static int ZoekLos(string regel, string w, int vanaf)
        {
            // A hit right after a letter or digit is skipped and the search resumes at p + 1: in
            // "XTO: TO:", TO: is found at 5.
            for (int p = regel.IndexOf(w, vanaf, StringComparison.Ordinal); p >= 0; p = regel.IndexOf(w, p + 1, StringComparison.Ordinal))
                if (p == 0 || !char.IsLetterOrDigit(regel[p - 1])) return p;
            return -1;
        }

        private static bool Geldig(Soort s, string rest)
        {
            switch (s)
            {
                // For address keywords, valid means an '@' remains after cleaning.
                case Soort.To: case Soort.Cc: case Soort.Bcc: return Adrestag.Lees(rest).Geldig;
                case Soort.Confirm: case Soort.ConfirmCode: return Wachtwoordportaal.TagWaarde(rest) != null;
            }
            return false;
        }

        /// <summary>Onderwerpregel: "SUBJECT:" voorop, of in hoofdletters ergens in de regel.</summary>
        public static bool Onderwerp(string regel, out string onderwerp)
        {
            onderwerp = "";
            if (string.IsNullOrEmpty(regel)) return false;
            var t = regel.TrimStart(new char[] { });
            // At the start, any casing counts; Substring(8) skips "SUBJECT:".
            if (t.StartsWith("SUBJECT:", StringComparison.OrdinalIgnoreCase)) { onderwerp = t.Substring(8); return true; }
            // Elsewhere, only uppercase counts, and the subject is the whole line with every
            // "SUBJECT:" removed.
            if (regel.IndexOf("SUBJECT:", StringComparison.Ordinal) >= 0)   { onderwerp = regel.Replace("SUBJECT:", ""); return true; }
            return false;
        }

        /// <summary>
        /// Een sjabloonregel die met het trefwoord begint; in kleine letters alleen met een geldige waarde erachter.
        /// Geeft de lengte van het trefwoord, 0 als de regel geen markering is.
        /// </summary>
        public static int SjabloonRegel(string regel, string trefwoord)
        {
            if (string.IsNullOrEmpty(regel) || regel.Length < trefwoord.Length) return 0;
            // The exact keyword always counts; unlike Herken, leading whitespace is not skipped.
            if (regel.StartsWith(trefwoord, StringComparison.Ordinal)) return trefwoord.Length;
            if (!regel.StartsWith(trefwoord, StringComparison.OrdinalIgnoreCase)) return 0;
            var i = Array.IndexOf(Woorden, trefwoord.ToUpperInvariant());
            // Keywords outside Woorden count on a case-insensitive prefix alone.
            return i >= 0 && !Geldig(Soorten[i], regel.Substring(trefwoord.Length)) ? 0 : trefwoord.Length;
        }

        private static readonly string[] Woorden =
        {
            "CONFIRMCODE:", "CONFIRM:", "BCC:", "CC:", "TO:"
        };

        private static readonly Soort[] Soorten =
        {
            Soort.ConfirmCode, Soort.Confirm, Soort.Bcc, Soort.Cc, Soort.To
        };
    }
}
