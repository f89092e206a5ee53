/*
 * Dialog for entering the organisation password on a PC that does not yet have the key; it can
 * also defer the choice or start an emergency reset through the owner form.
 */
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>Het organisatiewachtwoord invoeren op een pc die de sleutel nog niet heeft; later, of kwijt (noodreset).</summary>
    internal class OrgInvoerForm : Dialoog
    {
        public OrgInvoerForm(Form1 eigenaar) : base(Tekst("SR_PORTAAL_ORG_KOP", "Organisatiewachtwoord"), 480, 200)
        {
            Label uitleg = Regel(Tekst("SR_POORT_ORG", "Vul het organisatiewachtwoord in; dan komen de adressen en bevestigingen van {0} op deze pc.").Replace("{0}", Tekst("SR_ORG_UW_ORG", "uw organisatie")));
            TextBox wachtwoord = Voeg(new TextBox { UseSystemPasswordChar = true });
            // The result None keeps this button from becoming the Cancel button; the dialog closes
            // only when OrgNoodreset reports true.
            Knop(Tekst("SR_ORG_KWIJT", "Kwijt..."), DialogResult.None, () => { if (eigenaar.OrgNoodreset()) Sluit(DialogResult.Cancel); });
            // As the Cancel button, Escape also records the choice for later, not just a plain
            // close.
            Knop(Tekst("SR_ORG_LATER", "Later"), DialogResult.Cancel, () => { Wachtwoordportaal.OrgLaterGekozen(); Sluit(DialogResult.Cancel); });
            AcceptButton = Knop("OK", DialogResult.OK, () =>
            {
                string melding;
                // On failure the message replaces the explanation text and the dialog stays open
                // for another attempt.
                if (Wachtwoordportaal.OrgOntzegelen(wachtwoord.Text, out melding)) Sluit(DialogResult.OK);
                else uitleg.Text = melding;
            });
        }
    }
}
