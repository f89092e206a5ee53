/*
 * Shows the Confirm agreement text read-only. While Wachtwoordportaal.ConfirmAkkoordNodig reports
 * that agreement is still needed, it offers Cancel and Accept. Otherwise it shows when acceptance
 * happened and a Close button. Accept closes with OK only when ConfirmAkkoordGeven succeeds; on
 * failure the returned message appears and the dialog stays open.
 */
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>Wat Confirm doet en niet doet: lezen en accepteren; tot dan komt er geen bevestigingslink in de mails.</summary>
    internal class ConfirmAkkoordForm : Dialoog
    {
        private ConfirmAkkoordForm() : base(Tekst("SR_CONFIRM_AKKOORD_LINK", "Wat Confirm doet en niet doet..."), 600, 440)
        {
            Voeg(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 320, Text = Wachtwoordportaal.ConfirmAkkoordTekst() });
            // Already accepted: the early return leaves out the Accept button.
            if (!Wachtwoordportaal.ConfirmAkkoordNodig())
            {
                Regel(string.Format(Tekst("SR_CONFIRM_AKKOORD_OP", "Geaccepteerd op {0}."), Wachtwoordportaal.ConfirmAkkoordOp()));
                Knop(Tekst("knpsluiten", "Sluiten"), DialogResult.Cancel);
                return;
            }
            Knop(Tekst("SR_PORTAAL_VWO_NEE", "Annuleren"), DialogResult.Cancel);
            Knop(Tekst("SR_PORTAAL_VWO_KNOP", "Akkoord"), DialogResult.OK, () =>
            {
                string melding;
                if (Wachtwoordportaal.ConfirmAkkoordGeven(out melding)) Sluit(DialogResult.OK);
                else MessageBox.Show(this, melding, Text);
            });
        }

        public static void Toon(IWin32Window eigenaar)
        {
            // Disposed as soon as the modal dialog closes.
            using (ConfirmAkkoordForm f = new ConfirmAkkoordForm()) f.ShowDialog(eigenaar);
        }

        /// <summary>Bij de start: alleen als het akkoord nog open staat.</summary>
        public static void BijStart(Form1 eigenaar)
        {
            // Nothing is shown at start once acceptance is recorded.
            if (Wachtwoordportaal.ConfirmAkkoordNodig()) Toon(eigenaar);
        }
    }
}
