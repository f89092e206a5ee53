using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TalbeNia.Signing {
    /// <summary>
    /// Ondertekenen gaat met een persoonlijk certificaat uit de persoonlijke
    /// certificaatopslag van de huidige gebruiker.
    /// </summary>
    public static class CertStore {
        /// <summary>Certificaten met een privésleutel die nu geldig zijn, geschikt om mee te ondertekenen.</summary>
        public static List<X509Certificate2> SigningCertificates() {
            // Only certificates with a private key that are valid right now are returned; both
            // validity bounds are inclusive.
            var list = new List<X509Certificate2>();
            using (var st = new X509Store(StoreName.My, StoreLocation.CurrentUser)) {
                st.Open(OpenFlags.ReadOnly);
                // NotBefore and NotAfter are in local time, so the comparison uses local time as
                // well.
                var now = DateTime.Now;
                foreach (var c in st.Certificates)
                    if (c.HasPrivateKey && c.NotBefore <= now && c.NotAfter >= now) list.Add(c);
            }
            return list;
        }

        /// <summary>Vingerafdruk uit de instellingen omzetten naar het geïnstalleerde certificaat.</summary>
        public static X509Certificate2 ByThumbprint(string thumbprint) {
            // Spaces are removed and case is ignored, so a thumbprint copied as "ab cd ..." still
            // matches; a null input is searched as empty text.
            string t = (thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
            // Only signing-capable certificates are searched, so an expired or keyless certificate
            // with this thumbprint also gives null.
            foreach (var c in SigningCertificates())
                if (c.Thumbprint != null && c.Thumbprint.ToUpperInvariant() == t) return c;
            return null;
        }

        /// <summary>Een gekwalificeerd certificaat (eIDAS) is herkenbaar aan de QCStatements-extensie, OID 1.3.6.1.5.5.7.1.3.</summary>
        public static bool IsQualified(X509Certificate2 cert) {
            // Only the presence of the QCStatements extension is checked, not its contents.
            foreach (var ext in cert.Extensions)
                if (ext.Oid != null && ext.Oid.Value == "1.3.6.1.5.5.7.1.3") return true;
            return false;
        }

        // De sleutelaanbieder van een certificaat staat in de eigenschap CRYPT_KEY_PROV_INFO,
        // op te vragen met CertGetCertificateContextProperty.
        private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(
            IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// The field order must match the native CRYPT_KEY_PROV_INFO; Unicode makes the two names
        /// marshal as wide strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CRYPT_KEY_PROV_INFO {
            public string pwszContainerName, pwszProvName;
            public uint dwProvType, dwFlags, cProvParam;
            public IntPtr rgProvParam;
            public uint dwKeySpec;
        }

        /// <summary>
        /// True als de privésleutel op een smartcard of token staat, herkend aan
        /// de container- of aanbiedernaam.
        /// </summary>
        public static bool OpKaart(X509Certificate2 cert) {
            if (cert == null) return false;
            IntPtr p = IntPtr.Zero;
            try {
                uint n = 0;
                // The first call with a null buffer only reports the size needed in n; failure or
                // zero means there is no key provider information.
                if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref n) || n == 0) return false;
                p = Marshal.AllocHGlobal((int)n);
                if (!CertGetCertificateContextProperty(cert.Handle, CERT_KEY_PROV_INFO_PROP_ID, p, ref n)) return false;
                // The name pointers point into the same buffer, so the structure must be read
                // before the buffer is freed in finally.
                var info = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(p, typeof(CRYPT_KEY_PROV_INFO));
                string prov = (info.pwszProvName ?? "").ToLowerInvariant();
                string cont = info.pwszContainerName ?? "";
                // Container op een kaartlezer.
                if (cont.StartsWith("\\\\.\\")) return true;
                // Bekende aanbieders van kaarten en tokens.
                foreach (string kaartsleutel in new[] { "smart card", "smartcard", "certum", "cryptotech", "etoken", "safenet",
                                 "gemalto", "idprime", "cardos", "athena", "aet ", "a-trust", "opensc", "yubi" })
                    if (prov.Contains(kaartsleutel)) return true;
                return false;
            } catch {
                // Any marshalling or native failure counts as "not on a card".
                return false;
            } finally {
                if (p != IntPtr.Zero) Marshal.FreeHGlobal(p);
            }
        }
    }
}
