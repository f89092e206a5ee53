/*
 * De stempels als deelvenster: meteen een voorbeeld en plaatsen op de pagina.
 * De eigen stempels blijven bewaard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Shows preset and user-made stamps in one dropdown, previews the selected one and hands it to
    /// the host for placing on the page. Laad fills the list with the StampFactory presets followed
    /// by the saved custom stamps. Each selection change runs ToonVoorbeeld, which renders a fresh
    /// preview bitmap for the picture box to paint and sets whether the place and delete buttons
    /// are enabled. Adding or deleting a custom stamp rewrites the saved list through StampFactory
    /// and then reloads the whole dropdown. Placing renders the stamp to a file and raises Plaatsen
    /// with the file path and the stamp id.
    /// </summary>
    internal class StempelFlyout : Flyout
    {
        /// <summary>
        /// Raised with a two-element array: the rendered PNG path first and the stamp id second.
        /// </summary>
        public event EventHandler<string[]> Plaatsen;

        private readonly ComboBox _keuze = new ComboBox();
        private readonly PictureBox _voorbeeld = new PictureBox();
        private readonly FlatKnop _plaats = new FlatKnop();
        private readonly TextBox _eigenTekst = new TextBox();
        private readonly FlatKnop _eigenKleur = new FlatKnop();
        private readonly FlatKnop _eigenMaak = new FlatKnop();
        private readonly FlatKnop _wis = new FlatKnop();
        /// <summary>
        /// Custom stamps as last loaded by Laad; adding and deleting reread the saved list rather
        /// than editing this one.
        /// </summary>
        private List<StampFactory.CustomStamp> _eigen;
        /// <summary>
        /// Colour for the next custom stamp, changed through KiesKleur and shown on the swatch
        /// button.
        /// </summary>
        private Color _kleur = ColorTranslator.FromHtml("#1F4E9C");
        /// <summary>
        /// Preview bitmap owned by this flyout: ToonVoorbeeld disposes the previous one before
        /// rendering a new one, and Dispose frees the last one.
        /// </summary>
        private Bitmap _beeld;

        public StempelFlyout()
            : base(TekstFlyout.Vertaal("ae_secStamps", "Stempels"), "★")
        {
            // y is the top of the next row and b the content width. Rows stack downward: dropdown
            // at 4, preview at 30, place button at 76, separator at 110, heading at 118, text box
            // with colour swatch at 136, and add button at 162.
            int y = 4, b = InhoudBreedte;

            _keuze.DropDownStyle = ComboBoxStyle.DropDownList;
            _keuze.Font = Theme.Normaal;
            // A width of b - 30 leaves a 4-pixel gap before the 26-pixel delete button at b - 26.
            _keuze.SetBounds(0, y, b - 30, 22);
            _keuze.SelectedIndexChanged += (s, e) => ToonVoorbeeld();
            Inhoud.Controls.Add(_keuze);

            _wis.ActieIcoon = RailIcoon.Actie.Verwijderen;
            _wis.SetBounds(b - 26, y, 26, 22);
            _wis.Click += (s, e) => VerwijderEigen();
            Uitleg(_wis, TekstFlyout.Vertaal("ui2_tip_stamp_del", "Eigen stempel verwijderen"));
            Inhoud.Controls.Add(_wis);
            y += 26;

            _voorbeeld.SetBounds(0, y, b, 40);
            _voorbeeld.BorderStyle = BorderStyle.FixedSingle;
            _voorbeeld.BackColor = Color.White;
            // Paints the current _beeld fitted into the box; ToonVoorbeeld only swaps the bitmap
            // and invalidates.
            _voorbeeld.Paint += (s, e) => TekenPassend(e.Graphics, _beeld, _voorbeeld.ClientRectangle);
            Inhoud.Controls.Add(_voorbeeld);
            y += 46;

            _plaats.Text = TekstFlyout.Vertaal("ui2_place", "Plaats op pagina");
            _plaats.Primair = true;
            _plaats.SetBounds(0, y, b, 26);
            _plaats.Click += (s, e) => Plaats();
            Inhoud.Controls.Add(_plaats);
            y += 34;

            // *** Eigen stempel ***
            Label scheiding = new Label { BorderStyle = BorderStyle.Fixed3D, Bounds = new Rectangle(0, y, b, 2) };
            Inhoud.Controls.Add(scheiding);
            y += 8;

            Label eigenKop = new Label { Text = TekstFlyout.Vertaal("ui2_stamp_own", "Eigen stempel"), Font = Theme.Vet, ForeColor = Theme.Tekst, Bounds = new Rectangle(0, y, b, 16) };
            Inhoud.Controls.Add(eigenKop);
            y += 18;

            _eigenTekst.Font = Theme.Normaal;
            _eigenTekst.SetBounds(0, y, b - 30, 22);
            Inhoud.Controls.Add(_eigenTekst);

            _eigenKleur.SetBounds(b - 26, y, 26, 22);
            _eigenKleur.Staal = true;
            _eigenKleur.BackColor = _kleur;
            _eigenKleur.Click += (s, e) => KiesKleur();
            Inhoud.Controls.Add(_eigenKleur);
            y += 26;

            _eigenMaak.Text = TekstFlyout.Vertaal("ui2_stamp_add", "Toevoegen aan de lijst");
            _eigenMaak.SetBounds(0, y, b, 24);
            _eigenMaak.Click += (s, e) => VoegEigenToe();
            Inhoud.Controls.Add(_eigenMaak);

            // Loading last means the change handler and the buttons it enables already exist when
            // the first item gets selected.
            Laad();
        }

        /// <summary>Vult de keuzelijst met de ingebouwde en de eigen stempels.</summary>
        private void Laad()
        {
            try
            {
                _keuze.Items.Clear();
                // Presets come first and custom stamps after them, which VoegEigenToe relies on
                // when it selects the last entry.
                foreach (string sleutel in StampFactory.PresetKeys)
                    _keuze.Items.Add(new Regel { Sleutel = sleutel, Naam = StampFactory.PresetText(sleutel) });

                _eigen = StampFactory.LoadCustom();
                // A null result from LoadCustom leaves only the presets in the list.
                if (_eigen != null)
                    foreach (StampFactory.CustomStamp cs in _eigen)
                        _keuze.Items.Add(new Regel { Eigen = cs, Naam = cs.Text });

                // Setting the index raises SelectedIndexChanged, so this also renders the first
                // preview.
                if (_keuze.Items.Count > 0) _keuze.SelectedIndex = 0;
            }
            catch (Exception exc) { Ui2Log.Fout("stempels laden", exc); }
        }

        private void ToonVoorbeeld()
        {
            Regel r = _keuze.SelectedItem as Regel;
            // The old bitmap goes first, so an empty selection or a failed render leaves no stale
            // preview behind.
            if (_beeld != null)
            {
                _beeld.Dispose();
                _beeld = null;
            }
            // With no selection the box repaints and placing is disabled.
            if (r == null)
            {
                _voorbeeld.Invalidate();
                _plaats.Enabled = false;
                return;
            }
            try
            {
                // Custom stamps carry their own text and colour; presets look both up by key.
                string tekst = r.Eigen != null ? r.Eigen.Text : StampFactory.PresetText(r.Sleutel);
                Color kleur = r.Eigen != null ? r.Eigen.Color : StampFactory.PresetColor(r.Sleutel);
                _beeld = StampFactory.Render(tekst, kleur);
                _plaats.Enabled = true;
                // Only custom stamps can be deleted, so the delete button follows the kind of the
                // selected item.
                _wis.Enabled = r.Eigen != null;
            }
            catch (Exception exc)
            {
                Ui2Log.Fout("stempelvoorbeeld", exc);
                // After a render failure _beeld stays null and placing stays off.
                _plaats.Enabled = false;
            }
            _voorbeeld.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // The preview bitmap is not a child control, so it is freed here.
            if (disposing && _beeld != null) { _beeld.Dispose(); _beeld = null; }
            base.Dispose(disposing);
        }

        private void KiesKleur()
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = _kleur;
                dlg.FullOpen = true;
                // Cancelling keeps the previous colour.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _kleur = dlg.Color;
                _eigenKleur.BackColor = _kleur;
            }
        }

        private void VoegEigenToe()
        {
            // Blank or whitespace-only text adds nothing and puts focus back in the box.
            string t = (_eigenTekst.Text ?? "").Trim();
            if (t.Length == 0) { _eigenTekst.Focus(); return; }
            try
            {
                // The saved list is reread so the new stamp is appended to what is stored,
                // starting from an empty list when nothing is saved.
                List<StampFactory.CustomStamp> lijst = StampFactory.LoadCustom() ?? new List<StampFactory.CustomStamp>();
                lijst.Add(new StampFactory.CustomStamp { Text = t, Color = _kleur });
                StampFactory.SaveCustom(lijst);
                _eigenTekst.Text = "";
                // Rebuilds the dropdown from storage, which puts the stamp just saved at the end.
                Laad();
                // Selects that last entry, which triggers its preview.
                _keuze.SelectedIndex = _keuze.Items.Count - 1;
            }
            catch (Exception exc) { Ui2Log.Fout("eigen stempel opslaan", exc); }
        }

        private void VerwijderEigen()
        {
            Regel r = _keuze.SelectedItem as Regel;
            // An empty selection or a preset cannot be deleted.
            if (r == null || r.Eigen == null) return;
            if (MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_stamp_del", "Stempel {0} verwijderen?"), r.Eigen.Text),
                    "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                List<StampFactory.CustomStamp> lijst = StampFactory.LoadCustom();
                if (lijst != null)
                {
                    // Matches on text and ARGB value, so every saved copy with that text and
                    // colour is removed. Comparing ToArgb avoids Color equality, which also
                    // compares names.
                    lijst.RemoveAll(cs => cs.Text == r.Eigen.Text && cs.Color.ToArgb() == r.Eigen.Color.ToArgb());
                    StampFactory.SaveCustom(lijst);
                }
                // Reloading selects the first entry again.
                Laad();
            }
            catch (Exception exc) { Ui2Log.Fout("stempel verwijderen", exc); }
        }

        private void Plaats()
        {
            Regel r = _keuze.SelectedItem as Regel;
            if (r == null) return;
            try
            {
                // Renders by the custom stamp itself or by preset key. The id comes from the same
                // source, so both halves of the event belong together.
                string png = r.Eigen != null ? StampFactory.RenderToFile(r.Eigen) : StampFactory.RenderToFile(r.Sleutel);
                string id = r.Eigen != null ? StampFactory.StampId(r.Eigen) : StampFactory.StampId(r.Sleutel);
                // An empty path means there is nothing to place, so the event is not raised.
                if (string.IsNullOrEmpty(png)) return;
                // Copying the delegate first keeps a handler removed between the check and the
                // call from causing a null invocation.
                EventHandler<string[]> h = Plaatsen;
                if (h != null) h(this, new[] { png, id });
            }
            catch (Exception exc) { Ui2Log.Fout("stempel plaatsen", exc); }
        }

        /// <summary>Een keuzelijsttekst, met het stempel erachter.</summary>
        private sealed class Regel
        {
            /// <summary>
            /// Set only for presets.
            /// </summary>
            public string Sleutel;
            /// <summary>
            /// Set only for custom stamps. ToonVoorbeeld, VerwijderEigen and Plaats tell the two
            /// kinds apart by whether this is null.
            /// </summary>
            public StampFactory.CustomStamp Eigen;
            public string Naam;
            /// <summary>
            /// The dropdown displays each item's ToString, so it shows Naam.
            /// </summary>
            public override string ToString() { return Naam; }
        }
    }
}
