using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>019 RensaRio.exe, the letterhead manager: its windows driven through its own Main, its switches started
    /// from bin/; read back from the registry tree and the files. Under the built-in trial.</summary>
    public class RensaRioTests
    {
        /// <summary>
        /// Every test calls Begin first, so Map is always the current test's folder.
        /// </summary>
        static string Map;

        /// <summary>
        /// The state every test here starts from: trial installed, post-install marked done with
        /// its Temp folder, and the classic set list emptied.
        /// </summary>
        internal static void Begin()
        {
            Map = Programma.MetProef();
            Ini.Zet("Run", "PostInstall", "1");   // as Evriza_PostInstall leaves a user: done, with its Temp folder
            Directory.CreateDirectory(Path.Combine(Ini.Lokaal, "Temp"));
            // the classic window keeps the sets it read in a static list, empty at a real start; in this process an earlier
            // window may have left it filled
            System.Reflection.Assembly.LoadFrom(Path.Combine(Programma.Bin, "RensaRio.exe")).GetType("RensaRio.ds")
                .GetField("ovlsetsdb").SetValue(null, new List<string>());
        }

        /// <summary>
        /// Value names are sorted, so assertions can compare whole arrays. A missing key gives an
        /// empty array, not null.
        /// </summary>
        static string[] Namen(string sectie)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Ini.Tak + "\\" + sectie))
                return k == null ? new string[0] : k.GetValueNames().OrderBy(n => n).ToArray();
        }

        /// <summary>A set as the manager writes it, the last one used: paper layers (letterhead, then follow-on paper) and front covers.</summary>
        static void ZetSet(string naam, string[] lagen, params string[] voorbladen)
        {
            // LastSet names this set as the last one used. The tests then find its rows in the
            // editor without choosing it first.
            Ini.Zet("Run", "LastSet", naam);
            Ini.Zet("Overlay_DB\\Setnames", naam, "001");
            Ini.Zet("Overlay_DB\\Set_Def", naam, "1");
            foreach (var (n, w) in new[] { ("FrontBack", "1"), ("FileSuffix", "Output"), ("OverwritePDF", "0"), ("UseTemplate", "0"), ("UsePassword", "1") })
                Ini.Zet("Overlay_DB\\Set_Opt\\" + naam, n, w);
            for (int i = 0; i < lagen.Length; i++)
            {
                // Layer names are the set name, "-laag-" and a 1-based index. LaagBestand reads
                // them back by the same rule.
                string laag = naam + "-laag-" + (i + 1);
                Ini.Zet("Overlay_DB\\Set_Def\\" + naam, laag, "");
                // Opt2 is 2 for the first layer (letterhead) and 3 for the rest (follow-on paper).
                // This matches BriefPapier 2 and VolgPapier 3 in the classic tests.
                foreach (var (n, w) in new[] { ("Opt1", "0"), ("Opt2", i == 0 ? "2" : "3"), ("PageRange", ""), ("File", lagen[i]) })
                    Ini.Zet("Overlay_DB\\Ovl_Def\\" + laag, n, w);
            }
            for (int i = 0; i < voorbladen.Length; i++)
            {
                // The value name packs cover name, 0 and path separated by ';'. The import test
                // reads the file back as field [2].
                Ini.Zet("Overlay_DB\\Add_pages", naam + "-voorblad-" + (i + 1) + ";0;" + voorbladen[i], "0");
                // The connect entry links set and cover as "set;cover".
                Ini.Zet("Overlay_DB\\Add_pages_connect", naam + ";" + naam + "-voorblad-" + (i + 1), "0");
            }
        }

        static string LaagBestand(string naam, int laag) { return Ini.Lees("Overlay_DB\\Ovl_Def\\" + naam + "-laag-" + laag, "File"); }

        static string Bibliotheek(string naam) { Directory.CreateDirectory(Ini.Lokaal); return Path.Combine(Ini.Lokaal, naam); }

        /// <summary>The answers to the program's next modal windows (its dialogs, message boxes, file dialogs), in order.</summary>
        static void Antwoorden(params Action<Form>[] rij)
        {
            // Answers are taken in queue order, so they must be listed in the order the program
            // opens its modal windows.
            foreach (Action<Form> a in rij) Scherm.Antwoorden.Enqueue(a);
        }

        static Action<Form> Klik(string tekst)
        {
            // The '&' mnemonic markers are stripped before matching. StartsWith lets "Yes" or "OK"
            // match longer captions, and First throws if no button matches.
            return f => Scherm.Alle(f).OfType<Button>().First(b => b.Text.Replace("&", "").StartsWith(tekst)).PerformClick();
        }

        /// <summary>Answers a file dialog (open or save) with this path.</summary>
        static Action<Form> Bestand(string pad)
        {
            return f =>
            {
                // The only editable combo box in a file dialog is its path field. The confirm
                // button reads Open or Save depending on the dialog.
                Scherm.Alle(f).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = pad;
                Scherm.Alle(f).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            };
        }

        /// <summary>Chooses this file in the library dialog and confirms.</summary>
        static Action<Form> Kies(string bestand)
        {
            return f =>
            {
                // Every item is compared, so exactly the named file ends up selected and any
                // earlier selection is cleared. Tag holds the full path.
                foreach (ListViewItem i in Scherm.Veld<ListView>(f, "_lv").Items) i.Selected = Path.GetFileName((string)i.Tag) == bestand;
                Scherm.Veld<Button>(f, "_btnOk").PerformClick();
            };
        }

        /// <summary>Keeps the window going (its dialogs are answered meanwhile) until the program did what it does on its own.</summary>
        static void Wacht(Func<bool> klaar)
        {
            // At most 600 × 50 ms = 30 s. DoEvents keeps messages flowing so queued answers get
            // used. On timeout it returns quietly and the assertions that follow catch it.
            for (int i = 0; i < 600 && !klaar(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        }

        static Control Beheer(Form venster) { return Scherm.Veld<Control>(venster, "_mgr"); }

        /// <summary>The row of a paper layer (or, with hoogte 42, of a cover) in the set editor.</summary>
        static Panel Rij(Control beheer, int nummer, int hoogte = 66)
        {
            // Layer rows and cover rows are told apart only by height, 66 against 42. nummer is
            // 0-based among rows of that height.
            return Scherm.Veld<List<Control>>(beheer, "_rows").OfType<Panel>().Where(p => p.Height == hoogte).ElementAt(nummer);
        }

        /// <summary>
        /// Extracted text carries surrounding whitespace, so it is trimmed before comparing.
        /// </summary>
        static string Tekst(string pdf) { return KleinePdf.Tekst(pdf).Trim(); }

        /// <summary>A page with a white box over the whole page under the text, as scanned letterhead often has.</summary>
        static string MetWitVlak(string pad)
        {
            // "1 1 1 rg 0 0 595 842 re f" fills the whole 595 × 842 media box white before the
            // black text is drawn. The references assume the arguments become objects 1 to 5 in
            // this order.
            return KleinePdf.Schrijf(pad, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                KleinePdf.Stroom("", "1 1 1 rg 0 0 595 842 re f 0 0 0 rg BT /F1 24 Tf 72 700 Td (WIT) Tj ET"), KleinePdf.Helvetica);
        }

        /// <summary>A page whose content stream is long and repetitive: well over 1 KB, and smaller once compressed.</summary>
        static string Zwaar(string pad, string tekst)
        {
            // Each line is about 41 bytes, so 120 lines give about 5 KB, far over MaxBriefpapierKB
            // 1. The lines sit 6 units apart, from y 20 to 734.
            string regels = string.Concat(Enumerable.Range(0, 120).Select(i => "BT /F1 8 Tf 40 " + (20 + i * 6) + " Td (" + tekst + " regel) Tj ET\n"));
            return KleinePdf.Schrijf(pad, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                KleinePdf.Stroom("", regels), KleinePdf.Helvetica);
        }

        /// <summary>A page with a 200 x 200 RGB image, raw, drawn at 300 dpi: shrinking recodes it smaller.</summary>
        static string MetBeeld(string pad)
        {
            var pixels = new StringBuilder();
            // Three 8-bit components per pixel gives 200 × 200 × 3 = 120,000 samples. Drawn 48 pt
            // wide (2/3 inch) by the cm matrix, 200 pixels make 300 dpi.
            for (int y = 0; y < 200; y++) for (int x = 0; x < 200; x++) pixels.Append((char)x).Append((char)y).Append((char)128);
            return KleinePdf.Schrijf(pad, "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /XObject << /Im1 5 0 R >> >> >>",
                KleinePdf.Stroom("", "q 48 0 0 48 72 700 cm /Im1 Do Q"),
                KleinePdf.Stroom("/Type /XObject /Subtype /Image /Width 200 /Height 200 /ColorSpace /DeviceRGB /BitsPerComponent 8", pixels.ToString()));
        }

        [Fact]
        public void EenSetMetTweeLagenEnEenVoorbladMakenHernoemenKopierenEnVerwijderen()
        {
            Begin();
            string brief = KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF");
            string volg = KleinePdf.Paginas(Bibliotheek("volg.pdf"), "VOLG");
            string voorblad = KleinePdf.Paginas(Bibliotheek("voorblad.pdf"), "VOORBLAD");
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                // Answers in order: the name dialog gets "Kantoor" and is saved, then the library
                // picks brief, volg and voorblad, and Yes confirms the later delete.
                Antwoorden(f => { Scherm.Alle(f).OfType<TextBox>().First().Text = "Kantoor"; Klik("Opslaan")(f); },
                    Kies("brief.pdf"), Kies("volg.pdf"), Kies("voorblad.pdf"), Klik("Yes"));
                Scherm.Veld<Button>(venster, "_btnNew").PerformClick();   // first start: the introduction, then a set of one's own
                Control beheer = Beheer(venster);
                Scherm.Veld<Button>(beheer, "btnAddLayer").PerformClick();
                Scherm.Veld<Button>(beheer, "btnAddLayer").PerformClick();
                Scherm.Veld<Button>(beheer, "btnAddFront").PerformClick();
                Assert.Equal(new[] { "Kantoor" }, Namen("Overlay_DB\\Setnames"));
                Assert.Equal(new[] { "Kantoor-laag-1", "Kantoor-laag-2" }, Namen("Overlay_DB\\Set_Def\\Kantoor"));
                Assert.Equal(brief, LaagBestand("Kantoor", 1));
                Assert.Equal(volg, LaagBestand("Kantoor", 2));
                // The first layer is stored as letterhead (2), the second as follow-on paper (3).
                Assert.Equal(new[] { "2", "3" }, new[] { 1, 2 }.Select(n => Ini.Lees("Overlay_DB\\Ovl_Def\\Kantoor-laag-" + n, "Opt2")));

                TextBox naam = Scherm.Veld<TextBox>(beheer, "txtName");
                naam.Text = "Bureau";
                // OnLeave is raised by hand because the test never moves focus, and the rename is
                // only taken on leaving the box.
                Scherm.Doe(naam, "OnLeave", EventArgs.Empty);
                // The option is set under the new name, so the copy can only have got "Brief" from
                // Bureau.
                Ini.Zet("Overlay_DB\\Set_Opt\\Bureau", "FileSuffix", "Brief");
                Scherm.Veld<Button>(beheer, "btnDup").PerformClick();
                Assert.Equal(new[] { "Bureau", "Bureau-kopie" }, Namen("Overlay_DB\\Setnames"));
                Assert.Equal("Brief", Ini.Lees("Overlay_DB\\Set_Opt\\Bureau-kopie", "FileSuffix"));   // the copy keeps the set's options
                Assert.Equal("Bureau-kopie", Scherm.Veld<ListBox>(beheer, "lstSets").SelectedItem);
                // Deletes the selected copy. The queued Yes confirms it.
                Scherm.Veld<Button>(beheer, "btnDel").PerformClick();
            }));

            Assert.Equal(new[] { "Bureau" }, Namen("Overlay_DB\\Setnames"));
            // Renaming a set keeps its layer names, which still carry the old prefix.
            Assert.Equal(new[] { "Kantoor-laag-1", "Kantoor-laag-2" }, Namen("Overlay_DB\\Set_Def\\Bureau"));
            // The cover keeps its Kantoor name; only its connect entry follows the new set name.
            Assert.Equal(new[] { "Kantoor-voorblad-1;0;" + voorblad }, Namen("Overlay_DB\\Add_pages"));
            Assert.Equal(new[] { "Bureau;Kantoor-voorblad-1" }, Namen("Overlay_DB\\Add_pages_connect"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Ini.Tak + "\\Overlay_DB\\Set_Def\\Kantoor"));
            // The library file itself is left untouched by renaming, copying and deleting.
            Assert.Equal("BRIEF", Tekst(brief));
        }

        [Fact]
        public void EenPdfAlsBriefpapierImporterenMetPaginakeuzeWitVlakEnGrootte()
        {
            Begin();
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            string drie = KleinePdf.Paginas(Path.Combine(Map, "drie.pdf"), "EEN", "TWEE", "DRIE");
            string wit = MetWitVlak(Path.Combine(Map, "wit.pdf"));
            string zwaar = Zwaar(Path.Combine(Map, "zwaar.pdf"), "ZWAAR");
            Ini.Zet("Opties", "MaxBriefpapierKB", "1");
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                // Answers in order: page 2 of three, remove the white box, cancel the first
                // oversized file, and use the second one as it is.
                Antwoorden(f => { Scherm.Veld<NumericUpDown>(f, "_num").Value = 2; Klik("Deze pagina gebruiken")(f); },
                    Klik("Wit vlak verwijderen"), Klik("Annuleren"), Klik("Zo gebruiken"));
                Control beheer = Beheer(venster);
                Scherm.Laat(Rij(beheer, 0), drie);
                string gekozen = LaagBestand("Kantoor", 1);
                // The chosen page lands in the library as drie-p2.pdf, with its source and page
                // number recorded.
                Assert.Equal(Bibliotheek("drie-p2.pdf"), gekozen);
                Assert.Equal("TWEE", Tekst(gekozen));
                Assert.Equal(drie, Ini.Lees("Briefpapier\\Bronnen\\drie-p2.pdf", "Bron"));
                Assert.Equal(new[] { "2", "0" }, new[] { "Pagina", "Direct" }.Select(n => Ini.Lees("Briefpapier\\Bronnen\\drie-p2.pdf", n)));

                Scherm.Laat(Rij(beheer, 0), wit);
                Assert.Equal(Bibliotheek("wit.pdf"), LaagBestand("Kantoor", 1));
                Assert.Equal("1", Ini.Lees("Briefpapier\\Bronnen\\wit.pdf", "WitVlak"));
                Assert.Contains("1 1 1 rg", File.ReadAllText(wit));
                var pdf = new TalbeNia.PDFLibrary();
                Assert.Equal(1, pdf.LoadFromFile(Bibliotheek("wit.pdf"), ""));
                // The library copy no longer covers the page, while the source in Map keeps its
                // white fill.
                Assert.Equal(TalbeNia.PageCoverage.None, pdf.AnalyzePageCoverage(false));

                Scherm.Laat(Rij(beheer, 0), zwaar);   // over the guideline: cancelled, the layer stays
                Assert.Equal(Bibliotheek("wit.pdf"), LaagBestand("Kantoor", 1));
                Scherm.Laat(Rij(beheer, 0), zwaar);   // and used as it is
                Assert.Equal(Bibliotheek("zwaar.pdf"), LaagBestand("Kantoor", 1));
                Assert.Equal("1", Ini.Lees("Briefpapier\\Bronnen\\zwaar.pdf", "Direct"));
            }));
        }

        [Fact]
        public void DeBibliotheekVoegtToeWeigertVerwijderenVanWatInGebruikIsEnVerkleint()
        {
            Begin();
            string brief = KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF");
            string los = KleinePdf.Paginas(Bibliotheek("los.pdf"), "LOS");
            string zwaar = MetBeeld(Bibliotheek("zwaar.pdf"));
            // Size before shrinking, for the comparison at the end.
            long groot = new FileInfo(zwaar).Length;
            string nieuw = KleinePdf.Paginas(Path.Combine(Map, "nieuw.pdf"), "NIEUW");
            ZetSet("Kantoor", new[] { brief });
            // With a 1 KB guideline the image page counts as too large, and the Shrink button is
            // expected to show for it.
            Ini.Zet("Opties", "MaxBriefpapierKB", "1");
            string detail = null, geblokkeerd = null;
            // One answer does everything inside the library dialog. The dialogs it opens take the
            // next queued answers.
            Action<Form> bibliotheek = f =>
                {
                    ListView lijst = Scherm.Veld<ListView>(f, "_lv");
                    Action<string> kies = naam => { foreach (ListViewItem i in lijst.Items) i.Selected = Path.GetFileName((string)i.Tag) == naam; };
                    Scherm.Veld<Button>(f, "_btnAdd").PerformClick();
                    Assert.Contains(Bibliotheek("nieuw.pdf"), lijst.Items.Cast<ListViewItem>().Select(i => (string)i.Tag));
                    kies("brief.pdf");
                    // brief.pdf is used by Kantoor, so deleting it is refused with a message
                    // answered OK.
                    Scherm.Veld<Button>(f, "_btnDelete").PerformClick();
                    kies("los.pdf");
                    // los.pdf is unused; its delete is confirmed by the queued Yes.
                    Scherm.Veld<Button>(f, "_btnDelete").PerformClick();
                    kies("zwaar.pdf");
                    Assert.True(Scherm.Veld<Button>(f, "_btnShrink").Visible);
                    Scherm.Veld<Button>(f, "_btnShrink").PerformClick();
                    kies("nieuw.pdf");
                    detail = Scherm.Veld<Label>(f, "_lblDetail").Text;
                    // Cancel, so no file is chosen for the new layer and the set stays as it was.
                    Klik("Annuleren")(f);
                };

            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                // The order is add (file dialog), refused delete (message), confirmed delete
                // (Yes).
                Antwoorden(bibliotheek, Bestand(nieuw), f => { geblokkeerd = Scherm.Tekst(f); Klik("OK")(f); }, Klik("Yes"));
                Scherm.Veld<Button>(Beheer(venster), "btnAddLayer").PerformClick();
            }));

            Assert.Contains("\"brief.pdf\" wordt gebruikt door: Kantoor", geblokkeerd);
            Assert.True(File.Exists(brief));
            Assert.False(File.Exists(los));
            Assert.True(new FileInfo(zwaar).Length < groot);
            Assert.True(KleinePdf.QpdfAkkoord(zwaar));
            Assert.Equal("NIEUW", Tekst(Bibliotheek("nieuw.pdf")));
            Assert.Equal(nieuw, Ini.Lees("Briefpapier\\Bronnen\\nieuw.pdf", "Bron"));
            Assert.Contains("Gekoppeld aan " + nieuw, detail);
            Assert.Equal(brief, LaagBestand("Kantoor", 1));   // nothing chosen: the set is as it was
        }

        [Fact]
        public void HetVoorbeeldToontDePaginasVanEenVel()
        {
            Begin();
            string voorblad = KleinePdf.Paginas(Bibliotheek("voorblad.pdf"), "V1", "V2");
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") }, voorblad);
            var gezien = new List<string>();
            Action<Form> voorbeeld = f =>
            {
                gezien.Add(Scherm.Veld<Label>(f, "_lblPage").Text + "|" + (Scherm.Veld<PictureBox>(f, "_pic").Image != null));
                Scherm.Veld<Button>(f, "_btnNext").PerformClick();
                gezien.Add(Scherm.Veld<Label>(f, "_lblPage").Text + "|" + (Scherm.Veld<PictureBox>(f, "_pic").Image != null));
                f.Close();
            };

            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                Antwoorden(voorbeeld);
                // The cover row is 42 high; its first button opens the preview.
                Rij(Beheer(venster), 0, 42).Controls.OfType<Button>().First().PerformClick();
            }));

            // Both pages of the two-page cover are shown, each with a rendered image.
            Assert.Equal(new[] { "Pagina 1 van 2|True", "Pagina 2 van 2|True" }, gezien);
        }

        [Fact]
        public void EenSetDelenAlsFabsetEnInlezenUitHetVensterEnAlsArgument()
        {
            Begin();
            string brief = KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF");
            ZetSet("Kantoor", new[] { brief }, KleinePdf.Paginas(Bibliotheek("voorblad.pdf"), "VOORBLAD"));
            Ini.Zet("Overlay_DB\\Set_Opt\\Kantoor", "FileSuffix", "Brief");
            string fabset = Path.Combine(Map, "kantoor.fabset");
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                // Share first shows its own window, whose save button opens the file dialog.
                Antwoorden(f => Scherm.Veld<Button>(f, "_opslaan").PerformClick(), Bestand(fabset));
                Scherm.Veld<Button>(Beheer(venster), "btnShare").PerformClick();
            }));
            using (ZipArchive zip = ZipFile.OpenRead(fabset))
                Assert.Equal(3, zip.Entries.Count);   // set.txt, the letterhead and the cover

            // Both import routes are tried. Begin resets the state in between, so each starts
            // without Kantoor.
            foreach (bool alsArgument in new[] { true, false })
            {
                Begin();
                Action<Form> inlezen = f => Scherm.Veld<Button>(f, "_inlezen").PerformClick();
                if (alsArgument)
                {
                    // read in once the window is shown: the first step may come while its dialog is still open
                    Assert.Empty(Scherm.Draai("RensaRio.exe", fabset, venster => Antwoorden(inlezen), venster => { },
                        venster => Wacht(() => Namen("Overlay_DB\\Setnames").Length > 0)));
                }
                else
                {
                    ZetSet("Ander", new[] { KleinePdf.Paginas(Bibliotheek("ander.pdf"), "ANDER") });   // with no set at all the introduction shows
                    Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
                    {
                        Antwoorden(Bestand(fabset), inlezen);
                        Scherm.Veld<Button>(Beheer(venster), "btnImport").PerformClick();
                    }));
                }

                Assert.Contains("Kantoor", Namen("Overlay_DB\\Setnames"));
                Assert.Equal("Brief", Ini.Lees("Overlay_DB\\Set_Opt\\Kantoor", "FileSuffix"));
                // The imported layer's name is not fixed, so it is found as the set's single
                // layer.
                string laag = Ini.Lees("Overlay_DB\\Ovl_Def\\" + Namen("Overlay_DB\\Set_Def\\Kantoor").Single(), "File");
                Assert.Equal("BRIEF", Tekst(laag));
                // Field [2] of the cover's packed name is the path of its file.
                Assert.Equal("VOORBLAD", Tekst(Namen("Overlay_DB\\Add_pages").Single().Split(';')[2]));
            }
        }

        [Fact]
        public void EenSetKrijgtZijnEigenMailtekst()
        {
            Begin();
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            // The user's default mail text must stay unchanged; the edit goes to files of this set
            // only.
            string taal = Bibliotheek("Email_user001.txt");
            File.WriteAllText(taal, "Het standaardbericht");
            Action<Form> bewerker = f =>
            {
                Assert.Equal("Het standaardbericht", Scherm.Veld<RichTextBox>(f, "_tekst").Text);
                Scherm.Veld<RichTextBox>(f, "_tekst").Text = "Beste klant,\nHierbij de brief.";
                Scherm.Veld<Button>(f, "_opslaan").PerformClick();
            };

            string voorbeeld = null;
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                Antwoorden(bewerker);
                Control mail = Scherm.Veld<Control>(Beheer(venster), "_mail");
                Scherm.Veld<Button>(mail, "_bewerk").PerformClick();
                voorbeeld = Scherm.Veld<Label>(mail, "_voorbeeld").Text;
            }));

            Assert.Equal("1", Ini.Lees("Overlay_DB\\Set_Opt\\Kantoor", "UseTemplate"));
            // The text file is UTF-16. Carriage returns are removed so the check holds with either
            // line ending.
            Assert.Equal("Beste klant,\nHierbij de brief.", File.ReadAllText(Bibliotheek("Email_user_Kantoor.txt"), Encoding.Unicode).Replace("\r", ""));
            Assert.Contains("Hierbij de brief.", File.ReadAllText(Bibliotheek("Email_user_Kantoor.rtf")));
            // The RTF copy must hold no NUL characters.
            Assert.DoesNotContain("\0", File.ReadAllText(Bibliotheek("Email_user_Kantoor.rtf")));
            // The preview label shows the lines joined with the platform newline.
            Assert.Equal("Beste klant," + Environment.NewLine + "Hierbij de brief.", voorbeeld);
            Assert.Equal("Het standaardbericht", File.ReadAllText(taal));
            // Editing leaves no .sav copy of the default text.
            Assert.False(File.Exists(Bibliotheek("Email_user001.sav")));
        }

        [Fact]
        public void OndertekenenPerSetWordtZonderSendReadyGeweigerdEnKanMetDeProefperiodeMee()
        {
            Begin();
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            ObneVio.SetOndertekening.HerlaadLicentie();   // as in a new process: what an earlier test in this one cached goes
            var uitleg = new List<string>();
            Action<Form> lees = f => uitleg.Add(string.Join("\n", Scherm.Alle(f).Select(c => c.Text)));
            List<string> meldingen = Scherm.Draai("RensaRio.exe", "", venster =>
            {
                // First try: the explanation is closed, so the box is refused. Second try: the
                // feature is taken into the trial and the box stays on.
                Antwoorden(f => { lees(f); Klik("Sluiten")(f); }, f => { lees(f); Klik("Meenemen in mijn proefperiode")(f); });
                CheckBox aan = Scherm.Veld<CheckBox>(Scherm.Veld<Control>(Beheer(venster), "_sign"), "_aan");
                aan.Checked = true;
                // Refused means the box springs back and nothing is written for the set.
                Assert.False(aan.Checked);
                Assert.Null(Ini.Lees("Set_Sign\\Kantoor", "Enabled"));
                aan.Checked = true;
                Assert.True(aan.Checked);
            });

            Assert.All(uitleg, t => Assert.Contains("Digitaal ondertekenen is een functie van Evriza PDF SendReady", t));
            Assert.Equal("1", Ini.Lees("Set_Sign\\Kantoor", "Enabled"));
            // Taking it into the trial is recorded.
            Assert.Equal("1", Ini.Lees("LicProc", "Demo_sendready"));
            Assert.Contains(meldingen, m => m.Contains("SendReady staat aan"));
        }

        [Fact]
        public void GeavanceerdeOptiesVanEenSetAchtervoegselWachtwoordenEnRechten()
        {
            Begin();
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            string status = null;
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                Control blok = Scherm.Veld<Control>(Beheer(venster), "_adv");
                TextBox suffix = Scherm.Veld<TextBox>(blok, "_suffix"), open = Scherm.Veld<TextBox>(blok, "_open"),
                    herhaal = Scherm.Veld<TextBox>(blok, "_herhaal"), beperk = Scherm.Veld<TextBox>(blok, "_beperk");
                suffix.Text = "Getekend";
                Scherm.Doe(suffix, "OnLeave", EventArgs.Empty);
                Scherm.Veld<CheckBox>(blok, "_beveilig").Checked = true;
                open.Text = "geheim";
                herhaal.Text = "anders";
                Scherm.Doe(herhaal, "OnLeave", EventArgs.Empty);
                status = Scherm.Veld<Label>(blok, "_status").Text;
                // Mismatched passwords are not stored; the status label says so.
                Assert.Equal("", FB(Ini.Lees("Overlay_DB\\Set_Opt\\Kantoor", "PDFPassword")));
                herhaal.Text = "geheim";
                Scherm.Doe(herhaal, "OnLeave", EventArgs.Empty);
                beperk.Text = "baas";
                Scherm.Doe(beperk, "OnLeave", EventArgs.Empty);
                // Printing is switched off, so CanPrint is stored as 0.
                Scherm.Veld<CheckBox>(blok, "_magAfdrukken").Checked = false;
            }));

            Assert.Equal("De twee wachtwoorden zijn niet gelijk; nog niet bewaard.", status);
            string opt = "Overlay_DB\\Set_Opt\\Kantoor";
            // ZetSet wrote UsePassword 1; it is expected to be 0 afterwards.
            Assert.Equal(new[] { "Getekend", "1", "0", "0", "1" }, new[] { "FileSuffix", "Protect", "UsePassword", "CanPrint", "CanCopy" }.Select(n => Ini.Lees(opt, n)));
            Assert.Equal("geheim", FB(Ini.Lees(opt, "PDFPassword")));
            Assert.Equal("baas", FB(Ini.Lees(opt, "RestrictPassword")));
        }

        /// <summary>
        /// Passwords are stored encrypted and are read back through pswd_FromCrypt.
        /// </summary>
        static string FB(string versleuteld) { return ObneVio.FB.pswd_FromCrypt(versleuteld); }

        [Fact]
        public void BibliotheekBijwerkenNeemtDeBedrijfsmapEnExterneBestandenOpEnVolgtEenNieuweVersie()
        {
            Begin();
            string bedrijf = Path.Combine(Map, "bedrijf");
            Directory.CreateDirectory(bedrijf);
            string logo = KleinePdf.Paginas(Path.Combine(bedrijf, "logo.pdf"), "LOGO1");
            string extern_ = KleinePdf.Paginas(Path.Combine(Map, "extern.pdf"), "EXTERN");
            ZetSet("Kantoor", new[] { extern_ });
            Ini.Zet("Briefpapier", "Bedrijfsmap", bedrijf);

            // The first run copies the company folder's file with Bedrijfsmap 1, and copies the
            // external layer into the library and points the layer there.
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/bibliotheek-bijwerken", Map));
            Assert.Equal("LOGO1", Tekst(Bibliotheek("logo.pdf")));
            Assert.Equal(new[] { logo, "1", "1" }, new[] { "Bron", "Bedrijfsmap", "Direct" }.Select(n => Ini.Lees("Briefpapier\\Bronnen\\logo.pdf", n)));
            Assert.Equal(Bibliotheek("extern.pdf"), LaagBestand("Kantoor", 1));
            Assert.Equal(extern_, Ini.Lees("Briefpapier\\Bronnen\\extern.pdf", "Bron"));

            KleinePdf.Paginas(logo, "LOGO2", "MEER");
            // A minute in the future, so the source is newer than the library copy even within
            // timestamp resolution.
            File.SetLastWriteTimeUtc(logo, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/bibliotheek-bijwerken", Map));
            // The two pages are separated by a form feed; newlines are removed before comparing.
            Assert.Equal("LOGO2\fMEER", Tekst(Bibliotheek("logo.pdf")).Replace("\n", ""));
            Assert.Equal("0", Ini.Lees("Briefpapier\\Bronnen\\logo.pdf", "Nieuw"));
            string log = File.ReadAllText(Bibliotheek("Briefpapierbron.log"));
            Assert.Contains("bijgewerkt: logo.pdf <- " + logo, log);
            Assert.Contains("in de bibliotheek opgenomen: extern.pdf <- " + extern_, log);
        }

        [Fact]
        public void DeDagelijkseRondeVanPelroRenNeemtDeBedrijfsmapEenKeerOp()
        {
            Begin();
            string bedrijf = Path.Combine(Map, "bedrijf");
            Directory.CreateDirectory(bedrijf);
            for (int i = 0; i < 32; i++) KleinePdf.Paginas(Path.Combine(bedrijf, "blad" + i + ".pdf"), "BLAD " + i);
            Ini.Zet("Briefpapier", "Bedrijfsmap", bedrijf);

            // DAILY starts the round twice, the first time without waiting
            Assert.Equal(0, Programma.StartEnBeantwoord("PelroRen.exe", "DAILY", Map, "PelroRen", new List<string>()));
            string log = File.ReadAllText(Bibliotheek("Briefpapierbron.log"));
            // Two rounds ran, yet each of the 32 files is logged as new exactly once.
            Assert.Equal(32, log.Split('\n').Count(r => r.Contains("nieuw in de bibliotheek")));
            Assert.DoesNotContain("niet bijgewerkt", log);
        }

        [Fact]
        public void DeDemosetWordtGemaaktEnNaEenTaalwisselVerversd()
        {
            Begin();
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset-verversen", Map));   // refresh only: no set yet, none made
            Assert.Empty(Namen("Overlay_DB\\Setnames"));

            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset", Map));
            string naam = Ini.Lees("Letterhead", "DemoSetName");
            Assert.Equal(new[] { naam }, Namen("Overlay_DB\\Setnames"));
            // The demo set has three layers, two covers and five files.
            Assert.Equal(3, Namen("Overlay_DB\\Set_Def\\" + naam).Length);
            Assert.Equal(2, Namen("Overlay_DB\\Add_pages_connect").Length);
            string[] bestanden = Ini.Lees("Letterhead", "DemoFiles").Split('|');
            Assert.Equal(5, bestanden.Length);
            Assert.All(bestanden, b => Assert.True(KleinePdf.QpdfAkkoord(Bibliotheek(b))));

            // A changed language and a missing demo file: the refresh resets the language to 001
            // and makes the file again, still as one set.
            Ini.Zet("Letterhead", "DemoLang", "031");
            File.Delete(Bibliotheek(bestanden[0]));
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset-verversen", Map));
            Assert.Equal("001", Ini.Lees("Letterhead", "DemoLang"));
            Assert.True(File.Exists(Bibliotheek(bestanden[0])));
            Assert.Equal(new[] { naam }, Namen("Overlay_DB\\Setnames"));
        }

        [Fact]
        public void HetKlassiekeBriefpapierWordtDeStandaardset()
        {
            Begin();
            string brief = KleinePdf.Paginas(Path.Combine(Map, "brief.pdf"), "BRIEF");
            string volg = KleinePdf.Paginas(Path.Combine(Map, "volg.pdf"), "VOLG");
            Ini.Zet("Overlay", "Brief papier", brief);
            Ini.Zet("Overlay", "Volg papier", volg);
            Ini.Zet("Opties", "BriefPapier", "2");
            Ini.Zet("Opties", "VolgPapier", "3");

            // Run twice: the second run must not add a second set.
            for (int keer = 0; keer < 2; keer++)
                Assert.Equal(0, Programma.Start("RensaRio.exe", "/standaard-overzetten", Map));

            Assert.Equal("Standaard", Ini.Lees("Overlay_DB", "Standaard_set"));
            Assert.Equal(new[] { "Standaard" }, Namen("Overlay_DB\\Setnames"));
            string[] lagen = Namen("Overlay_DB\\Set_Def\\Standaard");
            // Opt2 of each layer comes from BriefPapier and VolgPapier.
            Assert.Equal(new[] { brief + "|2", volg + "|3" }, lagen.Select(l => Ini.Lees("Overlay_DB\\Ovl_Def\\" + l, "File") + "|" + Ini.Lees("Overlay_DB\\Ovl_Def\\" + l, "Opt2")));
        }

        [Fact]
        public void DeStandaardsetHernoemenHoudtHemDeStandaard()
        {
            Begin();
            string brief = KleinePdf.Paginas(Path.Combine(Map, "brief.pdf"), "BRIEF");
            Ini.Zet("Overlay", "Brief papier", brief);
            Ini.Zet("Opties", "BriefPapier", "2");
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/standaard-overzetten", Map));

            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                Control beheer = Beheer(venster);
                Scherm.Veld<ListBox>(beheer, "lstSets").SelectedItem = "Standaard";
                TextBox naam = Scherm.Veld<TextBox>(beheer, "txtName");
                naam.Text = "Huisstijl";
                Scherm.Doe(naam, "OnLeave", EventArgs.Empty);
            }));

            Assert.Equal(new[] { "Huisstijl" }, Namen("Overlay_DB\\Setnames"));
            Assert.Equal("Huisstijl", Ini.Lees("Overlay_DB", "Standaard_set"));
            // The classic Overlay value stays as it was.
            Assert.Equal(brief, Ini.Lees("Overlay", "Brief papier"));
        }

        [Fact]
        public void EenLaagInDeVermeldeStandaardMaaktDeStandaardEcht()
        {
            Begin();
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset", Map));   // a fresh install: no classic paper, the default only listed
            string brief = KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF");
            Assert.Empty(Scherm.Draai("RensaRio.exe", "", venster =>
            {
                Antwoorden(Kies("brief.pdf"));
                Control beheer = Beheer(venster);
                Assert.Equal("Standaard", Scherm.Veld<ListBox>(beheer, "lstSets").SelectedItem);
                Scherm.Veld<Button>(beheer, "btnAddLayer").PerformClick();
            }));
            Assert.Contains("Standaard", Namen("Overlay_DB\\Setnames"));
            Assert.Equal(new[] { brief }, Namen("Overlay_DB\\Set_Def\\Standaard").Select(l => Ini.Lees("Overlay_DB\\Ovl_Def\\" + l, "File")));
            // A new window must still list the set once it has a layer.
            Scherm.Draai("RensaRio.exe", "", venster =>
                Assert.Contains("Standaard", Scherm.Veld<ListBox>(Beheer(venster), "lstSets").Items.Cast<string>()));
        }

        [Fact]
        public void DeRondleidingenLatenDeSetsEnHetOndertekenenZienEnGaanDoorNaarDragAndDrop()
        {
            Begin();
            string laatste = null;
            List<string> rlh = Scherm.Draai("RensaRio.exe", "/startstap:rlh", venster => { }, venster =>
            {
                laatste = (string)Scherm.Veld<ListBox>(Beheer(venster), "lstSets").SelectedItem;
                // Extra is called through reflection, since the window's type is only known at run
                // time.
                var actie = (ObneVio.Startstap.Actie)venster.GetType().GetMethod("Extra").Invoke(venster, new object[] { "rlh" });
                Assert.Equal(3, actie.Paginas.Length);
                actie.Paginas[2].Doe();   // "Door naar Drag & Drop"
            });
            Assert.Contains(rlh, t => t.StartsWith("Rondleiding: je PDF met briefpapier") && t.Contains("Links staan je sets"));
            Assert.Equal(Ini.Lees("Letterhead", "DemoSetName"), laatste);
            for (int i = 0; i < 100 && !File.Exists(Bibliotheek("standin.log")); i++) System.Threading.Thread.Sleep(100);   // started, not waited for
            Assert.Contains("IxveNo.exe /startstap:rlh", File.ReadAllText(Bibliotheek("standin.log")));

            List<string> rds = Scherm.Draai("RensaRio.exe", "/startstap:rds", venster => { });
            Assert.Contains(rds, t => t.Contains("ondertekenen"));
        }

        [Fact]
        public void NaHetKlassiekeBeheerKentSendReadyDeSetsNogVoorConfirm()
        {
            Begin();
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            // As in the test below: the daily round counts as done today.
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);
            Scherm.Draai("RensaRio.exe", "/klassiek", venster => { });   // loads, saves, and saves again when closed
            // The sets saved by the classic window are readable at once.
            Assert.Equal(new[] { "Kantoor" }, ObneVio.Wachtwoordportaal.ConfirmSets());
        }

        [Fact]
        public void DeKlassiekeBibliotheekToontDeDemobestandenEnMaaktErEenLaagVan()
        {
            Begin();
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset", Map));
            string[] demo = Ini.Lees("Letterhead", "DemoFiles").Split('|').Select(Bibliotheek).OrderBy(b => b).ToArray();
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);
            Scherm.Draai("RensaRio.exe", "/klassiek", venster =>
            {
                Assert.Equal(demo, Scherm.Veld<ListBox>(venster, "lbopenlib").Items.Cast<string>().OrderBy(b => b));
                foreach (string klik in new[] { "picfnd1_Click", "picfnd1_DoubleClick" })   // the first picture, then on to the layer tab
                    Scherm.Roep(venster, klik, venster, EventArgs.Empty);
                Scherm.Veld<TextBox>(venster, "textBox1").Text = "Uit-de-bibliotheek";
                Scherm.Veld<Button>(venster, "button5").PerformClick();
            });
            Assert.Contains(Ini.Lees("Overlay_DB\\Ovl_Def\\Uit-de-bibliotheek", "File"), demo);
        }

        [Fact]
        public void HetKlassiekeBeheerBewerktDezelfdeSets()
        {
            Begin();
            string brief = KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF");
            ZetSet("Kantoor", new[] { brief });
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);   // PelroRen (started by the window's refresh) did its daily round today
            // the first step may come while the window is still loading (its messages are modal)
            List<string> meldingen = Scherm.Draai("RensaRio.exe", "/klassiek", venster => { }, venster =>
            {
                Assert.Equal("RensaRio.Advance", venster.GetType().FullName);
                ListBox sets = Scherm.Veld<ListBox>(venster, "lstfndsets");
                Assert.Equal(new[] { "Kantoor" }, sets.Items.Cast<string>());
                TextBox naam = Scherm.Veld<TextBox>(venster, "newsetname");
                naam.Text = "Nieuw";
                Scherm.Veld<Button>(venster, "btnaddset").PerformClick();
                naam.Text = "kantoor";
                Scherm.Veld<Button>(venster, "btnaddset").PerformClick();   // in use
                Assert.Equal(new[] { "Kantoor", "Nieuw" }, Namen("Overlay_DB\\Setnames"));
                sets.SelectedItem = "Kantoor";
                Scherm.Veld<Button>(venster, "btnsetverw").PerformClick();
            });

            // The message is seen as title, newline, text.
            Assert.Contains(meldingen, m => m.StartsWith("RensaRio\n") && m.EndsWith("This set name is already in use."));
            Assert.Equal(new[] { "Nieuw" }, Namen("Overlay_DB\\Setnames"));
            // A set made in the classic window gets Output as its suffix.
            Assert.Equal("Output", Ini.Lees("Overlay_DB\\Set_Opt\\Nieuw", "FileSuffix"));
            Assert.Empty(Namen("Overlay_DB\\Set_Def\\Kantoor"));
        }

        [Fact]
        public void HetKlassiekeBeheerOrdentEenPaginakeuzeEnBewaartEenGewijzigdVoorbladEenmaal()
        {
            Begin();
            string voorblad = KleinePdf.Paginas(Bibliotheek("voorblad.pdf"), "VOORBLAD");
            ZetSet("Kantoor", new[] { KleinePdf.Paginas(Bibliotheek("brief.pdf"), "BRIEF") });
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);
            string keuze = null;
            Assert.Empty(Scherm.Draai("RensaRio.exe", "/klassiek", venster => { }, venster =>
            {
                TextBox paginas = Scherm.Veld<TextBox>(venster, "textBox3");
                // On entering the box the choice is normalised: the invalid part is dropped, and 3
                // and 1-2 merge into 1-3.
                paginas.Text = "3,x,1-2";
                Scherm.Doe(paginas, "OnEnter", EventArgs.Empty);
                keuze = paginas.Text;
                Scherm.Veld<TextBox>(venster, "textBox5").Text = "Voorblad";
                Scherm.Veld<Label>(venster, "label39").Text = voorblad;
                // Saved twice, with function 0 and then 1. Only one entry may remain, with
                // function 1.
                foreach (int functie in new[] { 0, 1 })
                {
                    Scherm.Veld<ComboBox>(venster, "coverfunc").SelectedIndex = functie;
                    Scherm.Roep(venster, "button21_Click", venster, EventArgs.Empty);
                }
            }));

            Assert.Equal("1-3", keuze);
            Assert.Equal(new[] { "Voorblad;1;" + voorblad }, Namen("Overlay_DB\\Add_pages"));
        }
    }
}
