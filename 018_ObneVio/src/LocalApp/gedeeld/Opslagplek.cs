using System;
using System.IO;

namespace ObneVio
{
    /// <summary>
    /// Opslagplekken van de app: de roaming-map, de lokale map en de HKCU-subsleutel.
    /// </summary>
    public static class Opslagplek
    {
        /// <summary>[EVRIZA_TEST] staat aan.</summary>
        public static bool Teststack {
            get {
#if EVRIZA_TEST
                return true;
#else
                return false;
#endif
            }
        }

        private static string roamingVoorToets;

        /// <summary>Opslag zonder machinegrens (gedeelde instellingen): %AppData%\Fabreasy. </summary>
        public static string Roaming {
            get { return roamingVoorToets ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evriza"); }
        }

        /// <summary>Opslag met machinegrens (licentie, apparaat-id, licentielog): %LocalAppData%\Fabreasy.</summary>
        public static string Lokaal
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza"); }
        }

        /// <summary>HKCU-subsleutel zonder lege naam: Software\Evriza\naam.</summary>
        public static string Hkcu(string naam)
        {
            return @"Software\Evriza\" + naam;
        }
    }
}
