/*
 * Callback contract: Vraag returns bytes for a given token and certificate, and Melding receives a
 * text and a title.
 */
namespace TalbeNia.Signing
{
    public interface IPinVrager
    {
        byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert);
        void Melding(string tekst, string titel);
    }
}
