using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// De adressen van SendReady in het register: per adres de tak Profiles\Emailadr\&lt;adres&gt; met de regel
    /// onder de naam van het adres (het wachtwoord beschermd, zie Wachtwoordveld). Wat intussen van buiten
    /// is gekomen (het portaal op de achtergrond, een tweede SendReady), gaat bij het bewaren niet verloren.
    /// </summary>
    public static class Profielopslag
    {
        // De regels zoals ze het laatst gelezen of bewaard zijn, per adres.
        private static readonly Dictionary<string, string> gelezen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>De adressen die bij het laatste bewaren van buiten bleken te komen.</summary>
        public static List<string> LaatsteVanBuiten { get; private set; } = new List<string>();

        internal static Dictionary<string, string> Register(string regkey)
        {
            Dictionary<string, string> regels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (RegistryKey map = Registry.CurrentUser.OpenSubKey(regkey + "\\Profiles\\Emailadr"))
                foreach (string naam in map == null ? new string[0] : map.GetSubKeyNames())
                    using (RegistryKey k = map.OpenSubKey(naam))
                    {
                        string ruw = k == null ? null : k.GetValue(naam) as string;
                        if (!string.IsNullOrEmpty(ruw)) regels[naam] = Wachtwoordveld.RegelLezen(ruw);
                    }
            return regels;
        }

        private static string Adres(string regel) { return regel.Split(';')[0].Trim().ToLowerInvariant(); }

        public static List<string> Lees(string regkey)
        {
            Dictionary<string, string> regels = Register(regkey);
            gelezen.Clear();
            foreach (KeyValuePair<string, string> r in regels) gelezen[r.Key] = r.Value;
            return new List<string>(regels.Values);
        }

        /// <summary>
        /// Bewaart de lijst. Een adres dat uit de lijst is gehaald, gaat weg; een adres of regel die sinds het
        /// lezen van buiten kwam en in de lijst niet gewijzigd is, blijft zoals hij in het register staat.
        /// Geeft de lijst zoals hij nu bewaard is.
        /// </summary>
        public static List<string> Bewaar(string regkey, IEnumerable<string> lijst)
        {
            Dictionary<string, string> nu = Register(regkey), bewaard = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> vanBuiten = new List<string>();
            foreach (string regel in lijst)
            {
                string adres = Adres(regel), oud, daar, leesbaar = Wachtwoordveld.RegelLezen(regel);
                if (adres.Length == 0) continue;
                bool ongewijzigd = gelezen.TryGetValue(adres, out oud) && Wachtwoordveld.RegelLezen(oud) == leesbaar;
                if (ongewijzigd && nu.TryGetValue(adres, out daar) && daar != leesbaar)
                {
                    bewaard[adres] = daar;
                    vanBuiten.Add(adres);
                    continue;
                }
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(regkey + "\\Profiles\\Emailadr\\" + adres))
                    k.SetValue(adres, Wachtwoordveld.RegelSchrijven(regel));
                bewaard[adres] = regel;
            }
            foreach (KeyValuePair<string, string> r in nu)
            {
                if (bewaard.ContainsKey(r.Key)) continue;
                if (gelezen.ContainsKey(r.Key))
                    Registry.CurrentUser.DeleteSubKeyTree(regkey + "\\Profiles\\Emailadr\\" + r.Key, false);
                else
                {
                    bewaard[r.Key] = r.Value;
                    vanBuiten.Add(r.Key);
                }
            }
            gelezen.Clear();
            foreach (KeyValuePair<string, string> r in bewaard) gelezen[r.Key] = r.Value;
            LaatsteVanBuiten = vanBuiten;
            return new List<string>(bewaard.Values);
        }
    }
}
