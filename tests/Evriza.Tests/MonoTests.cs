using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>The jobs that failed under Mono (paths joined the Windows way, the order and case of registry names, the file
    /// manager, the dashboard's size), each through the program as it runs them.</summary>
    public class MonoTests
    {
        [Fact]
        public void DeDagelijkseRondeRuimtOudePdfsInDeTempmapOp()
        {
            Ini.Schoon();
            string temp = Path.Combine(Ini.Lokaal, "Temp");
            Directory.CreateDirectory(temp);
            string oud = Path.Combine(temp, "oud.pdf"), nieuw = Path.Combine(temp, "nieuw.pdf");
            File.WriteAllText(oud, "%PDF-1.4");
            File.WriteAllText(nieuw, "%PDF-1.4");
            // oud gets a time three days back, while nieuw keeps the current time and must survive
            // the round.
            File.SetLastWriteTime(oud, DateTime.Now.AddDays(-3));   // Mono reads the creation time from there

            Assert.Equal(0, Programma.StartEnBeantwoord("PelroRen.exe", "DAILY", Programma.TijdelijkeMap(), "PelroRen", new List<string>()));

            Assert.False(File.Exists(oud));
            Assert.True(File.Exists(nieuw));
        }

        [Fact]
        public void PostInstallZetDePstillInstellingenInDeMapVanEvriza()
        {
            Ini.Schoon();
            Assert.Equal(0, Programma.Start("Evriza_PostInstall.exe", "", Programma.TijdelijkeMap()));

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\pstill"))
                Assert.Equal(Path.Combine(Ini.Lokaal, "pstill", "pstillsettings.txt"), k.GetValue("AtOptions"));
            Assert.True(File.Exists(Path.Combine(Ini.Lokaal, "pstill", "pstillsettings.txt")));
        }

        [Fact]
        public void NaDeImportNoemenDePadenDeMappenVanDeOntvanger()
        {
            // The source paths have the trailing slash the other way round from the target paths,
            // so the rewrite must not depend on it.
            var inhoud = new Instellingenbestand.Inhoud { BronLokaal = "/home/ander/.local/share/", BronProfiel = "/home/ander" };
            Func<string, string> naar = Instellingenbestand.NaamNaarOntvanger(inhoud, "/home/ik/.local/share", "/home/ik/");

            Assert.Equal("/home/ik/.local/share/Evriza/brief.pdf", naar("/home/ander/.local/share/Evriza/brief.pdf"));
            Assert.Equal("/home/ik/Documenten/a.pdf", naar("/home/ander/Documenten/a.pdf"));
            // "/home/anderen" only shares a string prefix with "/home/ander", so it is left as it
            // is; the match has to end at a separator.
            Assert.Equal("/home/anderen/a.pdf", naar("/home/anderen/a.pdf"));
        }

        [Fact]
        public void EenHandtekeningsetHoudtDeSchrijfwijzeVanZijnNaam()
        {
            Ini.Schoon();
            // Nieuw returns true for a name that does not exist yet.
            Assert.True(Handtekeningsets.Nieuw("Kantoor Noord"));

            Assert.Equal(new[] { "Kantoor Noord" }, Handtekeningsets.Namen());
            // The lookup ignores case but returns the name as it was written.
            Assert.Equal("Kantoor Noord", Handtekeningsets.Lees("kantoor noord").Naam);
        }

        /// <summary>The sets and their layers as FB.Get_OvlDB lists them: "1;nr;set;..." and "2;set;layer".</summary>
        static string[] Regels(string soort) { return FB.Get_OvlDB().Where(r => r.StartsWith(soort + ";")).ToArray(); }

        [Fact]
        public void SetsKomenOpHunNummerEnLagenInDeVolgordeVanHetSchrijven()
        {
            Ini.Schoon();
            string[] lagen = { "Briefpapier", "Vervolgpapier", "Specificatie", "Bijlage", "Achterkant", "Laatste" };
            // The sets are written out of number order: 003, 001, 002.
            var db = new List<string> { "1;003;Zuid;1;Output;0;;0;1", "1;001;Noord;1;Output;0;;0;1", "1;002;Oost;1;Output;0;;0;1" };
            db.AddRange(lagen.Select(l => "2;Noord;" + l));
            FB.Put_OVLDB(db);

            // They are read back by number: Noord 001, Oost 002, Zuid 003.
            Assert.Equal(new[] { "Noord", "Oost", "Zuid" }, Regels("1").Select(r => r.Split(';')[2]));
            // The layers come back in write order, not alphabetical order, in which Achterkant
            // would come first.
            Assert.Equal(lagen, Regels("2").Select(r => r.Split(';')[2]));
        }

        [Fact]
        public void DeDemosetHoudtZijnLagenOpVolgorde()
        {
            string map = Programma.MetProef();
            Ini.Zet("Run", "PostInstall", "1");
            Assert.Equal(0, Programma.Start("RensaRio.exe", "/demoset", map));

            string set = Ini.Lees("Letterhead", "DemoSetName");
            string[] lagen = Regels("2").Where(r => r.Split(';')[1] == set).Select(r => r.Split(';')[2]).ToArray();
            // letterhead (first page), follow-on paper (the rest), the specification (the last page)
            Assert.Equal(new[] { "2", "3", "8" }, lagen.Select(l => Ini.Lees("Overlay_DB\\Ovl_Def\\" + l, "Opt2")));
        }

        [Fact]
        public void HetKlassiekeBeheerHoudtDeNummersVanDeSets()
        {
            RensaRioTests.Begin();
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);
            string[] sets = { "Noord", "Oost", "Zuid", "West", "Midden", "Buiten" };
            for (int i = 0; i < sets.Length; i++)
            {
                // The numbers are three digits, 001 to 006, so a renumbering would show in the
                // comparison below.
                Ini.Zet("Overlay_DB\\Setnames", sets[i], (i + 1).ToString("D3"));
                Ini.Zet("Overlay_DB\\Set_Def", sets[i], "1");
                Ini.Zet("Overlay_DB\\Set_Opt\\" + sets[i], "FrontBack", "1");
            }

            // Empty actions open and close the window without touching anything. Only loading and
            // closing may change Setnames.
            Scherm.Draai("RensaRio.exe", "/klassiek", venster => { }, venster => { });

            Assert.Equal(sets.Select((s, i) => (i + 1).ToString("D3")), sets.Select(s => Ini.Lees("Overlay_DB\\Setnames", s)));
        }

        [Fact]
        public void OpenMapStartDeVerkennerVanDeSuite()
        {
            string map = Programma.MetProef();
            string pdf = KleinePdf.Paginas(Path.Combine(map, "samen.pdf"), "S1");

            Scherm.Draai("PelriBex.exe", "", venster =>
            {
                // The button uses label4's text as the PDF path, so the folder shown must be map.
                Scherm.Veld<Label>(venster, "label4").Text = pdf;
                Scherm.Doe(Scherm.Veld<Button>(venster, "openmap"), "OnClick", EventArgs.Empty);
                // This waits at most 100 × 100 ms = 10 s for the log, because the click starts its
                // process asynchronously.
                for (int i = 0; i < 100 && !File.Exists(Path.Combine(Ini.Lokaal, "standin.log")); i++) System.Threading.Thread.Sleep(100);
            });

            Assert.Contains("explorer.exe " + map, File.ReadAllLines(Path.Combine(Ini.Lokaal, "standin.log")));
        }

        [Fact]
        public void HetDashboardHoudtZijnVoetBinnenBeeldOokMetEenBewaardeMaat()
        {
            Programma.MetProef();
            // This is a saved size of 400×200, small enough to push the footer down.
            Ini.Zet("DashBoard", "F1Left", "10");
            Ini.Zet("DashBoard", "F1Top", "10");
            Ini.Zet("DashBoard", "F1Width", "400");
            Ini.Zet("DashBoard", "F1Height", "200");

            Scherm.Draai("BradeTo.exe", "", venster =>
            {
                CheckBox sluiten = Scherm.Veld<CheckBox>(venster, "_chkSluiten");
                // Either the form can scroll, or the checkbox must end inside the client area. The
                // message shows both numbers.
                Assert.True(venster.AutoScroll || sluiten.Bottom <= venster.ClientSize.Height, sluiten.Bottom + " > " + venster.ClientSize.Height);
            });
        }
    }
}
