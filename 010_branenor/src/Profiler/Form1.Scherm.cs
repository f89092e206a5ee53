/*
 * Drives the main window's letterhead-set list, address selection, password saving and the
 * set-choice layout, plus small helpers for translated text, DPI scaling and button styling. Most
 * handlers change a selection or a profile and then call WerkSchermBij, which reads the selections
 * in emaillst and lblabels and sets every label, button and visibility from them. A password edit
 * is not written at once: tbpswd_TextChanged records the address in wachtwoordOpenVoor, and Enter
 * or leaving the field calls BewaarOpenWachtwoord, which saves through pswd_status_changed. The
 * wwBezig flag stops a nested save while one is running, and uiBezig is raised while chkPswd is
 * set from code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using TalbeNia;
using ObneVio;

namespace RalviTra
{
    public partial class Form1 : Form
    {
        #region Sjabloon
        /// <summary>
        /// Adds a new set name. The name must be longer than 4 characters and is normalized before
        /// the duplicate check, so "My Set" and "my set" both become "my_set". spaceless turns true
        /// when that normalized name is already listed, and then nothing is added.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            //New label is pressed: letter head set design
            bool spaceless=false;
            if (textBox1.Text.Length > 4) 
            {
                textBox1.Text = textBox1.Text.ToLower();
                textBox1.Text = textBox1.Text.Replace(" ", "_");
                foreach(String s in lblabels.Items)
                {
                    if (s == textBox1.Text) spaceless = true;
                }      
                if (spaceless==false)
                {    
                    // With 10 or more names already listed and no license_feature8, the name is
                    // refused, so 10 sets is the limit without that feature.
                    if (lblabels.Items.Count > 9 && !FB.license_feature8)
                    {
                        MessageBox.Show(teveellab, "RalviTra");
                    }
                    else
                    {
                        // Setting SelectedItem raises SelectedIndexChanged, which points
                        // ds.emailbody at the new set's template before the timer starts.
                        lblabels.Items.Add(textBox1.Text);
                        lblabels.SelectedItem = textBox1.Text;
                        textBox1.Text = "";
                        start_timer();
                    }
                }
            }
        }
        /// <summary>
        /// Without a selection, only the screen refresh at the end runs.
        /// </summary>
        private void lblabels_SelectedIndexChanged(object sender, EventArgs e)
        {
            //Another set selected: show its e-mail template
            if (lblabels.SelectedIndex > -1)
            {
                lbtekst.Clear();
                ds.lastlabel = lblabels.SelectedItem.ToString();
                current_label = ds.lastlabel;
                // localdir is joined by plain concatenation, so it must end with a path separator.
                // For the set "my_set" the path becomes localdir + "Email_user_my_set.rtf".
                ds.emailbody = localdir + "Email_user_" + lblabels.SelectedItem.ToString() + ".rtf";
                LaadSjabloon(ds.emailbody);
            }
            WerkSchermBij();
        }
        /// <summary>Verwijder een briefpapierset uit de lijst, samen met de bestanden van die set.</summary>
        private void button5_Click(object sender, EventArgs e)
        {
            // With nothing selected, no files are deleted, but the template view is still cleared,
            // the list is saved and the timer is restarted.
            if (lblabels.SelectedIndex > -1)
            {
                act_label = lblabels.SelectedItem.ToString();
                lblabels.Items.Remove(act_label);
                lblabels.Refresh();
                // Matches on the file name without its extension and ignores case, so every file
                // named Email_user_<set>, whatever its extension, is removed.
                foreach (String bestand in Directory.GetFiles(localdir))
                {
                    String naam = Path.GetFileName(bestand);
                    if (String.Equals(Path.GetFileNameWithoutExtension(naam), "Email_user_" + act_label, StringComparison.OrdinalIgnoreCase))
                        File.Delete(bestand);
                }
            }
            LaadSjabloon(null);
            labels_defined_save(lblabels);
            start_timer();
            WerkSchermBij();
        }
        /// <summary>
        /// Dialoog Edit-knop
        /// </summary>
        private void button4_Click_1(object sender, EventArgs e)
        {
            //Edit Button pressed
            if (lblabels.SelectedIndex < 0)
            {
                // Editing needs a chosen set, so without one the user is told and nothing else
                // happens.
                MessageBox.Show(Tekst("SR_KIES_SET", "Selecteer eerst een briefpapierset."), Tekst("TITSENDREADY", "Evriza SendReady"));
                return;
            }
            // The window position and size go into ds before the dialog opens.
            mypoint = this.Location;
            ds.mysizew = this.Size.Width;
            ds.mysizeh = this.Size.Height;
            dsem.cur_land = ds.cur_land;
            string lokdir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evriza");
            // The editor gets a .txt path under LocalApplicationData\Evriza, while the selection
            // handler uses the .rtf path under localdir.
            ds.emailbody = Path.Combine(lokdir, "Email_user_" + lblabels.SelectedItem.ToString() + ".txt");
            ds.lastlabel = lblabels.SelectedItem.ToString();
            EditBody dlg = new EditBody();
            // The dialog receives a copy of alleSets when it has entries, and otherwise the names
            // currently in lblabels.
            dlg.AlleSets = alleSets.Count > 0
                ? new List<string>(alleSets)
                : lblabels.Items.Cast<object>().Select(o => o.ToString()).ToList();
            ds.mypoint = this.Location;
            dlg.Location = this.Location;
            dlg.ShowDialog();
            // Alleen herladen als er ook echt is opgeslagen
            if (dlg.Opgeslagen) start_timer();
            // The .rtf is reloaded whenever it exists, even if the dialog was closed without
            // saving.
            String rtfpad = Path.Combine(lokdir, "Email_user_" + ds.lastlabel + ".rtf");
            if (System.IO.File.Exists(rtfpad)) lbtekst.LoadFile(rtfpad, RichTextBoxStreamType.RichText);
            try
            {
                // Refreshes the explorer page only when it is shown and has a tree. Any exception
                // here is swallowed so the dialog flow always finishes.
                if (pgSet != null && pgSet.Visible && boom != null) VkToonPagina(boom.SelectedNode);
            }
            catch (Exception) { }
        }
        #endregion
        #region Adres
        /// <summary>
        /// Every key press enables button1 and leaves edit mode. On Return the address is kept only
        /// when longer than 7 characters, but button1 is clicked either way.
        /// </summary>
        private void inpemail_KeyDown(object sender, KeyEventArgs e)//Return key will check email address
        {
            button1.Enabled = true;
            editmode = false;
            if (e.KeyData == Keys.Return)
            {
                if (inpemail.Text.Length > 7)
                {//after change address. Reason Write in db
                    current_email = inpemail.Text.ToLower();
                }
    button1.PerformClick();
            }
        }
        /// <summary>
        /// PerformClick runs whatever handler button6 has at that moment, and after MaakSetKeuze
        /// that is the helper-program handler rather than button6_Click.
        /// </summary>
        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            //Bevestigen kan ook met het toetsenbord
            button6.Enabled = true;
            if (e.KeyData == Keys.Return)
            {
                button6.PerformClick();
            }
        }
        #endregion

        private void button3_Click(object sender, EventArgs e)
        {
            //End button pressed
            this.Close();
        }
        #region Scherm
        /// <summary>
        /// Het werkscherm: welk adres, welk label, wat de kop delen.
        /// </summary>
        private void WerkSchermBij()
        {
            // Rebuilds the whole work screen from the two list selections. It is called after
            // every selection change and save.
            bool adresGekozen = emaillst.SelectedIndex > -1;
            bool labelGekozen = lblabels.SelectedIndex > -1;

            if (adresGekozen)
            {
                String gekozen = emaillst.SelectedItem.ToString();
                Wachtwoordportaal.AdresGegevens weergave =
                    Wachtwoordportaal.Gegevens(Get_Profile_data(gekozen));
                // The layer text is the translated word for "organisatie", the department name for
                // "afdeling", and empty for any other value.
                String laag = weergave.Laag == "organisatie" ? Tekst("SR_ADRES_LAAG_ORG", "organisatie")
                            : weergave.Laag == "afdeling" ? weergave.Afdeling : "";
                String weergavenaam = weergave.Weergave();
                // When the profile gives no display name, the raw address is shown instead, and
                // the address line then shows only the layer.
                label11.Text = weergavenaam.Length > 0 ? weergavenaam : gekozen;
                label11.ForeColor = KleurTekst;
                if (lblAdresRegel != null)
                    lblAdresRegel.Text = weergavenaam.Length > 0
                        ? gekozen + (laag.Length > 0 ? "  ·  " + laag : "")
                        : laag;
            }
            else
            {
                label11.Text = Tekst("SR_KIES_ADRES_HINT", "Kies een adres in de lijst, of typ een nieuw adres.");
                label11.ForeColor = KleurZacht;
                // Zonder keuze ook geen bewerkmodus
                editmode = false;
                // Wachtwoord en vinkje tonen niets zonder gekozen adres
                tbpswd.Text = "";
                // Status index 1 is the unchecked state, and index 0 corresponds to chkPswd being
                // checked.
                status.SelectedIndex = 1;
            }

            tbpswd.Enabled = adresGekozen;
            status.Enabled = adresGekozen;
            pbeye.Enabled = adresGekozen;

            // Without a selection, the tag preview uses a sample address and the first listed set,
            // or "set1" when the list is empty.
            String email = adresGekozen ? emaillst.SelectedItem.ToString() : Tekst("SR_VBADRES", "naam@bedrijf.nl");
            String briefpapierset = labelGekozen ? lblabels.SelectedItem.ToString()
                                  : (lblabels.Items.Count > 0 ? lblabels.Items[0].ToString() : "set1");
            label14.Text = Adrestag.Maak(email, briefpapierset, GekozenHandtekeningset());

            if (verkenner) VkLabelDelenBij();

            PasLabelFontAan();
            label14.Enabled = true;
            // Copying needs both an address and a set, while editing the template needs only a
            // set.
            button7.Enabled = adresGekozen & labelGekozen;
            button4.Enabled = labelGekozen;

            WerkKopieBij(adresGekozen);

            if (hintEditor != null)
            {
                // Eerst een set nodig, dan pas een adres: in deze volgorde
                if (!labelGekozen)
                    hintEditor.Text = Tekst("SR_KIES_SET", "Selecteer eerst een briefpapierset.");
                else if (!adresGekozen)
                    hintEditor.Text = Tekst("SR_KIES_ADRES", "Selecteer eerst een e-mailadres in de lijst.");
                else
                    hintEditor.Text = ""; 
            }

            // The rest of the visibility handling runs only when legeAdres exists.
            if (legeAdres != null)
            {
                legeAdres.Visible = emaillst.Items.Count == 0;
                legeSets.Visible = lblabels.Items.Count == 0;
                uiBezig = true;
                // chkPswd mirrors status index 0 and is set with uiBezig raised, the same guard
                // VinkjeVooraf uses around its own change.
                chkPswd.Checked = status.SelectedIndex == 0;
                uiBezig = false;
                label11.Visible = true;
                label1.Visible = false;
                if (lblAdresRegel != null) lblAdresRegel.Visible = adresGekozen;
                if (lnkBewerk != null) lnkBewerk.Visible = adresGekozen;
                tbpswd.Visible = adresGekozen;
                pbeye.Visible = adresGekozen;
                chkPswd.Visible = adresGekozen;
                button2.Visible = adresGekozen;
                WerkPortaalBij(adresGekozen);
                WerkLegeStandBij();
                WerkTellingBij();
                label14.ForeColor = adresGekozen & labelGekozen ? KleurTekst : KleurZacht;
                // A disabled copy button gets a fixed grey, and the border follows the back colour
                // so no outline shows.
                button7.BackColor = button7.Enabled ? KleurAccent : Color.FromArgb(196, 196, 206);
                button7.FlatAppearance.BorderColor = button7.BackColor;
            }
            WerkVerkennerBij();
        }
        private void label14_Click(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// The tag text is copied first. Stop followed by Start restarts the timer interval, so
        /// repeated clicks keep the green confirmation showing from the latest click.
        /// </summary>
        private void button7_Click(object sender, EventArgs e)
        {
            Clipboard.SetText(KlembordTekst());

            // Even groen laten zien dat het kopiëren gelukt is
            if (kopieerTimer != null)
            {
                button7.Text = "✓  " + Tekst("SR_GEKOPIEERD", "Gekopieerd");
                button7.BackColor = KleurGroen;
                button7.FlatAppearance.BorderColor = KleurGroen;
                kopieerTimer.Stop();
                kopieerTimer.Start();
            }
        }
        private void tbpswd_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter bewaart het wachtwoord direct, zonder toetsgeluid
            if (e.KeyData == Keys.Return)
            {
                // SuppressKeyPress stops the Enter from reaching the text box, so no beep sounds.
                e.SuppressKeyPress = true;
                BewaarOpenWachtwoord();
            }
        }

        private void lblabels_Click(object sender, EventArgs e)
        {
            // Clicking in lblabels records the set under the cursor's selection without refreshing
            // the screen.
            if (!(lblabels.SelectedIndex == -1))
            {
                current_label = lblabels.SelectedItem.ToString();
            }
        }
        private void pictureBox2_Click(object sender, EventArgs e)
        {
            // De handleiding, met de FAQ-pagina als terugval
            String url = Handleiding.Url("");
            // An empty manual URL falls back to pffaq.
            FB.Start_url(url != "" ? url : pffaq);
        }
        #endregion
        #region Profilebeheer
        private void tbpswd_TextChanged(object sender, EventArgs e)
        {
            // Typing only marks the address as having a pending password. The checkbox is updated
            // as a preview, and the value itself is saved later.
            if (editmode && act_email != "")
            {
                // Opslaan pas bij Enter of het verlaten van het veld
                wachtwoordOpenVoor = act_email;
                VinkjeVooraf();
            }
        }
        /// <summary>
        /// Staat er nog geen wachtwoord in het profiel?
        /// </summary>
        private static bool HadGeenWachtwoord(string[] d)
        {
            // A record counts as having no password when it has fewer than 4 fields, field 2 is
            // empty, or field 3 equals what FB.MD5Hash returns for an empty password.
            return d.Length < 4 || d[2].Length == 0 || d[3] == FB.MD5Hash("");
        }
        /// <summary>
        /// Het vinkje meteen in beeld zetten, nog voor het opslaan.
        /// </summary>
        private void VinkjeVooraf()
        {
            if (chkPswd == null) return;
            string[] d = Get_Profile_data(act_email).Split(';');
            // Records with fewer than 5 fields leave the checkbox unchanged.
            if (d.Length < 5) return;
            bool aan;
            if (tbpswd.Text.Length == 0) aan = false;
            else aan = HadGeenWachtwoord(d) || status.SelectedIndex == 0;
            // Nothing is written when the box already shows the wanted state.
            if (chkPswd.Checked == aan) return;
            uiBezig = true;
            try { chkPswd.Checked = aan; }
            finally { uiBezig = false; }
        }
        /// <summary>
        /// Bij het verlaten van het wachtwoordveld het open wachtwoord opslaan.
        /// </summary>
        private void tbpswd_Leave(object sender, EventArgs e)
        {
            BewaarOpenWachtwoord();
        }
        /// <summary>Sla het ingetypte wachtwoord op in het profiel, als er een wijziging open staat. Idempotent.</summary>
        private void BewaarOpenWachtwoord()
        {
            // The pending address is taken and cleared before saving, so Enter followed by Leave
            // saves only once.
            string w = wachtwoordOpenVoor;
            if (w == null) return;
            wachtwoordOpenVoor = null;
            // Alleen opslaan als het nog om hetzelfde adres gaat
            if (w == act_email) pswd_status_changed(true);
        }
        private void pswd_status_changed(bool wachtwoordGewijzigd = false)
        {//Used to control the password field as It's an array
            // A call made while a save is in progress returns at once. finally clears the flag
            // even when the save throws.
            if (wwBezig) return;
            wwBezig = true;
            try { PswdStatusBewaren(wachtwoordGewijzigd); }
            finally { wwBezig = false; }
        }
        private void PswdStatusBewaren(bool wachtwoordGewijzigd)
        {
            // Falls back to the list selection when no active address is set. Saving happens only
            // in edit mode.
            if (act_email == "" && emaillst.SelectedIndex != -1)
                act_email = emaillst.SelectedItem.ToString();
            if (act_email != "" && editmode == true)
            {
                wachtwoordOpenVoor = null;
                act_dets = Get_Profile_data(act_email).Split(';');
                // A record with fewer than 5 fields is left untouched.
                if (act_dets.Length < 5) return;

                bool had_geen_ww = HadGeenWachtwoord(act_dets);

                // Traced: a cleared field unchecks the box. A new password where none existed
                // checks it. A changed password on an address that already had one keeps the
                // current state.
                if (wachtwoordGewijzigd)
                {
                    // Het vinkje volgt het veld: uit als het leeg is, aan als er voorheen geen wachtwoord was
                    if (tbpswd.Text.Length == 0)
                        status.SelectedIndex = 1;
                    else if (had_geen_ww) status.SelectedIndex = 0;
                }
                else if (status.SelectedIndex == 0 && tbpswd.Text.Length == 0)
                {
                    // Vinkje aan, maar geen wachtwoord: vinkje weer uit, en zeggen wat er ontbreekt.
                    status.SelectedIndex = 1;
                    // A checked box with an empty field is reverted and a warning shown, and this
                    // path returns without writing the profile.
                    ChangeSaved.Waarschuw(Tekst("SR_WW_EERST", "Vul eerst een wachtwoord in; daarna staat het vinkje vanzelf aan."));
                    return;
                }

                String wwaa;
                if (status.SelectedIndex == 0)
                {
                    wwaa = "0";
                    status.SelectedIndex = 0;
                }
                else
                {
                    wwaa = "1";
                    status.SelectedIndex = 1;
                }
                // Field 2 holds the password through Wachtwoordveld.VeldIn, field 3 its
                // FB.MD5Hash, and field 4 is "0" when checked or "1" when unchecked. The record is
                // then stored, all profiles are saved, the timer restarts and the explorer slot is
                // refreshed.
                act_dets[2] = Wachtwoordveld.VeldIn(tbpswd.Text);
                act_dets[3] = FB.MD5Hash(tbpswd.Text);
                act_dets[4] = wwaa;
                Put_Profile_data(act_email, act_dets);
                email_adresses_save(Profiles);
                start_timer();
                VkSlotBij(act_email);
            }
        }

        private void emaillst_Click(object sender, EventArgs e)
        {
            //New selected from emaillst
            if (!(emaillst.SelectedIndex == -1))
            {
                // The selected address becomes current, is stored in ds and has its data loaded.
                // The screen is refreshed even when nothing is selected.
                current_email = emaillst.SelectedItem.ToString();
                ds.lastemail = current_email;
                Get_all_data_of(current_email);
            }
            WerkSchermBij();
        }
        /// <summary>
        /// Knoppen tekst 
        /// </summary>
        private void MaakSetKeuze()
        {
            // Switches the set panel from typing names to external set tools. The name box and
            // delete button are hidden.
            label13.Visible = false;
            textBox1.Visible = false;
            button5.Visible = false;
            // button6_Click is detached and replaced by a handler that runs RensaRio.exe, or
            // Evriza_Setup.exe when it is missing. Because StartHulpProgramma waits for the
            // program to exit, VulSetLijst reloads the list only after that tool closes.
            button6.Click -= button6_Click;
            button6.Text = Tekst("SR_DEF_LH", "definieer Briefpapiersets");
            button6.Click += (s, e) => { StartHulpProgramma("RensaRio.exe", "Evriza_Setup.exe"); VulSetLijst(lblabels); };

            // Een tweede knop, voor de handtekeningsets, direct onder de eerste
            if (btnSignSets == null && button6.Parent != null)
            {
                btnSignSets = new Button();
                btnSignSets.Text = Tekst("SR_DEF_SIGN", "definieer Handtekeningsets");
                btnSignSets.Size = button6.Size;
                btnSignSets.Location = new Point(button6.Left, button6.Bottom + 12);
                btnSignSets.Font = button6.Font;
                btnSignSets.Anchor = button6.Anchor;
                btnSignSets.Click += (s, e) => StartHulpProgramma("BeldeTix.exe", "");
                button6.Parent.Controls.Add(btnSignSets);
                btnSignSets.BringToFront();
            }

            label3.Text = Tekst("SR_SELSET", "Kies een briefpapierset");
            label4.Text = Tekst("SR_SETSKOP", "Briefpapiersets");
            label12.Text = Tekst("SR_SETCONTAIN", "Briefpapierset bevat het volgende e-mailbericht");
            label12.AutoSize = true;
            // An empty MaximumSize removes any width cap, so AutoSize lets the label grow to its
            // full text.
            label12.MaximumSize = Size.Empty;
            howtousec.Text = Tekst("SR_SETHINT", "Een set bepaalt het briefpapier en het e-mailsjabloon. Sets maak je met de knop hierboven.");
            pictureBox1.Visible = false;
            MaakUitlegKnop();

            // Knoppen, uitleg en adrestag in één raster
            IndelenSetsPaneel();
            panel3.Resize += (s, e) => IndelenSetsPaneel();

            // Hintekst in het panel naast Edit
            if (hintEditor == null && button4.Parent != null)
            {
                hintEditor = new Label();
                hintEditor.AutoSize = false;
                hintEditor.ForeColor = System.Drawing.Color.Firebrick;
                hintEditor.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                hintEditor.SetBounds(button4.Right + 16, button4.Top, Math.Max(60, button4.Parent.ClientSize.Width - button4.Right - 32), button4.Height);
                hintEditor.Anchor = button4.Anchor;

                button4.Parent.Controls.Add(hintEditor);
                hintEditor.BringToFront();
            }
            WerkSchermBij();
        }

        /// <summary>Uitleg-knop onder de Einde-knop, rechtsboven naast het pictogram.</summary>
        private void MaakUitlegKnop()
        {
            // Runs only once. button3 is moved to 24 pixels left of pictureBox2 and 12 above its
            // top, and the new button gets the same size 40 pixels below it, both anchored
            // top-right.
            if (btnUitleg != null) return;
            int links = pictureBox2.Left - 24 - button3.Width;
            button3.Location = new Point(links, pictureBox2.Top - 12);
            button3.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnUitleg = new Button();
            btnUitleg.Text = Tekst("SR_UITLEG", "Uitleg...");
            btnUitleg.Size = button3.Size;
            btnUitleg.Location = new Point(links, button3.Bottom + 40);
            btnUitleg.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnUitleg.Font = button3.Font;
            btnUitleg.Click += (s, e) => ToonUitleg();
            Controls.Add(btnUitleg);
            btnUitleg.BringToFront();
            button3.BringToFront();
        }

        private void ToonUitleg()
        {
            // The onboarding flag counts as set only when stored as "1". After the dialog it is
            // rewritten from NietMeerTonen, and the confirm and demo paths run as the form
            // reports.
            bool eerder = FB.linivar("SendReady", "Onboarded", "0") == "1";
            using (OnboardingForm uitleg = new OnboardingForm(eerder))
            {
                uitleg.ShowDialog(this);
                FB.winivar("SendReady", "Onboarded", uitleg.NietMeerTonen ? "1" : "0");
                if (uitleg.StartConfirm)
                {
                    Wachtwoordportaal.StartHeropenen();
                    ConfirmStartForm.Toon(this, false);
                }
                if (uitleg.StartDemo && SendReadyDemo.StartOpVerzoek(this)) HerlaadNaDemo();
            }
        }

        /// <summary>Vertaalde schermtekst, met terugval. '*' of leeg = terugval.</summary>
        private static string Tekst(string sleutel, string terugval)
        {
            string w = FB.trkw(sleutel);
            // The fallback is used when the lookup is null, blank, "*" or just returns the key
            // itself. Otherwise a literal backslash-n pair becomes a real line break.
            if (w == null || w.Trim() == "" || w == "*" || w == sleutel) return terugval;
            return w.Replace("\\n", Environment.NewLine);
        }

        /// <summary>
        /// De vaste indeling van het scherm met briefpapiersets: knoppen, uitlegtekst,
        /// adrestag en kopieerknop onder elkaar, over de volle breedte van het paneel.
        /// </summary>
        private void IndelenSetsPaneel()
        {
            // Lays out only when panel3 and btnSignSets exist, button6 sits directly in panel3,
            // and the usable width is at least 100.
            if (panel3 == null || btnSignSets == null) return;
            if (!object.ReferenceEquals(button6.Parent, panel3)) return;
            int marge = 16;
            int bl = panel3.ClientSize.Width - 2 * marge;
            if (bl < 100) return;
            var lp = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // Each button row is at least button6's height, or one text line plus 14. Traced with
            // a 400-wide panel and a 30-pixel row: width 368, button6 at y 16, btnSignSets at y
            // 56, and the explanation at y 102.
            int tvak = Math.Max(button6.Height, TextRenderer.MeasureText("Ag", button6.Font).Height + 14);
            int rij = marge;
            button6.SetBounds(marge, rij, bl, tvak); rij += tvak + 10;
            btnSignSets.SetBounds(marge, rij, bl, tvak); rij += tvak + 16;
            howtousec.AutoSize = false;
            int hoogteUitleg = TextRenderer.MeasureText(howtousec.Text, howtousec.Font,
                new Size(bl, 2000), lp).Height + 6;
            howtousec.SetBounds(marge, rij, bl, hoogteUitleg); rij += hoogteUitleg + 12;
            label14.AutoSize = false;
            label14.AutoEllipsis = true;
            // A short sample tag fixes the tag row's height, and AutoEllipsis cuts longer tags
            // with an ellipsis.
            int hoogteTag = TextRenderer.MeasureText("TO:x@y.nl:set", label14.Font).Height + 8;
            label14.SetBounds(marge, rij, bl, hoogteTag); rij += hoogteTag + 12;
            button7.SetBounds(marge, rij, bl, tvak);
            // These controls are hidden again on every layout pass.
            label13.Visible = false;
            textBox1.Visible = false;
            button5.Visible = false;
            howtouse.Visible = false;
        }

        private void StartHulpProgramma(string naam, string terugval)
        {
            String map = AppDomain.CurrentDomain.BaseDirectory;
            String pad = map + naam;
            // The fallback program is tried only when the first one is missing and a fallback name
            // is given. If neither exists, nothing starts.
            if (!File.Exists(pad) && terugval != "") pad = map + terugval;
            if (!File.Exists(pad)) return;
            // WaitForExit blocks the window until the tool closes, and start failures are ignored.
            try { System.Diagnostics.Process.Start(pad).WaitForExit(); } catch (Exception) { }
        }


        #endregion
        #region Scherm en tekst
        /// <summary>
        /// Scales a 96-DPI pixel value to the form's DPI, so at 144 DPI S(16) is 24.
        /// </summary>
        private int S(int px) { return (int)Math.Round(px * Beeld.Dpi(this) / 96.0); }
        private Panel MaakKaart(int x, int y, int b, int h)
        {
            Panel p = new Panel();
            p.SetBounds(S(x), S(y), S(b), S(h));
            p.BackColor = KleurVlak;
            // The border is drawn at Width-1 and Height-1 so the right and bottom lines fall
            // inside the panel.
            p.Paint += (s, e) => e.Graphics.DrawRectangle(new Pen(KleurRand), 0, 0, p.Width - 1, p.Height - 1);
            Controls.Add(p);
            return p;
        }
        private Label MaakKop(Panel kaart, int nummer, string tekst)
        {
            Label l = new Label();
            l.AutoSize = false;
            // The card's Width is already scaled, so only the margins pass through S. Number 2
            // with "Adres" gives the text "2 ·  Adres".
            l.SetBounds(S(16), S(12), kaart.Width - S(32), S(26));
            l.Font = new Font("Segoe UI Semibold", 11f);
            l.ForeColor = KleurTekst;
            l.Text = nummer.ToString() + " ·  " + tekst;
            kaart.Controls.Add(l);
            return l;
        }
        /// <summary>Alle knoppen in één huis: platte rand, rustig blauw voor de hoofdknop.</summary>
        private void StijlKnop(Button b, bool primair)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primair ? KleurAccent : KleurRand;
            b.FlatAppearance.BorderSize = 1;
            // A primary button gets accent fill and border with white text. Others get the surface
            // colour, the border colour and the normal text colour. UseVisualStyleBackColor is off
            // so BackColor is actually drawn.
            b.BackColor = primair ? KleurAccent : KleurVlak;
            b.ForeColor = primair ? Color.White : KleurTekst;
            b.Font = new Font("Segoe UI", 9.75f);
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
        }
        private void Verhuis(Control c, Panel naar, int x, int y, int b, int h)
        {
            // Moves an existing control into the card, places it at scaled bounds and makes sure
            // it is visible.
            c.Parent = naar;
            c.SetBounds(S(x), S(y), S(b), S(h));
            c.Visible = true;
        }
        #endregion
    }
}
