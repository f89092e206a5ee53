/*
 * Builds a dialog for entering or editing an e-mail address with a name, a company and a
 * visibility layer, reading departments and rights from Wachtwoordportaal while it is constructed.
 * Controls are stacked top to bottom by a running y offset, and the lagen list is kept
 * index-aligned with the cbLaag items so the selected index maps straight to a layer. In fill-in
 * mode a TextChanged handler checks the typed address with the supplied geldig and bestaat
 * callbacks and updates the button and fields. On OK the result is exposed through Email, Bestond
 * and Keuze.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra {
    /// <summary>
    /// Een adres invullen of bewerken en de laag kiezen waarop het zichtbaar is voor de leden.
    /// Zonder adres is het een nieuw adres: vul naam, bedrijf en email en kies een laag,
    /// met als terugval dat het adres alleen bij u zelf komt.
    /// </summary>
    internal class AdresForm : Form {
        private readonly TextBox tbNaam = new TextBox();
        private readonly TextBox tbBedrijf = new TextBox();
        private readonly ComboBox cbLaag = new ComboBox();
        /// <summary>
        /// Entry i describes the layer of cbLaag item i; both lists are filled in the same order,
        /// so they must be changed together.
        /// </summary>
        private readonly List<Uitkomst> lagen = new List<Uitkomst>();

        /// <summary>
        /// Passing null callbacks means fill-in mode is never active, so the e-mail box stays
        /// read-only.
        /// </summary>
        public AdresForm(string email, Wachtwoordportaal.AdresGegevens bestaand)
            : this(email, bestaand, null, null) { }

        /// <summary>
        /// Met bestaat en geldig vult de gebruiker het e-mailadres zelf in. Staat het adres al in de lijst,
        /// dan wordt het getoond in plaats van opnieuw toegevoegd.
        /// </summary>
        public AdresForm(string email, Wachtwoordportaal.AdresGegevens bestaand, Func<string, bool> bestaat, Func<string, bool> geldig) {
            var nieuw = bestaand == null;
            // Fill-in mode needs no existing address and both callbacks; with only one callback
            // given the e-mail box stays read-only.
            var invullen = nieuw && bestaat != null && geldig != null;
            Email = email ?? "";
            Text = nieuw ? Tekst("SR_ADRES_KOP_NIEUW", "Nieuw e-mailadres") : Tekst("SR_ADRES_KOP_BEWERK", "Adresgegevens");
            Font = new Font("Segoe UI", 9.75F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            // The extra 22 pixels make room for the status line under the e-mail box and also
            // shift both buttons down.
            var extra = invullen ? 22 : 0;
            ClientSize = new Size(460, 268 + extra);
            AutoScaleMode = AutoScaleMode.Dpi;

            var y = 14;
            // Places a label at x 16 and the control at x 140 on the current row, then advances y
            // by 36; callers ignore the returned value.
            Func<string, Control, int> rij = (tekst, c) => {
                var l = new Label();
                l.SetBounds(16, y + 4, 120, 22);
                l.Text = tekst;
                Controls.Add(l);
                c.SetBounds(140, y, 304, 26);
                Controls.Add(c);
                y += 36;
                return y;
            };

            var tbEmail = invullen ? new TextBox { Text = Email } : new TextBox { Text = Email, ReadOnly = true, BackColor = SystemColors.Control };
            rij(Tekst("SR_ADRES_EMAIL", "E-mailadres"), tbEmail);
            var emailStand = new Label { ForeColor = Color.DimGray, Visible = invullen };
            if (invullen) {
                emailStand.SetBounds(140, y - 8, 304, 20);
                Controls.Add(emailStand);
                y += 14;
            }
            rij(Tekst("SR_ADRES_NAAM", "Naam"), tbNaam);
            rij(Tekst("SR_ADRES_BEDRIJF", "Bedrijf"), tbBedrijf);
            if (bestaand != null) { tbNaam.Text = bestaand.Naam; tbBedrijf.Text = bestaand.Bedrijf; }

            var portaal = Wachtwoordportaal.Beschikbaar();
            // Komt het adres uit een gedeelde laag dan ziet deze gebruiker hier alleen lezen; bewerken
            // of verwijderen kan alleen een beheerder van die laag.
            var beheerder = bestaand == null || bestaand.Laag == "persoon" || Wachtwoordportaal.MagLaag(bestaand.Laag, bestaand.AfdelingId);
            cbLaag.DropDownStyle = ComboBoxStyle.DropDownList;
            // "Alleen ik" is always index 0 and is the layer used when no other entry matches.
            lagen.Add(new Uitkomst { Laag = "persoon" });
            cbLaag.Items.Add(Tekst("SR_ADRES_ALLEEN_IK", "Alleen ik"));
            if (portaal) {
                foreach (var a in Wachtwoordportaal.Afdelingen())
                    if (a.Beheer || (bestaand != null && bestaand.Laag == "afdeling" && bestaand.AfdelingId == a.Id)) {
                        lagen.Add(new Uitkomst { Laag = "afdeling", AfdelingId = a.Id, Afdeling = a.Naam });
                        cbLaag.Items.Add(a.Naam);
                    }
                if (Wachtwoordportaal.MagLicentie() || (bestaand != null && bestaand.Laag == "organisatie")) {
                    lagen.Add(new Uitkomst { Laag = "organisatie" });
                    cbLaag.Items.Add(Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie"));
                }
            }
            var gekozen = 0;
            if (bestaand != null) {
                // The last matching entry wins; if none matches, the selection stays at 0.
                for (var i = 0; i < lagen.Count; i++)
                    if (lagen[i].Laag == bestaand.Laag && lagen[i].AfdelingId == bestaand.AfdelingId) gekozen = i;
            } else {
                // Een nieuw adres krijgt standaard de laag waarmee u de keer ervoor een adres invoerde.
                var laat = Wachtwoordportaal.LaatsteLaag();
                for (var i = 0; i < lagen.Count; i++)
                    if ((lagen[i].Laag + ":" + lagen[i].AfdelingId) == laat) gekozen = i;
            }
            cbLaag.SelectedIndex = gekozen;
            // Outside portal mode the combo is never placed on the form, but it still holds
            // "Alleen ik" at index 0, so the OK handler picks persoon.
            if (portaal) rij(Tekst("SR_ADRES_ZICHTBAAR", "Zichtbaar voor"), cbLaag);

            // With a single choice there is nothing to pick, so the combo is disabled.
            cbLaag.Enabled = beheerder && cbLaag.Items.Count > 1;
            tbNaam.ReadOnly = tbBedrijf.ReadOnly = !beheerder;
            // Alleen in portaalmodus ziet de gebruiker beheerders bij naam kunnen vragen; buiten portaalmodus
            // bestaat deze delen-keuze niet.
            var vraagNaarBeheer = portaal && beheerder && cbLaag.Items.Count == 1;
            var beheerders = vraagNaarBeheer ? Wachtwoordportaal.OrgBeheerders() : new List<string>();
            var toelichting = new Label {
                ForeColor = Color.DimGray,
                Text = !beheerder
                    ? string.Format(Tekst("SR_ADRES_GEEN_RECHT", "Dit adres is van {0}. Alleen een beheerder daarvan kan het wijzigen of verwijderen; u kunt het wel gewoon gebruiken."), bestaand.Laag == "organisatie" ? Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie") : bestaand.Afdeling)
                    : vraagNaarBeheer
                        ? (beheerders.Count > 0
                            ? string.Format(Tekst("SR_ADRES_ALLEEN_UITLEG", "Uw persoonlijke adressen ziet alleen u. Een adres delen met een afdeling of de hele organisatie? Vraag het een beheerder: {0}."), string.Join(", ", beheerders.ToArray()))
                            : Tekst("SR_ADRES_ALLEEN_UITLEG_GEEN", "Uw persoonlijke adressen ziet alleen u. Een adres delen met een afdeling of de hele organisatie? Vraag het een beheerder."))
                        : portaal
                            ? Tekst("SR_ADRES_ZICHTBAAR_UITLEG", "Een adres van een afdeling of de organisatie staat bij alle leden in de lijst, met naam, bedrijf en wachtwoord.")
                            : ""
            };
            // The taller height fits the longer text that can list administrator names.
            toelichting.SetBounds(16, y, 428, vraagNaarBeheer ? 66 : 44);
            Controls.Add(toelichting);

            var ok = new Button();
            ok.SetBounds(244, 232 + extra, 96, 28);
            ok.Text = nieuw ? Tekst("SR_ADRES_TOEVOEGEN", "Toevoegen") : Tekst("KNOP_OPSLAAN", "Opslaan");
            ok.Enabled = beheerder;
            if (invullen) {
                Action stand = () => {
                    var e = tbEmail.Text.Trim().ToLowerInvariant();
                    var ok2 = e.Length > 0 && geldig(e);
                    var bestond = ok2 && bestaat(e);
                    emailStand.ForeColor = bestond ? Color.FromArgb(178, 98, 0) : Color.DimGray;
                    emailStand.Text = e.Length == 0 ? "" : (!ok2 || bestond ? (bestond ? Tekst("SR_ADRES_BESTAAT", "Dit adres staat al in uw lijst.") : Tekst("SR_ADRES_ONVOLLEDIG", "Nog geen volledig e-mailadres.")) : "");
                    ok.Text = bestond ? Tekst("SR_ADRES_TONEN", "Tonen") : Tekst("SR_ADRES_TOEVOEGEN", "Toevoegen");
                    // In fill-in mode the address is new, so beheerder is true and this validity
                    // check alone decides whether OK is enabled.
                    ok.Enabled = ok2;
                    tbNaam.Enabled = tbBedrijf.Enabled = !bestond;
                    // An address already in the list is only shown, so its name, company and layer
                    // are locked.
                    cbLaag.Enabled = !bestond && cbLaag.Items.Count > 1;
                };
                tbEmail.TextChanged += (s, e) => stand();
                stand();
            }
            ok.Click += (s, e) => {
                if (invullen) {
                    Email = tbEmail.Text.Trim().ToLowerInvariant();
                    // An address that already exists closes the dialog with OK and Bestond set;
                    // Keuze keeps its defaults and no layer is remembered.
                    if (bestaat(Email)) { Bestond = true; DialogResult = DialogResult.OK; Close(); return; }
                }
                var l = lagen[cbLaag.SelectedIndex];
                Keuze = new Uitkomst {
                    Naam = tbNaam.Text.Trim(),
                    Bedrijf = tbBedrijf.Text.Trim(),
                    Laag = l.Laag,
                    AfdelingId = l.AfdelingId,
                    Afdeling = l.Afdeling,
                    InAdresboek = portaal
                };
                // Only new addresses update the remembered layer, so editing an existing address
                // never changes the default for the next one.
                if (nieuw) Wachtwoordportaal.ZetLaatsteLaag(l.Laag + ":" + l.AfdelingId);
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);
            AcceptButton = ok;

            var no = new Button();
            no.SetBounds(348, 232 + extra, 96, 28);
            no.Text = Tekst("KNOP_ANNULEREN", "Annuleren");
            no.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(no);
            CancelButton = no;
            // Focus goes to the e-mail box while the typed address is not valid, otherwise to the
            // name.
            Shown += (s, e) => { if (invullen && !geldig(tbEmail.Text.Trim().ToLowerInvariant())) tbEmail.Focus(); else tbNaam.Focus(); };
        }

        private static string Tekst(string sleutel, string terugval) {
            // Every text shown by the form goes through VwoForm.TekstVoor with its key and the
            // Dutch text from the call site.
            return VwoForm.TekstVoor(sleutel, terugval);
        }

        public string Email { get; private set; }

        /// <summary>
        /// Alleen in invul-modus met een bestaand adres: het was er al, het formulier geeft het aan
        /// in plaats van terug te vragen om het toe te voegen.
        /// </summary>
        public bool Bestond { get; private set; }

        /// <summary>
        /// Stays a default instance unless OK completes the normal path.
        /// </summary>
        public Uitkomst Keuze = new Uitkomst();

        /// <summary>
        /// Serves both as a layer entry in lagen, where only the layer fields are filled, and as
        /// the result of the dialog.
        /// </summary>
        public class Uitkomst {
            public string Naam = "";
            public string Bedrijf = "";
            public string Laag = "persoon";
            public int AfdelingId;
            public string Afdeling = "";
            /// <summary>
            /// Set to whether the portal was available when the dialog was built.
            /// </summary>
            public bool InAdresboek;
        }
    }
}
