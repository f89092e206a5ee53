/*
 * Declares the nested record types of the partial PDFLibrary class and builds its page-size tables
 * in points. The A4 default and the paper-name lookup convert millimetres with 72/25.4 and inches
 * with 72. UnicodeFont uses a TrueType font to measure text width and to turn text into four-digit
 * hex glyph ids. VeldInfo and VeldWaarde carry form field names, values and flags.
 */
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;
using TalbeNia.TextExtract;

namespace TalbeNia
{
    public partial class PDFLibrary
    {
        internal sealed partial class CapRes { public int Id, ObjNum; public double WidthPt, HeightPt; }

        /// <summary>
        /// All 40 slots start as null.
        /// </summary>
        private sealed class Analysis { public readonly string[] Info = new string[40]; }

        // Nieuwe pagina's: A4 in punten.
        private const double DefaultPageWidth = 210 * 72 / 25.4, DefaultPageHeight = 297 * 72 / 25.4;

        // De sleutels van SetInformation/GetInformation (0 = PDF-versie).
        private static readonly string[] InfoKeys =
            { "", "Author", "Title", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate" };

        // Papierformaten van SetPageSize: breedte en hoogte in punten.
        private static readonly Dictionary<string, double[]> Papers = Papier(
            "A0 841 1189 A1 594 841 A2 420 594 A3 297 420 A4 210 297 A5 148 210 A6 105 148 B4 250 353 B5 176 250",
            "Letter 8.5 11 Legal 8.5 14 Executive 7.25 10.5 Tabloid 11 17 Ledger 17 11");

        /// <summary>
        /// Each list is read as triples of name, width and height, so "A4 210 297" becomes about
        /// 595.28 by 841.89 points and "Letter 8.5 11" becomes 612 by 792. The lookup ignores case,
        /// so "a4" finds A4, and a name that appears again overwrites the earlier entry.
        /// </summary>
        private static Dictionary<string, double[]> Papier(string inMm, string inDuim)
        {
            var p = new Dictionary<string, double[]>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var reeks in new[] { inMm, inDuim })
            {
                string[] d = reeks.Split(' ');
                double f = reeks == inMm ? 72 / 25.4 : 72;
                // The loop stops at the last complete triple, so one or two trailing tokens are
                // ignored. Parsing with the invariant culture reads "8.5" the same under any
                // locale.
                for (int i = 0; i + 2 < d.Length; i += 3)
                    p[d[i]] = new[] { double.Parse(d[i + 1], System.Globalization.CultureInfo.InvariantCulture) * f,
                                      double.Parse(d[i + 2], System.Globalization.CultureInfo.InvariantCulture) * f };
            }
            return p;
        }

        private sealed class Slot
        {
            public int Id;
            public PdfDocument Doc = null!;
            /// <summary>
            /// Page starts at 1, while Units and Origin start at 0.
            /// </summary>
            public int Units, Origin, Page = 1;
            public DocDraw Draw = new DocDraw();
        }

        private sealed class FormField { public int Id, ObjNum; }

        internal sealed class ImgRes { public int Id, ObjNum, WidthPx, HeightPx; }

        private sealed class TextBlockList
        {
            public List<TextRun> Runs = null!;
            public double PageH;
        }

        public sealed class VeldWaarde { public int Volgnummer; public string Naam = "", Waarde = ""; public bool IsKnop, Aan; }

        private sealed class UnicodeFont
        {
            public PdfRef Ref = null!;
            public TrueTypeFont Font = null!;

            /// <summary>
            /// Sums glyph widths in thousandths of the font size, counting 500 for any character
            /// the font lacks, then scales by korps. For example, two missing characters at size 12
            /// give 1000 / 1000 * 12 = 12.
            /// </summary>
            public double Breedte(string t, double korps)
            {
                double u = 0;
                foreach (char c in t) u += Font.HasGlyph(c) ? Font.WidthOf(c) : 500;
                return u / 1000 * korps;
            }

            public string Hex(string t)
            {
                StringBuilder b = new StringBuilder();
                // Each character becomes its glyph id as four uppercase hex digits, so id 36 gives
                // "0024", and a negative id is written as glyph 0.
                foreach (char c in t) { int g = Font.GidOf(c); b.Append((g < 0 ? 0 : g).ToString("X4")); }
                return b.ToString();
            }
        }

        private sealed class SignProcess
        {
            public string InputFile = null!, InputPassword = null!, PfxFile = null!, PfxPassword = null!, Reason = null!, Location = null!, ContactInfo = null!, FieldName = null!;
            public double[] Bounds = null!;
            public byte[] FieldImage = null!;
            public int Result;
        }
    }

    public sealed class VeldInfo
    {
        /// <summary>
        /// The text fields start empty and the lists start empty, so a new instance has no null
        /// strings or lists.
        /// </summary>
        public string Naam = "", Soort = "", Waarde = "", AanNaam = "", Tooltip = "", Opmaak = "";
        public List<string> Opties = new List<string>();
        public List<string> OptieWaarden = new List<string>();
        public int ObjNum, Pagina, Uitlijning, MaxLengte;
        public double Links, Onder, Rechts, Boven, Korps;
        public bool Aan, AlleenLezen, Meerregelig, Wachtwoord, Verborgen, HeeftWeergave, Vereist;
    }
}
