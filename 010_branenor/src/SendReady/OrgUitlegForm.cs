/*
 * Information dialog that explains what the organisation password is for and where to keep it,
 * with only a close button.
 */
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>Hoe werkt het organisatiewachtwoord?</summary>
    internal class OrgUitlegForm : Dialoog
    {
        public OrgUitlegForm() : base(Tekst("SR_ORGUITLEG_LINK", "Hoe werkt het organisatiewachtwoord?"), 520, 260)
        {
            Regel(Tekst("SR_PORTAAL_ORG_NIEUW_UITLEG", "Dit is het organisatiewachtwoord van uw licentie. Elke collega die het wachtwoordportaal op een andere pc gaat gebruiken, voert het daar een keer in; daarna heeft die pc de sleutel.\n\nBewaar het op een veilige plek (wachtwoordkluis). Evriza kent het niet en kan het niet terughalen."));
            // Sluiten is the Cancel button, so Escape closes the dialog as well.
            Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
        }
    }
}
