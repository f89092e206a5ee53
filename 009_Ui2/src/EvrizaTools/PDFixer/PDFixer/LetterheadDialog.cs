/*
 * A panel for turning on digital signing for a named set, choosing a certificate from a card or
 * token, and entering an optional reason; every change is stored through SetOndertekening. Toon
 * loads a set's stored settings into the controls, LaadCertificaten and KiesUitLijst fill the
 * certificate list and select an entry in it, and Bewaar writes the current choices back. The
 * _vullen flag is raised whenever the code itself changes a control, so the change handlers
 * neither save nor react halfway through. If the user ticks signing without permission, the tick
 * is undone and a dialog opens with an offer that can switch signing on and save.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalbeNia;
using TalbeNia.Signing;
using ObneVio;

namespace PDFixer
{
    // De in- en uitgaande stukken van een set laten ondertekenen.
    internal sealed class LetterheadSignBlok : Panel
    {
        private readonly CheckBox _aan = new CheckBox();
        private readonly Label    _lblCert = new Label();
        private readonly ComboBox _cert = new ComboBox();
        private readonly Button   _verversen = new Button();
        private readonly Label    _lblReden = new Label();
        private readonly TextBox  _reden = new TextBox();
        private readonly Label    _status = new Label();

        /// <summary>
        /// While true, the checkbox, combo and reason handlers skip saving because the change comes
        /// from code rather than the user.
        /// </summary>
        private bool _vullen;
        /// <summary>
        /// Index-aligned with the items of _cert, so a combo index points straight at its
        /// certificate. An empty list means no card was read, and the next Toon tries again.
        /// </summary>
        private System.Collections.Generic.List<Pkcs11Certificaat> _certificaten = new System.Collections.Generic.List<Pkcs11Certificaat>();
        /// <summary>
        /// An empty name makes Bewaar do nothing, so nothing is written before Toon has set a set.
        /// </summary>
        private string _set = "";

        public LetterheadSignBlok()
        {
            Size = new Size(520, 150);

            _aan.SetBounds(0, 0, 420, 20);
            _aan.CheckedChanged += (s, e) => VinkjeGewijzigd();

            _lblCert.SetBounds(18, 26, 90, 18);
            _cert.DropDownStyle = ComboBoxStyle.DropDownList;
            _cert.SetBounds(110, 23, 300, 21);
            // Only selections made by the user are saved. Selections set while filling the list
            // are not.
            _cert.SelectedIndexChanged += (s, e) => { if (!_vullen) Bewaar(); };

            _verversen.SetBounds(416, 22, 90, 23);
            _verversen.Click += (s, e) => LaadCertificaten();

            _lblReden.SetBounds(18, 54, 90, 18);
            _reden.SetBounds(110, 51, 300, 21);
            // The reason is saved when focus leaves the box, not on each keystroke.
            _reden.Leave += (s, e) => { if (!_vullen) Bewaar(); };

            _status.SetBounds(18, 80, 490, 34);
            _status.ForeColor = Color.FromArgb(115, 115, 125);

            Controls.AddRange(new Control[] { _aan, _lblCert, _cert, _verversen, _lblReden, _reden, _status });
            Vertaal();
        }

        /// <summary>
        /// Falls back to the built-in text when Lang.Get returns null or empty, or throws.
        /// </summary>
        private static string T(string sleutel, string terugval)
        {
            try { string t = Lang.Get(sleutel); return string.IsNullOrEmpty(t) ? terugval : t; }
            catch (Exception) { return terugval; }
        }

        public void Vertaal()
        {
            _aan.Text = T("lh_sign_on", "Documenten van deze set digitaal ondertekenen");
            _lblCert.Text = T("lh_sign_cert", "Certificaat");
            _lblReden.Text = T("lh_sign_reason", "Reden (optioneel)");
            _verversen.Text = T("lh_sign_refresh", "Verversen");
        }

        /// <summary>
        /// A null name becomes empty. With bewerkbaar false the whole panel is disabled but still
        /// shows the stored values.
        /// </summary>
        public void Toon(string setNaam, bool bewerkbaar)
        {
            _set = setNaam ?? "";
            _vullen = true;
            try
            {
                _aan.Checked = SetOndertekening.AanRuw(_set);
                _reden.Text = SetOndertekening.Reden(_set);
                // The card is read only while no certificates are known. After that, the list is
                // kept and only the stored thumbprint is selected again.
                if (_certificaten.Count == 0) LaadCertificaten(); else KiesUitLijst();
                Enabled = bewerkbaar;
                ZetStatus();
            }
            finally { _vullen = false; }
        }

        private void LaadCertificaten()
        {
            // The previous flag is restored rather than cleared. This method runs inside Toon with
            // the flag already up and from the refresh button with it down, and clearing it would
            // let handlers save in the middle of Toon.
            bool oud = _vullen;
            _vullen = true;
            try
            {
                _cert.Items.Clear();
                _certificaten = new System.Collections.Generic.List<Pkcs11Certificaat>();
                // Any failure here leaves an empty list, which ZetStatus then reports as a missing
                // card.
                try { _certificaten = KaartOndertekening.Beschikbaar(null); }
                catch (Exception) { /* geen kaart: dan blijft de lijst leeg */ }
                // Each item shows the name and the expiry date, added in list order so the indexes
                // match.
                foreach (Pkcs11Certificaat c in _certificaten)
                    _cert.Items.Add(c.Naam + "  —  " + c.Certificaat.NotAfter.ToString("dd-MM-yyyy"));
            }
            finally { _vullen = oud; }
            KiesUitLijst();
        }

        private void KiesUitLijst()
        {
            // An empty stored thumbprint never matches, so only the single-certificate rule below
            // can pick one.
            string vinger = SetOndertekening.Vingerafdruk(_set);
            bool oud = _vullen;
            _vullen = true;
            try
            {
                // Matching ignores case. With no match and two certificates the index stays -1 and
                // the combo is cleared. With no match and one certificate, that one is chosen.
                int keuze = -1;
                for (int i = 0; i < _certificaten.Count; i++)
                {
                    string tp = _certificaten[i].Certificaat.Thumbprint;
                    if (!string.IsNullOrEmpty(vinger) && tp != null && tp.Equals(vinger, StringComparison.OrdinalIgnoreCase)) { keuze = i; break; }
                }
                // This automatic choice is not saved here because the flag is up. It is stored
                // with the next Bewaar.
                if (keuze < 0 && _certificaten.Count == 1) keuze = 0;
                _cert.SelectedIndex = keuze;
            }
            finally { _vullen = oud; ZetStatus(); }
        }

        /// <summary>
        /// Shows an orange warning when no certificates are known. Otherwise it shows a grey hint
        /// that depends on the checkbox.
        /// </summary>
        private void ZetStatus()
        {
            if (_certificaten.Count == 0)
            {
                _status.ForeColor = Color.FromArgb(168, 76, 0);
                _status.Text = T("lh_sign_nocard", "Geen kaart of USB-token gevonden. Steek hem erin en klik op Verversen.");
                return;
            }
            _status.ForeColor = Color.FromArgb(115, 115, 125);
            _status.Text = _aan.Checked
                ? T("lh_sign_hint_on2", "Elk document van deze set wordt ondertekend, met tijdstempel.")
                : T("lh_sign_hint_off", "Ondertekenen gebeurt als laatste stap, ná briefpapier en beveiliging.");
        }

        private void VinkjeGewijzigd()
        {
            if (_vullen) return;
            // Ticking is refused when permission is missing. Unticking is always allowed and
            // saved.
            if (_aan.Checked && !SetOndertekening.MagOndertekenen())
            {
                // Unticking under the flag makes the CheckedChanged event this causes return at
                // once, so the refused state is never saved.
                _vullen = true;
                try { _aan.Checked = false; }
                finally { _vullen = false; }
                ToonSendReady();
                ZetStatus();
                return;
            }
            Bewaar();
            ZetStatus();
        }

        private void ToonSendReady()
        {
            string aanbod = "";
            // The offer is either "14" or "30", each of which adds a paragraph and a try button.
            // Any other value, or an exception, shows the plain message.
            try { FB.Get_license_info(); aanbod = FB.SendReadyAanbod(); }
            catch (Exception) { aanbod = ""; }
            string boodschap = T("lh_sign_needsr", "Digitaal ondertekenen is een functie van Evriza PDF SendReady. Daarmee gaat elk document van deze set ondertekend en van een tijdstempel voorzien de deur uit, zonder dat u er per document iets voor doet.");
            if (aanbod == "14") boodschap += Environment.NewLine + Environment.NewLine + T("lh_sign_try14_text", "U kunt SendReady tijdens uw proefperiode meenemen. Dat is een eenmalige keuze.");
            else if (aanbod == "30") boodschap += Environment.NewLine + Environment.NewLine + T("lh_sign_try30_text", "Bij uw licentie hoort een eenmalige proefperiode van 30 dagen SendReady.");

            using (Form f = new Form())
            {
                f.Text = T("lh_sign_needsr_title", "Evriza PDF SendReady");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false; f.MaximizeBox = false; f.ShowInTaskbar = false;
                f.BackColor = Color.White;
                // Both offers need the taller layout: the dialog is 220 instead of 180 high, and
                // the label 136 instead of 96.
                bool aanbod14 = aanbod == "14" || aanbod == "30";
                f.ClientSize = new Size(500, aanbod14 ? 220 : 180);

                Label l = new Label() { Text = boodschap, Bounds = new Rectangle(16, 16, 468, aanbod14 ? 136 : 96) };
                // The buttons sit 54 px above the bottom edge, so their row follows the chosen
                // dialog height.
                int yKnoppen = f.ClientSize.Height - 54;
                Button meer = new Button() { Text = T("lh_sign_more", "Meer informatie"), Bounds = new Rectangle(272, yKnoppen, 120, 32) };
                Button nee = new Button() { Text = T("lh_sign_close", "Sluiten"), Bounds = new Rectangle(400, yKnoppen, 84, 32), DialogResult = DialogResult.Cancel };
                // A failure to open the info link is ignored, and the dialog still closes with OK.
                meer.Click += (s, e) => { try { System.Diagnostics.Process.Start(SetOndertekening.MeerInfoUrl()); } catch (Exception) { } f.DialogResult = DialogResult.OK; };
                f.Controls.AddRange(new Control[] { l, meer, nee });

                if (aanbod14)
                {
                    Button probeer = new Button() { Text = aanbod == "30" ? T("lh_sign_try30", "30 dagen proberen") : T("lh_sign_try14", "Meenemen in mijn proefperiode"), Bounds = new Rectangle(16, yKnoppen, 240, 32) };
                    probeer.Click += (s, e) => ProbeerSendReady(f);
                    f.Controls.Add(probeer);
                    // Enter triggers the try button when it exists, and the info button otherwise.
                    f.AcceptButton = probeer;
                }
                else
                {
                    f.AcceptButton = meer;
                }
                f.CancelButton = nee;
                f.ShowDialog(this.FindForm());
            }
        }

        private void ProbeerSendReady(Form venster)
        {
            string fout;
            bool ok = false;
            // fout is set either through the out parameter or from the exception message, so the
            // message below can always use it.
            try { ok = FB.SendReadyAanbodActiveer(out fout); }
            catch (Exception ex) { fout = ex.Message; }
            // On failure the warning is shown and the offer dialog stays open, so the user can try
            // again or close it.
            if (!ok)
            {
                MessageBox.Show(venster,
                    T("lh_sign_try_failed", "Het is niet gelukt de proefperiode te starten.") + (string.IsNullOrEmpty(fout) ? "" : Environment.NewLine + Environment.NewLine + fout),
                    T("lh_sign_needsr_title", "Evriza PDF SendReady"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetOndertekening.HerlaadLicentie();
            MessageBox.Show(venster,
                T("lh_sign_try_ok", "SendReady staat aan. U kunt nu documenten van deze set laten ondertekenen."),
                T("lh_sign_needsr_title", "Evriza PDF SendReady"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The tick is set under the flag, so VinkjeGewijzigd does not check permission again.
            // Certificates are then reloaded, the settings saved and the dialog closed.
            _vullen = true;
            try { _aan.Checked = true; } finally { _vullen = false; }
            LaadCertificaten();
            Bewaar();
            ZetStatus();
            venster.DialogResult = DialogResult.OK;
        }

        private void Bewaar()
        {
            // Nothing is written until Toon has given a set name.
            if (_set.Length == 0) return;
            string vinger = "";
            // The range check covers index -1 and a combo that no longer matches the list. In
            // those cases an empty thumbprint is stored.
            if (_cert.SelectedIndex >= 0 && _cert.SelectedIndex < _certificaten.Count)
                vinger = _certificaten[_cert.SelectedIndex].Certificaat.Thumbprint ?? "";
            SetOndertekening.Bewaar(_set, _aan.Checked, vinger, _reden.Text, "");
        }
    }
}
