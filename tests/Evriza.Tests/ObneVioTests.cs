using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>The rules of ObneVio's FB (the ini, the texts) and the licence gates the programs rest on.</summary>
    public class ObneVioTests
    {
        [Fact]
        public void EenMetDeHandAangepasteLicentiewaardeTeltNiet()
        {
            // Every test that touches the ini starts from an empty one, so values left by another
            // test decide nothing.
            Ini.Schoon();
            // Winivar_hash stores the value together with a hash under "Licensevaliduntil";
            // Linivar_hash only returns the value while the two still match.
            FB.Winivar_hash("LicProc", "license_valid_until", "31-12-2030", "Licensevaliduntil");
            Assert.Equal("31-12-2030", FB.Linivar_hash("LicProc", "license_valid_until", "", "Licensevaliduntil"));

            // Ini.Zet writes the bare value and leaves the hash as it was, just as an edit by hand
            // would.
            Ini.Zet("LicProc", "license_valid_until", "31-12-2099");

            // Value and hash no longer match, so the default "" comes back instead of
            // "31-12-2099".
            Assert.Equal("", FB.Linivar_hash("LicProc", "license_valid_until", "", "Licensevaliduntil"));
            // With no readable expiry date DagenOver reports int.MaxValue, not zero.
            Assert.Equal(int.MaxValue, Vervaldatum.DagenOver());
        }

        [Fact]
        public void WachtwoordenZijnAlleenHierTeLezen()
        {
            Ini.Schoon();
            string opgeslagen = FB.pswd_ToCrypt("geheim;1");

            // The stored form must differ from the plain text, and the ";" in it must survive the
            // round trip.
            Assert.NotEqual("geheim;1", opgeslagen);
            Assert.Equal("geheim;1", FB.pswd_FromCrypt(opgeslagen));
            // from another user or pc: not readable, so Instellingenbestand asks for it again
            Assert.Equal("", FB.pswd_FromCrypt("AAECAwQFBgcICQ=="));
            Assert.Equal("", FB.pswd_FromCrypt(""));
        }

        [Fact]
        public void DeBriefpapierdatabaseKomtTerugZoalsZeIsGeschreven()
        {
            Ini.Schoon();
            // Fields that may hold ";" go through SetVeldIn, so "uit;1" stays one field of the
            // semicolon-separated line.
            var db = new List<string>
            {
                "1;001;Brief;1;" + FB.SetVeldIn("uit;1") + ";0;" + FB.SetVeldIn("ww") + ";1;0",
                "2;Brief;Logo",
                "3;Brief;Logo;0;1;1-2;/map/logo;1.pdf",
                "5;/map/logo;1.pdf",
                "6;Voorblad;0;/map/voor.pdf",
                "7;Brief;Voorblad",
            };

            FB.Put_OVLDB(db);

            Assert.Equal(db, FB.Get_OvlDB());
            Assert.Equal(new[] { "Brief" }, FB.Get_SetNames());
            Assert.Equal(new[] { "Voorblad;0;/map/voor.pdf" }, FB.Get_Add_pages());
            // The set's options land in the ini under Overlay_DB\Set_Opt\<set name>, with
            // SetVeldIn undone.
            Assert.Equal("uit;1", FB.linivar(@"Overlay_DB\Set_Opt\Brief", "FileSuffix", ""));
            Assert.Equal("ww", FB.pswd_FromCrypt(FB.linivar(@"Overlay_DB\Set_Opt\Brief", "PDFPassword", "")));
        }

        [Fact]
        public void TekstenKomenUitDeTaaltabelMetEngelsAlsTerugval()
        {
            // no Dutch texts are shipped: Dutch gives English
            Assert.Equal(1, FB.trinit("031"));
            Assert.Equal("Licence", FB.trkw("tablicentie"));
            // A missing key gives "*" from trkw, while Teksten.T returns the fallback passed to
            // it.
            Assert.Equal("*", FB.trkw("geen-sleutel"));
            Assert.Equal("{0} in use", FB.trkw("CL_INGEBRUIK"));
            Assert.Equal("Version", Teksten.T("lacurvers", "Versie"));
            Assert.Equal("Versie", Teksten.T("geen-sleutel", "Versie"));
            Assert.Contains("001:DNDDEFAULT:Default", FB.alldata);
        }

        [Fact]
        public void ZonderLicentieEnZonderProefWordtNietVerwerkt()
        {
            Ini.Schoon();

            Assert.False(FB.Processing_Allowed("FULL"));
            // A refusal writes a Stop_time.
            Assert.NotEqual("", FB.linivar("LicProc", "Stop_time", ""));
            Assert.Equal("0", FB.license_type);
            Assert.False(FB.license_feature8);
            Assert.Equal("", FB.SendReadyAanbod());

            // a licence switched on by hand: the check finds no key the server (out of reach) ever confirmed
            Ini.Zet("LicProcCloud", "Active", "1");
            Ini.Zet("LicProcCloud", "Key", "FBR-ABCDE-FGHIJ-KLMNP");
            Assert.False(FB.Processing_Allowed("FULL"));
            Assert.False(FB.license_feature7);
        }

        [Fact]
        public void DeIngebouwdeProefGeeftDertigDagenEenmaal()
        {
            Ini.Schoon();

            EvrizaDemo.StartIngebouwdeDemo();

            Assert.Equal(30, EvrizaDemo.DaysLeft());
            Assert.True(FB.Processing_Allowed("FULL"));
            // Starting the trial leaves no hashed Stop_time behind.
            Assert.Equal("", FB.Linivar_hash("LicProc", "Stop_time", "", "Stoptime"));
            Assert.True(FB.license_feature7);
            Assert.False(FB.license_feature11);
            // SendReady can join the trial, once
            Assert.False(FB.license_feature8);
            // The offer is there only while the trial runs and SendReady is still off; once
            // activated it is "".
            Assert.Equal("14", FB.SendReadyAanbod());
            Assert.True(FB.SendReadyAanbodActiveer(out string fout));
            Assert.True(FB.license_feature8);
            Assert.Equal("", FB.SendReadyAanbod());

            // a start date moved by hand ends the trial; starting again does not make a new one
            Ini.Zet("LicProc", "Demo_start", System.DateTime.Now.AddDays(20).ToString("yyyy-MM-dd HH:mm:ss"));
            EvrizaDemo.StartIngebouwdeDemo();
            Assert.Equal(0, EvrizaDemo.DaysLeft());
            // Once the trial has ended, processing is refused even for a null argument, and
            // SendReady goes with the trial.
            Assert.False(FB.Processing_Allowed(null));
            Assert.False(FB.license_feature8);
        }

        [Fact]
        public void VersiesWordenDeelVoorDeelVergeleken()
        {
            // This pins the version at 3.0.104; a version change has to change this line too.
            Assert.Equal(0, FB.VergelijkVersies("3.0.104", FB.Evriza_versie.Value.ToString()));
            Assert.True(FB.VergelijkVersies("3.0.110", "3.0.104") > 0);
            // Parts compare as numbers, so 9 < 104, where a string comparison would put "9" after
            // "104".
            Assert.True(FB.VergelijkVersies("3.0.9", "3.0.104") < 0);
        }

        [Fact]
        public void EenOudExportbestandGeeftZijnPadenEnAanhalingstekensTerug()
        {
            // Backslashes are doubled twice, once for C# and once for the .reg format, so the file
            // holds C:\\Users and the parsed value is C:\Users.
            string reg = "Windows Registry Editor Version 5.00\r\n\r\n"
                + "[HKEY_CURRENT_USER\\Software\\Evriza PDF Creator (Settings)\\Evriza\\Opties]\r\n"
                + "\"DocMap\"=\"C:\\\\Users\\\\jan\\\\Documenten\"\r\n"
                + "\"Titel\"=\"Zeg \\\"ja\\\"\"\r\n";

            Instellingenbestand.Inhoud inhoud = Instellingenbestand.Parse(reg, "Evriza");

            Assert.True(inhoud.OudFormaat);
            Assert.Equal(new[] { "DocMap=C:\\Users\\jan\\Documenten", "Titel=Zeg \"ja\"" },
                inhoud.Sleutels.Single().Waarden.Select(w => w.Naam + "=" + w.Data));
        }

        [Fact]
        public void DeVoetregelKrijgtRuimteAlVoordatHetVensterTeZienIs()
        {
            using (SuiteForm venster = new SuiteForm())
            {
                // The window is never shown. A hidden footer link takes no room, so the height is
                // the same 214 as without it.
                venster.VoegVoetlinkToe("Setup", null).Visible = false;
                venster.SluitAf(200, 400);
                Assert.Equal(214, venster.ClientSize.Height);

                venster.VoegVoetlinkToe("Help", null);
                venster.SluitAf(200, 400);
                Assert.True(venster.ClientSize.Height > 214);
            }
        }
    }
}
