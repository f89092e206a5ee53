using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>009 TalbeNiaixer.exe: the tool rail's panels applied to a page and saved, and EvrizaSignatureTool.exe.</summary>
    public class PdfEditorGereedschapTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for every test, so each test gets its own map.
        /// </summary>
        private readonly string _map = Programma.MetProef();

        /// <summary>Opens the PDF in TalbeNiaixer.exe, opens the tool as its rail button does, lets <paramref name="doe"/>
        /// work the panel (null for a tool without one) and saves over the file; the tool's dialogs get <paramref name="antwoorden"/>.</summary>
        private static List<string> Bewerk(string pdf, string gereedschap, Action<Form, Control> doe, params Action<Form>[] antwoorden)
        {
            // in this process the command line is the runner's: the file comes in as a dropped file does
            return Scherm.Draai("TalbeNiaixer.exe", "", venster => Scherm.Roep(venster, "OpenBestand", pdf), venster =>
            {
                // The answers are queued before the panel is worked, so dialogs opened by its
                // buttons find them already waiting.
                foreach (Action<Form> a in antwoorden) Scherm.Antwoorden.Enqueue(a);
                doe(venster, Paneel(venster, gereedschap));
            }, venster => Assert.True((bool)Scherm.Roep(venster, "Opslaan", false)));
        }

        /// <summary>Opens the tool as its rail button does; gives its panel, or null for a tool without one.</summary>
        private static Control Paneel(Form venster, string gereedschap)
        {
            // The enum is looked up in the program's own assembly by name. The string must match a
            // member of Gereedschap exactly.
            Scherm.Roep(venster, "ToonFlyout", Enum.Parse(venster.GetType().Assembly.GetType("PDFixer.Ui2.Gereedschap"), gereedschap));
            IList open = Scherm.Veld<IList>(venster, "_open");
            // The first open flyout is the tool's panel. An empty list means the tool opened no
            // panel.
            return open.Count > 0 ? (Control)open[0] : null;
        }

        private static void Klik(Control paneel, string knop) { Scherm.Doe(Scherm.Veld<Control>(paneel, knop), "OnClick", EventArgs.Empty); }

        /// <summary>Presses the panel's "Plaats op pagina".</summary>
        private static void Plaats(Control paneel) { Scherm.Doe(Scherm.Alle(paneel).First(c => c.Text == "Plaats op pagina"), "OnClick", EventArgs.Empty); }

        /// <summary>A PNG with a bar of this colour on white, as a photo or a signature on paper.</summary>
        private static string Beeld(string pad, System.Drawing.Color kleur)
        {
            // The bar leaves a 10 pixel white margin on every side.
            using (var b = new System.Drawing.Bitmap(120, 40))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                {
                    g.Clear(System.Drawing.Color.White);
                    using (var kwast = new System.Drawing.SolidBrush(kleur)) g.FillRectangle(kwast, 10, 10, 100, 20);
                }
                b.Save(pad, System.Drawing.Imaging.ImageFormat.Png);
            }
            return pad;
        }

        /// <summary>A PDF of a page that is only a scan (a JPEG of the text, no text layer) and a page of text.</summary>
        private static string Scan(string pad, string tekst)
        {
            var jpeg = new MemoryStream();
            using (var b = new System.Drawing.Bitmap(1200, 300))
            {
                using (var g = System.Drawing.Graphics.FromImage(b))
                using (var f = new System.Drawing.Font("DejaVu Sans", 72, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawString(tekst, f, System.Drawing.Brushes.Black, 40, 100);
                }
                b.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            return KleinePdf.Schrijf(pad, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 6 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /XObject << /Im0 5 0 R >> >> >>",
                KleinePdf.Stroom("", "q 595 0 0 149 0 600 cm /Im0 Do Q"),
                KleinePdf.Stroom("/Type /XObject /Subtype /Image /Width 1200 /Height 300 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode",
                    System.Text.Encoding.GetEncoding(28591).GetString(jpeg.ToArray())),
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 7 0 R /Resources << /Font << /F1 8 0 R >> >> >>",
                KleinePdf.Stroom("", "BT /F1 24 Tf 72 700 Td (Tekstpagina hier) Tj ET"), KleinePdf.Helvetica);
        }

        /// <summary>The file as qpdf --qdf writes it: every object and content stream readable.</summary>
        private static string Qdf(string pdf)
        {
            string uit = pdf + ".qdf", log;
            // With object streams disabled, every object is written as plain text, not packed into
            // a compressed stream.
            KleinePdf.Gereedschap("qpdf", "--qdf --object-streams=disable \"" + pdf + "\" \"" + uit + "\"", out log);
            // The same encoding reads qpdf's binary streams one char per byte, so searching for
            // dictionary keys works on the whole file.
            return File.ReadAllText(uit, System.Text.Encoding.GetEncoding(28591));
        }

        /// <summary>The colour of page 1 rendered by pdftoppm (72 dpi, so points) at x, y from the top left.</summary>
        private static System.Drawing.Color Pixel(string pdf, int x, int y)
        {
            string log;
            KleinePdf.Gereedschap("pdftoppm", "-png -r 72 -f 1 -l 1 -singlefile \"" + pdf + "\" \"" + pdf + "\"", out log);
            // With -singlefile pdftoppm writes pdf + ".png". At 72 dpi one pixel is one point.
            using (var b = new System.Drawing.Bitmap(pdf + ".png")) return b.GetPixel(x, y);
        }

        [Fact]
        public void TekstKomtInDePdf()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            Bewerk(pdf, "Tekst", (venster, paneel) =>
            {
                Scherm.Veld<TextBox>(paneel, "_tekst").Text = "Gezien door Evriza";
                Klik(paneel, "_plaats");
            });
            Assert.Contains("Gezien door Evriza", KleinePdf.Tekst(pdf));
        }

        [Fact]
        public void AfbeeldingUitHetBestandskeuzevenster()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            // The Afbeelding tool has no panel. The queued answer picks this file in its file
            // chooser.
            string png = Beeld(Path.Combine(_map, "foto.png"), System.Drawing.Color.Red);
            Bewerk(pdf, "Afbeelding", (venster, paneel) => Assert.Null(paneel),
                Scherm.Bestand(png));
            Assert.Contains("/Subtype /Image", Qdf(pdf));
        }

        [Fact]
        public void HandtekeningUitDeBibliotheek()
        {
            Directory.CreateDirectory(Path.Combine(Ini.Lokaal, "Handtekeningen"));
            // The library entry is the file's name without extension, "Piet".
            Beeld(Path.Combine(Ini.Lokaal, "Handtekeningen", "Piet.png"), System.Drawing.Color.Blue);
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            Bewerk(pdf, "Handtekening", (venster, paneel) =>
            {
                Assert.Equal("Piet", Scherm.Veld<ComboBox>(paneel, "_lijst").SelectedItem);
                Klik(paneel, "_plaats");
            });
            Assert.Contains("/Subtype /Image", Qdf(pdf));
        }

        [Fact]
        public void Stempel()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            Bewerk(pdf, "Stempel", (venster, paneel) => Klik(paneel, "_plaats"));
            Assert.Contains("/Subtype /Image", Qdf(pdf));
        }

        [Fact]
        public void Invulveld()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            Bewerk(pdf, "Invulveld", (venster, paneel) =>
            {
                Scherm.Veld<TextBox>(paneel, "_label").Text = "Klantnummer";
                Plaats(paneel);
            });
            // The field dictionary may list /FT and /T in either order, so both orders are
            // accepted.
            Assert.Matches(@"/FT /Tx[\s\S]*/T \(Klantnummer|/T \(Klantnummer[\s\S]*/FT /Tx", Qdf(pdf));
        }

        [Fact]
        public void SymboolOpDeAangeklikteplek()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste pagina");
            Bewerk(pdf, "Symbool", (venster, paneel) =>
            {
                Scherm.Doe(Scherm.Alle(paneel).First(c => c.Text == "Kruis"), "OnClick", EventArgs.Empty);
                Control overlay = Scherm.Veld<Control>(Scherm.Veld<object>(venster, "_canvas"), "_overlay");
                foreach (string m in new[] { "OnMouseDown", "OnMouseUp" })
                    Scherm.Doe(overlay, m, new MouseEventArgs(MouseButtons.Left, 1, overlay.Width / 2, overlay.Height / 2, 0));
            });
            // At 72 dpi, (297, 421) is half of 595 by 842, the point under the click in the
            // overlay's middle. R below 128 means dark ink.
            Assert.True(Pixel(pdf, 297, 421).R < 128);   // the cross's middle where the click was, mid page
        }

        [Fact]
        public void VerbergenMaaktWit()
        {
            string pdf = KleinePdf.Schrijf(Path.Combine(_map, "zwart.pdf"), "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
                KleinePdf.Stroom("", "0 g 0 0 595 842 re f"));
            // after a save with a watermark (60 % transparent) in the same session
            Bewerk(pdf, "Watermerk", (venster, paneel) =>
            {
                Scherm.Veld<ComboBox>(paneel, "_tekst").Text = "CONCEPT";
                // The document is saved once here, mid session, before the hide tool is used.
                Assert.True((bool)Scherm.Roep(venster, "Opslaan", false));
                Plaats(Paneel(venster, "Verbergen"));
            });
            Assert.Equal(System.Drawing.Color.White.ToArgb(), Pixel(pdf, 297, 421).ToArgb());   // mid page, where the panel puts it
            // A corner far from the hidden area stays black, so only the panel's rectangle is
            // covered.
            Assert.Equal(System.Drawing.Color.Black.ToArgb(), Pixel(pdf, 20, 20).ToArgb());
            // The watermark's opacity of 0.4 must still be in the file, while the hidden area
            // above renders fully white. That white is not blended with the watermark's
            // transparency.
            Assert.Contains("/ca 0.4", Qdf(pdf));
        }

        [Fact]
        public void Watermerk()
        {
            // The values are the indices in "_richting": 0 is diagonal, 1 is straight.
            foreach (int richting in new[] { 0, 1 })   // diagonal, straight
            {
                // The page has no text of its own, so all ink counted below is the watermark's.
                string pdf = KleinePdf.Paginas(Path.Combine(_map, "a" + richting + ".pdf"), "");
                Bewerk(pdf, "Watermerk", (venster, paneel) =>
                {
                    Scherm.Veld<ComboBox>(paneel, "_richting").SelectedIndex = richting;
                    Scherm.Veld<ComboBox>(paneel, "_tekst").Text = "CONCEPT";
                });
                string tekst;
                // With "-" as the output file, the text goes to standard output. Newlines are
                // stripped below because the diagonal text comes out one letter per line.
                KleinePdf.Gereedschap("pdftotext", "-raw \"" + pdf + "\" -", out tekst);   // diagonal: one letter a line
                Assert.Contains("CONCEPT", tekst.Replace("\n", ""));
                // as the preview (WatermerkTekenaar) shows it: 0.55 of the diagonal or 0.7 of the width long, in the page's middle
                Pixel(pdf, 0, 0);   // renders page 1 into pdf + ".png"
                var inkt = new List<System.Drawing.Point>();
                using (var b = new System.Drawing.Bitmap(pdf + ".png"))
                    for (int y = 0; y < b.Height; y++)
                        for (int x = 0; x < b.Width; x++)
                            if (b.GetPixel(x, y).GetBrightness() < 0.9f) inkt.Add(new System.Drawing.Point(x, y));
                // For the diagonal, the angle is atan2(842, 595) ≈ 54.8° and the length is about
                // 1031 × 0.55 ≈ 567 points. Straight text lies along the width: 595 × 0.7 = 416.5
                // points.
                double hoek = richting == 0 ? Math.Atan2(842, 595) : 0, lengte = richting == 0 ? Math.Sqrt(595 * 595 + 842 * 842) * 0.55 : 595 * 0.7;
                // along the text and across it, from the page's middle
                var langs = inkt.Select(p => (p.X + 0.5 - 297.5) * Math.Cos(hoek) - (p.Y + 0.5 - 421) * Math.Sin(hoek)).ToList();
                var dwars = inkt.Select(p => (p.X + 0.5 - 297.5) * Math.Sin(hoek) + (p.Y + 0.5 - 421) * Math.Cos(hoek)).ToList();
                // The ink may fall a little short of the nominal length, because glyphs don't fill
                // their advance, but it may not run more than 1 % past it.
                Assert.InRange(langs.Max() - langs.Min(), lengte * 0.95, lengte * 1.01);
                // The text's middle must lie within 5 points of the page's middle, both along the
                // text and across it.
                Assert.InRange((langs.Max() + langs.Min()) / 2, -5, 5);
                Assert.InRange((dwars.Max() + dwars.Min()) / 2, -5, 5);
            }
        }

        [Fact]
        public void WatermerkInHetGekozenLettertype()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "");
            Bewerk(pdf, "Watermerk", (venster, paneel) =>
            {
                Scherm.Veld<ComboBox>(paneel, "_lettertype").SelectedItem = "Times New Roman";   // "Vet" is ticked by default
                Scherm.Veld<ComboBox>(paneel, "_tekst").Text = "CONCEPT";
            });
            string fonts;
            KleinePdf.Gereedschap("pdffonts", "\"" + pdf + "\"", out fonts);
            // The "+" prefix marks an embedded subset, and "yes" is pdffonts' emb column.
            Assert.Matches(@"\+LiberationSerif-Bold +TrueType +WinAnsi +yes", fonts);   // fonts-liberation2 stands in for Times New Roman
            Assert.DoesNotContain("Helvetica-Bold", fonts);   // the page's own text is in Helvetica
        }
    
        [Fact]
        public void BriefpapierUitEenSet()
        {
            string brief = KleinePdf.Paginas(Path.Combine(_map, "brief.pdf"), "KANTOOR BRIEFPAPIER");
            // a set of one letterhead layer, as 019's manager writes it; none chosen yet (Run\LastSet): the panel shows the first
            Ini.Zet("Overlay_DB\\Setnames", "Kantoor", "001");
            Ini.Zet("Overlay_DB\\Set_Def", "Kantoor", "1");
            Ini.Zet("Overlay_DB\\Set_Def\\Kantoor", "Kantoor-laag-1", "");
            foreach (var (n, w) in new[] { ("Opt1", "0"), ("Opt2", "2"), ("PageRange", ""), ("File", brief) })
                Ini.Zet("Overlay_DB\\Ovl_Def\\Kantoor-laag-1", n, w);
            string pdf = KleinePdf.EenPagina(Path.Combine(_map, "a.pdf"));
            Bewerk(pdf, "Briefpapier", (venster, paneel) =>
            {
                Assert.Equal("Kantoor", Scherm.Veld<ComboBox>(paneel, "_sets").SelectedItem);
                Scherm.Veld<ComboBox>(paneel, "_positie").SelectedIndex = 1;   // in front of the content
                Klik(paneel, "_nuToepassen");
            });
            Assert.False(PdfEditorOpslagTests.BriefpapierVoorTekst(pdf, 1, "Evriza archief"));
            Assert.Contains("BRIEFPAPIER", KleinePdf.Tekst(pdf));
            Assert.Contains("Evriza archief", KleinePdf.Tekst(pdf));
        }

        [Fact]
        public void BriefpapierMetVoorbladErafLaatHetObjectOpZijnPagina()
        {
            string brief = KleinePdf.Paginas(Path.Combine(_map, "brief.pdf"), "KANTOOR BRIEFPAPIER");
            string voorblad = KleinePdf.Paginas(Path.Combine(_map, "voorblad.pdf"), "VOORBLAD");
            Ini.Zet("Overlay_DB\\Setnames", "Kantoor", "001");
            Ini.Zet("Overlay_DB\\Set_Def", "Kantoor", "1");
            Ini.Zet("Overlay_DB\\Set_Def\\Kantoor", "Kantoor-laag-1", "");
            Ini.Zet("Overlay_DB\\Set_Def\\Kantoor", "Kantoor-voorblad", "");
            foreach (var (n, w) in new[] { ("Opt1", "0"), ("Opt2", "2"), ("PageRange", ""), ("File", brief) })
                Ini.Zet("Overlay_DB\\Ovl_Def\\Kantoor-laag-1", n, w);
            foreach (var (n, w) in new[] { ("Opt1", "1"), ("Opt2", "0"), ("PageRange", ""), ("File", voorblad) })
                Ini.Zet("Overlay_DB\\Ovl_Def\\Kantoor-voorblad", n, w);
            string pdf = KleinePdf.Paginas(Path.Combine(_map, "a.pdf"), "Eerste blad", "Tweede blad");
            string rood = Path.Combine(_map, "rood.png");
            using (var b = new System.Drawing.Bitmap(40, 40))
            {
                using (var g = System.Drawing.Graphics.FromImage(b)) g.Clear(System.Drawing.Color.Red);
                b.Save(rood, System.Drawing.Imaging.ImageFormat.Png);
            }
            Bewerk(pdf, "Briefpapier", (venster, paneel) =>
            {
                // Page 2 is chosen before the image is placed, so the object belongs to page 2.
                // Removing the letterhead's cover page must leave it there and not shift it.
                Scherm.Roep(Scherm.Veld<object>(venster, "_doc"), "KiesPagina", 2);
                Scherm.Roep(venster, "PlaatsAfbeelding", rood, false);
                dynamic a = ((IList)Scherm.Roep(Scherm.Veld<Control>(Scherm.Veld<Control>(venster, "_canvas"), "_overlay"), "GetObjects"))[0];
                a.NormalizedBounds = new System.Drawing.RectangleF(0.4f, 0.4f, 0.2f, 0.1f);
                Klik(paneel, "_nuToepassen");
                Klik(paneel, "_eraf");
            }, vraag => Scherm.Knop(vraag, "Yes"));
            Assert.DoesNotContain("VOORBLAD", KleinePdf.Tekst(pdf));
            string log;
            // Only page 2 is rendered. With -singlefile the output is pdf + ".png", without a page
            // suffix.
            KleinePdf.Gereedschap("pdftoppm", "-png -r 72 -f 2 -l 2 -singlefile \"" + pdf + "\" \"" + pdf + "\"", out log);
            using (var b = new System.Drawing.Bitmap(pdf + ".png"))
            {
                // The image's normalized bounds on page 2 centre it at x = (0.4 + 0.1) × 595 ≈ 297
                // and y = (0.4 + 0.05) × 842 ≈ 379 points from the top left.
                var c = b.GetPixel(297, 379);
                Assert.True(c.R > 200 && c.G < 60 && c.B < 60);   // the image stays on page 2
            }
        }

        [Fact]
        public void TekstherkenningOpDeScanNietOpDeTekstpagina()
        {
            string pdf = Scan(Path.Combine(_map, "scan.pdf"), "EVRIZA SCAN");
            Assert.DoesNotContain("EVRIZA", KleinePdf.Tekst(pdf));
            Bewerk(pdf, "Ocr", (venster, paneel) => Assert.Null(paneel), vraag => Scherm.Knop(vraag, "OK"), wacht => { });
            Assert.Contains("EVRIZA", KleinePdf.Tekst(pdf));
            // Index 1 is the second page, the text page. Its text must come out exactly once, so
            // recognition added no layer there.
            Assert.Equal("Tekstpagina hier", KleinePdf.Tekst(pdf).Split('\f')[1].Trim());   // the text page keeps its one text layer
        }

        [Fact]
        public void HandtekeningtoolZegtInHetEngelsDatHierGeenCameraIs()
        {
            var gezien = Scherm.Draai("EvrizaSignatureTool.exe", "", new Dictionary<string, Action<Form>> { ["SignToolForm"] = venster => venster.BeginInvoke((Action)(() =>
            {
                Scherm.Veld<Button>(venster, "btnWebcam").PerformClick();
                venster.Close();
            })) });
            Assert.Contains(gezien, t => t.Contains("No camera is available here."));
        }

        /// <summary>Makes a signature of a photo in EvrizaSignatureTool.exe, started with these arguments, and saves it.</summary>
        private string MaakHandtekening(string argumenten)
        {
            string foto = Path.Combine(_map, "foto.jpg"), opgeslagen = Path.Combine(_map, "mijn-handtekening.png");
            // a JPEG without a resolution (JFIF units 0), as a camera may write it: Mono reads 0 dpi there
            using (var b = new System.Drawing.Bitmap(Beeld(Path.Combine(_map, "foto.png"), System.Drawing.Color.Black))) b.Save(foto, System.Drawing.Imaging.ImageFormat.Jpeg);
            // SignToolForm is TalbeNiaixer's: the window is answered as a named one, and works after the answer returns
            Scherm.Draai("EvrizaSignatureTool.exe", argumenten, new Dictionary<string, Action<Form>> { ["SignToolForm"] = venster => venster.BeginInvoke((Action)(() =>
            {
                // Each answer is queued just before the click that opens its file dialog: first
                // the photo to open, then the name to save as.
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(foto));
                Scherm.Veld<Button>(venster, "btnSelectPicture").PerformClick();
                Scherm.Veld<Button>(venster, "btnSkipCrop").PerformClick();
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(opgeslagen));
                Scherm.Veld<Button>(venster, "btnSaveSignature").PerformClick();
            })) });
            return opgeslagen;
        }

        [Fact]
        public void HandtekeningtoolBewaartEenHandtekeningDieBeldeTixAanbiedt()
        {
            // started from the dashboard's tile, without a step: once saved, the step "sig" is done
            string opgeslagen = MaakHandtekening("");
            Assert.Equal("1", Ini.Lees("Onboarding", "Klaar_sig"));
            // (2, 2) lies in the white margin around the bar, which starts at (10, 10).
            using (var b = new System.Drawing.Bitmap(opgeslagen)) Assert.Equal(0, b.GetPixel(2, 2).A);   // the paper made transparent

            // BeldeTix reads it under Signtool (the registry's names know no case): its example set places it
            Scherm.Draai("BeldeTix.exe", "/voorbeeld", venster => { });
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Ini.Tak + "\\Sign_DB\\Sign_Files"))
                Assert.Contains(opgeslagen, k.GetValueNames());
        }

        [Fact]
        public void HetKlassiekeVensterToontDeHandtekeningVanDeToolInZijnLijst()
        {
            Ini.Zet("UI", "Shell", "1");
            string foto = Beeld(Path.Combine(_map, "foto.png"), System.Drawing.Color.Black);
            Scherm.Draai("TalbeNiaixer.exe", "", venster =>
            {
                Control paneel = Scherm.Veld<Control>(venster, "addEasePanelControl1");
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(foto));
                // The photo answers the file chooser. This second answer handles the tool window,
                // which queues the save name before pressing save.
                Scherm.Antwoorden.Enqueue(tool =>
                {
                    Scherm.Antwoorden.Enqueue(Scherm.Bestand(Path.Combine(_map, "Jan.png")));
                    Scherm.Veld<Button>(tool, "btnSaveSignature").PerformClick();
                });
                Scherm.Doe(Scherm.Alle(paneel).First(c => c.Text == "Van een afbeelding…"), "OnClick", EventArgs.Empty);
                // The list shows the saved file's name without its extension.
                Assert.Equal("Jan", Scherm.Veld<ComboBox>(paneel, "_handtekeningen").SelectedItem);
            });
        }

        [Fact]
        public void DeRondleidingHandtekeningGaatNaHetBewarenVerderInBeldeTix()
        {
            MaakHandtekening("/startstap:rhs");
            // Exactly one BeldeTix child must have been started. The process is killed before the
            // asserts, so a failure does not leave it running.
            System.Diagnostics.Process beldeTix = BradeToTests.Kinderen("BeldeTix.exe").Single();
            // /proc cmdline holds the arguments separated by NUL characters. Contains still finds
            // each one.
            string opdracht = File.ReadAllText("/proc/" + beldeTix.Id + "/cmdline");
            beldeTix.Kill();
            beldeTix.WaitForExit();
            Assert.Contains("/startstap:rhs", opdracht);
            Assert.Contains("/voorbeeld", opdracht);
        }
    }
}
