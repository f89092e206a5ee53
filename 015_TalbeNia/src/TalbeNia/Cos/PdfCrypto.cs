/*
 * Implements the PDF standard security handler for reading and writing. ForReading tests a
 * password against the /Encrypt entries O and U (plus OE and UE from revision 5), accepting it as
 * either the user or the owner password, and keeps the resulting file key. ForWriting draws a new
 * key, builds those entries and returns the dictionary. Both set the revision, AES flag and
 * strength level that Encrypt and Decrypt use afterwards. Below revision 5 a per-object key is
 * derived from the file key plus object number and generation; the private helpers cover the
 * MD5/RC4 key algorithms and the SHA-2/AES hash of revisions 5 and 6.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Standard security handler (ISO 32000-1 par. 7.6.3, ISO 32000-2 par. 7.6.4): RC4 40/128 bit,
    /// AES-128 (V4) en AES-256 (V5, R5 en R6). Sterkte bij schrijven en EncryptionLevel:
    /// 0 = RC4 40, 1 = RC4 128, 2 = AES 128, 3 = AES 256 (R5), 4 = AES 256 (R6).
    /// </summary>
    public sealed class PdfCrypto
    {
        /// <summary>
        /// Fixed 32-byte padding that Opgevuld appends to short passwords and that GebruikerWaarde
        /// hashes or encrypts; it must stay exactly as given or no stored U or O value will match.
        /// </summary>
        private static readonly byte[] Pad =
        {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
        };

        /// <summary>
        /// File key: 5 to 16 bytes for revisions 2 to 4, 32 bytes for revisions 5 and 6; set only
        /// inside ForReading or ForWriting.
        /// </summary>
        private byte[] _key;
        /// <summary>
        /// Revision number; it selects the key, hash and object-key algorithms everywhere below.
        /// </summary>
        private int _r;
        private bool _aes;
        /// <summary>
        /// When true, Encrypt and Decrypt return their input unchanged.
        /// </summary>
        private bool _identity;
        /// <summary>
        /// Strength 0 to 4 as listed in the class summary, reported by EncryptionLevel.
        /// </summary>
        private int _niveau;

        public int Permissions { get; private set; }
        public bool HasUserPassword { get; private set; }
        public bool HasOwnerPassword { get; private set; }

        // ---------------------------------------------------------------------
        // Lezen
        // ---------------------------------------------------------------------

        public static PdfCrypto ForReading(PdfDict enc, byte[] id0, string password, Func<PdfObject, PdfObject> resolve)
        {
            // Only the Standard filter is handled; anything else throws before any entry is read.
            if (enc.NameValue("Filter") != "Standard")
                throw new PdfException("Niet-ondersteunde beveiliging: " + enc.NameValue("Filter"));
            var c = new PdfCrypto();
            int v = enc.IntValue("V", 0);
            c._r = enc.IntValue("R", 2);
            PdfNumber pn = resolve(enc.Get("P")) as PdfNumber;
            // P is kept as a signed 32-bit value: the unchecked cast keeps the low 32 bits, so
            // 4294967292 becomes -4. A missing P gives -1, which has every permission bit set.
            c.Permissions = pn != null ? unchecked((int)pn.Long) : -1;
            // Missing or non-string O and U become empty arrays, which later fail every length
            // check or comparison.
            byte[] o = Bytes(resolve(enc.Get("O")));
            byte[] u = Bytes(resolve(enc.Get("U")));
            // Key length in bytes: V 1 always means 5 bytes; otherwise Length is read in bits,
            // with a default of 40 giving 5, and 128 giving 16.
            int lengte = v == 1 ? 5 : enc.IntValue("Length", 40) / 8;
            // Metadata counts as encrypted unless EncryptMetadata is explicitly a boolean false;
            // for revision 4 and up this changes the key hash input.
            bool metadata = !(resolve(enc.Get("EncryptMetadata")) is PdfBool) || ((PdfBool)resolve(enc.Get("EncryptMetadata"))).Value;

            if (v == 4 || v == 5)
            {
                string cfm = "None";
                PdfDict cf = resolve(enc.Get("CF")) as PdfDict;
                string stmf = enc.NameValue("StmF") ?? "Identity";
                PdfDict filter = cf != null ? resolve(cf.Get(stmf)) as PdfDict : null;
                if (filter != null) cfm = filter.NameValue("CFM") ?? "None";
                // Only StmF is read, and Encrypt and Decrypt apply the outcome to every call.
                // Identity holds when StmF is Identity, the named filter is missing, or its CFM is
                // None.
                c._identity = stmf == "Identity" || cfm == "None";
                c._aes = cfm == "AESV2" || cfm == "AESV3";
                if (filter != null && filter.Get("Length") is PdfNumber && v == 4)
                {
                    int l = filter.IntValue("Length", 16);
                    // A crypt filter Length can be given in bits or bytes: values above 32 are
                    // taken as bits, so 128 becomes 16, while 16 stays 16.
                    lengte = l > 32 ? l / 8 : l;
                }
                if (v == 4 && lengte < 5) lengte = 16;
            }
            // V 5 maps to level 4 for R6 and 3 otherwise; else AES gives 2, a key longer than 5
            // bytes gives 1, and a 5-byte key gives 0.
            c._niveau = v == 5 ? (c._r >= 6 ? 4 : 3) : c._aes ? 2 : lengte > 5 ? 1 : 0;

            byte[] pwd = Wachtwoord(password, c._r);
            if (c._r >= 5)
            {
                byte[] oe = Bytes(resolve(enc.Get("OE"))), ue = Bytes(resolve(enc.Get("UE")));
                // Revision 5 and up need a 48-byte O and U, each a 32-byte hash plus two 8-byte
                // salts, and a 32-byte OE and UE.
                if (o.Length < 48 || u.Length < 48 || oe.Length < 32 || ue.Length < 32)
                    throw new PdfException("Onvolledige /Encrypt-dictionary (V5)");
                // U cut to 48 bytes; it serves as extra hash input for the owner check.
                byte[] u48 = Deel(u, 0, 48);
                c._key = c.SleutelV5(pwd, o, u48, oe, ue);
                if (c._key == null) throw new PdfPasswordException("Onjuist wachtwoord");
                byte[] leeg = new byte[0];
                // The empty password is tried with a blank O in place of the real one, so only U
                // decides. If it does not open the file, a user password exists.
                c.HasUserPassword = c.SleutelV5(leeg, new byte[48], u48, oe, ue) == null;
                // An owner password exists unless the empty password, hashed with O's validation
                // salt, matches O's first 32 bytes.
                c.HasOwnerPassword = !Gelijk(c.HashV5(leeg, Deel(o, 32, 8), u48), o, 32);
            }
            else
            {
                // P as 4 BitConverter bytes, hashed into the key.
                byte[] p = BitConverter.GetBytes(c.Permissions);
                byte[] sleutel = c.GebruikerSleutel(pwd, o, p, id0, lengte, metadata, u);
                if (sleutel == null)
                {
                    // The password failed as user password, so it is treated as owner password:
                    // the padded user password is recovered from O and tried again.
                    byte[] gebruiker = c.GebruikerUitEigenaar(pwd, o, lengte);
                    sleutel = c.GebruikerSleutel(gebruiker, o, p, id0, lengte, metadata, u);
                }
                if (sleutel == null) throw new PdfPasswordException("Onjuist wachtwoord");
                c._key = sleutel;
                c.HasUserPassword = c.GebruikerSleutel(new byte[0], o, p, id0, lengte, metadata, u) == null;
                // Recovering with an empty owner password gives a valid user password only when no
                // owner password was set.
                byte[] uitLeeg = c.GebruikerUitEigenaar(new byte[0], o, lengte);
                c.HasOwnerPassword = c.GebruikerSleutel(uitLeeg, o, p, id0, lengte, metadata, u) == null;
            }
            return c;
        }

        // ---------------------------------------------------------------------
        // Schrijven
        // ---------------------------------------------------------------------

        public static PdfCrypto ForWriting(string owner, string user, int strength, int permissions, byte[] id, out PdfDict encDict)
        {
            if (strength < 0 || strength > 4) throw new PdfException("Onbekende versleutelsterkte " + strength);
            user = user ?? "";
            // An empty owner password falls back to the user password, so O is always derived from
            // some password.
            if (string.IsNullOrEmpty(owner)) owner = user;
            var c = new PdfCrypto { _niveau = strength, Permissions = permissions, _aes = strength >= 2 };
            // Strength to revision: 0 to 2, 1 to 3, 2 to 4, 3 to 5, 4 to 6.
            c._r = strength == 0 ? 2 : strength == 1 ? 3 : strength == 2 ? 4 : strength == 3 ? 5 : 6;
            c.HasUserPassword = user.Length > 0;
            c.HasOwnerPassword = owner.Length > 0;
            encDict = new PdfDict();
            encDict.Set("Filter", new PdfName("Standard"));
            byte[] up = Wachtwoord(user, c._r), op = Wachtwoord(owner, c._r);
            byte[] p = BitConverter.GetBytes(permissions);

            if (c._r >= 5)
            {
                c._key = Willekeurig(32);
                // In each 16-byte salt, the first 8 bytes validate the password and the last 8
                // derive the key that wraps the file key.
                byte[] uSalt = Willekeurig(16), oSalt = Willekeurig(16);
                // U is the validation hash followed by all 16 salt bytes, 48 bytes in total.
                byte[] u = Samen(c.HashV5(up, Deel(uSalt, 0, 8), new byte[0]), uSalt);
                // The 32-byte file key is two whole AES blocks, so CBC with a zero IV needs no
                // padding.
                byte[] ue = Aes(c.HashV5(up, Deel(uSalt, 8, 8), new byte[0]), new byte[16], c._key, true, CipherMode.CBC);
                // The O hashes take the full 48-byte U as extra input, so U must be built first;
                // ForReading passes u48 in the same place.
                byte[] o = Samen(c.HashV5(op, Deel(oSalt, 0, 8), u), oSalt);
                byte[] oe = Aes(c.HashV5(op, Deel(oSalt, 8, 8), u), new byte[16], c._key, true, CipherMode.CBC);
                // Perms block: 4 permission bytes, four 0xFF bytes, four fixed marker bytes and
                // four random bytes, encrypted below as one ECB block with the file key.
                byte[] perms = new byte[16];
                Array.Copy(p, perms, 4);
                perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
                perms[8] = (byte)'T'; perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';
                Array.Copy(Willekeurig(4), 0, perms, 12, 4);
                encDict.Set("V", new PdfNumber(5));
                encDict.Set("R", new PdfNumber(c._r));
                encDict.Set("Length", new PdfNumber(256));
                encDict.Set("CF", Cf("AESV3", 32));
                encDict.Set("StmF", new PdfName("StdCF"));
                encDict.Set("StrF", new PdfName("StdCF"));
                encDict.Set("O", new PdfString(o, true));
                encDict.Set("U", new PdfString(u, true));
                encDict.Set("OE", new PdfString(oe, true));
                encDict.Set("UE", new PdfString(ue, true));
                encDict.Set("P", new PdfNumber(permissions));
                encDict.Set("Perms", new PdfString(Aes(c._key, null, perms, true, CipherMode.ECB), true));
            }
            else
            {
                // A 40-bit key for revision 2, otherwise 128 bits.
                int lengte = c._r == 2 ? 5 : 16;
                // O is built before the key because the key hash includes O.
                byte[] o = c.EigenaarWaarde(op, up, lengte);
                // Metadata is always treated as encrypted when writing, so no 0xFF bytes enter the
                // key hash.
                c._key = c.Sleutel(up, o, p, id, lengte, true);
                byte[] u = c.GebruikerWaarde(c._key, id);
                // V is 1 for R2, 2 for R3 and 4 for R4.
                encDict.Set("V", new PdfNumber(c._r == 2 ? 1 : c._r == 3 ? 2 : 4));
                encDict.Set("R", new PdfNumber(c._r));
                encDict.Set("Length", new PdfNumber(lengte * 8));
                // Only revision 4 gets a crypt filter, naming AESV2 for both streams and strings.
                if (c._r == 4)
                {
                    encDict.Set("CF", Cf("AESV2", 16));
                    encDict.Set("StmF", new PdfName("StdCF"));
                    encDict.Set("StrF", new PdfName("StdCF"));
                }
                encDict.Set("O", new PdfString(o, true));
                encDict.Set("U", new PdfString(u, true));
                encDict.Set("P", new PdfNumber(permissions));
            }
            return c;
        }

        private static PdfDict Cf(string cfm, int lengte)
        {
            var std = new PdfDict();
            std.Set("Type", new PdfName("CryptFilter"));
            std.Set("CFM", new PdfName(cfm));
            std.Set("AuthEvent", new PdfName("DocOpen"));
            std.Set("Length", new PdfNumber(lengte));
            var cf = new PdfDict();
            cf.Set("StdCF", std);
            return cf;
        }

        // ---------------------------------------------------------------------
        // Versleutelen en ontsleutelen van strings en streams
        // ---------------------------------------------------------------------

        public byte[] Encrypt(byte[] data, int num, int gen)
        {
            if (_identity || data == null) return data;
            byte[] k = ObjectSleutel(num, gen);
            // RC4 is the same operation in both directions.
            if (!_aes) return Rc4(k, data);
            byte[] iv = Willekeurig(16);
            // A random 16-byte IV goes in front, and PKCS7 padding makes 10 plaintext bytes into
            // 16 IV bytes plus 16 cipher bytes.
            return Samen(iv, Aes(k, iv, data, true, CipherMode.CBC, PaddingMode.PKCS7));
        }

        public byte[] Decrypt(byte[] data, int num, int gen)
        {
            if (_identity || data == null) return data;
            byte[] k = ObjectSleutel(num, gen);
            if (!_aes) return Rc4(k, data);
            // Input that cannot hold an IV plus one padded block is handled separately: below 16
            // bytes it yields an empty result, otherwise it is decrypted without removing padding.
            if (data.Length < 32 || data.Length % 16 != 0) return data.Length < 16 ? new byte[0] : Ontsleutel(k, data, PaddingMode.None);
            // If the PKCS7 padding is rejected, the data is decrypted again and returned with the
            // padding left in place.
            try { return Ontsleutel(k, data, PaddingMode.PKCS7); }
            catch (CryptographicException) { return Ontsleutel(k, data, PaddingMode.None); }
        }

        private static byte[] Ontsleutel(byte[] k, byte[] data, PaddingMode padding)
        {
            // Bytes after the IV are cut down to whole blocks: 45 bytes give a 16-byte IV and a
            // 16-byte body, and the last 13 bytes are ignored.
            int lengte = (data.Length - 16) / 16 * 16;
            return Aes(k, Deel(data, 0, 16), Deel(data, 16, lengte), false, CipherMode.CBC, padding);
        }

        /// <summary>1 = toegestaan, 0 = niet toegestaan, 4 = niet versleuteld.</summary>
        public static int PermissionState(PdfCrypto crypto, int bit)
        {
            // Without a crypto object the answer is 4 for any bit.
            if (crypto == null) return 4;
            return (crypto.Permissions & bit) != 0 ? 1 : 0;
        }

        public static int EncryptionLevel(PdfCrypto crypto)
        {
            return crypto == null ? 0 : crypto._niveau;
        }

        private byte[] ObjectSleutel(int num, int gen)
        {
            // Revisions 5 and 6 use the file key for every object.
            if (_r >= 5) return _key;
            byte[] b = new byte[_key.Length + 5 + (_aes ? 4 : 0)];
            Array.Copy(_key, b, _key.Length);
            int i = _key.Length;
            // The three low bytes of the object number and the two low bytes of the generation
            // follow the key, low byte first; AES appends four fixed bytes.
            b[i] = (byte)num; b[i + 1] = (byte)(num >> 8); b[i + 2] = (byte)(num >> 16);
            b[i + 3] = (byte)gen; b[i + 4] = (byte)(gen >> 8);
            if (_aes) { b[i + 5] = 0x73; b[i + 6] = 0x41; b[i + 7] = 0x6C; b[i + 8] = 0x54; }
            // The MD5 result is cut to the key length plus 5, capped at 16: a 5-byte key gives 10
            // bytes and a 16-byte key gives 16.
            return Deel(Md5(b), 0, Math.Min(_key.Length + 5, 16));
        }

        // ---------------------------------------------------------------------
        // R2-R4: algoritmen 2 tot en met 7
        // ---------------------------------------------------------------------

        private static byte[] Opgevuld(byte[] pwd)
        {
            byte[] b = new byte[32];
            int n = Math.Min(pwd.Length, 32);
            Array.Copy(pwd, b, n);
            // Passwords are cut to 32 bytes and filled from Pad; a 3-byte password gets the first
            // 29 Pad bytes.
            Array.Copy(Pad, 0, b, n, 32 - n);
            return b;
        }

        private byte[] Sleutel(byte[] pwd, byte[] o, byte[] p, byte[] id0, int lengte, bool metadata)
        {
            // Hash input order is padded password, first 32 bytes of O, P bytes, first file ID,
            // then four 0xFF bytes only when revision is 4 or up and metadata is not encrypted.
            byte[] invoer = Samen(Opgevuld(pwd), Deel(o, 0, 32), p, id0 ?? new byte[0],
                                  _r >= 4 && !metadata ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF } : new byte[0]);
            byte[] h = Md5(invoer);
            // From revision 3, MD5 is applied 50 more times, each to the first lengte bytes of the
            // previous hash.
            if (_r >= 3) for (int i = 0; i < 50; i++) h = Md5(Deel(h, 0, lengte));
            return Deel(h, 0, lengte);
        }

        private byte[] GebruikerWaarde(byte[] sleutel, byte[] id0)
        {
            // Revision 2 stores U as RC4 of Pad under the file key.
            if (_r == 2) return Rc4(sleutel, Pad);
            byte[] h = Md5(Samen(Pad, id0 ?? new byte[0]));
            // Twenty RC4 passes with the key XORed by 0 to 19, where pass 0 uses the key itself.
            // Sixteen zero bytes then bring U to 32 bytes, of which only the first 16 are
            // compared.
            for (int i = 0; i < 20; i++) h = Rc4(Xor(sleutel, i), h);
            return Samen(h, new byte[16]);
        }

        private byte[] EigenaarWaarde(byte[] eigenaar, byte[] gebruiker, int lengte)
        {
            // The RC4 key comes from the owner password alone; the padded user password is then
            // encrypted once with it and, from revision 3, again with the key XORed by 1 to 19.
            byte[] h = Md5(Opgevuld(eigenaar));
            if (_r >= 3) for (int i = 0; i < 50; i++) h = Md5(h);
            byte[] k = Deel(h, 0, lengte);
            byte[] o = Rc4(k, Opgevuld(gebruiker));
            if (_r >= 3) for (int i = 1; i < 20; i++) o = Rc4(Xor(k, i), o);
            return o;
        }

        /// <summary>Sleutel als het gebruikerswachtwoord klopt, anders null.</summary>
        private byte[] GebruikerSleutel(byte[] pwd, byte[] o, byte[] p, byte[] id0, int lengte, bool metadata, byte[] u)
        {
            byte[] k = Sleutel(pwd, o, p, id0, lengte, metadata);
            // Revision 2 compares all 32 bytes, later revisions only the first 16, because the
            // tail of U is filler.
            return Gelijk(GebruikerWaarde(k, id0), u, _r == 2 ? 32 : 16) ? k : null;
        }

        private byte[] GebruikerUitEigenaar(byte[] eigenaar, byte[] o, int lengte)
        {
            byte[] h = Md5(Opgevuld(eigenaar));
            if (_r >= 3) for (int i = 0; i < 50; i++) h = Md5(h);
            byte[] k = Deel(h, 0, lengte);
            byte[] u = Deel(o, 0, 32);
            if (_r == 2) return Rc4(k, u);
            // RC4 is its own inverse, so running the passes of EigenaarWaarde backwards from 19 to
            // 0 recovers the padded user password; Opgevuld leaves this 32-byte result unchanged.
            for (int i = 19; i >= 0; i--) u = Rc4(Xor(k, i), u);
            return u;
        }

        // ---------------------------------------------------------------------
        // R5/R6: AES-256
        // ---------------------------------------------------------------------

        private byte[] SleutelV5(byte[] pwd, byte[] o, byte[] u48, byte[] oe, byte[] ue)
        {
            // Owner check first: a hash with O's validation salt (bytes 32 to 39) and U as extra
            // input must equal O's first 32 bytes; on a match OE is decrypted under the hash made
            // with the key salt (bytes 40 to 47).
            if (o.Length >= 48 && Gelijk(HashV5(pwd, Deel(o, 32, 8), u48), o, 32))
                return Aes(HashV5(pwd, Deel(o, 40, 8), u48), new byte[16], Deel(oe, 0, 32), false, CipherMode.CBC);
            // User check: the same steps with U's salts, no extra input, and UE.
            if (Gelijk(HashV5(pwd, Deel(u48, 32, 8), new byte[0]), u48, 32))
                return Aes(HashV5(pwd, Deel(u48, 40, 8), new byte[0]), new byte[16], Deel(ue, 0, 32), false, CipherMode.CBC);
            return null;
        }

        /// <summary>R5: SHA-256; R6: algoritme 2.B.</summary>
        private byte[] HashV5(byte[] pwd, byte[] salt, byte[] udata)
        {
            byte[] k;
            using (var sha = SHA256.Create()) k = sha.ComputeHash(Samen(pwd, salt, udata));
            // Revision 5 uses the single SHA-256 hash.
            if (_r < 6) return k;
            for (int ronde = 0; ; ronde++)
            {
                byte[] blok = Samen(pwd, k, udata);
                // Each round repeats password, K and extra input 64 times, so the length is a
                // multiple of 64 and AES without padding accepts it.
                byte[] k1 = new byte[blok.Length * 64];
                for (int i = 0; i < 64; i++) Array.Copy(blok, 0, k1, i * blok.Length, blok.Length);
                // AES-128 in CBC mode, with the key taken from K's first 16 bytes and the IV from
                // the next 16.
                byte[] e = Aes(Deel(k, 0, 16), Deel(k, 16, 16), k1, true, CipherMode.CBC);
                int som = 0;
                for (int i = 0; i < 16; i++) som += e[i];
                // The sum of the first 16 bytes of e, taken mod 3, picks SHA-256, SHA-384 or
                // SHA-512, so K can be 32, 48 or 64 bytes long.
                HashAlgorithm h = som % 3 == 0 ? (HashAlgorithm)SHA256.Create() : som % 3 == 1 ? SHA384.Create() : (HashAlgorithm)SHA512.Create();
                using (h) k = h.ComputeHash(e);
                // At least 64 rounds (0 to 63) always run; after that the loop stops once the last
                // byte of e is at most ronde minus 31.
                if (ronde >= 63 && e[e.Length - 1] <= ronde + 1 - 32) break;
            }
            // Only the first 32 bytes are returned, whatever hash produced K.
            return Deel(k, 0, 32);
        }

        private static byte[] Wachtwoord(string pwd, int r)
        {
            pwd = pwd ?? "";
            if (r >= 5)
            {
                // From revision 5 the password is NFKC-normalised, encoded as UTF-8 and cut to 127
                // bytes.
                byte[] b = Encoding.UTF8.GetBytes(pwd.Normalize(NormalizationForm.FormKC));
                return b.Length > 127 ? Deel(b, 0, 127) : b;
            }
            // Earlier revisions use the PdfText.Latin1 bytes; Opgevuld later cuts them to 32.
            return PdfText.Latin1.GetBytes(pwd);
        }

        // ---------------------------------------------------------------------
        // Bouwstenen
        // ---------------------------------------------------------------------

        private static byte[] Bytes(PdfObject o)
        {
            PdfString s = o as PdfString;
            return s != null ? s.Bytes : new byte[0];
        }

        private static byte[] Md5(byte[] b)
        {
            using (var md5 = MD5.Create()) return md5.ComputeHash(b);
        }

        private static byte[] Rc4(byte[] sleutel, byte[] data)
        {
            // Each call builds a fresh state, so calls do not affect each other and the same call
            // both encrypts and decrypts; the key must be non-empty because of the modulo.
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + sleutel[i % sleutel.Length]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
            }
            byte[] uit = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + s[i]) & 0xFF;
                byte t = s[i]; s[i] = s[j]; s[j] = t;
                uit[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
            }
            return uit;
        }

        private static byte[] Aes(byte[] sleutel, byte[] iv, byte[] data, bool versleutel, CipherMode modus,
                                  PaddingMode padding = PaddingMode.None)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = sleutel;
                aes.Mode = modus;
                aes.Padding = padding;
                // No IV is set for ECB, where the argument is null.
                if (iv != null) aes.IV = iv;
                using (ICryptoTransform t = versleutel ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return t.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private static byte[] Xor(byte[] sleutel, int waarde)
        {
            byte[] k = new byte[sleutel.Length];
            // Every key byte is XORed with the low byte of waarde; a value of 0 yields a plain
            // copy.
            for (int i = 0; i < k.Length; i++) k[i] = (byte)(sleutel[i] ^ waarde);
            return k;
        }

        private static byte[] Willekeurig(int n)
        {
            byte[] b = new byte[n];
            // Salts, keys, IVs and Perms filler come from the cryptographic random generator.
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        private static byte[] Deel(byte[] b, int start, int lengte)
        {
            // Ranges running past the end are clamped: 8 bytes from offset 8 of a 10-byte array
            // give 2 bytes, and a start past the end gives an empty array.
            byte[] d = new byte[Math.Max(0, Math.Min(lengte, b.Length - start))];
            if (d.Length > 0) Array.Copy(b, start, d, 0, d.Length);
            return d;
        }

        private static byte[] Samen(params byte[][] delen)
        {
            int n = 0;
            foreach (byte[] d in delen) n += d.Length;
            byte[] b = new byte[n];
            int p = 0;
            // Parts are concatenated in argument order.
            foreach (byte[] d in delen) { Array.Copy(d, 0, b, p, d.Length); p += d.Length; }
            return b;
        }

        private static bool Gelijk(byte[] a, byte[] b, int n)
        {
            // Returns false when either array is null or shorter than n, so a short O or U never
            // validates.
            if (a == null || b == null || a.Length < n || b.Length < n) return false;
            for (int i = 0; i < n; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
