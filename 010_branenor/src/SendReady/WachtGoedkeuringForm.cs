/*
 * Shown while this PC waits for an administrator's approval; "check again" registers the key once
 * more through Wachtwoordportaal.SleutelAanmelden with an empty argument.
 */
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>Deze pc wacht op de goedkeuring van een beheerder; opnieuw controleren meldt de sleutel opnieuw aan.</summary>
    internal class WachtGoedkeuringForm : Dialoog
    {
        public WachtGoedkeuringForm() : base(Tekst("TITSENDREADY", "Evriza SendReady"), 480, 200)
        {
            Label stand = Regel(Tekst("SR_POORT_WACHT", "Deze pc wacht op goedkeuring van de beheerder. Tot dan komen de adressen en bevestigingen van de organisatie hier niet binnen."));
            Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
            AcceptButton = Knop(Tekst("SR_WACHT_OPNIEUW", "Opnieuw controleren"), DialogResult.OK, () =>
            {
                string melding;
                // Success closes with OK; otherwise the returned message replaces the waiting text
                // and the dialog stays open for another check.
                if (Wachtwoordportaal.SleutelAanmelden("", out melding)) Sluit(DialogResult.OK);
                else stand.Text = melding;
            });
        }
    }
}
