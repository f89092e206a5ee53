using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace ObneVio
{
    /// <summary>
    /// De kern van het wachtwoordportaal, onder de zes andere delen: het adres van de server, de stand van de
    /// verbinding (storing, traag, laatste contact), de wachtrij voor wijzigingen als de server er niet is,
    /// Confirm (registreren, ophalen, intrekken, herinneren) en de soorten die de delen gebruiken.
    /// </summary>
    public static partial class Wachtwoordportaal
    {
        // ===========================================================
        // Adres, taal en stand
        // ===========================================================

        /// <summary>
        /// De site van het portaal, met een slash erachter. Het portaal is een plugin op de site van de
        /// licentieserver (ApiAdres); de instelling WwpPortaal (ini, tak LicProcCloud) legt het elders.
        /// </summary>
        private static string PORTAAL
        {
            get
            {
                string eigen = ReadReg("WwpPortaal");
                if (eigen.Length > 0) return eigen.TrimEnd('/') + "/";
                int p = ApiAdres.Stam.IndexOf("/wp-json/", StringComparison.Ordinal);
                return (p > 0 ? ApiAdres.Stam.Substring(0, p) : ApiAdres.Stam) + "/";
            }
        }

        private static string API_BASE { get { return PORTAAL + "wp-json/" + SLUG + "/v1"; } }

        /// <summary>De pagina waar een ontvanger zijn wachtwoord kiest, in de taal van het scherm als de server die gaf.</summary>
        private static string Url()
        {
            string url = ReadReg("WwpUrl_" + Taal());
            return url.Length > 0 ? url : ReadReg("WwpUrl");
        }

        private static readonly string[] TALEN = { "nl", "en", "de", "fr", "es", "it" };
        private static readonly byte[] ORG_MAGIC = { (byte)'F', (byte)'B', (byte)'O', (byte)'1' };
        // De kluis van de licentie: daar ligt een derde exemplaar van de organisatiesleutel.
        private static readonly string KLUIS_PAD = Opslagplek.Hkcu("Licentiekluis");

        public static string Taal() { return EvrizaCloudLicense.SchermTaal(); }

        public static CultureInfo SchermCultuur()
        {
            try { return CultureInfo.GetCultureInfo(Taal()); }
            catch (Exception) { return CultureInfo.CurrentCulture; }
        }

        /// <summary>Het portaal is er: een actieve licentie waarop de server het portaal aan heeft gezet.</summary>
        public static bool Beschikbaar() { return EvrizaCloudLicense.IsActive() && Aan(); }

        private static bool Aan() { return ReadReg("WwpAan") == "1"; }

        /// <summary>De portaalstand uit het antwoord van de licentiecontrole.</summary>
        public static void BewaarStand(string json) { BewaarStandUitAntwoord(json); }

        public static string ClientVersie() { return FB.Evriza_versie.Value.ToString(3); }
        public static string VwoVersie() { return ReadReg("WwpVwoVersie"); }
        public static string PluginVersie() { return ReadReg("WwpPluginVersie"); }

        public static string PluginVersieMelding()
        {
            string plugin = PluginVersie();
            return plugin.Length == 0 || FB.VergelijkVersies(plugin, VERWACHT_PLUGIN) >= 0 ? ""
                : string.Format(Tekst("SR_PORTAAL_PLUGIN_OUD", "De server heeft een oudere versie van het portaal ({0}) dan SendReady verwacht ({1})."), plugin, VERWACHT_PLUGIN);
        }

        /// <summary>Sinds wanneer de server op een oudere stand staat dan deze pc kende; leeg als dat niet zo is.</summary>
        public static string Terugzetting() { return ReadReg("WwpTerugzetting"); }

        /// <summary>Zonder wachtwoord een regel in de mail waarmee de ontvanger er een aanvraagt.</summary>
        public static bool AanvraagRegel() { return ReadReg("WwpAanvraagRegel") == "1"; }
        public static void ZetAanvraagRegel(bool aan) { WriteReg("WwpAanvraagRegel", aan ? "1" : ""); }

        public static string LaatsteFoutcode { get; private set; } = "";
        /// <summary>Hoeveel adressen er wachten terwijl deze pc op goedkeuring wacht (-1: onbekend).</summary>
        public static int WachtAdressen { get; private set; }
        /// <summary>Van wanneer de kopie is die het adresbeheer toonde omdat de server er niet was; leeg bij een verse lijst.</summary>
        public static string LaatsteBeheerUitKopie { get; private set; } = "";

        private static string BeheerKopiePad() { return Path.Combine(AppDataMap(), "adresbeheer.json"); }

        /// <summary>
        /// Bij de start: de sleutel aanmelden als dat nog niet gebeurd is, de stand van de organisatiesleutel
        /// nagaan en de adressen ophalen. stand is die van OrgStand (null als het niet zover kwam).
        /// </summary>
        public static int OpPortaalGereed(out string stand, out string melding)
        {
            stand = null;
            melding = "";
            if (!SleutelAangemeld() && !SleutelAanmelden("", out melding)) return 0;
            stand = OrgStand(out melding);
            return OphalenAlsNodigAantal(0.25);
        }

        // ===========================================================
        // Verbinding: storing, traag, laatste contact
        // ===========================================================

        private static int Timeout() { return timeoutDraad > 0 ? timeoutDraad : TIMEOUT_MS; }

        private static void LogDuur(string methode, string url, Stopwatch sw, string uitkomst)
        {
            int vraag = url.IndexOf('?');
            Log(methode + " " + (vraag >= 0 ? url.Substring(0, vraag) : url) + " (" + sw.ElapsedMilliseconds + " ms): " + uitkomst);
        }

        private static string Nu() { return DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture); }

        private static bool Recent(string naam, int minuten)
        {
            DateTime t;
            return DateTime.TryParseExact(ReadReg(naam), TimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                && t > DateTime.Now.AddMinutes(-minuten) && t <= DateTime.Now.AddMinutes(1);
        }

        /// <summary>De server gaf onlangs geen antwoord: tot STORING_MIN minuten daarna wordt hij niet gevraagd.</summary>
        public static bool Storing() { return Recent("WwpStoring", STORING_MIN); }

        /// <summary>De server was onlangs te traag (time-out): rondes op de achtergrond wachten even.</summary>
        private static bool Traag() { return Recent("WwpTraag", STORING_MIN); }

        public static void StoringOpheffen()
        {
            WriteReg("WwpStoring", "");
            WriteReg("WwpTraag", "");
        }

        private static void StoringMelden(string waarom)
        {
            if (!Storing()) Log("storing: " + waarom);
            WriteReg("WwpStoring", Nu());
        }

        private static void FoutZonderAntwoord(WebException ex)
        {
            if (ex.Status == WebExceptionStatus.Timeout) WriteReg("WwpTraag", Nu());
            else StoringMelden(ex.Status.ToString());
        }

        private static void ContactGelukt()
        {
            WriteReg("WwpContact", Nu());
            if (ReadReg("WwpStoring").Length > 0)
            {
                WriteReg("WwpStoring", "");
                Log("storing voorbij");
            }
        }

        /// <summary>Een ander deel van het programma kreeg antwoord van dezelfde server.</summary>
        public static void ContactVanBuiten() { ContactGelukt(); }

        /// <summary>Een ander deel van het programma kreeg een fout van dezelfde server; een 4xx is wel een antwoord.</summary>
        public static void StoringVanBuiten(WebException ex)
        {
            HttpWebResponse antwoord = ex.Response as HttpWebResponse;
            if (antwoord != null && (int)antwoord.StatusCode < 500) ContactGelukt();
            else FoutZonderAntwoord(ex);
        }

        public static string LaatsteContact() { return ReadReg("WwpContact"); }

        public static string LaatsteContactTekst()
        {
            DateTime t;
            return DateTime.TryParseExact(LaatsteContact(), TimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                ? t.ToString("g", SchermCultuur()) : "";
        }

        // ===========================================================
        // Wachtrij: wijzigingen die wachten tot de server er weer is
        // ===========================================================

        private static readonly object wachtrijSlot = new object();
        [ThreadStatic] private static bool wachtrijGestuit;

        private static string WachtrijPad() { return Path.Combine(AppDataMap(), "wachtrij.txt"); }

        /// <summary>
        /// Zet een wijziging in de wachtrij: een regel "soort|waarde|..." (elke waarde ge-escaped). Tijdens het
        /// verwerken van de wachtrij zelf komt er niets bij: de wijziging blijft dan waar ze stond.
        /// </summary>
        private static bool InWachtrij(string soort, string[] waarden)
        {
            if (inWachtrij)
            {
                wachtrijGestuit = true;
                return false;
            }
            try
            {
                lock (wachtrijSlot)
                {
                    Directory.CreateDirectory(AppDataMap());
                    File.AppendAllText(WachtrijPad(), soort + "|" + string.Join("|", Array.ConvertAll(waarden, Uri.EscapeDataString)) + "\n", Encoding.UTF8);
                }
                Log("wachtrij: " + soort + " " + waarden[0] + " wacht op de server");
                return true;
            }
            catch (Exception ex)
            {
                Log("wachtrij: " + ex.Message);
                return false;
            }
        }

        private static string Uitgesteld()
        {
            LaatsteUitgesteld = true;
            return Tekst("SR_PORTAAL_UITGESTELD", "Het portaal is nu niet bereikbaar. De wijziging is bewaard en gaat naar het portaal zodra het weer bereikbaar is.");
        }

        private static List<string> WachtrijRegels()
        {
            List<string> regels = new List<string>();
            try
            {
                if (File.Exists(WachtrijPad()))
                    foreach (string r in File.ReadAllLines(WachtrijPad(), Encoding.UTF8))
                        if (r.Trim().Length > 0) regels.Add(r);
            }
            catch (Exception) { }
            return regels;
        }

        public static int WachtrijAantal() { return WachtrijRegels().Count; }

        /// <summary>
        /// Stuurt de wachtende wijzigingen in volgorde naar de server. Geeft de server weer geen antwoord, dan
        /// blijven die en de rest staan; een wijziging die de server weigert, vervalt (met een logregel).
        /// </summary>
        private static void WachtrijVerwerken()
        {
            lock (wachtrijSlot)
            {
                List<string> regels = WachtrijRegels();
                if (regels.Count == 0 || Storing()) return;
                int klaar = 0;
                inWachtrij = true;
                try
                {
                    for (; klaar < regels.Count; klaar++)
                    {
                        string[] d = Array.ConvertAll(regels[klaar].Split('|'), Uri.UnescapeDataString);
                        string melding = "", weg;
                        int a, b;
                        bool ok = false;
                        wachtrijGestuit = false;
                        switch (d[0])
                        {
                            case "bewerken": ok = Bewerken(d[1], d[2], d[3], d[4], int.Parse(d[5]), out melding); break;
                            case "verwijderen": ok = VerwijderenMeer(d[1].Split(','), out a, out b, out melding); break;
                            case "verplaatsen": ok = VerplaatsenMeer(d[1].Split(','), d[2], int.Parse(d[3]), out a, out b, out melding); break;
                            case "toevoegen": ok = Toevoegen(d[1], d[2], d[3], d[4], int.Parse(d[5]), d[6] == "1", d[7] == "1", out melding); break;
                            case "uitnodigen": ok = Uitnodigen(d[1], d[2] == "1", out weg, out a, out melding); break;
                        }
                        if (wachtrijGestuit) break;
                        Log("wachtrij: " + d[0] + " " + d[1] + (ok ? " verstuurd" : " geweigerd, vervalt: " + melding));
                    }
                }
                finally
                {
                    inWachtrij = false;
                    File.WriteAllLines(WachtrijPad(), regels.GetRange(klaar, regels.Count - klaar).ToArray(), Encoding.UTF8);
                }
            }
        }

        // ===========================================================
        // Confirm
        // ===========================================================

        private static string ConfirmPad() { return Path.Combine(AppDataMap(), "confirm.json"); }

        /// <summary>De vingerafdruk van een document: SHA-256, 64 hexadecimale tekens.</summary>
        public static string ConfirmHash(string pad)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream f = File.OpenRead(pad))
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>De link voor de ontvanger; het token staat achteraan, na "c=".</summary>
        public static string ConfirmLink(Bevestiging b) { return PORTAAL + "confirm/?c=" + b.Token; }

        /// <summary>
        /// Meldt een verzending aan: de server geeft het token van de reactielink. Leeg als het niet lukt; de
        /// reden staat dan in ConfirmGeenLinkReden. pad: waar het verzonden document op deze pc staat.
        /// </summary>
        public static string ConfirmRegistreer(string email, string bestand, string hash, bool code, string pad)
        {
            ConfirmGeenLinkReden = "";
            string json = Post(CONFIRM_API + "/registreer", new Dictionary<string, string>
            {
                { "key", Sleutel() }, { "username", Gebruiker() }, { "email", email }, { "bestand", bestand },
                { "hash", hash }, { "code", code ? "1" : "0" }, { "lang", Taal() }
            });
            if (json == null || EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
            {
                ConfirmGeenLinkReden = json == null ? Onbereikbaar() : Fout(json);
                Log("confirm: registreren " + email + ": " + (json == null ? laatsteFout : LaatsteFoutcode));
                return "";
            }
            Bevestiging b = ConfirmUitJson(json);
            b.Email = email; b.Bestand = bestand; b.Hash = hash; b.Pad = pad ?? ""; b.Gebruiker = Gebruiker(); b.Status = "open";
            List<Bevestiging> lijst = ConfirmLijst();
            lijst.Add(b);
            ConfirmBewaar(lijst);
            Log("confirm: " + bestand + " v" + b.Versie + " aan " + email + " geregistreerd");
            return ConfirmLink(b);
        }

        /// <summary>
        /// Haalt de verzendingen van de licentie en hun reacties op en bewaart ze hier. Geeft het aantal, of -1
        /// met een melding. Bij een nieuwe reactie komt het verslag naast het document als de licentie dat wil.
        /// </summary>
        public static int ConfirmOphalen(out string melding)
        {
            melding = "";
            string json = Get(CONFIRM_API + "/ophalen?key=" + Uri.EscapeDataString(Sleutel()) + "&username=" + Uri.EscapeDataString(Gebruiker()));
            if (json == null) { melding = Onbereikbaar(); return -1; }
            if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true") { melding = Fout(json); return -1; }
            string kop = ZonderLijst(json, "bevestigingen");
            ConfirmPdfAutoBewaar(kop);
            BewaarConfirmAkkoord(kop);
            WriteReg("ConfirmTeller", EvrizaCloudLicense.JsonWaarde(kop, "teller"));
            WriteReg("ConfirmFairUse", EvrizaCloudLicense.JsonWaarde(kop, "fair_use"));
            List<Bevestiging> oud = ConfirmLijst(), nieuw = new List<Bevestiging>();
            List<string> gereageerd = new List<string>();
            foreach (string obj in JsonObjecten(json, "bevestigingen"))
            {
                Bevestiging b = ConfirmUitJson(obj);
                Bevestiging o = oud.Find(x => x.Token == b.Token);
                if (o != null)
                {
                    b.Pad = o.Pad;
                    b.TekenbladPad = o.TekenbladPad;
                    if (!Gereageerd(o.Status) && Gereageerd(b.Status)) gereageerd.Add(b.Token);
                }
                nieuw.Add(b);
            }
            ConfirmBewaar(nieuw);
            if (ConfirmPdfAutomatisch()) ConfirmPdfNaastDocument(gereageerd, nieuw);
            Log("confirm: " + nieuw.Count + " verzending(en) opgehaald, " + gereageerd.Count + " nieuwe reactie(s)");
            return nieuw.Count;
        }

        /// <summary>De bewaarde verzendingen (van de laatste keer ophalen, plus wat hier sindsdien geregistreerd is).</summary>
        public static List<Bevestiging> ConfirmLijst()
        {
            List<Bevestiging> lijst = new List<Bevestiging>();
            try
            {
                if (File.Exists(ConfirmPad()))
                    foreach (string obj in JsonObjecten(File.ReadAllText(ConfirmPad(), Encoding.UTF8), "bevestigingen"))
                        lijst.Add(ConfirmUitJson(obj));
            }
            catch (Exception ex) { Log("confirm: lijst: " + ex.Message); }
            return lijst;
        }

        private static Bevestiging ConfirmUitJson(string obj)
        {
            Bevestiging b = new Bevestiging
            {
                Token = JsonTekst(obj, "token"), Email = JsonTekst(obj, "email"), Bestand = JsonTekst(obj, "bestand"),
                Hash = JsonTekst(obj, "hash"), Status = JsonTekst(obj, "status"), Verzonden = JsonTekst(obj, "verzonden"),
                Gereageerd = JsonTekst(obj, "gereageerd"), Opmerking = JsonTekst(obj, "opmerking"), Ingetrokken = JsonTekst(obj, "ingetrokken"),
                IngetrokkenDoor = JsonTekst(obj, "ingetrokken_door"), Gebruiker = JsonTekst(obj, "gebruiker"), Herinnerd = JsonTekst(obj, "herinnerd"),
                TekenUitkomst = JsonTekst(obj, "teken_uitkomst"), TekenbladPad = JsonTekst(obj, "tekenblad_pad"), Pad = JsonTekst(obj, "pad"),
                Stempel = JsonTekst(obj, "stempel") == "behandeld" ? ConfirmStempelStaat.Behandeld : ConfirmStempelStaat.Geen
            };
            int.TryParse(EvrizaCloudLicense.JsonWaarde(obj, "versie"), out b.Versie);
            return b;
        }

        private static void ConfirmBewaar(List<Bevestiging> lijst)
        {
            StringBuilder j = new StringBuilder("{\"bevestigingen\":[");
            foreach (Bevestiging b in lijst)
            {
                if (j[j.Length - 1] != '[') j.Append(',');
                j.Append("{\"token\":").Append(JsonQ(b.Token)).Append(",\"email\":").Append(JsonQ(b.Email)).Append(",\"bestand\":").Append(JsonQ(b.Bestand))
                 .Append(",\"hash\":").Append(JsonQ(b.Hash)).Append(",\"versie\":").Append(b.Versie).Append(",\"status\":").Append(JsonQ(b.Status))
                 .Append(",\"verzonden\":").Append(JsonQ(b.Verzonden)).Append(",\"gereageerd\":").Append(JsonQ(b.Gereageerd))
                 .Append(",\"opmerking\":").Append(JsonQ(b.Opmerking)).Append(",\"ingetrokken\":").Append(JsonQ(b.Ingetrokken))
                 .Append(",\"ingetrokken_door\":").Append(JsonQ(b.IngetrokkenDoor)).Append(",\"gebruiker\":").Append(JsonQ(b.Gebruiker))
                 .Append(",\"herinnerd\":").Append(JsonQ(b.Herinnerd)).Append(",\"teken_uitkomst\":").Append(JsonQ(b.TekenUitkomst))
                 .Append(",\"stempel\":").Append(JsonQ(b.Stempel == ConfirmStempelStaat.Behandeld ? "behandeld" : ""))
                 .Append(",\"tekenblad_pad\":").Append(JsonQ(b.TekenbladPad)).Append(",\"pad\":").Append(JsonQ(b.Pad)).Append('}');
            }
            Directory.CreateDirectory(AppDataMap());
            File.WriteAllText(ConfirmPad(), j.Append("]}").ToString(), Encoding.UTF8);
        }

        // Een verzending hier bijwerken, tot het volgende ophalen.
        private static void ConfirmBijwerken(string token, Action<Bevestiging> wijziging)
        {
            List<Bevestiging> lijst = ConfirmLijst();
            Bevestiging b = lijst.Find(x => x.Token == token);
            if (b == null) return;
            wijziging(b);
            ConfirmBewaar(lijst);
        }

        private static string UtcNu() { return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        /// <summary>Trekt een open verzoek in; alleen wie het verstuurde mag dat (de server beslist).</summary>
        public static bool ConfirmIntrekken(string token, out string melding)
        {
            melding = "";
            string json = Post(CONFIRM_API + "/intrekken", new Dictionary<string, string>
            {
                { "key", Sleutel() }, { "username", Gebruiker() }, { "token", token }
            });
            if (json == null) { melding = Onbereikbaar(); return false; }
            if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
            {
                melding = Fout(json);
                Log("confirm: intrekken: " + LaatsteFoutcode);
                return false;
            }
            ConfirmBijwerken(token, b => { b.Status = "ingetrokken"; b.Ingetrokken = UtcNu(); b.IngetrokkenDoor = Gebruiker(); });
            Log("confirm: verzoek ingetrokken");
            return true;
        }

        /// <summary>Onthoudt dat de ontvanger (per mail) aan het verzoek is herinnerd, hier en op de server.</summary>
        public static void ConfirmHerinnerd(string token)
        {
            string op = UtcNu();
            ConfirmBijwerken(token, b => b.Herinnerd = op);
            string json = Post(CONFIRM_API + "/herinnerd", new Dictionary<string, string>
            {
                { "key", Sleutel() }, { "username", Gebruiker() }, { "token", token }
            });
            Log("confirm: herinnerd" + (json == null ? " (server niet bereikt)" : ""));
        }

        private static int Getal(string naam)
        {
            int n;
            return int.TryParse(ReadReg(naam), out n) ? n : 0;
        }

        /// <summary>Hoeveel deze gebruiker het afgelopen jaar met Confirm verstuurde, volgens de server.</summary>
        public static int ConfirmTeller() { return Getal("ConfirmTeller"); }

        /// <summary>Het aantal per gebruiker per jaar (fair use) van de licentie.</summary>
        public static int ConfirmFairUse() { return Getal("ConfirmFairUse"); }

        public static string ConfirmStatusTekst(string status)
        {
            return status == "getekend" ? Tekst("SR_CONFIRM_ST_GETEKEND", "Approved and signed") : PdfStatus(PdfTeksten(), status);
        }

        /// <summary>Wat de ondertekening van een akkoord opleverde; leeg als er niet ondertekend is.</summary>
        public static string ConfirmTekenTekst(Bevestiging b)
        {
            if (b == null || b.TekenUitkomst.Length == 0) return "";
            return b.TekenUitkomst == "goed" ? Tekst("SR_CONFIRM_TEKEN_GOED", "ondertekend; de handtekening klopt")
                : Tekst("SR_CONFIRM_TEKEN_FOUT", "ondertekend, maar de handtekening klopt niet");
        }

        // ===========================================================
        // Kaarten (pdf) met een wachtwoord, om op een veilige plek te bewaren
        // ===========================================================

        public static void NoodkaartPdf(string wachtwoord, string pad)
        {
            Kaart(pad, Tekst("SR_NOODKAART_TITEL", "Noodkaart: organisatiewachtwoord"), wachtwoord,
                Tekst("SR_NOODKAART_UITLEG", "Met dit wachtwoord sluit u een nieuwe pc aan op het wachtwoordportaal van uw licentie. Evriza kent het niet en kan het niet terughalen. Bewaar deze kaart op een veilige plek."));
        }

        public static void ReservekaartPdf(string wachtwoord, string pad)
        {
            Kaart(pad, Tekst("SR_RESERVEKAART_TITEL", "Reservewachtwoord SendReady"), wachtwoord,
                Tekst("SR_RESERVEKAART_UITLEG", "Met dit wachtwoord zet u de reservekopie van uw adressen terug, bijvoorbeeld op een nieuwe pc. Evriza kent het niet en kan het niet terughalen. Bewaar deze kaart op een veilige plek."));
        }

        public static void SamenkaartPdf(string wachtwoord, string pad)
        {
            Kaart(pad, Tekst("SR_SAMENKAART_TITEL", "Organisatie- en reservewachtwoord"), wachtwoord,
                Tekst("SR_SAMENKAART_UITLEG", "Dit wachtwoord is het organisatiewachtwoord van uw licentie en ook het reservewachtwoord van de reservekopie van uw adressen. Evriza kent het niet en kan het niet terughalen. Bewaar deze kaart op een veilige plek."));
        }

        private static void Kaart(string pad, string titel, string wachtwoord, string uitleg)
        {
            TalbeNia.PDFLibrary pdf = new TalbeNia.PDFLibrary();
            try
            {
                pdf.UnlockKey(FB.debenukey);
                pdf.SetMeasurementUnits(0);
                pdf.SetOrigin(1);
                pdf.SetPageDimensions(595.28, 841.89);
                int gewoon = pdf.AddStandardFont(4), vet = pdf.AddStandardFont(5), vast = pdf.AddStandardFont(0);
                pdf.SelectFont(vet);
                pdf.SetTextSize(16);
                pdf.DrawText(64, 90, titel);
                pdf.SelectFont(vast);
                pdf.SetTextSize(14);
                pdf.DrawText(64, 130, wachtwoord);
                pdf.SelectFont(gewoon);
                pdf.SetTextSize(10);
                double y = 170;
                string bedrijf = EvrizaCloudLicense.Bedrijf();
                foreach (string regel in Afbreken(pdf, uitleg + (bedrijf.Length > 0 ? " (" + bedrijf + ")" : "") + " " + DateTime.Now.ToString("d", SchermCultuur()), 467))
                {
                    pdf.DrawText(64, y, regel);
                    y += 14;
                }
                pdf.SetInformation(2, titel);
                if (pdf.SaveToFile(pad) != 1) throw new IOException("de pdf kon niet worden bewaard: " + Path.GetFileName(pad));
                Log("kaart bewaard: " + titel);
            }
            finally { pdf.ReleaseLibrary(); }
        }

        // ===========================================================
        // RSA met OAEP-SHA256: RSACng is er alleen onder Windows
        // ===========================================================

        private static RSA NieuweRsa(int bits)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return bits > 0 ? new RSACng(bits) : new RSACng();
            return new BcRsa(bits);
        }

        /// <summary>RSA van BouncyCastle, met de OAEP-SHA256 die Mono niet heeft.</summary>
        private sealed class BcRsa : RSA
        {
            private RsaKeyParameters openbaar;
            private RsaPrivateCrtKeyParameters prive;

            public BcRsa(int bits)
            {
                if (bits <= 0) return;
                RsaKeyPairGenerator g = new RsaKeyPairGenerator();
                g.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), new SecureRandom(), bits, 100));
                AsymmetricCipherKeyPair paar = g.GenerateKeyPair();
                openbaar = (RsaKeyParameters)paar.Public;
                prive = (RsaPrivateCrtKeyParameters)paar.Private;
                KeySizeValue = bits;
            }

            private static byte[] Vast(BigInteger getal, int lengte)
            {
                byte[] b = getal.ToByteArrayUnsigned();
                if (b.Length >= lengte) return b;
                byte[] uit = new byte[lengte];
                Buffer.BlockCopy(b, 0, uit, lengte - b.Length, b.Length);
                return uit;
            }

            public override RSAParameters ExportParameters(bool includePrivateParameters)
            {
                int n = (openbaar.Modulus.BitLength + 7) / 8, h = (n + 1) / 2;
                RSAParameters p = new RSAParameters { Modulus = Vast(openbaar.Modulus, n), Exponent = openbaar.Exponent.ToByteArrayUnsigned() };
                if (!includePrivateParameters) return p;
                if (prive == null) throw new CryptographicException("geen privésleutel");
                p.D = Vast(prive.Exponent, n);
                p.P = Vast(prive.P, h);
                p.Q = Vast(prive.Q, h);
                p.DP = Vast(prive.DP, h);
                p.DQ = Vast(prive.DQ, h);
                p.InverseQ = Vast(prive.QInv, h);
                return p;
            }

            public override void ImportParameters(RSAParameters p)
            {
                Func<byte[], BigInteger> g = b => new BigInteger(1, b);
                openbaar = new RsaKeyParameters(false, g(p.Modulus), g(p.Exponent));
                prive = p.D == null ? null : new RsaPrivateCrtKeyParameters(g(p.Modulus), g(p.Exponent), g(p.D), g(p.P), g(p.Q), g(p.DP), g(p.DQ), g(p.InverseQ));
                KeySizeValue = openbaar.Modulus.BitLength;
            }

            private byte[] Oaep(bool versleutel, byte[] data, RSAEncryptionPadding padding)
            {
                if (padding != RSAEncryptionPadding.OaepSHA256) throw new CryptographicException("alleen OAEP-SHA256");
                OaepEncoding oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
                oaep.Init(versleutel, versleutel ? (ICipherParameters)openbaar : prive);
                return oaep.ProcessBlock(data, 0, data.Length);
            }

            public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding) { return Oaep(true, data, padding); }
            public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding) { return Oaep(false, data, padding); }
        }

        // ===========================================================
        // Soorten
        // ===========================================================

        public class AdresGegevens
        {
            public string Laag = "persoon";
            public int AfdelingId;
            public string Afdeling = "", Naam = "", Bedrijf = "";
            public bool Mag = true;

            /// <summary>Hoe het adres heet op het scherm: naam en bedrijf, zover bekend.</summary>
            public string Weergave()
            {
                return Naam.Length > 0 && Bedrijf.Length > 0 ? Naam + " (" + Bedrijf + ")" : Naam + Bedrijf;
            }
        }

        public class LicentieAdres
        {
            public string Email = "", Naam = "", Bedrijf = "", Laag = "", Afdeling = "", GezetOp = "", VerwijderdOp = "", Wachtwoord = "", Door = "";
            public int AfdelingId, Versie;
            public bool Uitgenodigd, Mag, Wees;
        }

        public class Afdeling
        {
            public int Id;
            public string Naam = "";
            public bool Beheer, Lid;
        }

        public class Collega
        {
            public string Gebruiker = "", Naam = "", Afdeling = "";
        }

        /// <summary>Of het kantoor de reactie al van zijn stempel voorzag.</summary>
        public enum ConfirmStempelStaat { Geen, Behandeld }

        /// <summary>Een verzending met Confirm: het document, de ontvanger en zijn reactie (tijden in UTC).</summary>
        public class Bevestiging
        {
            public string Token = "", Email = "", Bestand = "", Hash = "", Status = "", Verzonden = "", Gereageerd = "", Opmerking = "",
                Ingetrokken = "", IngetrokkenDoor = "", Gebruiker = "", Herinnerd = "", TekenUitkomst = "", TekenbladPad = "", Pad = "";
            public int Versie;
            public ConfirmStempelStaat Stempel;
        }

        public enum StartStap { Overeenkomst, Sleutel, Proefrit, CollegasKlanten, Bevestigingen }

        /// <summary>De stand van deze pc in het portaal; SendReady noemt Klaar ook Gekoppeld, Wacht Wachtend en OrgNodig Nodig.</summary>
        public enum PcStand { Klaar, Wacht, OrgNodig, SleutelNodig, Gekoppeld = Klaar, Wachtend = Wacht, Nodig = OrgNodig }

        public enum PdfBesluit { GeenPortaal, Wachtwoord, WeigerenZonderSleutel, WeigerenKwijt, WeigerenNieuw, WachtOpOphalen }
    }
}
