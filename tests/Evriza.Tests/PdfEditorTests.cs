using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>009 TalbeNiaixer.exe (the PDF editor, PDFixer.Ui2.ShellForm), run through its Main and
    /// driven in its window, under the built-in trial.</summary>
    public class PdfEditorTests
    {
        /// <summary>
        /// Includes public members, so properties are found whatever their access.
        /// </summary>
        const BindingFlags Alles = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        static object Doc(Form venster) { return Scherm.Veld<object>(venster, "_doc"); }

        /// <summary>
        /// This is an unboxing cast, so T must be the property's exact type (int for PaginaAantal,
        /// not long).
        /// </summary>
        static T Van<T>(object o, string eigenschap) { return (T)o.GetType().GetProperty(eigenschap, Alles).GetValue(o); }

        /// <summary>A first step that opens the PDFs as dropped on the window: in-process the window reads the test runner's
        /// command line, not Main's arguments (EenTweedeStart... starts the program with its arguments).</summary>
        static Action<Form> Open(params string[] pdfs)
        {
            return venster => Scherm.Laat(Scherm.Veld<Control>(venster, "_canvas"), pdfs);
        }

        static string[] Paginas(string pdf)
        {
            // Pages are split at form feeds and blank ones dropped, so an empty page is not
            // counted.
            return KleinePdf.Tekst(pdf).Split('\f').Select(p => p.Trim()).Where(p => p != "").ToArray();
        }

        [Fact]
        public void EenEnDanTweePdfsOpenenInTabbladen()
        {
            string map = Programma.MetProef();
            string a = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "A1", "A2");
            string b = KleinePdf.Paginas(Path.Combine(map, "b.pdf"), "B1");

            // Draai gives the texts of the message windows shown; empty means none appeared.
            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(a), venster =>
            {
                Assert.Single(Scherm.Veld<IList>(venster, "_tabs"));
                Assert.Equal(2, Van<int>(Doc(venster), "PaginaAantal"));
                Assert.StartsWith("a.pdf", venster.Text);
            }));
            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(a, b), venster =>
            {
                Assert.Equal(2, Scherm.Veld<IList>(venster, "_tabs").Count);
                // The file opened last is the active tab.
                Assert.Equal(b, Van<string>(Doc(venster), "BestandsPad"));
                Assert.Equal(1, Van<int>(Doc(venster), "PaginaAantal"));
            }));
        }

        [Fact]
        public void EenBestandDatGeenPdfIsWordtMeteenGeweigerd()
        {
            string tekst = Path.Combine(Programma.MetProef(), "x.pdf");
            File.WriteAllText(tekst, "gewoon een tekstbestand");
            Assert.Contains("kon niet worden geopend", Assert.Single(Scherm.Draai("TalbeNiaixer.exe", "", Open(tekst))));   // no password prompt
        }

        [Fact]
        public void BeveiligdePdfOpentNaHetWachtwoordEnOpslaanHoudtDeRechten()
        {
            string map = Programma.MetProef();
            string open = KleinePdf.Paginas(Path.Combine(map, "open.pdf"), "Geheim");
            string dicht = Path.Combine(map, "dicht.pdf");
            string uit;
            // qpdf syntax: open password "geheim", owner password "eigenaar", 256-bit key,
            // printing refused.
            Assert.Equal(0, KleinePdf.Gereedschap("qpdf", "--encrypt geheim eigenaar 256 --print=none -- \"" + open + "\" \"" + dicht + "\"", out uit));

            // The password prompt is answered through this map instead of the queue.
            var vragen = Scherm.Draai("TalbeNiaixer.exe", "", new Dictionary<string, Action<Form>>
            {
                ["Form"] = d =>
                {
                    Scherm.Alle(d).OfType<TextBox>().Single().Text = "geheim";
                    Scherm.Knop(d, "OK");
                },
            }, Open(dicht), venster =>
            {
                Assert.Equal(dicht, Van<string>(Doc(venster), "BestandsPad"));
                // The document keeps the open password, and the save below must still encrypt with
                // it.
                Assert.Equal("geheim", Van<string>(Doc(venster), "Openwachtwoord"));
                Scherm.Roep(Doc(venster), "RoteerPagina", 1, 90);
                Scherm.Roep(venster, "Opslaan", false);
            });
            // The only window shown is the password prompt naming the file.
            Assert.Contains("dicht.pdf", Assert.Single(vragen));
            // saved again: the open password still opens it, as a user, and printing stays refused
            KleinePdf.Gereedschap("qpdf", "--password=geheim --show-encryption \"" + dicht + "\"", out uit);
            Assert.Contains("Supplied password is user password", uit);
            Assert.Contains("print low resolution: not allowed", uit);
        }

        /// <summary>The open panel (flyout) of the window by its class name.</summary>
        static Control Paneel(Form venster, string soort)
        {
            return Scherm.Veld<IList>(venster, "_open").OfType<Control>().Single(f => f.GetType().Name == soort);
        }

        [Fact]
        public void PaginastrookVoegtInNummertDraaitVerplaatstEnVerwijdertEnOpslaanBewaartHet()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "A1", "A2", "A3");
            string erbij = KleinePdf.Paginas(Path.Combine(map, "erbij.pdf"), "Erbij");

            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(pdf), venster =>
            {
                object doc = Doc(venster);
                Scherm.Roep(venster, "PaginaToevoegen");
                Control invoegen = Paneel(venster, "PaginaInvoegenFlyout");
                // Inserting at the end makes the added file page 4.
                Scherm.Veld<RadioButton>(invoegen, "_achteraan").Checked = true;
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(erbij));
                Scherm.Doe(Scherm.Veld<Control>(invoegen, "_kies"), "OnClick", EventArgs.Empty);
                Assert.Equal(4, Van<int>(doc, "PaginaAantal"));

                Scherm.Roep(venster, "Nummering");
                Control nummering = Paneel(venster, "NummeringFlyout");
                Scherm.Veld<ComboBox>(nummering, "_font").SelectedItem = "Helvetica cursief";
                // Numbering runs while the pages are still A1 A2 A3 Erbij, so Erbij gets number 4.
                Scherm.Doe(Scherm.Veld<Control>(nummering, "_toepassen"), "OnClick", EventArgs.Empty);

                // the page menu's items: rotate page 1, page 4 up, delete page 2
                Scherm.Roep(doc, "RoteerPagina", 1, 90);
                // Page 4 to 3 gives A1 A2 Erbij A3; deleting page 2 then leaves A1 Erbij A3.
                Scherm.Roep(doc, "VerplaatsPagina", 4, 3);
                Scherm.Roep(doc, "VerwijderPagina", 2);
                Scherm.Roep(venster, "Opslaan", false);
            }));

            string[] paginas = Paginas(pdf);
            Assert.Equal(3, paginas.Length);
            Assert.StartsWith("A1", paginas[0]);
            Assert.StartsWith("Erbij", paginas[1]);
            Assert.StartsWith("A3", paginas[2]);
            Assert.Contains("-4-", paginas[1].Replace(" ", ""));   // numbered before the move and the delete
            string info;
            KleinePdf.Gereedschap("pdffonts", "\"" + pdf + "\"", out info);
            Assert.Contains("Helvetica-Oblique", info);   // the font the panel names (every choice came out in Courier)
            KleinePdf.Gereedschap("pdfinfo", "-f 1 -l 3 \"" + pdf + "\"", out info);
            // The rotation stays with A1; Erbij, now page 2, is not rotated.
            Assert.Matches(@"Page +1 rot: +90\n", info);
            Assert.Matches(@"Page +2 rot: +0\n", info);
        }

        [Fact]
        public void OpslaanAlsSchrijftEenNieuwBestandEnHetVensterGaatDaarmeeVerder()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "A1", "A2");
            byte[] voor = File.ReadAllBytes(pdf);
            string nieuw = Path.Combine(map, "kopie.pdf");

            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(pdf), venster =>
            {
                Scherm.Roep(Doc(venster), "VerwijderPagina", 1);
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(nieuw));
                Assert.True((bool)Scherm.Roep(venster, "Opslaan", true));
                Assert.Equal(nieuw, Van<string>(Doc(venster), "BestandsPad"));
                Assert.StartsWith("kopie.pdf", venster.Text);
            }));
            Assert.Equal(new[] { "A2" }, Paginas(nieuw));
            // Saving under a new name leaves the source file byte for byte as it was.
            Assert.Equal(voor, File.ReadAllBytes(pdf));
        }

        [Fact]
        public void PlatteKopieBaktDeVeldenInEnLaatHetFormulierStaan()
        {
            string map = Programma.MetProef();
            string formulier = KleinePdf.Schrijf(Path.Combine(map, "formulier.pdf"),
                "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /DA (/Helv 12 Tf 0 g) /DR << /Font << /Helv 5 0 R >> >> >> >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Annots [4 0 R] >>",
                "<< /Type /Annot /Subtype /Widget /FT /Tx /T (naam) /V (Jansen) /DA (/Helv 12 Tf 0 g) /Rect [72 700 300 720] /P 3 0 R /F 4 /AP << /N 6 0 R >> >>",
                KleinePdf.Helvetica,
                KleinePdf.Stroom("/Type /XObject /Subtype /Form /BBox [0 0 228 20] /Resources << /Font << /Helv 5 0 R >> >>", "/Tx BMC BT /Helv 12 Tf 0 g 2 5 Td (Jansen) Tj ET EMC"));
            byte[] voor = File.ReadAllBytes(formulier);
            string plat = Path.Combine(map, "plat.pdf");

            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(formulier), venster =>
            {
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(plat));
                Scherm.Roep(venster, "OpslaanPlat");
            }));
            Assert.Contains("Jansen", KleinePdf.Tekst(plat));
            string uit;
            KleinePdf.Gereedschap("qpdf", "--json --json-key=acroform \"" + plat + "\"", out uit);
            // Flattening removes the form itself, while the value stays as page text.
            Assert.Contains("\"hasacroform\": false", uit);
            Assert.Equal(voor, File.ReadAllBytes(formulier));
        }

        [Fact]
        public void AfdrukkenGaatViaCupsNaarDePrinter()
        {
            // build.sh sets up this printer: CUPS with cups-pdf, its PDFs in /var/spool/cups-pdf/evriza
            const string printer = "Evriza-PDF", uitmap = "/var/spool/cups-pdf/evriza";
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "afdruk.pdf"), "P1", "P2");
            // One second of slack, so a print file written in the same second as the start still
            // counts.
            DateTime begin = DateTime.UtcNow.AddSeconds(-1);

            Assert.Empty(Scherm.Draai("TalbeNiaixer.exe", "", Open(pdf), venster =>
            {
                Scherm.Antwoorden.Enqueue(d =>
                {
                    Scherm.Veld<ComboBox>(d, "_printer").SelectedItem = printer;
                    d.DialogResult = DialogResult.OK;
                });
                Scherm.Roep(venster, "Afdrukken");
            }));
            // Mono gives CUPS no job title: cups-pdf names every job "Untitled", so the print is the file written now,
            // once cups-pdf has finished it
            string info = "";
            // Up to 60 tries 500 ms apart, about 30 s. Each try reads every recent file, so info
            // holds the last one read.
            for (int i = 0; i < 60 && !info.Contains("Pages:"); i++, Thread.Sleep(500))
                foreach (string f in Directory.Exists(uitmap) ? Directory.GetFiles(uitmap, "*.pdf") : new string[0])
                    if (File.GetLastWriteTimeUtc(f) >= begin) KleinePdf.Gereedschap("pdfinfo", "\"" + f + "\"", out info);
            Assert.Matches(@"Pages: +2\n", info);
        }

        [Fact]
        public void EenTweedeStartGeeftZijnBestandAanHetLopendeVenster()
        {
            string map = Programma.MetProef();
            string a = KleinePdf.Paginas(Path.Combine(map, "eerste.pdf"), "A1");
            string b = KleinePdf.Paginas(Path.Combine(map, "tweede.pdf"), "B1");
            string Vensters()
            {
                string uit;
                // Lists the titles of all windows whose name contains "SelraVio".
                KleinePdf.Gereedschap("xdotool", "search --name \"SelraVio\" getwindowname %@", out uit);
                return uit;
            }

            using (Process eerste = Process.Start(new ProcessStartInfo(Path.Combine(Programma.Bin, "TalbeNiaixer.exe"), "\"" + a + "\"") { UseShellExecute = false }))
            {
                try
                {
                    // Up to 30 s for the first instance to show its window.
                    for (int i = 0; i < 60 && !Vensters().Contains("eerste.pdf"); i++) Thread.Sleep(500);
                    Assert.Contains("eerste.pdf", Vensters());
                    // The second start must end with exit code 0 while the first keeps running,
                    // and its file shows up in the first window.
                    Assert.Equal(0, Programma.Start("TalbeNiaixer.exe", "\"" + b + "\"", map));
                    for (int i = 0; i < 20 && !Vensters().Contains("tweede.pdf"); i++) Thread.Sleep(500);
                    Assert.Contains("tweede.pdf", Vensters());
                    Assert.False(eerste.HasExited);
                }
                finally { if (!eerste.HasExited) eerste.Kill(); }
            }
        }

        [Fact]
        public void ZonderLicentieOfProefWeigertHetVensterOpTeSlaan()
        {
            // With the ini cleared and no trial started, the licence check must now say no.
            Ini.Schoon();
            Assert.False(ObneVio.FB.Processing_Allowed("FULL"));   // the licence state of this process read again
            // A plain temp folder, unlike MetProef, so no trial is set up.
            string map = Programma.TijdelijkeMap();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "a.pdf"), "A1", "A2");
            byte[] voor = File.ReadAllBytes(pdf);

            var meldingen = Scherm.Draai("TalbeNiaixer.exe", "", Open(pdf), venster =>
                Assert.False((bool)Scherm.Roep(venster, "Opslaan", false)));
            Assert.Contains(meldingen, m => m.Contains("cannot save without a valid licence"));
            // The refused save leaves the file byte for byte unchanged.
            Assert.Equal(voor, File.ReadAllBytes(pdf));
        }
    }
}
