using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneVio
{
    /// <summary>
    /// De vertaalde tags die in een mailsjabloon worden ingevuld, met de vertaalde maandnamen.
    /// </summary>
    public sealed class Mailsleutels
    {
        /// <summary>Wat er staat als de vertaling ontbreekt.</summary>
        public string Bijlage = ":BIJLAGE:", Maand = ":MAAND", Tijd = ":TIJD:", Datum = ":DATUM:",
            DatumKaal = ":DATUM", DatumPlus14 = ":DATUM+14:";
        /// <summary>
        /// When empty, Rekenen uses the current culture's month names.
        /// </summary>
        public string[] Maanden = new string[0];

        public static Mailsleutels Vertaald()
        {
            var m = new Mailsleutels();
            // ToUpper is harmless because Vervang and Rekenen match case-insensitively.
            m.Bijlage = (":" + T("bijlage", "BIJLAGE") + ":").ToUpper();
            m.Maand = (":" + T("maand", "MAAND")).ToUpper();
            m.Tijd = (":" + T("tijd", "TIJD") + ":").ToUpper();
            m.Datum = (":" + T("datum", "DATUM") + ":").ToUpper();
            // No closing colon: Rekenen's pattern adds an optional offset and then the colon, so
            // ":DATUM-3:" and ":DATUM:" both match.
            m.DatumKaal = (":" + T("datum", "DATUM")).ToUpper();
            m.DatumPlus14 = (":" + T("datum", "DATUM") + "+14:").ToUpper();
            var mnd = T("MAANDEN", "");
            // A comma-separated list where index 0 is month 1. Rekenen trims entries and falls
            // back for missing or blank ones.
            m.Maanden = mnd.Length > 0 ? mnd.Split(',') : new string[0];
            return m;
        }

        // Een lege vertaling of "*" geldt als ontbrekend.
        private static string T(string sleutel, string terugval)
        {
            try
            {
                var s = FB.trkw(sleutel);
                return string.IsNullOrEmpty(s) || s == "*" ? terugval : s;
            }
            catch (Exception) { return terugval; }
        }
    }

    /// <summary>
    /// Het mailsjabloon (Email_user1.txt en verwanten): lezen, vergelijken, de aanhef plaatsen en de tags invullen.
    /// Herkende regels zijn onder meer SUBJECT:, TO:, CC:, BCC:, CONFIRM: en CONFIRMCODE:, en tags als
    /// :DATUM:, :TIJD:, :DATUM+14:, :MAAND:, :MAAND+1: en :BIJLAGE:.
    /// </summary>
    public static class Mailsjabloon
    {
        /// <summary>
        /// De notatie van de ingevulde datums (:DATUM:, :DATUM+14:).
        /// </summary>
        public const string DatumNotatie = "dd/MM/yyyy";

        /// <summary>
        /// Het sjabloon als tekst lezen; de codering volgt uit de BOM, anders UTF-16 bij veel nulbytes, anders UTF-8.
        /// </summary>
        public static string LeesBestand(string pad)
        {
            try
            {
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return "";
                var ruw = File.ReadAllBytes(pad);
                if (ruw.Length >= 2 && ruw[0] == 0xFF && ruw[1] == 0xFE) return Encoding.Unicode.GetString(ruw, 2, ruw.Length - 2);
                if (ruw.Length >= 2 && ruw[0] == 0xFE && ruw[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(ruw, 2, ruw.Length - 2);
                if (ruw.Length >= 3 && ruw[0] == 0xEF && ruw[1] == 0xBB && ruw[2] == 0xBF) return Encoding.UTF8.GetString(ruw, 3, ruw.Length - 3);
                // geen BOM: UTF-16 herkennen aan de nulbytes
                int nul = 0, eerste = Math.Min(ruw.Length, 400);
                for (int i = 1; i < eerste; i += 2) if (ruw[i] == 0) nul++;
                // Zeros must fill at least half of the odd offsets: of 400 bytes, 200 are odd, so
                // 100 zeros or more means UTF-16. Fewer than 4 bytes always reads as UTF-8.
                if (eerste >= 4 && nul * 4 >= eerste) return Encoding.Unicode.GetString(ruw); // UTF-16 zonder de stempel
                return Encoding.UTF8.GetString(ruw);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Of het sjabloon vervangen mag worden: als het ontbreekt, leeg is, het standaardkopje heeft
        /// of gelijk is aan een ander Email_user-sjabloon in dezelfde map.
        /// </summary>
        public static bool MagVervangen(string pad)
        {
            try
            {
                // A missing file may always be written.
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return true;
                var huidig = Normaal(LeesBestand(pad));
                if (huidig.Length == 0) return true;
                // Checked after Normaal, so leading blank lines and spaces do not matter; the
                // header text itself is case-sensitive.
                if (huidig.StartsWith("// Evriza SendReady")) return true;
                var dir = Path.GetDirectoryName(pad);
                foreach (var paden in Directory.GetFiles(dir, "Email_user???.txt"))
                {
                    // The file itself is skipped by full path, ignoring case; otherwise it would
                    // always equal itself.
                    if (string.Equals(Path.GetFullPath(paden), Path.GetFullPath(pad), StringComparison.OrdinalIgnoreCase)) continue;
                    if (Normaal(LeesBestand(paden)) == huidig) return true; // gelijk aan een ander sjabloon
                }
            }
            catch (Exception) { }
            // Any exception, for example an unreadable folder, counts as "do not replace".
            return false;
        }

        private static string Normaal(string tekst)
        {
            var regels = (tekst ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // TrimEnd with an empty array trims whitespace. Line-ending style and trailing spaces
            // therefore never make two templates differ.
            for (int i = 0; i < regels.Length; i++) regels[i] = regels[i].TrimEnd(new char[0]); // witruimte achteraan
            return string.Join("\n", regels).Trim();
        }

        /// <summary>De eerste zoveel regels van het sjabloon als voorbeeld.</summary>
        public static string Voorbeeld(string pad, int regels)
        {
            var uit = new System.Collections.Generic.List<string>();
            foreach (var regel in LeesBestand(pad).Replace("\r\n", "\n").Split('\n'))
            {
                var r = regel.TrimEnd('\r', ' ');
                if (r.TrimStart(new char[0]).StartsWith("//")) continue;         // commentaar
                if (IsVervallenRegel(r)) continue;                                // vervallen regel
                // Blank lines are dropped only until the first kept line; blank lines later stay.
                if (r.Trim().Length == 0 && uit.Count == 0) continue;             // lege regels vooraan
                uit.Add(r);
                // The limit is checked after adding, so one line still comes back when regels is 0
                // or less.
                if (uit.Count >= regels) break;
            }
            return string.Join(Environment.NewLine, uit.ToArray()).TrimEnd(new char[0]);
        }

        /// <summary>
        /// Een vervallen regel: een losse :BR: of een oude waarschuwingsregel met een verwijzing ("->").
        /// </summary>
        public static bool IsVervallenRegel(string regel)
        {
            var t = (regel ?? "").Trim();
            if (t.Length == 0) return false;
            if (string.Equals(t, ":BR:", StringComparison.OrdinalIgnoreCase)) return true;
            // An old warning line needs all three: "Evriza", "->", and a start from OudeLetOp.
            if (t.IndexOf("Evriza", StringComparison.OrdinalIgnoreCase) < 0 || t.IndexOf("->", StringComparison.Ordinal) < 0) return false;
            foreach (var tag in OudeLetOp)
                if (t.StartsWith(tag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Het begin van de oude waarschuwingsregels, in de verschillende talen.
        private static readonly string[] OudeLetOp =
        {
            "!Attention!", "!Let op!", "Attention!", "¡Atención!", "Attenzione!", "!Uwaga!", "!Achtung!", "Perhatian!"
        };

        /// <summary>De aanheftags, om te zien of het sjabloon er eentje gebruikt.</summary>
        public static readonly string[] AanhefTags =
        {
            "#AANHEF#", "#TITLE#", "#SALUTATION#", "#ОБРАЩЕНИЕ#", "#SALUDO#", "#SALUTO#", "#POWITANIE#",
            "#ANREDE#", "#SAUDACAO#", "#SALAM#", "#称呼#"
        };

        /// <summary>
        /// Of een sjabloon zo'n tag heeft, of de eigen tag.
        /// </summary>
        public static bool HeeftAanhefTag(string sjabloon, string eigenTag)
        {
            if (string.IsNullOrEmpty(sjabloon)) return false;
            foreach (var t in AanhefTags)
                if (sjabloon.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return !string.IsNullOrEmpty(eigenTag) && sjabloon.IndexOf(eigenTag, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// De aanheftag in een sjabloon dat er geen heeft.
        ///
        /// Is de eerste regel mailtekst een groet, dan komt de tag in de plaats daarvan;
        /// anders wordt de tag met een lege regel vóór die regel ingevoegd.
        /// </summary>
        public static string AanhefPlekMaken(string sjabloon, string tag, string eigenGroet, out string keuze)
        {
            keuze = "";
            if (string.IsNullOrEmpty(tag)) tag = "#AANHEF#";
            // A template that already has a tag comes back unchanged, with keuze "".
            if (HeeftAanhefTag(sjabloon, tag)) return sjabloon;
            // Split on '\n' only, so CRLF lines keep their '\r' and Join restores the original
            // line endings.
            var regels = new System.Collections.Generic.List<string>((sjabloon ?? "").Split('\n'));
            int i = 0;
            // Skips comments, SUBJECT and address/confirm lines. If no mail text exists, i equals
            // Count and the tag goes at the end.
            for (; i < regels.Count; i++) if (IsMailtekst(regels[i])) break;
            bool standaard;
            if (i < regels.Count && IsGroet(regels[i], eigenGroet, out standaard))
            {
                keuze = standaard ? "a" : "b"; // bekende groet of vermoedelijke groet vervangen
                // Keeps the line's '\r' so a CRLF template stays CRLF.
                regels[i] = tag + (regels[i].EndsWith("\r") ? "\r" : "");
            }
            else
            {
                keuze = "c"; // tag met lege regel ingevoegd
                // Both inserts happen at i, the blank line first, so the order becomes tag, blank
                // line, original line.
                var sep = sjabloon != null && sjabloon.Contains("\r\n") ? "\r" : "";
                regels.Insert(i, sep);
                regels.Insert(i, tag + sep);
            }
            return string.Join("\n", regels.ToArray());
        }

        private static bool IsMailtekst(string regel)
        {
            var t = (regel ?? "").Trim();
            // Lines of at most 2 characters are never mail text; this also keeps Substring(0, 3)
            // in range.
            if (t.Length <= 2) return false;
            // "//" anywhere in the first three characters counts, so "a//b" is also treated as a
            // comment.
            if (t.Substring(0, 3).Contains("//")) return false;          // commentaar
            string dummy;
            if (Markering.Onderwerp(t, out dummy)) return false;          // onderwerp
            foreach (var w in new[] { "TO:", "CC:", "BCC:", "CONFIRMCODE:", "CONFIRM:" })
                if (Markering.SjabloonRegel(t, w) > 0) return false;      // mail-technisch
            return true;
        }

        private static bool IsGroet(string regel, string eigenGroet, out bool standaard)
        {
            var t = (regel ?? "").Trim();
            standaard = false;
            foreach (var g in OudeGroeten)
                if (string.Equals(t, g, StringComparison.OrdinalIgnoreCase)) { standaard = true; return true; }
            if (!string.IsNullOrEmpty(eigenGroet) && string.Equals(t, eigenGroet.Trim(), StringComparison.OrdinalIgnoreCase))
            { standaard = true; return true; } // de eigen groet
            // anders: een korte regel die op een komma eindigt
            if (!(t.EndsWith(",") || t.EndsWith("，")) || t.Length > 60) return false;
            return t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length <= 6;
        }

        // De standaardgroeten, in de verschillende talen.
        private static readonly string[] OudeGroeten =
        {
            "Hello,", "Здравствуйте,", "Hallo,", "Bonjour,", "Hola,", "Salve,", "Dzień dobry,",
            "Olá,", "Halo,", "您好，"
        };

        /// <summary>
        /// Vult de tags in een regel in: bijlage, datum, datum+14, tijd, :BR: en de rekentags voor maand en datum.
        /// Herhaalt zolang de regel verandert, hoogstens tien keer.
        /// </summary>
        public static string VulRegel(string regel, Mailsleutels k, DateTime nu, string bijlage)
        {
            if (string.IsNullOrEmpty(regel)) return regel ?? "";
            var uit = regel;
            string vorig;
            int ronden = 0;
            // Repeats because a filled value, such as an attachment name, may itself contain tags.
            // Ten rounds at most, so a value that reproduces its tag still ends.
            do
            {
                vorig = uit;
                if (bijlage != null) uit = VulBijlage(uit, k, bijlage);
                uit = Vervang(uit, k.DatumPlus14, Datum(nu.AddDays(14)));
                uit = Vervang(uit, k.Datum, Datum(nu));
                uit = Vervang(uit, k.Tijd, Tijd(nu));
                // The English tags are always filled, next to the translated ones.
                uit = Vervang(uit, ":TIME:", Tijd(nu));
                uit = Vervang(uit, ":DATE:", Datum(nu));
                // :BR: becomes Environment.NewLine, so the result can span several lines.
                uit = Vervang(uit, ":BR:", Environment.NewLine);
                // Rekenen runs last and fills tags with an offset, such as ":DATUM+3:", that the
                // fixed keys leave alone.
                uit = Rekenen(uit, k, nu);
            } while (uit != vorig && ++ronden < 10);
            return uit;
        }

        public static string VulBijlage(string regel, Mailsleutels k, string bijlage)
        {
            if (string.IsNullOrEmpty(regel)) return regel ?? "";
            return Vervang(Vervang(Vervang(regel, k.Bijlage, bijlage ?? ""),
                ":ATTACHMENT:", bijlage ?? ""), ":BIJLAGE:", bijlage ?? "");
        }

        private static string Vervang(string regel, string sleutel, string door)
        {
            if (string.IsNullOrEmpty(regel) || string.IsNullOrEmpty(sleutel)) return regel;
            // Cheap check first, so lines without the key skip the regex.
            if (regel.IndexOf(sleutel, StringComparison.OrdinalIgnoreCase) < 0) return regel;
            // A match evaluator is used, so '$' in the replacement stays literal; Escape makes the
            // key literal.
            return Regex.Replace(regel, Regex.Escape(sleutel), m => door, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// De rekentags: ":MAAND+1:" / ":MONTH-1:" wordt de maandnaam zoveel maanden verder,
        /// ":DATUM-3:" / ":DATE+7:" de datum zoveel dagen verder.
        /// </summary>
        public static string Rekenen(string regel, Mailsleutels k, DateTime nu)
        {
            // maand eerst
            var maandRe = "(?:" + Regex.Escape(k.Maand) + "|:MONTH)([+-]\\d{1,4})?:";
            regel = new Regex(maandRe, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(regel, m =>
            {
                var d = nu.AddMonths(Getal(m.Groups[1].Value));
                var i = d.Month - 1;
                // Falls back to the current culture's name when the list is too short or the entry
                // is blank.
                return i < k.Maanden.Length && k.Maanden[i].Trim().Length > 0 ? k.Maanden[i].Trim()
                    : CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(d.Month);
            });
            // The offset is up to five digits of days; ":DATUM-3:" gives the date three days
            // before nu.
            var datumRe = "(?:" + Regex.Escape(k.DatumKaal) + "|:DATE)([+-]\\d{1,5})?:";
            return new Regex(datumRe, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Replace(regel,
                m => Datum(nu.AddDays(Getal(m.Groups[1].Value))));
        }

        private static int Getal(string s)
        {
            int n;
            // An empty offset group gives 0, so ":MAAND:" is the current month.
            return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        private static string Datum(DateTime d)
        {
            // In a custom format, '/' is the culture's date separator, so the separator depends on
            // CurrentCulture.
            return d.ToString(DatumNotatie, CultureInfo.CurrentCulture);
        }

        private static string Tijd(DateTime d)
        {
            // Always 24-hour time, independent of culture.
            return d.ToString("HH:mm", CultureInfo.InvariantCulture);
        }
    }
}
