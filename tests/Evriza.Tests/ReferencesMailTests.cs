using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using OpenMailNs;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>016 ReferencesMail.dll through examples/Mailvoorbeeld: FileDataSource, Converters with the stand-in Word, OpenMailMgr.</summary>
    public class ReferencesMailTests
    {
        [Fact]
        public void EenMailUitEenBestandGaatMetTweeBijlagenGezipNaarDeMailclient()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            // The post-install step runs first, as it does for a real user.
            Assert.Equal(0, Programma.Start("Evriza_PostInstall.exe", "", map));
            // Two To, one Cc and one Bcc. The expected command line joins To addresses with
            // commas, ends Cc and Bcc with a semicolon, and turns each newline of the body into
            // <BR>.
            File.WriteAllText(Path.Combine(map, "mail.txt"), "TO:anna@example.com\nTO:bob@example.com\nCC:carla@example.com\nBCC:dirk@example.com\n" +
                "SUBJECT:Offerte (concept)\nBeste Anna,\n\nHierbij de offerte.\n");
            File.WriteAllText(Path.Combine(map, "offerte.txt"), "Offerte 2024\nRegel twee\n");
            File.WriteAllText(Path.Combine(map, "notities.txt"), "bijlage");

            // the mail client is registered in HKLM: a machine registry of this test's own
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(map, "hklm"));
            // Started programs inherit the variable. The finally clears it so later tests in this
            // process use the normal registry again.
            try { Assert.Equal(0, Programma.Start("Mailvoorbeeld.exe", "mail.txt offerte.txt notities.txt", map)); }
            finally { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null); }

            // Single: the mail client must have been started exactly once.
            string regel = File.ReadAllLines(Path.Combine(Ini.Lokaal, "standin.log")).Single(r => r.StartsWith("thunderbird.exe "));
            // Two attachments give a single attachment argument, the path of the zip captured in
            // group 1.
            Match m = Regex.Match(regel, "^thunderbird\\.exe -compose \"to='anna@example\\.com,bob@example\\.com,',cc='carla@example\\.com;'," +
                "bcc='dirk@example\\.com;',subject='Offerte \\(concept\\)',body='Beste Anna,<BR><BR>Hierbij de offerte\\.<BR>',attachment='([^']+)'\"$");
            Assert.True(m.Success, regel);
            string pdf = Path.Combine(map, "offerte.pdf");
            using (ZipArchive zip = ZipFile.OpenRead(m.Groups[1].Value))
            {
                // The text file is converted to offerte.pdf, while notities.txt goes in as it is.
                // Entry names are sorted, so zip order does not matter.
                Assert.Equal(new[] { "notities.txt", "offerte.pdf" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                zip.GetEntry("offerte.pdf").ExtractToFile(pdf);
            }
            // The converted PDF keeps the line break of the source text.
            Assert.Contains("Offerte 2024\nRegel twee", KleinePdf.Tekst(pdf));
        }

        [Fact]
        public void EenBijlageGaatZelfMeeEnZonderBijlageKomtErGeenZip()
        {
            Ini.Schoon();
            string map = Programma.TijdelijkeMap();
            // LocalAppData points into map, so the absence of a Temp folder can be checked there.
            Registry.SetValue(@"HKEY_CURRENT_USER\" + Ini.Printer, "LocalAppData", map);
            var bouwer = new MailArgumentsBuilder(MailClientType.Thunderbird)
            {
                To = new List<string> { "anna@example.com" }, Cc = new List<string>(), Bcc = new List<string>(), Subject = "Hallo",
                Attachments = new List<string>(),
            };
            // With no attachments there is no attachment clause, and no Temp folder is made for a
            // zip.
            Assert.Equal("-compose \"to='anna@example.com,',cc='',bcc='',subject='Hallo',body='regel<BR>'\"", bouwer.Run(new List<string> { "regel" }));
            Assert.False(Directory.Exists(Path.Combine(map, "Temp")));

            // A single attachment is passed by its own path, unzipped, and still no Temp folder
            // appears.
            bouwer.Attachments.Add("/tmp/brief.pdf");
            Assert.EndsWith("body='regel<BR>',attachment='/tmp/brief.pdf'\"", bouwer.Run(new List<string> { "regel" }));
            Assert.False(Directory.Exists(Path.Combine(map, "Temp")));
        }
    }
}
