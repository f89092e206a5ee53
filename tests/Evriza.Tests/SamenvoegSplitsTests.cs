using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>005 PelriBex.exe (merge) and 012 TeltaNor.exe (split), run through their Main and driven in their windows;
    /// the processing goes through the Evriza.exe stand-in, under the built-in trial.</summary>
    public class SamenvoegSplitsTests
    {
        static string Map;

        static void Begin() { Map = Programma.MetProef(); }

        /// <summary>The pages of a PDF as pdftotext reads them, one text a page.</summary>
        static string[] Paginas(string pdf)
        {
            // pdftotext ends every page with a form feed, so the text after the last one is empty;
            // trimming and dropping empties removes it, and a page without text would vanish too.
            return KleinePdf.Tekst(pdf).Split('\f').Select(p => p.Trim()).Where(p => p != "").ToArray();
        }

        static string[] EvrizaAanroepen()
        {
            return File.ReadAllLines(Path.Combine(Ini.Lokaal, "standin.log")).Where(r => r.StartsWith("Evriza.exe ")).ToArray();
        }

        [Fact]
        public void SamenvoegenMetElkeUitvoerkeuzeGeeftAllePaginasOpVolgordeEnBewaartDeFavorieten()
        {
            Begin();
            string a = KleinePdf.Paginas(Path.Combine(Map, "a.pdf"), "A1", "A2");
            string b = KleinePdf.Paginas(Path.Combine(Map, "b.pdf"), "B1");
            string c = KleinePdf.Paginas(Path.Combine(Map, "c.pdf"), "C1", "C2");
            string map = Path.Combine(Map, "map");
            Directory.CreateDirectory(map);
            KleinePdf.Paginas(Path.Combine(map, "d.pdf"), "D1");
            string uit = Path.Combine(Map, "uit");
            Directory.CreateDirectory(uit);
            Ini.Zet("Merger", "Outdirectory", uit);
            Ini.Zet("Merger", "Addletterhead", "0");

            // One round per output choice: keuze is both the comboBox2 index (0 to 3) and the
            // suffix of the output name.
            Action<Form>[] rondes = Enumerable.Range(0, 4).Select(keuze => (Action<Form>)(venster =>
            {
                ListBox lijst = Scherm.Veld<ListBox>(venster, "listBox1");
                Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), a, b, c, map);
                Assert.Equal(new[] { "a.pdf", "b.pdf", "c.pdf", "d.pdf" }, lijst.Items.Cast<string>());
                // Worked order: a,b,c,d with index 2 (c) moved up gives a,c,b,d; index 2 is then
                // b, and removing it leaves a,c,d.
                lijst.SelectedIndex = 2;
                Scherm.Veld<Button>(venster, "knopOmhoog").PerformClick();
                lijst.SelectedIndex = 2;
                Scherm.Veld<Button>(venster, "knopWeg").PerformClick();
                Assert.Equal(new[] { "a.pdf", "c.pdf", "d.pdf" }, lijst.Items.Cast<string>());
                // Only the first round double-clicks index 1 (c.pdf), so the favourites list later
                // holds c.pdf once.
                if (keuze == 0) { lijst.SelectedIndex = 1; Scherm.Doe(lijst, "OnDoubleClick", EventArgs.Empty); }
                Scherm.Veld<ComboBox>(venster, "comboBox2").SelectedIndex = keuze;
                TextBox naam = Scherm.Veld<TextBox>(venster, "textBox1");
                naam.Text = "samen" + keuze;
                // Setting Text does not raise Leave, so the handler that takes the name is run by
                // hand.
                Scherm.Doe(naam, "OnLeave", EventArgs.Empty);
                Scherm.Veld<Button>(venster, "button1").PerformClick();

                Assert.Equal(new[] { "A1", "A2", "C1", "C2", "D1" }, Paginas(Path.Combine(uit, "samen" + keuze + ".pdf")));
                // The merge empties the list, which lets the next round's drop give the same four
                // names again.
                Assert.Empty(lijst.Items);
            })).ToArray();
            Assert.Empty(Scherm.Draai("PelriBex.exe", "", rondes));

            string[] aanroepen = EvrizaAanroepen();
            Assert.Equal(4, aanroepen.Length);
            // Zip pairs the calls with the modes by position, so call n must carry the mode of
            // combo choice n; the count check above makes sure none is missing.
            foreach (var (aanroep, modus) in aanroepen.Zip(new[] { "/f", "/e", "/p", "/m" }, (r, m) => (r, m)))
            {
                Assert.Contains(" " + modus + " /O+ ", aanroep);
                Assert.Contains("/A-", aanroep);
                Assert.DoesNotContain("/A+", aanroep);   // letterhead off: no /A+ beside the /A-
            }

            // the favourite comes back at the next start; with "save output" off the merge stays in the temp folder
            string gedaan = null;
            Assert.Empty(Scherm.Draai("PelriBex.exe", "", venster =>
            {
                ListBox favorieten = Scherm.Veld<ListBox>(venster, "listBox2");
                Assert.Equal(new[] { "c.pdf" }, favorieten.Items.Cast<string>());
                favorieten.SelectedIndex = 0;
                // The favourite is added first and a.pdf is dropped after it, hence C1 C2 before
                // A1 A2.
                Scherm.Doe(favorieten, "OnDoubleClick", EventArgs.Empty);
                Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), a);
                Scherm.Veld<CheckBox>(venster, "checkBox1").Checked = false;
                Scherm.Veld<Button>(venster, "button1").PerformClick();
                gedaan = Scherm.Veld<Label>(venster, "label4").Text;
            }));
            Assert.Equal(Ini.Lees("Run", "LastCreatedFile"), gedaan);
            // With checkBox1 off the output lands under Temp\merger, and label4 shows the same
            // path that goes into Run/LastCreatedFile.
            Assert.StartsWith(Path.Combine(Ini.Lokaal, "Temp", "merger"), gedaan);
            Assert.Equal(new[] { "C1", "C2", "A1", "A2" }, Paginas(gedaan));
        }

        [Fact]
        public void HetKlassiekeSamenvoegschermVoegtSamen()
        {
            Begin();
            string a = KleinePdf.Paginas(Path.Combine(Map, "a.pdf"), "A1");
            string b = KleinePdf.Paginas(Path.Combine(Map, "b.pdf"), "B1", "B2");
            string uit = Path.Combine(Map, "klassiek.pdf");

            Assert.Empty(Scherm.Draai("PelriBex.exe", "/klassiek", venster =>
            {
                Assert.Equal("PelriBex.Form1", venster.GetType().FullName);
                ListBox lijst = Scherm.Veld<ListBox>(venster, "listBox1");
                // b is dropped before a; moving index 1 (a) up puts a first, which gives A1 B1 B2.
                Scherm.Laat(lijst, b, a);
                lijst.SelectedIndex = 1;
                Scherm.Veld<Button>(venster, "btnOmhoog").PerformClick();
                Scherm.Veld<TextBox>(venster, "textBox1").Text = Path.Combine(Map, "geen map", "x.pdf");   // a folder that is not there
                Scherm.Veld<Button>(venster, "button1").PerformClick();
                // The label text ends in a space, and Equal needs it exactly.
                Assert.Equal("The PDF file could not be saved. ", Scherm.Veld<Label>(venster, "label2").Text);
                Scherm.Veld<TextBox>(venster, "textBox1").Text = uit;
                Scherm.Veld<Button>(venster, "button1").PerformClick();
            }));

            Assert.Equal(new[] { "A1", "B1", "B2" }, Paginas(uit));
        }

        [Fact]
        public void EenOnleesbarePdfInDeLijstStoptHetSamenvoegenMetDeMelding()
        {
            Begin();
            string a = KleinePdf.Paginas(Path.Combine(Map, "a.pdf"), "A1");
            string kapot = Path.Combine(Map, "kapot.pdf");
            File.WriteAllText(kapot, "geen pdf");
            string uit = Path.Combine(Map, "uit");
            Directory.CreateDirectory(uit);
            Ini.Zet("Merger", "Outdirectory", uit);

            Assert.Empty(Scherm.Draai("PelriBex.exe", "/klassiek", venster =>
            {
                Scherm.Laat(Scherm.Veld<ListBox>(venster, "listBox1"), a, kapot);
                Scherm.Veld<TextBox>(venster, "textBox1").Text = Path.Combine(uit, "klassiek.pdf");
                Scherm.Veld<Button>(venster, "button1").PerformClick();
                Assert.Equal("The PDF file could not be opened. ", Scherm.Veld<Label>(venster, "label2").Text);
            }));
            List<string> meldingen = Scherm.Draai("PelriBex.exe", "", venster =>
            {
                Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), a, kapot);
                TextBox naam = Scherm.Veld<TextBox>(venster, "textBox1");
                naam.Text = "samen";
                Scherm.Doe(naam, "OnLeave", EventArgs.Empty);
                Scherm.Veld<Button>(venster, "button1").PerformClick();
            });

            // The new screen adds the failing path to the message; an empty uit shows that neither
            // screen wrote a partial merge.
            Assert.Contains(meldingen, m => m.Contains("The PDF file could not be opened. " + kapot));
            Assert.Empty(Directory.GetFiles(uit));
        }

        [Fact]
        public void SplitsenOmDeTweePaginasEnInReeksenNaarDeGekozenEnDeStandaardmap()
        {
            Begin();
            string vijf = KleinePdf.Paginas(Path.Combine(Map, "vijf.pdf"), "P1", "P2", "P3", "P4", "P5");
            string uit = Path.Combine(Map, "uit");
            Directory.CreateDirectory(uit);
            Ini.Zet("Splitter", "UserDirectory", uit);
            Ini.Zet("Splitter", "UseMap", "y");
            Ini.Zet("Splitter", "Addletterhead", "0");

            Assert.Empty(Scherm.Draai("TeltaNor.exe", "", venster =>
            {
                Scherm.Veld<TextBox>(venster, "textBox1").Text = "2";
                Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), vijf);
            }, venster =>
            {
                Scherm.Veld<CheckBox>(venster, "checkBox2").Checked = true;
                Scherm.Veld<TextBox>(venster, "textBox2").Text = "1,4-5";
                Scherm.Veld<CheckBox>(venster, "cbsaveinmap").Checked = false;
                Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), vijf);
            }));

            // Five pages in twos make three parts, numbered from D0000 with four digits.
            Assert.Equal(new[] { "vijf_D0000.pdf", "vijf_D0001.pdf", "vijf_D0002.pdf" }, Directory.GetFiles(uit).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "P1", "P2" }, Paginas(Path.Combine(uit, "vijf_D0000.pdf")));
            Assert.Equal(new[] { "P3", "P4" }, Paginas(Path.Combine(uit, "vijf_D0001.pdf")));
            Assert.Equal(new[] { "P5" }, Paginas(Path.Combine(uit, "vijf_D0002.pdf")));
            // The default folder is named after the current date.
            string standaard = Path.Combine(Map, "Teltanor_" + DateTime.Now.ToString("yyyyMMdd"));
            Assert.Equal(new[] { "P1", "P4", "P5" }, Paginas(Directory.GetFiles(standaard).Single()));
            // Four calls: three parts plus one for the page list.
            Assert.Equal(4, EvrizaAanroepen().Count(r => r.Contains(" /f /O+ ") && r.Contains(" /A- ") && !r.Contains("/A+") && r.Contains("/FROMPGM=Splitter")));
            Assert.True(Directory.Exists(Path.Combine(Ini.Lokaal, "Temp", "splitter")));
            Assert.Equal("0", Ini.Lees("Splitter", "Addletterhead"));   // letterhead off stays off
        }

        [Fact]
        public void EenLeegOfGeenGetalAlsPaginaaantalGeeftDeFoutmeldingVanHetProgramma()
        {
            Begin();
            string vijf = KleinePdf.Paginas(Path.Combine(Map, "vijf.pdf"), "P1", "P2", "P3", "P4", "P5");
            Ini.Zet("Splitter", "UserDirectory", Map);
            Ini.Zet("Splitter", "UseMap", "y");

            List<string> meldingen = Scherm.Draai("TeltaNor.exe", "", venster =>
            {
                foreach (string aantal in new[] { "", "twee" })
                {
                    // Both an empty text and "twee" fail to parse, so each drop should log one
                    // FormatException.
                    Scherm.Veld<TextBox>(venster, "textBox1").Text = aantal;
                    Scherm.Laat(Scherm.Veld<Control>(venster, "dropzone"), vijf);
                }
            });

            Assert.Equal(2, meldingen.Count);
            Assert.All(meldingen, m => Assert.Contains("Er is iets misgegaan in Evriza", m));
            string log = string.Concat(Directory.GetFiles(Ini.Lokaal, "fout-*.log").Select(File.ReadAllText));
            // Splitting on the name gives one piece more than there are matches.
            Assert.Equal(2, log.Split(new[] { "System.FormatException" }, StringSplitOptions.None).Length - 1);
            // UserDirectory is Map here, so only the source there means no part was written.
            Assert.Equal(new[] { "vijf.pdf" }, Directory.GetFiles(Map).Select(Path.GetFileName));
        }

        [Fact]
        public void HetKlassiekeSplitsschermSplitst()
        {
            Begin();
            string vijf = KleinePdf.Paginas(Path.Combine(Map, "vijf.pdf"), "P1", "P2", "P3", "P4", "P5");
            string uit = Path.Combine(Map, "uit");

            Assert.Empty(Scherm.Draai("TeltaNor.exe", "/klassiek", venster =>
            {
                Assert.Equal("TeltaNor.Form1", venster.GetType().FullName);
                Scherm.Laat(venster, vijf);
                Scherm.Veld<TextBox>(venster, "textBox1").Text = "2";
                Scherm.Veld<TextBox>(venster, "textBox3").Text = uit;
                Scherm.Veld<Button>(venster, "button1").PerformClick();
            }));

            // The classic screen numbers its parts from 0001, without the D used by the new
            // screen.
            Assert.Equal(new[] { "P1", "P2" }, Paginas(Path.Combine(uit, "vijf_0001.pdf")));
            Assert.Equal(new[] { "P3", "P4" }, Paginas(Path.Combine(uit, "vijf_0002.pdf")));
            Assert.Equal(new[] { "P5" }, Paginas(Path.Combine(uit, "vijf_0003.pdf")));
        }
    }
}
