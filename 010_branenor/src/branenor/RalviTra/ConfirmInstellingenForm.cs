/*
 * Lets the user choose when a confirmation is requested and when a code by e-mail is required,
 * both as a general default and per stationery set. Each checkbox or list change is written
 * straight to Wachtwoordportaal and the melder is signalled. The two default checkboxes then call
 * Vul, which rebuilds both lists from the stored values so that derived checkmarks follow the new
 * default. The uiBezig flag is shared between Vul and every handler, so that filling the lists is
 * not taken for user input. The lists are first filled when the form is shown.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>
    /// SendReady Confirm: wanneer om een bevestiging wordt gevraagd.
    /// Standaard bij elk document, en per briefpapierset een eigen keuze.
    /// In het document zelf gaat CONFIRM:ja|nee altijd voor op dit scherm.
    /// </summary>
    internal class ConfirmInstellingenForm : Form
    {
        private readonly CheckBox chkStandaard = new CheckBox();
        private readonly ListView sets = new ListView();
        private readonly CheckBox chkCode = new CheckBox();
        private readonly ListView codeSets = new ListView();
        private readonly Bewaarmelder melder = new Bewaarmelder();
        /// <summary>
        /// True while Vul rebuilds the lists. The handlers return early then, so checkmarks that
        /// only follow a default are not saved as explicit per-set choices.
        /// </summary>
        private bool uiBezig;

        public ConfirmInstellingenForm()
        {
            Text = Tekst("SR_CONFIRM_INSTELLINGEN_KOP", "SendReady Confirm: wanneer om een bevestiging vragen");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 680);
            AutoScaleMode = AutoScaleMode.Dpi;

            var uitleg = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(528, 0),
                Text = Tekst("SR_CONFIRM_SETS_UITLEG",
                    "Standaard vraagt SendReady bij elk document met een TO:-adres om een bevestiging. " +
                    "Zet dat hier uit, of maak per briefpapierset een uitzondering. " +
                    "In het document zelf gaat CONFIRM:ja of CONFIRM:nee voor alles.")
            };
            uitleg.SetBounds(16, 12, 528, 60);
            Controls.Add(uitleg);

            chkStandaard.Text = Tekst("SR_CONFIRM_STANDAARD", "Standaard bij elk document een bevestiging vragen");
            chkStandaard.AutoSize = true;
            chkStandaard.Location = new Point(16, 86);
            // The initial state comes from the stored setting. The handler is attached after this
            // assignment, so setting it does not write back.
            chkStandaard.Checked = Wachtwoordportaal.ConfirmStandaard();
            chkStandaard.CheckedChanged += (s, e) =>
            {
                if (uiBezig) return;
                Wachtwoordportaal.ZetConfirmStandaard(chkStandaard.Checked);
                // Refills because sets without their own choice show the default. For example,
                // switching the default off unchecks every set whose stored preference is empty.
                Vul();
                melder.Toon(null);
            };
            Controls.Add(chkStandaard);

            var kopSets = new Label
            {
                AutoSize = true,
                Location = new Point(16, 120),
                Text = Tekst("SR_CONFIRM_SETS", "Per briefpapierset (aangevinkt = vragen):")
            };
            Controls.Add(kopSets);

            sets.View = View.List;
            sets.CheckBoxes = true;
            sets.HeaderStyle = ColumnHeaderStyle.None;
            sets.SetBounds(16, 144, 528, 170);
            sets.ItemChecked += (s, e) =>
            {
                if (uiBezig) return;
                // Unchecking stores "0", an explicit no that Vul keeps even when the default is
                // on; checking stores "1". Once a set is touched here it no longer follows the
                // default, since this handler never writes "".
                Wachtwoordportaal.ZetConfirmSet(e.Item.Text, e.Item.Checked ? "1" : "0");
                melder.Toon(null);
            };
            Controls.Add(sets);

            var uitlegCode = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(528, 0),
                Text = Tekst("SR_CONFIRM_CODE_UITLEG",
                    "Code per e-mail: gaat de mail naar meer dan een persoon (ook CC of BCC), dan krijgt " +
                    "elke ontvanger eerst een code in zijn eigen mailbox. Wie bij een mailbox kan, kan ook " +
                    "die code lezen. Bij een ontvanger is de link genoeg. " +
                    "In het document zelf gaat CONFIRMCODE:ja of CONFIRMCODE:nee voor alles.")
            };
            uitlegCode.SetBounds(16, 328, 528, 50);
            Controls.Add(uitlegCode);

            chkCode.Text = Tekst("SR_CONFIRM_CODE_STANDAARD", "Altijd een code vragen, ook bij een ontvanger");
            chkCode.AutoSize = true;
            chkCode.Location = new Point(16, 392);
            chkCode.Checked = Wachtwoordportaal.ConfirmCodeStandaard();
            chkCode.CheckedChanged += (s, e) =>
            {
                if (uiBezig) return;
                Wachtwoordportaal.ZetConfirmCodeStandaard(chkCode.Checked);
                Vul();
                melder.Toon(null);
            };
            Controls.Add(chkCode);

            var kopCodeSets = new Label
            {
                AutoSize = true,
                Location = new Point(16, 424),
                Text = Tekst("SR_CONFIRM_CODE_SETS", "Altijd een code bij deze briefpapiersets:")
            };
            Controls.Add(kopCodeSets);

            codeSets.View = View.List;
            codeSets.CheckBoxes = true;
            codeSets.HeaderStyle = ColumnHeaderStyle.None;
            codeSets.SetBounds(16, 448, 528, 140);
            codeSets.ItemChecked += (s, e) =>
            {
                if (uiBezig) return;
                // Unlike the confirmation list, unchecking stores "" rather than "0". Vul only
                // tests for "1" here, so an empty value simply means no extra code for that set.
                Wachtwoordportaal.ZetConfirmCodeSet(e.Item.Text, e.Item.Checked ? "1" : "");
                melder.Toon(null);
            };
            Controls.Add(codeSets);

            var sluiten = new Button
            {
                Text = Tekst("SR_PORTAAL_VWO_SLUITEN", "Sluiten"),
                DialogResult = DialogResult.OK
            };
            sluiten.SetBounds(456, 638, 88, 32);
            Controls.Add(sluiten);
            // Enter and Escape both close with OK. Every change is already saved when it is
            // clicked, so there is nothing left to confirm or undo.
            AcceptButton = CancelButton = sluiten;

            melder.Location = new Point(16, 646);
            melder.RechterRand = sluiten.Left - 12;
            Controls.Add(melder);

            // Filling waits for Shown, so both lists stay empty until the form is displayed.
            Shown += (s, e) => Vul();
        }

        /// <summary>
        /// Rebuilds both lists from scratch, one item per set in the order ConfirmSets returns
        /// them. Each checkmark is derived from the stored per-set value and the current state of
        /// the default checkboxes.
        /// </summary>
        private void Vul()
        {
            uiBezig = true;
            try
            {
                sets.Items.Clear();
                codeSets.Items.Clear();
                foreach (var set in Wachtwoordportaal.ConfirmSets())
                {
                    // For example, with the default on, a stored "" shows as checked, a stored "0"
                    // as unchecked, and a stored "1" as checked regardless of the default.
                    var voorkeur = Wachtwoordportaal.ConfirmSet(set);
                    sets.Items.Add(new ListViewItem(set)
                    {
                        // geen eigen keuze = de algemene standaard
                        Checked = voorkeur == "1" || (voorkeur == "" && chkStandaard.Checked)
                    });

                    // A code set shows as checked when its stored value is "1" or when a code is
                    // required for everyone. Any other stored value falls back to the default
                    // checkbox.
                    var code = Wachtwoordportaal.ConfirmCodeSet(set);
                    codeSets.Items.Add(new ListViewItem(set)
                    {
                        Checked = code == "1" || chkCode.Checked
                    });
                }
                // When a code is always required every item is checked anyway, so the list is
                // disabled instead of accepting per-set changes it would not show.
                codeSets.Enabled = !chkCode.Checked;
            }
            finally
            {
                // Resetting in finally keeps the handlers working even if reading the settings
                // throws; otherwise every later change would be ignored.
                uiBezig = false;
            }
        }

        /// <summary>
        /// Passes the key and the fallback text to VwoForm.TekstVoor and returns its result.
        /// </summary>
        private static string Tekst(string sleutel, string terugval)
        {
            return VwoForm.TekstVoor(sleutel, terugval);
        }
    }
}
