/*
 * Keeps the client-side address book of a cloud licence's password portal in step with the server.
 * It can write, inspect and restore an encrypted backup of that address book, export it as CSV,
 * register the licence's public key, and send invite, add and import requests. Each address has
 * its own address-book line, read through Regel and written through ZetMerk and ZetGegevens; the
 * 11th field of that line holds an "adres:" record that Gegevens parses and ZetGegevens rebuilds.
 * Server calls go through Post to API_BASE with the licence key and Windows user name, and a null
 * reply is treated as unreachable. The result of the last invite or add is left in static
 * properties that each call resets first, so callers read them right after the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ObneVio
{
    /// <summary>
    /// Wachtwoordportaal bij een cloudlicentie, aan de kant van het programma.
    /// </summary>
    public static partial class Wachtwoordportaal
    {
        // ===========================================================
        // Reservekopie en spiegel van het adresboek
        // ===========================================================
        // De reservekopie is een bestand: het hele adresboek, met wachtwoord,
        // terug te zetten op de eigen licentie.

        /// <summary>Het adresboek als reservekopie-tekst: alle adressen met de licentie, incl. wachtwoord.</summary>
        static string ReservekopieInhoud(out int aantal)
        {
            // Welke adressen hebben in de spiegel al een wachtwoord op *dit* nummer?
            var opt = new Dictionary<string, string>();
            // Any failure here, such as a missing folder or unreadable JSON, is swallowed and
            // leaves opt empty; every blob is then built from the local password field instead.
            try
            {
                var syncMap = Path.Combine(AppDataMap(), "wachtwoordportaal-reserve.json");
                if (File.Exists(syncMap))
                    foreach (var obj in JsonObjecten(File.ReadAllText(syncMap, Encoding.UTF8), "ontvangers"))
                        opt[JsonTekst(obj, "email").ToLowerInvariant() + "|" + EvrizaCloudLicense.JsonWaarde(obj, "versie")] = JsonTekst(obj, "blob");
            }
            catch (Exception)
            {
            }

            // The JSON is built by hand: string values go through JsonQ, while numeric fields
            // (afdeling_id, portaal, versie) are appended without quotes.
            var j = new StringBuilder("{\"ontvangers\":[");
            aantal = 0;
            // aantal counts only the entries actually written. It also decides whether a comma
            // goes before the next object, so skipped addresses never leave a stray separator.
            foreach (var adres in LokaleAdressen())
            {
                // An address without an address-book line produces no entry at all.
                var regel = Regel(adres);
                if (regel.Length == 0)
                    continue;
                var v = (regel + ";;;;;;;;;;").Split(';');
                // A negative version means no portal mark, 0 means marked without a password
                // version, and a positive value is a password version. Only ver > 0 is looked up
                // in the mirror.
                int ver = MerkVersie(regel);
                bool portaal = ver >= 0;
                var blob = "";
                // TryGetValue sets blob to null when the key is missing. That is why the next test
                // uses IsNullOrEmpty and the output uses blob ?? "".
                if (portaal && ver > 0)
                    opt.TryGetValue(adres + "|" + ver, out blob);
                if (string.IsNullOrEmpty(blob) && v[2].Length > 0)
                {
                    // If encrypting the local password field fails, the entry is still written,
                    // just with an empty blob.
                    try { blob = VersleutelVoorToets(v[2]); }
                    catch (Exception) { blob = ""; }
                }
                var g = Gegevens(regel);
                if (aantal > 0)
                    j.Append(',');
                // gezet_op is filled only for portal addresses. versie is clamped with Math.Max,
                // so a missing mark (-1) is written as 0.
                j.Append("{\"email\":").Append(JsonQ(adres))
                 .Append(",\"naam\":").Append(JsonQ(g.Naam))
                 .Append(",\"bedrijf\":").Append(JsonQ(g.Bedrijf))
                 .Append(",\"laag\":").Append(JsonQ(g.Laag))
                 .Append(",\"afdeling_id\":").Append(g.AfdelingId)
                 .Append(",\"afdeling\":").Append(JsonQ(g.Afdeling))
                 .Append(",\"portaal\":").Append(portaal ? 1 : 0)
                 .Append(",\"versie\":").Append(Math.Max(0, ver))
                 .Append(",\"gezet_op\":").Append(JsonQ(portaal ? MerkDatum(regel) : ""))
                 .Append(",\"blob\":").Append(JsonQ(blob ?? ""))
                 .Append('}');
                aantal++;
            }
            // An empty address book yields {"ontvangers":[]} with aantal 0.
            return j.Append("]}").ToString();
        }

        /// <summary>
        /// Maakt de (versleutelde) reservekopie in het bestand <paramref name="pad"/>.
        /// De organisatiesleutel gaat mee, verzegeld met het organisatiewachtwoord: zo is
        /// hij later op een computer zonder die sleutel nog te lezen.
        /// </summary>
        public static bool ReservekopieOpslaan(string pad, out int aantal, out string melding)
        {
            // The out values are set first so that every return path, including the catch, leaves
            // them defined.
            aantal = 0;
            melding = "";
            try
            {
                // Without the organisation key no backup is made, because ReservekopieVerpak needs
                // that key to wrap the contents.
                var prive = OrgPrive();
                if (prive == null)
                {
                    melding = Tekst("SR_RK_GEEN_ORG", "Deze pc heeft de organisatiesleutel niet; de reservekopie kan niet gemaakt worden.");
                    return false;
                }
                var inhoud = ReservekopieInhoud(out aantal);
                // Besides the contents and key, the sealed organisation key from WwpOrgVerzegeld
                // and SleutelHash go into the file. ReservekopieInfo later reads them back as
                // organisatiesleutel_verzegeld and licentie_hash.
                var bestand = ReservekopieVerpak(inhoud, prive, ReadReg("WwpOrgVerzegeld"), SleutelHash());
                // Writing to a .tmp file first means a failed write leaves an existing backup at
                // pad untouched.
                var tijdelijk = pad + ".tmp";
                File.WriteAllText(tijdelijk, bestand, new UTF8Encoding(false));
                // File.Move throws when the target exists, so the old file is deleted just before
                // the move.
                if (File.Exists(pad))
                    File.Delete(pad);
                File.Move(tijdelijk, pad);
                Log("reservekopie: " + aantal + " adressen naar " + pad);
                return true;
            }
            catch (Exception e)
            {
                // aantal may already hold the count from ReservekopieInhoud when the write or move
                // fails afterwards.
                melding = e.Message;
                Log("reservekopie: " + e.Message);
                return false;
            }
        }

        /// <summary>Wat is het voor een reservekopie: de datum en het aantal adressen. Een ander licentiebestand of een andere organisatiesleutel: erop gewezen.</summary>
        public static bool ReservekopieInfo(string pad, string orgWachtwoord, out string tijd, out int aantal, out bool andereLicentie, out bool orgNodig, out string melding)
        {
            tijd = "";
            aantal = 0;
            andereLicentie = false;
            orgNodig = false;
            melding = "";
            try
            {
                var bestand = File.ReadAllText(pad, Encoding.UTF8);
                // A file whose vorm field differs from RESERVE_VORM is rejected before any key is
                // touched.
                if (JsonTekst(bestand, "vorm") != RESERVE_VORM)
                {
                    melding = Tekst("SR_RK_ONLEESBAAR", "Dit is geen reservekopie van SendReady, of hij is beschadigd.");
                    return false;
                }
                tijd = JsonTekst(bestand, "tijd");
                // A different licence hash only sets the flag; reading continues, because a backup
                // is meant to be restored onto another licence.
                andereLicentie = JsonTekst(bestand, "licentie_hash") != SleutelHash();
                if (!OrgAanwezig())
                {
                    // With no organisation key on this PC and no password given, orgNodig tells
                    // the caller to ask for the password and call again.
                    if (orgWachtwoord == null)
                    {
                        orgNodig = true;
                        return false;
                    }
                    // Lukt het ontzegelen van de eigen organisatiesleutel niet, dan die uit het
                    // bestand hier plaatsen, anders blijven de versleutelde wachtwoorden onleesbaar.
                    string verz;
                    // The PC's own sealed key is tried first; the key sealed inside the file is
                    // used only if that fails.
                    if (!OrgOntzegelen(orgWachtwoord, out verz))
                    {
                        var sleutel = Zegel.Ontzegel(JsonTekst(bestand, "organisatiesleutel_verzegeld"), orgWachtwoord);
                        // A null from Ontzegel and a rejected payload are both reported as the
                        // wrong organisation password.
                        if (sleutel == null || !OrgUitPayload(sleutel))
                        {
                            melding = Tekst("SR_RK_FOUT_WW", "Dat is niet het organisatiewachtwoord van de sleutel in dit bestand.");
                            return false;
                        }
                        // The key and the file's sealed copy are stored here, so later backups
                        // from ReservekopieOpslaan carry the same sealed key.
                        OrgBewaarLokaal();
                        WriteReg("WwpOrgVerzegeld", JsonTekst(bestand, "organisatiesleutel_verzegeld"));
                        Log("reservekopie: organisatiesleutel uit het bestand ontzegeld");
                        string fout;
                        // When OrgStand is non-empty and WwpOrgOpServer is "0", OrgTerugzetten
                        // runs. The key is then registered again, so the server receives org=1
                        // from OrgAanwezig.
                        if (OrgStand(out _) != "" && ReadReg("WwpOrgOpServer") == "0")
                            OrgTerugzetten("reservekopie");
                        SleutelAanmelden("", out fout);
                    }
                }
                // A null result means the private key present now cannot open this file.
                var inhoud = ReservekopieOntpak(bestand, OrgPrive());
                if (inhoud == null)
                {
                    melding = Tekst("SR_RK_ANDERE_SLEUTEL", "Dit bestand is met een andere organisatiesleutel gemaakt; met de sleutel van deze pc is het niet te lezen.");
                    return false;
                }
                // Only the number of entries is counted; nothing is applied to the address book
                // here.
                aantal = JsonObjecten(inhoud, "ontvangers").Count;
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Zet de reservekopie terug op deze (nieuwe) licentie: groep en wachtwoordmerk hier in
        /// het adresboek, en de wachtwoorden op de server.
        /// </summary>
        public static bool ReservekopieTerugzetten(string pad, out int lokaal, out int nieuw, out int bij, out string melding)
        {
            lokaal = 0; nieuw = 0; bij = 0;
            melding = "";
            try
            {
                var bestand = File.ReadAllText(pad, Encoding.UTF8);
                // No organisation password is handled here. ReservekopieInfo can install the key
                // from the file beforehand, and a null result is reported as unreadable.
                var inhoud = ReservekopieOntpak(bestand, OrgPrive());
                if (inhoud == null)
                {
                    melding = Tekst("SR_RK_ONLEESBAAR", "Dit is geen reservekopie van SendReady, of hij is beschadigd.");
                    return false;
                }
                var regels = new List<string>();
                foreach (var obj in JsonObjecten(inhoud, "ontvangers"))
                {
                    var email = JsonTekst(obj, "email").ToLowerInvariant();
                    // Entries without a usable address are skipped and are not counted in any
                    // total.
                    if (email.Length == 0 || email.IndexOf('@') < 0)
                        continue;
                    // The portal flag counts only when the field named by MERK is exactly "1".
                    bool portaal = EvrizaCloudLicense.JsonWaarde(obj, MERK) == "1";
                    // A missing or non-numeric version leaves ver at 0.
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(obj, "versie"), out int ver);
                    var blob = JsonTekst(obj, "blob");
                    var gezetOp = JsonTekst(obj, "gezet_op");
                    var g = new AdresGegevens();
                    g.Naam = JsonTekst(obj, "naam");
                    g.Bedrijf = JsonTekst(obj, "bedrijf");
                    // An empty group in the file falls back to "persoon".
                    g.Laag = JsonTekst(obj, "laag"); if (g.Laag.Length == 0) g.Laag = "persoon";
                    g.Afdeling = JsonTekst(obj, "afdeling");
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(obj, "afdeling_id"), out g.AfdelingId);

                    var regel = Regel(email);
                    int verL = MerkVersie(regel);
                    // Without a blob the password is empty; otherwise Ontsleutel decides what
                    // comes back.
                    var wachtwoord = blob.Length > 0 ? Ontsleutel(blob) : "";
                    // 1. Het adres en de instelling hier
                    if (portaal)
                    {
                        // The local mark is replaced when the address has no line here, has no
                        // portal mark (verL < 0), or holds an older version. For example, local 2
                        // against backup 3 is replaced, but local 3 against backup 3 is kept.
                        if (!(regel.Length > 0 && verL >= ver) || verL < 0)
                        {
                            // Passes null rather than "" when no password could be obtained from
                            // the blob.
                            ZetMerk(email, wachtwoord.Length > 0 ? wachtwoord : null, ver, gezetOp);
                            ZetGegevens(email, g);
                            lokaal++;
                        }
                        // Every portal entry is sent to the server, even when its local mark was
                        // kept. The fields are URL-escaped and pipe-separated, and the version is
                        // sent as 0 when there is no blob.
                        regels.Add(Uri.EscapeDataString(email) + "|"
                            + Uri.EscapeDataString(g.Naam) + "|" + Uri.EscapeDataString(g.Bedrijf) + "|"
                            + Uri.EscapeDataString(g.Laag) + "|" + g.AfdelingId + "|"
                            + Uri.EscapeDataString(blob) + "|" + (blob.Length > 0 ? ver : 0) + "|" + Uri.EscapeDataString(gezetOp));
                    }
                    else
                    {
                        // Geen portaaladres: alleen aanmaken als het hier nog niet in het adresboek staat.
                        if (regel.Length == 0)
                        {
                            // A non-portal address gets a new line from the default template, with
                            // the password fields 2 to 4 filled only when the blob yielded a
                            // password.
                            var d = (email + ";nolabel;;;1;;;;;").Split(';');
                            if (wachtwoord.Length > 0)
                            {
                                d[2] = Wachtwoordveld.VeldIn(wachtwoord); d[3] = FB.MD5Hash(wachtwoord); d[4] = "0";
                            }
                            FB.winivar(@"\Profiles\Emailadr\" + email, email, Wachtwoordveld.RegelSchrijven(string.Join(";", d)));
                            ZetGegevens(email, g);
                            lokaal++;
                        }
                    }
                }
                // 2. De wachtwoorden op het eigen nummer (in stappen van 500 regels)
                for (int i = 0; i < regels.Count; i += 500)
                {
                    // Lines are sent in batches of at most 500; for example, 1200 lines go out as
                    // 500, 500 and 200.
                    var deel = regels.GetRange(i, Math.Min(500, regels.Count - i));
                    var j = Post(API_BASE + "/terugzetten", new Dictionary<string, string>
                    {
                        { "key", Sleutel() },
                        { "username", Gebruiker() },
                        { "regels", string.Join("\n", deel) }
                    });
                    // A failed batch stops the restore. Earlier batches stay on the server, and
                    // the result is true only if something was already written locally.
                    if (j == null || EvrizaCloudLicense.JsonWaarde(j, "ok") != "true")
                    {
                        melding = j == null ? Onbereikbaar() : Fout(j);
                        Log("reservekopie terugzetten: server: " + melding);
                        // Wat hier al in het adresboek gezet is, blijft staan
                        return lokaal > 0;
                    }
                    // The server's new and updated counts are added up over all batches.
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(j, "nieuw"), out int n);
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(j, "bijgewerkt"), out int b);
                    nieuw += n; bij += b;
                }
                Log("RESERVEKOPIE TERUGGEZET uit " + pad + ": " + lokaal + " hier, " + nieuw + " nieuw en " + bij + " bijgewerkt op de server");
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                Log("reservekopie terugzetten: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// De map voor de automatische reservekopie (bijv. de Dropbox of OneDrive-map).
        /// Leeg: alleen op de server, zonder eigen kopie.
        /// </summary>
        public static string ReserveMap()
        {
            return ReadReg("WwpReserveMap");
        }

        public static void ZetReserveMap(string map)
        {
            WriteReg("WwpReserveMap", map ?? "");
            // An empty timestamp cannot be parsed in ReservekopieAutomatisch, so the next call
            // there writes a copy straight away.
            WriteReg("WwpReserveLaatst", ""); // nieuwe/andere map: meteen meenemen
        }

        /// <summary>Wanneer voor het laatst een reservekopie in de map gezet is.</summary>
        public static string ReserveLaatst()
        {
            return ReadReg("WwpReserveLaatst");
        }

        /// <summary>Vaste naam, zodat de cloud-map (Dropbox/OneDrive) het bestand bijwerkt i.p.v. ophoopt.</summary>
        public static string ReserveBestandsnaam()
        {
            // Machine and user name in the file name keep several PCs that share one synced folder
            // from overwriting each other's copy.
            return "SendReady-adresboek-" + Environment.MachineName + "-" + Environment.UserName + RESERVE_EXT;
        }

        /// <summary>
        /// Zet de reservekopie nu in de ingestelde map.
        /// Geeft het aantal adressen, of -1 als er geen map ingesteld of bereikbaar is,
        /// de laatste kopie nog geen 20 uur oud is, of het opslaan mislukt.
        /// </summary>
        /// <param name="forceer">Ook zetten als de laatste kopie nog recent is (knop Nu bewaren).</param>
        public static int ReservekopieAutomatisch(bool forceer)
        {
            string map = ReserveMap();
            if (map.Length == 0)
                return -1;
            // An empty or unparseable timestamp counts as no recent copy. For example, a copy at
            // 08:00 checked at 20:00 is 12 hours old, which is under 20, so it is skipped unless
            // forceer is set.
            if (!forceer && DateTime.TryParseExact(ReserveLaatst(), TimeFmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var laatst) && laatst > DateTime.Now.AddHours(-20))
                return -1;
            if (!Directory.Exists(map))
            {
                Log("reservekopie: map niet bereikbaar: " + map);
                return -1;
            }
            int aantal;
            string melding;
            // On failure WwpReserveLaatst is not updated, so the next call tries again.
            if (!ReservekopieOpslaan(Path.Combine(map, ReserveBestandsnaam()), out aantal, out melding))
                return -1;
            // The stamp is written in the same TimeFmt and culture that the 20-hour check parses.
            WriteReg("WwpReserveLaatst", DateTime.Now.ToString(TimeFmt, System.Globalization.CultureInfo.InvariantCulture));
            return aantal;
        }

        /// <summary>Het hele adresboek in een CSV-bestand (naar Excel). Het wachtwoord gaat niet mee.</summary>
        public static int CsvExport(string pad)
        {
            var regel = new StringBuilder();
            regel.Append("E-mailadres;Naam;Bedrijf;Laag;Afdeling;Wachtwoord gezet op\r\n");
            int aantal = 0;
            foreach (var adres in LokaleAdressen())
            {
                var r = Regel(adres);
                if (r.Length == 0)
                    continue;
                var g = Gegevens(r);
                // The group is exported only for portal-marked addresses, and the date only for
                // versions above 0. At version 0 the date field can hold "nieuw" or "wacht:..."
                // instead of a date.
                foreach (var cel in new[] { adres, g.Naam, g.Bedrijf, MerkVersie(r) >= 0 ? g.Laag : "",
                    g.Afdeling, MerkVersie(r) > 0 ? MerkDatum(r) : "" })
                {
                    var c = cel ?? "";
                    // Cells containing a separator, quote or line break are quoted with inner
                    // quotes doubled, e.g. a"b becomes "a""b".
                    if (c.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0)
                        c = "\"" + c.Replace("\"", "\"\"") + "\"";
                    // A separator is added unless the buffer ends in a line break; because the
                    // header ends in "\r\n", the first cell of each row never gets one.
                    if (regel.Length > 0 && regel[regel.Length - 1] != '\n')
                        regel.Append(';');
                    regel.Append(c);
                }
                regel.Append("\r\n");
                aantal++;
            }
            // The UTF8Encoding(true) byte-order mark makes Excel read the file as UTF-8.
            File.WriteAllText(pad, regel.ToString(), new UTF8Encoding(true)); // BOM: Excel leest dan UTF-8
            return aantal;
        }

        static string Sleutel()
        {
            return EvrizaCloudLicense.HuidigeSleutel();
        }

        static string Gebruiker()
        {
            return System.Environment.UserName;
        }

        /// <summary>Was dit licentienummer nieuw op zijn server bij de laatste aanmelding?</summary>
        public static bool SleutelWasNieuw { get; private set; }

        /// <summary>Hoeveel wachtwoorden de server bij de laatste aanmelding als hersteld meldde.</summary>
        public static int WachtwoordenVervallen { get; private set; }

        /// <summary>
        /// Meldt de openbare sleutel en het soort licentie aan.
        /// Al het andere wacht tot de server deze sleutel accepteert.
        /// </summary>
        public static bool SleutelAanmelden(string vwoVersie, out string melding)
        {
            // The flags are reset before the call, so any failure leaves them false and 0.
            melding = "";
            SleutelWasNieuw = false;
            WachtwoordenVervallen = 0;
            try
            {
                // The public key is sent as its two parts, n and e.
                OpenbareSleutel(out var n, out var e);
                var vars = new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "n", n },
                    { "e", e }
                };
                if (!string.IsNullOrEmpty(vwoVersie))
                    vars["vwo_versie"] = vwoVersie;
                // Tells the server whether this PC holds the organisation key.
                vars["org"] = OrgAanwezig() ? "1" : "0";
                var json = Post(API_BASE + "/sleutel", vars);
                if (json == null)
                {
                    melding = Onbereikbaar();
                    Log("sleutel aanmelden: " + melding);
                    return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    Log("sleutel aanmelden: server zegt " + JsonTekst(json, "code"));
                    // For code wwp_vwo_versie the reply's vwo_versie and vwo_tekst are stored and
                    // WwpVwoAkkoord is reset to "0", so acceptance has to be given again.
                    if (JsonTekst(json, "code") == "wwp_vwo_versie")
                    {
                        WriteReg("WwpVwoVersie", JsonTekst(json, "vwo_versie"));
                        WriteReg("WwpVwoTekst", JsonTekst(json, "vwo_tekst"));
                        WriteReg("WwpVwoAkkoord", "0");
                    }
                    melding = Fout(json);
                    return false;
                }
                // The status and registration flags are stored only after the server accepted the
                // key.
                BewaarStandUitAntwoord(json);
                SleutelWasNieuw = EvrizaCloudLicense.JsonWaarde(json, "sleutel_nieuw") == "true";
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "hersteld"), out int hersteld);
                WachtwoordenVervallen = hersteld;
                Log("sleutel aangemeld" + (vwoVersie != "" ? ", vwo " + vwoVersie : "") + ", org=" + vars["org"]);
                // WwpSleutelAangemeld = "1" is what SleutelAangemeld reports later;
                // WachtOpGoedkeuring is cleared at the same time.
                WriteReg("WwpSleutelVers", "");
                WriteReg("WwpSleutelAangemeld", "1");
                WachtOpGoedkeuring = false;
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                Log("sleutel aanmelden: " + e.Message);
                return false;
            }
        }

        public static bool SleutelAangemeld()
        {
            return ReadReg("WwpSleutelAangemeld") == "1";
        }

        /// <summary>
        /// Schrijft een regel in wachtwoordportaal.log in de lokale map;
        /// boven 200 kB begint het bestand opnieuw.
        /// </summary>
        public static void Log(string tekst)
        {
            // Logging swallows every exception, so a failing log never breaks the caller.
            try
            {
                var map = Opslagplek.Lokaal;
                Directory.CreateDirectory(map);
                var pad = Path.Combine(map, "wachtwoordportaal.log");
                // Above 200 * 1024 = 204800 bytes the file is deleted and the append below starts
                // a new one; a failed delete is ignored.
                try { if (File.Exists(pad) && new FileInfo(pad).Length > 200 * 1024) File.Delete(pad); }
                catch (Exception) { }
                // Each line reads timestamp | sender | text, with an invariant-culture time.
                File.AppendAllText(pad, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " | " + LogAfzender() + " | " + tekst + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Wie schreef de regel: proces, versie en proces-id, bijv.
        /// "SendReady 3.0.104 #3720".
        /// </summary>
        static string LogAfzender()
        {
            // The sender text is built once per process and cached in logAfzender.
            if (logAfzender != null)
                return logAfzender;

            // If the process cannot be queried, the sender shows "?" and pid 0.
            string proces = "?";
            int pid = 0;
            try
            {
                var p = System.Diagnostics.Process.GetCurrentProcess();
                proces = p.ProcessName;
                pid = p.Id;
            }
            catch (Exception) { }
            // Het losse programma Evriza.exe is de verwerker
            if (string.Equals(proces, "Evriza", StringComparison.OrdinalIgnoreCase))
                proces = "verwerker";
            // Evriza_... zonder het voorvoegsel
            else if (proces.StartsWith("Evriza_", StringComparison.OrdinalIgnoreCase))
                proces = proces.Substring("Evriza_".Length);

            // The version is a fixed text.
            string versie;
            try { versie = "3.0.104"; }
            catch (Exception) { versie = "?"; }
            // Gives process name, version and "#" with the process id, with "Evriza" shown as
            // "verwerker" and the "Evriza_" prefix removed.
            return logAfzender = proces + " " + versie + " #" + pid;
        }

        /// <summary>
        /// Welke methode buiten deze klasse de huidige aanroep deed (voor het log),
        /// eventueel met de methode in deze klasse waarlangs hij liep.
        /// </summary>
        static string Aanroeper()
        {
            try
            {
                // Skipping two frames leaves out Aanroeper and the method that called it. The walk
                // then runs from inner to outer frames.
                var spoor = new System.Diagnostics.StackTrace(2, false).GetFrames();
                string doorgever = null;
                foreach (var frame in spoor ?? new System.Diagnostics.StackFrame[0])
                {
                    var methode = frame.GetMethod();
                    if (methode == null)
                        continue;
                    var type = methode.DeclaringType;
                    // Lambda's en iterators hangen onder het genoemde type
                    for (; type != null && type.DeclaringType != null && type.Name.StartsWith("<"); type = type.DeclaringType) { }
                    var naam = MethodeNaam(methode.Name);
                    // Frames in this class are passed over, but each one except Ophalen and
                    // Aanroeper overwrites doorgever, so the outermost class method before the
                    // external caller is kept.
                    if (type == typeof(Wachtwoordportaal))
                    {
                        if (naam != nameof(Ophalen) && naam != nameof(Aanroeper))
                            doorgever = naam;
                        continue;
                    }
                    // For example, a click handler calling Uitnodigen, which reaches Aanroeper
                    // through Post, gives "Form.Click via Uitnodigen".
                    var via = type != null ? type.Name + "." + naam : naam;
                    return doorgever != null ? via + " via " + doorgever : via;
                }
                // If no external frame is found, only the class method (or "?") is returned.
                return doorgever ?? "?";
            }
            catch (Exception)
            {
                return "?";
            }
        }

        static string MethodeNaam(string naam)
        {
            // Names like "<Uitnodigen>b__0" are reduced to "Uitnodigen". The eind > 1 check leaves
            // "<>..." names unchanged.
            if (naam.StartsWith("<"))
            {
                int eind = naam.IndexOf('>');
                if (eind > 1)
                    return naam.Substring(1, eind - 1);
            }
            return naam;
        }
        /// <summary>De stand na de laatste uitnodiging of toevoeging, bijv. klaar, wacht, uitgenodigd of uitgesteld.</summary>
        public static string LaatsteStand { get; private set; }

        // -------------------------------------------------------------
        // Uitnodigen
        // -------------------------------------------------------------

        /// <summary>
        /// Maakt (of krijgt) de link voor een ontvanger en mailt hem die.
        /// Het wachtwoord is er nog niet zodra deze teruggeeft.
        /// </summary>
        public static bool Uitnodigen(string email, out string link, out int dagen, out string melding)
        {
            return Uitnodigen(email, false, out link, out dagen, out melding);
        }

        /// <summary>Door welke collega al uitgenodigd was (stand wacht), anders "".</summary>
        public static string LaatsteDoor { get; private set; }

        /// <summary>Of de uitnodiging daadwerkelijk gemaild is (anders moet de klant de link zelf doormailen).</summary>
        public static bool LaatsteGemaild { get; private set; }

        public static bool Uitnodigen(string email, bool opnieuw, out string link, out int dagen, out string melding)
        {
            // All outputs and the Laatste... properties are reset first, so stale values from an
            // earlier call never leak into this result.
            link = "";
            dagen = 0;
            melding = "";
            LaatsteStand = "";
            LaatsteDoor = "";
            LaatsteUitgesteld = false;
            LaatsteGemaild = false;
            try
            {
                var vars = new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "email", email },
                    { "lang", Taal() }
                };
                if (opnieuw)
                    vars["opnieuw"] = "1"; // nieuw wachtwoord, ook als er eentje bekend was
                var json = Post(API_BASE + "/uitnodiging", vars);
                // A null reply means the server is unreachable; the request is then queued with
                // the address and the opnieuw flag.
                if (json == null)
                {
                    // Server niet bereikbaar: de aanvraag wacht in de wachtrij
                    if (InWachtrij("uitnodigen", new[] { email, opnieuw ? "1" : "0" }))
                    {
                        // Only an address without a portal mark gets the mark "nieuw" at version
                        // 0; an existing mark is left as it is.
                        if (MerkVersie(Regel(email)) < 0)
                            ZetMerk(email, "", 0, "nieuw"); // 'wachtwoord vragen' bekend maken in het profiel
                        LaatsteStand = "uitgesteld";
                        melding = Uitgesteld();
                        return true;
                    }
                    melding = Onbereikbaar();
                    return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json);
                    Log("uitnodigen " + email + ": " + JsonTekst(json, "code"));
                    return false;
                }

                var stand = JsonTekst(json, "stand");
                // "klaar": the licence already has a password for this address. It is taken over
                // from the blob, and no mail is sent.
                if (stand == "klaar")
                {
                    // Wachtwoord stond al op de licentie: hier overnemen, geen mail gestuurd
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "versie"), out int versieKlaar);
                    var wachtwoordKlaar = Ontsleutel(JsonTekst(json, "blob"));
                    // An empty result means the blob could not be decrypted here, so nothing is
                    // marked and the call fails.
                    if (wachtwoordKlaar.Length == 0)
                    {
                        melding = Tekst("SR_PORTAAL_ORG_NODIG", "Voer eerst het organisatiewachtwoord in.");
                        Log("uitnodigen " + email + ": wachtwoord bekend op de licentie, maar hier niet te ontsleutelen (organisatiesleutel?)");
                        return false;
                    }
                    ZetMerk(email, wachtwoordKlaar, versieKlaar, JsonTekst(json, "gezet_op"));
                    LaatsteStand = "klaar";
                    Log("uitnodigen " + email + ": wachtwoord was al bekend op de licentie, overgenomen");
                    return true;
                }
                if (stand == "wacht")
                {
                    LaatsteDoor = JsonTekst(json, "door");
                    // The colleague's name goes into the mark's date field with ';' replaced by a
                    // space, because the address-book line is split on ';'.
                    ZetMerk(email, "", 0, "wacht:" + LaatsteDoor.Replace(';', ' '));
                    LaatsteStand = "wacht";
                    Log("uitnodigen " + email + ": al uitgenodigd door " + LaatsteDoor + ", wacht mee op de klant");
                    return true;
                }
                // link is returned empty; dagen comes from the reply and stays 0 when missing.
                link = "";
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "dagen"), out dagen);
                // LaatsteGemaild is true only when the server replies gemaild = true; otherwise
                // the link has to be sent on by hand.
                LaatsteGemaild = EvrizaCloudLicense.JsonWaarde(json, "gemaild") == "true";
                ZetMerk(email, "", 0, "");
                LaatsteStand = "uitgenodigd";
                Log("uitnodigen " + email + ": link gemaakt, " + (LaatsteGemaild ? "door de server gemaild" : "NIET gemaild"));
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Wacht deze regel op collega's of mag er al een uitnodiging uit?
        /// Niet meer gebruikt: de server bekijkt zelf of er al een collega uitgenodigd is.
        /// </summary>
        public static bool WachtOpCollega(string regel)
        {
            return false;
        }

        /// <summary>Door welke collega er al uitgenodigd is (wachtstand), anders "".</summary>
        public static string UitgenodigdDoor(string regel)
        {
            // Only a version-0 mark can be a waiting state.
            if (MerkVersie(regel) != 0)
                return "";
            var d = MerkDatum(regel);
            // "wacht:" is 6 characters, so "wacht:colleague" yields "colleague".
            return d.StartsWith("wacht:") ? d.Substring(6) : "";
        }

        // -------------------------------------------------------------
        // Groep en gegevens per adres
        // -------------------------------------------------------------
        // Laag: persoon, afdeling of organisatie.
        // Bewaard in veld 11 van de adresboekregel.

        /// <summary>Naam, bedrijf, laag en afdeling van een adres, uit veld 11 (adres:...) van zijn adresboekregel.</summary>
        public static AdresGegevens Gegevens(string regel)
        {
            var g = new AdresGegevens();
            try
            {
                if (string.IsNullOrEmpty(regel))
                    return g;
                var v = regel.Split(';');
                // With fewer than 11 fields, or a field 11 without the "adres:" prefix, the
                // defaults of AdresGegevens are returned.
                if (v.Length < 11 || !v[10].StartsWith("adres:"))
                    return g;
                // adres:<laag>:<afdelingId>:<mag>:<naam>:<bedrijf>:<afdeling>
                var d = v[10].Split(':');
                if (d.Length > 1 && d[1].Length > 0) g.Laag = d[1];
                if (d.Length > 2) int.TryParse(d[2], out g.AfdelingId);
                if (d.Length > 3) g.Mag = d[3] != "0";
                if (d.Length > 4) g.Naam = Uri.UnescapeDataString(d[4]);
                if (d.Length > 5) g.Bedrijf = Uri.UnescapeDataString(d[5]);
                if (d.Length > 6) g.Afdeling = Uri.UnescapeDataString(d[6]);
            }
            catch (Exception)
            {
            }
            // A malformed escape throws inside the try, so the fields parsed before it are kept.
            return g;
        }

        public static AdresGegevens GegevensVan(string email)
        {
            return Gegevens(Regel(email));
        }

        /// <summary>Zet de gegevens van een adres in zijn adresboekregel (profiel Emailadr).</summary>
        public static void ZetGegevens(string email, AdresGegevens g)
        {
            // Nog geen regel: een nieuwe met de standaardvelden
            var regel = Regel(email);
            // The default template has only 10 fields, so it is widened below.
            if (regel.Length == 0)
                regel = email + ";nolabel;;;1;;;;;";

            var v = regel.Split(';');
            // Short lines are padded to 11 fields with empty strings; longer lines keep their
            // extra fields unchanged.
            if (v.Length < 11)
            {
                Array.Resize(ref v, 11);
                for (int i = 0; i < 11; i++)
                    if (v[i] == null)
                        v[i] = "";
            }
            // Writes the same layout that Gegevens parses:
            // adres:laag:afdelingId:mag:naam:bedrijf:afdeling, with the three free-text parts
            // URI-escaped.
            v[10] = "adres:" + g.Laag + ":" + g.AfdelingId + ":" + (g.Mag ? "1" : "0")
                  + ":" + Uri.EscapeDataString(g.Naam ?? "") + ":" + Uri.EscapeDataString(g.Bedrijf ?? "")
                  + ":" + Uri.EscapeDataString(g.Afdeling ?? "");
            FB.winivar(@"\Profiles\Emailadr\" + email, email, Wachtwoordveld.RegelSchrijven(string.Join(";", v)));
        }

        // -------------------------------------------------------------
        // Afdelingen
        // -------------------------------------------------------------

        /// <summary>De afdelingen, met lidmaatschap en beheer, zoals bewaard bij de aanmelding.</summary>
        public static List<Afdeling> Afdelingen()
        {
            var lijst = new List<Afdeling>();
            // WwpAfdelingen holds records separated by ';', each in the form id|naam|lid|beheer,
            // e.g. "4|Sales|1|0".
            foreach (var regel in ReadReg("WwpAfdelingen").Split(';'))
            {
                var d = regel.Split('|');
                // Records with fewer than four parts or a non-numeric id are skipped, which also
                // covers the empty string that an empty setting splits into.
                if (d.Length < 4 || !int.TryParse(d[0], out int id))
                    continue;
                lijst.Add(new Afdeling { Id = id, Naam = d[1], Lid = d[2] == "1", Beheer = d[3] == "1" });
            }
            return lijst;
        }

        /// <summary>Laatst gekozen groep bij 'wachtwoord vragen'.</summary>
        public static string LaatsteLaag()
        {
            return ReadReg("WwpLaatsteLaag");
        }

        public static void ZetLaatsteLaag(string w)
        {
            WriteReg("WwpLaatsteLaag", w ?? "");
        }

        /// <summary>
        /// Of de instelling 'iedereen' aan staat.
        /// </summary>
        public static bool Iedereen()
        {
            return ReadReg("WwpIedereen") == "1";
        }

        /// <summary>Mag deze gebruiker voor de gekozen groep/afdeling een wachtwoord vragen (=beheerder)?</summary>
        public static bool MagLaag(string laag, int afdelingId)
        {
            // A personal address is always allowed. "organisatie" depends on MagLicentie, and any
            // other group needs beheer on the matching department.
            if (laag == "persoon")
                return true;
            if (laag == "organisatie")
                return MagLicentie();
            // An unknown department id ends the loop without a match and gives false.
            foreach (var a in Afdelingen())
                if (a.Id == afdelingId)
                    return a.Beheer;
            return false;
        }

        // -------------------------------------------------------------
        // Adressen toevoegen
        // -------------------------------------------------------------

        /// <summary>Voegt een adres aan het adresboek toe: groep gezet (mag u), uitgenodigd of al aanwezig.</summary>
        public static bool Toevoegen(string email, string naam, string bedrijf, string laag, int afdelingId, out string melding)
        {
            return Toevoegen(email, naam, bedrijf, laag, afdelingId, false, true, out melding);
        }

        /// <summary>
        /// alleenNieuw: de server krijgt alleen_nieuw mee.
        /// lokaal: het merk en de gegevens ook hier in het adresboek zetten.
        /// </summary>
        public static bool Toevoegen(string email, string naam, string bedrijf, string laag, int afdelingId, bool alleenNieuw, bool lokaal, out string melding)
        {
            // The Laatste... properties are reset first, as in Uitnodigen.
            melding = "";
            LaatsteStand = "";
            LaatsteDoor = "";
            LaatsteElders = "";
            LaatsteUitgesteld = false;
            try
            {
                var vars = new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "email", email },
                    { "lang", Taal() },
                    { "laag", laag },
                    { "afdeling_id", afdelingId.ToString() },
                    { "naam", naam ?? "" },
                    { "bedrijf", bedrijf ?? "" },
                    // Geen eigen mail naar de ontvanger vanuit de server
                    { "stil", "1" }
                };
                // stil = "1" is always sent, so the server sends no mail of its own; alleen_nieuw
                // is added only on request.
                if (alleenNieuw)
                    vars["alleen_nieuw"] = "1";
                var json = Post(API_BASE + "/uitnodiging", vars);
                if (json == null)
                {
                    // Server niet bereikbaar: de aanvraag wacht in de wachtrij
                    if (InWachtrij("toevoegen", new[] { email, naam ?? "", bedrijf ?? "", laag, afdelingId.ToString(), alleenNieuw ? "1" : "0", lokaal ? "1" : "0" }))
                    {
                        // When queued, the address is marked "nieuw" and its details stored here,
                        // but only if lokaal is set.
                        if (lokaal)
                        {
                            ZetMerk(email, "", 0, "nieuw");
                            ZetLokaalNaToevoegen(email, naam, bedrijf, laag, afdelingId);
                        }
                        LaatsteStand = "uitgesteld";
                        melding = Uitgesteld();
                        return true;
                    }
                    melding = Onbereikbaar();
                    return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json);
                    Log("toevoegen " + email + ": " + JsonTekst(json, "code"));
                    return false;
                }
                var stand = JsonTekst(json, "stand");
                LaatsteStand = stand;
                // When the server reports the address already exists elsewhere, laag and
                // afdelingId are replaced by the server's values. That keeps the log and the local
                // details in line with where the address really is.
                if (EvrizaCloudLicense.JsonWaarde(json, "elders") == "1")
                {
                    var elders = JsonTekst(json, "laag");
                    var elderwaarz = JsonTekst(json, "afdeling");

                    int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "afdeling_id"), out var elderId);
                    laag = elders;
                    afdelingId = elderId;
                    LaatsteElders = elders == "persoon"
                        ? string.Format(Tekst("SR_ADRES_ELDERS_PERSOON", "{0} stond al in het adresboek als persoonlijk adres (van u of een collega) en blijft daar staan. Delen met een afdeling kan een beheerder via Adressen."), email)
                        : string.Format(Tekst("SR_ADRES_ELDERS", "{0} stond al in het adresboek onder '{1}' en blijft daar staan. Verplaatsen kan een beheerder via Adressen."), email,
                            elders == "organisatie" ? Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie") : elderwaarz);
                    Log("toevoegen " + email + ": stond al in " + elders + (elderId > 0 ? " #" + elderId : ""));
                }
                // For an existing address, or with lokaal off, nothing changes locally and the
                // address keeps its own password state.
                if (stand == "bestond" || !lokaal)
                {
                    // bij een bestaand adres blijft de eigen wachtwoordstand staan
                    Log("toevoegen " + email + " (" + laag + (afdelingId > 0 ? " #" + afdelingId : "") + "; te kiezen: " + KeuzesTekst() + "): " + stand);
                    return true;
                }
                // "klaar": the password is taken over, or null is passed when the blob could not
                // be decrypted.
                if (stand == "klaar")
                {
                    // Het adres had al een wachtwoord: hier overnemen
                    int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "versie"), out int versieAl);
                    var wwAl = Ontsleutel(JsonTekst(json, "blob"));
                    ZetMerk(email, wwAl.Length > 0 ? wwAl : null, versieAl, JsonTekst(json, "gezet_op"));
                }
                else if (stand == "wacht")
                {
                    LaatsteDoor = JsonTekst(json, "door");
                    ZetMerk(email, "", 0, "wacht:" + LaatsteDoor.Replace(';', ' '));
                }
                else
                {
                    // Any other state, such as a new invitation, is marked "nieuw" at version 0.
                    ZetMerk(email, "", 0, "nieuw");
                }
                Log("toevoegen " + email + " (" + laag + (afdelingId > 0 ? " #" + afdelingId : "") + "; te kiezen: " + KeuzesTekst() + "): " + stand);
                // The details are stored after the mark is set, so ZetGegevens rewrites a line
                // that already carries the new mark.
                ZetLokaalNaToevoegen(email, naam, bedrijf, laag, afdelingId);
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Het wachtwoord en de afdeling hier in het adresboek, meteen na het toevoegen
        /// (bekend op de server of uitgenodigd).
        /// </summary>
        static void ZetLokaalNaToevoegen(string email, string naam, string bedrijf, string laag, int afdelingId)
        {
            // Starts from the existing details so nothing outside the fields set below is lost;
            // Mag is always set to true.
            var g = GegevensVan(email);
            g.Naam = naam ?? ""; g.Bedrijf = bedrijf ?? "";
            g.Laag = laag; g.AfdelingId = afdelingId; g.Mag = true; g.Afdeling = "";
            // The department name is looked up in the stored department list; an unknown id leaves
            // it empty.
            foreach (var a in Afdelingen())
                if (a.Id == afdelingId)
                    g.Afdeling = a.Naam;
            ZetGegevens(email, g);
        }

        // -------------------------------------------------------------
        // Importeren
        // -------------------------------------------------------------

        /// <summary>Een lijst adressen naar de server sturen (importeren).</summary>
        public static bool Importeren(IList<string> regels, string laag, int afdelingId, out int nieuw, out int bestond, out int ongeldig, out string melding)
        {
            nieuw = bestond = ongeldig = 0;
            melding = "";
            try
            {
                // All lines go out in one request, with no batching and no queue; an unreachable
                // server simply fails.
                var json = Post(API_BASE + "/importeren", new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "laag", laag },
                    { "afdeling_id", afdelingId.ToString() },
                    { "regels", string.Join("\n", regels) }
                });
                if (json == null)
                {
                    melding = Onbereikbaar();
                    return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(json, "ok") != "true")
                {
                    melding = Fout(json);
                    Log("importeren: " + JsonTekst(json, "code"));
                    return false;
                }
                // Counts the reply leaves out stay 0.
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "nieuw"), out nieuw);
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "bestond"), out bestond);
                int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "ongeldig"), out ongeldig);
                Log("importeren (" + laag + (afdelingId > 0 ? " #" + afdelingId : "") + "): " + nieuw + " nieuw, " + bestond + " bestond, " + ongeldig + " ongeldig");
                return true;
            }
            catch (Exception e)
            {
                melding = e.Message;
                return false;
            }
        }
    }
}
