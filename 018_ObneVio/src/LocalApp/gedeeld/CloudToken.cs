using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneVio
{
    /// <summary>
    /// Controle van het ondertekende cloud-token. De app heeft alleen de
    /// PUBLIEKE kant van het sleutelpaar: daarmee leest en controleert hij
    /// een token, maar hij kan er geen token mee maken.
    ///
    /// Een token telt alleen als het bij deze sleutel en deze gebruiker hoort
    /// en zowel 'valid' als 'seat_registered' aan heeft staan.
    /// </summary>
    public static class CloudToken
    {
        // De PUBLIEKE kant van het paar waarmee de tokens ondertekend worden.
        // Controle met SHA256 + PKCS#1 v1.5, exponent 65537.
        private const string SIGN_PUB_MOD_HEX =
            "CEBBC53D6D6D54BC43E667C2A4432AFC42466630A857FD32BAF566E0D43A5C5A57" +
            "0941AA3BB5167AC217832F6AA1A9821B43A6285AEF9363ED42204A35CFA80B9051" +
            "C0C838EA90B93E446AE725CA2155B8AFA30ED6EC44ED81989930F2BBDE682A9173" +
            "867F431DE3EA9F164DF169DA7820267AF7DEAA08ED5AE2D5A5F38D20B7581B9E9C" +
            "9D3B42130740F49A1C73590EF55C2B4868C5D0040388B26D746F27E907FBC2036A" +
            "B49F6F653038D94B7B9E9289DC55446E9BE7DF16121514ACD099E2204D69036EF7" +
            "0A3C2C746E2F63808780D36008A3664EDEC4D5336BA64AE0DDD3EA2F1CCF478247" +
            "06C34E8CB365676EAAE9A6F281D0D492A1338DB9E0234DBDDF";

        /// <summary>Altijd uit in release: het testsleutel-pad zit alleen in tests.</summary>
        public static bool TestsleutelMogelijk { get { return false; } }

        /// <summary>
        /// Hex text of the public modulus; the same value that RsaKlopt uses by default.
        /// </summary>
        public static string PubliekeModulus { get { return SIGN_PUB_MOD_HEX; } }

        private static byte[] HexNaarBytes(string hex)
        {
            // Two hex characters make one byte, so "0A1B" gives {0x0A, 0x1B}. With an odd length
            // the last character is dropped.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        public static bool RsaKlopt(byte[] data, byte[] handtekening)
        {
            return RsaKlopt(data, handtekening, SIGN_PUB_MOD_HEX);
        }

        internal static bool RsaKlopt(byte[] data, byte[] handtekening, string modulusHex)
        {
            try
            {
                // Every failure in here returns false instead of throwing: bad hex, a signature of
                // the wrong length, or a failed check.
                using (var rsa = RSA.Create())
                {
                    // Both values are big-endian bytes. {1, 0, 1} is 0x010001 = 65537.
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = HexNaarBytes(modulusHex),
                        Exponent = new byte[] { 1, 0, 1 }
                    });
                    // VerifyData computes the SHA256 hash itself. The signature therefore covers
                    // the decoded token bytes, not the base64 text.
                    return rsa.VerifyData(data, handtekening,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch { return false; }
        }

        /// <summary>De sleutelhash zoals de server hem berekent:
        /// SHA256 over de schoongemaakte sleutel, kleine letters.</summary>
        public static string SleutelHash(string key)
        {
            // Everything except A-Z, a-z and 0-9 is stripped before uppercasing, so "abcd-1234"
            // and "ABCD1234" give the same hash. A null key hashes like an empty string.
            var schoon = Regex.Replace(key ?? "", "[^A-Za-z0-9]", "").ToUpperInvariant();
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(schoon));
                // 32 hash bytes become 64 lowercase hex characters without dashes.
                return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Hoort een ondertekend token bij deze sleutel en deze gebruiker?
        /// </summary>
        public static bool HoortBij(string tokenB64, string sigB64, string key, string gebruiker)
        {
            // Non-null means every check in Uitspraak passed.
            return Uitspraak(tokenB64, sigB64, key, gebruiker) != null;
        }

        /// <summary>Als HoortBij, maar dan de ware uitspraak die de server zelf in het token zet.</summary>
        public static string Uitspraak(string tokenB64, string sigB64, string key, string gebruiker)
        {
            return Uitspraak(tokenB64, sigB64, key, gebruiker, SIGN_PUB_MOD_HEX);
        }

        internal static bool HoortBij(string tokenB64, string sigB64, string key, string gebruiker, string modulusHex)
        {
            return Uitspraak(tokenB64, sigB64, key, gebruiker, modulusHex) != null;
        }

        internal static string Uitspraak(string tokenB64, string sigB64, string key, string gebruiker, string modulusHex)
        {
            try
            {
                // Empty input returns null without reaching the base64 or RSA steps.
                if (string.IsNullOrEmpty(tokenB64) || string.IsNullOrEmpty(sigB64)) return null;
                // JSON-geëscapete schuine strepen terugzetten.
                tokenB64 = tokenB64.Replace("\\/", "/");
                // JSON may escape "/" as "\/", and "/" is part of the base64 alphabet. Without
                // this step FromBase64String throws and the token is rejected.
                sigB64 = sigB64.Replace("\\/", "/");
                var data = Convert.FromBase64String(tokenB64);
                // The signature is checked before any field is read, so all later checks work on
                // signed bytes only.
                if (!RsaKlopt(data, Convert.FromBase64String(sigB64), modulusHex)) return null;

                // key_hash is compared case-insensitively, but username is compared ordinally, so
                // the case of the user name matters.
                var json = Encoding.UTF8.GetString(data);
                // Dun lapje dat aan sleutel, gebruiker, waarheid en seat-registratie vasthangt
                if (!string.Equals(JsonWaarde(json, "key_hash"), SleutelHash(key), StringComparison.OrdinalIgnoreCase))
                    return null;
                // This is a case-insensitive substring match. Only the compact form with no space
                // after the colon counts.
                if (!Bevat(json, "\"valid\":true")) return null;
                if (!Bevat(json, "\"seat_registered\":true")) return null;
                // The result is the full signed JSON, not just a yes or no.
                return string.Equals(JsonWaarde(json, "username"), gebruiker, StringComparison.Ordinal) ? json : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Eén waarde uit een eenvoudig JSON-antwoord: een pragmatische uithaler,
        /// niet bedoeld als algemene JSON-parser.
        /// </summary>
        public static string JsonWaarde(string json, string veld)
        {
            try
            {
                // Null JSON, a missing field or an error always gives "", never null.
                if (json == null) return "";
                // This matches the first occurrence of the field name anywhere in the text,
                // ignoring case, including inside nested objects.
                string naald = "\"" + veld + "\":";
                int i = json.IndexOf(naald, StringComparison.OrdinalIgnoreCase);
                if (i < 0) return "";
                i += naald.Length;
                while (i < json.Length && json[i] == ' ') i++;
                if (i >= json.Length) return "";
                // A quoted value runs up to the next double quote. Escape sequences are left as
                // they are.
                if (json[i] == '"')
                {
                    int eind = json.IndexOf('"', i + 1);
                    return eind > i ? json.Substring(i + 1, eind - i - 1) : "";
                }
                // An unquoted value such as true or 42 runs to the next comma or closing brace and
                // is trimmed, so "ok": true} gives "true".
                int e = i;
                while (e < json.Length && json[e] != ',' && json[e] != '}') e++;
                return json.Substring(i, e - i).Trim();
            }
            catch (Exception) { return ""; }
        }

        private static bool Bevat(string json, string stuk)
        {
            // Null JSON counts as not found.
            return json != null && json.IndexOf(stuk, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
