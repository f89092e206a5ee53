// Stand-in for the password portal server: the Wachtwoordportaal plugin of the licence site (REST routes under
// wp-json/wachtwoordportaal/v1) and its Confirm script (confirm/confirm.php), which ObneVio's Wachtwoordportaal
// client calls. That server can't be had. This stand-in listens on 127.0.0.1 at the port of its first argument,
// answers the requests the client sends (routes, fields and JSON worked out from the client's code) and keeps
// what it is sent in the folder of its second argument, one JSON file per licence key: the addresses with the
// password blobs as the client encrypted them, their layer, department, name and company, the organisation key
// as the client sealed it, the Confirm registrations, reminders, withdrawals and reactions. It also serves the
// recipient's Confirm page (confirm/?c=<token>), where a reaction is given. It checks no licence (it can't) and
// sends no mail. The client is pointed at it with the ini setting LicProcCloud\WwpPortaal = http://127.0.0.1:<port>/.
// Usage: Portaal.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Portaal
{
    public class Ontvanger
    {
        public string Email = "", Naam = "", Bedrijf = "", Laag = "persoon", Blob = "", GezetOp = "", Door = "", VerwijderdOp = "";
        public int AfdelingId, Versie;
        public bool Uitgenodigd;
    }

    public class Org
    {
        public string N = "", E = "", Verzegeld = "", Bewijs = "", Door = "", Sinds = "";
    }

    public class Verzending
    {
        public string Token = "", Email = "", Bestand = "", Hash = "", Code = "", Status = "open", Verzonden = "", Gereageerd = "",
            Opmerking = "", Ingetrokken = "", IngetrokkenDoor = "", Gebruiker = "", Herinnerd = "";
        public int Versie;
    }

    public class Licentie
    {
        public int Stand;
        public Dictionary<string, string> Sleutels = new Dictionary<string, string>();
        public List<Ontvanger> Ontvangers = new List<Ontvanger>();
        public Org Org;
        public List<Verzending> Verzendingen = new List<Verzending>();
    }

    class Weigering : Exception
    {
        public Weigering(string code) : base(code) { }
    }

    static class Program
    {
        const string API = "/wp-json/wachtwoordportaal/v1/", CONFIRM = "/confirm/confirm.php/";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static string map, basis;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Portaal.exe <port> <folder>");
                return 2;
            }
            map = args[1];
            Directory.CreateDirectory(map);
            basis = "http://127.0.0.1:" + int.Parse(args[0], CultureInfo.InvariantCulture) + "/";
            HttpListener luisteraar = new HttpListener();
            luisteraar.Prefixes.Add(basis);
            luisteraar.Start();
            Console.WriteLine("portal stand-in on " + basis + ", data in " + map);
            while (true)
            {
                HttpListenerContext c = luisteraar.GetContext();
                try { Behandel(c); }
                catch (Weigering w) { Schrijf(c, 400, Json.Serialize(Ok("ok", false, "code", w.Message, "message", w.Message)), "application/json"); }
                catch (Exception ex) { Schrijf(c, 500, Json.Serialize(Ok("code", "fout", "message", ex.Message)), "application/json"); }
            }
        }

        static void Behandel(HttpListenerContext c)
        {
            Dictionary<string, string> v = Velden(c.Request.Url.Query.TrimStart('?'));
            if (c.Request.HttpMethod == "POST")
                using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    foreach (KeyValuePair<string, string> kv in Velden(r.ReadToEnd())) v[kv.Key] = kv.Value;
            string pad = c.Request.Url.AbsolutePath;
            if (pad == "/confirm/")
            {
                Reactie(c, v);
                return;
            }
            string route = c.Request.HttpMethod + " " + (pad.StartsWith(API) ? pad.Substring(API.Length) : pad.StartsWith(CONFIRM) ? "confirm/" + pad.Substring(CONFIRM.Length) : pad);
            if (W(v, "key").Length == 0) throw new Weigering("wwp_uit");
            Licentie lic = Laad(W(v, "key"));
            Dictionary<string, object> antwoord = Route(route, lic, v);
            if (antwoord == null)
            {
                Schrijf(c, 404, Json.Serialize(Ok("code", "rest_no_route", "message", "No route was found matching the URL and request method.")), "application/json");
                return;
            }
            if (c.Request.HttpMethod == "POST" && route != "POST ophalen")
            {
                lic.Stand++;
                File.WriteAllText(Bestand(W(v, "key")), Json.Serialize(lic), Encoding.UTF8);
            }
            Schrijf(c, 200, Json.Serialize(antwoord), "application/json");
        }

        static Dictionary<string, object> Route(string route, Licentie lic, Dictionary<string, string> v)
        {
            string gebruiker = W(v, "username"), email = W(v, "email").Trim().ToLowerInvariant();
            Ontvanger o = lic.Ontvangers.Find(x => x.Email == email);
            switch (route)
            {
                case "POST sleutel":
                    bool nieuw = !lic.Sleutels.ContainsKey(gebruiker);
                    lic.Sleutels[gebruiker] = W(v, "n") + "|" + W(v, "e");
                    return Kop(lic, "sleutel_nieuw", nieuw, "hersteld", 0);
                case "GET org":
                    return lic.Org == null ? Ok("ok", true, "aanwezig", false, "reset_door", "", "reset_ontvangers", 0)
                        : Ok("ok", true, "aanwezig", true, "verzegeld", lic.Org.Verzegeld, "door", lic.Org.Door, "n", lic.Org.N,
                             "sinds", lic.Org.Sinds, "reset_door", "", "reset_ontvangers", 0);
                case "POST org":
                    // the key stays; a new password (a new seal) only from a pc that has the key
                    if (lic.Org != null && lic.Org.N != W(v, "n")) throw new Weigering("wwp_org_anders");
                    if (lic.Org != null && lic.Org.Bewijs != W(v, "bewijs")) throw new Weigering("wwp_org_bewijs");
                    string sinds = lic.Org != null ? lic.Org.Sinds : W(v, "sinds").Length > 0 ? W(v, "sinds") : Nu();
                    lic.Org = new Org { N = W(v, "n"), E = W(v, "e"), Verzegeld = W(v, "verzegeld"), Bewijs = W(v, "bewijs"), Door = gebruiker, Sinds = sinds };
                    return Ok("ok", true);
                case "POST uitnodiging":
                    return Uitnodiging(lic, v, email, o, gebruiker);
                case "POST adres":
                    return Adres(lic, v, o);
                case "POST verwijderen":
                    if (email.Length > 0)
                    {
                        if (o == null || o.VerwijderdOp.Length > 0) throw new Weigering("wwp_onbekend");
                        o.VerwijderdOp = Nu();
                        return Ok("ok", true, "laag", o.Laag, "weg", true);
                    }
                    int weg = 0, fout = 0;
                    foreach (Ontvanger x in Lijst(lic, W(v, "emails")))
                        if (x == null || x.VerwijderdOp.Length > 0) fout++; else { x.VerwijderdOp = Nu(); weg++; }
                    return Ok("ok", true, "aantal", weg, "fouten", fout, "code", fout > 0 ? "wwp_onbekend" : "");
                case "GET ophalen":
                    bool beheer = W(v, "beheer") == "1", prullenbak = W(v, "prullenbak") == "1";
                    List<object> rijen = new List<object>();
                    foreach (Ontvanger x in lic.Ontvangers)
                        if ((x.VerwijderdOp.Length > 0) == prullenbak) rijen.Add(Rij(x, !beheer));
                    return beheer
                        ? Ok("ok", true, "mag_beheer", 1, "mag_licentie", 1, "afdelingen", "", "ik_naam", gebruiker, "ik_org", 1, "iedereen", 0,
                             "org_beheerders", gebruiker, "namen", "", "klantportaal", basis + "klantportaal/", "collegas", string.Join(";", lic.Sleutels.Keys),
                             "beheerders", gebruiker, "ontvangers", rijen)
                        : Ok("ok", true, "ontvangers", rijen);
                case "POST ophalen":
                    List<object> alle = new List<object>();
                    foreach (Ontvanger x in lic.Ontvangers)
                        if (x.VerwijderdOp.Length == 0) alle.Add(Rij(x, true));
                    return Kop(lic, "stand", lic.Stand, "volledig", 1, "mag_beheer", 1, "mag_licentie", 1, "ontvangers", alle);
                case "POST importeren":
                    int erbij = 0, bestond = 0, ongeldig = 0;
                    foreach (string regel in W(v, "regels").Split('\n'))
                    {
                        string[] d = (regel + "||").Split('|');
                        string adres = d[0].Trim().ToLowerInvariant();
                        if (adres.IndexOf('@') < 1 || adres.IndexOf('.', adres.IndexOf('@')) < 0) ongeldig++;
                        else if (lic.Ontvangers.Exists(x => x.Email == adres)) bestond++;
                        else
                        {
                            lic.Ontvangers.Add(new Ontvanger { Email = adres, Naam = d[1], Bedrijf = d[2], Laag = W(v, "laag"), AfdelingId = Getal(W(v, "afdeling_id")), Door = gebruiker });
                            erbij++;
                        }
                    }
                    return Ok("ok", true, "nieuw", erbij, "bestond", bestond, "ongeldig", ongeldig);
                case "POST terugzetten":
                    int nieuwe = 0, bijgewerkt = 0;
                    foreach (string regel in W(v, "regels").Split('\n'))
                    {
                        string[] d = Array.ConvertAll((regel + "|||||||").Split('|'), Uri.UnescapeDataString);
                        string adres = d[0].Trim().ToLowerInvariant();
                        if (adres.Length == 0) continue;
                        Ontvanger x = lic.Ontvangers.Find(y => y.Email == adres);
                        if (x == null) { lic.Ontvangers.Add(x = new Ontvanger { Email = adres, Door = gebruiker }); nieuwe++; }
                        else if (Getal(d[6]) > x.Versie) bijgewerkt++;
                        else continue;
                        x.Naam = d[1]; x.Bedrijf = d[2]; x.Laag = d[3]; x.AfdelingId = Getal(d[4]); x.Blob = d[5]; x.Versie = Getal(d[6]); x.GezetOp = d[7]; x.VerwijderdOp = "";
                    }
                    return Ok("ok", true, "nieuw", nieuwe, "bijgewerkt", bijgewerkt);
                case "POST confirm/registreer":
                    int versie = 1;
                    foreach (Verzending x in lic.Verzendingen)
                        if (x.Email == email && x.Bestand == W(v, "bestand"))
                        {
                            versie++;
                            if (x.Status == "open") x.Status = "vervangen";
                        }
                    Verzending z = new Verzending { Token = Token(), Email = email, Bestand = W(v, "bestand"), Hash = W(v, "hash"), Code = W(v, "code"), Versie = versie, Verzonden = Nu(), Gebruiker = gebruiker };
                    lic.Verzendingen.Add(z);
                    return Ok("ok", true, "token", z.Token, "versie", z.Versie, "verzonden", z.Verzonden);
                case "GET confirm/ophalen":
                    List<object> lijst = new List<object>();
                    int teller = 0;
                    foreach (Verzending x in lic.Verzendingen)
                    {
                        if (x.Gebruiker == gebruiker && string.CompareOrdinal(x.Verzonden, DateTime.UtcNow.AddDays(-365).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) > 0) teller++;
                        lijst.Add(Ok("token", x.Token, "email", x.Email, "bestand", x.Bestand, "hash", x.Hash, "versie", x.Versie, "status", x.Status,
                            "verzonden", x.Verzonden, "gereageerd", x.Gereageerd, "opmerking", x.Opmerking, "ingetrokken", x.Ingetrokken,
                            "ingetrokken_door", x.IngetrokkenDoor, "gebruiker", x.Gebruiker, "herinnerd", x.Herinnerd));
                    }
                    return Ok("ok", true, "teller", teller, "fair_use", 1000, "bevestigingen", lijst);
                case "POST confirm/intrekken":
                case "POST confirm/herinnerd":
                    Verzending y2 = lic.Verzendingen.Find(x => x.Token == W(v, "token"));
                    if (y2 == null) throw new Weigering("confirm_onbekend");
                    if (route.EndsWith("herinnerd")) { y2.Herinnerd = Nu(); return Ok("ok", true); }
                    if (y2.Gebruiker != gebruiker) throw new Weigering("confirm_geen_recht");
                    if (y2.Status != "open") throw new Weigering("confirm_niet_open");
                    y2.Status = "ingetrokken"; y2.Ingetrokken = Nu(); y2.IngetrokkenDoor = gebruiker;
                    return Ok("ok", true);
            }
            return null;
        }

        // uitnodiging: with a blob the sender brings the password along; with a layer (laag) the address is added
        // to the address book; without, the recipient is invited to choose a password.
        static Dictionary<string, object> Uitnodiging(Licentie lic, Dictionary<string, string> v, string email, Ontvanger o, string gebruiker)
        {
            if (email.IndexOf('@') < 1) throw new Weigering("wwp_onbekend");
            if (o != null && o.VerwijderdOp.Length > 0) { lic.Ontvangers.Remove(o); o = null; }
            if (W(v, "blob").Length > 0)
            {
                if (o == null) lic.Ontvangers.Add(o = new Ontvanger { Email = email, Door = gebruiker });
                o.Blob = W(v, "blob"); o.Versie++; o.GezetOp = Nu(); o.Uitgenodigd = false;
                return Ok("ok", true, "versie", o.Versie, "gezet_op", o.GezetOp);
            }
            bool toevoegen = v.ContainsKey("laag");
            if (o == null && toevoegen)
            {
                lic.Ontvangers.Add(new Ontvanger { Email = email, Naam = W(v, "naam"), Bedrijf = W(v, "bedrijf"), Laag = W(v, "laag"), AfdelingId = Getal(W(v, "afdeling_id")), Door = gebruiker });
                return Ok("ok", true, "stand", "nieuw");
            }
            if (o == null) lic.Ontvangers.Add(o = new Ontvanger { Email = email, Door = gebruiker });
            if (o.Versie > 0 && W(v, "opnieuw") != "1")
                return Ok("ok", true, "stand", "klaar", "versie", o.Versie, "blob", o.Blob, "gezet_op", o.GezetOp,
                    "elders", toevoegen && o.Laag != W(v, "laag") ? 1 : 0, "laag", o.Laag, "afdeling", "", "afdeling_id", o.AfdelingId);
            if (toevoegen)
                return Ok("ok", true, "stand", "bestond", "elders", o.Laag != W(v, "laag") ? 1 : 0, "laag", o.Laag, "afdeling", "", "afdeling_id", o.AfdelingId);
            if (o.Uitgenodigd && o.Door != gebruiker) return Ok("ok", true, "stand", "wacht", "door", o.Door);
            o.Uitgenodigd = true; o.Door = gebruiker;
            return Ok("ok", true, "stand", "uitgenodigd", "dagen", 14, "gemaild", false);
        }

        // adres: edit one address, move several to a layer, or bring several back from the bin (terughalen)
        static Dictionary<string, object> Adres(Licentie lic, Dictionary<string, string> v, Ontvanger o)
        {
            if (v.ContainsKey("emails"))
            {
                int aantal = 0, fouten = 0;
                bool terug = W(v, "terughalen") == "1";
                foreach (Ontvanger x in Lijst(lic, W(v, "emails")))
                {
                    if (x == null || (x.VerwijderdOp.Length > 0) != terug) { fouten++; continue; }
                    if (terug) x.VerwijderdOp = "";
                    else { x.Laag = W(v, "laag"); x.AfdelingId = Getal(W(v, "afdeling_id")); }
                    aantal++;
                }
                return Ok("ok", true, "aantal", aantal, "fouten", fouten, "code", fouten > 0 ? "wwp_onbekend" : "");
            }
            if (o == null || o.VerwijderdOp.Length > 0) throw new Weigering("wwp_onbekend");
            o.Naam = W(v, "naam"); o.Bedrijf = W(v, "bedrijf"); o.Laag = W(v, "laag"); o.AfdelingId = Getal(W(v, "afdeling_id"));
            return Ok("ok", true);
        }

        // the recipient's page of a Confirm link: the document, and a form for the reaction
        static void Reactie(HttpListenerContext c, Dictionary<string, string> v)
        {
            foreach (string f in Directory.GetFiles(map, "*.json"))
            {
                Licentie lic = Json.Deserialize<Licentie>(File.ReadAllText(f, Encoding.UTF8));
                Verzending z = lic.Verzendingen.Find(x => x.Token == W(v, "c"));
                if (z == null) continue;
                string tekst = WebUtility.HtmlEncode(z.Bestand) + " (v" + z.Versie + "): ";
                if (c.Request.HttpMethod == "POST" && z.Status == "open")
                {
                    z.Status = W(v, "reactie"); z.Gereageerd = Nu(); z.Opmerking = W(v, "opmerking");
                    File.WriteAllText(f, Json.Serialize(lic), Encoding.UTF8);
                }
                Schrijf(c, 200, "<html><body><p>" + tekst + WebUtility.HtmlEncode(z.Status) + "</p>" + (z.Status != "open" ? ""
                    : "<form method=\"post\"><textarea name=\"opmerking\"></textarea><button name=\"reactie\" value=\"akkoord\">akkoord</button>"
                    + "<button name=\"reactie\" value=\"niet_akkoord\">niet akkoord</button><button name=\"reactie\" value=\"afgewezen\">afgewezen</button></form>")
                    + "</body></html>", "text/html; charset=utf-8");
                return;
            }
            Schrijf(c, 404, "<html><body>?</body></html>", "text/html");
        }

        // the fields of the portal's state that every answer to sleutel and ophalen carries
        static Dictionary<string, object> Kop(Licentie lic, params object[] meer)
        {
            Dictionary<string, object> a = Ok("ok", true, "aan", true, "url", basis + "wachtwoordportaal/", "lic", 1, "plugin", "4.15.42", "vwo_versie", "");
            foreach (KeyValuePair<string, object> kv in Ok(meer)) a[kv.Key] = kv.Value;
            return a;
        }

        static Dictionary<string, object> Rij(Ontvanger x, bool metBlob)
        {
            return Ok("email", x.Email, "versie", x.Versie, "blob", metBlob ? x.Blob : "", "gezet_op", x.GezetOp, "door", x.Door, "naam", x.Naam,
                "bedrijf", x.Bedrijf, "laag", x.Laag, "afdeling", "", "afdeling_id", x.AfdelingId, "mag", 1, "wees", 0,
                "uitgenodigd", x.Uitgenodigd ? 1 : 0, "verwijderd_op", x.VerwijderdOp);
        }

        static Dictionary<string, object> Ok(params object[] paren)
        {
            Dictionary<string, object> a = new Dictionary<string, object>();
            for (int i = 0; i + 1 < paren.Length; i += 2) a[(string)paren[i]] = paren[i + 1];
            return a;
        }

        static List<Ontvanger> Lijst(Licentie lic, string emails)
        {
            List<Ontvanger> l = new List<Ontvanger>();
            foreach (string e in emails.Split('\n'))
                if (e.Trim().Length > 0) l.Add(lic.Ontvangers.Find(x => x.Email == e.Trim().ToLowerInvariant()));
            return l;
        }

        static string Bestand(string sleutel)
        {
            StringBuilder naam = new StringBuilder();
            foreach (char ch in sleutel) naam.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_');
            return Path.Combine(map, naam + ".json");
        }

        static Licentie Laad(string sleutel)
        {
            string f = Bestand(sleutel);
            return File.Exists(f) ? Json.Deserialize<Licentie>(File.ReadAllText(f, Encoding.UTF8)) : new Licentie();
        }

        static Dictionary<string, string> Velden(string s)
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            foreach (string deel in s.Split('&'))
            {
                int p = deel.IndexOf('=');
                if (p > 0) v[Uri.UnescapeDataString(deel.Substring(0, p))] = Uri.UnescapeDataString(deel.Substring(p + 1).Replace('+', ' '));
            }
            return v;
        }

        static string W(Dictionary<string, string> v, string naam)
        {
            string w;
            return v.TryGetValue(naam, out w) ? w : "";
        }

        static int Getal(string s)
        {
            int n;
            return int.TryParse(s, out n) ? n : 0;
        }

        static string Nu() { return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        static string Token()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        static void Schrijf(HttpListenerContext c, int status, string tekst, string soort)
        {
            byte[] b = Encoding.UTF8.GetBytes(tekst);
            c.Response.StatusCode = status;
            c.Response.ContentType = soort;
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }
}
