using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using IxveNo;
using ObneVio;
using TalbeNia.Signing;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>006 DragNdrop.dll, batch signing with the card (SoftHSM, see OndertekeningTests), through examples/Stapelvoorbeeld.</summary>
    public class StapelTests
    {
        /// <summary>The trial with SendReady and a set that signs with the card's certificate, as RensaRio's signing block leaves them.</summary>
        static void SetDieOndertekent(string set, Pkcs11Certificaat kaart)
        {
            Ini.Schoon();
            EvrizaDemo.StartIngebouwdeDemo();
            Assert.True(FB.SendReadyAanbodActiveer(out string fout), fout);
            SetOndertekening.HerlaadLicentie();
            // The set signs with the card's certificate, found by thumbprint, with reason
            // "Akkoord".
            SetOndertekening.Bewaar(set, true, kaart.Certificaat.Thumbprint, "Akkoord", "");
        }

        [Fact]
        public void EenLijstVanPdfsWordtNaEenPincodeOndertekendEnBlijftHeel()
        {
            SetDieOndertekent("Kantoor", SoftHsmKaart.Op("Evriza Kaart"));
            string map = Programma.TijdelijkeMap();
            string[] pdfs = { KleinePdf.EenPagina(Path.Combine(map, "a.pdf")), KleinePdf.Paginas(Path.Combine(map, "b.pdf"), "B1", "B2") };

            // the timestamp service of SignOptions is out on the net: asked through a closed port here, it signs without
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9/");
            var vensters = new List<List<string>>();
            object uit;
            try
            {
                Assembly voorbeeld = Assembly.LoadFrom(Path.Combine(Programma.Bin, "Stapelvoorbeeld.exe"));
                // Every PIN window is answered, and its texts are recorded.
                uit = OndertekeningTests.Bedien(() => voorbeeld.EntryPoint.Invoke(null, new object[] { new[] { "Kantoor" }.Concat(pdfs).ToArray() }),
                    f => vensters.Add(OndertekeningTests.TypPin(f, SoftHsmKaart.Pin)));
            }
            finally { WebRequest.DefaultWebProxy = proxy; }

            Assert.Equal(0, uit);
            // One PIN prompt covers the whole batch.
            Assert.Single(vensters);
            foreach (string pdf in pdfs)
            {
                OndertekeningInfo info = OndertekeningScan.Onderzoek(pdf);
                Assert.Equal(1, info.Aantal);
                Assert.True(info.Intact);
                Assert.Equal("Akkoord", info.Reden);
                // qpdf's check exits with 0 for a well-formed file.
                Assert.True(KleinePdf.Gereedschap("qpdf", "--check \"" + pdf + "\"", out string check) == 0, check);
            }
            // Pages are separated by form feeds. Empty parts are dropped, so B1 and B2 must come
            // back in order.
            Assert.Equal(new[] { "B1", "B2" }, KleinePdf.Tekst(pdfs[1]).Split('\f').Select(p => p.Trim()).Where(p => p != ""));
        }

        [Fact]
        public void VoorafMeldtEenGeblokkeerdeKaartOfEenAnderCertificaatZonderPincode()
        {
            // the set's card is blocked: a message; another card in the reader blocked does not stop the set's own
            SetDieOndertekent("Geblokkeerd", SoftHsmKaart.Op("Evriza Blok"));
            // The check must not ask for a PIN: any window that opens fails the test.
            string melding = OndertekeningTests.Bedien(() => StapelOndertekening.Vooraf("Geblokkeerd"), f => Assert.Fail(f.Text));
            Assert.False(string.IsNullOrEmpty(melding));
            SetOndertekening.Bewaar("Kantoor", true, SoftHsmKaart.Op("Evriza Kaart").Certificaat.Thumbprint, "", "");
            // null means the set's card is ready.
            Assert.Null(StapelOndertekening.Vooraf("Kantoor"));

            // a certificate that is on no card in the reader
            SetOndertekening.Bewaar("Ander", true, new string('A', 40), "", "");
            string ander = StapelOndertekening.Vooraf("Ander");
            Assert.False(string.IsNullOrEmpty(ander));
            // A blocked card and an absent certificate give different messages.
            Assert.NotEqual(melding, ander);
        }
    }
}
