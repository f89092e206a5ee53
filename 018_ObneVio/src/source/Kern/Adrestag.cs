using System;
using System.Collections.Generic;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// De adrestag na TO:, in de vorm adres[:set[:handtekeningset]].
    /// </summary>
    public static class Adrestag
    {
        /// <summary>
        /// Geldig depends only on Adres, and Lees fills Adres only when it contains '@'. Set and
        /// Handtekeningset can therefore be filled while the result is not valid.
        /// </summary>
        public struct Uitkomst
        {
            public string Adres;
            public string Set;
            public string Handtekeningset;
            public bool Geldig { get { return !string.IsNullOrEmpty(Adres); } }
        }

        /// <summary>Leest het eerste woord na het trefwoord; een adres zonder @ telt niet.</summary>
        public static Uitkomst Lees(string rest)
        {
            // All three fields start as empty strings, never null, so callers can trim and compare
            // them without checks.
            var uit = new Uitkomst { Adres = "", Set = "", Handtekeningset = "" };
            var t = Schoon(rest).Trim();
            int eind = 0;
            while (eind < t.Length && !char.IsWhiteSpace(t[eind])) eind++;
            var woord = t.Substring(0, eind).Replace("(", "").Replace(")", "");
            var p = woord.IndexOf(':');
            var adres = p < 0 ? woord : woord.Substring(0, p);
            var set = p < 0 ? "" : woord.Substring(p + 1);
            var hset = "";
            // Only the first two colons split the word. "a@b:s:h:x" gives set "s" and
            // handtekeningset "h:x".
            var q = set.IndexOf(':');
            if (q >= 0)
            {
                hset = set.Substring(q + 1);
                set = set.Substring(0, q);
            }
            // The address is lowercased with the invariant culture, but set names keep their case.
            adres = adres.Trim().ToLowerInvariant();
            if (adres.Contains("@")) uit.Adres = adres;
            uit.Set = set.Trim();
            uit.Handtekeningset = hset.Trim();
            return uit;
        }

        /// <summary>Maakt de tag; de set staat er ook (leeg) als alleen de handtekeningset gegeven is.</summary>
        public static string Maak(string adres, string set, string handtekeningset)
        {
            var tag = "TO:" + (adres ?? "").Trim();
            set = (set ?? "").Trim();
            handtekeningset = (handtekeningset ?? "").Trim();
            // The set slot is written even when empty, so the handtekeningset stays third:
            // Maak("a@b", "", "h") gives "TO:a@b::h", which Lees reads back.
            if (set.Length > 0 || handtekeningset.Length > 0) tag += ":" + set;
            if (handtekeningset.Length > 0) tag += ":" + handtekeningset;
            return tag;
        }

        /// <summary>De bestaande set met de naam uit het label, anders die uit de route.</summary>
        public static string KiesHandtekeningset(string uitLabel, string uitRoute, IEnumerable<string> bestaand)
        {
            uitLabel = (uitLabel ?? "").Trim();
            // Without a label or a list, the route value is returned, never null.
            if (uitLabel.Length == 0 || bestaand == null) return uitRoute ?? "";
            foreach (var b in bestaand)
                if (b != null && b.Equals(uitLabel, StringComparison.OrdinalIgnoreCase)) return b;
            return uitRoute ?? "";
        }

        /// <summary>De adrestag uit een hele regel, gezocht achter TO:.</summary>
        public static Uitkomst LeesRegel(string regel)
        {
            var p = Markering.Zoek(regel ?? "", "TO:");
            // p + 3 skips the three characters of "TO:". At the line start, Zoek also accepts
            // another casing, but only when a valid address follows.
            return p < 0 ? new Uitkomst { Adres = "", Set = "", Handtekeningset = "" } : Lees(regel.Substring(p + 3));
        }

        /// <summary>De tekst genormaliseerd (NFKC) en zonder onzichtbare tekens.</summary>
        public static string Schoon(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return "";
            // NFKC maps compatibility forms, such as full-width characters, to their plain forms
            // before the text is split on ':' and '@'.
            var n = tekst.Normalize(NormalizationForm.FormKC);
            var sb = new StringBuilder(n.Length);
            foreach (var c in n)
            {
                switch (c)
                {
                    // Soft hyphen, zero-width characters, word joiner and BOM are dropped so they
                    // cannot break up an address or keyword.
                    case '\u00AD':
                    case '\u200B':
                    case '\u200C':
                    case '\u200D':
                    case '\u2060':
                    case '\uFEFF':
                        continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Of er voor de @ een teken buiten ASCII staat.</summary>
        public static bool NietAsciiVoorAt(string adres)
        {
            // Without an '@', at is -1, the loop never runs and the result is false; this also
            // covers null.
            var at = (adres ?? "").IndexOf('@');
            for (int i = 0; i < at; i++) if (adres[i] > 127) return true;
            return false;
        }
    }
}
