/*
 * Holds the outcome of a PDF/A conversion: success flag, PDF/A part and conformance level, kept
 * and removed attachments, and several lists of text lines. Warnings and reasons are stored as
 * key/argument pairs that a caller-supplied translator turns into text, with a fallback to
 * ready-made lines when translation gives nothing usable. Verslag builds a plain summary from the
 * stored lines only, without calling any translator.
 */
using System.Collections.Generic;
using System.Text;

namespace TalbeNia.PdfA
{
    /// <summary>
    /// Het resultaat van een PDF/A-conversie.
    /// </summary>
    public sealed class PdfAResultaat
    {
        /// <summary>False als de conversie niet is gelukt.</summary>
        public bool Gelukt;

        /// <summary>Het PDF/A-deel.</summary>
        public int Part;

        /// <summary>Het conformance-niveau, standaard "B".</summary>
        public string Conformance = "B";

        /// <summary>Bijlagen die verwijderd zijn.</summary>
        public readonly List<string> BijlagenVerwijderd = new List<string>();

        /// <summary>Bijlagen die behouden zijn gebleven.</summary>
        public readonly List<string> BijlagenBehouden = new List<string>();

        /// <summary>Meldingsregels.</summary>
        public readonly List<string> Meldingen = new List<string>();

        /// <summary>Wijzigingsregels.</summary>
        public readonly List<string> Wijzigingen = new List<string>();

        /// <summary>
        /// De waarschuwingen als sleutel-/waardenparen
        /// (vertaalbaar via <see cref="WaarschuwingTeksten"/>).
        /// </summary>
        public readonly List<KeyValuePair<string, object[]>> Waarschuwingen =
            new List<KeyValuePair<string, object[]>>();
        /// <summary>Afzonderlijke Nederlandse waarschuwingsregels (bij <see cref="Waarschuwingen"/>).</summary>
        public readonly List<string> WaarschuwingenNl = new List<string>();
        /// <summary>De Waarschuwingen-rij met de aanroepervertaler.</summary>
        public List<string> WaarschuwingTeksten(System.Func<string, string> vertaal)
        {
            var uit = new List<string>();
            // WaarschuwingenNl is read at the same index i, so every entry in Waarschuwingen needs
            // a Dutch line at the same position in WaarschuwingenNl.
            for (int i = 0; i < Waarschuwingen.Count; i++)
            {
                string t = null;
                // Any exception from the translator is swallowed and leaves t null, so the Dutch
                // line is used instead.
                try { if (vertaal != null) t = vertaal(Waarschuwingen[i].Key); } catch (System.Exception) { }
                // A null or empty result, or the marker "*", from the translator means no
                // translation and selects the Dutch line.
                if (string.IsNullOrEmpty(t) || t == "*") uit.Add(WaarschuwingenNl[i]);
                else try
                {
                    // The translated text acts as a composite format string; for example "{0}
                    // fonts" with arguments {3} becomes "3 fonts".
                    uit.Add(string.Format(t, Waarschuwingen[i].Value));
                }
                catch (System.FormatException)
                {
                    // A template that does not fit its arguments, such as "{1}" with only one
                    // argument, falls back to the Dutch line.
                    uit.Add(WaarschuwingenNl[i]);
                }
            }
            return uit;
        }

        /// <summary>Redenen als sleutel-/waardenparen (vertaalbaar).</summary>
        public readonly List<KeyValuePair<string, object[]>> Redenen =
            new List<KeyValuePair<string, object[]>>();
        /// <summary>De Redenen-rij met de aanroepervertaler.</summary>
        public List<string> RedenTeksten(System.Func<string, string> vertaal)
        {
            var uit = new List<string>();
            for (int i = 0; i < Redenen.Count; i++)
            {
                string t = null;
                try { if (vertaal != null) t = vertaal(Redenen[i].Key); } catch (System.Exception) { }
                // Without a translation, the Meldingen line at the same index is used when one
                // exists; otherwise the raw key is used.
                if (string.IsNullOrEmpty(t) || t == "*") uit.Add(i < Meldingen.Count ? Meldingen[i] : Redenen[i].Key);
                else try
                {
                    uit.Add(string.Format(t, Redenen[i].Value));
                }
                catch (System.FormatException)
                {
                    // On a format error, the Meldingen line is used when present; otherwise the
                    // untranslated template t is kept.
                    uit.Add(i < Meldingen.Count ? Meldingen[i] : t);
                }
            }
            return uit;
        }

        /// <summary>Leesbaar verslag van het resultaat.</summary>
        public string Verslag()
        {
            var sb = new StringBuilder();
            // With Part 2 and Conformance "B", a successful result starts with "PDF/A-2b gemaakt".
            sb.Append(Gelukt
                ? "PDF/A-" + Part + Conformance.ToLowerInvariant() + " gemaakt"
                : "GEEN PDF/A");
            // Each line goes on a new line with a prefix: "!" for messages, "?" for warnings, "-"
            // for changes.
            foreach (string m in Meldingen) sb.Append("\n! ").Append(m);
            foreach (string w in WaarschuwingenNl) sb.Append("\n? ").Append(w);
            foreach (string w in Wijzigingen) sb.Append("\n- ").Append(w);
            return sb.ToString();
        }
    }
}
