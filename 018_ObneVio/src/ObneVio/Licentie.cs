using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace ObneVio
{
    /// <summary>
    /// De inhoud van een licentiebewijs: verloopdatum, extra functies, aantal computers,
    /// de korte sleutel, het e-mailadres en het product.
    /// </summary>
    public class Licentiebewijs
    {
        /// <summary>Einddatum van het bewijs. Null betekent: altijd geldig.</summary>
        public DateTime? Verloopt;
        /// <summary>
        /// De extra functies die het bewijs ontgrendelt: bit (nummer - 1).
        /// </summary>
        public int FeatureBits;

        /// <summary>De sleutel in de vorm FBR-XXXXX-XXXXX-XXXXX, met de koppeltekens.</summary>
        public string Sleutel = "";
        /// <summary>Het e-mailadres in het bewijs.</summary>
        public string Email = "";
        /// <summary>Het product in het bewijs (creator of sendready).</summary>
        public string Product = "creator";
        /// <summary>Tot hoeveel computers tegelijk; minstens 1.</summary>
        public int Seats = 1;
        /// <summary>De extra onderdelen naar de menselijke slugs, komma-gescheiden.</summary>
        public string FeatureSlugs = "";

        /// <summary>
        /// "2" bij meer dan één computer, anders "1".
        /// </summary>
        public string LicentieType
        {
            // Only the seat count decides the type. Feature bits and product play no part.
            get { return Seats > 1 ? "2" : "1"; }
        }

        public bool Verlopen
        {
            // Compares dates only, in local time, so the licence stays valid through the whole
            // expiry day.
            get { return Verloopt.HasValue && Verloopt.Value.Date < DateTime.Now.Date; }
        }

        /// <summary>Of het bewijs deze extra functie ontgrendelt (nummers 1 tot en met 16).</summary>
        public bool HeeftFeature(int nummer)
        {
            // Number n uses bit n-1: number 7 is bit 6, mask 0x40. Only 16 bits are stored in the
            // proof, hence 1 to 16.
            return nummer >= 1 && nummer <= 16 && (FeatureBits & (1 << (nummer - 1))) != 0;
        }
    }

    /// <summary>
    /// Het bewijs zoals de klant het doorkrijgt: een code die begint met FBRLIC, in Base32,
    /// met een Ed25519-handtekening over de inhoud.
    /// </summary>
    public static class EvrizaLicentiebewijs
    {
        public const string PREFIX = "FBRLIC";

        /// <summary>Per feature-bit het nummer van de functie en de menselijke
        /// slug die in het bewijs staat. Nieuwe onderdelen achteraan.</summary>
        private static readonly int[]      FeatureNummers = { 7, 8, 9 };
        /// <summary>
        /// Parallel to FeatureNummers: index i pairs number and slug. Numbers 7, 8 and 9 give masks
        /// 0x40, 0x80 and 0x100.
        /// </summary>
        private static readonly string[]   FeatureNamen   = { "sets", "sendready", "toadres" };
        private const string PUBLIEKE_SLEUTEL = "";
        private const byte VERSIE = 2;

        /// <summary>
        /// An Ed25519 signature is always 64 bytes.
        /// </summary>
        private const int HANDTEKENING_LENGTE = 64;
        /// <summary>Aantal tekens van de korte sleutel: FBR plus 15 tekens.</summary>
        private const int SLEUTEL_LENGTE      = 18;

        /// <summary>
        /// Of er een publieke sleutel is om bewijzen mee te controleren.
        /// </summary>
        public static bool Actief
        {
            get { return PUBLIEKE_SLEUTEL.Length > 0; }
        }

        public static bool IsBewijs(string code)
        {
            if (string.IsNullOrEmpty(code)) return false;
            // Checks only the prefix, not the signature or content.
            return Normaliseer(code).StartsWith(PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// Houdt alleen letters en cijfers over, in hoofdletters, zodat streepjes en spaties
        /// in de ingevoerde code niet uitmaken.
        /// </summary>
        public static string Normaliseer(string ruw)
        {
            if (string.IsNullOrEmpty(ruw)) return "";
            var sb = new StringBuilder(ruw.Length);
            foreach (char c in ruw)
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits. Base32.Decodeer
                // rejects those later.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Leest het bewijs met de ingebouwde publieke sleutel; null als die er niet is.
        /// </summary>
        public static Licentiebewijs Lees(string code)
        {
            // Without a built-in public key every code reads as invalid.
            if (!Actief) return null;
            return Lees(code, PUBLIEKE_SLEUTEL);
        }

        /// <summary>
        /// Leest het bewijs. Geeft null terug als er iets niet klopt: verkeerd begin,
        /// afgekapt, gewijzigd of niet ondertekend bij deze publieke sleutel.
        /// </summary>
        public static Licentiebewijs Lees(string code, string publiekeSleutelBase64)
        {
            try
            {
                string schoon = Normaliseer(code);
                if (!schoon.StartsWith(PREFIX, StringComparison.Ordinal)) return null;

                byte[] ruw = Base32.Decodeer(schoon.Substring(PREFIX.Length));
                // 88 bytes leaves at least 24 bytes of body after the signature. Ontleed still
                // demands at least 29.
                if (ruw == null || ruw.Length < 88)
                    return null;

                // The last 64 bytes are the signature. Everything before them is the signed body.
                int inhoudLength = ruw.Length - HANDTEKENING_LENGTE;
                byte[] inhoud = new byte[inhoudLength];
                byte[] handtekening = new byte[HANDTEKENING_LENGTE];
                Buffer.BlockCopy(ruw, 0, inhoud, 0, inhoudLength);
                Buffer.BlockCopy(ruw, inhoudLength, handtekening, 0, HANDTEKENING_LENGTE);

                // Invalid Base64 throws here and ends up as null through the catch.
                byte[] publiek = Convert.FromBase64String(publiekeSleutelBase64);
                if (publiek.Length != 32) return null;

                // The signature is checked before parsing, so Ontleed only ever sees signed bytes.
                if (!Controleer(inhoud, handtekening, publiek)) return null;
                return Ontleed(inhoud);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Body layout: [0] version, [1] product (2 or other), [2..3] feature bits, [4..7] date as
        /// a yyyymmdd number with 0 for no end date, [8..9] seats, all big-endian, then [10..27] 18
        /// ASCII key characters, [28] email length in bytes, then the UTF-8 email. Nothing may
        /// follow it.
        /// </summary>
        private static Licentiebewijs Ontleed(byte[] body)
        {
            if (body[0] != VERSIE) return null;

            int sleutelLength = SLEUTEL_LENGTE;
            if (body.Length < 10 + sleutelLength + 1) return null;

            var b = new Licentiebewijs();
            b.Product       = body[1] == 2 ? "sendready" : "creator";
            b.FeatureBits   = Lees16(body, 2);
            int datumGetal  = Lees32(body, 4);
            b.Seats         = Lees16(body, 8);
            // A stored seat count of 0 is read as 1.
            if (b.Seats < 1) b.Seats = 1;

            // De sleutel moet met FBR beginnen en wordt met koppeltekens weergegeven.
            b.Sleutel = Encoding.ASCII.GetString(body, 10, sleutelLength);
            if (!b.Sleutel.StartsWith("FBR", StringComparison.Ordinal)) return null;
            // FBRAAAAABBBBBCCCCC becomes FBR-AAAAA-BBBBB-CCCCC.
            b.Sleutel = "FBR-" + b.Sleutel.Substring(3, 5) + "-" + b.Sleutel.Substring(8, 5) + "-"
                              + b.Sleutel.Substring(13, 5);

            int emailLength = body[10 + sleutelLength];
            // The email length must exactly fill the rest of the body. Extra trailing bytes reject
            // the whole proof.
            if (11 + sleutelLength + emailLength != body.Length) return null;
            b.Email = Encoding.UTF8.GetString(body, 11 + sleutelLength, emailLength);

            if (datumGetal != 0)
            {
                // Number = year*10000 + month*100 + day. Month 7 and day 3 end in 0703, and the
                // first four digits are the year.
                int jaar = datumGetal / 10000, maand = (datumGetal / 100) % 100, dag = datumGetal % 100;
                if (jaar < 2000 || jaar > 2999 || maand < 1 || maand > 12 || dag < 1 || dag > 31) return null;
                // A day that passes the range check but does not exist in that month, such as 31
                // in a 30-day month, makes DateTime throw, and the proof is rejected.
                try { b.Verloopt = new DateTime(jaar, maand, dag); } catch (ArgumentOutOfRangeException) { return null; }
            }

            // Alleen de bekende functies, in de volgorde van FeatureNamen.
            var csv = new StringBuilder();
            // Bits without an entry in FeatureNummers stay in FeatureBits but never appear in
            // FeatureSlugs.
            for (int i = 0; i < FeatureNummers.Length; i++)
                if (b.HeeftFeature(FeatureNummers[i]))
                {
                    if (csv.Length > 0) csv.Append(',');
                    csv.Append(FeatureNamen[i]);
                }
            b.FeatureSlugs = csv.ToString();
            return b;
        }

        /// <summary>
        /// Zet komma-gescheiden slugs om naar feature-bits. Onbekende namen worden genegeerd.
        /// </summary>
        public static int BitsUitSlugs(string csv)
        {
            int bits = 0;
            if (string.IsNullOrEmpty(csv)) return 0;
            foreach (string deel in csv.Split(','))
            {
                string onderdeel = deel.Trim();
                // Matching ignores case and spaces around each part: "sets, TOADRES" gives 0x40 |
                // 0x100 = 0x140.
                for (int i = 0; i < FeatureNamen.Length; i++)
                    if (string.Equals(onderdeel, FeatureNamen[i], StringComparison.OrdinalIgnoreCase))
                        bits |= 1 << (FeatureNummers[i] - 1);
            }
            return bits;
        }

        /// <summary>
        /// Must stay the inverse of the split in Ontleed.
        /// </summary>
        private static int DatumGetal(DateTime d) { return d.Year * 10000 + d.Month * 100 + d.Day; }

        /// <summary>
        /// Maakt het bewijs: zelfde indeling als in Lees, met e-mailadres, verloopdatum,
        /// feature-bits en korte sleutel uit b, afgesloten met de handtekening over de rest.
        /// priveSleutel is de 32-byte privesleutel van het sleutelpaar.
        /// </summary>
        public static string Maak(Licentiebewijs b, byte[] priveSleutel)
        {
            if (b == null || priveSleutel == null || priveSleutel.Length != 32)
                throw new ArgumentException("Geen bruikbare privesleutel.");

            // Normaliseer drops the hyphens, so FBR-XXXXX-XXXXX-XXXXX must leave exactly 18
            // characters.
            string key = Normaliseer(b.Sleutel);
            if (key.Length != SLEUTEL_LENGTE || !key.StartsWith("FBR", StringComparison.Ordinal))
                throw new ArgumentException("De korte sleutel hoort FBR-XXXXX-XXXXX-XXXXX te zijn.");
            int sleutelLength = SLEUTEL_LENGTE;

            byte[] email = Encoding.UTF8.GetBytes(b.Email ?? "");
            // The length is stored in one byte. Keeping it at 200 or below stays within that byte.
            if (email.Length > 200) throw new ArgumentException("E-mailadres te lang voor een bewijs.");

            var ruw = new byte[11 + sleutelLength + email.Length];
            ruw[0] = VERSIE;
            // An exact match on the product name gives 2. Every other value, including null, is
            // stored as 1.
            ruw[1] = (byte)(b.Product == "sendready" ? 2 : 1);
            // Only the low 16 bits of FeatureBits and of Seats are stored.
            Zet16(ruw, 2, b.FeatureBits);
            int datum = b.Verloopt.HasValue ? DatumGetal(b.Verloopt.Value) : 0;
            Zet32(ruw, 4, datum);
            Zet16(ruw, 8, b.Seats < 1 ? 1 : b.Seats);
            Encoding.ASCII.GetBytes(key, 0, sleutelLength, ruw, 10);
            ruw[10 + sleutelLength] = (byte)email.Length;
            Buffer.BlockCopy(email, 0, ruw, 11 + sleutelLength, email.Length);

            byte[] hand = Onderteken(ruw, priveSleutel);

            var geheel = new byte[ruw.Length + hand.Length];
            Buffer.BlockCopy(ruw, 0, geheel, 0, ruw.Length);
            Buffer.BlockCopy(hand, 0, geheel, ruw.Length, hand.Length);
            // Result is the prefix plus Base32 of body and signature: 29 + email bytes + 64 bytes.
            return PREFIX + Base32.Codeer(geheel);
        }

        /// <summary>De publieke sleutel (Base64) die bij deze privesleutel hoort.</summary>
        public static string PubliekUitPrive(byte[] prive)
        {
            return Convert.ToBase64String(PubliekeHelft(prive));
        }

        /// <summary>Een nieuw sleutelpaar in Base64: eerst de privesleutel, dan de publieke.</summary>
        public static string[] NieuwSleutelpaar()
        {
            byte[] prive, publiek;
            MaakPaar(out prive, out publiek);
            return new[] { Convert.ToBase64String(prive), Convert.ToBase64String(publiek) };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static bool Controleer(byte[] body, byte[] sig, byte[] publiek)
        {
            try
            {
                var sleutel = new Ed25519PublicKeyParameters(publiek, 0);
                var controle = new Ed25519Signer();
                // false initialises the signer for verification, true in Onderteken for signing.
                controle.Init(false, sleutel);
                controle.BlockUpdate(body, 0, body.Length);
                return controle.VerifySignature(sig);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static byte[] Onderteken(byte[] body, byte[] prive)
        {
            var sleutel = new Ed25519PrivateKeyParameters(prive, 0);
            var ondert = new Ed25519Signer();
            ondert.Init(true, sleutel);
            ondert.BlockUpdate(body, 0, body.Length);
            return ondert.GenerateSignature();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static byte[] PubliekeHelft(byte[] prive)
        {
            var sleutel = new Ed25519PrivateKeyParameters(prive, 0);
            return sleutel.GeneratePublicKey().GetEncoded();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void MaakPaar(out byte[] prive, out byte[] publiek)
        {
            var willekeurig = new SecureRandom();
            var generator = new Org.BouncyCastle.Crypto.Generators.Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(willekeurig));
            var paar = generator.GenerateKeyPair();
            prive   = ((Ed25519PrivateKeyParameters)paar.Private).GetEncoded();
            publiek = ((Ed25519PublicKeyParameters)paar.Public).GetEncoded();
        }

        /// <summary>
        /// Big-endian: the most significant byte comes first.
        /// </summary>
        static void Zet16(byte[] b, int p, int w) { b[p] = (byte)((w >> 8) & 0xFF); b[p + 1] = (byte)(w & 0xFF); }
        static void Zet32(byte[] b, int p, int w) { b[p] = (byte)((w >> 24) & 0xFF); b[p + 1] = (byte)((w >> 16) & 0xFF);
                                                    b[p + 2] = (byte)((w >> 8) & 0xFF); b[p + 3] = (byte)(w & 0xFF); }
        static int  Lees16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
        /// <summary>
        /// A first byte of 0x80 or more gives a negative number. For the date, the year range in
        /// Ontleed then rejects it.
        /// </summary>
        static int  Lees32(byte[] b, int p) { return (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]; }
    }

    /// <summary>
    /// Base32 met het alfabet A-Z en 2-7, zonder padding (=) en alleen hoofdletters.
    /// </summary>
    static class Base32
    {
        const string ALFABET = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string Codeer(byte[] data)
        {
            // One character per 5 bits, rounded up: 100 bytes give 160 characters.
            var sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buf = 0, bits = 0;
            foreach (byte b in data)
            {
                // buf keeps shifting left and loses its high bits, but at most 12 bits are
                // pending, so the bits that are read stay intact.
                buf = (buf << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(ALFABET[(buf >> (bits - 5)) & 0x1F]);
                    bits -= 5;
                }
            }
            // The last partial group is padded with zero bits on the right.
            if (bits > 0) sb.Append(ALFABET[(buf << (5 - bits)) & 0x1F]);
            return sb.ToString();
        }

        /// <summary>
        /// null bij lege tekst of een teken buiten het alfabet.
        /// </summary>
        public static byte[] Decodeer(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return null;

            var buit = new System.Collections.Generic.List<byte>(tekst.Length * 5 / 8 + 1);
            int buf = 0, bits = 0;
            foreach (char teken in tekst)
            {
                // Lowercase is accepted here too, although Normaliseer has already made everything
                // uppercase.
                int waarde = ALFABET.IndexOf(char.ToUpperInvariant(teken));
                if (waarde < 0) return null;
                buf = (buf << 5) | waarde;
                bits += 5;
                // At most 12 bits are pending, so each character completes at most one byte.
                if (bits >= 8)
                {
                    buit.Add((byte)((buf >> (bits - 8)) & 0xFF));
                    bits -= 8;
                }
            }
            // Overgebleven bits zijn opvulling en worden genegeerd.
            return buit.ToArray();
        }
    }
}
