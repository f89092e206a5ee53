using System;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// Het venster om met de webcam een foto van een handtekening te maken. Deze uitgave kent geen
    /// camera-aansturing: het venster zegt dat hier geen camera beschikbaar is en sluit met Cancel,
    /// zonder <see cref="DeviceFound"/>, zodat de editor zijn eigen terugval (de Camera-app, of een foto
    /// kiezen) aanbiedt.
    /// </summary>
    internal sealed class WebcamCaptureForm : Form
    {
        /// <summary>De gemaakte foto, of null.</summary>
        public string CapturedFile { get; private set; }

        /// <summary>Er is een camera gevonden (dan was sluiten zonder foto een keus).</summary>
        public bool DeviceFound { get; private set; }

        public WebcamCaptureForm()
        {
            Text = Ui2.TekstFlyout.Vertaal("signtool_webcam_title", "Webcam");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 110);

            var melding = new Label
            {
                Text = Ui2.TekstFlyout.Vertaal("signtool_webcam_none", "Er is hier geen camera beschikbaar.\r\nMaak de foto met je telefoon en kies hem via \"Foto selecteren\"."),
                AutoSize = false,
                Bounds = new Rectangle(12, 12, 336, 52)
            };
            var ok = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(273, 72, 75, 26)
            };
            Controls.Add(melding);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
