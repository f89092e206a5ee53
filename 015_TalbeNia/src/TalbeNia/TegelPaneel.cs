/*
 * Holds the style records used when a text block is set again, wraps block text into lines by
 * measured width, and picks a font for the block. Indeling splits text at each newline and then
 * greedily at spaces, asking the caller's meet function for the width of each growing line, and
 * returns start and length pairs into the original string rather than copies. The font helpers
 * form a chain: InbedbaarFontBestand asks ZoekToegestaanSysteemFont, which tries
 * TrueTypeFont.FindByPdfName and then the fixed name table of SysteemFontPad. StandaardFontVoor
 * maps a family name to a PDF standard font name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TalbeNia.TextExtract;

namespace TalbeNia
{
    /// <summary>
    /// Optional overrides where a non-positive Korps or a negative colour or style value means not
    /// given; Vet and Schuin are ints rather than bools, so a set value of 0 still counts in
    /// WijzigtStijl.
    /// </summary>
    public sealed class TekstAttributen
    {
        public float Korps;
        public int R = -1, G = -1, B = -1;
        public int Vet = -1, Schuin = -1;

        /// <summary>
        /// True when no size, no colour (tested through R alone) and no style is set.
        /// </summary>
        public bool Leeg => Korps <= 0f && R < 0 && Vet < 0 && Schuin < 0;
        public bool WijzigtStijl => Vet >= 0 || Schuin >= 0;
    }

    // De eigenschappen van één woord, los van het blok.
    public sealed class WoordAttributen
    {
        /// <summary>
        /// Colour components start at 0 and the size at 11, so an untouched instance describes
        /// regular black 11-point text.
        /// </summary>
        public int R, G, B;
        public bool Vet, Schuin;
        public float Korps = 11f;
        public string Familie = "";
    }

    public sealed class BlokOpmaak
    {
        public float Korps;     // 0 = laten staan
        public double Regelafstand;
        public string Familie = "";
        public int R = -1, G = -1, B = -1;              // -1 = laten staan
        /// <summary>
        /// NaN compares unequal even to itself, so an unset margin must be tested with double.IsNaN
        /// rather than ==.
        /// </summary>
        public double NieuwLinks = double.NaN, NieuwRechts = double.NaN;
    }

    // Alles waarmee een blok (opnieuw) wordt gezet en getekend.
    public sealed class BlokStijl
    {
        public string FontBestand;
        public string StandaardNaam = "";
        public string Familie = "", Fontkeuze = "";
        public double Korps;
        public double R, G, B;
        public double Links, Rechts, Onder, Boven;
        public double EersteBasis, Afstand;
        /// <summary>
        /// Never below 10, even when Rechts lies left of Links: Links 50 and Rechts 55 give 10.
        /// </summary>
        public double Breedte => Math.Max(10, Rechts - Links);
        /// <summary>
        /// Same shape as the meet argument of Zetwerk.Indeling: a string in, its width in points
        /// out.
        /// </summary>
        public Func<string, double> Meet;
        public string Vervanging;
        public Func<string, bool> Herplan;
    }

    /// <summary>
    /// One line of a wrapped block, held as a span into the block's text; Eind is exclusive, so
    /// Substring(Start, Lengte) gives the line.
    /// </summary>
    public struct BlokRegel
    {
        public int Start;      // beginindex in de tekst
        public int Lengte;     // aantal tekens (zonder de eindbreuk)
        public int Eind => Start + Lengte;
    }

    public static class Zetwerk
    {
        /// <summary>
        /// Example: with "aa bb cc\ndd" and a width that fits "aa bb" but not "aa bb cc", the
        /// result is (0,5), (6,2) and (9,2): the third word starts a new line, and the newline
        /// starts another.
        /// </summary>
        public static List<BlokRegel> Indeling(string tekst, double breedte, Func<string, double> meet)
        {
            tekst = tekst ?? "";
            var regels = new List<BlokRegel>();
            // The slack is 1% but at least 1 point: width 100 becomes 101, width 50 becomes 51.
            breedte += Math.Max(1, breedte * 0.01); // speling voor afrondingen
            int i = 0;
            while (true)
            {
                int nl = tekst.IndexOf('\n', i);
                int einde = nl < 0 ? tekst.Length : nl;
                // start is where the current output line begins; laatsteEind is the end of the
                // last word placed, -1 until this paragraph has a word.
                int start = i, laatsteEind = -1, pos = i;
                while (pos < einde)
                {
                    while (pos < einde && tekst[pos] == ' ') pos++;
                    if (pos >= einde) break;
                    int wStart = pos;
                    while (pos < einde && tekst[pos] != ' ') pos++;
                    int wEind = pos;
                    // The first word of a line is never measured, so a word wider than the box
                    // gets a line of its own instead of being split; the measured text runs from
                    // the line start through the new word, spaces included.
                    if (laatsteEind >= 0 && meet(tekst.Substring(start, wEind - start)) > breedte)
                    {
                        regels.Add(new BlokRegel { Start = start, Lengte = laatsteEind - start });
                        // The next line starts at the word itself, so the spaces at the break
                        // belong to neither line.
                        start = wStart;
                    }
                    laatsteEind = wEind;
                }
                // An empty or all-space paragraph still adds a zero-length line at its start, so
                // blank lines keep their place; a trailing newline yields a final empty line.
                regels.Add(new BlokRegel { Start = start, Lengte = Math.Max(0, (laatsteEind < 0 ? start : laatsteEind) - start) });
                if (nl < 0) break;
                i = nl + 1;
            }
            return regels;
        }

        // Het echte bestand met diezelfde letters, of geen font (dan dus vervangen).
        public static string InbedbaarFontBestand(string familie)
        {
            string bestand;
            // Only the path is returned; the bytes found are dropped here.
            return ZoekToegestaanSysteemFont(familie, out bestand) == null ? null : bestand;
        }

        // De in te bedden bytes. Eerst op naam via TrueTypeFont.FindByPdfName,
        // daarna via de namenlijst van SysteemFontPad.
        private static byte[] ZoekToegestaanSysteemFont(string familie, out string bestand)
        {
            bestand = null;
            if (string.IsNullOrEmpty(familie)) return null;
            string n = familie.ToLowerInvariant();
            // Style is read from words in the name, e.g. "Foo-BoldItalic" sets both vet and
            // cursief.
            bool vet = n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("semibold");
            bool cursief = n.Contains("italic") || n.Contains("oblique");

            byte[] bytes = null;
            // Any exception in the lookup counts as not found, so the fallback below still gets
            // its turn.
            try { bytes = TrueTypeFont.FindByPdfName(familie, vet, cursief, out bestand); }
            catch { bytes = null; }
            // Een verzameling (.ttc) is geen los bestand: dan de namenlijst proberen.
            if (bytes == null || bestand == null || bestand.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase))
            {
                bytes = null; bestand = null;
                string pad = SysteemFontPad(familie);
                if (pad != null) { try { bytes = File.ReadAllBytes(pad); bestand = pad; } catch { bytes = null; } }
            }
            if (bytes == null) return null;
            try
            {
                // A parse failure lands in the catch and rejects the font like a forbidden one.
                TrueTypeFont font = TrueTypeFont.Load(bytes);
                // CFF-letters en fonts die inbedden verbieden worden niet gebruikt.
                if (font.IsCff || !font.InbeddenToegestaan) { bestand = null; return null; }
            }
            catch { bestand = null; return null; }
            // On success bestand holds the path the bytes came from.
            return bytes;
        }

        /// <summary>
        /// Het pad naar het font dat bij een PDF-naam (zonder de prefix AAAAAA+) hoort,
        /// gezocht met een vaste namenlijst in de fontmap van Windows; null als er geen is.
        /// </summary>
        public static string SysteemFontPad(string familie)
        {
            string n = (familie ?? "").ToLowerInvariant();
            int plus = n.IndexOf('+');
            // The subset prefix ends at '+', so "ABCDEF+Name-Bold" becomes "name-bold"; a '+' as
            // the last character leaves the name whole.
            if (plus >= 0 && plus + 1 < n.Length) n = n.Substring(plus + 1);
            bool vet = n.Contains("bold") || n.Contains("black") || n.Contains("heavy") || n.Contains("semibold");
            bool cursief = n.Contains("italic") || n.Contains("oblique");
            string[] kandidaat = null;
            if (n.Contains("calibri")) kandidaat = new[] { "calibri", "calibrib", "calibrii", "calibriz" };
            else if (n.Contains("arial")) kandidaat = new[] { "arial", "arialbd", "ariali", "arialbi" };
            else if (n.Contains("times")) kandidaat = new[] { "times", "timesbd", "timesi", "timesbi" };
            else if (n.Contains("courier")) kandidaat = new[] { "cour", "courbd", "couri", "courbi" };
            else if (n.Contains("georgia")) kandidaat = new[] { "georgia", "georgiab", "georgiai", "georgiaz" };
            else if (n.Contains("verdana")) kandidaat = new[] { "verdana", "verdanab", "verdanai", "verdanaz" };
            else if (n.Contains("tahoma")) kandidaat = new[] { "tahoma", "tahomabd", "tahoma", "tahomabd" };
            else if (n.Contains("segoe")) kandidaat = new[] { "segoeui", "segoeuib", "segoeuii", "segoeuiz" };
            else if (n.Contains("trebuchet")) kandidaat = new[] { "trebuc", "trebucbd", "trebucit", "trebucbi" };
            else if (n.Contains("comic")) kandidaat = new[] { "comic", "comicbd", "comici", "comicz" };
            else if (n.Contains("impact")) kandidaat = new[] { "impact", "impact", "impact", "impact" };
            if (kandidaat == null) return null;
            // Each table lists regular, bold, italic and bold italic in that order, so bold adds 1
            // and italic adds 2; bold italic picks entry 3.
            string gewens = kandidaat[(vet ? 1 : 0) + (cursief ? 2 : 0)];
            try
            {
                // If no Fonts folder is reported, the Fonts folder under the Windows directory is
                // used.
                string map = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                if (string.IsNullOrEmpty(map))
                    map = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
                string pad = Path.Combine(map, gewens + ".ttf");
                if (File.Exists(pad)) return pad;
                // A missing styled file falls back to the regular entry, so the style is lost
                // rather than the family.
                pad = Path.Combine(map, kandidaat[0] + ".ttf");
                return File.Exists(pad) ? pad : null;
            }
            catch { return null; }
        }

        // Het standaardfont van PDF dat het best bij de familie past.
        public static string StandaardFontVoor(string familie)
        {
            string n = (familie ?? "").ToLowerInvariant();
            bool vet = n.Contains("bold") || n.Contains("black") || n.Contains("heavy");
            bool cursief = n.Contains("italic") || n.Contains("oblique");
            // A name containing "sans" never counts as serif, so "sans-serif" falls through to the
            // sans default.
            bool serifEigenschap = (n.Contains("times") || n.Contains("serif") || n.Contains("georgia") || n.Contains("cambria"))
                && !n.Contains("sans");
            if (serifEigenschap)
            {
                if (vet && cursief) return "Times-BoldItalic";
                if (vet) return "Times-Bold";
                if (cursief) return "Times-Italic";
                return "Times-Roman";
            }
            // Serif is tested first, so a name matching both lists gets a serif font.
            if (n.Contains("courier") || n.Contains("consolas") || n.Contains("mono"))
            {
                if (vet && cursief) return "Courier-BoldOblique";
                if (vet) return "Courier-Bold";
                if (cursief) return "Courier-Oblique";
                return "Courier";
            }
            // Everything else, including null or empty names, maps to the sans family.
            if (vet && cursief) return "Helvetica-BoldOblique";
            if (vet) return "Helvetica-Bold";
            if (cursief) return "Helvetica-Oblique";
            return "Helvetica";
        }
    }
}
