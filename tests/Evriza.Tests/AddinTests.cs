using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PeldaVex;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>001 RenveVex.dll, the Office add-in, in the host that examples/Officehost plays with the stand-in Word and Excel.</summary>
    public class AddinTests
    {
        /// <summary>An installation as the add-in finds it through InstallPath: bin/ linked file by file, with the Evriza.exe
        /// stand-in under the names of the programs the ribbon starts, whether they are built or not.</summary>
        static string Installatie(string map)
        {
            string installatie = Path.Combine(map, "installatie");
            Directory.CreateDirectory(installatie);
            string uit;
            Assert.True(KleinePdf.Gereedschap("cp", "-rs \"" + Path.Combine(Programma.Bin, ".") + "\" \"" + installatie + "\"", out uit) == 0, uit);
            foreach (string programma in new[] { "RensaRio.exe", "BeldeTix.exe", "Evriza_SendReady.exe", "BradeTo.exe" })
            {
                File.Delete(Path.Combine(installatie, programma));
                File.Copy(Path.Combine(Programma.Bin, "Evriza.exe"), Path.Combine(installatie, programma));
            }
            return installatie;
        }

        [Fact]
        public void ElkeKnopBereiktEvrizaMetDeGedruktePdfOfStartZijnProgramma()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            Assert.Equal(0, Programma.Start("NortaVio.exe", "/INSTALL", map));
            Assert.Equal(0, Programma.Start("Evriza_PostInstall.exe", "", map));
            Registry.SetValue(@"HKEY_CURRENT_USER\" + Ini.Printer, "InstallPath", Installatie(map));
            string uitvoer = (string)Registry.GetValue(@"HKEY_CURRENT_USER\" + Ini.Printer, "OutputFile", null);
            string brief = Path.Combine(map, "brief.txt");
            File.WriteAllText(brief, "Brief uit Word\nTweede regel (met haakjes)\n");

            // folder and magic wand ask where the PDF goes: each answer a file of its own
            var bewaard = new List<string>();
            Assembly host = Assembly.LoadFrom(Path.Combine(Programma.Bin, "Officehost.exe"));
            OndertekeningTests.Bedien(() => host.EntryPoint.Invoke(null, new object[] { new[] { brief } }), venster =>
            {
                Assert.Equal("Save As", venster.Text);
                bewaard.Add(Path.Combine(map, "bewaard" + bewaard.Count + ".pdf"));
                OndertekeningTests.Alle(venster).OfType<ComboBox>().Single(c => c.Text == "brief.pdf").Text = bewaard.Last();
                venster.BeginInvoke((Action)OndertekeningTests.Alle(venster).OfType<Button>().Single(k => k.Text == "Save").PerformClick);
            });

            string pdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "temp", "brief.pdf");
            string[] pdfKnoppen = new[] { "e", "f", "p", "m" }.Select(m => "Evriza.exe " + pdf + " /" + m + " /o /a+ /SignSetid=all-signatures-enabled").ToArray();
            string[] log = File.ReadAllLines(Path.Combine(Ini.Lokaal, "standin.log"));
            Assert.Equal(pdfKnoppen.Concat(new[] { "Evriza.exe /s", "Evriza.exe /faq-ribbon", "Evriza.exe /buy" }).Concat(pdfKnoppen),
                log.Where(r => r.StartsWith("Evriza.exe ")));
            Assert.Equal(new[] { "BeldeTix.exe ", "BradeTo.exe ", "Evriza_SendReady.exe ", "RensaRio.exe " }, log.Where(r => !r.StartsWith("Evriza.exe ")).OrderBy(r => r));

            // Evriza took each print as a PDF; the copies saved show the document; the printer settings are back, the print is gone
            Assert.Equal(pdf, Ini.Lees("Run", "LastCreatedFile"));
            Assert.Equal(4, bewaard.Count);
            foreach (string kopie in bewaard) Assert.Contains("Tweede regel (met haakjes)", KleinePdf.Tekst(kopie));
            Assert.Equal(uitvoer, Registry.GetValue(@"HKEY_CURRENT_USER\" + Ini.Printer, "OutputFile", null));
            Assert.False(File.Exists(pdf));
        }

        [Fact]
        public void SetsMetHetzelfdeVolgnummerStaanAllebeiInDeKeuze()
        {
            Ini.Schoon();
            Ini.Zet("Overlay_DB\\Setnames", "Kantoor", "1");
            Ini.Zet("Overlay_DB\\Setnames", "Thuis", "1");
            Assert.Equal(new[] { "Kantoor", "Thuis" }, new TalbeNiaHandler().GetLetterheadSetsFromRegistry().Skip(1).OrderBy(s => s));
        }

        [Fact]
        public void EenLocalAppDataDieGeenTekstIsGeeftTochEenLogger()
        {
            Ini.Schoon();
            // the printer's LocalAppData stored as a number: reading it fails, which the new logger logs itself
            using (RegistryKey printer = Registry.CurrentUser.CreateSubKey(Ini.Printer))
            {
                printer.SetValue("LocalAppData", 1, RegistryValueKind.DWord);
                printer.Flush();   // the new domain reads the registry from disk
            }
            AppDomain domein = AppDomain.CreateDomain("logger", null, AppDomain.CurrentDomain.SetupInformation);
            try { domein.DoCallBack(EersteLogger); }
            finally { AppDomain.Unload(domein); }
            Assert.Contains("Eerste logger", File.ReadAllText(Path.Combine(Ini.Lokaal, "PeldaVex.Log.txt")));
        }

        static void EersteLogger() { PeldaVex.Logger.GetLogger(typeof(AddinTests)).Info("Eerste logger"); }

        [Fact]
        public void RibbonTaalGeeftDeTekstUitDeTaaltabel()
        {
            Ini.Schoon();
            Ini.Zet("Opties", "Country", "031");
            RibbonTaal.Herlaad();
            // no Dutch texts are shipped: the English line, whatever the key's case; a key the table lacks gives the word given
            Assert.Equal("Default", RibbonTaal.Vertaal("dnddefault", "Standaard"));
            Assert.Equal("Geen", RibbonTaal.Vertaal("GEEN-SLEUTEL", "Geen"));
            Assert.StartsWith("land=031, 0 lokale + ", RibbonTaal.Status);
            Assert.EndsWith(Path.Combine(Programma.Bin, "Evriza_Language.dll"), RibbonTaal.Status);
        }
    }
}
