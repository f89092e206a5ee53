using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// De reservekopie van de adressen van deze pc, met hun vaste wachtwoorden: een bestand (.fabreserve) in een
    /// map die de gebruiker kiest, verzegeld met het reservewachtwoord (Zegel), bijgewerkt na elke wijziging.
    /// Het reservewachtwoord kan het organisatiewachtwoord zijn ("gekoppeld"). De instellingen staan in de ini,
    /// tak Adresreserve; het wachtwoord daar beschermd voor deze gebruiker.
    /// </summary>
    public static class Adresreserve
    {
        private const string TAK = "Adresreserve";
        private const string VORM = "FABRESERVE1";

        public class Uitkomst
        {
            public bool Gelukt;
            public string Melding = "";
            public int Toegevoegd, Hersteld, AlAanwezig;
        }

        private static string Lees(string naam) { return FB.linivar(TAK, naam, ""); }
        private static void Zet(string naam, string waarde) { FB.winivar(TAK, naam, waarde); }

        public static string Map() { return Lees("Map"); }
        public static string Wachtwoord() { return Wachtwoordveld.VeldUit(Lees("Wachtwoord")); }
        public static bool Ingericht() { return Map().Length > 0 && Wachtwoord().Length > 0; }
        public static bool Gekoppeld() { return Lees("Gekoppeld") == "1"; }
        public static void ZetGekoppeld(bool aan) { Zet("Gekoppeld", aan ? "1" : ""); }
        public static string LaatsteFout() { return Lees("LaatsteFout"); }

        public static int LaatsteAantal()
        {
            int n;
            return int.TryParse(Lees("LaatsteAantal"), out n) ? n : 0;
        }

        /// <summary>Wanneer de kopie voor het laatst geschreven is (UTC).</summary>
        public static DateTime? Laatst()
        {
            DateTime t;
            return DateTime.TryParseExact(Lees("Laatst"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t) ? t : (DateTime?)null;
        }

        /// <summary>Gekoppeld, maar het organisatiewachtwoord is intussen een ander: de kopie heeft nog het oude.</summary>
        public static bool KoppelingVerouderd()
        {
            return Gekoppeld() && Wachtwoordportaal.OrgKastje().Length > 0 && !Wachtwoordportaal.IsOrgWachtwoord(Wachtwoord());
        }

        /// <summary>Een map buiten deze pc als die er is (OneDrive), anders Mijn documenten.</summary>
        public static string VoorstelMap()
        {
            string onedrive = Environment.GetEnvironmentVariable("OneDrive");
            return !string.IsNullOrEmpty(onedrive) && Directory.Exists(onedrive) ? onedrive : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        public static string Bestand(string map)
        {
            return string.IsNullOrEmpty(map) ? "" : Path.Combine(map, "SendReady-adressen-" + Environment.MachineName + ".fabreserve");
        }

        /// <summary>Zet de reservekopie aan (of verplaatst haar, of geeft haar een ander wachtwoord) en schrijft haar meteen.</summary>
        public static bool Aanzetten(string map, string wachtwoord, out string fout)
        {
            fout = "";
            if (string.IsNullOrEmpty(wachtwoord) || string.IsNullOrEmpty(map) || !Directory.Exists(map))
            {
                fout = string.IsNullOrEmpty(wachtwoord) ? "geen wachtwoord" : "map niet gevonden: " + map;
                return false;
            }
            Zet("Map", map);
            Zet("Wachtwoord", Wachtwoordveld.VeldIn(wachtwoord));
            return NuSchrijven(out fout);
        }

        /// <summary>Het reservewachtwoord verandert mee met het organisatiewachtwoord; de kopie krijgt het meteen.</summary>
        public static void ZetWachtwoord(string wachtwoord)
        {
            string fout;
            if (Ingericht()) Aanzetten(Map(), wachtwoord, out fout);
        }

        public static void Uitzetten()
        {
            foreach (string naam in new[] { "Map", "Wachtwoord", "Gekoppeld", "LaatsteFout" }) Zet(naam, "");
            Wachtwoordportaal.Log("reservekopie van de adressen uitgezet");
        }

        /// <summary>Na een wijziging van de adressen: de kopie bijwerken als ze aan staat.</summary>
        public static void NaWijziging(string regkey)
        {
            string fout;
            if (Ingericht()) Schrijf(regkey, out fout);
        }

        public static bool NuSchrijven(out string fout) { return Schrijf(FB.IniFile(null), out fout); }

        private static bool Schrijf(string regkey, out string fout)
        {
            fout = "";
            try
            {
                List<string> regels = new List<string>(Profielopslag.Register(regkey).Values);
                string pad = Bestand(Map());
                File.WriteAllText(pad + ".tmp", VORM + "\n" + Zegel.Verzegel(Encoding.UTF8.GetBytes(string.Join("\n", regels)), Wachtwoord()), Encoding.ASCII);
                if (File.Exists(pad)) File.Delete(pad);
                File.Move(pad + ".tmp", pad);
                Zet("Laatst", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                Zet("LaatsteAantal", regels.Count.ToString(CultureInfo.InvariantCulture));
                Zet("LaatsteFout", "");
                return true;
            }
            catch (Exception ex)
            {
                fout = ex.Message;
                Zet("LaatsteFout", fout);
                Wachtwoordportaal.Log("reservekopie van de adressen: " + fout);
                return false;
            }
        }

        private static bool MetWachtwoord(string regel)
        {
            string[] d = (regel + ";;;;;").Split(';');
            return Wachtwoordveld.VeldUit(d[2]).Length > 0 && d[4].StartsWith("0");
        }

        /// <summary>Of er adressen bij zijn met een vast wachtwoord dat alleen op deze pc staat (geen portaaladres).</summary>
        public static bool HeeftVasteWachtwoorden(IEnumerable<string> regels)
        {
            foreach (string r in regels)
                if (!Wachtwoordportaal.IsPortaal(r) && MetWachtwoord(r)) return true;
            return false;
        }

        /// <summary>
        /// Zet een reservekopie terug: ontbrekende adressen komen erbij, een adres zonder wachtwoord krijgt dat
        /// uit de kopie; wat hier al met wachtwoord staat, blijft.
        /// </summary>
        public static Uitkomst Terugzetten(string bestand, string wachtwoord)
        {
            Uitkomst u = new Uitkomst();
            try
            {
                string[] delen = File.ReadAllText(bestand, Encoding.ASCII).Split(new[] { '\n' }, 2);
                byte[] inhoud = delen.Length == 2 && delen[0].Trim() == VORM ? Zegel.Ontzegel(delen[1].Trim(), wachtwoord ?? "") : null;
                if (inhoud == null)
                {
                    u.Melding = delen[0].Trim() == VORM
                        ? Wachtwoordportaal.Tekst("SR_RES_WW_FOUT", "Dat is niet het reservewachtwoord van deze reservekopie.")
                        : Wachtwoordportaal.Tekst("SR_RK_ONLEESBAAR", "Dit is geen reservekopie van SendReady, of hij is beschadigd.");
                    return u;
                }
                foreach (string regel in Encoding.UTF8.GetString(inhoud).Split('\n'))
                {
                    string adres = regel.Split(';')[0].Trim().ToLowerInvariant();
                    if (adres.Length == 0) continue;
                    string sectie = "\\Profiles\\Emailadr\\" + adres;
                    string hier = Wachtwoordveld.RegelLezen(FB.linivar(sectie, adres, ""));
                    if (hier.Length > 0 && (MetWachtwoord(hier) || !MetWachtwoord(regel)))
                    {
                        u.AlAanwezig++;
                        continue;
                    }
                    string[] nieuw = regel.Split(';');
                    if (hier.Length > 0)
                    {
                        string[] d = hier.Split(';');
                        for (int i = 2; i <= 4 && i < d.Length; i++) d[i] = nieuw[i];
                        nieuw = d;
                        u.Hersteld++;
                    }
                    else u.Toegevoegd++;
                    FB.winivar(sectie, adres, Wachtwoordveld.RegelSchrijven(string.Join(";", nieuw)));
                }
                u.Gelukt = true;
                Wachtwoordportaal.Log("reservekopie van de adressen teruggezet: " + u.Toegevoegd + " erbij, " + u.Hersteld + " hersteld, " + u.AlAanwezig + " stonden er al");
            }
            catch (Exception ex) { u.Melding = ex.Message; }
            return u;
        }
    }
}
