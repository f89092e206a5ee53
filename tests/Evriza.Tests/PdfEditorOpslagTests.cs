using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>009 TalbeNiaixer.exe: the save menu's PDF/A, password, certificate, preview and revert; the classic window.</summary>
    public class PdfEditorOpslagTests
    {
        /// <summary>Runs an item of the save menu (ToonOpslaanMenu's handlers) in the main window.</summary>
        static void Menu(Form venster, string handler)
        {
            // Only a parameterless overload matches because of Type.EmptyTypes. A misspelt handler
            // leaves m null, and Invoke then throws NullReferenceException instead of running
            // anything.
            MethodInfo m = venster.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // Reflection wraps whatever the handler throws in TargetInvocationException.
            // Rethrowing the inner one makes the test fail on the handler's own exception type and
            // message.
            try { m.Invoke(venster, null); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Opens the PDF as when it is dropped on the canvas (in this process the window cannot see Main's arguments:
        /// it reads them from the command line).</summary>
        static Action<Form> Open(string pdf)
        {
            return venster => Scherm.Laat(Scherm.Veld<Control>(venster, "_canvas"), pdf);
        }

        /// <summary>
        /// The tool's exit code is dropped here. A failing run shows up only as missing text in the
        /// assertions that read this output.
        /// </summary>
        static string Uit(string programma, string argumenten)
        {
            string uit;
            KleinePdf.Gereedschap(programma, argumenten, out uit);
            return uit;
        }

        /// <summary>The file uncompressed (qpdf's QDF form) as text, to look for markers in streams and dictionaries.</summary>
        static string Ontleed(string pdf, string wachtwoord = null)
        {
            // The text form is written beside the PDF and overwritten on every call.
            string qdf = pdf + ".qdf";
            // With object streams disabled, every dictionary stands as plain text in the QDF file.
            // The password is passed unquoted, so it must hold no spaces or quotes; --decrypt is
            // needed too, or the streams stay encrypted and unreadable.
            Uit("qpdf", "--qdf --object-streams=disable " + (wachtwoord != null ? "--password=" + wachtwoord + " --decrypt " : "") + "\"" + pdf + "\" \"" + qdf + "\"");
            // Read as UTF-8, so binary stream bytes come out garbled. Only ASCII markers can be
            // searched for.
            return File.ReadAllText(qdf);
        }

        [Fact]
        public void OpslaanAlsPdfAMetBijlageGeeftPdfA3MetXmpEnOutputIntent()
        {
            string map = Programma.MetProef();
            // The Names entry refers to 6 0 R and the filespec to 7 0 R. These must match the
            // object numbers EenPagina gives the extra objects.
            string bron = KleinePdf.EenPagina(Path.Combine(map, "factuur.pdf"),
                "/Names << /EmbeddedFiles << /Names [(factuur.xml) 6 0 R] >> >>",
                "<< /Type /Filespec /F (factuur.xml) /UF (factuur.xml) /EF << /F 7 0 R >> >>",
                KleinePdf.Stroom("/Type /EmbeddedFile /Subtype /text#2Fxml", "<factuur/>"));
            string doel = Path.Combine(map, "archief.pdf");
            var vensters = Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                // Answers are taken in the order the dialogs appear: the choice between keeping
                // and dropping attachments, then the file dialog.
                Scherm.Antwoorden.Enqueue(f => Scherm.Knop(f, "Bijlagen behouden (PDF/A-3, aanbevolen)"));
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(doel));
                Menu(venster, "OpslaanAlsPdfA");
            });
            // The texts of the windows shown during the run go into the failure message.
            Assert.True(File.Exists(doel), string.Join("\n---\n", vensters));
            string qdf = Ontleed(doel);
            // part 3 is the PDF/A level that allows embedded files, so the attachment may stay.
            Assert.Contains("<pdfaid:part>3</pdfaid:part>", qdf);
            Assert.Contains("/OutputIntents", qdf);
            Assert.Contains("factuur.xml", Uit("qpdf", "--list-attachments \"" + doel + "\""));
        }
    
        /// <summary>The document model of the window (DocumentController), to read what the window shows of it.</summary>
        static object Doc(Form venster, string eigenschap)
        {
            object doc = Scherm.Veld<object>(venster, "_doc");
            return doc.GetType().GetProperty(eigenschap).GetValue(doc);
        }

        [Fact]
        public void BeveiligdOpslaanVersleuteltMetAes256EnRechtenEnVraagtHetWachtwoordBijHetOpenen()
        {
            string map = Programma.MetProef();
            string bron = KleinePdf.Paginas(Path.Combine(map, "brief.pdf"), "Geheime brief");
            string doel = Path.Combine(map, "beveiligd.pdf");
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                Scherm.Antwoorden.Enqueue(f =>
                {
                    // This relies on the order Scherm.Alle yields the boxes. The first two get the
                    // same open password, and the third gets the owner password.
                    TextBox[] velden = Scherm.Alle(f).OfType<TextBox>().ToArray();
                    velden[0].Text = velden[1].Text = "open123";
                    Scherm.Alle(f).OfType<CheckBox>().First(c => c.Text == "Afdrukken toestaan").Checked = false;
                    velden[2].Text = "eigenaar9";
                    Scherm.Knop(f, "OK");
                });
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(doel));
                Menu(venster, "OpslaanMetWachtwoord");
            }, venster => Scherm.Roep(venster, "Opslaan", false));   // and a plain save after it keeps the rights and both passwords
            // qpdf names the owner password only if it was stored apart from the open password.
            Assert.Contains("Supplied password is owner password", Uit("qpdf", "--password=eigenaar9 --show-encryption \"" + doel + "\""));
            string versleuteling = Uit("qpdf", "--password=open123 --show-encryption \"" + doel + "\"");
            // R = 6 with AESv3 is the 256-bit AES security handler.
            Assert.Contains("R = 6", versleuteling);
            Assert.Contains("AESv3", versleuteling);
            // Only the print box was cleared, so printing is refused while extraction stays
            // allowed.
            Assert.Contains("print low resolution: not allowed", versleuteling);
            Assert.Contains("extract for any purpose: allowed", versleuteling);
            Assert.Contains("Geheime brief", KleinePdf.Tekst(doel, "open123"));

            // opened again: the window asks for the password, a wrong one once more, and then shows the file
            var gevraagd = new List<string>();
            // The prompt's text is recorded before it is answered. Single() requires exactly one
            // text box in the prompt.
            Action<Form> typ(string wachtwoord) => f => { gevraagd.Add(Scherm.Tekst(f)); Scherm.Alle(f).OfType<TextBox>().Single().Text = wachtwoord; Scherm.Knop(f, "OK"); };
            int paginas = 0;
            Scherm.Draai("TalbeNiaixer.exe", "", venster =>
            {
                // A wrong password first, then the right one. Two recorded prompts prove the
                // window asked again exactly once.
                Scherm.Antwoorden.Enqueue(typ("fout"));
                Scherm.Antwoorden.Enqueue(typ("open123"));
                Open(doel)(venster);
                paginas = (int)Doc(venster, "PaginaAantal");
            });
            Assert.Equal(2, gevraagd.Count);
            Assert.Contains("“beveiligd.pdf” is beveiligd met een wachtwoord.", gevraagd[0]);
            // The page count is only read after the right password opened the file.
            Assert.Equal(1, paginas);
        }
    
        [Fact]
        public void MetPdf20BrotliInDeInstellingenIsHetOpgeslagenBestandPdf20EnGaatHetWeerOpen()
        {
            string map = Programma.MetProef();
            string bron = KleinePdf.Paginas(Path.Combine(map, "brief.pdf"), "Offerte voor een PDF 2.0 met Brotli");
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                Scherm.Roep(venster, "ToonInstellingen");   // the gear
                Scherm.Antwoorden.Enqueue(f => Scherm.Knop(f, "OK"));   // the warning
                // This takes the first open panel to be the settings panel that ToonInstellingen
                // just opened.
                Scherm.Veld<CheckBox>(Scherm.Veld<System.Collections.IList>(venster, "_open")[0], "_brotli").Checked = true;
                // false saves in place over the source file, which is why bron is read back below.
                Assert.True((bool)Scherm.Roep(venster, "Opslaan", false));
            });
            // Code page 28591 maps every byte to one character, so the header and binary streams
            // read without decoding errors.
            string inhoud = File.ReadAllText(bron, System.Text.Encoding.GetEncoding(28591));
            Assert.StartsWith("%PDF-2.0", inhoud);
            Assert.Contains("/BrotliDecode", inhoud);
            string tekst = null; int inkt = 0;
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                object doc = Scherm.Veld<object>(venster, "_doc");
                // Pages are counted from 1; this takes the first text line of page 1.
                var regel = ((System.Collections.IList)doc.GetType().GetMethod("Tekstregels").Invoke(doc, new object[] { 1 }))[0];
                tekst = (string)regel.GetType().GetField("Tekst").GetValue(regel);
                // the page on screen shows it too (PDFium itself reads no Brotli)
                using (var beeld = (System.Drawing.Image)doc.GetType().GetMethod("RenderPagina").Invoke(doc, new object[] { 1, 72 }))
                    inkt = Inkt(beeld);
            });
            Assert.Equal("Offerte voor een PDF 2.0 met Brotli", tekst);
            // Only every third pixel in both directions is counted (see Inkt), so 20 is a low bar
            // for a page with text.
            Assert.True(inkt > 20, "page rendered blank");
        }
    
        [Fact]
        public void OndertekenenMetHetCertificaatOpDeKaartGeeftEenIntacteHandtekeningDieDeStatusbalkToont()
        {
            string map = Programma.MetProef();
            // signing is SendReady's: joined to the trial as its own offer does, the feature read anew as in a new process
            Assert.True(ObneVio.FB.SendReadyAanbodActiveer(out string fout), fout);
            ObneVio.SetOndertekening.HerlaadLicentie();
            SoftHsmKaart.Klaar();
            Ini.Zet("Ondertekenen", "TsaUrl", "http://127.0.0.1:9/");   // no timestamp service here
            string bron = KleinePdf.EenPagina(Path.Combine(map, "contract.pdf"));
            string doel = Path.Combine(map, "getekend.pdf");
            var kiezer = new List<string>();
            string balk = null;
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                Scherm.Antwoorden.Enqueue(f =>
                {
                    kiezer.Add(Scherm.Tekst(f));
                    ListView lijst = Scherm.Veld<ListView>(f, "_lijst");
                    // The card's certificate is picked by the fourth column of the chooser's list.
                    lijst.Items.Cast<ListViewItem>().First(i => i.SubItems[3].Text.StartsWith("Evriza Kaart")).Selected = true;
                    Scherm.Veld<Button>(f, "_ok").PerformClick();
                });
                Scherm.Antwoorden.Enqueue(Scherm.Bestand(doel));
                // The PIN prompt comes third, after the certificate chooser and the file dialog.
                Scherm.Antwoorden.Enqueue(f => OndertekeningTests.TypPin(f, SoftHsmKaart.Pin));
                Menu(venster, "OpslaanOndertekend");
            }, venster => { }, venster =>
            {
                Control infoBalk = Scherm.Veld<Control>(venster, "_infoBalk");
                // balk stays null when the info bar is hidden, and the StartsWith assertion below
                // then fails.
                balk = infoBalk.Visible ? Scherm.Veld<Label>(infoBalk, "_tekst").Text : null;
            });
            Assert.Contains("Ondertekenen met mijn certificaat", kiezer[0]);
            TalbeNia.Signing.OndertekeningInfo info = TalbeNia.Signing.OndertekeningScan.Onderzoek(doel);
            Assert.Equal(1, info.Aantal);
            Assert.True(info.Intact);
            Assert.Equal("Test Ondertekenaar", info.Ondertekenaar);
            Assert.StartsWith("Digitaal ondertekend door Test Ondertekenaar", balk);
            Assert.Contains("niet gewijzigd", balk);
        }
    
        [Fact]
        public void HetEindresultaatGaatAlsKopieNaarDeStandaardviewer()
        {
            string map = Programma.MetProef();
            string bron = KleinePdf.Paginas(Path.Combine(map, "offerte.pdf"), "Offerte 12");
            string kopie = null, tekst = null;
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster => Menu(venster, "ToonEindresultaat"), venster =>
            {
                // xdg-open opens it in the default viewer for PDF, mupdf (build.sh installs both); the viewer of this window's copy
                string eigen = "ui2_" + System.Diagnostics.Process.GetCurrentProcess().Id + "/";
                System.Diagnostics.Process viewer = null;
                // Up to 50 tries 100 ms apart, about 5 s. Without a match viewer stays null and
                // the next line throws.
                for (int i = 0; i < 50 && viewer == null; i++, System.Threading.Thread.Sleep(100))
                    viewer = System.Diagnostics.Process.GetProcessesByName("mupdf-x11").FirstOrDefault(p => File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(eigen));
                // /proc cmdline is NUL-separated, so [1] is the viewer's first argument, the file
                // it shows.
                kopie = File.ReadAllText("/proc/" + viewer.Id + "/cmdline").Split('\0')[1];
                tekst = KleinePdf.Tekst(kopie);   // while the window is open: its temp folder goes when it closes
                viewer.Kill();
            });
            // The copy is named after the source with " - voorbeeld" added.
            Assert.Equal("offerte - voorbeeld.pdf", Path.GetFileName(kopie));
            Assert.NotEqual(bron, kopie);
            Assert.Contains("Offerte 12", tekst);
        }
    
        [Fact]
        public void TerugzettenNaarDeOpgeslagenVersieNaEenVraagHaaltDeWijzigingenWeg()
        {
            string map = Programma.MetProef();
            string bron = KleinePdf.Paginas(Path.Combine(map, "twee.pdf"), "Een", "Twee");
            var vragen = new List<string>();
            var stand = new List<object>();
            Scherm.Draai("TalbeNiaixer.exe", "", Open(bron), venster =>
            {
                object doc = Scherm.Veld<object>(venster, "_doc");
                // Pages count from 1, so this removes the second of the two pages.
                doc.GetType().GetMethod("VerwijderPagina").Invoke(doc, new object[] { 2 });   // as the page strip's menu does
                stand.Add(Doc(venster, "PaginaAantal"));
                Scherm.Antwoorden.Enqueue(f => { vragen.Add(Scherm.Tekst(f)); Scherm.Knop(f, "Yes"); });
                Menu(venster, "OrigineelHerladen");
                stand.Add(Doc(venster, "PaginaAantal"));
                stand.Add(Doc(venster, "Gewijzigd"));
            });
            Assert.Contains("Terug naar de versie die op schijf staat.", Assert.Single(vragen));
            // 1 page after the delete, 2 after reverting, and no longer marked as changed.
            Assert.Equal(new object[] { 1, 2, false }, stand);
            // Pages are separated by form feeds. Dropping newlines leaves the two page texts, so
            // the file on disk was never changed.
            Assert.Equal("Een\fTwee\f", KleinePdf.Tekst(bron).Replace("\n", ""));
        }
    
        /// <summary>The classic window (ini UI\Shell = 1) as a new user gets it, with RensaRio's demo set (RensaRio.exe /demoset);
        /// gives the temp folder.</summary>
        static string Klassiek()
        {
            string map = Programma.MetProef();
            // The shell choice is written before RensaRio.exe runs, so both it and the window read
            // shell 1.
            Ini.Zet("UI", "Shell", "1");
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset", map));
            return map;
        }

        /// <summary>A PDF dropped on the classic window.</summary>
        static Action<Form> OpenKlassiek(string pdf)
        {
            return venster => Scherm.Laat(Scherm.Veld<Control>(venster, "_startView"), pdf);
        }

        static T Paneel<T>(Form venster, string veld) { return Scherm.Veld<T>(Scherm.Veld<Control>(venster, "lhPanel"), veld); }

        static Action<Form> Opslaan = venster => Scherm.Doe(Scherm.Veld<Button>(venster, "btnsavefile"), "OnClick", EventArgs.Empty);

        [Fact]
        public void MetUiShell1OpentHetKlassiekeVensterDatEenPaginaEnHetDocumentDraaitEnOpslaat()
        {
            string map = Klassiek();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "scan.pdf"), "Scan");
            string venstersoort = null;
            System.Drawing.Image beeld = null;
            // started through Main, which shows the classic window; its load runs to its end (in this process it also takes
            // the runner's first argument for a file sent to it, which is no PDF: that message is read and closed)
            List<string> vensters = Scherm.Draai("TalbeNiaixer.exe", "", venster =>
            {
                venstersoort = venster.GetType().FullName;
                OpenKlassiek(pdf)(venster);
            }, venster => Scherm.Doe(Scherm.Veld<Button>(venster, "btnrotatepage"), "OnClick", EventArgs.Empty),
               venster => Scherm.Doe(Scherm.Veld<Button>(venster, "btnrotatefile"), "OnClick", EventArgs.Empty),
               venster => beeld = (System.Drawing.Image)Scherm.Veld<PictureBox>(venster, "pageview").Image.Clone(),
               Opslaan);
            // Main shows this window type only for UI\Shell = 1.
            Assert.Equal("PDFixer.Form1", venstersoort);
            Assert.DoesNotContain(vensters, v => v.Contains("Er is iets misgegaan"));
            // The page turn and the file turn each rotate page 1, together 180 degrees.
            Assert.Contains("Page rot:        180", Uit("pdfinfo", "\"" + pdf + "\""));
            Assert.True(beeld.Height > beeld.Width, "the page view shows the page turned twice, upright");   // not the image of one turn
            Assert.Contains("Scan", KleinePdf.Tekst(pdf));
        }

        /// <summary>Where the saved page's contents draw the letterhead (a captured page, Do) against its own text.</summary>
        internal static bool BriefpapierVoorTekst(string pdf, int pagina, string tekst)
        {
            string qdf = Ontleed(pdf);
            // QDF marks each page's content stream with this comment, and pages are counted from
            // 1. If the marker is missing, IndexOf gives -1 and Substring throws.
            string inhoud = qdf.Substring(qdf.IndexOf("%% Contents for page " + pagina));
            // A Do before the text means the letterhead is drawn first and so lies behind the
            // text.
            return inhoud.IndexOf(" Do") < inhoud.IndexOf("(" + tekst + ")");
        }

        [Fact]
        public void HetKlassiekeVensterLegtHetBriefpapierAchterOfVoorDeInhoudEenKeerEnBijEenScanZoalsGekozen()
        {
            string map = Klassiek();
            string achter = KleinePdf.Paginas(Path.Combine(map, "achter.pdf"), "Een", "Twee");
            string voor = KleinePdf.Paginas(Path.Combine(map, "voor.pdf"), "Een", "Twee");
            // One image fills the whole 595 x 842 page and there is no text, as on a scanned page.
            // The image is 2 x 2 pixels of 8-bit grey, four bytes of data.
            string scan = KleinePdf.Schrijf(Path.Combine(map, "scan.pdf"), "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /XObject << /Im1 5 0 R >> >> /Contents 4 0 R >>",
                KleinePdf.Stroom("", "q 595 0 0 842 0 0 cm /Im1 Do Q"),
                KleinePdf.Stroom("/Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8", "\u00F0\u00F0\u00F0\u00F0"));
            Action<Form> plaats(int index) => venster =>
            {
                Paneel<CheckBox>(venster, "chkApply").Checked = true;
                Paneel<ComboBox>(venster, "cmbPos").SelectedIndex = index;   // 0 behind the content, 1 in front
                Opslaan(venster);
            };
            var vragen = new List<string>();
            // Steps: achter with the letterhead behind, saved and then saved again; voor with it
            // in front; then the scan, whose dialog is answered below.
            Scherm.Draai("TalbeNiaixer.exe", "", OpenKlassiek(achter), plaats(0), Opslaan, OpenKlassiek(voor), plaats(1), OpenKlassiek(scan), venster =>
            {
                Scherm.Antwoorden.Enqueue(f => { vragen.Add(Scherm.Tekst(f)); Scherm.Knop(f, "Inhoud doorzichtig maken (aanbevolen)"); });
                plaats(0)(venster);
            });
            // the demo set: a front cover, the letterhead on page 1, the follow-on paper on the rest, a back cover; saved twice, once on
            Assert.Contains("Pages:           4", Uit("pdfinfo", "\"" + achter + "\""));
            // Page 1 is the front cover, so the document's pages start at 2.
            Assert.True(BriefpapierVoorTekst(achter, 2, "Een"));
            Assert.True(BriefpapierVoorTekst(achter, 3, "Twee"));
            Assert.Contains("Pages:           4", Uit("pdfinfo", "\"" + voor + "\""));
            Assert.False(BriefpapierVoorTekst(voor, 2, "Een"));
            // Single proves only the scan asked; the two text documents did not.
            Assert.Contains("Dit document bevat gescande pagina's", Assert.Single(vragen));
            // Multiply blending is what makes the scanned content see-through over the letterhead.
            Assert.Contains("/BM /Multiply", Ontleed(scan));
        }

        [Fact]
        public void NaBriefpapierProberenZonderSetsKanHetBriefpapierOokVoorDeInhoud()
        {
            string map = Programma.MetProef();
            Ini.Zet("UI", "Shell", "1");
            string voor = KleinePdf.Paginas(Path.Combine(map, "voor.pdf"), "Een");
            // This starts true, so the assertion below only passes if the combo box was really
            // read as disabled.
            bool zonderSets = true;
            Scherm.Draai("TalbeNiaixer.exe", "", venster =>
            {
                zonderSets = Paneel<ComboBox>(venster, "cmbPos").Enabled;
                Scherm.Doe(Scherm.Veld<Control>(Scherm.Veld<Control>(venster, "_startView"), "_briefpapier"), "OnClick", EventArgs.Empty);
            }, OpenKlassiek(voor), venster =>
            {
                Assert.True(Paneel<ComboBox>(venster, "cmbPos").Enabled);
                Paneel<ComboBox>(venster, "cmbPos").SelectedIndex = 1;   // in front
                Opslaan(venster);
            });
            Assert.False(zonderSets);
            // The letterhead trial adds two pages to the single page of voor.
            Assert.Contains("Pages:           3", Uit("pdfinfo", "\"" + voor + "\""));
            Assert.False(BriefpapierVoorTekst(voor, 2, "Een"));
        }

        /// <summary>In the classic window: opens a PDF, lets <paramref name="kies"/> make the choices of the text panel, with
        /// nothing selected (its dialogs get <paramref name="antwoorden"/>), presses "Tekst plaatsen" and saves; gives the file.</summary>
        static string KlassiekeTekst(Action<Control> kies, params Action<Form>[] antwoorden)
        {
            string pdf = KleinePdf.Paginas(Path.Combine(Programma.MetProef(), "a.pdf"), "Een");
            Ini.Zet("UI", "Shell", "1");
            Scherm.Draai("TalbeNiaixer.exe", "", OpenKlassiek(pdf), venster =>
            {
                Control paneel = Scherm.Veld<Control>(venster, "addEasePanelControl1");
                // Answers are queued before kies runs, so the dialog it opens finds them waiting.
                foreach (Action<Form> a in antwoorden) Scherm.Antwoorden.Enqueue(a);
                kies(paneel);
                Scherm.Doe(Scherm.Alle(paneel).First(c => c.Text == "Tekst plaatsen"), "OnClick", EventArgs.Empty);
                Opslaan(venster);
            });
            return pdf;
        }

        [Fact]
        public void GrijzeTekstVanHetKlassiekeVensterIsGrijs()
        {
            string pdf = KlassiekeTekst(paneel => Scherm.Doe(Scherm.Veld<Button>(paneel, "_kleurKnop"), "OnClick", EventArgs.Empty), kleur =>
            {
                // Grey is 128/255 = 0.50196 per channel, which the content stream writes as 0.502.
                Scherm.Veld<ColorDialog>(kleur, "owner").Color = System.Drawing.Color.Gray;   // Mono's colour dialog (its form's owner): grey, 128, 128, 128
                Scherm.Knop(kleur, "OK");
            });
            Assert.Contains("0.502 0.502 0.502 rg", Ontleed(pdf));
        }

        [Fact]
        public void VetteArialVanHetKlassiekeVensterIsVet()
        {
            string pdf = KlassiekeTekst(paneel => Scherm.Doe(Scherm.Veld<Button>(paneel, "_fontKnop"), "OnClick", EventArgs.Empty), lettertype =>
            {
                // Mono's font dialog, on the panel's Arial: Bold
                Scherm.Alle(lettertype).OfType<ListBox>().First(l => l.Items.Contains("Bold")).SelectedItem = "Bold";
                Scherm.Knop(lettertype, "OK");
            });
            // The PDF carries the bold Arial as LiberationSans-Bold, the font that stands in for
            // Arial here.
            Assert.Contains("LiberationSans-Bold", Uit("pdffonts", "\"" + pdf + "\""));
        }

        [Fact]
        public void DeMaatZonderSelectieIsDieVanDeNieuweTekst()
        {
            string pdf = KlassiekeTekst(paneel => Scherm.Veld<NumericUpDown>(paneel, "_maat").Value = 30);
            // Tf takes the font size, so 30 shows the size reached the new text.
            Assert.Contains(" 30 Tf", Ontleed(pdf));
        }

        /// <summary>The pixels of a page image darker than light grey, every third one counted.</summary>
        static int Inkt(System.Drawing.Image beeld)
        {
            // The cast requires the page image to be a Bitmap. Sampling one pixel in nine means a
            // 600 x 900 image gives 200 x 300 = 60,000 samples.
            var bmp = (System.Drawing.Bitmap)beeld;
            int n = 0;
            for (int y = 0; y < bmp.Height; y += 3)
                for (int x = 0; x < bmp.Width; x += 3)
                    if (bmp.GetPixel(x, y).GetBrightness() < 0.8f) n++;
            return n;
        }

        [Fact]
        public void HetKlassiekeVensterToontDePaginaMetHetBriefpapierEnPagina1VanDeSetInHetPaneel()
        {
            string map = Klassiek();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "brief.pdf"), "Een");
            int met = 0, zonder = 0;
            bool paneel = false;
            Scherm.Draai("TalbeNiaixer.exe", "", OpenKlassiek(pdf), venster =>
            {
                // Counted before the letterhead is applied, as the baseline.
                zonder = Inkt(Scherm.Veld<PictureBox>(venster, "pageview").Image);
                Paneel<CheckBox>(venster, "chkApply").Checked = true;   // "Voorbeeld tonen" is on
                met = Inkt(Scherm.Veld<PictureBox>(venster, "pageview").Image);
                paneel = Paneel<PictureBox>(venster, "picPrev").Image != null;
                Paneel<CheckBox>(venster, "chkPreview").Checked = false;
                // Turning the preview off must bring back exactly the count without the
                // letterhead.
                Assert.Equal(zonder, Inkt(Scherm.Veld<PictureBox>(venster, "pageview").Image));
            });
            // The letterhead must at least double the dark pixels on the page view.
            Assert.True(met > zonder * 2, met + " / " + zonder);
            Assert.True(paneel);
            Assert.DoesNotContain("Meridiaan", KleinePdf.Tekst(pdf));   // only shown
        }
    }
}
