using System;
using Microsoft.Win32;

namespace PDFixer
{
    /// <summary>
    /// Schakelaars die de beheerder per beleid zet, onder SOFTWARE\Policies\Evriza\PDF Creator (als ObneVio.Uitrolbeleid):
    /// de machine (HKLM) gaat voor de gebruiker (HKCU). "0" of "false" is uit, elke andere waarde aan.
    /// </summary>
    internal static class RegConfig
    {
        private const string Beleid = @"SOFTWARE\Policies\Evriza\PDF Creator";

        public static bool ReadSwitch(string naam, bool standaard)
        {
            foreach (RegistryKey basis in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey k = basis.OpenSubKey(Beleid))
                    {
                        object w = k == null ? null : k.GetValue(naam);
                        if (w == null) continue;
                        string s = Convert.ToString(w).Trim();
                        return !(s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase));
                    }
                }
                catch (Exception) { }
            }
            return standaard;
        }
    }
}
