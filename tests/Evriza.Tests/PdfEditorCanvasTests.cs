using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>009 TalbeNiaixer.exe: the jobs of the canvas (CanvasHost) on a PDF dropped on the window, driven with the
    /// mouse and keys as a user does and saved with Ctrl+S over the opened file, under the built-in trial.</summary>
    public class PdfEditorCanvasTests
    {
        static Control Canvas(Form venster) { return Scherm.Veld<Control>(venster, "_canvas"); }
        static Control Vlak(Form venster) { return Scherm.Veld<Control>(Canvas(venster), "_overlay"); }

        /// <summary>A point of the A4 page (PDF points, origin bottom left) on the canvas's overlay.</summary>
        static Point Op(Form venster, double x, double y)
        {
            Control vlak = Vlak(venster);
            // A4 is 595 × 842 pt, and y flips because the overlay counts from the top. On a 595 ×
            // 842 px overlay, (100, 768) is pixel (100, 74).
            return new Point((int)(x * vlak.Width / 595), (int)((842 - y) * vlak.Height / 842));
        }

        static void Muis(Form venster, string wat, double x, double y, MouseButtons knop = MouseButtons.Left, int klikken = 1)
        {
            Point p = Op(venster, x, y);
            Scherm.Doe(Vlak(venster), wat, new MouseEventArgs(knop, klikken, p.X, p.Y, 0));
        }

        /// <summary>Drags with the left button over the page, from and to points in PDF points.</summary>
        static void Sleep(Form venster, double x1, double y1, double x2, double y2)
        {
            Muis(venster, "OnMouseDown", x1, y1);
            // One move halfway, so the drag passes a middle point as a real one does.
            Muis(venster, "OnMouseMove", (x1 + x2) / 2, (y1 + y2) / 2);
            Muis(venster, "OnMouseMove", x2, y2);
            Muis(venster, "OnMouseUp", x2, y2);
        }

        /// <summary>A key (with modifiers) as the window receives it.</summary>
        static void Toets(Form venster, Keys toets)
        {
            // ProcessCmdKey is the path a shortcut takes through the form; an empty Message is
            // enough for it.
            typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(venster, new object[] { new Message(), toets });
        }

        /// <summary>Types into a text box and ends with Enter.</summary>
        static void Typ(TextBox vak, string tekst)
        {
            vak.Text = tekst;
            // Enter commits the text through the box's own KeyDown handler.
            Scherm.Doe(vak, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }

        /// <summary>Opens the PDF by dropping it on the canvas, runs the steps and saves with Ctrl+S.</summary>
        static List<string> Bewerk(string pdf, params Action<Form>[] stappen)
        {
            // Order matters: the drop opens the file, the steps run, then Ctrl+S writes over the
            // dropped file itself.
            var alle = new List<Action<Form>> { venster => Scherm.Laat(Canvas(venster), pdf) };
            alle.AddRange(stappen);
            alle.Add(venster => Toets(venster, Keys.Control | Keys.S));
            return Scherm.Draai("TalbeNiaixer.exe", "", alle.ToArray());
        }

        /// <summary>The colour of the saved page at a point (PDF points), rendered by pdftoppm at 24 dpi.</summary>
        static Color Pixel(string pdf, double x, double y)
        {
            // With -singlefile pdftoppm adds ".png" itself, so the name is given without an
            // extension.
            string png = Path.ChangeExtension(pdf, null) + "-beeld";
            string uit;
            Assert.Equal(0, KleinePdf.Gereedschap("pdftoppm", "-r 24 -png -singlefile \"" + pdf + "\" \"" + png + "\"", out uit));
            // At 24 dpi one pixel is 3 pt (72 / 24), and y flips: (150, 450) is pixel (50, 130).
            using (var b = new Bitmap(png + ".png")) return b.GetPixel((int)(x / 3), (int)((842 - y) / 3));
        }

        /// <summary>
        /// The thresholds are loose, so anti-aliased edges and colour conversion still count.
        /// </summary>
        static bool Rood(Color c) { return c.R > 200 && c.G < 60 && c.B < 60; }
        static bool Blauw(Color c) { return c.B > 200 && c.R < 60 && c.G < 60; }
        static bool Wit(Color c) { return c.R > 230 && c.G > 230 && c.B > 230; }

        /// <summary>A PNG of one colour.</summary>
        static string Plaatje(string pad, Color kleur)
        {
            using (var b = new Bitmap(40, 40))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(kleur);
                b.Save(pad, ImageFormat.Png);
            }
            return pad;
        }

        [Fact]
        public void WoordInDePaginaBewerkenEnOpslaan()
        {
            string pdf = KleinePdf.EenPagina(Path.Combine(Programma.MetProef(), "a.pdf"));
            Assert.Empty(Bewerk(pdf, venster =>
            {
                // A double click opens the word alone: "Evriza".
                Muis(venster, "OnMouseDoubleClick", 100, 768, klikken: 2);
                TextBox vak = Scherm.Veld<TextBox>(Canvas(venster), "_bewerkVak");
                Assert.Equal("Evriza", vak.Text);
                Typ(vak, "Nieuw");
            }, venster =>
            {
                // a click on the line opens it whole; what is typed there replaces the line
                Muis(venster, "OnMouseDown", 150, 768);
                // The line now reads "Nieuw archief", after the word edit of the step before.
                Muis(venster, "OnMouseUp", 150, 768);
                TextBox regel = Scherm.Veld<TextBox>(Canvas(venster), "_ebVakje");
                Assert.Equal("Nieuw archief", regel.Text);
                regel.Text = "Nieuw archief 2025";
            }));
            // the line keeps its place and width: what no longer fits goes to the next line
            Assert.Equal("Nieuw archief\n2025", KleinePdf.Tekst(pdf).Trim());
            // "Nieuw" still starts at x 72, the line's own left edge.
            string vakken;
            KleinePdf.Gereedschap("pdftotext", "-bbox \"" + pdf + "\" -", out vakken);
            Assert.Matches("xMin=\"72[.0-9]*\" yMin=\"6[0-9][.0-9]*\" xMax=\"[.0-9]*\" yMax=\"[.0-9]*\">Nieuw<", vakken);
        }

        [Fact]
        public void BlokBewerkenHoudtZijnRegelafstand()
        {
            string pdf = KleinePdf.Schrijf(Path.Combine(Programma.MetProef(), "blok.pdf"), "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                KleinePdf.Stroom("", "BT /F1 18 Tf 72 768 Td (Eerste regel) Tj 0 -30 Td (Tweede regel) Tj ET"), KleinePdf.Helvetica);
            Assert.Empty(Bewerk(pdf, venster =>
            {
                // 772 falls within the first line, set at 768 in 18 pt type.
                Muis(venster, "OnMouseDown", 100, 772);
                Muis(venster, "OnMouseUp", 100, 772);
                TextBox blok = Scherm.Veld<TextBox>(Canvas(venster), "_ebVakje");
                blok.Text = blok.Text.Replace("Eerste", "Derde");
            }));
            string vakken;
            KleinePdf.Gereedschap("pdftotext", "-bbox \"" + pdf + "\" -", out vakken);
            // Matches come in page order: Derde first, then Tweede.
            var onder = System.Text.RegularExpressions.Regex.Matches(vakken, "yMax=\"([.0-9]+)\">(Derde|Tweede)<");
            Assert.Equal(30, double.Parse(onder[1].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                - double.Parse(onder[0].Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 1);   // the block's own 30 pt, not 1.2 × 18
        }

        /// <summary>A page with two AcroForm text fields: an amount (AFNumber_Format, 2 decimals, comma, "€ " before as Acrobat writes it)
        /// and a date (AFDate_FormatEx dd-mm-yyyy) holding 01-01-2024.</summary>
        static string Formulier(string pad)
        {
            // /F 4 is the annotation Print flag. Both fields share this start.
            string veld = "<< /Type /Annot /Subtype /Widget /FT /Tx /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) ";
            return KleinePdf.Schrijf(pad,
                "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R 7 0 R] /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> /Annots [6 0 R 7 0 R] >>",
                KleinePdf.Stroom("", "BT /F1 12 Tf 100 640 Td (Formulier) Tj ET"),
                KleinePdf.Helvetica,
                veld + "/T (bedrag) /Rect [100 600 300 624] /AA << /F << /S /JavaScript /JS (AFNumber_Format(2, 2, 0, 0, \"\\\\u20AC \", true);) >> >> >>",
                veld + "/T (datum) /V (01-01-2024) /Rect [100 550 300 574] /AA << /F << /S /JavaScript /JS (AFDate_FormatEx(\"dd-mm-yyyy\");) >> >> >>");
        }

        [Fact]
        public void FormulierInvullenVolgensDeOpmaakVanDeVelden()
        {
            string pdf = Formulier(Path.Combine(Programma.MetProef(), "formulier.pdf"));
            Func<Form, TextBox> veldVak = venster => Scherm.Veld<TextBox>(Canvas(venster), "_veldVak");
            Assert.Empty(Bewerk(pdf, venster =>
            {
                // 612 lies inside bedrag's rectangle (600..624), and 562 inside datum's
                // (550..574).
                Muis(venster, "OnMouseDown", 200, 612);
                Typ(veldVak(venster), "1234.5");
                // a date the mask can't read is refused: the field keeps its value
                Muis(venster, "OnMouseDown", 200, 562);
                Assert.Equal("01-01-2024", veldVak(venster).Text);
                Typ(veldVak(venster), "morgen");
                // A refused value closes the field box, so no _veldVak is left.
                Assert.Null(veldVak(venster));
            }, venster =>
            {
                // The message quotes the refused input.
                Assert.Contains(Application.OpenForms.Cast<Form>(), f => Scherm.Tekst(f).Contains("\"morgen\""));
                Muis(venster, "OnMouseDown", 200, 612);
                // The stored 1234.5 shows in the field's format: two decimals, "." for thousands,
                // "," for decimals, "€ " before.
                Assert.Equal("\u20AC 1.234,50", veldVak(venster).Text);
                Typ(veldVak(venster), "\u20AC 1.234,50");
            }));
            string qdf;
            KleinePdf.Gereedschap("qpdf", "--qdf --object-streams=disable \"" + pdf + "\" -", out qdf);
            // A value with € is written as UTF-16BE hex after the FEFF mark: "€" gives 20ac, the
            // space 0020.
            Assert.Contains("/V <feff" + string.Concat("\u20AC 1.234,50".Select(c => ((int)c).ToString("x4"))) + ">", qdf);
            Assert.Contains("/V (01-01-2024)", qdf);
            Assert.Contains("\u20AC 1.234,50", KleinePdf.Tekst(pdf));   // and shown on the page

            // a date in another notation is written in the field's own
            Assert.Empty(Bewerk(pdf, venster =>
            {
                Muis(venster, "OnMouseDown", 200, 562);
                Typ(veldVak(venster), "31/12/2024");
            }));
            KleinePdf.Gereedschap("qpdf", "--qdf --object-streams=disable \"" + pdf + "\" -", out qdf);
            Assert.Contains("/V (31-12-2024)", qdf);
        }
    
        /// <summary>A page with a red image XObject at 100..200, 400..500.</summary>
        static string MetAfbeelding(string pad)
        {
            // "cm" scales the unit-square image to 100 × 100 pt at (100, 400).
            return KleinePdf.Schrijf(pad,
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /XObject << /Im1 5 0 R >> >> >>",
                KleinePdf.Stroom("", "q 100 0 0 100 100 400 cm /Im1 Do Q"),
                KleinePdf.Stroom("/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceRGB /BitsPerComponent 8",
                                 string.Concat(Enumerable.Repeat("\xFF\x00\x00", 4))));
        }

        [Fact]
        public void AfbeeldingVerplaatsenEnVervangen()
        {
            string map = Programma.MetProef();
            string pdf = MetAfbeelding(Path.Combine(map, "beeld.pdf"));
            string blauw = Plaatje(Path.Combine(map, "blauw.png"), Color.Blue);
            // The drag from the image's middle (150, 450) to (350, 250) moves it 200 pt right and
            // 200 pt down.
            Assert.Empty(Bewerk(pdf, venster => Sleep(venster, 150, 450, 350, 250), venster =>
            {
                Control canvas = Canvas(venster);
                // The answer for the file dialog is queued before the call that opens it.
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(blauw));
                Scherm.Roep(canvas, "KiesVervangendeAfbeelding", Scherm.Roep(canvas, "AfbeeldingOp", Op(venster, 350, 250)));
            }));
            // The old place is white, so the image was moved, not copied.
            Assert.True(Wit(Pixel(pdf, 150, 450)));
            Assert.True(Blauw(Pixel(pdf, 350, 250)));
        }

        /// <summary>Right-clicks the page and picks the item of the menu that opens (Mono keeps every ToolStrip in ToolStripManager's list).</summary>
        static void Menukeuze(Form venster, double x, double y, string tekst)
        {
            // The context menu opens on the right button's MouseUp.
            Muis(venster, "OnMouseUp", x, y, MouseButtons.Right);
            var lijst = (System.Collections.IEnumerable)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Only the menu just opened is visible; the others stay in the list.
            lijst.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).First(i => i.Text.StartsWith(tekst)).PerformClick();
        }

        [Fact]
        public void RechtsklikmenuVerwijdertVeldEnVervangtAfbeelding()
        {
            string map = Programma.MetProef();
            string formulier = Formulier(Path.Combine(map, "formulier.pdf")), pdf = MetAfbeelding(Path.Combine(map, "beeld.pdf"));
            Assert.Empty(Bewerk(formulier, venster => Menukeuze(venster, 200, 562, "Veld verwijderen")));
            string qdf;
            KleinePdf.Gereedschap("qpdf", "--qdf --object-streams=disable \"" + formulier + "\" -", out qdf);
            Assert.Contains("(bedrag)", qdf);
            Assert.DoesNotContain("(datum)", qdf);
            string blauw = Plaatje(Path.Combine(map, "blauw.png"), Color.Blue);
            Assert.Empty(Bewerk(pdf, venster =>
            {
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(blauw));
                Menukeuze(venster, 150, 450, "Afbeelding vervangen");
            }));
            Assert.True(Blauw(Pixel(pdf, 150, 450)));
        }

        [Fact]
        public void GeplaatsteObjectenSelecterenUitlijnenKopierenPlakkenEnVerwijderen()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "Objecten");
            string rood = Plaatje(Path.Combine(map, "rood.png"), Color.Red), blauw = Plaatje(Path.Combine(map, "blauw.png"), Color.Blue);
            Assert.Empty(Bewerk(pdf, venster =>
            {
                // the image tool places both in the middle; then each is put in its own spot
                Scherm.Roep(venster, "PlaatsAfbeelding", rood, false);
                Scherm.Roep(venster, "PlaatsAfbeelding", blauw, false);
                // The overlay's objects in placement order: a is red, b is blue.
                var objecten = (System.Collections.IList)Scherm.Roep(Vlak(venster), "GetObjects");
                dynamic a = objecten[0], b = objecten[1];
                // NormalizedBounds are page fractions from the top left. Red spans x 119–178 pt
                // and y 421–505 pt; blue spans x 297–357 pt and y 253–337 pt.
                a.NormalizedBounds = new RectangleF(0.2f, 0.4f, 0.1f, 0.1f);
                b.NormalizedBounds = new RectangleF(0.5f, 0.6f, 0.1f, 0.1f);

                // The lasso from (50, 550) to (450, 150) takes in both.
                Sleep(venster, 50, 550, 450, 150);      // lasso round both
                // The align-left button is taken as the first control of _verdeel's parent, so the
                // test depends on that order.
                Scherm.Doe(Scherm.Veld<Control>(Scherm.Veld<Control>(Canvas(venster), "_uitlijnBalk"), "_verdeel").Parent.Controls[0], "OnClick", EventArgs.Empty);   // align left
                // Aligned left, blue takes red's X of 0.2.
                Assert.Equal(0.2f, b.NormalizedBounds.X, 3);

                // A click beside them clears the selection, so Ctrl+C copies only what is clicked
                // next.
                Muis(venster, "OnMouseDown", 5, 5);       // beside: nothing selected
                Muis(venster, "OnMouseUp", 5, 5);
                // After the alignment (150, 295) lies inside blue, which now spans x 119–178.
                Muis(venster, "OnMouseDown", 150, 295);   // the blue one
                Muis(venster, "OnMouseUp", 150, 295);
                Toets(venster, Keys.Control | Keys.C);
                Toets(venster, Keys.Control | Keys.V);
                Assert.Equal(3, objecten.Count);

                // This lasso takes in red (y 421–505), and neither blue nor its copy.
                Sleep(venster, 100, 520, 200, 410);       // lasso round the red one only
                Toets(venster, Keys.Delete);
                Assert.Equal(2, objecten.Count);
            }));
            Assert.True(Wit(Pixel(pdf, 149, 460)));                                   // red deleted
            Assert.True(Blauw(Pixel(pdf, 125, 300)) && Wit(Pixel(pdf, 330, 300)));     // blue aligned left
            // The copy spans x 127–186 pt, so at x 183 only the copy is blue; y 345 lies above it.
            Assert.True(Blauw(Pixel(pdf, 183, 290)) && Wit(Pixel(pdf, 183, 345)));     // its copy 8 pt right and down
        }

        [Fact]
        public void NaOngedaanMaaktEenKlikOpHetObjectOpnieuwNietOnmogelijk()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "Objecten"), rood = Plaatje(Path.Combine(map, "rood.png"), Color.Red);
            Assert.Empty(Bewerk(pdf, venster =>
            {
                Scherm.Roep(venster, "PlaatsAfbeelding", rood, false);
                dynamic a = ((System.Collections.IList)Scherm.Roep(Vlak(venster), "GetObjects"))[0];
                // Red is centred at about (149, 463).
                a.NormalizedBounds = new RectangleF(0.2f, 0.4f, 0.1f, 0.1f);
                Sleep(venster, 149, 463, 349, 263);
                Toets(venster, Keys.Control | Keys.Z);
                // A click without a drag must add no undo step; one would clear the redo, and
                // Ctrl+Y would find nothing.
                Muis(venster, "OnMouseDown", 149, 463);   // a click on it, without dragging
                Muis(venster, "OnMouseUp", 149, 463);
                Toets(venster, Keys.Control | Keys.Y);
            }));
            // Redo puts red back at (349, 263).
            Assert.True(Rood(Pixel(pdf, 349, 263)) && Wit(Pixel(pdf, 149, 463)));
        }

        [Fact]
        public void TekstvakOpDePaginaKomtInDePdf()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(Programma.MetProef(), "a.pdf"), "Appelboom");
            Assert.Empty(Bewerk(pdf, venster =>
            {
                Scherm.Roep(venster, "ToonFlyout", Enum.Parse(venster.GetType().Assembly.GetType("PDFixer.Ui2.Gereedschap"), "Tekst"));
                // _open[0] is the flyout the Tekst tool just opened; it holds the text-box button.
                Scherm.Doe(Scherm.Veld<Control>(Scherm.Veld<System.Collections.IList>(venster, "_open")[0], "_tekstvak"), "OnClick", EventArgs.Empty);
                Sleep(venster, 72, 500, 400, 470);
                Scherm.Veld<TextBox>(Canvas(venster), "_ebVakje").Text = "Nieuw tekstvak Zonnebloem";
            }));
            Assert.Contains("Nieuw tekstvak Zonnebloem", KleinePdf.Tekst(pdf));
        }

        [Fact]
        public void AfbeeldingOnderDeTekstKomtVoorDeTekstVanDePagina()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "Appelboom"), rood = Plaatje(Path.Combine(map, "rood.png"), Color.Red);
            Assert.Empty(Bewerk(pdf, venster =>
            {
                Scherm.Roep(venster, "PlaatsAfbeelding", rood, false);
                Control balk = Scherm.Veld<Control>(Canvas(venster), "_balk");
                Scherm.Doe(Scherm.Alle(balk).First(k => Scherm.Veld<ToolTip>(balk, "_tip").GetToolTip(k) == "Onder de tekst leggen"), "OnClick", EventArgs.Empty);
            }));
            string inhoud;   // the page's content streams as one, in their order
            KleinePdf.Gereedschap("qpdf", "--qdf --coalesce-contents --object-streams=disable \"" + pdf + "\" -", out inhoud);
            // The range from 0 also fails when " Do" is missing. Its place before the first BT
            // means the image is drawn before the page text.
            Assert.InRange(inhoud.IndexOf(" Do", StringComparison.Ordinal), 0, inhoud.IndexOf("BT", StringComparison.Ordinal));
        }

        /// <summary>How many pixels of the canvas as drawn have the orange of a search hit.</summary>
        static int Gemarkeerd(Control canvas)
        {
            using (var b = new Bitmap(canvas.Width, canvas.Height))
            {
                canvas.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
                int n = 0;
                for (int x = 0; x < b.Width; x++)
                    for (int y = 0; y < b.Height; y++)
                    {
                        Color c = b.GetPixel(x, y);
                        // The orange of a search hit; the other colours on the page fall outside
                        // these ranges.
                        if (c.R > 240 && c.G > 150 && c.G < 225 && c.B < 150) n++;
                    }
                return n;
            }
        }

        [Fact]
        public void ZoekenSpringtNaarDePaginaVanDeTreffer()
        {
            string pdf = KleinePdf.Paginas(Path.Combine(Programma.MetProef(), "a.pdf"), "Eerste blad", "Tweede blad met factuur", "Derde blad");
            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", venster => Scherm.Laat(Canvas(venster), pdf), venster =>
            {
                Toets(venster, Keys.Control | Keys.F);
                Control balk = Scherm.Veld<Control>(Canvas(venster), "_zoek");
                // The search ignores case, so "FACTUUR" finds "factuur".
                Typ(Scherm.Veld<TextBox>(balk, "_vak"), "FACTUUR");
                Assert.Equal("1/1", Scherm.Veld<Label>(balk, "_telling").Text);
                // The only hit is on page 2, and the view jumps there.
                Assert.Equal(2, (int)Scherm.Veld<object>(venster, "_doc").GetType().GetProperty("HuidigePagina").GetValue(Scherm.Veld<object>(venster, "_doc")));
                Assert.True(Gemarkeerd(Canvas(venster)) > 20);   // the hit is marked in orange on the page
                Typ(Scherm.Veld<TextBox>(balk, "_vak"), "offerte");
                // With no hits the count reads "geen", and the marks from the earlier search are
                // gone.
                Assert.Equal("geen", Scherm.Veld<Label>(balk, "_telling").Text);
                Assert.Equal(0, Gemarkeerd(Canvas(venster)));
            }));
        }
}
}
