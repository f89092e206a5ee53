/*
 * Seals a secret under the organisation password and opens it again using encrypt-then-MAC.
 * Verzegel draws a random salt and IV, derives separate AES and HMAC keys through Sleutels, and
 * encrypts with AES-CBC. It returns Base64 of the magic marker, salt, round count, IV, ciphertext
 * and an HMAC-SHA256 tag over all the preceding bytes. Ontzegel parses the same layout, rederives
 * the keys from the stored salt and round count, verifies the tag before decrypting, and returns
 * null on every failure.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// Verzegelen en openen van een secret met het organisatiewachtwoord.
    /// </summary>
    public static class Zegel
    {
        /// <summary>
        /// Four-byte marker at the front of every sealed text; Ontzegel rejects any text whose
        /// first four bytes differ.
        /// </summary>
        private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("FOS1");

        /// <summary>Verzegelt het secret tot een tekst die op een regel past.</summary>
        public static string Verzegel(byte[] geheim, string wachtwoord)
        {
            // A fresh salt and IV on every call mean that sealing the same secret twice produces
            // different texts.
            byte[] zout = new byte[16];
            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(zout);
                rng.GetBytes(iv);
            }

            byte[] kEnc, kMac;
            Sleutels(wachtwoord, zout, Organisatiewachtwoord.Ronden, out kEnc, out kMac);

            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Key = kEnc;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(geheim, 0, geheim.Length);
            }

            // The layout is magic at bytes 0–3, salt at 4–19, rounds at 20–23, IV at 24–39 and
            // ciphertext from byte 40 onward. Ontzegel reads these same fixed offsets, and both
            // sides store the round count in BitConverter's machine byte order.
            byte[] deel = Samen(MAGIC, zout, BitConverter.GetBytes(Organisatiewachtwoord.Ronden),
                                iv, cipher);
            byte[] tag;
            using (HMACSHA256 mac = new HMACSHA256(kMac))
                tag = mac.ComputeHash(deel);

            return Convert.ToBase64String(Samen(deel, tag));
        }

        /// <summary>Geeft het geopende secret, of null als de tekst onherkenbaar
        /// is of het wachtwoord niet klopt.</summary>
        public static byte[] Ontzegel(string verzegeld, string wachtwoord)
        {
            try
            {
                byte[] alles = Convert.FromBase64String(verzegeld);
                // 88 bytes is the 40-byte header, one 16-byte cipher block and the 32-byte tag.
                // PKCS7 always produces at least one block, even for an empty secret.
                if (alles.Length < 4 + 16 + 4 + 16 + 16 + 32) return null;
                for (int i = 0; i < 4; i++) if (alles[i] != MAGIC[i]) return null;

                byte[] zout = Deel(alles, 4, 16);
                int ronden = BitConverter.ToInt32(alles, 20);
                // The round count is read from the text itself, so bounding it stops a crafted
                // value from forcing a huge or trivial key derivation.
                if (ronden < 10000 || ronden > 5000000) return null;
                byte[] iv = Deel(alles, 24, 16);
                byte[] cipher = Deel(alles, 40, alles.Length - 40 - 32);
                byte[] tag = Deel(alles, alles.Length - 32, 32);

                byte[] kEnc, kMac;
                Sleutels(wachtwoord, zout, ronden, out kEnc, out kMac);

                // Eerst de echtheid, dan pas het ontsleutelen. Een omgekeerde volgorde
                // opent een padding-orakel.
                byte[] dez = Deel(alles, 0, alles.Length - 32);
                byte[] bekend;
                using (HMACSHA256 mac = new HMACSHA256(kMac))
                    bekend = mac.ComputeHash(dez);
                // A wrong password gives a different kMac, so the tag check fails and null is
                // returned before any decryption happens.
                if (!Gelijk(tag, bekend)) return null;

                using (Aes aes = Aes.Create())
                {
                    aes.Key = kEnc;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                        return dec.TransformFinalBlock(cipher, 0, cipher.Length);
                }
            }
            catch (Exception)
            {
                // Bad Base64, a null text and decryption errors all end here as null, so a caller
                // cannot tell a wrong password from a damaged text.
                return null;
            }
        }

        private static void Sleutels(string wachtwoord, byte[] zout, int ronden,
                                     out byte[] kEnc, out byte[] kMac)
        {
            // Normalising first means that "Aap-Bos" and " aap bos " derive the same keys.
            string genormaliseerd = Organisatiewachtwoord.Normaliseer(wachtwoord);
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(genormaliseerd), zout, ronden,
                HashAlgorithmName.SHA256))
            {
                // PBKDF2 with SHA-256 yields 64 bytes. The first 32 become the AES-256 key and the
                // last 32 the HMAC key, so the two keys never share bytes.
                byte[] all = kdf.GetBytes(64);
                kEnc = Deel(all, 0, 32);
                kMac = Deel(all, 32, 32);
            }
        }

        private static bool Gelijk(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int v = 0;
            // OR-ing every XOR difference and testing only once at the end takes the same time
            // wherever the first mismatch lies.
            for (int i = 0; i < a.Length; i++) v |= a[i] ^ b[i];
            return v == 0;
        }

        private static byte[] Deel(byte[] b, int van, int n)
        {
            byte[] o = new byte[n];
            Buffer.BlockCopy(b, van, o, 0, n);
            return o;
        }

        private static byte[] Samen(params byte[][] delen)
        {
            int n = 0;
            foreach (byte[] d in delen) n += d.Length;
            byte[] o = new byte[n];
            int pos = 0;
            foreach (byte[] d in delen)
            {
                Buffer.BlockCopy(d, 0, o, pos, d.Length);
                pos += d.Length;
            }
            return o;
        }
    }
}
