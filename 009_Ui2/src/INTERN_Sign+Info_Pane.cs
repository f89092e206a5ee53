/*
 * Keeps a drop-down list of saved signatures from SignatureLibrary, shows a preview of the chosen
 * one, and lets the user add one from an image file, rename it, delete it or place it on the page.
 * Laad rebuilds the list and picks a selection. Every selection change then runs ToonVoorbeeld,
 * which loads an in-memory copy of the image into _beeld and enables the action buttons only when
 * that load works. Adding, renaming and placing all write the chosen name to the
 * SignTool/LastSignatureName setting, which Laad uses as a fallback selection. The actual placing
 * and the making of transparent signatures are left to whoever handles the Plaatsen,
 * SignToolGevraagd and TransparantMakenGevraagd events.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    // ---------------------------------------------------------------- Handtekening

    internal class HandtekeningFlyout : Flyout
    {
        /// <summary>
        /// Raised with the full file path of the chosen signature, and only after Plaats has
        /// checked that the file exists.
        /// </summary>
        public event EventHandler<string> Plaatsen;
        /// <summary>
        /// Raised by the bottom button; this flyout does not build the transparent signature
        /// itself.
        /// </summary>
        public event EventHandler          SignToolGevraagd;

        private readonly ComboBox  _lijst   = new ComboBox();
        private readonly PictureBox _voorbeeld = new PictureBox();
        private readonly FlatKnop   _plaats    = new FlatKnop();
        private readonly FlatKnop   _nieuw     = new FlatKnop();
        private readonly FlatKnop   _wis       = new FlatKnop();
        private readonly FlatKnop   _nieuwUitBestand = new FlatKnop();
        private readonly FlatKnop   _hernoem   = new FlatKnop();
        private readonly Label      _leeg      = new Label();
        /// <summary>
        /// The preview image owned by this flyout: ToonVoorbeeld replaces it, Dispose releases it,
        /// and it is null whenever there is nothing to show.
        /// </summary>
        private Bitmap _beeld;

        public HandtekeningFlyout() : base(TekstFlyout.Vertaal("ae_secSignature", "Handtekening"), "✒")
        {
            // y moves down the panel row by row; w is the usable content width.
            int y = 4, w = InhoudBreedte;

            _lijst.DropDownStyle = ComboBoxStyle.DropDownList;
            _lijst.Font          = Theme.Normaal;
            // The list ends at w-84 so the three small buttons fit to its right, at w-80, w-53 and
            // w-26, with small gaps between them.
            _lijst.SetBounds(0, y, w - 84, 22);
            // This also fires for selections made in code, such as those in Laad, Kies and after
            // adding or renaming.
            _lijst.SelectedIndexChanged += delegate { ToonVoorbeeld(); };
            // F2 hernoemt, zoals in een bestandsbeheerder. Het kleine potloodje doet hetzelfde, zodat het niet enkel via het toetsenbord kan.
            _lijst.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.F2) { return; }
                Hernoem();
                // Marked as handled so the combo box does not also act on the key.
                e.Handled = true;
            };
            Inhoud.Controls.Add(_lijst);

            _nieuwUitBestand.Icoon = "+";
            _nieuwUitBestand.SetBounds(w - 80, y, 25, 22);
            _nieuwUitBestand.Click += delegate { NieuwUitBestand(); };
            Uitleg(_nieuwUitBestand, TekstFlyout.Vertaal("ui2_tip_sig_new", "Handtekening toevoegen uit een afbeelding"));
            Inhoud.Controls.Add(_nieuwUitBestand);

            _hernoem.ActieIcoon = RailIcoon.Actie.Bewerken;
            _hernoem.SetBounds(w - 53, y, 25, 22);
            _hernoem.Click += delegate { Hernoem(); };
            Uitleg(_hernoem, TekstFlyout.Vertaal("ui2_tip_sig_rename", "Naam wijzigen (F2)"));
            Inhoud.Controls.Add(_hernoem);

            _wis.ActieIcoon = RailIcoon.Actie.Verwijderen;
            _wis.SetBounds(w - 26, y, 26, 22);
            _wis.Click += delegate { Verwijder(); };
            Uitleg(_wis, TekstFlyout.Vertaal("ui2_tip_sig_del", "Deze handtekening verwijderen"));
            Inhoud.Controls.Add(_wis);

            y += 26;
            _voorbeeld.SetBounds(0, y, w, 60);
            _voorbeeld.BorderStyle = BorderStyle.FixedSingle;
            _voorbeeld.BackColor   = Color.White;
            _voorbeeld.Paint += delegate(object s, PaintEventArgs e)
            {
                TekenPassend(e.Graphics, _beeld, _voorbeeld.ClientRectangle);
            };
            Inhoud.Controls.Add(_voorbeeld);

            _leeg.Text      = TekstFlyout.Vertaal("ui2_sig_none", "Nog geen handtekening.\r\nMaak er een met de knop hieronder.");
            _leeg.Font      = Theme.Klein;
            _leeg.ForeColor = Theme.TekstZacht;
            _leeg.TextAlign = ContentAlignment.MiddleCenter;
            // The empty-state label has the same bounds as the preview and is brought in front of
            // it; ToonVoorbeeld only switches its visibility.
            _leeg.SetBounds(0, y, w, 60);
            Inhoud.Controls.Add(_leeg);
            _leeg.BringToFront();

            y += 66;
            _plaats.Text = TekstFlyout.Vertaal("ui2_place", "Plaats op pagina");
            _plaats.Primair = true;
            _plaats.SetBounds(0, y, w, 26);
            _plaats.Click += delegate { Plaats(); };
            Inhoud.Controls.Add(_plaats);

            y += 30;
            _nieuw.Text = TekstFlyout.Vertaal("ui2_make_transparent", "Transparante handtekening maken");
            _nieuw.SetBounds(0, y, w, 24);
            _nieuw.Click += delegate
            {
                if (SignToolGevraagd != null) { SignToolGevraagd(this, EventArgs.Empty); }
            };
            Inhoud.Controls.Add(_nieuw);

            // Runs last, so all buttons exist before ToonVoorbeeld sets their Enabled state.
            Laad();
        }

        /// <summary>De handtekening die nu gekozen is.</summary>
        public string HuidigeNaam
        {
            // Returns an empty string instead of null when nothing is selected.
            get { return _lijst.SelectedItem as string ?? ""; }
        }

        /// <summary>Kiest de handtekening met deze naam, als die er staat.</summary>
        public void Kies(string naam)
        {
            if (string.IsNullOrEmpty(naam)) { return; }
            // Names that are not in the list are ignored, and the current selection stays.
            if (_lijst.Items.Contains(naam)) { _lijst.SelectedItem = naam; }
        }

        /// <summary>Leest de lijst met handtekeningen opnieuw uit de map.</summary>
        public void Laad()
        {
            try
            {
                // The selection is read before Clear, because clearing the items drops it.
                string gekozen = _lijst.SelectedItem as string;
                _lijst.Items.Clear();

                foreach (string naam in SignatureLibrary.GetNames())
                {
                    _lijst.Items.Add(naam);
                }

                // Order of preference: the earlier selection, then the last saved name, then the
                // first item. An empty list ends with no selection.
                if (gekozen != null && _lijst.Items.Contains(gekozen))
                {
                    _lijst.SelectedItem = gekozen;
                }
                else
                {
                    string laatste = Settings.Get("SignTool", "LastSignatureName", "");
                    if (!string.IsNullOrEmpty(laatste) && _lijst.Items.Contains(laatste))
                    {
                        _lijst.SelectedItem = laatste;
                    }
                    else if (_lijst.Items.Count > 0)
                    {
                        _lijst.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the list may be empty or partly filled.
                Ui2Log.Fout("handtekeningen laden", ex);
            }

            // Called directly so the preview and buttons match the list even when no
            // selection-change event fired, for example with an empty list.
            ToonVoorbeeld();
        }

        private void ToonVoorbeeld()
        {
            string pad = HuidigPad();
            // The old image is disposed before it is replaced, so only one copy is held.
            if (_beeld != null) { _beeld.Dispose(); _beeld = null; }

            // ok decides both whether the preview shows and whether place, delete and rename are
            // available.
            bool ok = !string.IsNullOrEmpty(pad) && File.Exists(pad);
            if (ok)
            {
                // De afbeelding afzonderlijk houden, anders blijft het bestand open zolang het voorbeeld bestaat.
                try { using (Bitmap brut = new Bitmap(pad)) { _beeld = new Bitmap(brut); } }
                catch { ok = false; }
            }

            // Repaints with the new _beeld, or with nothing when it is null.
            _voorbeeld.Invalidate();
            _leeg.Visible   = !ok;
            _plaats.Enabled = ok;
            _wis.Enabled    = ok;
            _hernoem.Enabled = ok;
        }

        protected override void Dispose(bool disposing)
        {
            // Child controls go with the base class; the bitmap is not a control, so it is
            // released here.
            if (disposing && _beeld != null) { _beeld.Dispose(); _beeld = null; }
            base.Dispose(disposing);
        }

        // ------------------------------------------------------ Beheer

        private string HuidigPad()
        {
            string naam = _lijst.SelectedItem as string;
            if (string.IsNullOrEmpty(naam)) { return null; }
            // A failing PathFor is treated like "no signature": the caller gets null.
            try { return SignatureLibrary.PathFor(naam); }
            catch { return null; }
        }

        private void Verwijder()
        {
            string naam = _lijst.SelectedItem as string;
            if (string.IsNullOrEmpty(naam)) { return; }

            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_sig_del", "Handtekening \"{0}\" verwijderen?"), naam), "PDFixer",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { return; }

            // Whether the delete fails or not, the list is reloaded from the library.
            try { SignatureLibrary.Delete(naam); }
            catch (Exception ex) { Ui2Log.Fout("handtekening wissen", ex); }
            Laad();
        }

        /// <summary>
        /// Haalt een handtekening uit een afbeelding die al op de schijf staat.
        /// De naam mag in Windows alle kanten op wijzen, dus die vragen we eerst.
        /// </summary>
        private void NieuwUitBestand()
        {
            using (OpenFileDialog dialoog = new OpenFileDialog())
            {
                dialoog.Filter = "Afbeelding|*.png;*.jpg;*.jpeg;*.bmp";
                dialoog.Title  = TekstFlyout.Vertaal("ui2_sig_new", "Handtekening kiezen");
                if (dialoog.ShowDialog(this) != DialogResult.OK) { return; }

                // The file name without its extension becomes the suggested name, e.g.
                // "handtekening.png" gives "handtekening".
                string voorstel = Path.GetFileNameWithoutExtension(dialoog.FileName);
                string naam = Vraag(TekstFlyout.Vertaal("ui2_sig_name", "Naam van de handtekening"), voorstel);
                // Cancelling, or entering only spaces, stops before anything is saved.
                if (string.IsNullOrEmpty(naam)) { return; }

                try
                {
                    // The library gets a copy made in memory, not the bitmap still tied to the
                    // chosen file.
                    using (Bitmap brut = new Bitmap(dialoog.FileName))
                    using (Bitmap los = new Bitmap(brut))
                    {
                        SignatureLibrary.Save(naam, los);
                    }
                    // Stored so that later reloads can fall back to this signature.
                    Settings.Set("SignTool", "LastSignatureName", naam);
                }
                catch (Exception ex)
                {
                    Ui2Log.Fout("handtekening opslaan", ex);
                    MessageBox.Show(this, TekstFlyout.Vertaal("ui2_sig_save_failed", "Deze afbeelding kon niet worden opgeslagen."), "PDFixer",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // After a failed save there is no reload and no offer of a transparent
                    // version.
                    return;
                }

                Laad();
                // Selected explicitly because Laad keeps the earlier selection first, which would
                // otherwise win over the new name.
                if (_lijst.Items.Contains(naam)) { _lijst.SelectedItem = naam; }

                // Een handtekening met een witte achtergrond plakt mee jpeg tegen de tekst aan.
                // Daarom bieden we meteen een transparante versie aan.
                BiedTransparantAan(dialoog.FileName);
            }
        }

        /// <summary>
        /// Vraagt alleen wanneer de afbeelding een ondoorzichtige achtergrond heeft.
        /// Een handtekening met doorzichtigheid gedraagt zich goed en hoeft dus niets.
        /// </summary>
        private void BiedTransparantAan(string pad)
        {
            bool witteKant;
            try
            {
                using (Bitmap brut = new Bitmap(pad))
                {
                    // Any load failure ends the method quietly, without asking the user anything.
                    witteKant = !brut.HasTransparency();
                }
            }
            catch { return; }
            if (!witteKant) { return; }

            // Translated texts from Lang, with fixed Dutch texts when a key gives nothing.
            string vraag = Lang.Get("ae_stampOpaque");
            if (string.IsNullOrEmpty(vraag))
            {
                vraag = "Deze afbeelding heeft een ondoorzichtige achtergrond." + Environment.NewLine
                    + "Wil je er nu een transparante handtekening van maken?";
            }

            string titel = Lang.Get("ae_stampSigTitle");
            if (string.IsNullOrEmpty(titel)) { titel = "Handtekening"; }

            if (MessageBox.Show(this, vraag, titel, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Copied to a local first, so the null check and the call use the same delegate.
            EventHandler<string> verzoek = TransparantMakenGevraagd;
            if (verzoek != null) { verzoek(this, pad); }
        }

        /// <summary>Vraagt om van deze afbeelding een transparante handtekening te maken.</summary>
        public event EventHandler<string> TransparantMakenGevraagd;

        private void Hernoem()
        {
            string oud = _lijst.SelectedItem as string;
            if (string.IsNullOrEmpty(oud)) { return; }

            string naam = Vraag(TekstFlyout.Vertaal("ui2_sig_rename", "Nieuwe naam"), oud);
            // Cancel, an empty name or an unchanged name leaves everything as it is.
            if (string.IsNullOrEmpty(naam) || naam == oud) { return; }

            try
            {
                // Rename returns the name it actually used; that name, not the one typed, is
                // stored and selected.
                string nieuw = SignatureLibrary.Rename(oud, naam);
                if (!string.IsNullOrEmpty(nieuw)) { Settings.Set("SignTool", "LastSignatureName", nieuw); }
                Laad();
                // Selected by hand for the same reason as after adding: Laad would otherwise keep
                // the old selection if it still exists.
                if (!string.IsNullOrEmpty(nieuw) && _lijst.Items.Contains(nieuw)) { _lijst.SelectedItem = nieuw; }
            }
            catch (Exception ex)
            {
                Ui2Log.Fout("handtekening hernoemen", ex);
            }
        }

        /// <summary>Vraagt een korte tekst. <c>null</c> bij annuleren.</summary>
        private string Vraag(string titel, string waarde)
        {
            // A small modal dialog is built on each call and disposed by the using block.
            using (Form vorm = new Form())
            {
                vorm.Text            = titel;
                vorm.FormBorderStyle = FormBorderStyle.FixedDialog;
                vorm.StartPosition   = FormStartPosition.CenterParent;
                vorm.MinimizeBox     = false;
                vorm.MaximizeBox     = false;
                vorm.ClientSize      = new Size(320, 84);

                TextBox veld = new TextBox { Text = waarde ?? "", Bounds = new Rectangle(12, 14, 296, 22) };
                Button ok       = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(152, 48, 75, 26) };
                Button annuleer = new Button { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(233, 48, 75, 26) };

                vorm.Controls.Add(veld);
                vorm.Controls.Add(ok);
                vorm.Controls.Add(annuleer);
                // Enter confirms and Escape cancels, through AcceptButton and CancelButton.
                vorm.AcceptButton = ok;
                vorm.CancelButton = annuleer;

                if (vorm.ShowDialog(this) != DialogResult.OK) { return null; }
                // The text is trimmed, so input of only spaces returns null, just like cancelling.
                string schoon = (veld.Text ?? "").Trim();
                return schoon.Length == 0 ? null : schoon;
            }
        }

        private void Plaats()
        {
            string pad = HuidigPad();
            // The file is checked again at click time, since it may have gone after the preview
            // was loaded.
            if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) { return; }

            // A failure to save the setting is ignored so that placing still goes ahead.
            try { Settings.Set("SignTool", "LastSignatureName", _lijst.SelectedItem as string); } catch { }
            if (Plaatsen != null) { Plaatsen(this, pad); }
        }
    }

}
