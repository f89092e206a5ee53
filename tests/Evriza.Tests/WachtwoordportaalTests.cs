using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>
    /// SendReady's password portal jobs, through ObneVio's Wachtwoordportaal as SendReady calls it, against the
    /// stand-in server bin/Portaal.exe on a free port; the ini setting LicProcCloud\WwpPortaal points the client at it.
    /// </summary>
    public class WachtwoordportaalTests : IDisposable
    {
        /// <summary>
        /// Serves as the licence key and as the name of the server's file, which OpServer reads.
        /// </summary>
        const string Sleutel = "FBR-ABCDE-FGHIJ-KLMNP";
        readonly string map = Programma.TijdelijkeMap(), werk = Programma.TijdelijkeMap();
        readonly int poort;
        Process server;

        public WachtwoordportaalTests()
        {
            // Register settings and the roaming folder are cleared so that no state carries over
            // between tests.
            Ini.Schoon();
            if (Directory.Exists(Opslagplek.Roaming)) Directory.Delete(Opslagplek.Roaming, true);
            // the licence as its check leaves it on the pc (the licence server is out of reach; FB's gates still refuse)
            Ini.Zet("LicProcCloud", "Active", "1");
            Ini.Zet("LicProcCloud", "Key", Sleutel);
            // Port 0 lets the system pick a free port. The listener is stopped again so that
            // Portaal.exe can bind it.
            TcpListener vrij = new TcpListener(IPAddress.Loopback, 0);
            vrij.Start();
            poort = ((IPEndPoint)vrij.LocalEndpoint).Port;
            vrij.Stop();
            // Set before the server starts and before the first portal call, which reads it.
            Ini.Zet("LicProcCloud", "WwpPortaal", "http://127.0.0.1:" + poort + "/");
            Start();
            string m;
            // Every test depends on the sign-in and on the portal being available, so the
            // constructor fails at once if either is missing.
            Assert.True(Wachtwoordportaal.SleutelAanmelden("", out m), m);
            Assert.True(Wachtwoordportaal.Beschikbaar());
        }

        void Start()
        {
            server = Process.Start(new ProcessStartInfo(Path.Combine(Programma.Bin, "Portaal.exe"), poort + " \"" + map + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Start blocks on the first output line, so no portal call reaches the port before the
            // server is ready.
            server.StandardOutput.ReadLine();   // it listens
        }

        void Stop()
        {
            server.Kill();
            server.WaitForExit();
        }

        public void Dispose()
        {
            // Tests stop and restart the server, and Process.Kill throws on a process that has
            // exited, hence the check.
            if (!server.HasExited) Stop();
        }

        /// <summary>
        /// The server keeps one JSON file per licence key in map.
        /// </summary>
        string OpServer() { return File.ReadAllText(Path.Combine(map, Sleutel + ".json")); }

        static string Regel(string email) { return Wachtwoordveld.RegelLezen(Ini.Lees(@"Profiles\Emailadr\" + email, email)); }

        [Fact]
        public void EenAdresGaatMetZijnWachtwoordNaarHetPortaalEnKomtDaarvandaanTerug()
        {
            string ww, m;
            Assert.True(Wachtwoordportaal.OrgAanmaken(out ww, out m), m);

            Assert.True(Wachtwoordportaal.Meenemen("klant@voorbeeld.nl", "Geheim-123", out m), m);

            Assert.Equal(1, Wachtwoordportaal.MerkVersie(Regel("klant@voorbeeld.nl")));
            Assert.Contains("klant@voorbeeld.nl", OpServer());
            Assert.DoesNotContain("Geheim-123", OpServer());   // the server keeps it encrypted with the organisation key
            // The local addresses are removed so the password can only come back from the portal.
            Registry.CurrentUser.DeleteSubKeyTree(Ini.Tak + @"\Profiles\Emailadr", false);
            Assert.Equal(1, Wachtwoordportaal.Ophalen(true, out m));
            // The third ';'-separated field holds the protected password, and VeldUit returns it
            // in plain form.
            Assert.Equal("Geheim-123", Wachtwoordveld.VeldUit(Regel("klant@voorbeeld.nl").Split(';')[2]));
        }

        [Fact]
        public void AdressenWordenGetoondGewijzigdVerwijderdEnTeruggehaald()
        {
            string m, laag;
            int n;
            List<Wachtwoordportaal.Collega> collegas, beheerders;
            Assert.True(Wachtwoordportaal.Toevoegen("anna@voorbeeld.nl", "Anna", "Bakkerij", "persoon", 0, out m), m);
            Assert.Equal("Anna", Wachtwoordportaal.Adresbeheer(out collegas, out m).Single().Naam);

            Assert.True(Wachtwoordportaal.Bewerken("anna@voorbeeld.nl", "Anna de Vries", "Bakkerij", "organisatie", 0, out m), m);
            Assert.Equal("Anna de Vries", Wachtwoordportaal.Adresbeheer(out collegas, out m).Single().Naam);
            Assert.Equal("Anna de Vries (Bakkerij)", Wachtwoordportaal.GegevensVan("anna@voorbeeld.nl").Weergave());

            // Deleting reports the layer the address was in.
            Assert.True(Wachtwoordportaal.VerwijderenUit("anna@voorbeeld.nl", out laag, out m), m);
            Assert.Equal("organisatie", laag);
            Assert.Empty(Wachtwoordportaal.Adresbeheer(out collegas, out m));
            // The overload with true still lists the deleted address, which Terughalen then
            // restores.
            Assert.Equal("anna@voorbeeld.nl", Wachtwoordportaal.Adresbeheer(true, out collegas, out beheerders, out m).Single().Email);

            Assert.True(Wachtwoordportaal.Terughalen(new[] { "anna@voorbeeld.nl" }, out n, out m), m);
            Assert.Equal(1, n);
            Assert.Single(Wachtwoordportaal.Adresbeheer(out collegas, out m));
            Assert.False(Wachtwoordportaal.Bewerken("niemand@voorbeeld.nl", "", "", "persoon", 0, out m));
            Assert.Equal("wwp_onbekend", Wachtwoordportaal.LaatsteFoutcode);
        }

        [Fact]
        public void EenImportKomtOpDeLicentieEnBijHetVolgendeOphalenHier()
        {
            string m;
            int nieuw, bestond, ongeldig;
            Assert.True(Wachtwoordportaal.Toevoegen("jan@voorbeeld.nl", "Jan", "", "persoon", 0, out m), m);

            // the rows of a CSV file as the import window sends them: e-mail|name|company
            Assert.True(Wachtwoordportaal.Importeren(new[] { "jan@voorbeeld.nl|Jan|A", "piet@voorbeeld.nl|Piet|B", "kees@voorbeeld.nl|Kees|C", "geen adres|X|Y" },
                "organisatie", 0, out nieuw, out bestond, out ongeldig, out m), m);

            // The counts are in order new, existing, invalid. Piet and kees are new, jan already
            // existed, and "geen adres" is no e-mail address.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { nieuw, bestond, ongeldig });
            Assert.True(Wachtwoordportaal.Ophalen(out m) >= 2, m);
            Assert.Contains("piet@voorbeeld.nl", Wachtwoordportaal.LokaleAdressen());
            Assert.Equal("Piet", Wachtwoordportaal.GegevensVan("piet@voorbeeld.nl").Naam);
            // The layer passed to Importeren applies to every row.
            Assert.Equal("organisatie", Wachtwoordportaal.GegevensVan("kees@voorbeeld.nl").Laag);
        }

        [Fact]
        public void DeReservekopieGaatMetHaarWachtwoordTerugOpEenNieuwePc()
        {
            string regkey = FB.IniFile(null), fout;
            Profielopslag.Lees(regkey);
            Profielopslag.Bewaar(regkey, new[] { "vast@voorbeeld.nl;nolabel;" + Wachtwoordveld.VeldIn("Vast-456") + ";" + FB.MD5Hash("Vast-456") + ";0;;Future use;Directory;MetOfZonder" });

            Assert.True(Adresreserve.Aanzetten(werk, "reserve-woord", out fout), fout);
            string bestand = Adresreserve.Bestand(werk);
            // The backup file does not hold the addresses in readable form.
            Assert.DoesNotContain("vast@voorbeeld.nl", File.ReadAllText(bestand));
            List<string> meer = Profielopslag.Lees(regkey);
            meer.Add("tweede@voorbeeld.nl;nolabel;;;1;;Future use;Directory;MetOfZonder");
            Profielopslag.Bewaar(regkey, meer);
            // After a change to the store, the backup is written again and counts both addresses.
            Adresreserve.NaWijziging(regkey);
            Assert.Equal(2, Adresreserve.LaatsteAantal());

            // Clearing the register stands for the new pc.
            Ini.Schoon();
            Assert.False(Adresreserve.Terugzetten(bestand, "verkeerd").Gelukt);
            Adresreserve.Uitkomst u = Adresreserve.Terugzetten(bestand, "reserve-woord");

            Assert.True(u.Gelukt, u.Melding);
            Assert.Equal(2, u.Toegevoegd);
            Assert.Equal("Vast-456", Wachtwoordveld.VeldUit(Regel("vast@voorbeeld.nl").Split(';')[2]));
            // The restored password is stored protected again (the "dp:" prefix) and still reads
            // back as Vast-456.
            Assert.StartsWith("vast@voorbeeld.nl;nolabel;dp:", Ini.Lees(@"Profiles\Emailadr\vast@voorbeeld.nl", "vast@voorbeeld.nl"));
        }

        [Fact]
        public void HetOrganisatiewachtwoordKomtOpDeNoodkaartEnKanWordenVernieuwd()
        {
            string ww, nieuw, m;
            Assert.True(Wachtwoordportaal.OrgAanmaken(out ww, out m), m);
            string kaart = Path.Combine(werk, "noodkaart.pdf");

            Wachtwoordportaal.NoodkaartPdf(ww, kaart);

            Assert.Contains(ww, KleinePdf.Tekst(kaart));
            Assert.Equal("hier", Wachtwoordportaal.OrgStand(out m));
            Assert.Contains(Wachtwoordportaal.OrgKastje(), OpServer());
            Assert.True(Wachtwoordportaal.IsOrgWachtwoord(ww));
            // Renewing makes the new password the only valid one.
            Assert.True(Wachtwoordportaal.OrgOpnieuwVerzegelen(out nieuw, out m), m);
            Assert.True(Wachtwoordportaal.IsOrgWachtwoord(nieuw));
            Assert.False(Wachtwoordportaal.IsOrgWachtwoord(ww));
            // another key for the same licence is refused: only the password can be renewed
            Assert.False(Wachtwoordportaal.OrgAanmaken(out ww, out m));
            Assert.Equal("wwp_org_anders", Wachtwoordportaal.LaatsteFoutcode);
            Assert.True(Wachtwoordportaal.IsOrgWachtwoord(nieuw));
        }

        [Fact]
        public void EenConfirmRondeVanRegistrerenTotVerslag()
        {
            string doc = KleinePdf.EenPagina(Path.Combine(werk, "Offerte.pdf")), hash = Wachtwoordportaal.ConfirmHash(doc), m;
            string link = Wachtwoordportaal.ConfirmRegistreer("klant@voorbeeld.nl", "Offerte.pdf", hash, false, doc);
            string ander = Wachtwoordportaal.ConfirmRegistreer("ander@voorbeeld.nl", "Offerte.pdf", hash, false, doc);
            // The link points at the local server's port.
            Assert.StartsWith("http://127.0.0.1:" + poort + "/confirm/?c=", link);
            using (WebClient ontvanger = new WebClient())
            {
                ontvanger.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // Posts the reply form the way the recipient's browser would.
                ontvanger.UploadString(link, "reactie=akkoord&opmerking=Prima");
            }

            // Both registered confirmations come back.
            Assert.Equal(2, Wachtwoordportaal.ConfirmOphalen(out m));
            // A token is matched as the tail of its link.
            Wachtwoordportaal.Bevestiging a = Wachtwoordportaal.ConfirmLijst().Find(b => link.EndsWith(b.Token));
            Assert.Equal(new[] { "akkoord", "Prima", doc }, new[] { a.Status, a.Opmerking, a.Pad });
            Assert.NotEqual("", a.Gereageerd);
            Assert.Equal(2, Wachtwoordportaal.ConfirmTeller());

            Wachtwoordportaal.Bevestiging open = Wachtwoordportaal.ConfirmLijst().Find(b => ander.EndsWith(b.Token));
            Assert.Equal(ander, Wachtwoordportaal.ConfirmLink(open));
            Wachtwoordportaal.ConfirmHerinnerd(open.Token);
            Assert.True(Wachtwoordportaal.ConfirmIntrekken(open.Token, out m), m);
            // Once withdrawn, the confirmation is no longer open, so a second withdrawal fails
            // with confirm_niet_open.
            Assert.False(Wachtwoordportaal.ConfirmIntrekken(open.Token, out m));
            Assert.Equal("confirm_niet_open", Wachtwoordportaal.LaatsteFoutcode);
            // The withdrawn status shows only after fetching again.
            Wachtwoordportaal.ConfirmOphalen(out m);
            open = Wachtwoordportaal.ConfirmLijst().Find(b => ander.EndsWith(b.Token));
            Assert.Equal("ingetrokken", open.Status);
            Assert.NotEqual("", open.Herinnerd);

            string pdf = Path.Combine(werk, Wachtwoordportaal.ConfirmVerslagNaam(a)), csv = Path.Combine(werk, "Confirm.csv");
            Assert.True(Wachtwoordportaal.ConfirmVerslagOpslaan(a, pdf, out m), m);
            string verslag = KleinePdf.Tekst(pdf);
            Assert.Contains("klant@voorbeeld.nl", verslag);
            Assert.Contains("Prima", verslag);
            Assert.Equal(2, Wachtwoordportaal.ConfirmOverzichtCsv(Wachtwoordportaal.ConfirmLijst(), csv));
            Assert.Contains("Offerte.pdf;1;" + hash + ";klant@voorbeeld.nl;akkoord;", File.ReadAllText(csv));
        }

        [Fact]
        public void EenWijzigingTerwijlDeServerErNietIsWachtEnGaatAlsHijTerugIs()
        {
            string m;
            List<Wachtwoordportaal.Collega> collegas;
            Assert.True(Wachtwoordportaal.Toevoegen("rob@voorbeeld.nl", "Rob", "", "persoon", 0, out m), m);
            Assert.Single(Wachtwoordportaal.Adresbeheer(out collegas, out m));
            // The server is stopped so that the change cannot be sent.
            Stop();

            // The change still succeeds: it is queued and marked as postponed.
            Assert.True(Wachtwoordportaal.Bewerken("rob@voorbeeld.nl", "Rob Jansen", "Garage", "persoon", 0, out m), m);

            Assert.True(Wachtwoordportaal.LaatsteUitgesteld);
            Assert.True(Wachtwoordportaal.Storing());
            Assert.Equal(1, Wachtwoordportaal.WachtrijAantal());
            // The local data shows the new name at once.
            Assert.Equal("Rob Jansen", Wachtwoordportaal.GegevensVan("rob@voorbeeld.nl").Naam);
            // the address management shows the last list it got
            Assert.Equal("Rob", Wachtwoordportaal.Adresbeheer(out collegas, out m).Single().Naam);
            Assert.NotEqual("", Wachtwoordportaal.LaatsteBeheerUitKopie);
            Start();
            // during the outage the server is not asked; SendReady's refresh lifts it
            Assert.Equal(-1, Wachtwoordportaal.Ophalen(out m));
            Assert.Equal(1, Wachtwoordportaal.WachtrijAantal());
            Wachtwoordportaal.StoringOpheffen();
            Assert.True(Wachtwoordportaal.Ophalen(out m) >= 0, m);
            // Lifting the outage lets the fetch send the queued change.
            Assert.Equal(0, Wachtwoordportaal.WachtrijAantal());
            Assert.Contains("Rob Jansen", OpServer());
        }
    }

    /// <summary>The rules of the address store and the start steps the portal jobs rest on.</summary>
    public class ProfielopslagTests
    {
        [Fact]
        public void EenAdresDatIntussenVanBuitenKwamGaatBijHetBewarenNietVerloren()
        {
            Ini.Schoon();
            string regkey = FB.IniFile(null);
            Profielopslag.Lees(regkey);
            // meanwhile the portal round puts an address in the register
            FB.winivar(@"\Profiles\Emailadr\buiten@voorbeeld.nl", "buiten@voorbeeld.nl", "buiten@voorbeeld.nl;nolabel;;;1;;;;;portaal:0:nieuw");

            // Saving keeps the address from outside next to its own and reports it.
            List<string> nu = Profielopslag.Bewaar(regkey, new[] { "eigen@voorbeeld.nl;nolabel;Eigen-1;x;0;;;;" });

            Assert.Equal(2, nu.Count);
            Assert.Equal(new[] { "buiten@voorbeeld.nl" }, Profielopslag.LaatsteVanBuiten);
            // A plain password is stored protected (the "dp:" prefix).
            Assert.StartsWith("eigen@voorbeeld.nl;nolabel;dp:", Ini.Lees(@"Profiles\Emailadr\eigen@voorbeeld.nl", "eigen@voorbeeld.nl"));
            // now it was read: taken out of the list, it goes
            Profielopslag.Bewaar(regkey, nu.Where(r => r.StartsWith("eigen")));
            // Reading returns the password in plain form again.
            Assert.Equal(new[] { "eigen@voorbeeld.nl;nolabel;Eigen-1;x;0;;;;" }, Profielopslag.Lees(regkey));
            // a changed password stays protected in SendReady's line: at the next save that is no address that came in
            string beschermd = "eigen@voorbeeld.nl;nolabel;" + Wachtwoordveld.VeldIn("Eigen-2") + ";x;0;;;;";
            Profielopslag.Bewaar(regkey, new[] { beschermd });
            Profielopslag.Bewaar(regkey, new[] { beschermd });
            Assert.Empty(Profielopslag.LaatsteVanBuiten);
        }

        [Fact]
        public void DeStapBevestigingenIsKlaarAlsDeReactieOpDeProefritIsGetoond()
        {
            Ini.Schoon();
            // A clean register and a token alone are not enough. Only ZetProefritGetoond completes
            // the step.
            Assert.False(Wachtwoordportaal.StapKlaar(Wachtwoordportaal.StartStap.Bevestigingen));
            Ini.Zet("LicProcCloud", "ProefritToken", "abc");
            Assert.False(Wachtwoordportaal.StapKlaar(Wachtwoordportaal.StartStap.Bevestigingen));

            Wachtwoordportaal.ZetProefritGetoond();

            Assert.True(Wachtwoordportaal.StapKlaar(Wachtwoordportaal.StartStap.Bevestigingen));
        }
    }
}
