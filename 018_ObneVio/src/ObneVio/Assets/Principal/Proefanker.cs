using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Eerste-ingebruikname-stempel per programma voor de proefperiode, plus een
    /// interne klok die nooit terugloopt. Elke regel wordt met een HMAC op basis
    /// van de machine-GUID ondertekend en zowel in HKCU als in een bestand bewaard.
    /// </summary>
    public static class Proefanker
    {
        private const string BESTAND = "proefanker.txt";
        /// <summary>
        /// Sleutel voor de interne klok (geen ankertijd van een programma).
        /// </summary>
        private const string KLOK = "klok";
        private const string TimeFmt = "yyyy-MM-dd HH.mm.ss";
        private const string ZOUT = "Evriza-proefanker-2026";
        private const int VERSIE = 1;

        private static readonly string REG_PAD = Opslagplek.Hkcu("Proefanker");
        private static readonly object slot = new object();

        private static Dictionary<string, Regel> cache;
        private static DateTime cacheTot = DateTime.MinValue;
        private static readonly HashSet<string> hersteld = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private sealed class Regel
        {
            public string Id;
            public DateTime A;
            public DateTime B;
            public bool Geknoeid;
            public bool InReg;
            public bool InBestand;
        }

        private static string machineGuid;

        private static string MachineGuid()
        {
            // An empty result is cached as well, so the lookup is never retried within the
            // process. An empty GUID turns off the anchor: Eerste returns null, Geknoeid returns
            // false and Nu returns the system time.
            if (machineGuid != null) return machineGuid;
            string g = "";
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sleutel = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    g = sleutel != null ? sleutel.GetValue("MachineGuid") as string ?? "" : "";
            }
            catch (Exception) { g = ""; }
            // Buiten Windows: het machinekenmerk van systemd/D-Bus.
            if (g.Length == 0 && File.Exists("/etc/machine-id")) g = File.ReadAllText("/etc/machine-id");
            // Trim strips the trailing newline that the machine-id file carries.
            machineGuid = g.Trim();
            return machineGuid;
        }

        /// <summary>Kenmerk van deze machine: "h" gevolgd door de eerste 16 bytes
        /// (hex) van de SHA-256 van de machine-GUID, of "" als die ontbreekt.</summary>
        public static string MachineKenmerk()
        {
            string g = MachineGuid();
            if (g.Length == 0) return "";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("machine|" + g + "|" + ZOUT));
                StringBuilder sb = new StringBuilder("h");
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static string Hmac(string tekst)
        {
            // The key depends on the machine GUID, so a line signed on another machine never
            // verifies here.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(MachineGuid() + "|" + ZOUT)))
            {
                byte[] h = hmac.ComputeHash(Encoding.UTF8.GetBytes(tekst));
                StringBuilder sb = new StringBuilder(32);
                // Only the first 16 bytes of the HMAC are kept, giving 32 hex characters.
                for (int i = 0; i < 16; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        private static string Tijd(DateTime t)
        {
            // DateTime.MinValue is written as an empty field, and Tijd(string) reads an empty
            // field back as MinValue.
            return t == DateTime.MinValue ? "" : t.ToString(TimeFmt, CultureInfo.InvariantCulture);
        }

        private static DateTime Tijd(string s)
        {
            DateTime t;
            return DateTime.TryParseExact(s, TimeFmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                ? t : DateTime.MinValue;
        }

        /// <summary>versie|machine|id|A|B|hmac - A = eerste ingebruikname,
        /// B = hoogste server-tijd (alleen bij de interne klok, zie <see cref="Nu"/>).</summary>
        private static string Maak(string id, DateTime a, DateTime b)
        {
            string inhoud = VERSIE + "|" + MachineKenmerk() + "|" + id + "|" + Tijd(a) + "|" + Tijd(b);
            return inhoud + "|" + Hmac(inhoud);
        }

        private static Regel Ontleed(string regel)
        {
            try
            {
                if (String.IsNullOrEmpty(regel)) return null;
                string[] delen = regel.Trim().Split('|');
                if (delen.Length != 6 || delen[0] != VERSIE.ToString()) return null;
                // A line whose machine mark differs from this machine's is dropped entirely rather
                // than flagged as tampered, so a copied file or changed machine GUID simply yields
                // no record.
                if (delen[1] != MachineKenmerk()) return null;
                string basis = String.Join("|", delen, 0, 5);
                Regel r = new Regel { Id = delen[2], A = Tijd(delen[3]), B = Tijd(delen[4]) };
                // A line counts as tampered when its HMAC does not match, or when field A is
                // non-empty but does not parse; an empty A is allowed and means DateTime.MinValue.
                r.Geknoeid = !String.Equals(Hmac(basis), delen[5], StringComparison.OrdinalIgnoreCase) ||
                             (r.A == DateTime.MinValue && delen[3] != "");
                return r;
            }
            catch (Exception) { return null; }
        }

        private static string BestandPad()
        {
            string roaming = Opslagplek.Roaming;
            return Path.Combine(roaming, BESTAND);
        }

        private static Dictionary<string, Regel> Lees()
        {
            lock (slot)
            {
                // Reads are cached for 30 seconds. Schrijf clears the cache so a write is seen
                // immediately by the next read.
                if (cache != null && DateTime.Now < cacheTot) return cache;
                Dictionary<string, Regel> resultaat =
                    new Dictionary<string, Regel>(StringComparer.OrdinalIgnoreCase);
                List<KeyValuePair<bool, string>> regels = new List<KeyValuePair<bool, string>>();
                try
                {
                    using (RegistryKey sleutel = Registry.CurrentUser.OpenSubKey(REG_PAD))
                        if (sleutel != null)
                            foreach (string naam in sleutel.GetValueNames())
                                regels.Add(new KeyValuePair<bool, string>(true, sleutel.GetValue(naam) as string ?? ""));
                }
                catch (Exception) { }
                try
                {
                    if (File.Exists(BestandPad()))
                        foreach (string regel in File.ReadAllLines(BestandPad(), Encoding.UTF8))
                            regels.Add(new KeyValuePair<bool, string>(false, regel));
                }
                catch (Exception) { }

                foreach (KeyValuePair<bool, string> v in regels)
                {
                    Regel r = Ontleed(v.Value);
                    if (r == null || String.IsNullOrEmpty(r.Id)) continue;
                    r.InReg = v.Key;
                    r.InBestand = !v.Key;
                    Regel bestaande;
                    if (!resultaat.TryGetValue(r.Id, out bestaande))
                    {
                        resultaat[r.Id] = r;
                        continue;
                    }
                    // The tampered flag is OR-ed across the registry and file copies, so one bad
                    // copy marks the whole id.
                    bestaande.Geknoeid = bestaande.Geknoeid || r.Geknoeid;
                    bestaande.InReg = bestaande.InReg || r.InReg;
                    bestaande.InBestand = bestaande.InBestand || r.InBestand;
                    // For the clock both copies are merged upward (latest A and B). For program
                    // ids the earliest non-empty A wins, so deleting or editing one copy cannot
                    // move the first use later.
                    if (r.Id == KLOK)
                    {
                        if (r.A > bestaande.A) bestaande.A = r.A;
                        if (r.B > bestaande.B) bestaande.B = r.B;
                    }
                    else if (r.A != DateTime.MinValue && (bestaande.A == DateTime.MinValue || r.A < bestaande.A))
                        bestaande.A = r.A;
                }
                cache = resultaat;
                cacheTot = DateTime.Now.AddSeconds(30);
                return resultaat;
            }
        }

        private static void Schrijf(string id, DateTime a, DateTime b)
        {
            string regel = Maak(id, a, b);
            try
            {
                using (RegistryKey sleutel = Registry.CurrentUser.CreateSubKey(REG_PAD))
                    if (sleutel != null) sleutel.SetValue(id, regel);
            }
            catch (Exception) { }
            try
            {
                string pad = BestandPad();
                Directory.CreateDirectory(Path.GetDirectoryName(pad));
                List<string> regels = new List<string>();
                if (File.Exists(pad))
                    foreach (string oud in File.ReadAllLines(pad, Encoding.UTF8))
                    {
                        string[] delen = oud.Split('|');
                        // Only earlier lines for this id and this machine are replaced. Blank
                        // lines are dropped, and lines from other machines are kept as they are.
                        if (delen.Length == 6 && delen[1] == MachineKenmerk() && delen[2] == id) continue;
                        if (oud.Trim().Length > 0) regels.Add(oud);
                    }
                regels.Add(regel);
                File.WriteAllLines(pad, regels.ToArray(), Encoding.UTF8);
            }
            catch (Exception) { }
            lock (slot) cache = null;
        }

        /// <summary>
        /// De eerste ingebruikname zoals vastgelegd op deze machine, of null als die
        /// er niet is of als ermee geknoeid is.
        /// </summary>
        public static DateTime? Eerste(string id)
        {
            // Without a machine GUID no record can be checked, so null is returned.
            if (String.IsNullOrEmpty(id) || MachineGuid().Length == 0) return null;
            Regel r;
            return Lees().TryGetValue(id, out r) && !r.Geknoeid && r.A != DateTime.MinValue
                ? r.A : (DateTime?)null;
        }

        /// <summary>
        /// Waar als de HMAC van een vastgelegde regel niet klopt (met de hand
        /// aangepast, of de machine-GUID is veranderd).
        /// </summary>
        public static bool Geknoeid(string id)
        {
            if (String.IsNullOrEmpty(id) || MachineGuid().Length == 0) return false;
            Regel r;
            return Lees().TryGetValue(id, out r) && r.Geknoeid;
        }

        /// <summary>
        /// Legt de eerste ingebruikname vast. Een eerder vastgelegde, vroegere datum
        /// blijft staan; ontbreekt de regel op een van beide plekken, dan wordt die
        /// eenmalig per sessie hersteld.
        /// </summary>
        public static void Meld(string id, DateTime eerste)
        {
            try
            {
                if (String.IsNullOrEmpty(id) || eerste == DateTime.MinValue ||
                    MachineGuid().Length == 0) return;
                // A tampered record is never overwritten, so the tampered state stays in place.
                if (Geknoeid(id)) return;
                DateTime? al = Eerste(id);
                // The same or a later date changes nothing. The only exception is when the record
                // is missing from the registry or the file; it is then rewritten once per id per
                // process.
                if (al != null && al.Value <= eerste)
                {
                    if (OpBeidePlekken(id)) return;
                    lock (slot)
                    {
                        if (hersteld.Contains(id)) return;
                        hersteld.Add(id);
                    }
                }
                // This writes the earlier of the stored date and the reported one, so a first-use
                // date can only move back in time.
                Schrijf(id, al != null && al.Value < eerste ? al.Value : eerste, DateTime.MinValue);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Verwerkt wat de server levert: de server-tijd voor de interne klok en
        /// de eerste ingebruikname volgens de server.
        /// </summary>
        public static void MeldServer(string id, DateTime? eersteServer, DateTime? nuServer)
        {
            try
            {
                // The clock is updated before Meld, using DateTime.MinValue as the local value;
                // ZetKlok still raises A to the current local time.
                if (nuServer != null) ZetKlok(DateTime.MinValue, nuServer.Value);
                if (eersteServer != null) Meld(id, eersteServer.Value);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// De huidige tijd volgens de interne klok: de hoogste van systeemklok,
        /// hoogste ooit gemeten lokale tijd en hoogste ooit gemelde server-tijd.
        /// </summary>
        public static DateTime Nu()
        {
            DateTime nu = DateTime.Now;
            try
            {
                if (MachineGuid().Length == 0) return nu;
                Regel r;
                DateTime a = DateTime.MinValue;
                DateTime b = DateTime.MinValue;
                // A tampered clock record is ignored, and the system time is used alone.
                if (Lees().TryGetValue(KLOK, out r) && !r.Geknoeid) { a = r.A; b = r.B; }
                DateTime beste = nu;
                if (a > beste) beste = a;
                if (b > beste) beste = b;
                // Alleen bijwerken als de lokale tijd meer dan tien minuten verder is.
                if (nu > a.AddMinutes(10)) ZetKlok(nu, DateTime.MinValue);
                return beste;
            }
            catch (Exception) { return nu; }
        }

        /// <summary>
        /// Werkt de interne klok bij: A en B schuiven alleen vooruit.
        /// </summary>
        private static void ZetKlok(DateTime laatst, DateTime server)
        {
            Regel r;
            DateTime a = DateTime.MinValue;
            DateTime b = DateTime.MinValue;
            if (Lees().TryGetValue(KLOK, out r) && !r.Geknoeid) { a = r.A; b = r.B; }
            if (laatst > a) a = laatst;
            if (server > b) b = server;
            // Every clock write also moves A up to the current local time, even when it is called
            // only to report server time.
            if (DateTime.Now > a) a = DateTime.Now;
            Schrijf(KLOK, a, b);
        }

        /// <summary>
        /// Waar als de regel zowel in HKCU als in het bestand staat.
        /// </summary>
        private static bool OpBeidePlekken(string id)
        {
            Regel r;
            return Lees().TryGetValue(id, out r) && r.InReg && r.InBestand;
        }
    }
}
