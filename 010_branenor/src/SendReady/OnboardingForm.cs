/*
 * Explanation dialog that shows the three steps of working with a label, with a "do not show
 * again" box and, where available, buttons for the demo and for Confirm. The caller reads
 * NietMeerTonen, StartDemo and StartConfirm after the dialog closes; each of the Demo and Confirm
 * buttons sets its own flag and closes with OK.
 */
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>De uitleg (knop Uitleg...): hoe een label werkt, met de weg naar Confirm en de demo.</summary>
    internal class OnboardingForm : Dialoog
    {
        public bool NietMeerTonen, StartConfirm, StartDemo;

        public OnboardingForm(bool eerder) : base(Tekst("SR_UITLEG", "Uitleg..."), 560, 300)
        {
            // Starts from the previous choice, so closing without touching the box keeps the
            // setting as it was.
            NietMeerTonen = eerder;
            Regel(Tekst("SR_UITLEG_TEKST", "1. Kies of typ een e-mailadres, eventueel met een vast wachtwoord.\n2. Kies een briefpapierset; die bepaalt het briefpapier en de tekst van de mail.\n3. Kopieer het label en zet het bovenaan uw document. Druk het af naar Evriza PDF of sleep het op het mailvak: de mail staat klaar, met de PDF op slot."));
            CheckBox niet = Voeg(new CheckBox { Text = Tekst("SR_WELKOM_NIETMEER", "Niet meer tonen"), Checked = eerder });
            niet.CheckedChanged += (s, e) => NietMeerTonen = niet.Checked;
            // Sluiten is both the Cancel and the Accept button, so Enter and Escape both just
            // close.
            AcceptButton = Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
            if (SendReadyDemo.KanDraaien())
                Knop(Tekst("SR_WELKOM_DEMO", "Demo"), DialogResult.OK, () => { StartDemo = true; Sluit(DialogResult.OK); });
            // Shown only when FB.ConfirmKnopZichtbaar returns true; when it is shown it sits to
            // the left of Demo.
            if (FB.ConfirmKnopZichtbaar())
                Knop(Tekst("SR_START_KNOP", "Aan de slag..."), DialogResult.OK, () => { StartConfirm = true; Sluit(DialogResult.OK); });
        }
    }
}
