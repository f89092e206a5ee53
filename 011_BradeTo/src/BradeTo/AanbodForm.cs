/*
 * Dashboard offer dialog that asks for an e-mail address, with check boxes for permission to send
 * news later and for never asking again. It has fixed pixel positions in a 440 by 250 client area
 * and styling from Suitestijl. The caller reads Email, Toestemming and NooitMeer after closing;
 * the buttons close the dialog through their DialogResult alone, with no click handlers.
 */
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace BradeTo
{
    /// <summary>
    /// Het aanbod van het dashboard: vraagt een e-mailadres voor de gids (zonder titel en tekst) of voor het aanbod van
    /// de server (met diens titel en tekst), met toestemming voor later nieuws en "niet meer vragen".
    /// </summary>
    public class AanbodForm : Form
    {
        private readonly TextBox txtEmail = new TextBox();
        private readonly CheckBox chkToestemming = new CheckBox();
        private readonly CheckBox chkNooitMeer = new CheckBox();

        /// <summary>
        /// Without arguments the dialog uses the guide offer's title and text; the two-argument
        /// constructor takes both from the server offer.
        /// </summary>
        public AanbodForm()
            : this(Suitestijl.Tekst("AANBOD_KAART", "De gids bij Evriza"),
                Suitestijl.Tekst("AANBOD_KAART_SUB", "Laat je e-mailadres achter, dan sturen we je de gids: alles wat Evriza kan, stap voor stap."))
        {
        }

        public AanbodForm(string titel, string tekst)
        {
            Suitestijl.ZetVenster(this, Suitestijl.Lettertype(9f, FontStyle.Regular));
            Text = titel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(440, 250);

            // Every control uses a 20-pixel left margin and a width of 400, so it ends 20 pixels
            // short of the right edge.
            Label kop = new Label { Text = titel, Font = Suitestijl.Lettertype(11f, FontStyle.Bold), ForeColor = Suitestijl.Accent, Bounds = new Rectangle(20, 16, 400, 24) };
            Label uitleg = new Label { Text = tekst, Bounds = new Rectangle(20, 44, 400, 64) };
            Label vraag = new Label { Text = Suitestijl.Tekst("AANBOD_EMAIL", "Je e-mailadres:"), Bounds = new Rectangle(20, 112, 400, 18) };
            txtEmail.Bounds = new Rectangle(20, 132, 400, 24);
            chkToestemming.Text = Suitestijl.Tekst("AANBOD_TOESTEMMING", "Stuur me af en toe nieuws over Evriza");
            chkToestemming.Bounds = new Rectangle(20, 162, 400, 22);
            chkNooitMeer.Text = Suitestijl.Tekst("AANBOD_NOOIT", "Niet meer vragen");
            chkNooitMeer.Bounds = new Rectangle(20, 184, 400, 22);
            // Because the button carries DialogResult.OK, a click closes the modal dialog without
            // extra code; the address is not checked here.
            AccentKnop ok = new AccentKnop { Text = Suitestijl.Tekst("AANBOD_VERSTUUR", "Versturen"), Primair = true, DialogResult = DialogResult.OK };
            AccentKnop later = new AccentKnop { Text = Suitestijl.Tekst("AANBOD_LATER", "Niet nu"), DialogResult = DialogResult.Cancel };
            ok.PasBreedte(100);
            later.PasBreedte(90);
            // Right-aligns the two buttons: "Niet nu" ends at x 420, and "Versturen" ends 10
            // pixels left of it. With widths of 90 and 100 after PasBreedte they start at 330 and
            // 220.
            later.Location = new Point(420 - later.Width, 212);
            ok.Location = new Point(later.Left - 10 - ok.Width, 212);
            Controls.AddRange(new Control[] { kop, uitleg, vraag, txtEmail, chkToestemming, chkNooitMeer, ok, later });
            AcceptButton = ok;
            CancelButton = later;
        }

        public bool NooitMeer { get { return chkNooitMeer.Checked; } }

        /// <summary>
        /// Trimmed, so an address of only spaces comes back as an empty string.
        /// </summary>
        public string Email { get { return txtEmail.Text.Trim(); } }

        public bool Toestemming { get { return chkToestemming.Checked; } }
    }
}
