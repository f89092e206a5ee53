using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Opsporing van de licentie van de OUDE versie, alleen om hem automatisch om te zetten.
    /// De code staat als binaire standaardwaarde onder een CLSID-sleutel in HKCU,
    /// in de gewone of in de 32-bits (Wow6432Node) registerplaats.
    /// </summary>
    public static class CryptoOverblijfsel
    {
        /// <summary>
        /// Both places are tried in this order, so when both hold a usable code, the one in the
        /// normal place wins.
        /// </summary>
        private const string SLEUTEL = @"Software\Classes\CLSID\{d5062aec-8374-a0e2-91ea-e3c83a4878652}\InProcServer32";
        private const string SLEUTEL_32 = @"Software\Classes\Wow6432Node\CLSID\{d5062aec-8374-a0e2-91ea-e3c83a4878652}\InProcServer32";

        /// <summary>
        /// De opgeslagen licentiecode (de base64-string) uit het overblijfsel.
        /// "" (leeg) als het overblijfsel er niet is, er niets in staat of het niet leesbaar is.
        /// </summary>
        public static string LeesCode()
        {
            // Ook de 32-bits-registerplaats (Wow6432Node).
            foreach (string pad in new[] { SLEUTEL, SLEUTEL_32 })
            {
                try
                {
                    using (RegistryKey sleutel = Registry.CurrentUser.OpenSubKey(pad, writable: false))
                    {
                        byte[] ruw = sleutel?.GetValue("") as byte[]; // standaardwaarde, REG_BINARY
                        // Values under 40 bytes can never pass LijktCode, so they are skipped
                        // without decoding.
                        if (ruw == null || ruw.Length < 40) continue;
                        // NUL padding and line ends around the stored text are dropped. ASCII
                        // decoding turns any non-ASCII byte into '?', which LijktCode then
                        // rejects.
                        string code = Encoding.ASCII.GetString(ruw).Trim('\0', ' ', '\r', '\n');
                        if (LijktCode(code)) return code;
                    }
                }
                catch (Exception) { /* geen rechten, stuk pad — overslaan */ }
            }
            return "";
        }

        /// <summary>
        /// Het MId-nummer uit de code. "" als de code niet te ontleden is.
        /// </summary>
        public static string Id(string code)
        {
            try
            {
                string wit = (code ?? "").Trim();
                // Pads to a multiple of 4 before decoding. Length 42 gives (4 - 2) % 4 = 2 '='
                // signs, and length 40 gives none.
                byte[] ball = Convert.FromBase64String(wit.PadRight(wit.Length + (4 - wit.Length % 4) % 4, '='));
                // Reading 8 bytes from offset 4 needs at least 12 decoded bytes. BitConverter uses
                // the machine's byte order.
                if (ball.Length < 12) return "";
                // byte 4..11 = MId
                return BitConverter.ToInt64(ball, 4).ToString();
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Het e-mailadres uit het "Email="-veld van de code, getrimd. Leeg als
        /// er niets bruikbaars is.
        /// </summary>
        public static string Email(string code)
        {
            try
            {
                string wit = (code ?? "").Trim();
                byte[] ball = Convert.FromBase64String(wit.PadRight(wit.Length + (4 - wit.Length % 4) % 4, '='));
                string tekst = Encoding.ASCII.GetString(ball);
                int pos = tekst.IndexOf("Email=", StringComparison.Ordinal);
                if (pos < 0) return "";
                int eind = tekst.IndexOf('#', pos);     // een Email-veld hoort zelf geen #
                // When no '#' follows, IndexOf returns -1 and the rest of the text is taken. The 6
                // skips the "Email=" label.
                string mail = (eind > pos ? tekst.Substring(pos + 6, eind - pos - 6)
                                          : tekst.Substring(pos + 6)).Trim();
                // Accepted only when an '@' exists and is not the first character.
                return mail.IndexOf('@') > 0 ? mail : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// SHA-256 over de getrimde code (UTF-8), als hex-string in kleine letters.
        /// </summary>
        public static string Hash(string code)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                // Null hashes like an empty string, and surrounding whitespace does not change the
                // hash.
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes((code ?? "").Trim())))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Alleen als de tekst een code kan zijn: minstens 40 tekens, uitsluitend base64-tekens.
        /// </summary>
        public static bool LijktCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length < 40) return false;
            return code.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                              || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=');
        }
    }
}
