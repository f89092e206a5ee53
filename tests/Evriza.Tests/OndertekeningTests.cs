/*
 * Builds a software token store at most once per process, patches one token file so its PIN reads
 * as locked, and points the process environment at it before any card lookup. The signing tests
 * find certificates by token label, unlock them through the PIN prompt, and check the signed PDFs
 * with OndertekeningScan, qpdf and BouncyCastle CMS data. A timer-driven helper on the calling
 * thread answers each prompt. Bedien must wrap the blocking call that opens the windows, because
 * its timer only ticks while that call pumps messages. The token folder and the environment
 * settings stay for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.Signing;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>
    /// SoftHSM2 as the card: three tokens, each with an RSA key and certificate of its own (softhsm2-util, openssl, pkcs11-tool),
    /// in a folder of their own (SOFTHSM2_CONF); the module reaches TalbeNia through its setting TALBENIA_PKCS11.
    /// The third token carries the "PIN locked" flag in its token file, as a card blocked by wrong PINs reports it.
    /// </summary>
    static class SoftHsmKaart
    {
        /// <summary>
        /// The user PIN of every token the script creates, used for the login in the
        /// successful-signing test.
        /// </summary>
        public const string Pin = "1234";
        /// <summary>
        /// Lazy runs Maak only on first use, however many tests ask for a card; the value is the
        /// folder that holds the tokens and softhsm2.conf.
        /// </summary>
        static readonly Lazy<string> Map = new Lazy<string>(Maak);

        /// <summary>
        /// Reading Map.Value forces the setup, so the environment variables exist before any token
        /// lookup.
        /// </summary>
        public static void Klaar() { Assert.NotNull(Map.Value); }

        static string Maak()
        {
            string map = Programma.TijdelijkeMap();
            // set -e stops the script at the first failing command. For each of the three labels
            // it makes a fresh self-signed RSA key and certificate, creates a token, imports the
            // key under id 01 and writes the certificate with the same id, so key and certificate
            // pair up on each token. The final echo prints the module path, which Maak reads from
            // standard output.
            string script = @"set -e
cd """ + map + @"""
mkdir tokens
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\nlog.level = ERROR\n' ""$PWD"" > softhsm2.conf
export SOFTHSM2_CONF=$PWD/softhsm2.conf
module=$(dpkg -L libsofthsm2 | grep '/libsofthsm2.so$' | head -n1)
for label in 'Evriza Kaart (Secure profile)' 'Evriza Fout' 'Evriza Blok'; do
  openssl req -x509 -newkey rsa:2048 -nodes -keyout sleutel.pem -out cert.pem -days 30 -subj '/CN=Test Ondertekenaar/O=Evriza' -addext basicConstraints=critical,CA:FALSE -addext keyUsage=critical,digitalSignature,nonRepudiation 2>/dev/null
  openssl x509 -in cert.pem -outform DER -out cert.der
  softhsm2-util --init-token --free --label ""$label"" --so-pin 87654321 --pin " + Pin + @" >/dev/null
  softhsm2-util --import sleutel.pem --token ""$label"" --label sleutel --id 01 --pin " + Pin + @" >/dev/null
  pkcs11-tool --module ""$module"" --token-label ""$label"" --login --pin " + Pin + @" --write-object cert.der --type cert --id 01 --label cert >/dev/null
done
echo ""$module""";
            File.WriteAllText(Path.Combine(map, "kaart.sh"), script);
            var info = new ProcessStartInfo("bash", "\"" + Path.Combine(map, "kaart.sh") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            string module, fout;
            using (Process p = Process.Start(info))
            {
                module = p.StandardOutput.ReadToEnd().Trim();
                fout = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A failed script fails the test, with its error output as the message.
                Assert.True(p.ExitCode == 0, fout);
            }
            // The blocked card: CKF_USER_PIN_LOCKED in the token flags (SoftHSM's vendor attribute 0x8000534B).
            foreach (string tokenmap in Directory.GetDirectories(Path.Combine(map, "tokens")))
            {
                string bestand = Path.Combine(tokenmap, "token.object");
                byte[] b = File.ReadAllBytes(bestand);
                // Only the token whose file contains that label text is patched; the other two
                // keep their flags.
                if (Encoding.ASCII.GetString(b).IndexOf("Evriza Blok", StringComparison.Ordinal) < 0) continue;
                byte[] kenmerk = { 0, 0, 0, 0, 0x80, 0, 0x53, 0x4B };
                // The scan stops 24 bytes before the end, so the write at offset 21 after the
                // match stays inside the array. Only the first match is changed: one bit is ORed
                // into a byte at a fixed distance after the marker.
                for (int i = 0; i + 24 <= b.Length; i++)
                    if (b.Skip(i).Take(8).SequenceEqual(kenmerk)) { b[i + 16 + 5] |= 0x04; break; }   // 0x40000
                File.WriteAllBytes(bestand, b);
            }
            // The module and its token folder only become visible to lookups once these are set,
            // which is why Op goes through Klaar first.
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(map, "softhsm2.conf"));
            Environment.SetEnvironmentVariable("TALBENIA_PKCS11", module);
            return map;
        }

        /// <summary>
        /// Single fails the test when no token or more than one matches the label prefix, so a
        /// prefix such as "Evriza Kaart" must pick exactly one of the three labels.
        /// </summary>
        public static Pkcs11Certificaat Op(string kaart)
        {
            Klaar();
            return KaartOndertekening.Beschikbaar(null).Single(c => c.Token.Label.StartsWith(kaart, StringComparison.Ordinal));
        }
    }

    /// <summary>015 TalbeNia signing with the card, as 006, 010 and 019 call it: KaartOndertekening, the PIN prompt, OndertekeningScan.</summary>
    public class OndertekeningTests
    {
        /// <summary>Runs what opens the PIN prompt (or a message) and answers every window it opens, one by one.</summary>
        internal static T Bedien<T>(Func<T> actie, Action<Form> antwoord)
        {
            // Each form is passed to antwoord only once, even if it stays open over many ticks; a
            // new instance of the same window counts as new.
            var gezien = new HashSet<Form>();
            int tikken = 0;
            // A Windows Forms timer ticks on the thread that runs actie, so the handler runs only
            // while actie shows a modal window and pumps messages. This is how answers reach a
            // prompt that the call is blocking on.
            var klok = new Timer { Interval = 200 };
            klok.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && gezien.Add(f)) antwoord(f);
                // After 300 ticks of 200 ms, about a minute, every open form is closed on each
                // further tick, so a window that antwoord left open cannot stall the run.
                if (++tikken > 300) foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close();   // never hang
            };
            klok.Start();
            // The timer is stopped and disposed even when actie throws, so no ticks reach later
            // tests.
            try { return actie(); }
            finally { klok.Stop(); klok.Dispose(); }
        }

        /// <summary>
        /// Depth first, each control before its children, so text boxes and buttons inside panels
        /// are found too.
        /// </summary>
        internal static IEnumerable<Control> Alle(Control c) { return c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k))); }

        /// <summary>Types the PIN into the PIN prompt and presses its sign button; returns the texts the prompt showed.</summary>
        internal static List<string> TypPin(Form venster, string pin)
        {
            // A message box or any other window here fails the test at once.
            Assert.IsType<PinVenster>(venster);
            // The texts are taken before the click, because pressing the button may close the
            // prompt.
            List<string> teksten = Alle(venster).Select(c => c.Text).ToList();
            Alle(venster).OfType<TextBox>().Single().Text = pin;
            // The button is found by the Ok text of a new PinTeksten, so the lookup follows any
            // change to that wording.
            Alle(venster).OfType<Button>().Single(k => k.Text == new PinTeksten().Ok).PerformClick();
            return teksten;
        }

        [Fact]
        public void OndertekenenMetDeKaartNaDePincodeEnDeHandtekeningControleren()
        {
            string map = Programma.TijdelijkeMap();
            string bron = KleinePdf.EenPagina(Path.Combine(map, "brief.pdf"));
            string doel = Path.Combine(map, "getekend.pdf");
            Pkcs11Certificaat cert = SoftHsmKaart.Op("Evriza Kaart");
            Assert.Equal("Test Ondertekenaar", cert.Naam);
            // The English profile words in the label are expected to be replaced by the Dutch ones
            // passed in.
            Assert.Equal("Evriza Kaart (beveiligd profiel)", Pkcs11Token.Leesbaar(cert.Token.Label, "beveiligd profiel", "standaardprofiel"));

            var vensters = new List<List<string>>();
            using (var kaart = new KaartOndertekening(cert, null))
            {
                // Ontgrendel returns true once the PIN is accepted; each window it opens is
                // recorded with its texts.
                Assert.True(Bedien(() => kaart.Ontgrendel((IWin32Window)null, new PinTeksten()), f => vensters.Add(TypPin(f, SoftHsmKaart.Pin))));
                // No timestamp service on this machine: the address points here, and it signs without.
                kaart.OndertekenBestand(bron, doel, new SignOptions { Reason = "Akkoord", TsaUrl = "http://127.0.0.1:9/" });
            }
            // A single prompt means the PIN was taken on the first try, and that prompt named the
            // certificate holder.
            Assert.Single(vensters);
            Assert.Contains("Test Ondertekenaar", vensters[0]);

            OndertekeningInfo info = OndertekeningScan.Onderzoek(doel);
            Assert.Equal(1, info.Aantal);
            Assert.True(info.Intact);
            Assert.Equal("Test Ondertekenaar", info.Ondertekenaar);
            Assert.Equal("Akkoord", info.Reden);
            Assert.Equal("SHA-256", info.Algoritme);
            Assert.False(info.Tijdstempel);
            string uit;
            Assert.True(KleinePdf.Gereedschap("qpdf", "--check \"" + doel + "\"", out uit) == 0, uit);

            // One byte of the signed range changes: the signature no longer holds.
            byte[] b = File.ReadAllBytes(doel);
            // ASCII decoding gives one char per byte, so the index is also the byte offset to
            // overwrite.
            int plek = Encoding.ASCII.GetString(b).IndexOf("Evriza archief", StringComparison.Ordinal);
            b[plek] = (byte)'F';
            string gewijzigd = Path.Combine(map, "gewijzigd.pdf");
            File.WriteAllBytes(gewijzigd, b);
            Assert.NotEqual(true, OndertekeningScan.Onderzoek(gewijzigd).Intact);

            // An update appended after signing gives the page another text: the file is no longer what was signed.
            string getekend = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(doel));
            // Latin-1 maps each byte to one char and back, so string lengths below are byte
            // offsets and the signed bytes are written out unchanged. This line takes the offset
            // of the last xref from the final startxref.
            string vorige = Regex.Match(getekend, @"startxref\s+(\d+)\s+%%EOF\s*$").Groups[1].Value;
            // The last /Size is reused because the update only replaces object 4, so the object
            // count stays the same.
            string grootte = Regex.Matches(getekend, @"/Size (\d+)").Cast<Match>().Last().Groups[1].Value;
            string obj = "4 0 obj\n" + KleinePdf.Stroom("", "BT /F1 24 Tf 72 760 Td (Gewijzigd) Tj ET") + "\nendobj\n";
            string bijgewerkt = Path.Combine(map, "bijgewerkt.pdf");
            // The new xref has the free entry 0 and one entry for object 4 at the old file length,
            // where obj starts. For a 5000-byte signed file that entry reads 0000005000. /Prev
            // links back to the signed xref, and startxref points just past obj.
            File.WriteAllText(bijgewerkt, getekend + obj + "xref\n0 1\n0000000000 65535 f \n4 1\n" + getekend.Length.ToString("D10") + " 00000 n \ntrailer\n<< /Size "
                + grootte + " /Root 1 0 R /Prev " + vorige + " >>\nstartxref\n" + (getekend.Length + obj.Length) + "\n%%EOF\n", Encoding.GetEncoding(28591));
            Assert.Contains("Gewijzigd", KleinePdf.Tekst(bijgewerkt));
            // The page now shows the new text, and the scan must not report the signature as
            // intact.
            Assert.False(OndertekeningScan.Onderzoek(bijgewerkt).Intact);
        }

        [Fact]
        public void HetHandtekeningveldKomtBijDeVeldenVanHetFormulier()
        {
            // The catalog holds the form itself; its field list is an object of its own, with a text field.
            string bron = KleinePdf.EenPagina(Path.Combine(Programma.TijdelijkeMap(), "formulier.pdf"), "/AcroForm << /Fields 6 0 R >>",
                "[7 0 R]", "<< /FT /Tx /T (Naam) /Type /Annot /Subtype /Widget /Rect [0 0 0 0] /P 3 0 R >>");
            // The callback returns an empty DER sequence instead of a real signature, because only
            // the field structure is checked here.
            PdfDocument doc = PdfDocument.Load(PadesSigner.Sign(File.ReadAllBytes(bron), ondertekend => new byte[] { 0x30, 0 }));
            var velden = (PdfArray)doc.Resolve(doc.ResolveDict(doc.Catalog.Get("AcroForm")).Get("Fields"));
            // The existing Naam field stays first in the separate Fields array, and the new
            // Signature1 field is added after it.
            Assert.Equal(new[] { "Naam", "Signature1" }, velden.Items.Select(v => ((PdfString)doc.Resolve(doc.ResolveDict(v).Get("T"))).Text));
        }

        [Fact]
        public void LtvInformatieHoudtDeDssVanEenEerdereHandtekening()
        {
            // The document has a DSS already, from an earlier signature: a certificate and a VRI entry of its own.
            string bron = KleinePdf.EenPagina(Path.Combine(Programma.TijdelijkeMap(), "dss.pdf"), "/DSS 6 0 R",
                "<< /Certs [7 0 R] /VRI << /EERDER << /Cert [7 0 R] >> >> >>", KleinePdf.Stroom("", "eerder"));
            var cms = new Org.BouncyCastle.Cms.CmsSignedDataGenerator();
            cms.AddCertificate(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(SoftHsmKaart.Op("Evriza Kaart").Certificaat.RawData));
            // The CMS data is detached (false) and carries the card's certificate, with no signer
            // added.
            byte[] getekend = PadesSigner.Sign(File.ReadAllBytes(bron), ondertekend => cms.Generate(new Org.BouncyCastle.Cms.CmsProcessableByteArray(ondertekend), false).GetEncoded("DER"));

            PdfDocument doc = PdfDocument.Load(LtvExtender.AddValidationInfo(getekend));
            PdfDict dss = doc.ResolveDict(doc.Catalog.Get("DSS"));
            // Two certificates: the one already listed plus the one from the new signature.
            Assert.Equal(2, ((PdfArray)doc.Resolve(dss.Get("Certs"))).Count);
            Assert.Contains("EERDER", doc.ResolveDict(dss.Get("VRI")).Items.Keys);
            // EERDER is kept, next to one new entry.
            Assert.Equal(2, doc.ResolveDict(dss.Get("VRI")).Items.Keys.Count());
        }

        [Fact]
        public void EenVerkeerdePincodeWaarschuwtEnNaDrieKeerStopt()
        {
            var vensters = new List<List<string>>();
            using (var kaart = new KaartOndertekening(SoftHsmKaart.Op("Evriza Fout"), null))
            {
                // Every prompt gets the wrong PIN 9999 until Ontgrendel gives up.
                bool open = Bedien(() => kaart.Ontgrendel((IWin32Window)null, new PinTeksten()), f => vensters.Add(TypPin(f, "9999")));
                Assert.False(open);
                Assert.False(kaart.Ontgrendeld);
            }
            // Three prompts: the first without the warning about few tries left, the second with
            // it.
            Assert.Equal(3, vensters.Count);
            Assert.DoesNotContain(new PinTeksten().WeinigOver, vensters[0]);
            Assert.Contains(new PinTeksten().WeinigOver, vensters[1]);
        }

        [Fact]
        public void EenGeblokkeerdeKaartMeldtDatZonderNaarDePincodeTeVragen()
        {
            Pkcs11Certificaat cert = SoftHsmKaart.Op("Evriza Blok");
            // The bit patched into the token file shows up here, before any login is tried.
            Assert.True(cert.Token.PinGeblokkeerd);
            var meldingen = new List<Form>();
            var teksten = new List<string>();
            using (var kaart = new KaartOndertekening(cert, null))
            {
                bool open = Bedien(() => kaart.Ontgrendel((IWin32Window)null, new PinTeksten()), f =>
                {
                    meldingen.Add(f);
                    // The message box keeps its text in a field of its own.
                    teksten.AddRange(f.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                        .Where(v => v.FieldType == typeof(string)).Select(v => (string)v.GetValue(f)));
                    // Closing the box lets Ontgrendel return.
                    f.Close();
                });
                Assert.False(open);
            }
            // Only the message appears, never the PIN prompt, and its title is the prompt's title.
            Assert.DoesNotContain(meldingen, f => f is PinVenster);
            Assert.Equal(new PinTeksten().Titel, Assert.Single(meldingen).Text);
            Assert.Contains(new PinTeksten().Geblokkeerd, teksten);
        }
    }
}
