using System;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace ObneVio
{
    // Voorlopig, tot issue J de zes delen van Wachtwoordportaal met hun kern bouwt: wat EvrizaCloudLicense van het portaal
    // aanroept. JsonTekst staat zo ook in ObneVio/Wachtwoordportaal.cs, ProefGewist in cs/Wachtwoordportaal.cs (daar wist
    // het ook de portaalgegevens, die er zonder kern niet zijn); Taal en BewaarStand horen bij de ontbrekende kern.
    // Issue J haalt dit bestand weg zodra die delen in de build staan.
    public static partial class Wachtwoordportaal
    {
        private static string Tak() { return FB.IniFile(null) + "\\LicProcCloud"; }

        private static void WriteReg(string naam, string waarde)
        {
            try { using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Tak())) k.SetValue(naam, waarde ?? ""); }
            catch (Exception) { }
        }

        /// <summary>De taal van het portaal, uit het land in de opties; Engels als terugval.</summary>
        public static string Taal()
        {
            switch (FB.linivar("Opties", "Country", "001"))
            {
                case "031": return "nl";
                case "049": return "de";
                case "033": return "fr";
                case "034": return "es";
                case "039": return "it";
                default: return "en";
            }
        }

        /// <summary>Bewaart de portaalstand uit het antwoord van de licentiecontrole.</summary>
        public static void BewaarStand(string json)
        {
            WriteReg("WwpAan", EvrizaCloudLicense.JsonWaarde(json, "aan") == "true" ? "1" : "0");
            string url = JsonTekst(json, "url");
            if (url.Length > 0) WriteReg("WwpUrl", url);
            string lic = EvrizaCloudLicense.JsonWaarde(json, "lic");
            if (lic.Length > 0 && lic != "0") WriteReg("WwpLicId", lic);
        }

        internal static void ProefGewist()
        {
            WriteReg("WwpProefWeg", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));
        }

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
    }
}
