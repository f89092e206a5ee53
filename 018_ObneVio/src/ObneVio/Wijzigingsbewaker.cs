/*
 * Guards dialogs against losing unsaved edits by comparing two text snapshots of the form's
 * controls. Koppel hooks Shown and FormClosing, and the two handlers share the captured begin
 * variable. Stand builds each snapshot by walking the control tree recursively through Voeg and
 * then appending an optional caller-supplied string.
 */
using System;
using System.Text;
using System.Windows.Forms;
using ObneVio;

namespace ObneVio
{
    /// <summary>
    /// Waakt bij dialogen over niet-opgeslagen wijzigingen.
    /// </summary>
    public static class Wijzigingsbewaker
    {
        /// <summary>
        /// Legt bij het tonen de stand van het scherm vast en waakt bij het sluiten: een
        /// ongewijzigd venster gaat stilzwijgend dicht, een gewijzigd venster vraagt eerst.
        /// Sluiten met OK wordt niet tegengehouden.
        /// extraStand vangt wijzigingen op buiten de schermelementen om.
        /// </summary>
        public static void Koppel(Form venster, Func<string> extraStand = null)
        {
            // begin stays null until Shown fires, so a form that closes before it is ever shown
            // closes without asking.
            string begin = null;
            venster.Shown += delegate
            {
                begin = Stand(venster, extraStand);
            };
            venster.FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (begin == null || venster.DialogResult == DialogResult.OK) return;
                // Only user closes and CloseReason.None get past this check, so closes caused by
                // Windows shutdown or Application.Exit never ask.
                if (e.CloseReason != CloseReason.UserClosing && e.CloseReason != CloseReason.None) return;
                if (Stand(venster, extraStand) == begin) return;
                if (MessageBox.Show(venster, Suitestijl.Tekst("VRAAG_WIJZIGINGEN_WEG", "Uw wijzigingen zijn niet opgeslagen. Weggooien?"),
                        venster.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    // Resetting the result clears the value set by the button that started the
                    // close, so the dialog stays open without that result.
                    venster.DialogResult = DialogResult.None;
                }
            };
        }

        public static string Stand(Control wortel, Func<string> extraStand = null)
        {
            StringBuilder sb = new StringBuilder();
            Voeg(wortel, sb);
            // The \x01 separator keeps the extra state apart from the control text; a null from
            // extraStand counts as an empty string.
            if (extraStand != null) sb.Append('\x01').Append(extraStand() ?? "");
            return sb.ToString();
        }

        private static void Voeg(Control c, StringBuilder sb)
        {
            // Every child, even a type not listed below, adds a \x02 separator, so adding or
            // removing controls also changes the snapshot.
            foreach (Control k in c.Controls)
            {
                TextBoxBase tb = k as TextBoxBase;
                if (tb != null) sb.Append(tb.Text);
                else
                {
                    CheckBox cb = k as CheckBox;
                    if (cb != null) sb.Append(cb.Checked ? '1' : '0');
                    else
                    {
                        RadioButton rb = k as RadioButton;
                        if (rb != null) sb.Append(rb.Checked ? '1' : '0');
                        else
                        {
                            NumericUpDown nud = k as NumericUpDown;
                            if (nud != null) sb.Append(nud.Value);
                            else
                            {
                                ComboBox co = k as ComboBox;
                                // In a DropDownList the text follows the selection, so the index
                                // alone is enough; an editable combo with index -1 and typed "abc"
                                // adds "-1abc".
                                if (co != null) sb.Append(co.SelectedIndex)
                                    .Append(co.DropDownStyle == ComboBoxStyle.DropDownList ? "" : co.Text);
                                else
                                {
                                    ListBox lb = k as ListBox;
                                    if (lb != null) sb.Append(lb.SelectedIndex);
                                }
                            }
                        }
                    }
                }
                sb.Append('\x02');
                if (k.HasChildren) Voeg(k, sb);
            }
        }
    }
}
