/*
 * Manages the keys and server calls behind a password portal. It builds signed request links,
 * keeps a DPAPI-protected RSA key pair for this user in the registry and in a roaming file, and
 * holds an organisation RSA key that encrypts passwords before they are posted. The organisation
 * key is cached in the static _org and _orgBewijs fields. OrgPrive loads it lazily from one of
 * three protected copies; OrgUitPayload and OrgPayload convert it to and from a magic-prefixed
 * payload; OrgBewaarLokaal and OrgVergeet write or wipe all three copies together. OrgStand
 * reconciles the local key with the server's answer. Most public methods catch exceptions and
 * report failure as an empty string, null, false or an out message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObneVio
{
    public static partial class Wachtwoordportaal
    {
        /// <summary>
        /// Builds a portal request link for an email address, or returns an empty string when the
        /// portal is unavailable, VWO consent is missing, the URL, licence id, key or email is
        /// empty, or anything throws. The plaintext "user|email|expiry" is XOR-encrypted with an
        /// HMAC keystream behind 16 random bytes and base64url-encoded. It is followed by a
        /// 32-hex-character HMAC tag, giving "a=licid.payload.tag".
        /// </summary>
        public static string Aanvraaglink(string email)
        {
            try
            {
                if (!Beschikbaar() || !VwoAkkoord()) return "";
                // Index 0 is the portal URL, 1 the licence id read from the registry, and 2 the
                // key that seeds both HMAC keys below.
                string[] ppnw = new string[] { Url(), ReadReg("WwpLicId"), Sleutel() };
                if (ppnw[0].Length == 0 || ppnw[1].Length == 0 || ppnw[2].Length == 0
                    || string.IsNullOrEmpty(email)) return "";
                // Expiry is in Unix seconds: 180 × 86,400 = 15,552,000 seconds are added to the
                // current UTC time.
                long verloop = (long)(DateTime.UtcNow.AddDays(180)
                    - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The email is trimmed and lowercased so one address always gives the same
                // plaintext. The invariant culture keeps the expiry number free of group
                // separators.
                string klaar = Gebruiker() + "|" + email.Trim().ToLowerInvariant()
                    + "|" + verloop.ToString(CultureInfo.InvariantCulture);
                byte[] rnd = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
                byte[] tekst = Encoding.UTF8.GetBytes(klaar);
                byte[] encSleutel;
                // The encryption key is HMAC-SHA256(key, "enc"), so it differs from the raw key
                // used for the tag below.
                using (var versleutel = new HMACSHA256(Encoding.UTF8.GetBytes(ppnw[2])))
                    encSleutel = versleutel.ComputeHash(Encoding.UTF8.GetBytes("enc"));
                // sleutelstroom: HMAC-SHA256 over de 16 willekeurige bytes plus een teller, ge-XOR-d met de tekst
                byte[] blok = new byte[16 + tekst.Length];
                // The random bytes stay in clear at the front so the receiver can rebuild the
                // keystream; the ciphertext starts at offset 16.
                Buffer.BlockCopy(rnd, 0, blok, 0, 16);
                using (var stroom = new HMACSHA256(encSleutel))
                {
                    int pos = 0;
                    // Each round hashes the random bytes plus a 4-byte big-endian counter into 32
                    // keystream bytes. A 50-byte plaintext takes counters 0 and 1, using 32 and
                    // then 18 bytes.
                    for (int teller = 0; pos < tekst.Length; teller++)
                    {
                        byte[] invoer = new byte[20];
                        Buffer.BlockCopy(rnd, 0, invoer, 0, 16);
                        invoer[16] = (byte)(teller >> 24);
                        invoer[17] = (byte)(teller >> 16);
                        invoer[18] = (byte)(teller >> 8);
                        invoer[19] = (byte)teller;
                        byte[] sleutelstroom = stroom.ComputeHash(invoer);
                        // Stops at whichever runs out first, the 32-byte block or the remaining
                        // plaintext.
                        for (int j = 0; j < sleutelstroom.Length && pos < tekst.Length; j++, pos++)
                            blok[16 + pos] = (byte)(tekst[pos] ^ sleutelstroom[j]);
                    }
                }
                // Padding is dropped and '+' and '/' are swapped so the value fits a query string.
                // The tag is computed over this encoded text, not over the raw bytes.
                string heel = Convert.ToBase64String(blok).TrimEnd('=')
                    .Replace('+', '-').Replace('/', '_');
                string mac;
                using (var ondert = new HMACSHA256(Encoding.UTF8.GetBytes(ppnw[2])))
                {
                    var sb = new StringBuilder();
                    foreach (byte b in ondert.ComputeHash(Encoding.UTF8.GetBytes(heel)))
                        sb.Append(b.ToString("x2"));
                    // Only the first 16 bytes of the HMAC are kept, as 32 lowercase hex
                    // characters.
                    mac = sb.ToString().Substring(0, 32);
                }
                // Uses '&' when the portal URL already carries a query string, otherwise '?'.
                return ppnw[0] + (ppnw[0].Contains("?") ? "&" : "?") + "a=" + ppnw[1] + "." + heel + "." + mac;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Licentietekst (VWO-velden) die het portaal meeleverde; leeg als er geen is.</summary>
        public static string VwoTekst() { return ReadReg("WwpVwoTekst"); }
        /// <summary>Wanneer deze pc akkoord "Ja" gaf, als leesbare lokale tekst; leeg als nog niet.</summary>
        public static string VwoAkkoordOp()
        {
            // The stored value is read as UTC "yyyy-MM-dd HH:mm:ss" and shown as local short date
            // and time. A value that does not parse, including an empty one, is returned
            // unchanged.
            string ruw = ReadReg("WwpVwoAkkoordOp");
            DateTime tijd;
            if (DateTime.TryParseExact(ruw, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out tijd))
                return tijd.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
            return ruw;
        }
        /// <summary>Voor welk e-mailadres deze pc toestemde; leeg als nog niet.</summary>
        public static string VwoDoor() { return ReadReg("WwpVwoDoor"); }
        /// <summary>
        /// When no VWO version is set, consent counts as given; otherwise only a stored "1" counts.
        /// Aanvraaglink refuses to build a link while this is false.
        /// </summary>
        public static bool VwoAkkoord()
        {
            if (VwoVersie() == "") return true;
            return ReadReg("WwpVwoAkkoord") == "1";
        }
        private static string BestandPad()
        {
            return Path.Combine(Opslagplek.Roaming, BESTAND);
        }

        /// <summary>
        /// Returns this user's RSA key pair. The DPAPI blob is read from the registry first and
        /// from the roaming file second. A fresh 2048-bit pair is made when neither exists or when
        /// decryption or parsing fails. The blob is then written back to the registry every time,
        /// and to the file only when the file is missing, so a lost copy is restored.
        /// </summary>
        private static RSA LaadOfMaakSleutel()
        {
            // lokaal bewaarde privésleutel, DPAPI-versleuteld voor de gebruiker
            byte[] blob = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SectionPath()))
                    blob = k != null ? k.GetValue(REG_SLEUTEL) as byte[] : null;
            }
            catch (Exception) { }
            if (blob == null)
            {
                try { if (File.Exists(BestandPad())) blob = File.ReadAllBytes(BestandPad()); }
                catch (Exception) { }
            }
            RSA rsa = null;
            if (blob != null)
            {
                try
                {
                    // With CurrentUser scope, a blob protected under another Windows account fails
                    // to decrypt here and falls through to a new pair.
                    byte[] plat = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                    RSAParameters p = Deserialiseer(plat);
                    rsa = NieuweRsa(0);
                    rsa.ImportParameters(p);
                }
                catch (Exception) { rsa = null; }
            }
            if (rsa == null)
            {
                rsa = NieuweRsa(2048);
                RSAParameters pr = rsa.ExportParameters(true);
                blob = ProtectedData.Protect(Serialiseer(pr), null, DataProtectionScope.CurrentUser);
                // Marks the stored pair as version "1" whenever a new pair replaces an unreadable
                // or absent one.
                WriteReg("WwpSleutelVers", "1");
                Log("nieuw sleutelpaar gemaakt (register en bestand waren leeg of onleesbaar)");
            }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SectionPath()))
                    if (k != null) k.SetValue(REG_SLEUTEL, blob, RegistryValueKind.Binary);
            }
            catch (Exception) { }
            try
            {
                // An existing file is left untouched even when it differs from the registry copy.
                if (!File.Exists(BestandPad()))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(BestandPad()));
                    File.WriteAllBytes(BestandPad(), blob);
                }
            }
            catch (Exception) { }
            return rsa;
        }

        /// <summary>
        /// Writes the eight RSA parameters in a fixed order, each as a 4-byte length followed by
        /// its bytes. Deserialiseer relies on exactly this order. The parameters must include the
        /// private part, because a null array would throw at d.Length.
        /// </summary>
        private static byte[] Serialiseer(RSAParameters p)
        {
            using (var m = new MemoryStream())
            using (var w = new BinaryWriter(m))
            {
                byte[][] delen = { p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ };
                foreach (byte[] d in delen) { w.Write(d.Length); w.Write(d); }
                return m.ToArray();
            }
        }
        /// <summary>
        /// Reads back eight length-prefixed arrays in Serialiseer's order. For a 2048-bit key the
        /// first prefix is 256, followed by the 256 modulus bytes.
        /// </summary>
        private static RSAParameters Deserialiseer(byte[] plat)
        {
            using (var m = new MemoryStream(plat))
            using (var r = new BinaryReader(m))
            {
                var delen = new byte[8][];
                for (int i = 0; i < 8; i++) delen[i] = r.ReadBytes(r.ReadInt32());
                return new RSAParameters
                {
                    Modulus = delen[0], Exponent = delen[1], D = delen[2], P = delen[3],
                    Q = delen[4], DP = delen[5], DQ = delen[6], InverseQ = delen[7]
                };
            }
        }
        /// <summary>
        /// Turns base64url back into standard base64 and pads to a multiple of four. For example,
        /// 22 characters get "==" to reach 24.
        /// </summary>
        private static byte[] Base64UrlBytes(string s)
        {
            string b = s.Replace('-', '+').Replace('_', '/');
            while (b.Length % 4 != 0) b += "=";
            return Convert.FromBase64String(b);
        }
        /// <summary>
        /// Standard base64 with the URL-safe alphabet and no padding; exponent 65537 (bytes 01 00
        /// 01) becomes "AQAB".
        /// </summary>
        private static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>
        /// Exposes the public half of this user's pair, creating the pair if needed, as base64url
        /// modulus and exponent.
        /// </summary>
        public static void OpenbareSleutel(out string n, out string e)
        {
            RSAParameters p = LaadOfMaakSleutel().ExportParameters(false);
            n = Base64Url(p.Modulus);
            e = Base64Url(p.Exponent);
        }
        /// <summary>
        /// Counterpart of VersleutelVoorToets: decrypts standard base64 with the organisation
        /// private key using OAEP-SHA256. Empty input, no organisation key, bad base64 or a failed
        /// decryption all give "".
        /// </summary>
        public static string Ontsleutel(string blobBase64)
        {
            try
            {
                if (string.IsNullOrEmpty(blobBase64)) return "";
                RSA org = OrgPrive();
                if (org == null) return "";   // zonder organisatiesleutel kan deze pc niets ontsleutelen
                byte[] plat = org.Decrypt(Convert.FromBase64String(blobBase64), RSAEncryptionPadding.OaepSHA256);
                return Encoding.UTF8.GetString(plat);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Encrypts the password with the organisation key and posts it with licence key, user,
        /// email and language to /uitnodiging. When the answer has "ok" true, it records the result
        /// through ZetMerk with the server's version and set-at time. A null body means the server
        /// was unreachable. Without an organisation key, VersleutelVoorToets throws and its message
        /// becomes melding.
        /// </summary>
        public static bool Meenemen(string email, string wachtwoord, out string melding)
        {
            melding = "";
            try
            {
                if (string.IsNullOrEmpty(wachtwoord)) { melding = "geen wachtwoord"; return false; }
                string blob = VersleutelVoorToets(wachtwoord);
                string body = Post(API_BASE + "/uitnodiging",
                    new Dictionary<string, string>
                    {
                        { "key", Sleutel() },
                        { "username", Gebruiker() },
                        { "email", email },
                        { "lang", Taal() },
                        { "blob", blob }
                    });
                if (body == null) { melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true") { melding = Fout(body); return false; }
                int versie;
                // TryParse leaves versie at 0 when the field is missing or not a number, so the
                // next line falls back to version 1.
                int.TryParse(EvrizaCloudLicense.JsonWaarde(body, "versie"), out versie);
                ZetMerk(email, wachtwoord, versie > 0 ? versie : 1, JsonTekst(body, "gezet_op"));
                return true;
            }
            catch (Exception e) { melding = e.Message; return false; }
        }

        /// <summary>
        /// Uses the public half of the organisation key with OAEP-SHA256. A 2048-bit key, as
        /// OrgAanmaken creates, holds at most 256 − 2·32 − 2 = 190 bytes. A password longer than
        /// that in UTF-8 makes Encrypt throw.
        /// </summary>
        public static string VersleutelVoorToets(string wachtwoord)
        {
            RSA org = OrgPrive();
            if (org == null) throw new InvalidOperationException(Tekst("SR_PORTAAL_ORG_NODIG",
                "Voer eerst het organisatiewachtwoord in."));
            byte[] cipher = org.Encrypt(Encoding.UTF8.GetBytes(wachtwoord), RSAEncryptionPadding.OaepSHA256);
            return Convert.ToBase64String(cipher);
        }

        private static string AppDataMap()
        {
            return Opslagplek.Roaming;
        }
        private static string OrgBestandPad() { return Path.Combine(AppDataMap(), ORG_BESTAND); }

        /// <summary>Of op deze pc de organisatiesleutel beschikbaar is (DPAPI-versleuteld, register of bestand).</summary>
        public static bool OrgAanwezig()
        {
            return OrgPrive() != null;
        }

        /// <summary>
        /// OrgStand resets this to false after each successful server answer.
        /// </summary>
        public static bool WachtOpGoedkeuring { get; private set; }

        public static void WisLaatsteFoutcode()
        {
            LaatsteFoutcode = "";
        }

        /// <summary>
        /// Returns the cached organisation key, or loads it from the first blob found: the section
        /// registry value, then the roaming file, then the value under KLUIS_PAD. Only that first
        /// blob is tried; if it fails to decrypt or lacks the magic prefix, the result is null and
        /// the other copies are not read. A null result is not cached, so each call repeats the
        /// lookups.
        /// </summary>
        private static RSA OrgPrive()
        {
            if (_org != null) return _org;
            byte[] blob = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SectionPath()))
                    blob = k != null ? k.GetValue(REG_ORG) as byte[] : null;
            }
            catch (Exception) { }
            if (blob == null)
            {
                try { if (File.Exists(OrgBestandPad())) blob = File.ReadAllBytes(OrgBestandPad()); }
                catch (Exception) { }
            }
            if (blob == null)
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KLUIS_PAD))
                        blob = k != null ? k.GetValue("OrgSleutel") as byte[] : null;
                }
                catch (Exception) { }
            }
            if (blob == null) return null;
            try
            {
                byte[] plat = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                // On success OrgUitPayload has just set _org and _orgBewijs, so later calls return
                // at the first line.
                return OrgUitPayload(plat) ? _org : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The payload is a 4-byte magic prefix, a 32-byte proof, then the serialised RSA
        /// parameters. At least 4 + 32 + 16 = 52 bytes are required. A 1,200-byte payload leaves
        /// 1,164 bytes of parameters. On success the cached key and proof are replaced; a parsing
        /// failure throws to the caller.
        /// </summary>
        private static bool OrgUitPayload(byte[] payload)
        {
            if (payload == null || payload.Length < 4 + 32 + 16) return false;
            for (int i = 0; i < 4; i++) if (payload[i] != ORG_MAGIC[i]) return false;
            byte[] bewijs = new byte[32];
            Buffer.BlockCopy(payload, 4, bewijs, 0, 32);
            byte[] param = new byte[payload.Length - 36];
            Buffer.BlockCopy(payload, 36, param, 0, param.Length);
            var rsa = NieuweRsa(0);
            rsa.ImportParameters(Deserialiseer(param));
            _org = rsa;
            _orgBewijs = bewijs;
            return true;
        }

        /// <summary>
        /// Inverse of OrgUitPayload. It needs _org and _orgBewijs set, as after loading or
        /// OrgAanmaken.
        /// </summary>
        private static byte[] OrgPayload()
        {
            byte[] param = Serialiseer(_org.ExportParameters(true));
            byte[] payload = new byte[4 + 32 + param.Length];
            Buffer.BlockCopy(ORG_MAGIC, 0, payload, 0, 4);
            Buffer.BlockCopy(_orgBewijs, 0, payload, 4, 32);
            Buffer.BlockCopy(param, 0, payload, 36, param.Length);
            return payload;
        }

        /// <summary>
        /// Protects the payload once and writes the same blob to all three places OrgPrive reads.
        /// Each write is tried on its own, so one failure does not stop the others. Unlike
        /// LaadOfMaakSleutel, an existing file is overwritten.
        /// </summary>
        private static void OrgBewaarLokaal()
        {
            byte[] blob = ProtectedData.Protect(OrgPayload(), null, DataProtectionScope.CurrentUser);
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SectionPath()))
                    if (k != null) k.SetValue(REG_ORG, blob, RegistryValueKind.Binary);
            }
            catch (Exception) { }
            try
            {
                Directory.CreateDirectory(AppDataMap());
                File.WriteAllBytes(OrgBestandPad(), blob);
            }
            catch (Exception) { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KLUIS_PAD))
                    if (k != null) k.SetValue("OrgSleutel", blob, RegistryValueKind.Binary);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears the cache and deletes all three stored copies; DeleteValue with false ignores a
        /// missing value. It also empties the stored sealed copy, so OrgOntzegelen must fetch it
        /// from the server again.
        /// </summary>
        private static void OrgVergeet(string waarom)
        {
            _org = null;
            _orgBewijs = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SectionPath(), true))
                    if (k != null) k.DeleteValue(REG_ORG, false);
            }
            catch (Exception) { }
            try { if (File.Exists(OrgBestandPad())) File.Delete(OrgBestandPad()); }
            catch (Exception) { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KLUIS_PAD, true))
                    if (k != null) k.DeleteValue("OrgSleutel", false);
            }
            catch (Exception) { }
            WriteReg("WwpOrgVerzegeld", "");
            Log("organisatiesleutel lokaal weggegooid: " + waarom);
        }

        private static string OrgBewijsHex()
        {
            // The 32-byte proof becomes 64 lowercase hex characters, sent to the server as
            // "bewijs".
            return BitConverter.ToString(_orgBewijs).Replace("-", "").ToLowerInvariant();
        }

        private static void OrgOpenbaar(out string n, out string e)
        {
            // Requires _org to be set; OrgStand checks OrgAanwezig first, and the other callers
            // have just set the key.
            RSAParameters p = _org.ExportParameters(false);
            n = Base64Url(p.Modulus);
            e = Base64Url(p.Exponent);
        }

        public static string OrgDoor()
        {
            return ReadReg("WwpOrgDoor");
        }

        /// <summary>Of Evriza de sleutel van het portaal mag overnemen: de server heeft 'm en deze pc heeft 'm niet.</summary>
        public static bool OrgAansluiten()
        {
            // WwpOrgOpServer is the flag OrgStand stores on every successful answer.
            return !OrgAanwezig() && ReadReg("WwpOrgOpServer") == "1";
        }

        /// <summary>Wanneer de gebruiker bij de beslisser ‘Later’ koos voor het sleutel-aansluiten.</summary>
        public static void OrgLaterGekozen()
        {
            // Stores the local date; OrgLaterVandaag compares against today's local date, so the
            // choice lapses at local midnight.
            WriteReg("WwpOrgLater", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Log("aansluiten: later gekozen; organisatieadressen wachten op het organisatiewachtwoord");
        }
        /// <summary>Of 'Later' vandaag al gekozen is (om de beslisser niet bij elke pc-verandering opnieuw te tonen).</summary>
        public static bool OrgLaterVandaag()
        {
            return ReadReg("WwpOrgLater") == DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false on the first call of each local day and records the day, then returns true
        /// for the rest of that day. This lets the caller show a waiting notice once a day.
        /// </summary>
        public static bool WachtVandaagGemeld()
        {
            string vandaag = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (ReadReg("WwpWachtGemeld") == vandaag) return true;
            WriteReg("WwpWachtGemeld", vandaag);
            return false;
        }

        /// <summary>
        /// Filled by OrgStand from the server's reset_door field; an empty value means no emergency
        /// reset is pending.
        /// </summary>
        public static string OrgResetDoor { get; private set; }
        public static int OrgResetOntvangers { get; private set; }

        /// <summary>
        /// Asks the server to mail customers. On success gemaild is the server's count, or 0 when
        /// the field is unparseable, and the pending reset recipient count is cleared.
        /// </summary>
        public static bool OrgMailronde(out int gemaild, out string melding)
        {
            gemaild = 0;
            melding = "";
            try
            {
                string body = Post(API_BASE + "/mailronde",
                    new Dictionary<string, string> { { "key", Sleutel() }, { "username", Gebruiker() } });
                if (body == null) { melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true")
                {
                    melding = Fout(body);
                    Log("mailronde: " + JsonTekst(body, "code"));
                    return false;
                }
                int.TryParse(EvrizaCloudLicense.JsonWaarde(body, "gemaild"), out gemaild);
                OrgResetOntvangers = 0;
                Log("mailronde: " + gemaild + " klant(en) gemaild door de server");
                return true;
            }
            catch (Exception e) { melding = e.Message; return false; }
        }

        public static bool OrgVervallen { get; private set; }

        /// <summary>
        /// Returns "hier" when this pc holds the valid key, "server" when only the server has it,
        /// "geen" when neither does, or "" with melding on error. When the server is unreachable, a
        /// local key still gives "hier". A local key is dropped, with OrgVervallen set, when the
        /// server holds a different key or reports none after a reset or before any confirmation.
        /// </summary>
        public static string OrgStand(out string melding)
        {
            melding = "";
            OrgVervallen = false;
            // Both query values are escaped, so characters such as '&' in the key or user name
            // cannot break the query.
            string body = Get(API_BASE + "/org?key=" + Uri.EscapeDataString(Sleutel())
                              + "&username=" + Uri.EscapeDataString(Gebruiker()));
            if (body == null)
            {
                if (OrgAanwezig()) return "hier";
                melding = Onbereikbaar();
                return "";
            }
            if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true") { melding = Fout(body); return ""; }
            WachtOpGoedkeuring = false;
            OrgResetDoor = JsonTekst(body, "reset_door");
            int res;
            int.TryParse(EvrizaCloudLicense.JsonWaarde(body, "reset_ontvangers"), out res);
            OrgResetOntvangers = res;
            bool aanwezig = EvrizaCloudLicense.JsonWaarde(body, "aanwezig") == "true";
            // Recorded even when the key is absent, so OrgAansluiten sees the server's current
            // state.
            WriteReg("WwpOrgOpServer", aanwezig ? "1" : "0");
            if (!aanwezig)
            {
                if (OrgAanwezig())
                {
                    // The key was confirmed by the server before (WwpOrgSinds set) and no
                    // emergency reset is pending, so the pc restores its key to the server instead
                    // of discarding it.
                    if (ReadReg("WwpOrgSinds").Length > 0 && OrgResetDoor.Length == 0)
                    {
                        Log("TERUGZETTING: de server heeft geen organisatiesleutel, deze pc wel (bevestigd " + ReadReg("WwpOrgSinds")
                            + ") en er is geen noodreset; eigen sleutel blijft");
                        WriteReg("WwpTerugzetting", DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture));
                        OrgTerugzetten("server had geen sleutel");
                        return "hier";
                    }
                    OrgVergeet("de server heeft geen organisatiesleutel meer (noodreset?)");
                    OrgVervallen = true;
                }
                return "geen";
            }
            // Cached so OrgOntzegelen, OrgKastje and IsOrgWachtwoord can work without another
            // request.
            WriteReg("WwpOrgVerzegeld", JsonTekst(body, "verzegeld"));
            WriteReg("WwpOrgDoor", JsonTekst(body, "door"));
            if (OrgAanwezig())
            {
                string onzeN, onzeE; OrgOpenbaar(out onzeN, out onzeE);
                // Keys are compared by base64url modulus only; a match refreshes the confirmation
                // time.
                if (onzeN == JsonTekst(body, "n"))
                {
                    WriteReg("WwpOrgSinds", JsonTekst(body, "sinds"));
                    return "hier";
                }
                string srvSinds = JsonTekst(body, "sinds");
                string ownSinds = ReadReg("WwpOrgSinds");
                // The local key wins only when both confirmation values are present and the
                // server's sorts ordinally before this pc's. An empty value on either side drops
                // the local key.
                if (srvSinds.Length > 0 && ownSinds.Length > 0 && string.CompareOrdinal(srvSinds, ownSinds) < 0)
                {
                    Log("TERUGZETTING: de server heeft een OUDERE organisatiesleutel (" + srvSinds
                        + ") dan deze pc (" + ownSinds + "); eigen sleutel blijft");
                    WriteReg("WwpTerugzetting", DateTime.Now.ToString(TimeFmt, CultureInfo.InvariantCulture));
                    OrgTerugzetten("server had een oudere sleutel");
                    return "hier";
                }
                OrgVergeet("de server heeft een andere organisatiesleutel");
                OrgVervallen = true;
            }
            return "server";
        }

        /// <summary>Een organisatiesleutel aanmaken (of vernieuwen): een nieuw sleutelpaar plus een nieuw bewijs, lokaal en verzegeld naar de server.</summary>
        public static bool OrgAanmaken(out string wachtwoord, out string melding)
        {
            return OrgAanmaken(null, out wachtwoord, out melding);
        }

        /// <summary>
        /// Creates a new 2048-bit pair and a 32-byte proof and puts them in the cache first,
        /// because OrgPayload, OrgOpenbaar and OrgBewijsHex read from it. The payload is sealed
        /// with the given password after normalising it, or with a generated one, and posted to
        /// /org. Local copies are written only after the server accepts. On failure _org is nulled,
        /// so a previously stored key is reloaded from storage on the next OrgPrive call.
        /// </summary>
        public static bool OrgAanmaken(string gegeven, out string wachtwoord, out string melding)
        {
            wachtwoord = ""; melding = "";
            try
            {
                var k = NieuweRsa(2048);
                byte[] lading = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(lading); }
                _org = k;
                _orgBewijs = lading;
                // The password is returned through the out parameter, so the caller can show it.
                wachtwoord = string.IsNullOrEmpty(gegeven) ? Organisatiewachtwoord.Maak(Taal())
                                                           : Organisatiewachtwoord.Normaliseer(gegeven);
                // The sealed payload holds the private key and proof, so anyone with the password
                // can recover both through OrgOntzegelen.
                string verzegeld = Zegel.Verzegel(OrgPayload(), wachtwoord);
                string n, e; OrgOpenbaar(out n, out e);
                string body = Post(API_BASE + "/org",
                    new Dictionary<string, string>
                    {
                        { "key", Sleutel() }, { "username", Gebruiker() },
                        { "n", n }, { "e", e },
                        { "verzegeld", verzegeld }, { "bewijs", OrgBewijsHex() }
                    });
                if (body == null) { _org = null; melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true")
                {
                    _org = null; melding = Fout(body);
                    Log("org aanmaken: " + JsonTekst(body, "code"));
                    return false;
                }
                OrgBewaarLokaal();
                WriteReg("WwpOrgVerzegeld", verzegeld);
                WriteReg("WwpOrgOpServer", "1");
                Log("organisatiesleutel aangemaakt en verzegeld naar de server");
                OrgIsHierGemaakt();
                return true;
            }
            catch (Exception ex) { _org = null; melding = ex.Message; Log("org aanmaken: " + ex.Message); return false; }
        }

        /// <summary>
        /// Uses the cached sealed copy and fetches it through OrgStand when empty. A wrong password
        /// makes Ontzegel return null or the payload fail its checks, giving a localised message.
        /// On success the key is saved to all three places and SleutelAanmelden is called with an
        /// empty argument; its result is ignored.
        /// </summary>
        public static bool OrgOntzegelen(string wachtwoord, out string melding)
        {
            melding = "";
            try
            {
                string verzegeld = ReadReg("WwpOrgVerzegeld");
                if (verzegeld.Length == 0)
                {
                    // OrgStand returns "" only on error; "hier", "server" and "geen" all continue
                    // to the re-read.
                    string s; if (OrgStand(out s) == "") { melding = s; return false; }
                    verzegeld = ReadReg("WwpOrgVerzegeld");
                }
                if (verzegeld.Length == 0) { melding = Tekst("SR_PORTAAL_ORG_GEEN", "Deze licentie heeft nog geen organisatiesleutel."); return false; }
                byte[] plat = Zegel.Ontzegel(verzegeld, wachtwoord);
                if (plat == null || !OrgUitPayload(plat))
                { melding = Tekst("SR_PORTAAL_ORG_FOUT", "Dat is niet het organisatiewachtwoord van deze licentie."); Log("org ontzegelen: wachtwoord klopt niet"); return false; }
                OrgBewaarLokaal();
                string body;
                SleutelAanmelden("", out body);
                Log("organisatiesleutel ontzegeld met het organisatiewachtwoord");
                return true;
            }
            catch (Exception e) { melding = e.Message; return false; }
        }

        public static string OrgKastje()
        {
            return ReadReg("WwpOrgVerzegeld");
        }

        /// <summary>Of het ingegeven wachtwoord de organisatiesleutel werkelijk ontsluiten kan, ook wanneer er al een sleutel op deze pc ligt.</summary>
        public static bool IsOrgWachtwoord(string wachtwoord)
        {
            // Trial-unseals the cached sealed copy without touching _org. This works even when a
            // key is already loaded, and is false when no sealed copy is cached.
            string v = OrgKastje();
            if (v.Length == 0 || string.IsNullOrEmpty(wachtwoord)) return false;
            try { return Zegel.Ontzegel(v, wachtwoord) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Set by OrgOpnieuwVerzegelen when the server holds the new password for approval.
        /// </summary>
        public static bool OrgNieuwWacht { get; private set; }

        /// <summary>
        /// Reseals the existing key and proof under a newly generated password and posts them to
        /// /org. If the server answers "goedkeuring":"wacht", the new sealed copy is not cached, so
        /// the cached copy still opens with the old password, and any address backup is unlinked.
        /// Otherwise the new copy is cached and the backup password follows the new one.
        /// </summary>
        public static bool OrgOpnieuwVerzegelen(out string wachtwoord, out string melding)
        {
            wachtwoord = ""; melding = "";
            try
            {
                if (!OrgAanwezig()) { melding = Tekst("SR_PORTAAL_ORG_NIETHIER", "Deze pc heeft de organisatiesleutel niet."); return false; }
                wachtwoord = Organisatiewachtwoord.Maak(Taal());
                string verzegeld = Zegel.Verzegel(OrgPayload(), wachtwoord);
                string n, e; OrgOpenbaar(out n, out e);
                string body = Post(API_BASE + "/org",
                    new Dictionary<string, string>
                    {
                        { "key", Sleutel() }, { "username", Gebruiker() },
                        { "n", n }, { "e", e }, { "verzegeld", verzegeld },
                        { "bewijs", OrgBewijsHex() }
                    });
                if (body == null) { melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true")
                {
                    melding = Fout(body);
                    Log("org opnieuw verzegelen: " + JsonTekst(body, "code"));
                    return false;
                }
                OrgNieuwWacht = JsonTekst(body, "goedkeuring") == "wacht";
                if (!OrgNieuwWacht) WriteReg("WwpOrgVerzegeld", verzegeld);
                if (Adresreserve.Gekoppeld())
                {
                    if (OrgNieuwWacht) Adresreserve.ZetGekoppeld(false); else Adresreserve.ZetWachtwoord(wachtwoord);
                    Log("reservekopie: " + (OrgNieuwWacht ? "niet meer gekoppeld (nieuw organisatiewachtwoord wacht op goedkeuring)"
                                                          : "wachtwoord meegewijzigd met het organisatiewachtwoord"));
                }
                Log(OrgNieuwWacht ? "nieuw organisatiewachtwoord aangevraagd; wacht op goedkeuring in het klantportaal"
                                  : "organisatiesleutel opnieuw verzegeld (nieuw organisatiewachtwoord)");
                return true;
            }
            catch (Exception ex) { melding = ex.Message; return false; }
        }

        /// <summary>
        /// Requests an emergency reset; naar is the address the server reports mailing the link to.
        /// </summary>
        public static bool OrgResetAanvragen(out string naar, out string melding)
        {
            naar = ""; melding = "";
            try
            {
                string body = Post(API_BASE + "/org/reset",
                    new Dictionary<string, string> { { "key", Sleutel() }, { "username", Gebruiker() } });
                if (body == null) { melding = Onbereikbaar(); return false; }
                if (EvrizaCloudLicense.JsonWaarde(body, "ok") != "true")
                {
                    melding = Fout(body);
                    Log("org noodreset: " + JsonTekst(body, "code"));
                    return false;
                }
                naar = JsonTekst(body, "naar");
                Log("org noodreset aangevraagd; link gemaild aan " + naar);
                return true;
            }
            catch (Exception e) { melding = e.Message; return false; }
        }

        /// <summary>
        /// SHA-256 of the licence key, or of "" when it is null, shortened to its first 16 hex
        /// characters (8 bytes).
        /// </summary>
        private static string SleutelHash()
        {
            using (var sha = SHA256.Create())
            {
                string vast = Sleutel() ?? "";
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(vast)))
                    .Replace("-", "").Substring(0, 16).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Writes "wachtwoordportaal-reserve.json" in the roaming folder, replacing any earlier
        /// file. Each recipient array is [email, blob, version, set-at]. The version is inserted
        /// unquoted as a JSON number, so it must be numeric text. Failures are logged, not thrown.
        /// </summary>
        private static void Reservekopie(List<string[]> ontvangers)
        {
            try
            {
                var b = new StringBuilder();
                b.Append("{\"licentie_hash\":\"").Append(SleutelHash()).Append("\",\"tijd\":\"")
                 .Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC\",");
                b.Append("\"organisatiesleutel_verzegeld\":\"").Append(ReadReg("WwpOrgVerzegeld")).Append("\",");
                b.Append("\"ontvangers\":[");
                for (int i = 0; i < ontvangers.Count; i++)
                {
                    string[] o = ontvangers[i];
                    if (i > 0) b.Append(',');
                    b.Append("{\"email\":\"").Append(o[0]).Append("\",\"blob\":\"").Append(o[1])
                     .Append("\",\"versie\":").Append(o[2]).Append(",\"gezet_op\":\"").Append(o[3]).Append("\"}");
                }
                b.Append("]}");
                Directory.CreateDirectory(AppDataMap());
                File.WriteAllText(Path.Combine(AppDataMap(), "wachtwoordportaal-reserve.json"), b.ToString(), Encoding.UTF8);
            }
            catch (Exception e) { Log("reservekopie: " + e.Message); }
        }

        private static string JsonQ(string s)
        {
            var b = new StringBuilder("\"");
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }

        /// <summary>
        /// Envelope encryption: 32 random bytes, as 44 base64 characters, are the password that
        /// seals the content through Zegel. That text is encrypted with the organisation public key
        /// using OAEP-SHA256, well within its size limit. The JSON carries format tag, UTC time,
        /// licence hash, sealed organisation key, encrypted password and sealed content.
        /// </summary>
        public static string ReservekopieVerpak(string inhoud, RSA org, string verzegeldOrg, string licentieHash)
        {
            var laden = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(laden); }
            string ladenTekst = Convert.ToBase64String(laden);
            string sleutel = Convert.ToBase64String(org.Encrypt(Encoding.UTF8.GetBytes(ladenTekst), RSAEncryptionPadding.OaepSHA256));
            string bericht = Zegel.Verzegel(Encoding.UTF8.GetBytes(inhoud), ladenTekst);
            return "{\"vorm\":\"" + RESERVE_VORM + "\",\"tijd\":" + JsonQ(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"))
                 + ",\"licentie_hash\":" + JsonQ(licentieHash ?? "") + ",\"organisatiesleutel_verzegeld\":" + JsonQ(verzegeldOrg ?? "")
                 + ",\"sleutel\":" + JsonQ(sleutel) + ",\"inhoud\":" + JsonQ(bericht) + "}";
        }

        /// <summary>
        /// Reverses ReservekopieVerpak with the organisation private key. It returns null for a
        /// null envelope, another format tag, a failed RSA decryption or a failed unseal.
        /// </summary>
        public static string ReservekopieOntpak(string omslag, RSA org)
        {
            try
            {
                if (omslag == null || JsonTekst(omslag, "vorm") != RESERVE_VORM) return null;
                // The decrypted bytes are the UTF-8 of the base64 password text, so decoding them
                // gives back the exact string used for sealing.
                byte[] laden = org.Decrypt(Convert.FromBase64String(JsonTekst(omslag, "sleutel")), RSAEncryptionPadding.OaepSHA256);
                byte[] berichten = Zegel.Ontzegel(JsonTekst(omslag, "inhoud"), Encoding.UTF8.GetString(laden));
                return berichten == null ? null : Encoding.UTF8.GetString(berichten);
            }
            catch (Exception) { return null; }
        }
    }
}
