/*
 * Collects the settings for one form field (kind, label, required, read-only, fixed value) and, on
 * Place, hands a new FormFieldOverlayObject to whoever handles Plaatsen. The kind combo shows
 * translated names, while Soorten holds the internal key at the same index, and every lookup goes
 * through that index. The last kind used and the required and read-only checkboxes are remembered
 * in the Opties settings. WerkVinkjesBij keeps read-only and required from both being on, and
 * switches between a fixed-value text box and a fixed-checked box depending on the kind. Plaats
 * checks a fixed date value through CanvasHost.MaakOp before it builds the field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>Waarmee de bewerkbare velden een PDF-formulier wordt.</summary>
    internal class InvulveldFlyout : Flyout
    {
        /// <summary>
        /// The order must match the order of the combo items added in the constructor, because the
        /// selected index is used directly in this array.
        /// </summary>
        private static readonly string[] Soorten = { "tekst", "meer", "vink", "datum" };
        /// <summary>
        /// The Win32 edit-control message that sets the grey hint text shown while the box is
        /// empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);

        public  event EventHandler<FormFieldOverlayObject> Plaatsen;
        private readonly TextBox  _label         = new TextBox();
        private readonly ComboBox _soort         = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly CheckBox _vereist       = new CheckBox();
        private readonly CheckBox _alleenLezen   = new CheckBox();
        private readonly CheckBox _labelOpPagina = new CheckBox();
        private readonly TextBox  _waarde        = new TextBox();
        private readonly CheckBox _waardeAan     = new CheckBox();
        /// <summary>
        /// The same Font instance is given to every field placed from this flyout.
        /// </summary>
        private Font _font;

        public InvulveldFlyout() : base(TekstFlyout.Vertaal("ae_plaatsInvulveld", "Invulveld"), "⬚")
        {
            int y = 4, w = Flyout.InhoudBreedte;
            _font = new Font("Arial", 10f);

            _soort.Font = Theme.Normaal;
            _soort.Items.AddRange(new object[]
            {
                TekstFlyout.Vertaal("ui2_field_kind_text", "Tekst"),
                TekstFlyout.Vertaal("ui2_field_kind_multi", "Meerdere regels"),
                TekstFlyout.Vertaal("ui2_field_kind_check", "Vinkje"),
                TekstFlyout.Vertaal("ui2_field_kind_date", "Datum"),
            });
            // A missing or unknown saved kind gives -1 and falls back to index 0, "tekst".
            int gekozen = Array.IndexOf(Soorten, Settings.Get("Opties", "LaatsteVeldsoort", "tekst"));
            _soort.SelectedIndex = gekozen < 0 ? 0 : gekozen;
            _soort.SetBounds(0, y, w, 22);
            Inhoud.Controls.Add(_soort);
            y += 28;

            Label uitleg = new Label
            {
                Text      = TekstFlyout.Vertaal("ui2_field_hint2",
                    "Label, bijvoorbeeld \"Datum\" of \"Naam\". Het komt bij het veld te staan en is de tip voor wie invult."),
                Font      = Theme.Klein,
                ForeColor = Theme.TekstZacht,
                Bounds    = new Rectangle(0, y, w, 30),
            };
            Inhoud.Controls.Add(uitleg);
            y += 32;

            _label.Font = Theme.Normaal;
            // This runs after the kind is set, so a saved "datum" kind starts with the "Datum"
            // label filled in.
            _label.Text = DatumSuggestie();
            _label.SetBounds(0, y, w, 22);
            _label.HandleCreated += delegate
            {
                // A wParam of 1 keeps the hint visible even while the box has focus; any failure
                // is ignored.
                try { SendMessage(_label.Handle, EM_SETCUEBANNER, (IntPtr)1, TekstFlyout.Vertaal("ui2_field_label_ph", "Label, bijvoorbeeld Naam")); }
                catch { }
            };
            // Alleen suggereren wanneer het veld nog leeg is, zodat iemand die de tekst wist niet elke keer dezelfde datum terugkrijgt.
            // Zodra het type wisselt schuift we mee, zolang het veld nog bij een datum hoort.
            _soort.SelectedIndexChanged += delegate
            {
                string datum = TekstFlyout.Vertaal("ui2_field_default", "Datum");
                // Math.Max guards against SelectedIndex being -1.
                bool datumVeld = Soorten[Math.Max(0, _soort.SelectedIndex)] == "datum";
                // Switching to datum fills an empty label with "Datum"; switching away clears the
                // label only if it is still exactly that text, so typed labels stay.
                if (datumVeld && _label.Text.Trim().Length == 0) { _label.Text = datum; }
                else if (!datumVeld && _label.Text == datum) { _label.Text = ""; }
            };
            Inhoud.Controls.Add(_label);
            y += 28;

            // This box has no settings key, so it starts checked every time and is never saved.
            y = Vinkje(_labelOpPagina, TekstFlyout.Vertaal("ui2_field_label_page", "Label bij het veld zetten"), null, true, y, w);
            y = Vinkje(_vereist, TekstFlyout.Vertaal("ui2_field_required", "Verplicht"), "VeldVerplicht", false, y, w);
            y = Vinkje(_alleenLezen, TekstFlyout.Vertaal("ui2_field_readonly", "Alleen lezen"), "VeldAlleenLezen", false, y, w);

            _waarde.Font = Theme.Normaal;
            // The text box and _waardeAan share one row; WerkVinkjesBij shows only one of them,
            // based on the kind.
            _waarde.SetBounds(18, y, w - 18, 22);
            _waarde.HandleCreated += delegate
            {
                try { SendMessage(_waarde.Handle, EM_SETCUEBANNER, (IntPtr)1, TekstFlyout.Vertaal("ui2_field_fixed", "Vaste waarde")); }
                catch { }
            };
            Inhoud.Controls.Add(_waarde);

            // Bij een vinkje vervangt dit vinkje de vaste waarde.
            _waardeAan.Text = TekstFlyout.Vertaal("ui2_field_fixed_on", "Vast aangevinkt");
            _waardeAan.Font = Theme.Normaal;
            _waardeAan.SetBounds(18, y, w - 18, 20);
            Inhoud.Controls.Add(_waardeAan);
            y += 28;

            // _soort now has two handlers, the label suggestion first and this one second.
            _alleenLezen.CheckedChanged += delegate { WerkVinkjesBij(); };
            _soort.SelectedIndexChanged += delegate { WerkVinkjesBij(); };
            // Sets the first state before the user changes anything.
            WerkVinkjesBij();
            y += 4;

            FlatKnop plaats = new FlatKnop
            {
                Text   = TekstFlyout.Vertaal("ui2_place", "Plaats op pagina"),
                Primair = true,
                Bounds = new Rectangle(0, y, w, 26),
            };
            plaats.Click += delegate { Plaats(); };
            Inhoud.Controls.Add(plaats);
            y += 32;

            Label noot = new Label
            {
                Text      = TekstFlyout.Vertaal("ui2_field_edit_hint", "Zolang dit paneel open is, kun je velden die al in de PDF staan verplaatsen, groter maken of met Delete verwijderen."),
                Font      = Theme.Klein,
                ForeColor = Theme.TekstZacht,
                Bounds    = new Rectangle(0, y, w, 44),
            };
            Inhoud.Controls.Add(noot);
        }

        /// <summary>De beginwaarde van het label, per soort. Voor andere soorten dan een datum is die leeg.</summary>
        private string DatumSuggestie()
        {
            return Soorten[Math.Max(0, _soort.SelectedIndex)] == "datum"
                ? TekstFlyout.Vertaal("ui2_field_default", "Datum")
                : "";
        }

        /// <summary>
        /// Een veld dat alleen gelezen wordt hoort niet verplicht te zijn,
        /// en alleen zo'n veld krijgt een vaste waarde.
        /// </summary>
        private void WerkVinkjesBij()
        {
            bool leesalleen = _alleenLezen.Checked;
            // Unchecking this box also runs its settings handler, so the saved VeldVerplicht value
            // becomes "0"; unchecking read-only later does not bring it back.
            if (leesalleen) { _vereist.Checked = false; }
            _vereist.Enabled = !leesalleen;

            bool vinkje = Soorten[Math.Max(0, _soort.SelectedIndex)] == "vink";
            _waarde.Visible    = !vinkje;
            _waardeAan.Visible = vinkje;
            // Fixed values can only be entered while read-only is checked.
            _waarde.Enabled    = leesalleen;
            _waardeAan.Enabled = leesalleen;
        }

        private int Vinkje(CheckBox c, string tekst, string sleutel, bool standaard, int y, int b)
        {
            c.Text    = tekst;
            c.Font    = Theme.Normaal;
            // Without a key the default is used; otherwise only the saved value "1" counts as
            // checked.
            c.Checked = sleutel == null ? standaard : Settings.Get("Opties", sleutel, standaard ? "1" : "0") == "1";
            c.SetBounds(0, y, b, 20);
            if (sleutel != null)
            {
                // Every toggle is saved right away under its own key.
                c.CheckedChanged += delegate { Settings.Set("Opties", sleutel, c.Checked ? "1" : "0"); };
            }
            Inhoud.Controls.Add(c);
            // Returns the y for the next row; rows are 22 pixels apart.
            return y + 22;
        }

        private void Plaats()
        {
            string label = _label.Text;
            string soort = Soorten[Math.Max(0, _soort.SelectedIndex)];
            bool leesalleen = _alleenLezen.Checked;
            // Alleen een veld dat alleen gelezen wordt krijgt een vaste waarde; het vinkje heeft er geen.
            string waarde = leesalleen && soort != "vink" ? _waarde.Text.Trim() : "";
            if (soort == "meer" && leesalleen) { waarde = _waarde.Text; }

            // Een datum die niet zo eruitziet wordt niet stilletjes in het veld gestopt.
            if (soort == "datum" && waarde.Length > 0)
            {
                string datum;
                // On success MaakOp gives the date in normalized form, which replaces both the
                // value and the text in the box.
                if (!CanvasHost.MaakOp("datum:dd-mm-yyyy", waarde, out datum))
                {
                    Form vorm = FindForm();
                    if (vorm != null)
                    {
                        Terugkoppeling.Toon(vorm, Terugkoppeling.Soort.LetOp,
                            TekstFlyout.Vertaal("ui2_field_baddate", "Geen geldige datum"),
                            string.Format(TekstFlyout.Vertaal("ui2_field_bad_text", "\"{0}\" is niet ingevuld; het veld verwacht {1}."), waarde, "dd-mm-yyyy"),
                            null, null, 8);
                    }
                    // A rejected date stops here: the kind is not saved and no field is raised.
                    // The notice only appears when the flyout is on a form.
                    return;
                }
                waarde = datum;
                _waarde.Text = datum;
            }

            // The kind is remembered only once the field is actually being placed.
            Settings.Set("Opties", "LaatsteVeldsoort", soort);

            FormFieldOverlayObject veld = new FormFieldOverlayObject
            {
                Text           = label,
                Font           = _font,
                Soort          = soort,
                Vereist        = _vereist.Checked && !leesalleen,
                AlleenLezen    = leesalleen,
                Waarde         = waarde,
                Aan            = leesalleen && soort == "vink" && _waardeAan.Checked,
                LabelOpPagina  = _labelOpPagina.Checked,
            };
            if (Plaatsen != null) { Plaatsen(this, veld); }

            // En weer het begin invullen voor het volgende veld.
            _label.Text = DatumSuggestie();
        }
    }

}
