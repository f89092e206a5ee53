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
    }
}
