/*
 * Shows a newly made organisation password and keeps the user in the dialog until it has been
 * secured. There is no close box; the only way out is Verder, which is enabled only when the
 * checkbox is ticked and Wachtwoordportaal.NoodkaartControle accepts the typed check text for this
 * password. The password can be copied or written to an emergency-card PDF, and clicking Verder
 * records through ZetNoodkaartBewaard that it was kept before returning OK. After the controls are
 * built, the explanation label is grown to its measured text height and every other control is
 * moved down.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    internal class OrgTonenForm : Form
    {
        public OrgTonenForm(string wachtwoord, bool eersteKeer)
        {
            Text = Tekst("SR_PORTAAL_ORG_KOP", "Organisatiewachtwoord");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            // Hides the title-bar buttons, so the dialog has no close box and is left through
            // Verder.
            ControlBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 390);
            AutoScaleMode = AutoScaleMode.Dpi;

            var uitleg = new Label();
            uitleg.SetBounds(16, 12, 528, 110);
            uitleg.Text = Tekst("SR_PORTAAL_ORG_NIEUW_UITLEG",
                    "Dit is het organisatiewachtwoord van uw licentie. Elke collega die het wachtwoordportaal op een andere pc gaat gebruiken, voert het daar een keer in; daarna heeft die pc de sleutel.\n\nBewaar het op een veilige plek (wachtwoordkluis). Evriza kent het niet en kan het niet terughalen. Kwijt? Dan maakt u vanaf een pc die de sleutel heeft een nieuw wachtwoord via 'Organisatiewachtwoord...'. Heeft geen enkele pc de sleutel meer, dan moeten AL uw klanten opnieuw een wachtwoord kiezen.");
            // When Adresreserve reports a link, an extra paragraph is appended. The height
            // correction at the end takes this longer text into account.
            if (Adresreserve.Gekoppeld())
                uitleg.Text += "\n\n" + Tekst("SR_RES_ORG_NIEUW_UITLEG", "Dit is ook het nieuwe reservewachtwoord van uw adressen; de reservekopie is al bijgewerkt. Sla een nieuwe noodkaart op: de vorige geldt voor geen van beide meer.");
            Controls.Add(uitleg);

            var wachtwoordKader = new TextBox();
            wachtwoordKader.SetBounds(16, 130, 416, 34);
            // Read-only, so the password can be selected and copied but not changed.
            wachtwoordKader.ReadOnly = true;
            wachtwoordKader.Font = new Font("Consolas", 13f);
            wachtwoordKader.TextAlign = HorizontalAlignment.Center;
            wachtwoordKader.Text = wachtwoord;
            Controls.Add(wachtwoordKader);

            var kopieer = new Button();
            kopieer.SetBounds(440, 130, 104, 34);
            kopieer.Text = Tekst("SR_PORTAAL_ORG_KOPIEER", "Kopiëren");
            kopieer.Click += (s, e) =>
            {
                // The button text changes only after SetText succeeds. A failing clipboard call is
                // swallowed and the button keeps its text.
                try { Clipboard.SetText(wachtwoord); kopieer.Text = Tekst("SR_PORTAAL_ORG_GEKOPIEERD", "Gekopieerd"); }
                catch (Exception) { }
            };
            Controls.Add(kopieer);

            var noodkaart = new Button();
            noodkaart.SetBounds(16, 176, 250, 30);
            noodkaart.Text = Tekst("SR_NOODKAART_KNOP", "Noodkaart opslaan (pdf)...");
            noodkaart.Click += (s, e) =>
            {
                var dlg = new SaveFileDialog();
                dlg.Filter = "PDF (*.pdf)|*.pdf";
                dlg.FileName = Tekst("SR_NOODKAART_BESTAND", "Noodkaart SendReady") + ".pdf";
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The save dialog is disposed after use. Cancelling returns without writing
                // anything.
                using (var bewaren = dlg)
                {
                    if (bewaren.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // Any error from writing the PDF is shown in a message box, and the button
                        // label stays unchanged.
                        Wachtwoordportaal.NoodkaartPdf(wachtwoord, bewaren.FileName);
                        noodkaart.Text = Tekst("SR_NOODKAART_OPGESLAGEN", "Noodkaart opgeslagen");
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message); }
                }
            };
            Controls.Add(noodkaart);

            var uitlegControle = new Label
            {
                AutoSize = false,
                Text = Tekst("SR_NOODKAART_CONTROLE", "Typ ter controle de laatste 4 tekens van het wachtwoord:")
            };
            uitlegControle.SetBounds(16, 220, 380, 24);
            Controls.Add(uitlegControle);

            // Accepts up to 12 characters. Whether the input matches is decided by
            // NoodkaartControle, not by this field.
            var controle = new TextBox { MaxLength = 12, Font = new Font("Consolas", 12f) };
            controle.SetBounds(400, 216, 144, 30);
            Controls.Add(controle);

            var vink = new CheckBox();
            vink.SetBounds(16, 256, 528, 40);
            vink.Text = Tekst("SR_PORTAAL_ORG_BEWAARD", "Ik heb dit wachtwoord veilig bewaard");
            Controls.Add(vink);

            var ok = new Button();
            ok.SetBounds(448, 348, 96, 28);
            ok.Text = Tekst("SR_PORTAAL_ORG_KNOP", "Verder");
            ok.Enabled = false;
            // Marks the card as kept before closing with OK.
            ok.Click += (s, e) => { Wachtwoordportaal.ZetNoodkaartBewaard(); DialogResult = DialogResult.OK; Close(); };
            Controls.Add(ok);

            // One handler runs on both ticking and typing, so Verder follows the latest state of
            // both; unticking or editing the text disables it again.
            EventHandler controleer = (s, e) => ok.Enabled = vink.Checked && Wachtwoordportaal.NoodkaartControle(wachtwoord, controle.Text);
            vink.CheckedChanged += controleer;
            controle.TextChanged += controleer;

            // de uitleg zo hoog als de tekst echt is, de rest schuift mee
            int passend;
            // Measuring on a 96-dpi bitmap gives heights in the same units as the design
            // coordinates above.
            using (var bmp = new Bitmap(1, 1))
            {
                bmp.SetResolution(96f, 96f);
                using (var g = Graphics.FromImage(bmp))
                {
                    passend = TextRenderer.MeasureText(g, uitleg.Text, Font,
                        new Size(528, int.MaxValue), TextFormatFlags.WordBreak).Height + 6;
                }
            }
            // The label only grows. For example, a measured 150 gives passend 156 and groei 46
            // against the 110 from SetBounds, so the label becomes 156 high, every other control
            // moves down 46 and the client height becomes 436. Shorter text leaves the layout
            // unchanged.
            int groei = Math.Max(0, passend - uitleg.Height);
            if (groei > 0)
            {
                uitleg.Height += groei;
                foreach (Control c in Controls)
                    if (!ReferenceEquals(c, uitleg)) c.Top += groei;
                ClientSize = new Size(ClientSize.Width, ClientSize.Height + groei);
            }

            // Selects the whole password, so it is highlighted and can be copied with Ctrl+C as
            // soon as the dialog opens.
            wachtwoordKader.Select();
            wachtwoordKader.SelectAll();
        }

        private static string Tekst(string sleutel, string terugval)
        {
            return VwoForm.TekstVoor(sleutel, terugval);
        }
    }
}
