/*
 * Keeps this PC's per-address profile lines in step with a password portal server. Ophalen posts
 * the local address list with each address's intact version, then applies the answer: it decrypts
 * password blobs into the lines, adds or removes addresses, stores address details, and rewrites a
 * reserve file of blobs. Portal state lives in the tenth semicolon-separated field of a profile
 * line as "portaal:version:text"; MerkVersie and MerkDatum read it, ZetMerk and WisMerk write it,
 * and the classifier methods build on MerkVersie. Settings read through ReadReg carry state
 * between runs, including the server stand, the last answer signature, a pending rollback and the
 * time of the last successful fetch. When a rollback is seen, local addresses are pushed back to
 * the server. The throttled wrappers use the last-fetch stamp, with either the ophaalBezig flag or
 * the ophaalSlot lock so that only one fetch runs at a time.
 */
using System;
using System.Threading;
using Microsoft.Win32;

namespace ObneVio
{
    public static partial class Wachtwoordportaal
    {
        /// <summary>
        /// Returns -1 on any failure with melding set, 0 when the server reports nothing changed,
        /// and otherwise n, the number of local changes. In herstel mode it returns nIngezet
        /// instead, the number of addresses put back into the list. Herstel mode also skips the
        /// queue, the version list, the "sinds" shortcut, the rollback push and the signature
        /// bookkeeping, and it lets every server address be re-created locally.
        /// </summary>
        public static int Ophalen(bool herstel, out string melding)
        {
            melding = "";
            // These are reset first so that a failed or unchanged run leaves both counters at zero
            // rather than holding the previous run's numbers.
            LaatsteWachtwoorden = 0;
            LaatsteWeg = 0;
            try
            {
                if (!herstel)
                {
                    // Pending queue work is handled before the fetch, but not in herstel mode and
                    // not while inWachtrij is already set.
                    if (!inWachtrij)
                    {
                        WachtrijVerwerken();
                    }
                }
                if (!Beschikbaar())
                {
                    melding = Tekst("SR_PORTAAL_NIETBESCHIKBAAR", "Het wachtwoordportaal is niet beschikbaar.");
                    Log("ophalen: niet beschikbaar (actief=" + EvrizaCloudLicense.IsActive().ToString() + ", aan=" + Aan().ToString() + ")");
                    return -1;
                }
                var heeft = LokaleAdressen();
                var versies = new System.Collections.Generic.List<string>();
                var kwijt = new System.Collections.Generic.List<string>();
                // Versions and lost passwords are collected only outside herstel mode, so a
                // herstel request sends just the address list.
                if (!herstel)
                {
                    foreach (string reg in heeft)
                    {
                        string reg2 = Regel(reg);
                        int vs = VersieVoorServer(reg2);
                        // VersieVoorServer gives 0 for unmarked addresses, for version 0 and for
                        // lost passwords. Only addresses whose password is intact here go into
                        // "versies", as "email|version", e.g. "a@x|3".
                        if (vs > 0)
                        {
                            versies.Add(reg + "|" + vs.ToString());
                        }
                        if (WachtwoordKwijt(reg2))
                        {
                            kwijt.Add(reg);
                        }
                    }
                }
                if (kwijt.Count > 0)
                {
                    Log("ophalen: wachtwoord kwijt op deze pc, opnieuw vragen: " + string.Join(", ", kwijt));
                }
                Log("ophalen: start (" + Aanroeper() + (herstel ? ", herstel" : "") + ")");
                var velden = new System.Collections.Generic.Dictionary<string, string>{{"key", Sleutel()},{"username", Gebruiker()},{"heeft", string.Join(";", heeft)}};
                if (versies.Count > 0)
                {
                    velden["versies"] = string.Join(";", versies);
                }
                velden["stand"] = ReadReg("WwpStand");
                velden["client"] = ClientVersie();
                // The previous signature is sent as "sinds" only when no password is lost, no
                // rollback is pending and the signature was stamped within the last hour and at
                // most five minutes ahead of the clock. In every other case the request goes
                // without it.
                if (!herstel && kwijt.Count == 0 && ReadReg("WwpTerugzetting") == "")
                {
                    string lh = ReadReg("WwpOphaalSig");
                    DateTime datum;
                    if (lh != "" && DateTime.TryParseExact(ReadReg("WwpOphaalSigOp"), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out datum) && datum > DateTime.Now.AddHours(-1.0) && datum <= DateTime.Now.AddMinutes(5.0))
                    {
                        velden["sinds"] = lh;
                    }
                }
                string antwoord = Post(API_BASE + "/ophalen", velden);
                // The GET fallback carries only key, username and heeft, each escaped, so
                // versions, stand, client and sinds are not sent on that path.
                if (antwoord != null && JsonTekst(antwoord, "code") == "rest_no_route")
                {
                    // De & en = uit de sleutel zouden de aanvraag breken.
                    antwoord = Get(API_BASE + "/ophalen?key=" + Uri.EscapeDataString(Sleutel()) + "&username=" + Uri.EscapeDataString(Gebruiker()) + "&heeft=" + Uri.EscapeDataString(string.Join(";", heeft)));
                }
                if (antwoord == null)
                {
                    melding = Onbereikbaar();
                    Log("ophalen: " + melding);
                    return -1;
                }
                // Top-level fields are read from a copy with the recipients list stripped, so a
                // recipient's own "ok", "code", "stand" or "sig" cannot be taken for the answer's.
                // The recipients themselves are later read from the full antwoord.
                string json = ZonderLijst(antwoord, "ontvangers");
                var reserve = new System.Collections.Generic.Dictionary<string, string[]>();
                // The reserve file is loaded into a map keyed by lowercase email, holding {email,
                // blob, versie, gezet_op}. A missing or unreadable file leaves the map empty and
                // the fetch goes on.
                try
                {
                    string reservePad = System.IO.Path.Combine(AppDataMap(), "wachtwoordportaal-reserve.json");
                    if (System.IO.File.Exists(reservePad))
                    {
                        foreach (string ont in JsonObjecten(System.IO.File.ReadAllText(reservePad, System.Text.Encoding.UTF8), "ontvangers"))
                        {
                            reserve[JsonTekst(ont, "email").ToLowerInvariant()] = new string[] { JsonTekst(ont, "email").ToLowerInvariant(), JsonTekst(ont, "blob"), EvrizaCloudLicense.JsonWaarde(ont, "versie"), JsonTekst(ont, "gezet_op") };
                        }
                    }
                }
                catch (Exception) { }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json);
                    Log("ophalen: server zegt " + JsonTekst(json, "code"));
                    // Besides the error message, a seat_unknown code calls SeatVerwijderd before
                    // the failure return.
                    if (JsonTekst(json, "code") == "seat_unknown")
                    {
                        SeatVerwijderd();
                    }
                    return -1;
                }
                // The rights text is captured before and after storing the answer's rights and
                // departments, so a log line appears only when something actually changed.
                string rechtenVoor = RechtenTekst();
                BewaarStandUitAntwoord(json);
                BewaarRechten(json, "mag_beheer", "mag_licentie");
                BewaarAfdelingen(json);
                string rechtenNa = RechtenTekst();
                if (rechtenNa != rechtenVoor)
                {
                    Log("rechten: " + rechtenNa);
                }
                long vanServer;
                long.TryParse(EvrizaCloudLicense.JsonWaarde(json, "stand"), out vanServer);
                long vanDeze;
                long.TryParse(ReadReg("WwpStand"), out vanDeze);
                string terugzetting = JsonTekst(json, "terugzetting");
                // A rollback is assumed when the server names one, or when both stands are
                // positive and the server's is lower. For example, if this PC knew 120 and the
                // server reports 100, a rollback is assumed. A zero stand on either side never
                // triggers it through the comparison.
                bool teruggezet = terugzetting != "" || (vanDeze > 0 && vanServer > 0 && vanServer < vanDeze);
                if (teruggezet)
                {
                    // The rollback is logged only when first detected. Later runs keep refreshing
                    // WwpTerugzetting with the server's text or, if there is none, the current
                    // time.
                    if (ReadReg("WwpTerugzetting") == "")
                    {
                        Log("TERUGZETTING: server stand " + vanServer.ToString() + ", deze pc kende " + vanDeze.ToString() + (terugzetting != "" ? ", server meldt " + terugzetting : "") + "; deze pc verwijdert niets lokaal");
                    }
                    WriteReg("WwpTerugzetting", terugzetting != "" ? terugzetting : DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (ReadReg("WwpTerugzetting") != "")
                {
                    WriteReg("WwpTerugzetting", "");
                    Log("terugzetting: voorbij, server is weer bij");
                }
                // The local stand only moves forward. During a rollback WwpStand therefore keeps
                // the higher value, and the comparison above keeps detecting the rollback until
                // the server catches up.
                if (vanServer > vanDeze)
                {
                    WriteReg("WwpStand", vanServer.ToString());
                }
                string sync = JsonTekst(json, "sync");
                if (sync != "")
                {
                    Log("ophalen: server: " + sync + " | mijn lijst: " + heeft.Count.ToString() + (heeft.Count <= 8 && heeft.Count > 0 ? " (" + string.Join(",", heeft) + ")" : ""));
                }
                // On an unchanged answer no address is touched, no rollback push happens and the
                // reserve file is not rewritten. The automatic backup, the confirmation and the
                // WwpOpgehaald stamp still run, so the throttles see a successful fetch.
                if (EvrizaCloudLicense.JsonWaarde(json, "ongewijzigd") == "1")
                {
                    // The signature from a rolled-back server must not be sent again as "sinds".
                    if (teruggezet)
                    {
                        WriteReg("WwpOphaalSig", "");
                    }
                    try { ReservekopieAutomatisch(false); } catch (Exception ex4) { Log("reservekopie automatisch: " + ex4.Message); }
                    try { if (FB.license_feature11) { ConfirmOphalen(out string confirmeMelding); } } catch (Exception ex5) { Log("confirm: " + ex5.Message); }
                    WriteReg("WwpOpgehaald", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
                    return 0;
                }
                if (!herstel)
                {
                    // The old signature is cleared before any change is applied. If the run throws
                    // partway, the next run then asks without "sinds" instead of reusing a
                    // signature whose changes were never fully applied.
                    WriteReg("WwpOphaalSig", "");
                }
                int n = 0; // nieuw of bijgewerkt
                int nIngezet = 0; // geen lokaal adres, teruggezet vanaf de server
                int nInLijst = 0; // in de lijst gezet
                int nVers = 0; // geen wachtwoord, nu van de server gekregen
                int nHersteld = 0; // wachtwoord hier kwijt, opnieuw van de server gekregen
                int nDetails = 0; // adresgegevens uit het portaal opgeslagen
                int nWeg = 0; // weghalen
                // besteBlob collects one {email, blob, version, date} row per server recipient for
                // the reserve file. volledigeLijst and versieServer record what the server holds,
                // for the delete pass and the rollback push.
                var besteBlob = new System.Collections.Generic.List<string[]>();
                var volledigeLijst = new System.Collections.Generic.HashSet<string>();
                var versieServer = new System.Collections.Generic.Dictionary<string, int>();
                bool orgAanwezig = OrgAanwezig();
                foreach (string ont in JsonObjecten(antwoord, "ontvangers"))
                {
                    string ontEmail = JsonTekst(ont, "email").ToLowerInvariant();
                    if (ontEmail == "")
                    {
                        continue;
                    }
                    volledigeLijst.Add(ontEmail);
                    int ontVersie;
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(ont, "versie"), out ontVersie);
                    versieServer[ontEmail] = ontVersie;
                    // An address at server version 0 is taken off the no-key list, since there is
                    // no blob that could fail to decrypt.
                    if (ontVersie == 0)
                    {
                        ZetZonderSleutel(ontEmail, false);
                    }
                    string blob = JsonTekst(ont, "blob");
                    string gezetOp = JsonTekst(ont, "gezet_op");
                    string door = JsonTekst(ont, "door");
                    bool uitBeeld = EvrizaCloudLicense.JsonWaarde(ont, "uitgenodigd") == "1";
                    bool toegewezen = EvrizaCloudLicense.JsonWaarde(ont, "toegewezen") == "1";
                    bool ongewijzigd = EvrizaCloudLicense.JsonWaarde(ont, "ongewijzigd") == "1";
                    // For a recipient flagged unchanged whose reserve row has the same version,
                    // the reserve row is kept, so the rewritten reserve file keeps its blob. In
                    // every other case the server's values are stored.
                    if (ongewijzigd && reserve.TryGetValue(ontEmail, out string[] reserveRegel) && reserveRegel[2] == ontVersie.ToString())
                    {
                        besteBlob.Add(reserveRegel);
                    }
                    else
                    {
                        besteBlob.Add(new string[] { ontEmail, blob, ontVersie.ToString(), gezetOp });
                    }
                    if (sync != "" && (JsonTekst(ont, "bij") != "" || toegewezen || JsonTekst(ont, "weghalen") != ""))
                    {
                        Log("ophalen: server zegt " + ontEmail + ": bij=" + JsonTekst(ont, "bij") + " toegewezen=" + (toegewezen ? 1 : 0).ToString() + " weghalen=" + JsonTekst(ont, "weghalen"));
                    }
                    // A server-side removal deletes only addresses present here. The continue
                    // skips all further handling even when the address is absent.
                    if (EvrizaCloudLicense.JsonWaarde(ont, "weghalen") == "1")
                    {
                        if (heeft.Contains(ontEmail))
                        {
                            VerwijderLokaal(ontEmail);
                            n++;
                            nWeg++;
                            Log("ophalen: " + ontEmail + " door een beheerder bij ons weggehaald; hier ook weg");
                        }
                        continue;
                    }
                    string regel = Regel(ontEmail);
                    string laag = JsonTekst(ont, "laag");
                    bool laagAdres = laag == "organisatie" || laag == "afdeling";
                    // An address missing locally is created only in herstel mode, when it is
                    // assigned (toegewezen), or for an organisation or department layer. Other
                    // server-only addresses are logged and skipped.
                    if (regel == "")
                    {
                        if (!herstel && !toegewezen && !laagAdres)
                        {
                            Log("ophalen: " + ontEmail + " staat op de server maar niet hier; niet teruggebracht");
                            continue;
                        }
                        // The new line starts with version 0 and empty text. It counts in n only
                        // when it is assigned or layered and still has no server password. regel
                        // is then re-read so the checks below see the new line.
                        ZetMerk(ontEmail, null, 0, "");
                        Log("ophalen (" + (laagAdres ? laag : toegewezen ? "toegewezen" : "herstel") + "): " + ontEmail + " in de lijst gezet");
                        nIngezet++;
                        nInLijst++;
                        if ((toegewezen || laagAdres) && ontVersie == 0)
                        {
                            n++;
                        }
                        regel = Regel(ontEmail);
                    }
                    int lokaleVersie = MerkVersie(regel);
                    // hierKwijt covers matching versions with an unusable local password. For
                    // example, with server 3, local 3 and field 4 not "0", the blob is decrypted
                    // again.
                    bool hierKwijt = ontVersie > 0 && ontVersie == lokaleVersie && WachtwoordKwijt(regel);
                    if (ontVersie > 0 && (ontVersie != lokaleVersie || hierKwijt))
                    {
                        // A lost password with no blob cannot be restored, and the continue also
                        // skips the address-details update.
                        if (hierKwijt && blob == "")
                        {
                            Log("ophalen: " + ontEmail + " wachtwoord kwijt, maar de server stuurde de blob niet mee");
                            continue;
                        }
                        string wachtwoord = Ontsleutel(blob);
                        // An empty result means decryption failed. The address goes on the no-key
                        // list only when this PC had no usable version; a PC with an older working
                        // password keeps it and stays off the list.
                        if (wachtwoord == "")
                        {
                            Log("ophalen: " + ontEmail + " versie " + ontVersie.ToString() + " NIET te ontsleutelen (" + (orgAanwezig ? "andere organisatiesleutel" : "deze pc heeft de organisatiesleutel nog niet") + ")");
                            if (lokaleVersie <= 0 || hierKwijt)
                            {
                                ZetZonderSleutel(ontEmail, true);
                            }
                            continue;
                        }
                        // The password, its hash and the required flag are written together with
                        // the mark, and then the no-key flag is cleared.
                        ZetMerk(ontEmail, wachtwoord, ontVersie, gezetOp);
                        ZetZonderSleutel(ontEmail, false);
                        Log("ophalen: " + ontEmail + " wachtwoord versie " + ontVersie.ToString() + (hierKwijt ? " hersteld (was hier kwijt)" : " gezet"));
                        if (hierKwijt)
                        {
                            nHersteld++;
                        }
                        else
                        {
                            nVers++;
                        }
                        n++;
                    }
                    else if (lokaleVersie < 0)
                    {
                        // An existing line without a portal mark gets one with the server version,
                        // and its password fields are left as they are.
                        ZetMerk(ontEmail, null, ontVersie, gezetOp);
                    }
                    else if (ontVersie == 0 && lokaleVersie == 0)
                    {
                        // For a version-0 address the mark's text holds a waiting state instead of
                        // a date. Invited by another user gives "wacht:" plus that user, with ';'
                        // turned into spaces because ';' separates profile fields. Invited by this
                        // user, or with no door, gives "". Not invited gives "nieuw". The line is
                        // rewritten only when the text differs.
                        string nodig = uitBeeld && door != "" && !string.Equals(door, Gebruiker(), StringComparison.OrdinalIgnoreCase) ? "wacht:" + door.Replace(';', ' ') : uitBeeld ? "" : "nieuw";
                        if (MerkDatum(regel) != nodig)
                        {
                            ZetMerk(ontEmail, null, 0, nodig);
                            Log("ophalen: " + ontEmail + " stand -> '" + (nodig != "" ? nodig : "wacht op ontvanger") + "'");
                        }
                    }
                    // Tenslotte gaan ook de adresgegevens uit het portaal mee.
                    if (Regel(ontEmail) != "")
                    {
                        // Details are rebuilt from the recipient and compared field by field with
                        // the stored ones. An empty layer becomes "persoon" before the comparison,
                        // so a line already stored as "persoon" is not rewritten on every run.
                        // Only a real difference is saved and counted.
                        AdresGegevens nieuw = new AdresGegevens();
                        nieuw.Naam = JsonTekst(ont, "naam");
                        nieuw.Bedrijf = JsonTekst(ont, "bedrijf");
                        nieuw.Laag = JsonTekst(ont, "laag");
                        nieuw.Afdeling = JsonTekst(ont, "afdeling");
                        nieuw.Mag = EvrizaCloudLicense.JsonWaarde(ont, "mag") == "1";
                        if (nieuw.Laag == "")
                        {
                            nieuw.Laag = "persoon";
                        }
                        int.TryParse(EvrizaCloudLicense.JsonWaarde(ont, "afdeling_id"), out nieuw.AfdelingId);
                        AdresGegevens oud = GegevensVan(ontEmail);
                        if (oud.Naam != nieuw.Naam || oud.Bedrijf != nieuw.Bedrijf || oud.Laag != nieuw.Laag || oud.AfdelingId != nieuw.AfdelingId || oud.Afdeling != nieuw.Afdeling || oud.Mag != nieuw.Mag)
                        {
                            ZetGegevens(ontEmail, nieuw);
                            n++;
                            nDetails++;
                        }
                    }
                }
                // When the server marks its list as complete, local portal addresses missing from
                // it are deleted, while lines without a mark stay. This is skipped during a
                // rollback, when the server's list may lack addresses this PC still holds.
                if (EvrizaCloudLicense.JsonWaarde(json, "volledig") == "1" && !teruggezet)
                {
                    foreach (string lokaal in heeft)
                    {
                        if (volledigeLijst.Contains(lokaal))
                        {
                            continue;
                        }
                        if (!IsPortaal(Regel(lokaal)))
                        {
                            continue;
                        }
                        VerwijderLokaal(lokaal);
                        Log("ophalen: " + lokaal + " is op de licentie verwijderd; hier ook weg");
                        n++;
                        nWeg++;
                    }
                }
                if (teruggezet && !herstel)
                {
                    // The push to the server limits itself to one attempt per hour, so repeated
                    // runs during a long rollback do not resend every time.
                    TerugzettenNaarServer(heeft, volledigeLijst, versieServer, reserve);
                }
                if (!herstel)
                {
                    string sig = JsonTekst(json, "sig");
                    // During a rollback the signature and its stamp are both cleared, so the next
                    // run sends no "sinds".
                    WriteReg("WwpOphaalSig", teruggezet ? "" : sig);
                    WriteReg("WwpOphaalSigOp", sig != "" && !teruggezet ? DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture) : "");
                }
                // The reserve rows are written only on this full path, never on the unchanged path
                // above.
                Reservekopie(besteBlob);
                try { ReservekopieAutomatisch(false); } catch (Exception ex6) { Log("reservekopie automatisch: " + ex6.Message); }
                try
                {
                    if (FB.license_feature11) { ConfirmOphalen(out string confirmeMelding); }
                }
                catch (Exception ex7)
                {
                    Log("confirm: " + ex7.Message);
                }
                WriteReg("WwpOpgehaald", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
                // Only passwords that were set or restored count here; list entries and details
                // updates do not.
                LaatsteWachtwoorden = nVers + nHersteld;
                LaatsteWeg = nWeg;
                Log("ophalen" + (herstel ? " (herstel)" : "") + ": klaar, nieuw=" + n.ToString() + ", teruggezet=" + nIngezet.ToString() + " (in de lijst gezet " + nInLijst.ToString() + ", wachtwoord gezet " + nVers.ToString() + ", hersteld " + nHersteld.ToString() + ", gegevens bijgewerkt " + nDetails.ToString() + ", weg " + nWeg.ToString() + ")");
                return herstel ? nIngezet : n;
            }
            catch (Exception ex)
            {
                melding = ex.Message;
                Log("ophalen: " + ex.Message);
                return -1;
            }
        }

