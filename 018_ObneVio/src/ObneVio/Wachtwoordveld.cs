using System;
using System.Security.Cryptography;
using System.Text;

namespace ObneVio
{
    public static partial class Wachtwoordveld
    {
        /// <summary>Een wachtwoordveld "dp:..." (beschermd voor deze gebruiker) terug als tekst; leeg als het hier niet te lezen is.</summary>
        public static string Lees(string veld)
        {
            try
            {
                // Fields without "dp:", invalid base64, and data that cannot be unprotected for
                // this user all give "".
                return (veld ?? "").StartsWith("dp:")
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(veld.Substring(3)), null, DataProtectionScope.CurrentUser))
                    : "";
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Een wachtwoord zoals het in veld 2 van een adresregel komt: "dp:..." (beschermd voor deze gebruiker).</summary>
        public static string VeldIn(string wachtwoord)
        {
            // A value that already starts with "dp:" is left as it is, so it is never protected
            // twice. Null gives "".
            if (string.IsNullOrEmpty(wachtwoord) || wachtwoord.StartsWith("dp:")) return wachtwoord ?? "";
            return "dp:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(wachtwoord), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>Het wachtwoord uit veld 2; een oud veld zonder "dp:" is het wachtwoord zelf.</summary>
        public static string VeldUit(string veld)
        {
            return (veld ?? "").StartsWith("dp:") ? Lees(veld) : veld ?? "";
        }

        /// <summary>Een adresregel uit het register, met het wachtwoord (veld 2) leesbaar; wat hier niet te lezen is, blijft staan.</summary>
        public static string RegelLezen(string ruw)
        {
            string[] v = (ruw ?? "").Split(';');
            // Field 2 is only replaced when it reads back as non-empty text. A "dp:" field that
            // cannot be read here stays protected and is written back unchanged. Lines with fewer
            // than three fields are left alone.
            if (v.Length > 2 && VeldUit(v[2]).Length > 0) v[2] = VeldUit(v[2]);
            return string.Join(";", v);
        }

        /// <summary>Een adresregel voor het register: het wachtwoord (veld 2) beschermd.</summary>
        public static string RegelSchrijven(string regel)
        {
            string[] v = (regel ?? "").Split(';');
            // VeldIn skips values that are already protected, so a line read by RegelLezen can be
            // written again safely.
            if (v.Length > 2) v[2] = VeldIn(v[2]);
            return string.Join(";", v);
        }
    }
}
