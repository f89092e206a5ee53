using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;
using TalbeNia.TextExtract;

namespace TalbeNia
{
    public partial class PDFLibrary
    {
        internal sealed partial class CapRes { }

        private sealed class Slot
        {
            public int Id;
            public PdfDocument Doc = null!;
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

            public double Breedte(string t, double korps)
            {
                double u = 0;
                foreach (char c in t) u += Font.HasGlyph(c) ? Font.WidthOf(c) : 500;
                return u / 1000 * korps;
            }

            public string Hex(string t)
            {
                StringBuilder b = new StringBuilder();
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
        public string Naam = "", Soort = "", Waarde = "", AanNaam = "", Tooltip = "", Opmaak = "";
        public List<string> Opties = new List<string>();
        public List<string> OptieWaarden = new List<string>();
        public int ObjNum, Pagina, Uitlijning, MaxLengte;
        public double Links, Onder, Rechts, Boven, Korps;
        public bool Aan, AlleenLezen, Meerregelig, Wachtwoord, Verborgen, HeeftWeergave, Vereist;
    }
}
