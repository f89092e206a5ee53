using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// De voorbeeldset van Vaste plekken: een paraaf rechtsonder op elke pagina en een handtekening op de
    /// laatste pagina. De handtekening is je eigen (de laatste van de handtekeningtool) als die er al is;
    /// anders, en voor de paraaf, een getekend voorbeeld in de map Handtekeningen.
    /// </summary>
    internal static class SignatureDemoSet
    {
        public const string SET_NAME = "Voorbeeldset";

        public static string LastError = "";

        /// <summary>Maakt de set (opnieuw). Geeft de setnaam terug, of <c>null</c> bij een fout (reden in <see cref="LastError"/>).</summary>
        public static string EnsureCreated()
        {
            try
            {
                LastError = "";
                string map = Path.Combine(FB.localdir, "Handtekeningen");
                Directory.CreateDirectory(map);
                string eigen = FB.linivar("Signtool", "LastSignatureFile", "");
                string handtekening = eigen.Length > 0 && File.Exists(eigen) ? eigen
                    : Teken(Path.Combine(map, "voorbeeld-handtekening.png"), "Piet K.", 480, 150);
                string paraaf = Teken(Path.Combine(map, "voorbeeld-paraaf.png"), "pk", 150, 100);

                string naam = SignatureWriter.SafeName(Lang.T("sig_demo_setname", SET_NAME));
                if (naam.Length == 0) naam = SET_NAME;
                SignSetEdit set = new SignSetEdit { Name = naam };
                set.Placements.Add(new SignPlacement { File = paraaf, Left = 86, Top = 92, Scaling = 7, PageOpt = Paginakeuze.ALLE });
                set.Placements.Add(new SignPlacement { File = handtekening, Left = 10, Top = 72, Scaling = 25, PageOpt = Paginakeuze.LAATSTE });
                SignatureWriter.SaveSet(set, "");
                return naam;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return null;
            }
        }

        /// <summary>Een schuin geschreven naam met een krul eronder, in blauwe inkt op een doorzichtige achtergrond.</summary>
        private static string Teken(string pad, string tekst, int breedte, int hoogte)
        {
            using (Bitmap b = new Bitmap(breedte, hoogte, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                using (Font f = new Font(FontFamily.GenericSerif, hoogte * 0.45f, FontStyle.Italic, GraphicsUnit.Pixel))
                using (SolidBrush inkt = new SolidBrush(Color.FromArgb(22, 42, 90)))
                using (Pen pen = new Pen(Color.FromArgb(22, 42, 90), Math.Max(2f, hoogte / 40f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawString(tekst, f, inkt, breedte * 0.06f, hoogte * 0.12f);
                    g.DrawBezier(pen, new PointF(breedte * 0.05f, hoogte * 0.8f), new PointF(breedte * 0.35f, hoogte * 0.95f),
                        new PointF(breedte * 0.6f, hoogte * 0.6f), new PointF(breedte * 0.95f, hoogte * 0.78f));
                }
                b.Save(pad, ImageFormat.Png);
            }
            return pad;
        }
    }
}
