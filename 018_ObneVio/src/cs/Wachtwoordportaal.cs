/*
 * Manages portal addresses for one user, talking to the portal server and keeping local state in
 * step. Each write operation sends a form via Post and treats a null reply as "server
 * unreachable". Edits, deletes and moves then try InWachtrij and, if that accepts, report a
 * deferred success; Terughalen and Verwijderen fail or only log instead. Successful replies are
 * checked for "ok" equal to "true", and several also refresh rights, departments and names in the
 * registry, so the rights queries below still work offline. A scan of the per-address registry
 * keys feeds the wipe routine, which runs when the seat or the trial ends. Adresbeheer keeps its
 * last list in a file for offline viewing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio
{
    public static partial class Wachtwoordportaal
    {
        // Een adres aanpassen: mail, weergavenaam, bedrijf, soort en afdeling.
        public static bool Bewerken(string email, string naam, string bedrijf, string laag, int afdelingId, out string melding)
        {
            // Every out value is assigned before the try, so the exception path below only has to
            // overwrite melding.
            melding = "";
            try
            {
                // Null naam and bedrijf become "" here, in the queued arguments and in the local
                // mirror, so all three agree. laag and afdelingId are passed through unchanged.
                var vr = new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "email", email },
                    { "naam", naam ?? "" },
                    { "bedrijf", bedrijf ?? "" },
                    { "laag", laag },
                    { "afdeling_id", afdelingId.ToString() }
                };
                // Cleared before posting, so a caller that reads LaatsteUitgesteld afterwards sees
                // only what this call's path set.
                LaatsteUitgesteld = false;
                // A null reply means the server was not reached; any reply text, even an error,
                // goes on to the "ok" check below.
                string json = Post(API_BASE + "/adres", vr);
                if (json == null)
                {
                    // The queue gets the same five fields in the same order as the form, with
                    // afdelingId as text. If the queue accepts, the local copy is updated at once
                    // through ZetLokaalNaToevoegen and the call counts as a success with the
                    // deferred message.
                    if (InWachtrij("bewerken", new string[] { email, naam ?? "", bedrijf ?? "", laag, afdelingId.ToString() }))
                    { ZetLokaalNaToevoegen(email, naam, bedrijf, laag, afdelingId); melding = Uitgesteld(); return true; }
                    // Offline and not queued: nothing has changed locally or on the server.
                    melding = Onbereikbaar(); return false;
                }
                // Any value of "ok" other than the literal "true", including a missing one, counts
                // as a refusal. The server's code is logged but not shown to the user.
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json); Log("bewerken " + email + ": " + JsonTekst(json, "code")); return false;
                }
                // After the server agrees, the local record is overwritten field by field.
                // Afdeling is cleared first so that an id with no matching department leaves an
                // empty name, not the old one.
                var ag = GegevensVan(email);
                ag.Naam = naam ?? ""; ag.Bedrijf = bedrijf ?? ""; ag.Laag = laag; ag.AfdelingId = afdelingId; ag.Afdeling = "";
                // The loop does not break, so if several departments share an id, the last match
                // gives the name. An id of 0 normally matches nothing and leaves Afdeling empty.
                foreach (var af in Afdelingen()) if (af.Id == afdelingId) ag.Afdeling = af.Naam;
                ZetGegevens(email, ag);
                // The department id is added only when positive. For example, laag "team" with id
                // 7 logs "team #7", and with id 0 logs just "team".
                Log("bewerken " + email + ": " + laag + (afdelingId > 0 ? " #" + afdelingId : ""));
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }

        // Meerdere adressen verwijderen, alleen alles in de eigen laag (de server doet de controle).
        public static bool VerwijderenMeer(IList<string> emails, out int aantal, out int fouten, out string melding)
        {
            // aantal and fouten start at 0, so a failed parse later or an early return reports
            // zero.
            aantal = fouten = 0; melding = "";
            LaatsteUitgesteld = false;
            try
            {
                // The server gets the addresses joined with newlines, while the queue below stores
                // them joined with commas. The two formats are not interchangeable.
                string json = Post(API_BASE + "/verwijderen", new Dictionary<string, string>
                {
                    { "key", Sleutel() }, { "username", Gebruiker() }, { "emails", string.Join("\n", emails) }
                });
                if (json == null)
                {
                    // Offline: de ingreep gaat in de wachtrij.
                    if (InWachtrij("verwijderen", new string[] { string.Join(",", emails) }))
                    { aantal = emails.Count; melding = Uitgesteld(); return true; }
                    melding = Onbereikbaar(); return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json); Log("verwijderen (meer): " + JsonTekst(json, "code")); return false;
                }
                // A missing or non-numeric "aantal" or "fouten" leaves the value at 0. No TryParse
                // result is checked.
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "aantal"), out aantal);
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "fouten"), out fouten);
                // Partial failure still returns true. The caller tells it apart from full success
                // only by fouten > 0 and the message built from the server code.
                if (fouten > 0) melding = FoutCode(JsonTekst(json, "code"));
                Log("verwijderen (meer): " + aantal + " gelukt, " + fouten + " mislukt");
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }

        // Adressen uit de prullenbak terughalen.
        public static bool Terughalen(IList<string> emails, out int aantal, out string melding)
        {
            // Unlike the other write calls, this one does not reset LaatsteUitgesteld and never
            // queues: offline it simply fails.
            aantal = 0; melding = "";
            try
            {
                // The restore goes to the same endpoint as edits and moves. The extra field
                // "terughalen" set to "1" is what marks it as a restore.
                string json = Post(API_BASE + "/adres", new Dictionary<string, string>
                {
                    { "key", Sleutel() }, { "username", Gebruiker() },
                    { "emails", string.Join("\n", emails) }, { "terughalen", "1" }
                });
                if (json == null) { melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true") { melding = Fout(json); return false; }
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "aantal"), out aantal);
                // The log compares the server's count with the requested count. For example, "3
                // van 5" means two addresses were not restored.
                Log("terughalen uit de prullenbak: " + aantal + " van " + emails.Count);
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }

        // Meerdere adressen verplaatsen naar een laag, alleen alles in de eigen laag.
        public static bool VerplaatsenMeer(IList<string> emails, string laag, int afdelingId, out int aantal, out int fouten, out string melding)
        {
            aantal = fouten = 0; melding = "";
            LaatsteUitgesteld = false;
            try
            {
                // Same endpoint as Bewerken, but with a newline-joined "emails" field and no name
                // or company fields.
                string json = Post(API_BASE + "/adres", new Dictionary<string, string>
                {
                    { "key", Sleutel() }, { "username", Gebruiker() },
                    { "emails", string.Join("\n", emails) }, { "laag", laag }, { "afdeling_id", afdelingId.ToString() }
                });
                if (json == null)
                {
                    // The queue stores the comma-joined list, the layer and the id as text, in
                    // that order.
                    if (InWachtrij("verplaatsen", new string[] { string.Join(",", emails), laag, afdelingId.ToString() }))
                    {
                        // Lokaal alvast de nieuwe laag in beeld, zodat de ingreep ook vandaag
                        // al klopt in het overzicht.
                        foreach (var em in emails)
                        {
                            // Each address's local record gets the new layer and department, with
                            // the same last-match name lookup as in Bewerken.
                            var vg = GegevensVan(em);
                            vg.Laag = laag; vg.AfdelingId = afdelingId; vg.Afdeling = "";
                            foreach (var af in Afdelingen()) if (af.Id == afdelingId) vg.Afdeling = af.Naam;
                            ZetGegevens(em, vg);
                        }
                        aantal = emails.Count; melding = Uitgesteld(); return true;
                    }
                    melding = Onbereikbaar(); return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json); Log("verplaatsen (meer): " + JsonTekst(json, "code")); return false;
                }
                // Counts come from the server. An unparsable value stays 0.
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "aantal"), out aantal);
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "fouten"), out fouten);
                if (fouten > 0) melding = FoutCode(JsonTekst(json, "code"));
                // Lokale spiegel bijwerken, zodat het overzicht ze meteen in de nieuwe laag toont.
                foreach (var em in emails)
                {
                    // The local mirror is updated for each address in the request list, after the
                    // server reply and whatever the counts say.
                    var vg = GegevensVan(em);
                    vg.Laag = laag; vg.AfdelingId = afdelingId; vg.Afdeling = "";
                    foreach (var af in Afdelingen()) if (af.Id == afdelingId) vg.Afdeling = af.Naam;
                    ZetGegevens(em, vg);
                }
                // Example log for layer "team", id 7, four moved and one failed: "naar team #7: 4
                // gelukt, 1 mislukt".
                Log("verplaatsen (meer) naar " + laag + (afdelingId > 0 ? " #" + afdelingId : "") + ": " + aantal + " gelukt, " + fouten + " mislukt");
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }

        // Een adres verwijderen; laag geeft terug uit welke laag het ging.
        public static bool VerwijderenUit(string email, out string laag, out string melding)
        {
            // All three outs are set before any work, so laag is "" on every failure path.
            laag = ""; melding = ""; LaatsteUitgesteld = false;
            try
            {
                string json = Post(API_BASE + "/verwijderen", new Dictionary<string, string>
                {
                    { "key", Sleutel() }, { "username", Gebruiker() }, { "email", email }
                });
                if (json == null)
                {
                    // When queued, the layer is taken from the local mirror, because no server
                    // reply exists to say where the address was.
                    if (InWachtrij("verwijderen", new string[] { email })) { laag = GegevensVan(email).Laag; melding = Uitgesteld(); return true; }
                    melding = Onbereikbaar(); return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json); Log("verwijderen " + email + ": " + JsonTekst(json, "code")); return false;
                }
                // On success the layer comes from the server's reply, not the local mirror.
                laag = JsonTekst(json, "laag");
                // "weg" equal to "true" means the address is gone entirely. Any other value is
                // logged as still held by others.
                Log("verwijderen " + email + ": " + laag + (EvrizaCloudLicense.JsonWaarde(json, "weg") == "true" ? ", weg" : ", nog bij anderen"));
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }


        // ------------------------------------------------------------------
        // Rechten, lokaal bewaard.

        // Of deze gebruiker adressen mag beheren.
        public static bool MagBeheer() { return ReadReg("WwpMagBeheer") != "0"; }

        // Of deze gebruiker de hele organisatie mag beheren.
        public static bool MagLicentie() { return ReadReg("WwpMagLicentie") != "0"; }

        public static string Gebruikersnaam() { return Gebruiker(); }
        // Mijn weergavenaam (uit de server).
        public static string MijnNaam() { return ReadReg("WwpIkNaam"); }

        // Of de server mij als organisatiebeheerder ziet.
        public static bool MijnOrgBeheerder() { return ReadReg("WwpIkOrg") == "1"; }

        /// <summary>
        /// Returns the stored WwpOpgehaald value unchanged. LokaalWissen empties it.
        /// </summary>
        public static string OpgehaaldOp() { return ReadReg("WwpOpgehaald"); }
        // Een korte samenvatting van de eigen rechten.
        public static string RechtenTekst()
        {
            // A department the user manages is listed only under "beheert", even if the user is
            // also a member, because of the else-if.
            var beheert = new List<string>();
            var lidVan = new List<string>();
            foreach (var af in Afdelingen())
            {
                if (af.Beheer) beheert.Add(af.Naam);
                else if (af.Lid) lidVan.Add(af.Naam);
            }
            // Built entirely from local values, so it can be shown while offline.
            return "gebruiker " + Gebruiker()
                 + ", organisatiebeheerder " + JaNee(MijnOrgBeheerder())
                 + ", hele organisatie " + JaNee(MagLicentie())
                 + ", adresbeheer " + JaNee(MagBeheer())
                 + ", geen beheerders (iedereen alles) " + JaNee(Iedereen())
                 + ", beheert " + (beheert.Count > 0 ? string.Join("/", beheert) : "geen afdeling")
                 + ", lid van " + (lidVan.Count > 0 ? string.Join("/", lidVan) : "geen afdeling");
        }

        // De keuzes die deze gebruiker heeft voor een soort.
        private static string KeuzesTekst()
        {
            // "alleen ik" is always the first choice. For example, managing Sales with MagLicentie
            // true gives "alleen ik/Sales/hele organisatie".
            var delen = new List<string> { "alleen ik" };
            foreach (var af in Afdelingen()) if (af.Beheer) delen.Add(af.Naam);
            if (MagLicentie()) delen.Add("hele organisatie");
            return string.Join("/", delen);
        }

        private static string JaNee(bool b) { return b ? "ja" : "nee"; }

        // De afdelingen (raw json) bewaren, zodat ze ook offline in de keuzelijsten staan.
        private static void BewaarAfdelingen(string json)
        {
            // The department list is stored as raw text on each call, so departments missing from
            // the reply overwrite the earlier list.
            string raw = JsonTekst(json, "afdelingen");
            WriteReg("WwpAfdelingen", raw);
            // Wie ik ben volgens de server.
            if (json.Contains("\"ik_org\""))
            {
                WriteReg("WwpIkNaam", JsonTekst(json, "ik_naam"));
                WriteReg("WwpIkOrg", EvrizaCloudLicense.JsonWaarde(json, "ik_org") == "1" ? "1" : "0");
            }
            // An empty value leaves the stored flag untouched. Any non-empty value other than "1"
            // is stored as "0".
            string gp = EvrizaCloudLicense.JsonWaarde(json, "iedereen");
            if (gp.Length > 0) WriteReg("WwpIedereen", gp == "1" ? "1" : "0");
            // Alleen met gegevens overschrijven.
            if (json.Contains("\"org_beheerders\""))
            {
                WriteReg("WwpOrgBeheerders", JsonTekst(json, "org_beheerders"));
                WriteReg("WwpNamen", JsonTekst(json, "namen"));
            }
        }

        // De afdelingen waar ik lid van ben of die ik beheer.
        public static List<Afdeling> MijnAfdelingen()
        {
            var lijst = new List<Afdeling>();
            foreach (var af in Afdelingen()) if (af.Lid || af.Beheer) lijst.Add(af);
            return lijst;
        }

        // Organisatiebeheerders met hun naam, als die bekend is en anders luidt.
        public static List<string> OrgBeheerders()
        {
            // Case-insensitive, so a user name matches regardless of case in the two stored lists.
            var namen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // WwpNamen holds ';'-separated "user|name" pairs. Entries with no '|', or with '|'
            // first (an empty user), are skipped, and a repeated user keeps its last name.
            foreach (var deel in ReadReg("WwpNamen").Split(';'))
            {
                int p = deel.IndexOf('|');
                if (p > 0) namen[deel.Substring(0, p)] = deel.Substring(p + 1);
            }
            var uit = new List<string>();
            // WwpOrgBeheerders is comma-separated. Empty parts, such as those from a trailing
            // comma, are skipped after trimming.
            foreach (var part in ReadReg("WwpOrgBeheerders").Split(','))
            {
                string g = part.Trim();
                if (g.Length == 0) continue;
                string naam;
                // The name is added only when it is non-empty and differs from the user name (a
                // case-sensitive test). For example, "jan" with name "Jan B" gives "Jan B (jan)",
                // and "jan" with name "jan" stays "jan".
                uit.Add(namen.TryGetValue(g, out naam) && naam.Length > 0 && naam != g ? naam + " (" + g + ")" : g);
            }
            return uit;
        }

        // De rechten lokaal bewaren, zodat ze ook offline gelden.
        private static void BewaarRechten(string json, string sleutelBeheer, string sleutelLicentie)
        {
            // The key names come from the caller, so one routine can store rights read from
            // differently named reply fields.
            string b = EvrizaCloudLicense.JsonWaarde(json, sleutelBeheer);
            string l = EvrizaCloudLicense.JsonWaarde(json, sleutelLicentie);
            // An empty value keeps the earlier stored right. Only "1" or "true" grants, and
            // anything else stores "0".
            if (b.Length > 0) WriteReg("WwpMagBeheer", (b == "1" || b == "true") ? "1" : "0");
            if (l.Length > 0) WriteReg("WwpMagLicentie", (l == "1" || l == "true") ? "1" : "0");
        }

        // ------------------------------------------------------------------
        // Scan: wat er nu lokaal aan portaaladressen bestaat.

        private static string Regel(string email)
        {
            try
            {
                // Each address has its own subkey under the profile path, and the line is held in
                // a value named after the address itself.
                using (var sleutel = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr\\" + email))
                {
                    // A missing key, a missing value, or any registry error all come back as "",
                    // which callers treat as "no local line".
                    if (sleutel == null) return "";
                    return Wachtwoordveld.RegelLezen(sleutel.GetValue(email) as string ?? "");
                }
            }
            catch (Exception) { return ""; }
        }

        public static List<string> LokaleAdressen()
        {
            var gevonden = new List<string>();
            try
            {
                // Opened writable because keys without a readable line are deleted during the
                // scan.
                using (var map = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr", true))
                {
                    if (map == null) return gevonden;
                    // GetSubKeyNames returns a snapshot array, so deleting subkeys inside the loop
                    // does not disturb the loop.
                    foreach (string naam in map.GetSubKeyNames())
                    {
                        if (Regel(naam).Length > 0)
                        {
                            // Addresses are returned in lower case, matching the keys used by
                            // PortaalStanden and BeheerUitJson.
                            gevonden.Add(naam.ToLowerInvariant());
                        }
                        else
                        {
                            // Lege sleutel: opruimen.
                            try { map.DeleteSubKeyTree(naam, false); Log("lege registersleutel opgeruimd: " + naam); }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception) { }
            // On an error partway through, the addresses found so far are returned instead of an
            // empty list.
            return gevonden;
        }

        // Wat er nu lokaal van elk portaaladres staat, alleen voor regels met een geldige versie.
        public static Dictionary<string, string> PortaalStanden()
        {
            var uit = new Dictionary<string, string>();
            try
            {
                // Read-only here: unlike LokaleAdressen, this scan never deletes keys.
                using (var map = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr"))
                {
                    if (map == null) return uit;
                    foreach (string naam in map.GetSubKeyNames())
                    {
                        string r = Regel(naam);
                        // Lines whose MerkVersie is negative are left out, so they cannot show up
                        // as changes in LogStandWijzigingen.
                        if (MerkVersie(r) < 0) continue;
                        uit[naam.ToLowerInvariant()] = StandTekst(r);
                    }
                }
            }
            catch (Exception) { }
            return uit;
        }

        // Een vergelijking met een eerdere stand, voor het logboek: welke adressen
        // uit het register zijn verdwenen en welke anders staan.
        public static void LogStandWijzigingen(Dictionary<string, string> voor, string bron)
        {
            try
            {
                // The caller passes a PortaalStanden result taken before some action. null means
                // nothing was captured, and nothing is logged.
                if (voor == null) return;
                var nu = PortaalStanden();
                // Only earlier entries are walked, so addresses that appear after the action are
                // not logged. Keys on both sides are lower case, so the lookups match.
                foreach (var oud in voor)
                {
                    string nieuw;
                    // The extra warning is added only when the state text changes from "wachtwoord
                    // hier ja" to "wachtwoord hier nee".
                    if (!nu.TryGetValue(oud.Key, out nieuw)) Log("profiel " + oud.Key + ": weg uit het register (" + bron + ")");
                    else if (nieuw != oud.Value) Log("profiel " + oud.Key + ": " + oud.Value + " -> " + nieuw + " (" + bron + ")"
                        + (nieuw.Contains("wachtwoord hier nee") && oud.Value.Contains("wachtwoord hier ja") ? " LET OP: wachtwoord weg" : ""));
                }
            }
            catch (Exception ex) { Log("profiel: vergelijken mislukt: " + ex.Message); }
        }

        // De gebruiker staat niet meer op de licentie: lokaal wissen en de melding klaarzetten.
        private static void SeatVerwijderd()
        {
            // The timestamp is written after the wipe. LokaalWissen does not clear WwpSeatWeg, so
            // the marker stays until SeatVerwijderdGemeld empties it.
            LokaalWissen("SEAT VERWIJDERD: gebruiker staat niet meer op de licentie");
            WriteReg("WwpSeatWeg", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
        }

        // De proefgegevens wissen als de server zegt dat de proef voorbij is.
        internal static void ProefGewist()
        {
            // Same pattern as SeatVerwijderd, with its own marker value WwpProefWeg.
            LokaalWissen("PROEF VOORBIJ: de server heeft de proefgegevens gewist");
            WriteReg("WwpProefWeg", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A non-empty value means a trial wipe has happened and has not yet been acknowledged.
        /// </summary>
        public static string ProefGewistMelding() { return ReadReg("WwpProefWeg"); }

        /// <summary>
        /// Writing "" clears the pending message, so ProefGewistMelding returns empty afterwards.
        /// </summary>
        public static void ProefGewistGemeld() { WriteReg("WwpProefWeg", ""); }

        // Portaaladressen, organisatiesleutel, kopieen en bewaarde standen van deze pc wissen.
        private static void LokaalWissen(string waarom)
        {
            try
            {
                int aantal = 0;
                // Calling LokaleAdressen also deletes empty keys. Of the remaining addresses, only
                // those whose line IsPortaal accepts are removed and counted.
                foreach (string email in LokaleAdressen())
                    if (IsPortaal(Regel(email))) { VerwijderLokaal(email); aantal++; }
                OrgVergeet(waarom);
                // Each file is deleted in its own try, so one locked or missing copy does not stop
                // the others.
                foreach (string kopie in new string[] { Path.Combine(AppDataMap(), "wachtwoordportaal-reserve.json"), BeheerKopiePad(), WachtrijPad(), Path.Combine(AppDataMap(), "confirm.json") })
                {
                    try { if (File.Exists(kopie)) File.Delete(kopie); }
                    catch (Exception) { }
                }
                // Values are emptied rather than deleted. The seat and trial markers and
                // WwpKlantportaal are not in this list and survive the wipe.
                foreach (string waarde in new string[] { "WwpStand", "WwpTerugzetting", "WwpOrgSinds", "WwpIkNaam", "WwpIkOrg", "WwpAfdelingen", "WwpOrgBeheerders", "WwpNamen", "WwpMagBeheer", "WwpMagLicentie", "WwpSleutelAangemeld", "WwpOpgehaald", "WwpOphaalSig", "WwpOphaalSigOp", "WwpVwoAkkoord", "WwpVwoAkkoordOp", "WwpVwoDoor", "ConfirmSinds", "ConfirmStandaard", "ConfirmAkkoord", "ConfirmAkkoordOp" })
                    WriteReg(waarde, "");
                // If an exception escapes an earlier step, this summary is not logged and the
                // steps after that point are skipped.
                Log(waarom + "; " + aantal + " portaaladres(sen), de organisatiesleutel, Confirm en de kopieen zijn van deze pc gewist");
            }
            catch (Exception ex) { Log("lokaal wissen: " + ex.Message); }
        }

        // De melding van de schoning als die er ligt; leeg als er niets ligt.
        public static string SeatVerwijderdMelding() { return ReadReg("WwpSeatWeg"); }

        /// <summary>
        /// Empties the seat marker, so SeatVerwijderdMelding returns empty until the next wipe.
        /// </summary>
        public static void SeatVerwijderdGemeld() { WriteReg("WwpSeatWeg", ""); }

        // Een portaaladres lokaal verwijderen: delete uit het profiel.
        private static void VerwijderLokaal(string email)
        {
            // The profile is changed through ZetZonderSleutel first. The key is only deleted after
            // that.
            ZetZonderSleutel(email, false);
            try
            {
                // DeleteSubKeyTree with false does not throw when the key is already gone.
                using (var map = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr", true))
                { if (map != null) map.DeleteSubKeyTree(email, false); }
            }
            catch (Exception ex) { Log("lokaal verwijderen " + email + ": " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // Adres-beheer voor de eigenaar/afdelingsbeheerder en de organisatiebeheerder.

        // De lijst van adressen voor het adres-beheer, buiten de prullenbak.
        public static List<LicentieAdres> Adresbeheer(out List<Collega> collegas, out string melding)
        {
            // Convenience overload that throws away the managers list.
            List<Collega> beh;
            return Adresbeheer(out collegas, out beh, out melding);
        }

        /// <summary>
        /// Written by Adresbeheer only when the server sends a non-empty value, so an earlier URL
        /// remains otherwise.
        /// </summary>
        public static string KlantportaalUrl() { return ReadReg("WwpKlantportaal"); }

        // De weergavenaam van een gebruikersnaam, anders de gebruikersnaam zelf.
        public static string NaamVan(string gebruiker)
        {
            string n;
            // Looks the user up in the namen dictionary that BeheerUitJson fills. A null or
            // unknown user, or an empty name, returns the argument itself, which may be null.
            return namen.TryGetValue(gebruiker ?? "", out n) && n.Length > 0 ? n : gebruiker;
        }

        public static List<LicentieAdres> Adresbeheer(out List<Collega> collegas, out List<Collega> beheerders, out string melding)
        {
            // Shows the normal list, not the trash.
            return Adresbeheer(false, out collegas, out beheerders, out melding);
        }

        public static List<LicentieAdres> Adresbeheer(bool prullenbak, out List<Collega> collegas, out List<Collega> beheerders, out string melding)
        {
            melding = "";
            collegas = new List<Collega>();
            beheerders = new List<Collega>();
            // Cleared first, so a non-empty value after the call means the list came from the
            // offline copy.
            LaatsteBeheerUitKopie = "";
            try
            {
                if (!Beschikbaar()) { melding = Tekst("SR_PORTAAL_NIETBESCHIKBAAR", "Het wachtwoordportaal is niet beschikbaar."); return null; }
                // Pending queued actions are sent before fetching, so the list reflects them. This
                // is skipped while inWachtrij is set.
                if (!inWachtrij) WachtrijVerwerken();
                // Key and user name are URL-escaped. The trash flag is added only for the trash
                // view.
                string json = Get(API_BASE + "/ophalen?beheer=1" + (prullenbak ? "&prullenbak=1" : "") + "&key=" + Uri.EscapeDataString(Sleutel()) + "&username=" + Uri.EscapeDataString(Gebruiker()));
                if (json == null)
                {
                    // The trash view has no offline copy: it returns null with an empty message.
                    if (prullenbak) return null;
                    // The unreachable message is set even when the copy is shown below, so callers
                    // can get both a list and a warning.
                    melding = Onbereikbaar();
                    // Offline: de laatst opgehaalde stand nog tonen.
                    try
                    {
                        string kopie = BeheerKopiePad();
                        if (!File.Exists(kopie)) return null;
                        string opgeslagen = File.ReadAllText(kopie, Encoding.UTF8);
                        var uit = BeheerUitJson(opgeslagen, collegas, beheerders);
                        LaatsteBeheerUitKopie = ReadReg("WwpBeheerKopie");
                        Log("adresbeheer: portaal niet bereikbaar, kopie van " + LaatsteBeheerUitKopie + " getoond (" + uit.Count + " adressen)");
                        return uit;
                    }
                    catch (Exception) { return null; }
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true") { melding = Fout(json); return null; }
                // A successful online fetch refreshes stored rights, departments, names and the
                // customer-portal URL before the list is built.
                BewaarRechten(json, "mag_beheer", "mag_licentie");
                BewaarAfdelingen(json);
                string kp = JsonTekst(json, "klantportaal");
                if (kp.Length > 0) WriteReg("WwpKlantportaal", kp);
                if (!prullenbak)
                {
                    // De lijst bewaren voor offline inzage door de eigenaar/beheerder.
                    try
                    {
                        Directory.CreateDirectory(AppDataMap());
                        // The raw reply is saved, so the offline path can parse it with the same
                        // BeheerUitJson.
                        File.WriteAllText(BeheerKopiePad(), json, Encoding.UTF8);
                        // Day-month time without a year, for example "5-3 14:07". This is the text
                        // shown as the copy's date.
                        WriteReg("WwpBeheerKopie", DateTime.Now.ToString("d-M HH:mm"));
                    }
                    catch (Exception) { }
                }
                // The list passed back is parsed from the same reply that was just saved.
                return BeheerUitJson(json, collegas, beheerders);
            }
            catch (Exception ex) { melding = ex.Message; return null; }
        }
        // De beheerlijst uit een portaal-reactie (of de kopie): collegas, beheerders en adressen.
        private static List<LicentieAdres> BeheerUitJson(string json, List<Collega> collegas, List<Collega> beheerders)
        {
            // collegas holds ';'-separated "user|name|department" entries with optional trailing
            // fields. Entries with an empty user are skipped, and the caller's list is appended
            // to, not cleared.
            foreach (string deel in JsonTekst(json, "collegas").Split(';'))
            {
                string[] f = deel.Split('|');
                if (f.Length >= 1 && f[0].Length > 0) collegas.Add(new Collega { Gebruiker = f[0], Naam = f.Length > 1 ? f[1] : "", Afdeling = f.Length > 2 ? f[2] : "" });
            }
            // namen is shared static state and is rebuilt here on each parse, from either the live
            // reply or the copy, which NaamVan then reads.
            namen.Clear();
            foreach (string deel in JsonTekst(json, "namen").Split(';'))
            {
                string[] f = deel.Split('|');
                if (f.Length >= 2 && f[0].Length > 0) namen[f[0]] = f[1];
            }
            foreach (string deel in JsonTekst(json, "beheerders").Split(';'))
            {
                string[] f = deel.Split('|');
                if (f.Length >= 1 && f[0].Length > 0) beheerders.Add(new Collega { Gebruiker = f[0], Naam = f.Length > 1 ? f[1] : "", Afdeling = f.Length > 2 ? f[2] : "" });
            }
            // Each object in "ontvangers" becomes one address. Emails are lowercased, and entries
            // without one are skipped.
            var lijst = new List<LicentieAdres>();
            foreach (string deel in JsonObjecten(json, "ontvangers"))
            {
                string em = JsonTekst(deel, "email").ToLowerInvariant();
                if (em.Length == 0) continue;
                // Wachtwoord is always empty in the management list. Mag, Wees and Uitgenodigd are
                // true only for the exact value "1".
                var a = new LicentieAdres
                {
                    Email = em,
                    Door = JsonTekst(deel, "door"),
                    GezetOp = JsonTekst(deel, "gezet_op"),
                    Wachtwoord = "",
                    Naam = JsonTekst(deel, "naam"),
                    Bedrijf = JsonTekst(deel, "bedrijf"),
                    Laag = JsonTekst(deel, "laag"),
                    Afdeling = JsonTekst(deel, "afdeling"),
                    Mag = EvrizaCloudLicense.JsonWaarde(deel, "mag") == "1",
                    Wees = EvrizaCloudLicense.JsonWaarde(deel, "wees") == "1"
                };
                int aid;
                // AfdelingId is assigned only when the value parses, so it otherwise keeps its
                // default. A failed versie parse leaves 0.
                if (int.TryParse(EvrizaCloudLicense.JsonWaarde(deel, "afdeling_id"), out aid)) a.AfdelingId = aid;
                int.TryParse(EvrizaCloudLicense.JsonWaarde(deel, "versie"), out a.Versie);
                a.Uitgenodigd = EvrizaCloudLicense.JsonWaarde(deel, "uitgenodigd") == "1";
                a.VerwijderdOp = JsonTekst(deel, "verwijderd_op");
                lijst.Add(a);
            }
            return lijst;
        }

        // De adressen op de licentie die nog niet lokaal bij mij staan, met het wachtwoord als de server er een heeft.
        public static List<LicentieAdres> AdressenVanCollegas(out string melding)
        {
            // Unlike Adresbeheer, this fetch never falls back to a saved copy.
            melding = "";
            try
            {
                if (!Beschikbaar()) { melding = Tekst("SR_PORTAAL_NIETBESCHIKBAAR", "Het wachtwoordportaal is niet beschikbaar."); return null; }
                string json = Get(API_BASE + "/ophalen?key=" + Uri.EscapeDataString(Sleutel()) + "&username=" + Uri.EscapeDataString(Gebruiker()));
                if (json == null) { melding = Onbereikbaar(); return null; }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true") { melding = Fout(json); return null; }
                var uit = new List<LicentieAdres>();
                foreach (string deel in JsonObjecten(json, "ontvangers"))
                {
                    string em = JsonTekst(deel, "email").ToLowerInvariant();
                    // Addresses that already have a readable local registry line are treated as
                    // already the user's own and left out.
                    if (em.Length == 0 || Regel(em).Length > 0) continue; // al van mij
                    var a = new LicentieAdres { Email = em, Door = JsonTekst(deel, "door"), GezetOp = JsonTekst(deel, "gezet_op") };
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(deel, "versie"), out a.Versie);
                    a.Uitgenodigd = EvrizaCloudLicense.JsonWaarde(deel, "uitgenodigd") == "1";
                    // Only a version above 0 has a blob to decrypt. Version 0 gets an empty
                    // password, which makes Overnemen invite instead.
                    a.Wachtwoord = a.Versie > 0 ? Ontsleutel(JsonTekst(deel, "blob")) : "";
                    uit.Add(a);
                }
                return uit;
            }
            catch (Exception ex) { melding = ex.Message; return null; }
        }

        // Een aangeboden adres overnemen: met wachtwoord direct lokaal zetten, zonder wachtwoord via een uitnodiging.
        public static bool Overnemen(LicentieAdres a, out string melding)
        {
            melding = "";
            // Requires a non-null Wachtwoord. A non-empty one is written locally through ZetMerk
            // without any server call.
            if (a.Wachtwoord.Length > 0)
            {
                ZetMerk(a.Email, a.Wachtwoord, a.Versie, a.GezetOp);
                Log("overnemen " + a.Email + ": met wachtwoord (versie " + a.Versie + ")");
                return true;
            }
            string weg;
            int versie;
            // With no password the address goes through Uitnodigen instead. Its removal and
            // version outputs are not used here.
            bool ok = Uitnodigen(a.Email, false, out weg, out versie, out melding);
            // LaatsteStand equal to "uitgenodigd" after a successful call is logged as the server
            // having emailed the customer again.
            if (ok && LaatsteStand == "uitgenodigd") Log("overnemen " + a.Email + ": geen lopende uitnodiging meer; de server heeft de klant opnieuw gemaild");
            return ok;
        }

        /// <summary>
        /// Reports only true or false: no message, no queueing, and an unreachable server simply
        /// returns false.
        /// </summary>
        public static bool Verwijderen(string email)
        {
            try
            {
                string json = Post(API_BASE + "/verwijderen", new Dictionary<string, string>
                {
                    { "key", Sleutel() }, { "username", Gebruiker() }, { "email", email }
                });
                // Success needs both a reply and "ok" equal to "true".
                bool ok = json != null && EvrizaCloudLicense.JsonWaarde(json, "ok") == "true";
                // When "weg" is not "true", only this user's ownership was removed and the address
                // stays on the licence.
                Log("verwijderen (van deze pc) " + email + ": " + (json == null ? "server niet bereikt" : !ok ? "geweigerd, " + JsonTekst(json, "code")
                    : JsonTekst(json, "laag") + (EvrizaCloudLicense.JsonWaarde(json, "weg") == "true" ? ", weg" : ", eigenaar eraf (blijft op de licentie)")));
                return ok;
            }
            catch (Exception ex) { Log("verwijderen (van deze pc) " + email + ": " + ex.Message); return false; }
        }

        public static int Ophalen(out string melding)
        {
            // Delegates to the two-argument overload with false.
            return Ophalen(false, out melding);
        }
    }
}
