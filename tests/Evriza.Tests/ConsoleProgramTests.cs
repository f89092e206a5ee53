using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

// The programs share one HKCU (the tests' own HOME): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evriza.Tests
{
    /// <summary>The suite's "ini" and folders as the programs keep them, for setting up and reading back.</summary>
    static class Ini
    {
        /// <summary>
        /// Each section of the settings is a subkey under this key; Lees and Zet join the section
        /// name to it with a backslash.
        /// </summary>
        public const string Tak = @"Software\Evriza PDF Creator (Settings)\Evriza";
        public const string Printer = @"Software\Evriza PDF Creator (Printer)";
        public static readonly string Lokaal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");

        /// <summary>A clean HKCU and LocalAppData for the suite, as on a new user.</summary>
        public static void Schoon()
        {
            // This removes the whole Settings parent, not just Tak. With false as the second
            // argument, a key that is already missing does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evriza PDF Creator (Settings)", false);
            Registry.CurrentUser.DeleteSubKeyTree(Printer, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Evriza", false);
            if (Directory.Exists(Lokaal)) Directory.Delete(Lokaal, true);
        }

        /// <summary>
        /// Returns null when the key or the value is missing, or when the value is not a string.
        /// </summary>
        public static string Lees(string sectie, string naam)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Tak + "\\" + sectie))
                return k?.GetValue(naam) as string;
        }

        /// <summary>
        /// CreateSubKey opens the key if it exists, so this overwrites a single value and leaves
        /// the rest of the section alone.
        /// </summary>
        public static void Zet(string sectie, string naam, string waarde)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Tak + "\\" + sectie))
                k.SetValue(naam, waarde);
        }

        /// <summary>
        /// This is the format the programs store Checkdated in. The invariant culture keeps the
        /// digits the same on any machine locale, e.g. "07-03-2025".
        /// </summary>
        public static string Vandaag { get { return DateTime.Now.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture); } }
    }

    /// <summary>The console programs 002, 004, 007, 008 and 017, each started from bin/ as the run script does.</summary>
    public class ConsoleProgramTests
    {
        [Fact]
        public void PostInstallZetDeRegistertakEnDeIniOpEenNieuweGebruiker()
        {
            Ini.Schoon();
            Directory.CreateDirectory(Ini.Lokaal);
            // This is an ini left behind from before the registry. Its PDFConverter value must be
            // carried over (checked below).
            File.WriteAllText(Path.Combine(Ini.Lokaal, "fabreasy.ini"), "[Opties]\nPDFConverter=Word\n");
            // This is a stale licence section. PostInstall must remove it, so the check at the end
            // expects no key at all.
            Ini.Zet("CL_License", "Code", "oud");

            Assert.Equal(0, Programma.Start("Evriza_PostInstall.exe", "", Programma.TijdelijkeMap()));

            using (RegistryKey printer = Registry.CurrentUser.OpenSubKey(Ini.Printer))
            {
                // The program stores the bin folder without its trailing slash.
                Assert.Equal(Programma.Bin.TrimEnd('/'), printer.GetValue("InstallPath"));
                Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), printer.GetValue("VersionDate"));
            }
            Assert.Equal("001", Ini.Lees("Opties", "Country"));
            Assert.Equal("Word", Ini.Lees("Opties", "PDFConverter"));
            Assert.Equal("1", Ini.Lees("Run", "PostInstall"));
            // This is 30 days before today, written in the same dd-MM-yyyy form.
            Assert.Equal(DateTime.Now.AddDays(-30).ToString("dd-MM-yyyy"), Ini.Lees("Run", "Checkdated"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Ini.Tak + "\\CL_License"));
        }

        [Fact]
        public void NortaVioStartDeIngebouwdeProefEnWeigertEenSleutelZonderServer()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();

            Assert.Equal(0, Programma.Start("NortaVio.exe", "/INSTALL", map));
            // StartsWith, because the value may carry more than the date.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Ini.Lees("LicProc", "Demo_start"));

            // with the licence server out of reach the key is refused: exit 4, nothing active
            Assert.Equal(4, Programma.Start("NortaVio.exe", "/ACTIVATE FBR-ABCDE-FGHIJ-KLMNP", map));
            // NotEqual rather than Null, because the value may be absent or hold anything but "1".
            Assert.NotEqual("1", Ini.Lees("LicProcCloud", "Active"));

            // parking gives the seat back and leaves no licence behind; resuming without the server stays inactive
            Ini.Zet("LicProcCloud", "Key", "FBR-ABCDE-FGHIJ-KLMNP");
            Ini.Zet("LicProcCloud", "Active", "1");
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/PARK", map));
            // Parking leaves empty strings rather than deleting the values, so Lees returns "" and
            // not null.
            Assert.Equal("", Ini.Lees("LicProcCloud", "Active"));
            Assert.Equal("", Ini.Lees("LicProcCloud", "Key"));
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/RESUME", map));
            Assert.NotEqual("1", Ini.Lees("LicProcCloud", "Active"));
        }

        [Fact]
        public void RalriRelZetInstellingenEnBestandenOverNaarEenNieuweGebruiker()
        {
            Ini.Schoon();
            Ini.Zet("Opties", "Country", "031");
            Ini.Zet("Opties", "Nosample", "1");
            Directory.CreateDirectory(Ini.Lokaal);
            File.WriteAllText(Path.Combine(Ini.Lokaal, "briefpapier.pdf"), "%PDF-1.4 briefpapier");
            string map = Programma.TijdelijkeMap();
            // The path is quoted on the command line in case the temp folder contains spaces.
            string exp = Path.Combine(map, "overzet.exp");

            Assert.Equal(0, Programma.Start("RalriRel.exe", "Export \"" + exp + "\"", map));
            // Directory entries (names ending in "/") are dropped, so exactly these two files may
            // be in the archive, in sorted order.
            using (ZipArchive zip = ZipFile.OpenRead(exp))
                Assert.Equal(new[] { "files/briefpapier.pdf", "settings.reg" }, zip.Entries.Select(e => e.FullName).Where(n => !n.EndsWith("/")).OrderBy(n => n));

            // The registry and LocalAppData are wiped between export and import, so everything
            // read back must come from the archive.
            Ini.Schoon();
            var dialogen = new List<string>();
            // after the import the check round (PelroRen) runs
            Assert.Equal(0, Programma.StartEnBeantwoord("RalriRel.exe", "Import \"" + exp + "\"", map, "PelroRen", dialogen));

            Assert.Equal("031", Ini.Lees("Opties", "Country"));
            Assert.Equal("1", Ini.Lees("Opties", "Nosample"));
            Assert.Equal("%PDF-1.4 briefpapier", File.ReadAllText(Path.Combine(Ini.Lokaal, "briefpapier.pdf")));
            // The import writes exactly one backup of the existing settings before it overwrites
            // them.
            Assert.Single(Directory.GetFiles(Path.Combine(Ini.Lokaal, "Reservekopie"), "voor-import-*.exp"));
            string[] uitkomst = File.ReadAllLines(Path.Combine(Ini.Lokaal, "Temp", "impexp-uitkomst.txt"));
            Assert.Contains("status=ok", uitkomst);
            Assert.Contains("licentie=geen", uitkomst);
        }

        [Fact]
        public void RalriRelNeemtDeHandtekeningenVanDeEditorMee()
        {
            Ini.Schoon();
            string png = Path.Combine(Ini.Lokaal, "Handtekeningen", "Jan.png");
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            File.WriteAllText(png, "handtekening van Jan");
            // The full file path is the value name and the data is empty, so the import must
            // restore the name itself.
            Ini.Zet("Sign_DB\\Sign_Files", png, "");   // as the editor's SignatureLibrary keeps it
            string map = Programma.TijdelijkeMap();
            string exp = Path.Combine(map, "overzet.exp");

            Assert.Equal(0, Programma.Start("RalriRel.exe", "Export \"" + exp + "\"", map));
            Ini.Schoon();
            Assert.Equal(0, Programma.StartEnBeantwoord("RalriRel.exe", "Import \"" + exp + "\"", map, "PelroRen", new List<string>()));

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Ini.Tak + "\\Sign_DB\\Sign_Files"))
                Assert.Equal(png, Assert.Single(k.GetValueNames()));   // back in Handtekeningen, where the editor lists them
            Assert.Equal("handtekening van Jan", File.ReadAllText(png));
        }

        [Fact]
        public void RalriRelWeigertEenSetbestandEnEenOntbrekendBestand()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            string set = Path.Combine(map, "brief.fabset");
            // An empty file is enough here; the .fabset name alone decides the outcome.
            File.WriteAllText(set, "");
            string uitkomst = Path.Combine(Ini.Lokaal, "Temp", "impexp-uitkomst.txt");

            Assert.Equal(0, Programma.Start("RalriRel.exe", "Import \"" + set + "\"", map));
            // The exit code stays 0 even when refused; the outcome file is the only signal, and
            // "status=setbestand" must be its only line.
            Assert.Equal(new[] { "status=setbestand" }, File.ReadAllLines(uitkomst));

            Assert.Equal(0, Programma.Start("RalriRel.exe", "Import \"" + Path.Combine(map, "weg.exp") + "\"", map));
            Assert.Equal("status=fout", File.ReadAllLines(uitkomst)[0]);
            // A missing source file ends the import before any backup folder is created.
            Assert.False(Directory.Exists(Path.Combine(Ini.Lokaal, "Reservekopie")));
        }

        [Fact]
        public void RalriRelExporteertVoorSupportNaarEenKaleNaamZonderSleutelbestand()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            string sleutel = Path.Combine(map, "ondertekening.pfx");
            File.WriteAllText(sleutel, "sleutel");
            // PVKFile points at a .pfx. The /support export must leave that key file out.
            Ini.Zet("Signing", "PVKFile", sleutel);

            // A bare file name is resolved against the working folder, which is why the archive is
            // then opened inside map.
            Assert.Equal(0, Programma.Start("RalriRel.exe", "Export support.exp /support", map));
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(map, "support.exp")))
                Assert.DoesNotContain(zip.Entries, e => e.FullName.EndsWith(".pfx"));
        }

        [Fact]
        public void TorsaTorSchrijftHetOndertekenrapportVanDeProgrammamap()
        {
            Ini.Schoon();

            Assert.Equal(0, Programma.Start("TorsaTor.exe", "", Programma.TijdelijkeMap()));

            string rapport = File.ReadAllText(Path.Combine(Ini.Lokaal, "SignReport.log"));
            // The report's total must equal the .exe and .dll files actually in bin. The label
            // padding must match character for character.
            int bestanden = Directory.GetFiles(Programma.Bin).Count(f => f.EndsWith(".exe") || f.EndsWith(".dll"));
            Assert.Contains("Bestand: ObneVio.dll", rapport);
            Assert.Contains("Totaal bestanden      : " + bestanden, rapport);
            // nothing here is signed with the Evriza certificate
            Assert.Contains("Geldig gesigned       : 0", rapport);
        }

        [Fact]
        public void PelroRenDagelijkseRonde()
        {
            Ini.Schoon();
            var dialogen = new List<string>();

            Assert.Equal(0, Programma.StartEnBeantwoord("PelroRen.exe", "DAILY", Programma.TijdelijkeMap(), "PelroRen", dialogen));

            // the suite is whole in bin/: the round names nothing as missing
            Assert.Empty(dialogen);
            Assert.True(File.Exists(Path.Combine(Ini.Lokaal, "Temp", "serverfiles.txt")));
            // On a fresh user the daily round sets the converter to "None".
            Assert.Equal("None", Ini.Lees("Opties", "PDFConverter"));
            Assert.Equal(Ini.Vandaag, Ini.Lees("Run", "Checkdated"));
            Assert.Equal(Environment.UserName, Ini.Lees("Account", "UserName"));
        }

        [Theory]
        [InlineData("REFRESH")]
        [InlineData("DROPFILES")]
        [InlineData("CHECKUPDATES")]
        public void PelroRenRondeZonderDagelijkseControle(string ronde)
        {
            Ini.Schoon();
            // With Checkdated already today, the daily check is skipped.
            Ini.Zet("Run", "Checkdated", Ini.Vandaag);
            var dialogen = new List<string>();

            Assert.Equal(0, Programma.StartEnBeantwoord("PelroRen.exe", ronde, Programma.TijdelijkeMap(), "PelroRen", dialogen));

            Assert.Empty(dialogen);
            // Null shows that the daily part did not run: DAILY would have set "None".
            Assert.Null(Ini.Lees("Opties", "PDFConverter"));
            Assert.Equal(Environment.UserName, Ini.Lees("Account", "UserName"));
            Assert.Equal("1", Ini.Lees("Version", "Version_Check"));
        }

        [Fact]
        public void PelroRenCloudresetWistDeCloudlicentie()
        {
            Ini.Schoon();
            Ini.Zet("LicProcCloud", "Key", "FBR-ABCDE-FGHIJ-KLMNP");
            Ini.Zet("LicProcCloud", "Active", "1");
            var dialogen = new List<string>();

            Assert.Equal(0, Programma.StartEnBeantwoord("PelroRen.exe", "CLOUDRESET", Programma.TijdelijkeMap(), "PelroRen", dialogen));

            // Exactly one dialog is answered, and its title is PelroRen.
            Assert.Equal(new[] { "PelroRen" }, dialogen);
            Assert.Equal("", Ini.Lees("LicProcCloud", "Active"));
            Assert.Equal("", Ini.Lees("LicProcCloud", "Key"));
            // The reset does not write Checkdated.
            Assert.Null(Ini.Lees("Run", "Checkdated"));
        }
    }
}
