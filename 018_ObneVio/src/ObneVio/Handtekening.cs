/*
 * Reads the signing certificate of the running executable and compares its thumbprint with a fixed
 * value. When it matches, it builds the certificate chain with online revocation checks. Every
 * outcome becomes one line in the license log, and no exception reaches the caller.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace ObneVio
{
    /// <summary>
    /// Controleert de code-handtekening van het draaiende programma (het certificaat van Evriza en de keten, zoals
    /// TorsaTor dat per bestand doet) en legt de uitkomst vast in het licentielog. Het programma loopt altijd door.
    /// </summary>
    public static class Handtekening
    {
        private const string VerwachteThumbprint = "2D8A1A6C7C64E41FDB449B0A304450C9887CF4E9";

        public static void Controleer()
        {
            string uitkomst;
            // Falls back to this library's own assembly when there is no entry assembly, so a path
            // is always available.
            string bestand = (Assembly.GetEntryAssembly() ?? typeof(Handtekening).Assembly).Location;
            try
            {
                // Any exception from here on, such as an unsigned file, is logged as "niet
                // ondertekend" with its message.
                using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(bestand)))
                {
                    if (!string.Equals(cert.Thumbprint, VerwachteThumbprint, StringComparison.OrdinalIgnoreCase))
                        uitkomst = "ander certificaat: " + cert.Subject;
                    else
                        using (X509Chain keten = new X509Chain())
                        {
                            keten.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                            // Revocation is checked for the leaf and intermediates, not the root.
                            keten.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            keten.Build(cert);
                            // A status whose only flag is NotTimeValid is dropped, so an expired
                            // certificate still yields "OK". A status of NotTimeValid|Revoked
                            // keeps its Revoked flag and is listed.
                            string[] fouten = keten.ChainStatus.Where(s => (s.Status & ~X509ChainStatusFlags.NotTimeValid) != 0)
                                .Select(s => s.Status.ToString()).ToArray();
                            uitkomst = fouten.Length == 0 ? "OK" : "keten niet geldig: " + string.Join(" | ", fouten);
                        }
                }
            }
            catch (Exception ex)
            {
                uitkomst = "niet ondertekend (" + ex.Message + ")";
            }
            Licentielog.Schrijf("handtekening " + System.IO.Path.GetFileName(bestand) + ": " + uitkomst);
        }
    }
}
