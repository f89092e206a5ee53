/*
 * Shows a fixed dialog with a drop-down of visibility levels and, on OK, copies the chosen level,
 * department id and name into the public fields for the caller to read after closing. The choices
 * are, in order: the optional personal entry, each department the portal reports with Beheer set,
 * and the organisation entry when MagLicentie allows it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>Laat de gebruiker kiezen voor wie iets zichtbaar is: alleen ikzelf, een
    /// afdeling die de gebruiker beheert, of de hele organisatie.</summary>
    internal class LaagKiesForm : Form
    {
        /// <summary>
        /// These stay at 0, persoon and an empty name unless OK is clicked.
        /// </summary>
        public int AfdelingId;
        public string Laag = "persoon";
        public string Afdeling = "";

        public LaagKiesForm(string kop) : this(kop, true)
        {
        }

        public LaagKiesForm(string kop, bool metPersoon)
        {
            Text = kop;
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 120);
            AutoScaleMode = AutoScaleMode.Dpi;

            cb.DropDownStyle = ComboBoxStyle.DropDownList;
            cb.SetBounds(16, 16, 388, 26);
            if (metPersoon)
            {
                lagen.Add(new string[] { "persoon", "0", "" });
                cb.Items.Add(Tekst("SR_ADRES_ALLEEN_IK", "Alleen ik"));
            }
            foreach (ObneVio.Wachtwoordportaal.Afdeling afd in ObneVio.Wachtwoordportaal.Afdelingen())
                if (afd.Beheer)
                {
                    lagen.Add(new string[] { "afdeling", afd.Id.ToString(), afd.Naam });
                    cb.Items.Add(afd.Naam);
                }
            if (ObneVio.Wachtwoordportaal.MagLicentie())
            {
                lagen.Add(new string[] { "organisatie", "0", "" });
                cb.Items.Add(Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie"));
            }
            // Selects the first entry, or nothing when no choice was added.
            cb.SelectedIndex = cb.Items.Count > 0 ? 0 : -1;
            Controls.Add(cb);

            Button knopOk = new Button();
            knopOk.SetBounds(204, 76, 96, 28);
            knopOk.Text = Tekst("SR_PORTAAL_VWO_KNOP", "Akkoord");
            // With an empty list the button stays disabled, so the click handler never reads lagen
            // at index -1.
            knopOk.Enabled = cb.Items.Count > 0;
            knopOk.Click += delegate
            {
                string[] laag = lagen[cb.SelectedIndex];
                Laag = laag[0];
                // laag[1] always holds a number as text: "0" for persoon and organisatie, the
                // department id otherwise; department 7 gives AfdelingId 7.
                AfdelingId = int.Parse(laag[1]);
                Afdeling = laag[2];
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(knopOk);
            AcceptButton = knopOk;

            Button knopNee = new Button();
            knopNee.SetBounds(308, 76, 96, 28);
            knopNee.Text = Tekst("SR_PORTAAL_VWO_NEE", "Annuleren");
            knopNee.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(knopNee);
            CancelButton = knopNee;
        }

        private readonly ComboBox cb = new ComboBox();
        /// <summary>
        /// Each entry holds level, id as text and name, at the same index as its item in cb; adding
        /// to only one of the two breaks the lookup on OK.
        /// </summary>
        private readonly List<string[]> lagen = new List<string[]>();

        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
