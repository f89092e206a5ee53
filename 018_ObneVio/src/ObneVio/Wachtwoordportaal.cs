/*
 * Calls the password portal over HTTP and turns its JSON answers into texts for the user. It also
 * keeps portal and Confirm settings in the current user's registry. Requests go through GetEenmaal
 * and PostEenmaal, which repeat a read action once after a time-out. The attempt methods leave the
 * last error text and an outage flag in shared static fields, which Foutantwoord and Onbereikbaar
 * read later. MetVersPlekgeheim wraps a call and fetches a new seat secret when the portal rejects
 * the seat proof. Small string scanners (JsonTekst, JsonObjecten, ZonderLijst) read the JSON, and
 * the Confirm decisions weigh a tag, a per-set value and a registry default in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio
{
    public static partial class Wachtwoordportaal
    {
        /// <summary>
        /// Doet de aanroep. Weigert het portaal het plekbewijs (seat_bewijs of
        /// apparaat_wacht), dan wordt hoogstens eens per minuut via een
        /// licentiecontrole een nieuw plekgeheim opgehaald en de aanroep
        /// daarmee herhaald. Zijn alle plekken in gebruik, dan komt plek_vol
        /// terug.
        /// </summary>
        private static string MetVersPlekgeheim(Func<string> aanroep)
        {
            // The secret is read before the call so the code can later tell whether a license
            // check, on this thread or another, has already replaced it.
            string vooraf = EvrizaCloudLicense.SeatGeheim();
            string eerste = aanroep();
            // A null answer gives code "" and is returned unchanged, as is any answer whose code
            // is not one of the two seat refusals.
            string code = JsonTekst(eerste, "code");
            if (code != "seat_bewijs" && code != "apparaat_wacht")
                return eerste;

            // Only one thread at a time decides whether to run the license check. A thread that
            // waited here finds a changed secret and skips the check.
            lock (plekgeheimSlot)
            {
                if (EvrizaCloudLicense.SeatGeheim() == vooraf)
                {
                    // This throttles the check to once per 60 seconds. A refusal 45 seconds after
                    // the last check returns at once: plek_vol if the last refusal was
                    // no_licenses_left, otherwise the first answer.
                    if ((DateTime.Now - plekgeheimGevraagd).TotalSeconds < 60)
                        return EvrizaCloudLicense.LaatsteWeigering == "no_licenses_left" ? "{\"code\":\"plek_vol\"}" : eerste;
                    // The time is stored before Check runs, so a check that throws still uses up
                    // the minute. Its exception is swallowed, and the outcome is judged below from
                    // the secret and LaatsteWeigering.
                    plekgeheimGevraagd = DateTime.Now;
                    try { EvrizaCloudLicense.Check(); } catch (Exception) { }
                }
            }

            // This is checked outside the lock, so it also holds when another thread ran the
            // check.
            if (EvrizaCloudLicense.LaatsteWeigering == "no_licenses_left")
            {
                Log(code + ": licentiecontrole weigert dit apparaat, geen plek vrij");
                return "{\"code\":\"plek_vol\"}";
            }
            string na = EvrizaCloudLicense.SeatGeheim();
            // An empty or unchanged secret means the check gave nothing new to retry with.
            if (na.Length == 0 || na == vooraf)
            {
                if (code == "seat_bewijs")
                {
                    // For seat_bewijs the call is made once more without a new secret. If the
                    // portal now answers apparaat_wacht, that more specific answer is returned;
                    // otherwise the first answer is.
                    string opnieuw = aanroep();
                    if (JsonTekst(opnieuw, "code") == "apparaat_wacht")
                    {
                        Log("seat_bewijs: geheim kwijt, apparaat wacht nu op goedkeuring");
                        return opnieuw;
                    }
                }
                Log(code + ": verse licentiecontrole gaf geen nieuw plekgeheim");
                return eerste;
            }
            Log(code + ": plekgeheim opgehaald bij de licentiecontrole, aanroep opnieuw");
            // GetPoging and PostPoging read SeatGeheim() on each attempt, so this repeat sends the
            // new secret.
            return aanroep();
        }

        /// <summary>
        /// Alleen de leesacties mogen nog een keer worden aangeroepen. Van een
        /// actie die de pc al kan hebben gedaan, bijvoorbeeld een aanvraag, zou
        /// een tweede uitvoering twee regels in de lijst zetten.
        /// </summary>
        private static bool MagNogEens(string methode, string url)
        {
            // A POST counts as a read action only when its URL ends in "/ophalen". A POST to
            // ".../ophalen" may therefore be repeated, but a POST to any other path may not.
            return methode == "GET" || url.EndsWith("/ophalen", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the body on success, the error body of an HTTP error that has one, or null.
        /// nogEens becomes true only for a time-out that may be retried, and then the result is
        /// null.
        /// </summary>
        private static string GetPoging(string url, bool magNogEens, out bool nogEens)
        {
            nogEens = false;
            Stopwatch sw = Stopwatch.StartNew();
            // The flag is cleared so it reflects only this attempt; Foutantwoord sets it when the
            // failure counts as an outage.
            laatsteWasStoring = false;
            // While Storing() is true no request is made: the caller gets null and a short outage
            // text in laatsteFout.
            if (Storing())
            {
                laatsteFout = Tekst("SR_PORTAAL_STORING_KORT", "storing");
                LogDuur("GET", url, sw, "overgeslagen: storing");
                return null;
            }
            try
            {
                int code;
                // The status code is not used for GET. The seat secret is read at this moment, not
                // when the caller started.
                string body = ApiHttp.Doe(url, "GET", null, Timeout(), "YOUR_PLUGIN_KEY", EvrizaCloudLicense.SeatGeheim(), out code);
                LogDuur("GET", url, sw, body.Length + " tekens");
                ContactGelukt();
                return body;
            }
            catch (WebException ex) when (TimeoutNogEens(ex, magNogEens, "GET", url, sw))
            {
                nogEens = true;
                return null;
            }
            catch (WebException ex)
            {
                // Foutantwoord sets laatsteWasStoring and laatsteFout, so the check below must
                // come after this call.
                string antwoord = Foutantwoord(ex);
                LogDuur("GET", url, sw, antwoord == null ? "FOUT " + laatsteFout : "http " + JsonTekst(antwoord, "code"));
                // No response or a 5xx status counts as a failure without an answer. A 4xx with a
                // body is a real portal answer and still counts as contact.
                if (laatsteWasStoring)
                    FoutZonderAntwoord(ex);
                else
                    ContactGelukt();
                // The error body reaches the caller like a normal answer, so callers must look at
                // its "ok" or "code" field.
                return antwoord;
            }
            catch (Exception ex)
            {
                // Any other exception keeps its message as the error text and reports an outage.
                laatsteFout = ex.Message;
                LogDuur("GET", url, sw, "FOUT " + ex.Message);
                StoringMelden(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Works like GetPoging but sends the form fields and logs the HTTP status code along with
        /// the body length.
        /// </summary>
        private static string PostPoging(string url, Dictionary<string, string> velden, bool magNogEens, out bool nogEens)
        {
            nogEens = false;
            Stopwatch sw = Stopwatch.StartNew();
            laatsteWasStoring = false;
            if (Storing())
            {
                laatsteFout = Tekst("SR_PORTAAL_STORING_KORT", "storing");
                LogDuur("POST", url, sw, "overgeslagen: storing");
                return null;
            }
            try
            {
                int code;
                string body = ApiHttp.Doe(url, "POST", velden, Timeout(), "YOUR_PLUGIN_KEY", EvrizaCloudLicense.SeatGeheim(), out code);
                // Logged as status and length, e.g. "200 -> 512 tekens".
                LogDuur("POST", url, sw, code + " -> " + body.Length + " tekens");
                ContactGelukt();
                return body;
            }
            catch (WebException ex) when (TimeoutNogEens(ex, magNogEens, "POST", url, sw))
            {
                nogEens = true;
                return null;
            }
            catch (WebException ex)
            {
                string antwoord = Foutantwoord(ex);
                LogDuur("POST", url, sw, antwoord == null ? "FOUT " + laatsteFout : "http " + JsonTekst(antwoord, "code"));
                if (laatsteWasStoring)
                    FoutZonderAntwoord(ex);
                else
                    ContactGelukt();
                return antwoord;
            }
            catch (Exception ex)
            {
                laatsteFout = ex.Message;
                LogDuur("POST", url, sw, "FOUT " + ex.Message);
                StoringMelden(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Allows a retry only for a time-out on a call that may be repeated. The log shows whole
        /// seconds by integer division, e.g. Timeout() 15500 gives "time-out na 15 s".
        /// </summary>
        private static bool TimeoutNogEens(WebException ex, bool magNogEens, string methode, string url, Stopwatch sw)
        {
            if (!magNogEens || ex.Status != WebExceptionStatus.Timeout)
                return false;
            LogDuur(methode, url, sw, "time-out na " + (Timeout() / 1000) + " s, nog een keer");
            return true;
        }

        private static string GetEenmaal(string url)
        {
            bool nogEens;
            string antwoord = GetPoging(url, MagNogEens("GET", url), out nogEens);
            // At most two attempts are made. The second passes false, so a second time-out is
            // handled as a normal failure.
            return nogEens ? GetPoging(url, false, out nogEens) : antwoord;
        }

        private static string PostEenmaal(string url, Dictionary<string, string> velden)
        {
            bool nogEens;
            string antwoord = PostPoging(url, velden, MagNogEens("POST", url), out nogEens);
            // Same two-attempt rule as GetEenmaal; MagNogEens stops a second send of a POST that
            // is not a read action.
            return nogEens ? PostPoging(url, velden, false, out nogEens) : antwoord;
        }

        /// <summary>
        /// Returns the response body of a failed request, or null with laatsteFout set. It also
        /// marks an outage when there was no response or a 5xx status.
        /// </summary>
        private static string Foutantwoord(WebException ex)
        {
            try
            {
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                // With no HTTP response (connection failure, time-out) the status name becomes the
                // error text, e.g. "Timeout 30 s" when Timeout() is 30000.
                if (resp == null)
                {
                    laatsteFout = ex.Status.ToString();
                    if (ex.Status == WebExceptionStatus.Timeout)
                        laatsteFout += " " + (Timeout() / 1000) + " s";
                    laatsteWasStoring = true;
                    return null;
                }
                if ((int)resp.StatusCode >= 500)
                    // 401 en 422 zijn een echt antwoord van het portaal (bewijs niet goed, input fout), daar geen storing van maken.
                    laatsteWasStoring = true;
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = sr.ReadToEnd();
                    // An empty body yields null and an error text such as "HTTP 404", so the
                    // caller treats it like no answer.
                    if (body.Length > 0) return body;
                    laatsteFout = "HTTP " + (int)resp.StatusCode;
                    return null;
                }
            }
            catch (Exception ex2)
            {
                // A failure while reading the response also yields null, with that failure's
                // message as the error text.
                laatsteFout = ex2.Message;
                return null;
            }
        }

        internal static string FoutTekst(string json)
        {
            // A null answer becomes "", which gives code "" and so the generic message.
            return Fout(json ?? "");
        }

        /// <summary>
        /// Maps the answer's code to a text for the user. As side effects it stores LaatsteFoutcode
        /// and WachtOpGoedkeuring for every call, and WachtAdressen only for apparaat_wacht.
        /// </summary>
        private static string Fout(string json)
        {
            string code = JsonTekst(json, "code");
            LaatsteFoutcode = code;
            WachtOpGoedkeuring = code == "apparaat_wacht";
            if (WachtOpGoedkeuring)
            {
                int adressen;
                // If "adressen" is missing or not an integer, WachtAdressen becomes -1.
                WachtAdressen = int.TryParse(EvrizaCloudLicense.JsonWaarde(json, "adressen"), out adressen) ? adressen : -1;
            }
            string sleutel = null;
            string terugval = null;
            switch (code)
            {
                case "wwp_uit":
                    sleutel = "SR_PORTAAL_UIT";
                    terugval = "Het wachtwoordportaal staat niet aan voor deze licentie.";
                    break;
                case "wwp_vwo":
                    // Clears the stored agreement flag so the local state matches the portal's
                    // refusal; a failing registry write is ignored.
                    try { WriteReg("WwpVwoAkkoord", "0"); } catch (Exception) { }
                    sleutel = "SR_PORTAAL_VWO_EERST";
                    terugval = "Accepteer eerst de verwerkersovereenkomst.";
                    break;
                case "wwp_vwo_versie":
                    sleutel = "SR_PORTAAL_VWO_GEWIJZIGD";
                    terugval = "De verwerkersovereenkomst is intussen gewijzigd. Zet het vinkje opnieuw om de nieuwe tekst te lezen en te accepteren.";
                    break;
                case "wwp_vwo_opslag":
                    sleutel = "SR_PORTAAL_VWO_OPSLAG";
                    terugval = "Het akkoord kon niet worden opgeslagen. Probeer het later opnieuw.";
                    break;
                case "wwp_sleutel":
                    sleutel = "SR_PORTAAL_GEENSLEUTEL";
                    terugval = "Deze pc heeft nog geen sleutel aangemeld bij het portaal.";
                    break;
                case "apparaat_wacht":
                    sleutel = "SR_PORTAAL_APPARAAT_WACHT";
                    terugval = "Deze pc wacht op goedkeuring. De beheerder van de licentie heeft een mail gekregen en keurt de pc goed in het klantportaal; daarna werkt het portaal hier vanzelf.";
                    break;
                case "wwp_org_reset_beheerder":
                    // Codes that carry a detail return at once with that JSON field filled into
                    // {0}. A missing field leaves the placeholder empty.
                    return string.Format(Tekst("SR_PORTAAL_ORG_RESET_BEHEERDER", "Alleen een organisatiebeheerder kan een noodreset aanvragen ({0}). Vraag het hem of haar; misschien weet die het organisatiewachtwoord nog."), JsonTekst(json, "beheerders"));
                case "wwp_org_reset_sleutel_er":
                    return string.Format(Tekst("SR_PORTAAL_ORG_RESET_SLEUTEL_ER", "Een noodreset is niet nodig: bij {0} staat de organisatiesleutel nog. Vraag het organisatiewachtwoord daar, of laat daar via Organisatie een nieuw maken. Dan gaat er niets verloren."), JsonTekst(json, "bij"));
                case "seat_bewijs":
                    sleutel = "SR_PORTAAL_SEAT_BEWIJS";
                    terugval = "Het portaal van uw licentie herkent deze pc niet, ook niet na een nieuwe licentiecontrole. Vraag de beheerder van de licentie deze pc goed te keuren in het klantportaal.";
                    break;
                case "confirm_geen_recht":
                    sleutel = "SR_PORTAAL_CONFIRM_GEEN_RECHT";
                    terugval = "U kunt dit verzoek niet intrekken: een collega heeft het verstuurd.";
                    break;
                case "confirm_niet_open":
                    sleutel = "SR_PORTAAL_CONFIRM_NIET_OPEN";
                    terugval = "Dit verzoek kan niet meer worden ingetrokken: de ontvanger heeft al gereageerd, of er is een nieuwere versie verstuurd.";
                    break;
                case "confirm_onbekend":
                    sleutel = "SR_PORTAAL_CONFIRM_ONBEKEND";
                    terugval = "Dit verzoek is niet (meer) bekend op de server.";
                    break;
                case "confirm_uit":
                    sleutel = "SR_PORTAAL_CONFIRM_UIT";
                    terugval = "SendReady Confirm zit niet in deze licentie.";
                    break;
                case "confirm_geen_tekenblad":
                    sleutel = "SR_CONFIRM_GEEN_TEKENBLAD";
                    terugval = "Er is (nog) geen tekenblad voor deze verzending.";
                    break;
                case "confirm_niet_vastgelegd":
                    sleutel = "SR_CONFIRM_NIET_VASTGELEGD";
                    terugval = "Het tekenblad kon niet worden vastgelegd. Probeer het later opnieuw.";
                    break;
                case "confirm_akkoord":
                    sleutel = "SR_CONFIRM_AKKOORD_NODIG";
                    terugval = "Accepteer eerst in SendReady wat Confirm doet en niet doet (Bevestigingen, knop 'Wat Confirm doet en niet doet...').";
                    break;
                case "confirm_akkoord_versie":
                    sleutel = "SR_CONFIRM_AKKOORD_GEWIJZIGD";
                    terugval = "De tekst over wat Confirm doet en niet doet is intussen gewijzigd. Lees de nieuwe tekst en geef opnieuw uw akkoord.";
                    break;
                case "confirm_akkoord_anders":
                    sleutel = "SR_CONFIRM_AKKOORD_ANDERS";
                    terugval = "De getoonde tekst klopt niet met die van de server. Sluit het venster en probeer het opnieuw; blijft dit, neem dan contact op met Evriza.";
                    break;
                case "wwp_onbekend":
                    sleutel = "SR_PORTAAL_ADRES_ONBEKEND";
                    terugval = "Dit adres staat niet (meer) in het adresboek van de licentie, of het staat in de prullenbak.";
                    break;
                case "wwp_opslag":
                    sleutel = "SR_PORTAAL_OPSLAG";
                    terugval = "De server kon dit niet opslaan. Probeer het later opnieuw.";
                    break;
                case "wwp_org_anders":
                    sleutel = "SR_PORTAAL_ORG_ANDERS";
                    terugval = "De organisatiesleutel kan niet worden vervangen, alleen het organisatiewachtwoord. Is alles kwijt, vraag dan een noodreset aan.";
                    break;
                case "wwp_org_bewijs":
                    sleutel = "SR_PORTAAL_ORG_BEWIJS";
                    terugval = "Alleen een pc die de organisatiesleutel al heeft, kan het organisatiewachtwoord vernieuwen. Doe dit op een pc waar SendReady de sleutel al heeft.";
                    break;
                case "wwp_org_geen":
                    sleutel = "SR_PORTAAL_ORG_GEEN";
                    terugval = "Deze licentie heeft nog geen organisatiesleutel.";
                    break;
                case "wwp_org_wacht":
                    sleutel = "SR_PORTAAL_ORG_WACHT";
                    terugval = "Er is al een noodreset aangevraagd. Evriza neemt contact op met de licentiehouder.";
                    break;
                case "wwp_plafond":
                    sleutel = "SR_PORTAAL_PLAFOND";
                    terugval = "Met deze import komt het adresboek boven het maximale aantal adressen per licentie. Is dit het goede bestand? Neem anders contact op met Evriza.";
                    break;
                case "wwp_ronde_wacht":
                    sleutel = "SR_PORTAAL_RONDE_WACHT";
                    terugval = "Er is vandaag al een mailronde gedaan voor deze licentie. Probeer het morgen opnieuw.";
                    break;
                case "plek_vol":
                    sleutel = "SR_PORTAAL_PLEK_VOL";
                    terugval = "Deze pc past niet meer bij de licentie: alle plekken zijn in gebruik. Twee apparaten per gebruiker zijn inbegrepen. Haal in het klantportaal een oud apparaat weg, of vraag de beheerder van de licentie om een extra plek.";
                    break;
                case "wwp_geen_beheer":
                    sleutel = "SR_AB_GEENBEHEER";
                    terugval = "U bent geen adresbeheerder van deze licentie. De licentiehouder wijst adresbeheerders aan in het klantportaal.";
                    break;
                case "wwp_laag":
                    return string.Format(Tekst("SR_PORTAAL_LAAG", "Dit adres staat al in het adresboek van afdeling {0}. Vraag de beheerder van die afdeling het te delen of te verplaatsen."), JsonTekst(json, "afdeling"));
                case "wwp_org_reset_door":
                    return string.Format(Tekst("SR_PORTAAL_ORG_RESET_DOOR", "Na de noodreset maakt alleen {0} de nieuwe organisatiesleutel (op zijn eigen pc)."), JsonTekst(json, "door"));
            }
            // A known code gives its text via Tekst, with the built-in sentence as fallback.
            if (sleutel != null)
                return Tekst(sleutel, terugval);
            // For an unknown code the portal's own "message" is shown if present, otherwise a
            // generic sentence.
            string melding = JsonTekst(json, "message");
            return melding.Length > 0 ? melding : Tekst("SR_PORTAAL_ONVERWACHT", "Het portaal gaf een onverwacht antwoord.");
        }

        /// <summary>
        /// An empty code returns "" without touching the state that Fout sets. Any other code is
        /// wrapped in minimal JSON so Fout can map it.
        /// </summary>
        private static string FoutCode(string code)
        {
            if (code.Length == 0) return "";
            return Fout("{\"code\":\"" + code + "\"}");
        }

        /// <summary>
        /// Returns the fallback when FB.trkw gives null, blank text, "*", or the key itself, or
        /// when it throws. A literal backslash-n in the text becomes a newline.
        /// </summary>
        internal static string Tekst(string sleutel, string terugval)
        {
            try
            {
                string tekst = FB.trkw(sleutel);
                if (tekst == null || tekst.Trim() == "" || tekst == "*" || tekst == sleutel)
                    return terugval;
                return tekst.Replace("\\n", "\n");
            }
            catch (Exception)
            {
                return terugval;
            }
        }

        private static string Onbereikbaar()
        {
            // With no recorded error the bracket shows "?". The last-contact sentence is added
            // only when LaatsteContactTekst is not empty.
            string fout = laatsteFout.Length > 0 ? laatsteFout : "?";
            string contact = LaatsteContactTekst();
            return string.Format(Tekst("SR_PORTAAL_ONBEREIKBAAR", "Het portaal is niet bereikbaar ({0})."), fout)
                + (contact.Length > 0 ? " " + string.Format(Tekst("SR_PORTAAL_LAATSTE_CONTACT", "Laatste contact: {0}."), contact) : "");
        }

        /// <summary>
        /// Stores the portal state from a status answer. WwpAan and the four VWO values are written
        /// every time, so a missing field turns into "0" or "". url, lic, plugin and the
        /// per-language URLs are written only when present, so the old value stays otherwise.
        /// </summary>
        private static void BewaarStandUitAntwoord(string json)
        {
            WriteReg("WwpAan", EvrizaCloudLicense.JsonWaarde(json, "aan") == "true" ? "1" : "0");
            string url = JsonTekst(json, "url");
            if (url.Length > 0) WriteReg("WwpUrl", url);
            string lic = EvrizaCloudLicense.JsonWaarde(json, "lic");
            // A lic value of "0" is treated as absent.
            if (lic.Length > 0 && lic != "0") WriteReg("WwpLicId", lic);
            string plugin = JsonTekst(json, "plugin");
            // The plugin version is logged only when it differs from the stored one.
            if (plugin.Length > 0 && plugin != ReadReg("WwpPluginVersie"))
            {
                WriteReg("WwpPluginVersie", plugin);
                Log("plugin op de server: " + plugin + (PluginVersieMelding().Length > 0 ? " (OUDER dan verwacht 4.15.42)" : ""));
            }
            foreach (string taal in TALEN)
            {
                string taalUrl = JsonTekst(json, "url_" + taal);
                if (taalUrl.Length > 0) WriteReg("WwpUrl_" + taal, taalUrl);
            }
            WriteReg("WwpVwoVersie", JsonTekst(json, "vwo_versie"));
            WriteReg("WwpVwoAkkoord", EvrizaCloudLicense.JsonWaarde(json, "vwo_akkoord") == "true" ? "1" : "0");
            WriteReg("WwpVwoAkkoordOp", JsonTekst(json, "vwo_akkoord_op"));
            WriteReg("WwpVwoDoor", JsonTekst(json, "vwo_door"));
        }

        /// <summary>
        /// Returns the value of the first occurrence of "veld": anywhere in the text, including
        /// inside nested objects. Non-string values go to JsonWaarde. An unterminated string
        /// returns what was read so far.
        /// </summary>
        internal static string JsonTekst(string json, string veld)
        {
            if (json == null) return "";
            string sleutel = "\"" + veld + "\":";
            int start = json.IndexOf(sleutel, StringComparison.Ordinal);
            if (start < 0) return "";
            int i = start + sleutel.Length;
            while (i < json.Length && json[i] == ' ') i++;
            if (i >= json.Length || json[i] != '"')
                return EvrizaCloudLicense.JsonWaarde(json, veld);
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < json.Length)
            {
                char ch = json[i];
                if (ch == '"') break;
                // \n, \r and \t become control characters. Any other escaped character is copied
                // as is, so \" gives a quote and \\ a backslash.
                if (ch == '\\' && i + 1 < json.Length)
                {
                    i++;
                    char esc = json[i];
                    switch (esc)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            if (i + 4 < json.Length)
                            {
                                int hex;
                                if (int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex))
                                {
                                    sb.Append((char)hex);
                                    i += 4;
                                }
                            }
                            break;
                        default: sb.Append(esc); break;
                    }
                }
                else
                {
                    sb.Append(ch);
                }
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns each top-level object of the array "veld" as raw JSON text, e.g.
        /// "items":[{"a":1},{"b":[2]}] gives {"a":1} and {"b":[2]}. The key must be followed
        /// directly by '[' with no space, and non-object elements are skipped.
        /// </summary>
        private static List<string> JsonObjecten(string json, string veld)
        {
            List<string> lijst = new List<string>();
            string sleutel = "\"" + veld + "\":[";
            int start = json.IndexOf(sleutel, StringComparison.Ordinal);
            if (start < 0) return lijst;
            int i = start + sleutel.Length;
            int diepte = 0;
            int objectStart = -1;
            bool inTekst = false;
            while (i < json.Length)
            {
                char ch = json[i];
                if (inTekst)
                {
                    // A backslash inside a string skips the next character, so an escaped quote
                    // does not end the string and braces inside strings are not counted.
                    if (ch == '\\') i++;
                    else if (ch == '"') inTekst = false;
                }
                else if (ch == '"')
                {
                    inTekst = true;
                }
                else if (ch == '{' || ch == '[')
                {
                    if (diepte == 0 && ch == '{') objectStart = i;
                    diepte++;
                }
                else if (ch == '}' || ch == ']')
                {
                    // A closing bracket at depth 0 is the array's own ']', so the scan ends there.
                    if (diepte == 0) break;
                    diepte--;
                    if (diepte == 0 && ch == '}' && objectStart >= 0)
                    {
                        lijst.Add(json.Substring(objectStart, i - objectStart + 1));
                        objectStart = -1;
                    }
                }
                i++;
            }
            return lijst;
        }

        /// <summary>
        /// Empties the array "veld" but keeps the key. For veld "a", {"a":[1,2],"b":3} becomes
        /// {"a":[],"b":3}. The text comes back unchanged when the key is missing or the array never
        /// closes, and null gives "".
        /// </summary>
        internal static string ZonderLijst(string json, string veld)
        {
            if (json == null) return "";
            string sleutel = "\"" + veld + "\":[";
            int start = json.IndexOf(sleutel, StringComparison.Ordinal);
            if (start < 0) return json;
            int begin = start + sleutel.Length;
            int diepte = 0;
            bool inTekst = false;
            for (int i = begin; i < json.Length; i++)
            {
                char ch = json[i];
                if (inTekst)
                {
                    if (ch == '\\') i++;
                    else if (ch == '"') inTekst = false;
                }
                else if (ch == '"')
                {
                    inTekst = true;
                }
                else if (ch == '{' || ch == '[')
                {
                    diepte++;
                }
                else if (ch == '}' || ch == ']')
                {
                    // Keeps everything up to the '[' and everything from the matching ']' on.
                    if (diepte == 0) return json.Substring(0, begin) + json.Substring(i);
                    diepte--;
                }
            }
            return json;
        }

        private static string SectionPath()
        {
            // All WriteReg and ReadReg values live in this subkey of HKEY_CURRENT_USER.
            return FB.IniFile(null) + "\\LicProcCloud";
        }

        /// <summary>
        /// Creates the key when it is missing and stores null as "". Any error is ignored, so a
        /// failed write is silent.
        /// </summary>
        private static void WriteReg(string name, string value)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SectionPath()))
                {
                    if (key != null) key.SetValue(name, value ?? "");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A missing key, a missing or non-string value, or an error all give "".
        /// </summary>
        private static string ReadReg(string name)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SectionPath()))
                {
                    string waarde = key != null ? key.GetValue(name) as string : null;
                    return waarde ?? "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static bool ConfirmAan()
        {
            // Confirm counts as on only when the license feature, portal availability and the
            // processing agreement all hold.
            return FB.license_feature11 && Beschikbaar() && VwoAkkoord();
        }

        public static string ConfirmAkkoordVersie()
        {
            return ReadReg("ConfirmAkkoordVersie");
        }

        public static string ConfirmAkkoordTekst()
        {
            return ReadReg("ConfirmAkkoordTekst");
        }

        public static bool ConfirmAkkoord()
        {
            return ReadReg("ConfirmAkkoord") == "1";
        }

        /// <summary>
        /// The stored moment is UTC in "yyyy-MM-dd HH:mm:ss" form and is shown in local time in the
        /// current culture's short format. A value that does not parse is returned as stored.
        /// </summary>
        public static string ConfirmAkkoordOp()
        {
            string op = ReadReg("ConfirmAkkoordOp");
            DateTime moment;
            if (DateTime.TryParseExact(op, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out moment))
                return moment.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            return op;
        }

        public static bool ConfirmAkkoordNodig()
        {
            // Asks for agreement only when Confirm is on, no agreement is stored, and the text to
            // agree to has arrived.
            return ConfirmAan() && !ConfirmAkkoord() && ConfirmAkkoordTekst().Length > 0;
        }

        /// <summary>
        /// Does nothing when the answer has no version. The text is replaced only when present;
        /// hash, flag and moment are always overwritten, with "" or "0" when absent.
        /// </summary>
        internal static void BewaarConfirmAkkoord(string json)
        {
            string versie = JsonTekst(json, "confirm_akkoord_versie");
            if (versie.Length == 0) return;
            WriteReg("ConfirmAkkoordVersie", versie);
            string tekst = JsonTekst(json, "confirm_akkoord_tekst");
            if (tekst.Length > 0) WriteReg("ConfirmAkkoordTekst", tekst);
            WriteReg("ConfirmAkkoordHash", JsonTekst(json, "confirm_akkoord_hash"));
            WriteReg("ConfirmAkkoord", EvrizaCloudLicense.JsonWaarde(json, "confirm_akkoord") == "true" ? "1" : "0");
            WriteReg("ConfirmAkkoordOp", JsonTekst(json, "confirm_akkoord_op"));
        }

        public static string TekstHash(string tekst)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Gives 64 lowercase hex characters of SHA-256 over the UTF-8 bytes; null hashes
                // like "".
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(tekst ?? ""))).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Sends the user's agreement to the stored text and version. The text is identified by its
        /// hash, so the server can tell which wording was shown.
        /// </summary>
        public static bool ConfirmAkkoordGeven(out string melding)
        {
            melding = "";
            try
            {
                string tekst = ConfirmAkkoordTekst();
                string versie = ConfirmAkkoordVersie();
                if (tekst.Length == 0 || versie.Length == 0)
                {
                    melding = Tekst("SR_CONFIRM_AKKOORD_GEEN_TEKST", "De tekst over Confirm is nog niet van de server gekomen. Probeer het over een paar minuten opnieuw.");
                    return false;
                }
                string hash = TekstHash(tekst);
                string serverHash = ReadReg("ConfirmAkkoordHash");
                // A hash that differs from the server's is only logged; the request still goes out
                // and the server decides.
                if (serverHash.Length > 0 && serverHash != hash)
                    Log("confirm: akkoord: getoonde tekst wijkt af van de server (" + hash.Substring(0, 12) + " / " + serverHash.Substring(0, Math.Min(12, serverHash.Length)) + ")");
                string antwoord = Post(CONFIRM_API + "/akkoord", new Dictionary<string, string>
                {
                    { "key", Sleutel() },
                    { "username", Gebruiker() },
                    { "versie", versie },
                    { "hash", hash },
                    { "lang", Taal() }
                });
                // Null means no answer at all, so the message explains that the portal is
                // unreachable.
                if (antwoord == null)
                {
                    melding = Onbereikbaar();
                    return false;
                }
                if (EvrizaCloudLicense.JsonWaarde(antwoord, "ok") != "true")
                {
                    melding = Fout(antwoord);
                    // For these two codes the refusal carries the current text and version.
                    // Storing them means the next attempt shows and hashes the new text.
                    if (LaatsteFoutcode == "confirm_akkoord_versie" || LaatsteFoutcode == "confirm_akkoord_anders")
                        BewaarConfirmAkkoord(antwoord);
                    Log("confirm: akkoord geweigerd (" + LaatsteFoutcode + ")");
                    return false;
                }
                BewaarConfirmAkkoord(antwoord);
                // The flag is set to "1" even when the answer's confirm_akkoord field was not
                // "true".
                WriteReg("ConfirmAkkoord", "1");
                Log("confirm: akkoord op wat Confirm is, versie " + versie + " (" + hash.Substring(0, 12) + ")");
                return true;
            }
            catch (Exception ex)
            {
                melding = ex.Message;
                Log("confirm: akkoord: " + ex.Message);
                return false;
            }
        }

        public static bool IsOefening(Bevestiging b)
        {
            if (b == null) return false;
            // An empty token never counts, even if ProefritToken() is empty too.
            if (b.Token.Length > 0 && b.Token == ProefritToken()) return true;
            return IsOefeningBestand(b.Bestand, b.Pad);
        }

        public static bool IsOefeningBestand(string bestand, string pad)
        {
            string naam = Path.GetFileName(bestand ?? "");
            if (naam.StartsWith("SendReady-demo", StringComparison.OrdinalIgnoreCase)) return true;
            // Matches "Voorbeeldbrief " followed by four digits, dash, two digits, dash, two
            // digits, a space, four digits and ".pdf", ignoring case.
            if (Regex.IsMatch(naam, "^Voorbeeldbrief \\d{4}-\\d{2}-\\d{2} \\d{4}\\.pdf$", RegexOptions.IgnoreCase)) return true;
            return (pad ?? "").IndexOf("Evriza Confirm proefrit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool ConfirmStandaard()
        {
            // Unset counts as on: only a stored "0" turns the default off.
            return ReadReg("ConfirmStandaard") != "0";
        }

        public static bool ConfirmStandaardGekozen()
        {
            // Tells whether the user has made a choice at all, whatever its value.
            return ReadReg("ConfirmStandaard").Length > 0;
        }

        public static void ZetConfirmStandaard(bool aan)
        {
            WriteReg("ConfirmStandaard", aan ? "1" : "0");
            Log("confirm: standaard " + (aan ? "aan" : "uit"));
        }

        public static string ConfirmSet(string set)
        {
            return string.IsNullOrEmpty(set) ? "" : FB.linivar("Overlay_DB\\Set_Opt\\" + set, "Confirm", "");
        }

        public static void ZetConfirmSet(string set, string waarde)
        {
            if (!string.IsNullOrEmpty(set))
                FB.winivar("Overlay_DB\\Set_Opt\\" + set, "Confirm", waarde ?? "");
        }

        /// <summary>
        /// Reads the tag's first word in lowercase, stripped of punctuation including the
        /// full-width 。 and ，. E.g. " Yes! please" becomes "yes". A word found in neither TagJa nor
        /// TagNee gives null.
        /// </summary>
        public static bool? TagWaarde(string tag)
        {
            string woord = (tag ?? "").Trim().ToLowerInvariant();
            int spatie = woord.IndexOfAny(new[] { ' ', '\t' });
            // After Trim a space cannot stand first, so any space found here ends the first word.
            if (spatie > 0) woord = woord.Substring(0, spatie);
            woord = woord.Trim('.', ',', ';', ':', '!', '"', '\'', '(', ')', '。', '，');
            if (Array.IndexOf(TagJa, woord) >= 0) return true;
            if (Array.IndexOf(TagNee, woord) >= 0) return false;
            return null;
        }

        /// <summary>
        /// When Confirm is on, the order of precedence is: a recognised tag, then a set value of
        /// "1" or "0", then the general default.
        /// </summary>
        public static bool ConfirmGewenst(string set, string tag)
        {
            if (!ConfirmAan())
            {
                Log("confirm: niet aan: feature11=" + FB.license_feature11 + " actief=" + EvrizaCloudLicense.IsActive() + " features=" + ReadReg("Features") + " portaal=" + Aan() + " vwo=" + VwoAkkoord());
                return false;
            }
            bool? tagWaarde = TagWaarde(tag);
            if (tagWaarde.HasValue) return tagWaarde.Value;
            string setWaarde = ConfirmSet(set);
            if (setWaarde == "1") return true;
            if (setWaarde == "0") return false;
            return ConfirmStandaard();
        }

        public static bool ConfirmCodeStandaard()
        {
            return ReadReg("ConfirmCodeStandaard") == "1";
        }

        public static void ZetConfirmCodeStandaard(bool aan)
        {
            // Off is stored as "" rather than "0", so ConfirmCodeStandaard reads false.
            WriteReg("ConfirmCodeStandaard", aan ? "1" : "");
            Log("confirm: code " + (aan ? "altijd" : "automatisch (alleen bij meer ontvangers)"));
        }

        public static string ConfirmCodeSet(string set)
        {
            return string.IsNullOrEmpty(set) ? "" : FB.linivar("Overlay_DB\\Set_Opt\\" + set, "ConfirmCode", "");
        }

        public static void ZetConfirmCodeSet(string set, string waarde)
        {
            if (!string.IsNullOrEmpty(set))
                FB.winivar("Overlay_DB\\Set_Opt\\" + set, "ConfirmCode", waarde ?? "");
        }

        public static bool ConfirmCodeGewenst(string set, string tag)
        {
            // With int.MaxValue recipients the recipient rule always says yes.
            return ConfirmCodeGewenst(set, tag, int.MaxValue);
        }

        public static bool ConfirmCodeGewenst(string set, string tag, int ontvangers)
        {
            return ConfirmCodeBeslis(tag, ConfirmCodeSet(set), ReadReg("ConfirmCodeStandaard"), ontvangers);
        }

        /// <summary>
        /// A recognised tag wins; otherwise a set value or default of "1" gives true. A set value
        /// of "0" does not force false: the answer then depends on the count. E.g. set "0", default
        /// "", 3 recipients gives true, and 1 recipient gives false.
        /// </summary>
        public static bool ConfirmCodeBeslis(string tag, string setWaarde, string standaard, int ontvangers)
        {
            bool? tagWaarde = TagWaarde(tag);
            if (tagWaarde.HasValue) return tagWaarde.Value;
            if (setWaarde == "1" || standaard == "1") return true;
            return ontvangers > 1;
        }

        public static bool ConfirmTekenStandaard()
        {
            return ReadReg("ConfirmTekenStandaard") == "1";
        }

        public static void ZetConfirmTekenStandaard(bool aan)
        {
            WriteReg("ConfirmTekenStandaard", aan ? "1" : "");
            Log("confirm: ondertekenen standaard " + (aan ? "aan" : "uit"));
        }

        public static string ConfirmTekenSet(string set)
        {
            if (string.IsNullOrEmpty(set)) return "";
            try
            {
                // Reads the set's value straight from the registry; Convert.ToString also accepts
                // non-string values.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Overlay_DB\\Set_Opt\\" + set))
                {
                    return key == null ? "" : Convert.ToString(key.GetValue("ConfirmTeken", ""));
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static bool ConfirmTekenenGewenst(string set)
        {
            return ConfirmTekenBeslis(ConfirmTekenSet(set), ReadReg("ConfirmTekenStandaard"));
        }

        /// <summary>
        /// A set value of "1" or "0" overrides the default. Any other set value follows the
        /// default, which is on only when it is "1".
        /// </summary>
        public static bool ConfirmTekenBeslis(string setWaarde, string standaard)
        {
            if (setWaarde == "1") return true;
            if (setWaarde == "0") return false;
            return standaard == "1";
        }

        /// <summary>
        /// Lists the value names under Set_Def, skipping the unnamed default value, sorted without
        /// regard to case. On an error the list holds whatever was read before it.
        /// </summary>
        public static List<string> ConfirmSets()
        {
            List<string> sets = new List<string>();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(FB.IniFile(null) + "\\Overlay_DB\\Set_Def"))
                {
                    if (key != null)
                    {
                        foreach (string naam in key.GetValueNames())
                            if (naam.Length > 0) sets.Add(naam);
                    }
                }
            }
            catch (Exception) { }
            sets.Sort(StringComparer.OrdinalIgnoreCase);
            return sets;
        }
    }
}
