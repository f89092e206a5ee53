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
                return (veld ?? "").StartsWith("dp:")
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(veld.Substring(3)), null, DataProtectionScope.CurrentUser))
                    : "";
            }
            catch (Exception) { return ""; }
        }
    }
}
