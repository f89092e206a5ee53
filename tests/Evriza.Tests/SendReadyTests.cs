using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Windows.Forms;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>010 Evriza_SendReady.exe (secure mail), run through its Main and driven in its window.</summary>
    public class SendReadyTests
    {
        /// <summary>
        /// Presses Yes or OK, whichever the message box has.
        /// </summary>
        static readonly Action<Form> Ja = f => Scherm.Knop(f, "Yes", "OK");

        static Dictionary<string, Action<Form>> Antwoorden(params (string venster, Action<Form> doe)[] a)
        {
            // ToDictionary throws on a window type named twice.
            return a.ToDictionary(x => x.venster, x => x.doe);
        }

        /// <summary>A new user behind the built-in trial, SendReady joined to it ("14"), the welcome seen.</summary>
        static string Begin()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            // 0 is the installer's success exit code.
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/INSTALL", map));
            Assert.True(FB.SendReadyAanbodActiveer(out string fout), fout);
            // Onboarded is set so the welcome does not open and take the first step.
            Ini.Zet("SendReady", "Onboarded", "1");
            return map;
        }

        [Fact]
        public void EenTweedeStartVanSendReadyLaatHetEersteVenster()
        {
            string map = Begin();
            using (Process eerste = Process.Start(new ProcessStartInfo(Path.Combine(Programma.Bin, "Evriza_SendReady.exe")) { UseShellExecute = false, WorkingDirectory = map }))
            {
                try
                {
                    // Gives the first instance time to show its window before the second start.
                    System.Threading.Thread.Sleep(8000);
                    Assert.False(eerste.HasExited);
                    // 111 is the exit code the second start gives while the first runs.
                    Assert.Equal(111, Programma.Start("Evriza_SendReady.exe", "", map));
                }
                finally { if (!eerste.HasExited) eerste.Kill(); }
            }
        }

        [Fact]
        public void ZonderSendReadyOpDeLicentieOfInDeProefSluitHetMetZijnMelding()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            var beantwoord = new List<string>();
            // only the message itself: the main window's title ("Evriza SendReady 3.0 build ...") may show before it
            Assert.Equal(0, Programma.StartEnBeantwoord("Evriza_SendReady.exe", "", map, "^Evriza SendReady$", beantwoord));
            Assert.Contains("Evriza SendReady", beantwoord);   // the message SR_GATE
            // Without the built-in trial, feature 8 stays off.
            Assert.False(FB.license_feature8);
        }
    
        /// <summary>A new address typed in the search field of the explorer, with Enter.</summary>
        static void Typ(Form venster, string adres)
        {
            TextBox zoek = Scherm.Veld<TextBox>(venster, "vkZoek");
            zoek.Text = adres;
            Scherm.Doe(zoek, "OnKeyDown", new KeyEventArgs(Keys.Return));
        }

        static string Regel(string email)
        {
            // A missing profile entry becomes "", so callers can split and compare it.
            return Wachtwoordveld.RegelLezen(Ini.Lees(@"Profiles\Emailadr\" + email, email) ?? "");
        }

        [Fact]
        public void AdressenMetWachtwoordToevoegenBewerkenEnVerwijderenEnZonderDeFunctieNietMeerDanTwintig()
        {
            Begin();
            string regkey = FB.IniFile(null);
            Profielopslag.Lees(regkey);
            // Twenty addresses are the most allowed without feature 8.
            Profielopslag.Bewaar(regkey, Enumerable.Range(1, 20).Select(i => "klant" + i + "@voorbeeld.nl;nolabel;;;1;;Future use;Directory;MetOfZonder"));
            var antwoorden = Antwoorden(("MessageBoxForm", Ja), ("AdresForm", f =>
            {
                TextBox naam = Scherm.Veld<TextBox>(f, "tbNaam");
                // The same answer serves adding (empty name gives "Anna") and editing (gives "Anna
                // de Vries").
                naam.Text = naam.Text == "" ? "Anna" : "Anna de Vries";
                ((Button)f.AcceptButton).PerformClick();
            }));

            List<string> vensters = Scherm.Draai("Evriza_SendReady.exe", "", antwoorden, venster =>
            {
                ListBox lijst = Scherm.Veld<ListBox>(venster, "emaillst");
                Assert.Equal(20, lijst.Items.Count);
                Typ(venster, "anna@voorbeeld.nl");
                // In the trial, feature 8 lets this 21st address in.
                Assert.Equal("anna@voorbeeld.nl", lijst.SelectedItem);
                Assert.True("Anna" == Wachtwoordportaal.Gegevens(Regel("anna@voorbeeld.nl")).Naam, Regel("anna@voorbeeld.nl"));

                TextBox wachtwoord = Scherm.Veld<TextBox>(venster, "tbpswd");
                wachtwoord.Text = "Geheim-123";
                Scherm.Doe(wachtwoord, "OnLeave", EventArgs.Empty);
                string[] velden = Regel("anna@voorbeeld.nl").Split(';');
                // Leaving the field stores the password in field 3 of the profile line and sets
                // field 5 to "0".
                Assert.Equal(new[] { "Geheim-123", "0" }, new[] { Wachtwoordveld.VeldUit(velden[2]), velden[4] });

                Scherm.Doe(Scherm.Veld<LinkLabel>(venster, "lnkBewerk"), "OnClick", EventArgs.Empty);
                Assert.Equal("Anna de Vries", Wachtwoordportaal.Gegevens(Regel("anna@voorbeeld.nl")).Naam);
                Assert.StartsWith("anna@voorbeeld.nl;nolabel;", Regel("anna@voorbeeld.nl"));

                Scherm.Doe(Scherm.Veld<Button>(venster, "button2"), "OnClick", EventArgs.Empty);
                // Deleting clears the profile entry and brings the list back to 20.
                Assert.Equal("", Regel("anna@voorbeeld.nl"));
                Assert.Equal(20, lijst.Items.Count);

                // the trial ends while the window is open: without feature 8 no 21st address
                Ini.Zet("LicProc", "Demo_start", DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd HH:mm:ss"));
                Assert.False(FB.license_feature8);
                Typ(venster, "piet@voorbeeld.nl");
                Assert.Equal(20, lijst.Items.Count);
            });

            Assert.Equal("", Regel("piet@voorbeeld.nl"));
            // The refusal's message window has a title starting with "RalviTra".
            Assert.Contains(vensters, v => v.StartsWith("RalviTra"));   // the message pfteveeladr
            Assert.DoesNotContain(vensters, v => v.Contains("Er is iets misgegaan"));
        }
    
        [Fact]
        public void EenAdresBinnenEenAnderAdresKrijgtZijnEigenWachtwoordEnDeSetsKomenTerugNaHetZoeken()
        {
            Begin();
            Ini.Zet("SendReady", "Indeling", "kaarten");
            Ini.Zet(@"Overlay_DB\Setnames", "offerte", "1");
            Ini.Zet(@"Overlay_DB\Setnames", "factuur", "2");
            string regkey = FB.IniFile(null);
            Profielopslag.Lees(regkey);
            Profielopslag.Bewaar(regkey, new[] { "Anna-123", "Na-456" }.Select(ww => ww.Split('-')[0].ToLowerInvariant() + "@voorbeeld.nl;nolabel;"
                + Wachtwoordveld.VeldIn(ww) + ";" + FB.MD5Hash(ww) + ";0;;Future use;Directory;MetOfZonder"));

            Scherm.Draai("Evriza_SendReady.exe", "", Antwoorden(("MessageBoxForm", Ja)), venster =>
            {
                Scherm.Veld<ListBox>(venster, "emaillst").SelectedItem = "na@voorbeeld.nl";
                Assert.Equal("Na-456", Scherm.Veld<TextBox>(venster, "tbpswd").Text);

                ListBox sets = Scherm.Veld<ListBox>(venster, "lblabels");
                int alle = sets.Items.Count;
                TextBox zoek = Scherm.Veld<TextBox>(venster, "zoekSet");
                zoek.Text = "off";
                // "off" leaves only offerte. Clearing the field must bring every set back.
                Assert.Equal(new[] { "offerte" }, sets.Items.Cast<string>());
                zoek.Text = "";
                Assert.Equal(alle, sets.Items.Count);
            });
        }

        [Fact]
        public void HetBerichtVanEenBriefpapiersetBewerkenEnHetLabelVanAdresEnSet()
        {
            Begin();
            Ini.Zet(@"Overlay_DB\Setnames", "offerte", "1");
            Ini.Zet(@"Overlay_DB\Setnames", "factuur", "2");
            string regkey = FB.IniFile(null);
            Profielopslag.Lees(regkey);
            Profielopslag.Bewaar(regkey, new[] { "jan@voorbeeld.nl;nolabel;;;1;;Future use;Directory;MetOfZonder" });
            var antwoorden = Antwoorden(("EditBody", f =>
            {
                Scherm.Alle(f).OfType<TextBox>().Single().Text = "Geachte #AANHEF#,\r\nHierbij de offerte.";
                Scherm.Knop(f, "Bewaren");
            }));

            Scherm.Draai("Evriza_SendReady.exe", "", antwoorden, venster =>
            {
                ListBox sets = Scherm.Veld<ListBox>(venster, "lblabels");
                // Subset, because the trial may bring sets of its own.
                Assert.Subset(new HashSet<string>(sets.Items.Cast<string>()), new HashSet<string> { "factuur", "offerte" });
                sets.SelectedItem = "offerte";
                Scherm.Veld<ListBox>(venster, "emaillst").SelectedItem = "jan@voorbeeld.nl";
                // This leads to the EditBody window, which the answer above fills and saves.
                Scherm.Doe(Scherm.Veld<Button>(venster, "button4"), "OnClick", EventArgs.Empty);

                Assert.Contains("Hierbij de offerte.", Scherm.Veld<RichTextBox>(venster, "lbtekst").Text);
                // The label has the form TO:address:set.
                Assert.Equal("TO:jan@voorbeeld.nl:offerte", Scherm.Veld<Label>(venster, "label14").Text);
                Assert.True(Scherm.Veld<Button>(venster, "button7").Enabled);   // copy the label
            });

            // The edited body is kept per set in Email_user_<set>.txt and an .rtf beside it.
            Assert.Contains("Hierbij de offerte.", File.ReadAllText(Path.Combine(Ini.Lokaal, "Email_user_offerte.txt")));
            Assert.True(File.Exists(Path.Combine(Ini.Lokaal, "Email_user_offerte.rtf")));
        }

        [Fact]
        public void VanuitHetDashboardZetDeDemoHaarDocumentEnAdresKlaar()
        {
            Begin();
            string adres = null, lagen = null;
            // The first step does nothing and lets the demo set-up finish a tick. The second reads
            // the address the demo selected.
            List<string> vensters = Scherm.Draai("Evriza_SendReady.exe", "/demostart", Antwoorden(("MessageBoxForm", Ja)),
                venster => { }, venster => adres = (string)Scherm.Veld<ListBox>(venster, "emaillst").SelectedItem, venster =>
                {
                    TreeView boom = Scherm.Veld<TreeView>(venster, "boom");
                    // Searches the whole tree. [0] throws if the demo set has no node.
                    boom.SelectedNode = boom.Nodes.Find("set/i/Demo-letterhead", true)[0];
                    lagen = Scherm.Veld<Label>(venster, "vkSetSub").Text;
                });

            Assert.Equal("support@vendor.example", adres);
            // Field 3 of the demo address's profile line.
            Assert.Equal("123123", Regel("support@vendor.example").Split(';')[2]);
            Assert.Equal("verkenner", Ini.Lees("SendReady", "Indeling"));
            string demo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SendReady-demo.docx");
            // A .docx is a zip, and the label must be in its main document part.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(demo))
            using (var lezer = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                Assert.Contains("TO:support@vendor.example:Demo-letterhead", lezer.ReadToEnd());
            Assert.Contains("// Evriza SendReady demo v3", File.ReadAllText(Path.Combine(Ini.Lokaal, "Email_user_Demo-letterhead.txt")));
            Assert.Equal("Demo-letterhead", Ini.Lees("Letterhead", "DemoSetName"));   // the set RensaRio's /demoset made is the one the label names
            Assert.Contains(vensters, v => v.StartsWith("Evriza PDF SendReady"));   // asked first
            Assert.Contains("Evriza-demo-briefpapier.pdf (First page only), Evriza-demo-vervolgpapier.pdf (Page 2 to the end), Evriza-demo-specificatie.pdf (Last page only)", lagen);   // the set's layers in their order, with their pages
        }
    
        /// <summary>The portal stand-in on a free port, the licence state its check would leave, the organisation key made here.</summary>
        static Process Portaal(string map)
        {
            // Port 0 lets the system pick a free port. The listener is stopped so Portaal.exe can
            // bind that port.
            TcpListener vrij = new TcpListener(IPAddress.Loopback, 0);
            vrij.Start();
            int poort = ((IPEndPoint)vrij.LocalEndpoint).Port;
            vrij.Stop();
            Process server = Process.Start(new ProcessStartInfo(Path.Combine(Programma.Bin, "Portaal.exe"), poort + " \"" + Path.Combine(map, "server") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // The first output line marks the server as ready.
            server.StandardOutput.ReadLine();
            Ini.Zet("LicProcCloud", "Active", "1");
            Ini.Zet("LicProcCloud", "Key", "FBR-ABCDE-FGHIJ-KLMNP");
            Ini.Zet("LicProcCloud", "WwpPortaal", "http://127.0.0.1:" + poort + "/");
            string m, ww;
            Assert.True(Wachtwoordportaal.SleutelAanmelden("", out m), m);
            Assert.True(Wachtwoordportaal.OrgAanmaken(out ww, out m), m);
            return server;
        }

        [Fact]
        public void AdresbeheerVanHetPortaalMetCsvImportEnDeReservekopieVanDeAdressen()
        {
            string map = Begin();
            Process server = Portaal(map);
            try
            {
                string m;
                // Anna exists on the portal before the window opens, so the address window starts
                // with 1 row.
                Assert.True(Wachtwoordportaal.Toevoegen("anna@voorbeeld.nl", "Anna", "Bakkerij", "organisatie", 0, out m), m);
                string csv = Path.Combine(map, "klanten.csv");
                File.WriteAllText(csv, "E-mail;Naam;Bedrijf\r\npiet@voorbeeld.nl;Piet;Garage\r\nkees@voorbeeld.nl;Kees;Bakkerij\r\ngeen adres;X;Y\r\n");
                string regkey = FB.IniFile(null);
                Profielopslag.Lees(regkey);
                Profielopslag.Bewaar(regkey, new[] { "vast@voorbeeld.nl;nolabel;" + Wachtwoordveld.VeldIn("Vast-456") + ";" + FB.MD5Hash("Vast-456") + ";0;;Future use;Directory;MetOfZonder" });
                int voor = -1, na = -1;
                string import = null;
                var antwoorden = Antwoorden(("MessageBoxForm", Ja),
                    ("AdresbeheerForm", f => f.BeginInvoke(new Action(() =>
                    {
                        ListView lijst = Scherm.Veld<ListView>(f, "lijst");
                        voor = lijst.Items.Count;
                        Scherm.Veld<Button>(f, "importeer").PerformClick();
                        na = lijst.Items.Count;
                        f.Close();
                    }))),
                    ("ImportForm", f => f.BeginInvoke(new Action(() =>
                    {
                        // Kiezen... opens the file dialog, answered below with the CSV path.
                        Scherm.Knop(f, "Kiezen...");
                        Scherm.Veld<Button>(f, "knopImport").PerformClick();
                        import = Scherm.Veld<Label>(f, "uitkomst").Text;
                        f.Close();
                    }))),
                    ("DialogForm", f =>
                    {
                        // Only visible combo boxes count, because the dialog holds hidden editable
                        // ones too.
                        Scherm.Alle(f).OfType<ComboBox>().First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = csv;
                        Scherm.Knop(f, "Open");
                    }),
                    ("ReservekopieForm", f => f.BeginInvoke(new Action(() =>
                    {
                        List<Control> alle = Scherm.Alle(f).ToList();
                        string ww = alle.OfType<TextBox>().First(t => t.ReadOnly).Text;   // the backup password shown, before the folder
                        // The confirmation field takes the last four characters of the password
                        // shown.
                        alle.OfType<TextBox>().First(t => t.MaxLength == 12).Text = ww.Substring(ww.Length - 4);
                        alle.OfType<CheckBox>().Last().Checked = true;
                        Scherm.Knop(f, "Aanzetten");
                    }))));

                Scherm.Draai("Evriza_SendReady.exe", "", antwoorden, venster =>
                {
                    Scherm.Doe(Scherm.Veld<Button>(venster, "btnAdresbeheer"), "OnClick", EventArgs.Empty);
                    // Anna from the portal, Kees and Piet from the import, Vast from the profile,
                    // in sorted order.
                    Assert.Equal(new[] { "anna@voorbeeld.nl", "kees@voorbeeld.nl", "piet@voorbeeld.nl", "vast@voorbeeld.nl" },
                        Scherm.Veld<ListBox>(venster, "emaillst").Items.Cast<string>());
                }, venster =>
                {
                    TreeView boom = Scherm.Veld<TreeView>(venster, "boom");
                    // Only the top-level "adr" node.
                    boom.SelectedNode = boom.Nodes.Find("adr", false)[0];
                    LinkLabel reserve = Scherm.Veld<LinkLabel>(venster, "vkLnkReserve");
                    // The link opens ReservekopieForm, answered above.
                    Scherm.Doe(reserve, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(reserve.Links[0]));
                });

                Assert.Equal(new[] { 1, 3 }, new[] { voor, na });
                Assert.StartsWith("Klaar: 2 nieuw, 0 bestonden al, 0 mislukt.", import);
                Assert.Equal("Piet", Wachtwoordportaal.GegevensVan("piet@voorbeeld.nl").Naam);
                string reserve = Adresreserve.Bestand(Adresreserve.Map());
                Assert.True(File.Exists(reserve));
                Assert.DoesNotContain("Vast-456", File.ReadAllText(reserve));
                // The backup holds all four addresses.
                Assert.Equal(4, Adresreserve.LaatsteAantal());
            }
            finally { server.Kill(); server.WaitForExit(); }
        }
    
        [Fact]
        public void HetConfirmOverzichtMetInstellingenEenReactieAlsPdfEnHetOverzichtAlsCsv()
        {
            string map = Begin();
            Process server = Portaal(map);
            try
            {
                // The document is registered on the portal, and the link is posted to as a
                // recipient's reply would be.
                string doc = KleinePdf.EenPagina(Path.Combine(map, "Offerte.pdf")), hash = Wachtwoordportaal.ConfirmHash(doc), m;
                string link = Wachtwoordportaal.ConfirmRegistreer("klant@voorbeeld.nl", "Offerte.pdf", hash, false, doc);
                using (WebClient ontvanger = new WebClient())
                {
                    ontvanger.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    ontvanger.UploadString(link, "reactie=akkoord&opmerking=Prima");
                }
                // Exactly the one reply is fetched.
                Assert.Equal(1, Wachtwoordportaal.ConfirmOphalen(out m));
                string pdf = Path.Combine(map, "reactie.pdf"), csv = Path.Combine(map, "Confirm.csv");
                // The first save dialog (the reply's PDF) gets pdf, the second (the overview) gets
                // csv, matching the order of the buttons pressed.
                var bestanden = new Queue<string>(new[] { pdf, csv });
                bool standaard = Wachtwoordportaal.ConfirmStandaard();
                int regels = -1;
                var antwoorden = Antwoorden(("MessageBoxForm", Ja),
                    ("DialogForm", f =>
                    {
                        Scherm.Alle(f).OfType<ComboBox>().First(c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = bestanden.Dequeue();
                        Scherm.Knop(f, "Save");
                    }),
                    ("ConfirmInstellingenForm", f =>
                    {
                        CheckBox elk = Scherm.Veld<CheckBox>(f, "chkStandaard");
                        elk.Checked = !elk.Checked;
                        f.Close();
                    }),
                    ("ConfirmForm", f => f.BeginInvoke(new Action(() =>
                    {
                        Button ververs = Scherm.Alle(f).OfType<Button>().First(b => b.Text == "Verversen");
                        // Verversen stays disabled while fetching. DoEvents keeps the loop running
                        // for up to 30 s.
                        for (DateTime tot = DateTime.Now.AddSeconds(30); !ververs.Enabled && DateTime.Now < tot; ) Application.DoEvents();   // fetched from the portal
                        ListView lijst = Scherm.Alle(f).OfType<ListView>().Single();
                        regels = lijst.Items.Count;
                        Scherm.Knop(f, "Instellingen...");
                        // The PDF is of the selected reply, so a row must be selected first.
                        lijst.Items[0].Selected = true;
                        Scherm.Knop(f, "Pdf van deze reactie opslaan...");
                        Scherm.Knop(f, "Overzicht exporteren...");
                        f.Close();
                    }))));

                Scherm.Draai("Evriza_SendReady.exe", "", antwoorden, venster =>
                {
                    // without feature 11 the button keeps to the licence: the explanation and trial, not the overview
                    Scherm.Doe(Scherm.Veld<Button>(venster, "btnConfirm"), "OnClick", EventArgs.Empty);
                    Assert.False(FB.license_feature11);
                    // Made directly because the button does not open it without feature 11. true
                    // allows a non-public constructor.
                    Form overzicht = (Form)Activator.CreateInstance(venster.GetType().Assembly.GetType("RalviTra.ConfirmForm"), true);
                    overzicht.GetType().GetField("Eigenaar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(overzicht, venster);
                    // This step waits until the overview closes. With named answers, no next step
                    // starts while it is up.
                    overzicht.ShowDialog(venster);
                });

                Assert.Equal(1, regels);
                Assert.Equal(!standaard, Wachtwoordportaal.ConfirmStandaard());
                string verslag = KleinePdf.Tekst(pdf);
                Assert.Contains("klant@voorbeeld.nl", verslag);
                Assert.Contains("Prima", verslag);
                // One CSV row: document, 1, hash, address, reply.
                Assert.Contains("Offerte.pdf;1;" + hash + ";klant@voorbeeld.nl;akkoord;", File.ReadAllText(csv));
            }
            finally { server.Kill(); server.WaitForExit(); }
        }
    }
}
