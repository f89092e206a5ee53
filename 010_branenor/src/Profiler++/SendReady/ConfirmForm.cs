using System.Drawing;
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>SendReady Confirm in een eigen venster: het overzicht van de
    /// bevestigingen, met een knop om te sluiten.</summary>
    internal class ConfirmForm : Form
    {
        public ConfirmForm()
        {
            Text = Tekst("SR_CONFIRM_KOP", "SendReady Confirm: bevestigingen");
            Font = new Font("Segoe UI", 9.75f);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 640);
            MinimumSize = new Size(760, 480);
            AutoScaleMode = AutoScaleMode.Dpi;

            // Het overzicht vult het hele venster; de sluitknop komt bij de knoppen van het overzicht.
            overzicht.MaakBediening(() => Eigenaar);
            sluit.Text = Tekst("SR_PORTAAL_VWO_SLUITEN", "Sluiten");
            sluit.Click += delegate { Close(); };
            // Escape triggers the close button too.
            CancelButton = sluit;
            overzicht.VoegKnopToe(sluit, true);

            overzicht.Dock = DockStyle.Fill;
            Panel omlijsting = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10) };
            omlijsting.Controls.Add(overzicht);
            Controls.Add(omlijsting);
            // Vullen pas als het venster getoond is.
            Shown += delegate { overzicht.Vul(); overzicht.Ververs(); };
        }

        /// <summary>
        /// Set by the creator after construction and read only through the lambda given to
        /// MaakBediening.
        /// </summary>
        internal Form1 Eigenaar;
        private readonly ConfirmOverzicht overzicht = new ConfirmOverzicht(false);
        private readonly Button sluit = new Button();

        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
