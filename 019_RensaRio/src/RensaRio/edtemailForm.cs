using System;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio
{
    /// <summary>
    /// Bewerkt het mailbericht van de taal, Email_user&lt;land&gt;.txt in de lokale map (land uit dsem.cur_land).
    /// EmailSjabloon zet er vooraf het bericht van de set in en neemt het na Opslaan over.
    /// </summary>
    public class edtemailForm : Form
    {
        /// <summary>De set waarvoor het bericht is (in de titel).</summary>
        public string HuidigeSet = "";
        /// <summary>Het standaardbericht van de taal, opzij gezet; null als er geen is.</summary>
        public string StandaardBestand;
        /// <summary>Het bericht is opgeslagen.</summary>
        public bool Opgeslagen;

        private readonly RichTextBox _tekst = new RichTextBox { AcceptsTab = true, DetectUrls = false };
        private readonly Button _opslaan = new Button();
        private readonly Button _standaard = new Button();
        private readonly Button _annuleren = new Button { DialogResult = DialogResult.Cancel };

        private static string Pad
        {
            get { return Path.Combine(FB.localdir, "Email_user" + dsem.cur_land + ".txt"); }
        }

        public edtemailForm()
        {
            ClientSize = new System.Drawing.Size(560, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            _tekst.SetBounds(10, 10, 540, 360);
            _tekst.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            foreach (Button b in new[] { _opslaan, _standaard, _annuleren }) b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _annuleren.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _opslaan.SetBounds(10, 380, 110, 28);
            _standaard.SetBounds(128, 380, 150, 28);
            _annuleren.SetBounds(440, 380, 110, 28);
            _opslaan.Text = Lang.T("KNOP_OPSLAAN", "Opslaan");
            _standaard.Text = Lang.T("LH_EMAIL_STANDAARD", "Standaardbericht");
            _annuleren.Text = Lang.T("lh_cancel", "Annuleren");
            _opslaan.Click += (s, e) => Bewaar();
            _standaard.Click += (s, e) => _tekst.Text = Mailsjabloon.LeesBestand(StandaardBestand);
            CancelButton = _annuleren;
            Controls.AddRange(new Control[] { _tekst, _opslaan, _standaard, _annuleren });
            Load += (s, e) =>
            {
                Text = Lang.T("LH_EMAIL_KOP", "E-mailbericht") + (HuidigeSet.Length > 0 ? " - " + HuidigeSet : "");
                _standaard.Enabled = StandaardBestand != null;
                _tekst.Text = Mailsjabloon.LeesBestand(Pad);
            };
        }

        private void Bewaar()
        {
            Directory.CreateDirectory(FB.localdir);
            _tekst.SaveFile(Pad, RichTextBoxStreamType.UnicodePlainText);
            Opgeslagen = true;
            Close();
        }
    }
}
