/*
 * Welcome dialog for the first start. Each of the three choice buttons sets its own flag and
 * closes with OK, so at most one of Rondleiding, Demo and Labels is true afterwards; NietMeerTonen
 * follows the check box in any case.
 */
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>Het welkom bij de eerste start: rondleiding, demo of uitleg over labels.</summary>
    internal class WelkomForm : Dialoog
    {
        public bool NietMeerTonen, Rondleiding, Demo, Labels;

        public WelkomForm() : base(Tekst("SR_WELKOM_KOP", "Welkom bij Evriza SendReady"), 520, 230)
        {
            Regel(Tekst("SR_WELKOM_TEKST", "SendReady zet een label in uw document: het adres, de briefpapierset en het wachtwoord. Zo gaat elke PDF met het juiste briefpapier, de juiste tekst en op slot naar de juiste ontvanger."));
            CheckBox niet = Voeg(new CheckBox { Text = Tekst("SR_WELKOM_NIETMEER", "Niet meer tonen") });
            niet.CheckedChanged += (s, e) => NietMeerTonen = niet.Checked;
            Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
            Knop(Tekst("SR_WELKOM_LABELS", "Uitleg over labels"), DialogResult.OK, () => { Labels = true; Sluit(DialogResult.OK); });
            // The Demo button appears only when SendReadyDemo.KanDraaien returns true.
            if (SendReadyDemo.KanDraaien())
                Knop(Tekst("SR_WELKOM_DEMO", "Demo"), DialogResult.OK, () => { Demo = true; Sluit(DialogResult.OK); });
            // Added last, so it sits leftmost in the strip; as the Accept button it is what Enter
            // picks.
            AcceptButton = Knop(Tekst("SR_WELKOM_RONDLEIDING", "Rondleiding"), DialogResult.OK, () => { Rondleiding = true; Sluit(DialogResult.OK); });
        }
    }
}
