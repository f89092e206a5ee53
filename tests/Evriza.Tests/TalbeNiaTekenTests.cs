using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using TalbeNia;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>
    /// 015 TalbeNia through PDFLibrary as the programs call it: drawing with standard and TrueType fonts, form
    /// fields, captured pages, file analysis, page coverage, rendering and compaction. Saved files are checked with
    /// qpdf and poppler (pdftotext, pdffonts, pdftoppm).
    /// </summary>
    public class TalbeNiaTekenTests
    {
        readonly string map = Programma.TijdelijkeMap();

        static string Uit(string tool, string argumenten)
        {
            var info = new ProcessStartInfo(tool, argumenten) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                // Output is read to the end before waiting, so a tool that fills the pipe buffer
                // cannot block forever on an unread pipe.
                string uit = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, tool + " " + argumenten + " gaf " + p.ExitCode + "\n" + uit);
                return uit;
            }
        }

        string Bewaar(PDFLibrary pdf, string naam)
        {
            string pad = Path.Combine(map, naam);
            Assert.Equal(1, pdf.SaveToFile(pad));
            // Every saved file must pass qpdf --check. Uit fails the test otherwise.
            Uit("qpdf", "--check \"" + pad + "\"");
            return pad;
        }

        static string Tekst(string pad) { return Uit("pdftotext", "\"" + pad + "\" -"); }

        string Png(string naam, int breedte, int hoogte, Color kleur)
        {
            string pad = Path.Combine(map, naam);
            using (var bmp = new Bitmap(breedte, hoogte))
            {
                // A new Bitmap is transparent. Clear fills it with the one solid colour that the
                // pixel checks look for.
                using (var g = Graphics.FromImage(bmp)) g.Clear(kleur);
                bmp.Save(pad, ImageFormat.Png);
            }
            return pad;
        }

        /// <summary>The page as poppler renders it at 72 dpi.</summary>
        Bitmap Beeld(string pdf)
        {
            string stam = Path.Combine(map, Path.GetFileNameWithoutExtension(pdf));
            // -singlefile writes only the first page, as stem.png with no page number added. At 72
            // dpi one pixel is one point.
            Uit("pdftoppm", "-r 72 -png -singlefile \"" + pdf + "\" \"" + stam + "\"");
            return new Bitmap(stam + ".png");
        }

        static void Kleur(Bitmap bmp, int x, int y, int r, int g, int b)
        {
            Color c = bmp.GetPixel(x, y);
            // Each channel may differ by less than 30, which leaves room for anti-aliasing and
            // colour conversion.
            Assert.True(Math.Abs(c.R - r) < 30 && Math.Abs(c.G - g) < 30 && Math.Abs(c.B - b) < 30, "pixel " + x + "," + y + " is " + c);
        }

        [Fact]
        public void TekstLijnVakEnBeeldOpEenNieuwePagina()
        {
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            // With origin 1 the y values count from the top, so the pixel rows checked below equal
            // the drawn y values.
            pdf.SetOrigin(1);
            pdf.SetPageSize("A4");
            pdf.AddStandardFont(5);
            pdf.SetTextSize(14);
            pdf.DrawText(72, 100, "Standaard Helvetica");
            Assert.NotEqual(0, pdf.AddTrueTypeFont("Arial", 1));
            pdf.DrawText(72, 140, "TrueType Arial één");
            pdf.SetLineColor(1, 0, 0);
            pdf.SetLineWidth(4);
            pdf.DrawLine(72, 200, 500, 200);
            pdf.SetFillColor(0, 0, 1);
            // The box spans x 72 to 272 and y 250 to 350, so pixel (170, 300) lies inside it.
            pdf.DrawBox(72, 250, 200, 100, 1);
            Assert.NotEqual(0, pdf.AddImageFromFile(Png("groen.png", 20, 20, Color.Lime), 0));
            // The 20 by 20 image is stretched over x 300 to 400 and y 250 to 350, around pixel
            // (350, 300).
            pdf.DrawImage(300, 250, 100, 100);
            string pad = Bewaar(pdf, "tekening.pdf");

            string tekst = Tekst(pad);
            Assert.Contains("Standaard Helvetica", tekst);
            Assert.Contains("TrueType Arial één", tekst);
            string fonts = Uit("pdffonts", "\"" + pad + "\"");
            Assert.Contains("Helvetica-Bold", fonts);
            // Arial is matched by LiberationSans, embedded as a subset. The six capitals and '+'
            // are the subset tag, and the two "yes" columns mean embedded and subset.
            Assert.Matches(@"[A-Z]{6}\+LiberationSans +TrueType +WinAnsi +yes +yes", fonts);
            using (Bitmap bmp = Beeld(pad))
            {
                Kleur(bmp, 300, 200, 255, 0, 0);
                Kleur(bmp, 170, 300, 0, 0, 255);
                Kleur(bmp, 350, 300, 0, 255, 0);
            }
        }

        // Installed fonts by name (also Linux font folders), Windows names by their metric twins, unknown names by the nearest standard font.
        [Theory]
        [InlineData("DejaVu Sans", "DejaVuSans")]
        [InlineData("Arial-BoldMT", "LiberationSans-Bold")]
        [InlineData("Times New Roman Italic", "LiberationSerif-Italic")]
        [InlineData("Onbekend Mono Bold", "Courier-Bold")]
        public void TrueTypeFontOpNaamMetTerugval(string naam, string gekozen)
        {
            var pdf = new TalbeNia.PDFLibrary();
            Assert.NotEqual(0, pdf.AddTrueTypeFont(naam, 1));
            Assert.Equal(gekozen, pdf.FontName());
        }

        [Fact]
        public void VeldenMakenVullenEnPlatslaan()
        {
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            int naam = pdf.MaakVeld("tekst", "Naam", 72, 700, 300, 720, true, false);
            int akkoord = pdf.MaakVeld("vink", "Akkoord", 72, 650, 90, 668, false, false);
            Assert.True(pdf.ZetVeldWaarde(naam, "Jansen"));
            Assert.True(pdf.ZetVeldAan(akkoord, true));
            string pad = Bewaar(pdf, "velden.pdf");

            var gelezen = new DebenuPDFLibraryDLL1611.PDFLibrary();
            Assert.Equal(1, gelezen.LoadFromFile(pad, ""));
            var velden = gelezen.Velden(1);
            Assert.Equal(new[] { "Naam", "Akkoord" }, velden.Select(v => v.Naam));
            Assert.Equal("Jansen", velden[0].Waarde);
            Assert.True(velden[0].Vereist && velden[0].HeeftWeergave);
            Assert.True(velden[1].Aan);

            // Both fields are flattened. They leave the field list, but the value "Jansen" stays
            // in the page text.
            Assert.Equal(2, gelezen.MaakVeldenPlat());
            Assert.Empty(gelezen.Velden(1));
            string plat = Bewaar(gelezen, "plat.pdf");
            Assert.Contains("Jansen", Tekst(plat));
        }

        [Fact]
        public void VeldVerwijderen()
        {
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            int eerste = pdf.MaakVeld("tekst", "Eerste", 72, 700, 300, 720, false, false);
            pdf.MaakVeld("datum", "Tweede", 72, 650, 300, 670, false, false);
            // Only the other field is left, which shows the removal hit the right one.
            Assert.True(pdf.VerwijderVeld(eerste));
            string pad = Bewaar(pdf, "verwijderd.pdf");

            var gelezen = new TalbeNia.PDFLibrary();
            gelezen.LoadFromFile(pad, "");
            Assert.Equal("Tweede", Assert.Single(gelezen.Velden(1)).Naam);
        }

        // The DA's font and size (SyreVik sets them with SetFormFieldTextSize/StandardFont) reach the field and its appearance.
        [Fact]
        public void DaBepaaltLettertypeEnKorpsVanDeWeergave()
        {
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            // With NeedAppearances set, no appearance is built, which is why HeeftWeergave is
            // false below.
            pdf.SetNeedAppearances(1);
            int fld = pdf.NewFormField("Field", 1);
            pdf.SetFormFieldTextSize(fld, 9);
            pdf.SetFormFieldStandardFont(fld, 9);
            pdf.SetFormFieldValue(fld, "Vet gezet");
            pdf.SetFormFieldBounds(fld, 72, 100, 200, 20);
            var veld = Assert.Single(pdf.Velden(1));
            Assert.Equal(9, veld.Korps);
            Assert.False(veld.HeeftWeergave);

            // The value is written again through ZetVeldWaarde before flattening. The checks below
            // show the DA's Times-Bold and 9 pt reaching the page.
            Assert.True(pdf.ZetVeldWaarde(veld.ObjNum, "Vet gezet"));
            pdf.MaakVeldenPlat();
            string pad = Bewaar(pdf, "da.pdf");
            Assert.Contains("Times-Bold", Uit("pdffonts", "\"" + pad + "\""));
            // "Vet" in Times-Bold at 9 pt: (722 + 444 + 333) / 1000 * 9 = 13.49 pt wide.
            var woord = System.Text.RegularExpressions.Regex.Match(Uit("pdftotext", "-bbox \"" + pad + "\" -"),
                @"xMin=""([0-9.]+)"" yMin=""[0-9.]+"" xMax=""([0-9.]+)"" yMax=""[0-9.]+"">Vet<");
            // Accepts 13.4 to 13.6 around the 13.49 worked out above.
            Assert.InRange(double.Parse(woord.Groups[2].Value, CultureInfo.InvariantCulture) - double.Parse(woord.Groups[1].Value, CultureInfo.InvariantCulture), 13.4, 13.6);
        }

        [Fact]
        public void PaginaVangenEnOpEenAnderePaginaTekenen()
        {
            var pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            pdf.SetOrigin(1);
            pdf.AddStandardFont(4);
            pdf.DrawText(72, 72, "Briefhoofd");
            pdf.NewPage();
            pdf.DrawText(72, 400, "Brieftekst");
            // Capturing takes page 1 out of the document, leaving only the page being drawn on.
            int vangst = pdf.CapturePage(1);
            Assert.NotEqual(0, vangst);
            Assert.Equal(1, pdf.PageCount());
            // 595.276 by 841.89 points is A4 (210 by 297 mm), so the captured page covers the
            // whole page.
            Assert.Equal(1, pdf.DrawCapturedPage(vangst, 0, 0, 595.276, 841.89));
            string pad = Bewaar(pdf, "gevangen.pdf");

            Assert.Matches(@"Pages:\s+1\n", Uit("pdfinfo", "\"" + pad + "\""));
            string tekst = Tekst(pad);
            Assert.Contains("Briefhoofd", tekst);
            Assert.Contains("Brieftekst", tekst);
        }

        [Fact]
        public void BestandAnalyseren()
        {
            var pdf = new TalbeNia.PDFLibrary();
            pdf.SetInformation(2, "Jaarverslag");
            pdf.NewPage();
            string pad = Bewaar(pdf, "analyse.pdf");

            int id = pdf.AnalyseFile(pad, "");
            Assert.Equal("Jaarverslag", pdf.GetAnalysisInfo(id, 3));
            Assert.Equal("2", pdf.GetAnalysisInfo(id, 9));
            Assert.Equal(new FileInfo(pad).Length.ToString(), pdf.GetAnalysisInfo(id, 1));
            Assert.Equal("0", pdf.GetAnalysisInfo(id, 20));

            // A file that does not exist still yields an id, and its queries answer with an empty
            // string.
            int kapot = pdf.AnalyseFile(Path.Combine(map, "bestaat-niet.pdf"), "");
            Assert.Equal("", pdf.GetAnalysisInfo(kapot, 9));
        }

        // As RensaRio's Letterheadform calls it: a blank page, a page under a white box (removed on request) and a scanned page.
        [Fact]
        public void PaginadekkingLeegWitEnScan()
        {
            var pdf = new TalbeNia.PDFLibrary();
            pdf.SetOrigin(1);
            int removed;
            // An empty page reports None even when removal is asked for.
            Assert.Equal(PageCoverage.None, pdf.AnalyzePageCoverage(true, out removed));

            pdf.SetFillColor(1, 1, 1);
            pdf.DrawBox(0, 0, 595.276, 841.89, 1);
            pdf.AddStandardFont(4);
            pdf.DrawText(72, 100, "Op het wit");
            // With false the white box is only reported. With true it is removed and counted, and
            // the next check finds nothing while the text on it stays.
            Assert.Equal(PageCoverage.WhiteFill, pdf.AnalyzePageCoverage(false, out removed));
            Assert.Equal(0, removed);
            Assert.Equal(PageCoverage.WhiteFill, pdf.AnalyzePageCoverage(true, out removed));
            Assert.Equal(1, removed);
            Assert.Equal(PageCoverage.None, pdf.AnalyzePageCoverage(false, out removed));
            Assert.Contains("Op het wit", Tekst(Bewaar(pdf, "zonder-wit.pdf")));

            pdf.NewPage();
            pdf.AddImageFromFile(Png("scan.png", 50, 70, Color.Beige), 0);
            // An image stretched over the whole A4 page counts as a scan.
            pdf.DrawImage(0, 0, 595.276, 841.89);
            Assert.Equal(PageCoverage.FullPageImage, pdf.AnalyzePageCoverage(false, out removed));
        }

        [Fact]
        public void PaginaEnDocumentNaarPng()
        {
            var pdf = new TalbeNia.PDFLibrary();
            pdf.SetOrigin(1);
            pdf.SetFillColor(1, 0, 0);
            pdf.DrawBox(100, 100, 200, 200, 1);
            pdf.NewPage();
            string pagina = Path.Combine(map, "pagina.png");
            Assert.Equal(1, pdf.RenderPageToFile(72, 1, 1, pagina));
            using (var bmp = new Bitmap(pagina))
            {
                // At 72 dpi, A4's 841.89 points round to 842 pixels.
                Assert.Equal(842, bmp.Height);
                Kleur(bmp, 200, 200, 255, 0, 0);
                Kleur(bmp, 50, 50, 255, 255, 255);
            }

            // At 36 dpi the height halves to 421 pixels. Each page file gets a three-digit number
            // after the given name.
            Assert.Equal(1, pdf.RenderDocumentToFile(36, 1, 2, 1, Path.Combine(map, "document.png")));
            using (var bmp = new Bitmap(Path.Combine(map, "document_002.png")))
                Assert.Equal(421, bmp.Height);
            Assert.True(File.Exists(Path.Combine(map, "document_001.png")));
        }

        // As RensaRio compacts a loaded file: here merged from two copies of a letter that carry the same Type 1 font
        // (ps2pdf embeds it) and a page with a large image drawn small.
        [Fact]
        public void FontsEnBeeldenCompacteren()
        {
            string ps = Path.Combine(map, "brief.ps"), brief = Path.Combine(map, "brief.pdf");
            File.WriteAllText(ps, "%!PS\n/C059-Roman findfont 20 scalefont setfont 72 700 moveto (Geachte heer) show showpage\n");
            Uit("gs", "-q -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -o \"" + brief + "\" \"" + ps + "\"");
            var beeld = new TalbeNia.PDFLibrary();
            // A 3000 by 3000 pixel image is drawn at 100 by 100 points, which gives the image
            // compaction something to shrink.
            beeld.AddImageFromFile(Png("groot.png", 3000, 3000, Color.SteelBlue), 0);
            beeld.DrawImage(72, 72, 100, 100);
            string metBeeld = Bewaar(beeld, "beeld.pdf");

            var pdf = new TalbeNia.PDFLibrary();
            pdf.LoadFromFile(brief, "");
            int doc = pdf.SelectedDocument();
            // The letter is merged into itself and the image file is added after it. This makes
            // two copies of one font program, which compaction brings back to one.
            foreach (string deel in new[] { brief, metBeeld })
            {
                pdf.LoadFromFile(deel, "");
                int erbij = pdf.SelectedDocument();
                pdf.SelectDocument(doc);
                Assert.Equal(1, pdf.MergeDocument(erbij));
            }
            Assert.Equal(1, pdf.CompressFonts(1));
            Assert.Equal(2, pdf.LaatsteFontCompactie.ProgrammasVoor);
            Assert.Equal(1, pdf.LaatsteFontCompactie.ProgrammasNa);
            Assert.Equal(1, pdf.CompacteerBeelden(2));
            Assert.Equal(1, pdf.LaatsteBeeldCompactie.Verkleind);
            Assert.True(pdf.LaatsteBeeldCompactie.BytesNa < pdf.LaatsteBeeldCompactie.BytesVoor);
            string pad = Bewaar(pdf, "compact.pdf");
            // Splitting on the phrase yields one more part than it occurs, so 2 means both copies
            // kept their text.
            Assert.Equal(2, Tekst(pad).Split(new[] { "Geachte heer" }, StringSplitOptions.None).Length - 1);
        }
    }
}
