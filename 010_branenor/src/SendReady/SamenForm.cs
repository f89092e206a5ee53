/*
 * Shows the reserve password, which now also serves as the organisation password, in a selectable
 * read-only box, and offers to save the emergency card for both as a PDF through
 * Wachtwoordportaal.SamenkaartPdf.
 */
using System;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>Het reservewachtwoord is ook het organisatiewachtwoord geworden: tonen, met de kaart voor beide als pdf.</summary>
    internal class SamenForm : Dialoog
    {
        public SamenForm(string wachtwoord) : base(Tekst("SR_PORTAAL_ORG_KOP", "Organisatiewachtwoord"), 520, 220)
        {
            Regel(Tekst("SR_RES_ORG_INFO", "Uw organisatiewachtwoord is ook het reservewachtwoord van uw adressen op deze pc."));
            // Read-only, yet the text can still be selected and copied.
            Voeg(new TextBox { ReadOnly = true, Text = wachtwoord });
            Knop(Tekst("SR_PORTAAL_ORG_KNOP", "Verder"), DialogResult.OK);
            // The result None keeps the dialog open after saving, so the user can still press
            // Verder; cancelling the save dialog writes nothing.
            Knop(Tekst("SR_NOODKAART_KNOP", "Noodkaart opslaan (pdf)..."), DialogResult.None, () =>
            {
                using (SaveFileDialog dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = Tekst("SR_NOODKAART_BESTAND", "Noodkaart SendReady") + ".pdf" })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        Wachtwoordportaal.SamenkaartPdf(wachtwoord, dlg.FileName);
            });
        }
    }
}
