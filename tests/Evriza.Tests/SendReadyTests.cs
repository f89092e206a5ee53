using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>010 Evriza_SendReady.exe (secure mail), run through its Main and driven in its window.</summary>
    public class SendReadyTests
    {
        static readonly Action<Form> Ja = f => Scherm.Knop(f, "Yes", "OK");

        static Dictionary<string, Action<Form>> Antwoorden(params (string venster, Action<Form> doe)[] a)
        {
            return a.ToDictionary(x => x.venster, x => x.doe);
        }

        /// <summary>A new user behind the built-in trial, SendReady joined to it ("14"), the welcome seen.</summary>
        static string Begin()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/INSTALL", map));
            Assert.True(FB.SendReadyAanbodActiveer(out string fout), fout);
            Ini.Zet("SendReady", "Onboarded", "1");
            return map;
        }

        [Fact]
        public void ZonderSendReadySluitHetMetZijnMeldingEnAchterDeProefGaatHetOpen()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            var beantwoord = new List<string>();
            Assert.Equal(0, Programma.StartEnBeantwoord("Evriza_SendReady.exe", "", map, "Evriza SendReady", beantwoord));
            Assert.Contains("Evriza SendReady", beantwoord);   // the message SR_GATE
            Assert.False(FB.license_feature8);

            // the built-in trial: SendReady asks to join it ("14") and opens
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/INSTALL", map));
            Ini.Zet("SendReady", "Onboarded", "1");
            string titel = null;
            List<string> vensters = Scherm.Draai("Evriza_SendReady.exe", "", Antwoorden(("MessageBoxForm", Ja)), venster => titel = venster.Text);
            Assert.StartsWith("Evriza SendReady", titel);
            Assert.True(FB.license_feature8);
            Assert.Equal("", FB.SendReadyAanbod());
            Assert.Contains(vensters, v => v.StartsWith("Evriza SendReady"));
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
            return Wachtwoordveld.RegelLezen(Ini.Lees(@"Profiles\Emailadr\" + email, email) ?? "");
        }

        [Fact]
        public void AdressenMetWachtwoordToevoegenBewerkenEnVerwijderenEnZonderDeFunctieNietMeerDanTwintig()
        {
            Begin();
            string regkey = FB.IniFile(null);
            Profielopslag.Lees(regkey);
            Profielopslag.Bewaar(regkey, Enumerable.Range(1, 20).Select(i => "klant" + i + "@voorbeeld.nl;nolabel;;;1;;Future use;Directory;MetOfZonder"));
            var antwoorden = Antwoorden(("MessageBoxForm", Ja), ("AdresForm", f =>
            {
                TextBox naam = Scherm.Veld<TextBox>(f, "tbNaam");
                naam.Text = naam.Text == "" ? "Anna" : "Anna de Vries";
                ((Button)f.AcceptButton).PerformClick();
            }));

            List<string> vensters = Scherm.Draai("Evriza_SendReady.exe", "", antwoorden, venster =>
            {
                ListBox lijst = Scherm.Veld<ListBox>(venster, "emaillst");
                Assert.Equal(20, lijst.Items.Count);
                Typ(venster, "anna@voorbeeld.nl");
                Assert.Equal("anna@voorbeeld.nl", lijst.SelectedItem);
                Assert.True("Anna" == Wachtwoordportaal.Gegevens(Regel("anna@voorbeeld.nl")).Naam, Regel("anna@voorbeeld.nl"));

                TextBox wachtwoord = Scherm.Veld<TextBox>(venster, "tbpswd");
                wachtwoord.Text = "Geheim-123";
                Scherm.Doe(wachtwoord, "OnLeave", EventArgs.Empty);
                string[] velden = Regel("anna@voorbeeld.nl").Split(';');
                Assert.Equal(new[] { "Geheim-123", "0" }, new[] { Wachtwoordveld.VeldUit(velden[2]), velden[4] });

                Scherm.Doe(Scherm.Veld<LinkLabel>(venster, "lnkBewerk"), "OnClick", EventArgs.Empty);
                Assert.Equal("Anna de Vries", Wachtwoordportaal.Gegevens(Regel("anna@voorbeeld.nl")).Naam);
                Assert.StartsWith("anna@voorbeeld.nl;nolabel;", Regel("anna@voorbeeld.nl"));

                Scherm.Doe(Scherm.Veld<Button>(venster, "button2"), "OnClick", EventArgs.Empty);
                Assert.Equal("", Regel("anna@voorbeeld.nl"));
                Assert.Equal(20, lijst.Items.Count);

                // the trial ends while the window is open: without feature 8 no 21st address
                Ini.Zet("LicProc", "Demo_start", DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd HH:mm:ss"));
                Assert.False(FB.license_feature8);
                Typ(venster, "piet@voorbeeld.nl");
                Assert.Equal(20, lijst.Items.Count);
            });

            Assert.Equal("", Regel("piet@voorbeeld.nl"));
            Assert.Contains(vensters, v => v.StartsWith("RalviTra"));   // the message pfteveeladr
            Assert.DoesNotContain(vensters, v => v.Contains("Er is iets misgegaan"));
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
                Assert.Subset(new HashSet<string>(sets.Items.Cast<string>()), new HashSet<string> { "factuur", "offerte" });
                sets.SelectedItem = "offerte";
                Scherm.Veld<ListBox>(venster, "emaillst").SelectedItem = "jan@voorbeeld.nl";
                Scherm.Doe(Scherm.Veld<Button>(venster, "button4"), "OnClick", EventArgs.Empty);

                Assert.Contains("Hierbij de offerte.", Scherm.Veld<RichTextBox>(venster, "lbtekst").Text);
                Assert.Equal("TO:jan@voorbeeld.nl:offerte", Scherm.Veld<Label>(venster, "label14").Text);
                Assert.True(Scherm.Veld<Button>(venster, "button7").Enabled);   // copy the label
            });

            Assert.Contains("Hierbij de offerte.", File.ReadAllText(Path.Combine(Ini.Lokaal, "Email_user_offerte.txt")));
            Assert.True(File.Exists(Path.Combine(Ini.Lokaal, "Email_user_offerte.rtf")));
            Assert.Equal("offerte", Ini.Lees("Profiler", "LastLabel"));
        }

        [Fact]
        public void VanuitHetDashboardZetDeDemoHaarDocumentEnAdresKlaar()
        {
            Begin();
            string adres = null;
            List<string> vensters = Scherm.Draai("Evriza_SendReady.exe", "/demostart", Antwoorden(("MessageBoxForm", Ja)),
                venster => { }, venster => adres = (string)Scherm.Veld<ListBox>(venster, "emaillst").SelectedItem);

            Assert.Equal("support@vendor.example", adres);
            Assert.Equal("123123", Regel("support@vendor.example").Split(';')[2]);
            Assert.Equal("verkenner", Ini.Lees("SendReady", "Indeling"));
            string demo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SendReady-demo.docx");
            using (var zip = System.IO.Compression.ZipFile.OpenRead(demo))
            using (var lezer = new StreamReader(zip.GetEntry("word/document.xml").Open()))
                Assert.Contains("TO:support@vendor.example:Demo-letterhead", lezer.ReadToEnd());
            Assert.Contains("// Evriza SendReady demo v3", File.ReadAllText(Path.Combine(Ini.Lokaal, "Email_user_Demo-letterhead.txt")));
            Assert.Contains(vensters, v => v.StartsWith("Evriza PDF SendReady"));   // asked first
        }
    }
}
