using System.Security.Cryptography.X509Certificates;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Eén regel in de <see cref="CertificaatKiezer"/>: een certificaat op een kaart of token
    /// (PKCS#11) of uit de Windows-certificatenwinkel, en of het nu bruikbaar is.
    /// </summary>
    internal sealed class CertKeuze
    {
        public CertRoute Route { get; set; }

        /// <summary>Het certificaat op de kaart (route Kaart).</summary>
        public Pkcs11Certificaat Kaart { get; set; }

        /// <summary>Het certificaat uit de Windows-winkel (route Windows).</summary>
        public X509Certificate2 Windows { get; set; }

        /// <summary>Onwaar als de sleutel op een token staat dat nu niet is ingestoken.</summary>
        public bool Beschikbaar { get; set; } = true;

        public X509Certificate2 Cert
        {
            get { return Route == CertRoute.Kaart ? (Kaart == null ? null : Kaart.Certificaat) : Windows; }
        }

        /// <summary>Vingerafdruk in hoofdletters, of "" zonder certificaat.</summary>
        public string Vingerafdruk
        {
            get
            {
                X509Certificate2 c = Cert;
                return c == null || c.Thumbprint == null ? "" : c.Thumbprint.ToUpperInvariant();
            }
        }
    }
}