        // Stuurt de portaaladressen van deze pc die de server niet (of met een oudere versie) heeft
        // terug naar de server, hooguit eens per uur.
        private static void TerugzettenNaarServer(System.Collections.Generic.List<string> lokaal, System.Collections.Generic.HashSet<string> opServer, System.Collections.Generic.Dictionary<string, int> versieServer, System.Collections.Generic.Dictionary<string, string[]> oudeKopie)
        {
            try
            {
                DateTime poging;
                // The attempt stamp is written before sending, so a failed push also waits an hour
                // before it is retried.
                if (DateTime.TryParseExact(ReadReg("WwpTerugzettingPoging"), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out poging) && poging > DateTime.Now.AddHours(-1.0))
                {
                    return;
                }
                var regels = new System.Collections.Generic.List<string>();
                foreach (string email in lokaal)
                {
                    string regel = Regel(email);
                    int versie = MerkVersie(regel);
                    // Only portal-marked lines are pushed. An address the server already knows at
                    // the same or a higher version is skipped: local 2 against server 2 is
                    // skipped, while local 3 against server 2 is sent. An address missing from
                    // versieServer counts as server version 0.
                    if (versie < 0)
                    {
                        continue;
                    }
                    bool bekend = opServer.Contains(email);
                    int serverVersie;
                    versieServer.TryGetValue(email, out serverVersie);
                    if (bekend && versie <= serverVersie)
                    {
                        continue;
                    }
                    string blob = "";
                    string[] kopie;
                    // The blob is taken from the reserve copy when that copy holds the same
                    // version and is not empty.
                    if (versie > 0 && oudeKopie.TryGetValue(email, out kopie) && kopie[2] == versie.ToString() && kopie[1].Length > 0)
                    {
                        blob = kopie[1];
                    }
                    // If not, the local password field is re-encrypted, but only when the
                    // organisation key is present; any failure leaves the blob empty. Padding with
                    // semicolons guarantees that d[2] exists.
                    if (versie > 0 && blob == "")
                    {
                        string[] d = (regel + ";;;;;").Split(';');
                        try
                        {
                            if (d[2].Length > 0 && OrgAanwezig())
                            {
                                blob = VersleutelVoorToets(Wachtwoordveld.VeldUit(d[2]));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    AdresGegevens gegevens = GegevensVan(email);
                    // Each line has eight '|'-separated fields: email, name, company, layer,
                    // department id, blob, version and mark text. Text fields are escaped, so a
                    // '|' or a line break inside a value cannot split a field or a line. The
                    // version is sent as 0 when there is no blob.
                    regels.Add(Uri.EscapeDataString(email) + "|" + Uri.EscapeDataString(gegevens.Naam ?? "") + "|" + Uri.EscapeDataString(gegevens.Bedrijf ?? "") + "|" + Uri.EscapeDataString(gegevens.Laag ?? "persoon") + "|" + gegevens.AfdelingId.ToString() + "|" + Uri.EscapeDataString(blob) + "|" + (blob != "" ? versie : 0).ToString() + "|" + Uri.EscapeDataString(MerkDatum(regel)));
                }
                WriteReg("WwpTerugzettingPoging", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
                if (regels.Count == 0)
                {
                    Log("terugzetten: de server heeft alles wat deze pc heeft");
                    return;
                }
                int nieuw = 0;
                int bijgewerkt = 0;
                // Lines are sent in batches of at most 500, joined by newlines; 1203 lines go as
                // 500, 500 and 203. The first failing batch ends the push, and LaatsteTeruggezet
                // then stays unchanged.
                for (int start = 0; start < regels.Count; start += 500)
                {
                    var deel = regels.GetRange(start, Math.Min(500, regels.Count - start));
                    var velden = new System.Collections.Generic.Dictionary<string, string>{{"key", Sleutel()},{"username", Gebruiker()},{"regels", string.Join("\n", deel)}};
                    string antwoord = Post(API_BASE + "/terugzetten", velden);
                    if (antwoord == null || EvrizaCloudLicense.JsonWaarde(antwoord, "ok") != "true")
                    {
                        Log("terugzetten: mislukt: " + (antwoord == null ? laatsteFout : JsonTekst(antwoord, "code")));
                        return;
                    }
                    int nuNieuw;
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(antwoord, "nieuw"), out nuNieuw);
                    int nuBijgewerkt;
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(antwoord, "bijgewerkt"), out nuBijgewerkt);
                    nieuw += nuNieuw;
                    bijgewerkt += nuBijgewerkt;
                }
                LaatsteTeruggezet = nieuw + bijgewerkt;
                Log("TERUGZETTEN naar de server: " + regels.Count.ToString() + " adressen gestuurd, " + nieuw.ToString() + " nieuw, " + bijgewerkt.ToString() + " bijgewerkt");
            }
            catch (Exception ex)
            {
                Log("terugzetten: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the organisation data held here to the server's org endpoint with terugzetten set,
        /// and returns true only on an ok answer. It needs OrgAanwezig and a stored WwpOrgVerzegeld
        /// of at least 200 characters; anything shorter is treated as absent. Exceptions are logged
        /// and give false.
        /// </summary>
        private static bool OrgTerugzetten(string waarom)
        {
            try
            {
                if (!OrgAanwezig())
                {
                    return false;
                }
                string verzegeld = ReadReg("WwpOrgVerzegeld");
                if (verzegeld.Length < 200)
                {
                    Log("org terugzetten: geen verzegeling op deze pc");
                    return false;
                }
                string n;
                string e;
                OrgOpenbaar(out n, out e);
                var velden = new System.Collections.Generic.Dictionary<string, string>{{"key", Sleutel()},{"username", Gebruiker()},{"n", n},{"e", e},{"verzegeld", verzegeld},{"bewijs", OrgBewijsHex()},{"terugzetten", "1"},{"sinds", ReadReg("WwpOrgSinds")}};
                string antwoord = Post(API_BASE + "/org", velden);
                if (antwoord == null || EvrizaCloudLicense.JsonWaarde(antwoord, "ok") != "true")
                {
                    Log("org terugzetten (" + waarom + "): mislukt: " + (antwoord == null ? laatsteFout : JsonTekst(antwoord, "code")));
                    return false;
                }
                Log("ORG TERUGGEZET naar de server (" + waarom + ")");
                return true;
            }
            catch (Exception ex)
            {
                Log("org terugzetten: " + ex.Message);
                return false;
            }
        }

        // Wacht er op een ontvanger?
        public static bool WachtOpOntvanger()
        {
            try
            {
                // Returns true as soon as one address under the current user's profile key has a
                // mark with version 0, meaning a portal address still without a password. A
                // missing key or any exception gives false.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr"))
                {
                    if (rk == null)
                    {
                        return false;
                    }
                    foreach (string nm in rk.GetSubKeyNames())
                    {
                        if (MerkVersie(Regel(nm)) == 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// The fetch count is discarded; callers that need it use OphalenAlsNodigAantal.
        /// </summary>
        public static void OphalenAlsNodig(double uren)
        {
            OphalenAlsNodigAantal(uren);
        }

        /// <summary>
        /// Starts at most one fetch on its own thread and returns at once. It skips the fetch when
        /// the portal is unavailable, when the server was recently slow, or when the last fetch
        /// lies within the interval.
        /// </summary>
        public static void OphalenAlsNodigAchtergrond(double uren)
        {
            try
            {
                if (!Beschikbaar())
                {
                    return;
                }
                if (Traag())
                {
                    return;
                }
                if (WachtOpOntvanger())
                {
                    // While some address waits for a recipient, the interval drops to five minutes
                    // (5/60 of an hour).
                    uren = Math.Min(uren, 5.0 / 60.0);
                }
                // A random stretch of 0 to 25 percent turns 4 hours into somewhere between 4 and 5
                // hours, so rounds do not fall on a fixed schedule.
                uren *= 1.0 + Spreiding.NextDouble() * 0.25;
                DateTime eerder;
                if (DateTime.TryParseExact(ReadReg("WwpOpgehaald"), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eerder) && eerder > DateTime.Now.AddHours(-uren))
                {
                    return;
                }
                // The atomic switch of ophaalBezig from 0 to 1 lets only one round start.
                // StandVers polls the same flag to wait for a running round.
                if (Interlocked.CompareExchange(ref ophaalBezig, 1, 0) != 0)
                {
                    return;
                }
                Thread draad = new Thread(() =>
                {
                    try
                    {
                        timeoutDraad = 3000;
                        haast = true;
                        string melding;
                        Ophalen(out melding);
                    }
                    catch (Exception ex)
                    {
                        Log("achtergrondronde: " + ex.Message);
                    }
                    finally
                    {
                        // The flag is reset in finally, so an exception inside the round does not
                        // block every later round.
                        ophaalBezig = 0;
                    }
                });
                // As a foreground thread, the round keeps the process alive until it finishes.
                draad.IsBackground = false;
                draad.Name = "portaal-ronde";
                draad.Start();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns Ophalen's result, 0 when the portal is unavailable or the last fetch is recent,
        /// and -1 on an exception. Unlike the background variant it has no slowness check or random
        /// stretch, and it waits on ophaalSlot instead of skipping. A second caller therefore
        /// usually finds the fresh stamp and returns 0.
        /// </summary>
        public static int OphalenAlsNodigAantal(double uren)
        {
            try
            {
                if (!Beschikbaar())
                {
                    return 0;
                }
                if (WachtOpOntvanger())
                {
                    uren = Math.Min(uren, 5.0 / 60.0);
                }
                lock (ophaalSlot)
                {
                    DateTime eerder;
                    if (DateTime.TryParseExact(ReadReg("WwpOpgehaald"), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eerder) && eerder > DateTime.Now.AddHours(-uren))
                    {
                        return 0;
                    }
                    string melding;
                    return Ophalen(out melding);
                }
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// A line counts as a portal address exactly when it carries a mark, even one with version
        /// 0.
        /// </summary>
        public static bool IsPortaal(string regel)
        {
            return MerkVersie(regel) >= 0;
        }

        /// <summary>
        /// Parses the stored semicolon list, trimming entries and dropping blanks and duplicates; "
        /// a; ;a;b" gives [a, b]. Entries are not lowercased here, while ZetZonderSleutel always
        /// stores them lowercased.
        /// </summary>
        public static System.Collections.Generic.List<string> ZonderSleutel()
        {
            var lijst = new System.Collections.Generic.List<string>();
            foreach (string deel in ReadReg("WwpZonderSleutel").Split(';'))
            {
                if (deel.Trim().Length > 0 && !lijst.Contains(deel.Trim()))
                {
                    lijst.Add(deel.Trim());
                }
            }
            return lijst;
        }

        /// <summary>
        /// Normalises the email, then returns early when the list already matches the requested
        /// state, so a repeated call writes and logs nothing.
        /// </summary>
        private static void ZetZonderSleutel(string email, bool aan)
        {
            email = (email == null ? "" : email.Trim().ToLowerInvariant());
            if (email.Length == 0)
            {
                return;
            }
            var lijst = ZonderSleutel();
            if (lijst.Contains(email) == aan)
            {
                return;
            }
            if (aan)
            {
                lijst.Add(email);
            }
            else
            {
                lijst.Remove(email);
            }
            WriteReg("WwpZonderSleutel", string.Join(";", lijst));
            Log("zonder sleutel: " + email + (aan ? " erbij" : " eraf") + " (" + lijst.Count.ToString() + ")");
        }

        public static bool WachtwoordNietTeLezen(string email, string profielregel)
        {
            return WachtwoordNietTeLezen(email, profielregel, ZonderSleutel());
        }

        /// <summary>
        /// Returns true only for a portal address that has no usable local password and is on the
        /// no-key list. A password counts as usable when field 4 starts with "0" and the decoded
        /// field 2 is not empty. The shorter overload reads the list on every call, so pass a
        /// collection when checking many addresses.
        /// </summary>
        public static bool WachtwoordNietTeLezen(string email, string profielregel, System.Collections.Generic.ICollection<string> zonderSleutel)
        {
            if (MerkVersie(profielregel) < 0)
            {
                return false;
            }
            string[] d = (profielregel == null ? "" : profielregel).Split(';');
            if (d.Length > 4 && d[4].StartsWith("0") && Wachtwoordveld.VeldUit(d[2]).Length > 0)
            {
                return false;
            }
            return zonderSleutel != null && zonderSleutel.Contains((email == null ? "" : email).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// A password counts as lost only on a mark with a version above 0; version-0 addresses
        /// never had one to lose.
        /// </summary>
        public static bool WachtwoordKwijt(string profielregel)
        {
            return MerkVersie(profielregel) > 0 && MoetServerVragen(profielregel);
        }

        // Met welke versie een adres aan de server moet worden gevraagd.
        public static int VersieVoorServer(string profielregel)
        {
            // A mark at version 4 with an intact password gives 4, and the same mark with a lost
            // password gives 0.
            int versie = MerkVersie(profielregel);
            return versie > 0 && !WachtwoordKwijt(profielregel) ? versie : 0;
        }

        /// <summary>
        /// Builds a diagnostic text for one line from its version, whether a decoded password is
        /// present and whether field 4 starts with "0".
        /// </summary>
        public static string StandTekst(string profielregel)
        {
            int versie = MerkVersie(profielregel);
            if (versie < 0)
            {
                return "geen portaaladres";
            }
            string[] d = (profielregel == null ? "" : profielregel).Split(';');
            bool wwOk = d.Length > 2 && Wachtwoordveld.VeldUit(d[2]).Length > 0;
            bool vereist = d.Length > 4 && d[4].StartsWith("0");
            return "versie " + versie.ToString() + ", wachtwoord hier " + (wwOk ? "ja" : "nee") + ", vereist " + (vereist ? "ja" : "nee");
        }

        /// <summary>
        /// For a portal line, returns true when there are fewer than five fields, when field 4 does
        /// not start with "0", or when the decoded field 2 is empty. A line without a mark always
        /// gives false.
        /// </summary>
        public static bool MoetServerVragen(string profielregel)
        {
            if (MerkVersie(profielregel) < 0)
            {
                return false;
            }
            string[] d = (profielregel == null ? "" : profielregel).Split(';');
            return d.Length <= 4 || !d[4].StartsWith("0") || Wachtwoordveld.VeldUit(d[2]).Length == 0;
        }

        /// <summary>
        /// The checks run in a fixed order: no mark, usable password, no-key list, lost version,
        /// then new or waiting. An address on the no-key list is refused as "without key" even
        /// though its version is above 0. Version 0 gives WeigerenNieuw only when standVers is
        /// true, and WachtOpOphalen otherwise.
        /// </summary>
        public static PdfBesluit BesluitVoorPdf(string email, string profielregel, System.Collections.Generic.ICollection<string> zonderSleutel, bool standVers)
        {
            if (MerkVersie(profielregel) < 0)
            {
                return PdfBesluit.GeenPortaal;
            }
            if (!MoetServerVragen(profielregel))
            {
                return PdfBesluit.Wachtwoord;
            }
            if (zonderSleutel != null && zonderSleutel.Contains((email == null ? "" : email).Trim().ToLowerInvariant()))
            {
                return PdfBesluit.WeigerenZonderSleutel;
            }
            if (MerkVersie(profielregel) > 0)
            {
                return PdfBesluit.WeigerenKwijt;
            }
            return standVers && MerkVersie(profielregel) == 0 ? PdfBesluit.WeigerenNieuw : PdfBesluit.WachtOpOphalen;
        }

        public static bool StandVers(int timeoutMs)
        {
            return StandVers(timeoutMs, false);
        }

        /// <summary>
        /// Makes sure the portal state is fresh before a decision. Without opnieuw, a fetch within
        /// the last minute counts as fresh; with opnieuw, a new fetch is always attempted. It gives
        /// up at once during a disruption or shortly after a slow answer.
        /// </summary>
        public static bool StandVers(int timeoutMs, bool opnieuw)
        {
            try
            {
                if (!Beschikbaar())
                {
                    Log("stand vers: portaal niet beschikbaar (actief=" + EvrizaCloudLicense.IsActive().ToString() + ", aan=" + Aan().ToString() + ")");
                    return false;
                }
                if (!opnieuw && OpgehaaldBinnen(TimeSpan.FromMinutes(1.0)))
                {
                    return true;
                }
                if (Storing())
                {
                    Log("stand vers: storing, niet gevraagd (laatste contact " + LaatsteContactTekst() + ")");
                    return false;
                }
                if (Traag())
                {
                    Log("stand vers: de server was net te traag, niet gevraagd (laatste contact " + LaatsteContactTekst() + ")");
                    return false;
                }
                // The wait for a running background round is capped at the timeout plus 1.5
                // seconds, polling every 100 ms; 2000 ms allows up to 3.5 seconds.
                DateTime tot = DateTime.Now.AddMilliseconds(timeoutMs + 1500);
                while (Volatile.Read(ref ophaalBezig) == 1 && DateTime.Now < tot)
                {
                    Thread.Sleep(100);
                }
                // The round it waited for may have just fetched, which makes a second request
                // unnecessary.
                if (!opnieuw && OpgehaaldBinnen(TimeSpan.FromMinutes(1.0)))
                {
                    return true;
                }
                if (Storing() || Traag())
                {
                    return false;
                }
                // The shared timeout and haste settings are swapped in only for this fetch and
                // restored in finally, even if Ophalen throws.
                int oudeTimeout = timeoutDraad;
                bool oudeHaast = haast;
                timeoutDraad = timeoutMs;
                haast = true;
                int aantal;
                try
                {
                    string melding;
                    aantal = Ophalen(out melding);
                }
                finally
                {
                    timeoutDraad = oudeTimeout;
                    haast = oudeHaast;
                }
                // With opnieuw, any non-failing fetch counts. Otherwise success means WwpOpgehaald
                // is now within the last minute, and Ophalen stamps it only on its success paths.
                return opnieuw ? aantal >= 0 : OpgehaaldBinnen(TimeSpan.FromMinutes(1.0));
            }
            catch (Exception ex)
            {
                Log("stand vers: " + ex.Message);
                return false;
            }
        }

        private static bool OpgehaaldBinnen(TimeSpan venster)
        {
            DateTime eerder;
            // A stamp more than a minute in the future does not count as recent, so a clock moved
            // backwards cannot make an old fetch look fresh indefinitely.
            return DateTime.TryParseExact(ReadReg("WwpOpgehaald"), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eerder) && eerder > DateTime.Now - venster && eerder <= DateTime.Now.AddMinutes(1.0);
        }

        // Hoeveel van de op deze pc bewaarde adressen geen wachtwoord meer hebben
        // omdat er de organisatiesleutel ontbreekt.
        public static int AantalZonderSleutel()
        {
            // Each listed address is checked again, so entries that have since received a readable
            // password or lost their mark are not counted.
            int n = 0;
            foreach (string email in ZonderSleutel())
            {
                if (WachtwoordNietTeLezen(email, Regel(email)))
                {
                    n++;
                }
            }
            return n;
        }

        public static bool EenAdresMetWachtwoord()
        {
            try
            {
                // Returns true as soon as one profile subkey's line has a password by
                // HeeftWachtwoord's rules. A missing key or any exception gives false.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Profiles\\Emailadr"))
                {
                    if (rk == null)
                    {
                        return false;
                    }
                    foreach (string nm in rk.GetSubKeyNames())
                    {
                        if (HeeftWachtwoord(Regel(nm)))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        public static bool HeeftWachtwoord(string regel)
        {
            if (string.IsNullOrEmpty(regel))
            {
                return false;
            }
            // Portal lines count only by their mark version, where 1 or higher means a password.
            // Other lines are padded so that fields 2 and 4 exist ("a;b" gives seven fields), and
            // they need a non-empty field 2 and a field 4 starting with "0".
            int versie = MerkVersie(regel);
            if (versie >= 0)
            {
                return versie >= 1;
            }
            string[] d = (regel + ";;;;;").Split(';');
            return d[2].Length > 0 && d[4].StartsWith("0");
        }

        /// <summary>
        /// The tenth field must start with "portaal:". The version is the part after the first
        /// colon, so "portaal:3:x" gives 3, while "portaal:" or "portaal:abc" give 0. A null or
        /// empty line, or one with fewer than ten fields, gives -1.
        /// </summary>
        public static int MerkVersie(string regel)
        {
            if (string.IsNullOrEmpty(regel))
            {
                return -1;
            }
            string[] d = regel.Split(';');
            if (d.Length < 10 || !d[9].StartsWith("portaal:"))
            {
                return -1;
            }
            string[] m = d[9].Split(':');
            int versie;
            return m.Length > 1 && int.TryParse(m[1], out versie) ? versie : 0;
        }

        public static string MerkDatum(string regel)
        {
            if (MerkVersie(regel) < 0)
            {
                return "";
            }
            // Everything after the second colon is joined back together, so a text that itself
            // contains colons survives; "portaal:2:a:b" gives "a:b".
            string[] m = regel.Split(';')[9].Split(':');
            return m.Length > 2 ? string.Join(":", m, 2, m.Length - 2) : "";
        }

        /// <summary>
        /// A missing line starts from a nine-field template and is resized to ten fields with empty
        /// strings. A null password leaves fields 2 to 4 untouched. Otherwise field 2 is encoded,
        /// field 3 is hashed and field 4 becomes "0", or "1" for an empty password. Semicolons in
        /// the text become spaces so that they cannot add fields.
        /// </summary>
        private static void ZetMerk(string email, string wachtwoord, int versie, string gezet)
        {
            string regel = Regel(email);
            if (regel == "")
            {
                regel = email + ";nolabel;;;1;;;;";
            }
            string[] d = regel.Split(';');
            if (d.Length < 10)
            {
                Array.Resize(ref d, 10);
                for (int i = 0; i < 10; i++)
                {
                    if (d[i] == null)
                    {
                        d[i] = "";
                    }
                }
            }
            if (wachtwoord != null)
            {
                d[2] = Wachtwoordveld.VeldIn(wachtwoord); // veld 2
                d[3] = FB.MD5Hash(wachtwoord); // veld 3
                d[4] = wachtwoord.Length > 0 ? "0" : "1"; // veld 4
            }
            d[9] = "portaal:" + versie.ToString() + ":" + (gezet == null ? "" : gezet).Replace(';', ' ');
            FB.winivar("\\Profiles\\Emailadr\\" + email, email, Wachtwoordveld.RegelSchrijven(String.Join(";", d)));
        }

        /// <summary>
        /// Emptying the tenth field makes MerkVersie return -1 afterwards, so the address stops
        /// being a portal address. Lines with fewer than ten fields are written back unchanged.
        /// </summary>
        public static void WisMerk(string email)
        {
            string regel = Regel(email);
            if (regel == "")
            {
                return;
            }
            string[] d = regel.Split(';');
            if (d.Length >= 10)
            {
                d[9] = "";
            }
            FB.winivar("\\Profiles\\Emailadr\\" + email, email, Wachtwoordveld.RegelSchrijven(String.Join(";", d)));
        }

        private static string Get(string url)
        {
            return MetVersPlekgeheim(() => GetEenmaal(url));
        }

        /// <summary>
        /// Ophalen, TerugzettenNaarServer and OrgTerugzetten treat a null result as no answer. They
        /// then take their message from Onbereikbaar or laatsteFout.
        /// </summary>
        private static string Post(string url, System.Collections.Generic.Dictionary<string, string> velden)
        {
            return MetVersPlekgeheim(() => PostEenmaal(url, velden));
        }
    }
}
