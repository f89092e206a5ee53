using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>013 Evriza-PsDoorgeef.exe: PostScript through PStill (stand-in) to PDF, keeping copies while allowed.</summary>
    public class PsDoorgeefTests
    {
        /// <summary>
        /// A one-page PostScript job. The kept copy must come back as exactly this text.
        /// </summary>
        const string PS = "%!PS\n/Helvetica findfont 24 scalefont setfont\n72 700 moveto (Evriza) show\nshowpage\n";

        /// <summary>
        /// This is a per-user folder shared by every test in the class, so each test clears or
        /// counts it itself.
        /// </summary>
        static readonly string Bewaarmap = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "PostScript");

        static void BewarenTot(DateTime tot)
        {
            // The date is written with the invariant culture, so the stored text is the same on
            // any machine culture.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Evriza PDF Creator (Printer)"))
                k.SetValue("PostScriptBewarenTot", tot.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        static string[] Kopieen() =>
            Directory.Exists(Bewaarmap) ? Directory.GetFiles(Bewaarmap, "*.ps") : new string[0];

        [Fact]
        public void PostScriptWordtPdfEnKopieBlijftZolangToegestaan()
        {
            // Old copies are removed first so that Assert.Single sees only this run's copy.
            if (Directory.Exists(Bewaarmap)) Directory.Delete(Bewaarmap, true);
            // An hour ahead, so keeping copies is still allowed.
            BewarenTot(DateTime.Now.AddHours(1));
            string map = Programma.TijdelijkeMap();
            File.WriteAllText(Path.Combine(map, "in.ps"), PS);
            // The option file as ObneVio's Printerinstellingen writes it; 013 gives PStill its own -T folder.
            File.WriteAllText(Path.Combine(map, "opties.txt"),
                "-M \"docproducer=Evriza PDF Creator\" -M defaultall -C -p -s -T \"" + map + "\" -o \"%1%\" \"%2%\"");

            int code = Programma.Start("Evriza-PsDoorgeef.exe", "@opties.txt uit.pdf in.ps", map);

            Assert.Equal(0, code);
            byte[] pdf = File.ReadAllBytes(Path.Combine(map, "uit.pdf"));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
            string kopie = Assert.Single(Kopieen());
            Assert.Equal(PS, File.ReadAllText(kopie));
            // map is also the -T folder in the option file. No evriza-pstill-* folder may be left
            // behind there.
            Assert.Empty(Directory.GetDirectories(map, "evriza-pstill-*"));
        }

        [Fact]
        public void EenTMapMetSpatiesGeeftPStillTochHetOptiebestand()
        {
            string map = Programma.TijdelijkeMap();
            // The temp folder's path contains a space and is quoted in the option file. The run
            // must still succeed.
            string tmap = Directory.CreateDirectory(Path.Combine(map, "met spatie")).FullName;
            File.WriteAllText(Path.Combine(map, "in.ps"), PS);
            File.WriteAllText(Path.Combine(map, "opties.txt"), "-T \"" + tmap + "\" -o \"%1%\" \"%2%\"");

            Assert.Equal(0, Programma.Start("Evriza-PsDoorgeef.exe", "@opties.txt uit.pdf in.ps", map));
            Assert.True(File.Exists(Path.Combine(map, "uit.pdf")));
        }

        [Fact]
        public void NaDeVervaldatumGeenKopieEnNooitMeerDanTien()
        {
            Directory.CreateDirectory(Bewaarmap);
            foreach (string f in Kopieen()) File.Delete(f);
            // Twelve old copies aged 10 to 21 minutes, oud0 the newest. Only the ten newest, oud0
            // to oud9, may remain, so oud10 and oud11 go.
            for (int i = 0; i < 12; i++)
            {
                string oud = Path.Combine(Bewaarmap, "oud" + i + ".ps");
                File.WriteAllText(oud, PS);
                File.SetLastWriteTime(oud, DateTime.Now.AddMinutes(-10 - i));
            }
            // A minute in the past: copying has expired, so this run adds no copy of its own.
            BewarenTot(DateTime.Now.AddMinutes(-1));
            string map = Programma.TijdelijkeMap();
            File.WriteAllText(Path.Combine(map, "in.ps"), PS);

            Assert.Equal(0, Programma.Start("Evriza-PsDoorgeef.exe", "-o uit.pdf in.ps", map));

            Assert.True(File.Exists(Path.Combine(map, "uit.pdf")));
            // Both sides are sorted, so the order the directory lists files in does not matter.
            Assert.Equal(Enumerable.Range(0, 10).Select(i => "oud" + i + ".ps").OrderBy(n => n),
                         Kopieen().Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void DeFoutcodeVanPStillKomtTerug()
        {
            string map = Programma.TijdelijkeMap();
            // An unknown operator makes the conversion fail with a non-zero code.
            File.WriteAllText(Path.Combine(map, "kapot.ps"), "%!PS\nonbekendcommando\n");

            int code = Programma.Start("Evriza-PsDoorgeef.exe", "-o uit.pdf kapot.ps", map);
            // The same input is run through the converter directly to learn its code. It writes to
            // uit2.pdf so the two outputs do not collide.
            int pstill = Programma.Start("evriza_pstill.exe", "-o uit2.pdf kapot.ps", map);

            Assert.NotEqual(0, code);
            Assert.Equal(pstill, code);
        }
    }
}
