/*
 * Drives the portal part of the main window: it shows or hides the portal controls depending on
 * whether Wachtwoordportaal is available and its agreement accepted, and turns clicks into portal
 * actions such as inviting, importing, editing and switching addresses on or off. Most actions
 * first pass PortaalKlaarVoorGebruik, which runs the agreement dialog, then the key sign-in
 * through SleutelAanmelden, then OrgZorg for the organisation key, returning false as soon as a
 * step fails or is cancelled. The form fields uiBezig, portaalSleutelAangemeld, orgGecontroleerd
 * and _vwoOpvangen carry state between these calls. uiBezig is set around programmatic Checked
 * changes so that handlers which test it ignore them. Portal refreshes run on a background thread
 * guarded by activatieBezig and hand their results back with BeginInvoke, while a one-minute timer
 * speeds them up as long as a recipient is awaited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Win32;
using ObneVio;
using TalbeNia;

namespace RalviTra
{
	public partial class Form1 : System.Windows.Forms.Form
	{
        /// <summary>
        /// Recomputes the text and visibility of the agreement link and of the portal-only
        /// controls. It is called after each of these controls is created, because they are built
        /// at different times and any of them may still be null.
        /// </summary>
        void WerkVwoLinkBij()
        {
            // Without the agreement link nothing is updated, not even the other controls further
            // down.
            if (lnkVwo == null)
                return;
            // The link is shown only when the portal is available and VwoTekst returns non-empty
            // text.
            lnkVwo.Visible = Wachtwoordportaal.Beschikbaar()
                && Wachtwoordportaal.VwoTekst().Length > 0;
            // Once the agreement is accepted, the link only offers to view it. Until then it asks
            // for acceptance and is drawn in Firebrick instead of the accent colour.
            lnkVwo.Text = Wachtwoordportaal.VwoAkkoord()
                ? Tekst("SR_PORTAAL_VWO_LINK", "Verwerkersovereenkomst bekijken...")
                : Tekst("SR_PORTAAL_VWO_OPNIEUW",
                        "Verwerkersovereenkomst accepteren (nodig voor het portaal en Confirm)...");
            lnkVwo.LinkColor = Wachtwoordportaal.VwoAkkoord()
                ? KleurAccent : Color.Firebrick;
            if (lnkOvernemen != null)
                lnkOvernemen.Visible = false;
            // The request checkbox, the lnkIk and lnkOrg links and the address-management and
            // refresh buttons share one rule: they are visible only when the portal is available
            // and the agreement is accepted.
            if (chkAanvraag != null)
                chkAanvraag.Visible = Wachtwoordportaal.Beschikbaar()
                    && Wachtwoordportaal.VwoAkkoord();
            if (lnkIk != null)
                lnkIk.Visible = Wachtwoordportaal.Beschikbaar() && Wachtwoordportaal.VwoAkkoord();
            if (lnkOrg != null)
                lnkOrg.Visible = Wachtwoordportaal.Beschikbaar() && Wachtwoordportaal.VwoAkkoord();
            // WerkOrgLinkBij runs on every call that gets past the first check, whichever of the
            // surrounding controls exist.
            WerkOrgLinkBij();
            if (btnAdresbeheer != null)
                btnAdresbeheer.Visible = Wachtwoordportaal.Beschikbaar()
                    && Wachtwoordportaal.VwoAkkoord();
            if (btnVernieuw != null)
                btnVernieuw.Visible = Wachtwoordportaal.Beschikbaar()
                    && Wachtwoordportaal.VwoAkkoord();
        }


        /// <summary>
        /// Builds the request checkbox at the given card position, scaled through S, with its
        /// initial state taken from the stored AanvraagRegel setting.
        /// </summary>
        void MaakAanvraagVinkje(System.Windows.Forms.Panel kaart, int pad, int binnen, int y)
        {
            chkAanvraag = new System.Windows.Forms.CheckBox();
            chkAanvraag.SetBounds(S(pad), S(y), S(binnen), S(22));
            chkAanvraag.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            chkAanvraag.ForeColor = KleurTekst;
            chkAanvraag.Text = Tekst("SR_PORTAAL_AANVRAAG_CHK",
                "Zonder wachtwoord: regel in de mail om er een aan te vragen");
            chkAanvraag.Checked = Wachtwoordportaal.AanvraagRegel();
            // A user change is saved immediately. The save is skipped while uiBezig is true, the
            // flag this form sets around its own Checked updates.
            chkAanvraag.CheckedChanged += delegate(object s, EventArgs e)
            {
                if (!uiBezig)
                    Wachtwoordportaal.ZetAanvraagRegel(chkAanvraag.Checked);
            };
            kaart.Controls.Add(chkAanvraag);
            // Applies visibility at once, so the new checkbox follows the current portal and
            // agreement state.
            WerkVwoLinkBij();
        }


        /// <summary>
        /// Builds the link that opens OvernemenTonen; the WerkVwoLinkBij call at the end decides
        /// whether it is visible.
        /// </summary>
        void MaakOvernemenLink(System.Windows.Forms.Panel kaart, int pad, int binnen, int y)
        {
            lnkOvernemen = new System.Windows.Forms.LinkLabel();
            lnkOvernemen.SetBounds(S(pad), S(y), S(binnen), S(20));
            lnkOvernemen.Text = Tekst("SR_PORTAAL_OVERNEMEN_LINK",
                "Adressen uit het portaal van uw licentie overnemen...");
            lnkOvernemen.LinkColor = KleurAccent;
            lnkOvernemen.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkOvernemen.TextAlign = ContentAlignment.MiddleCenter;
            lnkOvernemen.Click += delegate(object s, EventArgs e)
                { OvernemenTonen(); };
            kaart.Controls.Add(lnkOvernemen);
            WerkVwoLinkBij();
        }

        /// <summary>
        /// Copies addresses from the license portal into the local list: it fetches candidates,
        /// lets the user pick in OvernemenForm, imports each chosen one and reloads the list.
        /// </summary>
        void OvernemenTonen()
        {
            // If the gate fails, the method stops without a message of its own;
            // PortaalKlaarVoorGebruik shows whatever explanation it has.
            if (!PortaalKlaarVoorGebruik())
                return;
            string mis = null;
            List<Wachtwoordportaal.LicentieAdres> kand =
                Wachtwoordportaal.AdressenVanCollegas(out mis);
            // A null list means the fetch failed and mis holds the reason. An empty list means
            // every portal address is already present locally.
            if (kand is null)
            {
                MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
                return;
            }
            if (kand.Count == 0)
            {
                MessageBox.Show(Tekst("SR_PORTAAL_OVERNEMEN_LEEG",
                    "Alle portaaladressen van uw licentie staan al in uw lijst."),
                    Tekst("TITSENDREADY", "Evriza SendReady"));
                return;
            }
            using (OvernemenForm f = new OvernemenForm(kand))
            {
                if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return;
                // n counts successful imports, and krijgtFocus ends as the email of the last
                // success so the reload can select it. A failed address shows its own message and
                // the loop continues with the next one.
                int n = 0;
                string krijgtFocus = null;
                foreach (Wachtwoordportaal.LicentieAdres k in f.Gekozen)
                {
                    if (Wachtwoordportaal.Overnemen(k, out mis))
                    { n++; krijgtFocus = k.Email; }
                    else
                        MessageBox.Show(k.Email + ": " + mis,
                            Tekst("TITSENDREADY", "Evriza SendReady"));
                }
                // If nothing succeeded, krijgtFocus is still null when passed to the reload, and
                // the summary reports n as 0.
                HerlaadProfielen(krijgtFocus);
                ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_OVERGENOMEN",
                    "{0} adres(sen) overgenomen."), n));
            }
        }


        /// <summary>Waarden in het Portaal-vak, per toestand.</summary>
        void WerkPortaalBij(bool adresGekozen)
        {
            // The agreement-related controls are refreshed first, before the check for chkPortaal,
            // so they are updated even when the portal checkbox has not been built.
            WerkVwoLinkBij();
            if (chkPortaal == null)
                return;
            // alles requires both a selected address and an available portal. Otherwise the
            // checkbox is hidden and the password box stays editable.
            bool alles = adresGekozen && Wachtwoordportaal.Beschikbaar();
            chkPortaal.Visible = alles;
            lnkPortaal.Visible = false;
            // portaalProefAanbod is cleared on every call and set again only when the trial offer
            // is shown. PortaalLinkKlik reads it to decide whether a click starts the trial.
            portaalProefAanbod = false;
            if (!alles)
            {
                tbpswd.ReadOnly = false;
                // With an address selected but no portal, the link offers the server trial when FB
                // allows it, placed in the upper slot portaalVakHoog.
                if (adresGekozen && FB.ServerProefMogelijk())
                {
                    portaalProefAanbod = true;
                    lnkPortaal.Text = Tekst("SR_PORTAAL_PROEF",
                        "Wachtwoordportaal en Confirm proberen - de ontvanger kiest dan zelf een wachtwoord...");
                    lnkPortaal.Bounds = PortaalVak(portaalVakHoog);
                    lnkPortaal.Visible = true;
                }
                return;
            }
            // With the portal active, the link moves to the lower slot portaalVakLaag.
            lnkPortaal.Bounds = PortaalVak(portaalVakLaag);
            string data = Get_Profile_data(emaillst.SelectedItem.ToString());
            // MerkVersie reads the portal mark from the stored profile data. Below 0 means no mark
            // and leaves the checkbox unchecked; 0 is the waiting or invited state; above 0 is the
            // 'password set' state.
            int versie = Wachtwoordportaal.MerkVersie(data);
            // Setting Checked inside uiBezig keeps change handlers that test the flag from
            // treating this as a user switch.
            uiBezig = true;
            chkPortaal.Checked = versie >= 0;
            uiBezig = false;
            tbpswd.ReadOnly = versie > 0;
            chkPswd.Enabled = versie <= 0;
            if (versie > 0)
                tbpswd.UseSystemPasswordChar = true;
            pbeye.Visible = versie <= 0;

            lnkPortaal.LinkColor = KleurAccent;
            // For version 0 there are three texts: a password chosen but unreadable on this pc
            // (red link), never invited (date 'nieuw'), or invited and waiting. The waiting text
            // names the inviting colleague when UitgenodigdDoor returns one.
            if (versie == 0 && Wachtwoordportaal.WachtwoordNietTeLezen(
                    emaillst.SelectedItem.ToString(), data))
            {
                // het wachtwoord is gekozen, maar deze pc kan het nog niet
                // lezen; daar is het organisatiewachtwoord voor
                lnkPortaal.Text = Tekst("SR_PORTAAL_ORGNODIG",
                    "Wachtwoord gekozen, op deze pc nog niet te lezen - organisatiewachtwoord invoeren");
                lnkPortaal.LinkColor = System.Drawing.Color.Firebrick;
                lnkPortaal.Visible = true;
            }
            else if (versie == 0)
            {
                string collega = Wachtwoordportaal.UitgenodigdDoor(data);
                // While no invitation has gone out, MerkDatum returns the literal 'nieuw' instead
                // of a date.
                lnkPortaal.Text = Wachtwoordportaal.MerkDatum(data) == "nieuw"
                    ? Tekst("SR_PORTAAL_NIEUW", "Nog niet uitgenodigd - uitnodiging sturen")
                    : collega.Length > 0
                        ? string.Format(Tekst("SR_PORTAAL_UITG_COLLEGA",
                            "Uitgenodigd door {0} - wacht op de ontvanger"), collega)
                        : Tekst("SR_PORTAAL_WACHT",
                            "Wacht op de ontvanger - uitnodiging opnieuw sturen");
                lnkPortaal.Visible = true;
            }
            else if (versie > 0)
            {
                string datum = Wachtwoordportaal.MerkDatum(data);
                // Date strings longer than ten characters are cut to their first ten; shorter ones
                // are shown unchanged.
                if (datum.Length > 10) datum = datum.Substring(0, 10);
                lnkPortaal.Text = string.Format(Tekst("SR_PORTAAL_GEZET",
                    "Wachtwoord gezet op {0} - vernieuwen"), datum);
                lnkPortaal.Visible = true;
            }
            // Every address with a portal mark (version 0 or above) hides the local password
            // field, the eye icon and the show-password checkbox. Only unmarked addresses keep
            // them, and this overrides the pbeye setting made earlier.
            bool zetVeld = versie >= 0;
            tbpswd.Visible = !zetVeld;
            pbeye.Visible = !zetVeld;
            chkPswd.Visible = !zetVeld;
        }


        /// <summary>Portaal voor het gekozen adres aan- of uitzetten.
        /// Uit: Evriza wist de gegevens op de server; het wachtwoord blijft
        /// hier bewaard.</summary>
        void PortaalSchakel(bool aan)
        {
            if (emaillst.SelectedIndex < 0)
                return;
            string email = emaillst.SelectedItem.ToString();
            // Switching on goes through the gate, then either carries an existing local password
            // over or sends an invitation. Any failure or cancel sets the checkbox back to
            // unchecked.
            if (aan)
            {
                bool ok = PortaalKlaarVoorGebruik();
                if (ok)
                {
                    // Er is een wachtwoord en er is geen portaalmerk - dan
                    // eerst vragen of dat wachtwoord meegenomen mag worden.
                    string[] delen = (Get_Profile_data(email) + ";;;;;").Split(new char[] { ';' });
                    // Appending five semicolons guarantees at least six fields, so a short profile
                    // string yields empty fields instead of an index error. Field 2 is decoded by
                    // Wachtwoordveld.VeldUit; field 4 starting with '0' is the condition tested
                    // here.
                    string oud = Wachtwoordveld.VeldUit(delen[2]);
                    bool nog = delen[4].StartsWith("0");
                    // Yes carries the password over through Meenemen, No sends an invitation, and
                    // Cancel leaves ok false.
                    if (oud.Length > 0 & nog)
                    {
                        DialogResult q = MessageBox.Show(string.Format(Tekst("SR_PORTAAL_MEENEMEN_VRAAG",
                            "{0} heeft hier al een wachtwoord.\n\nJa = dat wachtwoord meenemen naar het portaal; de ontvanger hoeft niets te doen en kan het later zelf herstellen.\nNee = de ontvanger uitnodigen om een nieuw wachtwoord te kiezen."), email),
                            Tekst("TITSENDREADY", "Evriza SendReady"),
                            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (q == DialogResult.Cancel)
                            ok = false;
                        else if (q == DialogResult.Yes)
                        {
                            string mis = null;
                            ok = Wachtwoordportaal.Meenemen(email, oud, out mis);
                            if (!ok)
                                MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
                        }
                        else
                            ok = PortaalUitnodigen(email);
                    }
                    else
                        ok = PortaalUitnodigen(email);
                }
                // The reset runs inside uiBezig, so it is not handled as a new user action.
                if (!ok)
                {
                    uiBezig = true;
                    chkPortaal.Checked = false;
                    uiBezig = false;
                    return;
                }
            }
            else
            {
                // alleen de eigenaar van het adres heft het op
                Wachtwoordportaal.AdresGegevens min =
                    Wachtwoordportaal.GegevensVan(email);
                // Only addresses at the 'persoon' level can be switched off here. For
                // 'organisatie' or a department, the message names the owner and the checkbox is
                // set back to checked.
                if (min.Laag != "persoon")
                {
                    MessageBox.Show(string.Format(Tekst("SR_ADRES_GEEN_RECHT",
                        "Dit adres is van {0}. Alleen een beheerder daarvan kan het wijzigen of verwijderen; u kunt het wel gewoon gebruiken."),
                        min.Laag == "organisatie"
                            ? Tekst("SR_ADRES_LAAG_ORG", "organisatie")
                            : min.Afdeling),
                        Tekst("TITSENDREADY", "Evriza SendReady"));
                    uiBezig = true;
                    chkPortaal.Checked = true;
                    uiBezig = false;
                    return;
                }
                string vraag = string.Format(Tekst("SR_PORTAAL_UIT_VRAAG",
                    "Portaal voor {0} uitzetten? Evriza wist dan zijn gegevens op de server. Het wachtwoord blijft hier bewaard; zet u het portaal later weer aan, dan kunt u het meenemen zonder dat de ontvanger iets hoeft te doen."), email);
                // Declining leaves the portal on and restores the checkbox under uiBezig.
                if (MessageBox.Show(vraag, Tekst("TITSENDREADY", "Evriza SendReady"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    uiBezig = true;
                    chkPortaal.Checked = true;
                    uiBezig = false;
                    return;
                }
                // The address is removed on the server first, then its local portal mark is
                // cleared.
                Wachtwoordportaal.Verwijderen(email);
                Wachtwoordportaal.WisMerk(email);
            }
            // Both successful paths end by reloading the profiles with this address kept in focus.
            HerlaadProfielen(email);
        }


        /// <summary>
        /// Starts the server trial through FB. On success it logs the portal availability, updates
        /// the Confirm button, redraws the portal section and starts the background portal start.
        /// On failure, an empty mis means no message is shown.
        /// </summary>
        bool ServerProefKlik()
        {
            if (!FB.ServerProefStarten(out string mis))
            {
                if (mis.Length > 0)
                    MessageBox.Show(mis,
                        Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            Wachtwoordportaal.Log("serverproef gestart vanuit SendReady: beschikbaar=" +
                Wachtwoordportaal.Beschikbaar());
            if (btnConfirm != null)
                btnConfirm.Visible = FB.ConfirmKnopZichtbaar();
            WerkPortaalBij(emaillst.SelectedIndex >= 0);
            PortaalStartAchtergrond();
            return true;
        }


        /// <summary>
        /// Handles a click on the portal link. Depending on state it starts the trial, asks for the
        /// organisation password, sends a first invitation, offers a repeat invitation, or fetches
        /// from the portal and reports the result.
        /// </summary>
        void PortaalLinkKlik()
        {
            if (emaillst.SelectedIndex < 0)
                return;
            if (portaalProefAanbod)
            {
                ServerProefKlik();
                return;
            }
            string email = emaillst.SelectedItem.ToString();
            if (Wachtwoordportaal.WachtwoordNietTeLezen(email, Get_Profile_data(email)))
            {
                // dit adres heeft al een wachtwoord dat deze pc niet kan lezen;
                // met het organisatiewachtwoord gaat de link weer werken
                if (OrgZorg(false))
                {
                    HerlaadProfielen(email);
                    WerkOrgLinkBij();
                }
                return;
            }
            // The mark version is read before fetching so the outcome can be compared. For
            // example, 0 before and above 0 after falls through to the fetch report at the end.
            int versieVoor = Wachtwoordportaal.MerkVersie(Get_Profile_data(email));
            // A negative count from Ophalen means the fetch failed, and mis holds the reason.
            int aantalVeilig = Wachtwoordportaal.Ophalen(out string mis);
            if (aantalVeilig < 0)
            {
                MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
                return;
            }
            HerlaadProfielen(email);
            string data = Get_Profile_data(email);
            // If the version is 0 both before and after and the date is 'nieuw', the address was
            // never invited. The invitation is then sent without asking, as long as the gate
            // passes.
            if (versieVoor == 0
                && Wachtwoordportaal.MerkVersie(data) == 0
                && Wachtwoordportaal.MerkDatum(data) == "nieuw")
            {
                // nog nooit uitgenodigd - niet eerst 'nog niet gekozen' tonen
                if (PortaalKlaarVoorGebruik())
                    PortaalUitnodigen(email, false);
                HerlaadProfielen(email);
                return;
            }
            string v;
            // If the version is 0 both before and after with any other date, an invitation is
            // pending. A new one goes out only after a Yes and a passed gate; the list is reloaded
            // either way.
            if (versieVoor == 0 && Wachtwoordportaal.MerkVersie(data) == 0)
            {
                string collega = Wachtwoordportaal.UitgenodigdDoor(data);
                string vraag = collega.Length > 0
                    ? string.Format(Tekst("SR_PORTAAL_UITG_COLLEGA_VRAAG",
                        "{0} is al uitgenodigd door {1} en die uitnodiging loopt nog. Toch een nieuwe uitnodiging sturen?"), email, collega)
                    : string.Format(Tekst("SR_PORTAAL_OPNIEUW_VRAAG",
                        "{0} heeft nog geen wachtwoord gekozen. De uitnodiging opnieuw sturen?"), email);
                if (MessageBox.Show(vraag,
                        Tekst("TITSENDREADY", "Evriza SendReady"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    if (PortaalKlaarVoorGebruik())
                        PortaalUitnodigen(email, true);
                HerlaadProfielen(email);
                return;
            }
            // Every other case shows OphaalMelding's text, or a generic 'list updated' text when
            // that text is empty.
            v = OphaalMelding();
            ChangeSavedTonen(v.Length > 0
                ? v
                : Tekst("SR_PORTAAL_BIJGEWERKT",
                    "Lijst bijgewerkt uit het portaal."));
        }


        /// <summary>Bij het activeren van het venster op de achtergrond
        /// ophalen als dat nodig is.</summary>
        void PortaalVerversBijActivatie()
        {
            // The hours argument comes from OphaalUren, so it is shorter during the fast-follow
            // window.
            PortaalVerversOpAchtergrond(OphaalUren());
        }

        double OphaalUren()
        {
            // snelTot is moved 30 minutes ahead by OntvangerSnelVolgen. Before that moment
            // SNEL_UREN is used; afterwards 0.25 hours, which is 15 minutes.
            return DateTime.Now < snelTot ? SNEL_UREN : 0.25;
        }

        /// <summary>Zolang er op een ontvanger gewacht wordt: een halfuur lang
        /// elke minuut kijken; de timer stopt zichzelf zodra er niets meer te
        /// wachten is.</summary>
        void OntvangerSnelVolgen()
        {
            try
            {
                // Nothing happens unless the portal is available and a recipient is still being
                // waited for.
                if (!Wachtwoordportaal.Beschikbaar() || !Wachtwoordportaal.WachtOpOntvanger())
                    return;
                // Each qualifying call sets the deadline 30 minutes from now, so repeated calls
                // extend the window.
                snelTot = DateTime.Now.AddMinutes(30);
                // The timer is created once and reused. Its Tick handler re-checks the deadline
                // and the waiting state and stops the timer as soon as either has ended.
                if (ontvangerTimer == null)
                {
                    ontvangerTimer = new System.Windows.Forms.Timer();
                    // 60 * 1000 milliseconds gives one check per minute.
                    ontvangerTimer.Interval = 60 * 1000;
                    ontvangerTimer.Tick += delegate
                    {
                        try
                        {
                            if (DateTime.Now >= snelTot ||
                                !Wachtwoordportaal.WachtOpOntvanger())
                            {
                                ontvangerTimer.Stop();
                                return;
                            }
                            PortaalVerversOpAchtergrond(SNEL_UREN);
                        }
                        catch (Exception)
                        {
                        }
                    };
                }
                // The log line is written only when the timer was not already running, so
                // extending an active window does not log again.
                if (!ontvangerTimer.Enabled)
                    Wachtwoordportaal.Log("wacht op de ontvanger: elke minuut kijken, tot " +
                        snelTot.ToString("HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture));
                ontvangerTimer.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs OphalenAlsNodigAantal on a background thread. While activatieBezig is set, another
        /// call returns at once, so these fetches do not overlap.
        /// </summary>
        void PortaalVerversOpAchtergrond(double uren)
        {
            try
            {
                if (!Wachtwoordportaal.Beschikbaar() || activatieBezig)
                    return;
                // The flag is set before the thread starts and cleared in the thread's finally
                // block, so a fetch that throws still releases it.
                activatieBezig = true;
                System.Threading.Thread thr = new System.Threading.Thread(delegate ()
                {
                    int n = 0;
                    try
                    {
                        try { n = Wachtwoordportaal.OphalenAlsNodigAantal(uren); }
                        catch (Exception) { }
                    }
                    finally
                    {
                        activatieBezig = false;
                    }
                    // A count of 0 or less means there is nothing to show. This includes a fetch
                    // that threw, since n then stays 0.
                    if (n <= 0)
                        return;
                    try
                    {
                        if (this.IsDisposed)
                            return;
                        // Control access is marshalled onto the form's thread with BeginInvoke.
                        // The current selection is kept as focus for the reload, and a message
                        // appears only when OphaalMelding returns text.
                        this.BeginInvoke((Action)delegate
                        {
                            string focus = emaillst.SelectedIndex >= 0
                                ? emaillst.SelectedItem.ToString() : null;
                            HerlaadProfielen(focus);
                            string m = OphaalMelding();
                            if (m.Length > 0)
                                ChangeSavedTonen(m);
                        });
                    }
                    catch (Exception) { }
                });
                thr.IsBackground = true;
                thr.Name = "portaal-activatie";
                thr.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True only while PortaalKlaarVoorGebruik runs its first attempt and the last error code
        /// is 'wwp_vwo'. OrgZorgMet then holds back its own error text so that only the agreement
        /// prompt that follows is shown.
        /// </summary>
        bool VwoGeweigerd()
        {
            return _vwoOpvangen && Wachtwoordportaal.LaatsteFoutcode == "wwp_vwo";
        }


        /// <summary>Portaal niet bereikbaar (geen internet, verkeerd wachtwoord,
        /// nog in wachtstand): uitleg tonen en niet verder.</summary>
        internal bool PortaalKlaarVoorGebruik()
        {
            // Clearing the error code first means a 'wwp_vwo' seen afterwards was not left over
            // from an earlier call.
            Wachtwoordportaal.WisLaatsteFoutcode();
            // _vwoOpvangen is on only during the first PortaalKlaarKern run, and the finally block
            // clears it even if that run throws.
            _vwoOpvangen = true;
            bool pkv;
            try
            {
                pkv = PortaalKlaarKern();
            }
            finally
            {
                _vwoOpvangen = false;
            }
            if (pkv)
                return true;
            // Any failure other than an agreement refusal from the server ends here with false.
            if (Wachtwoordportaal.LaatsteFoutcode != "wwp_vwo")
                return false;
            // haal de actuele stand van de server op voordat de vraag weer komt
            VwoStandOphalen();
            Wachtwoordportaal.WisLaatsteFoutcode();
            // If the refreshed state says the agreement is not accepted, the core runs again with
            // _vwoOpvangen off and shows VwoForm. If the state says accepted although the server
            // refused, the user is told to accept first.
            if (!Wachtwoordportaal.VwoAkkoord())
                return PortaalKlaarKern();
            MessageBox.Show(Tekst("SR_PORTAAL_VWO_EERST",
                "Accepteer eerst de verwerkersovereenkomst."),
                Tekst("TITSENDREADY", "Evriza SendReady"));
            return false;
        }

        /// <summary>
        /// Refreshes the license state through the license Check call. Any exception is caught and
        /// ignored, and the caller carries on.
        /// </summary>
        static void VwoStandOphalen()
        {
            try
            {
                EvrizaCloudLicense.Check();
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Core of the gate: the agreement, then the key sign-in, then OrgZorg. An empty VwoVersie
        /// triggers a license check first so the agreement state is filled in.
        /// </summary>
        bool PortaalKlaarKern()
        {
            if (Wachtwoordportaal.VwoVersie() == "")
                VwoStandOphalen();
            // contr stays empty unless the agreement was just accepted in VwoForm. In that case
            // the accepted version is passed on to SleutelAanmelden.
            string contr = "";
            if (!Wachtwoordportaal.VwoAkkoord())
            {
                using (VwoForm f = new VwoForm(Wachtwoordportaal.VwoTekst()))
                {
                    if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                        return false;
                }
                contr = Wachtwoordportaal.VwoVersie();
            }
            else if (portaalSleutelAangemeld)
                // de aanmelding gold het programma - niet opnieuw aanmelden
                return OrgZorg(false);
            // A sign-in that is pending a manager's approval is routed to WachtOpGoedkeuringTonen,
            // and its result becomes the result of the gate.
            if (!Wachtwoordportaal.SleutelAanmelden(contr, out string mis))
            {
                // niet geweigerd maar wachtend op de goedkeuring door
                // een beheerder - uitleg in plaats van een foutmelding
                if (Wachtwoordportaal.WachtOpGoedkeuring)
                    return WachtOpGoedkeuringTonen();
                MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            // Kept on the form, so later calls with the agreement already accepted go straight to
            // OrgZorg without signing in again.
            portaalSleutelAangemeld = true;
            return OrgZorg(false);
        }

        /// <summary>
        /// Shows the waiting-for-approval dialog. Only OK continues: it marks the key as signed in
        /// and ends with OrgZorg's result.
        /// </summary>
        bool WachtOpGoedkeuringTonen()
        {
            using (WachtGoedkeuringForm f = new WachtGoedkeuringForm())
            {
                if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return false;
            }
            portaalSleutelAangemeld = true;
            orgGecontroleerd = false;  // de organisatielaag na de goedkeuring opnieuw bekijken
            return OrgZorg(false);
        }

        /// <summary>
        /// Start-up path for a pc awaiting approval. VkNaPoort runs first, and the dialog is
        /// skipped when WachtVandaagGemeld returns true. After OK, a fetch with 0.25 hours supplies
        /// the count handed to PortaalStartKlaar.
        /// </summary>
        void WachtBijStart()
        {
            try
            {
                if (this.IsDisposed)
                    return;
                VkNaPoort();
                if (Wachtwoordportaal.WachtVandaagGemeld())
                    return;
                Wachtwoordportaal.Log("start: deze pc wacht op goedkeuring door een beheerder");
                if (!WachtOpGoedkeuringTonen())
                    return;
                int n = 0;
                try { n = Wachtwoordportaal.OphalenAlsNodigAantal(0.25); }
                catch (Exception) { }
                PortaalStartKlaar(null, "", n);
            }
            catch (Exception e)
            {
                Wachtwoordportaal.Log("wachtvenster bij de start: " + e.Message);
            }
        }


        static Wachtwoordportaal.PcStand PortaalStand()
        { return Wachtwoordportaal.Stand(); }

        /// <summary>
        /// Gates by pc state: SleutelNodig leads to a key sign-in, OrgNodig to the organisation
        /// check, and every other state passes.
        /// </summary>
        internal bool Poort()
        {
            switch (PortaalStand())
            {
                case Wachtwoordportaal.PcStand.SleutelNodig:
                    return PoortControleer();
                case Wachtwoordportaal.PcStand.OrgNodig:
                    return OrgZorg(false);
            }
            return true;
        }

        bool PoortControleer()
        {
            // The wait cursor covers the blocking sign-in call and is reset before any dialog
            // appears.
            Cursor = System.Windows.Forms.Cursors.WaitCursor;
            string mis;
            // This path passes an empty agreement version, unlike PortaalKlaarKern right after a
            // fresh acceptance.
            bool ok = Wachtwoordportaal.SleutelAanmelden("", out mis);
            Cursor = System.Windows.Forms.Cursors.Default;
            if (ok)
            {
                portaalSleutelAangemeld = true;
                orgGecontroleerd = false;
                return OrgZorg(false);
            }
            if (Wachtwoordportaal.WachtOpGoedkeuring)
                return WachtOpGoedkeuringTonen();
            MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
            return false;
        }


        /// <summary>De organisatiesleutel voor het programma: een eigen
        /// organisatie wordt hier aangemaakt; een wachtwoord dat al bij de
        /// server staat maar hier ontbreekt wordt hier ingevoerd.</summary>
        internal bool OrgZorg(bool stil)
        {
            // The cached answer is used only when a local organisation key exists and a server
            // check in this run has already returned a state.
            if (Wachtwoordportaal.OrgAanwezig() && orgGecontroleerd)
                return true;  // een keuze geldt het programma
            string mis = null;
            string stand = Wachtwoordportaal.OrgStand(out mis);
            return OrgZorgMet(stand, mis, stil);
        }

        /// <summary>
        /// Acts on the server's organisation state. 'hier', or no answer while a local key exists,
        /// passes. No answer while approval is pending leads to waiting, and any other empty answer
        /// fails. 'geen' creates an organisation, and any other value asks for the existing key.
        /// </summary>
        bool OrgZorgMet(string stand, string m, bool stil)
        {
            // orgGecontroleerd records only whether the server returned any state, so a failed,
            // empty answer makes OrgZorg ask the server again next time.
            orgGecontroleerd = stand.Length > 0;
            // OrgVervallen is reported before any branch, whatever the state turns out to be.
            if (Wachtwoordportaal.OrgVervallen)
                MessageBox.Show(Tekst("SR_PORTAAL_ORG_VERVALLEN",
                    "De organisatiesleutel van uw licentie is opnieuw ingesteld. Deze pc had de oude; die is weggegooid."),
                    Tekst("TITSENDREADY", "Evriza SendReady"));
            if (stand == "hier")
                return true;
            if (stand == "" && Wachtwoordportaal.OrgAanwezig())
                return true;
            if (stand == ""
                && Wachtwoordportaal.WachtOpGoedkeuring)
            {
                // wacht op goedkeuring: dan wachten, niet opnieuw vragen
                if (stil)
                {
                    WachtBijStart();
                    return false;
                }
                return WachtOpGoedkeuringTonen();
            }
            // With stil, a failed answer returns false without a message. Without it, the message
            // still stays back while VwoGeweigerd is true.
            if (stand == "")
            {
                if (!stil && !VwoGeweigerd())  // bij weigeren: de overeenkomst-vraag spreekt
                    MessageBox.Show(m, Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            if (stand == "geen")
            {
                // With stil, no organisation is created here.
                if (stil)
                    return false;
                // het reservewachtwoord kan ook het organisatiewachtwoord worden
                string toegestaan = null;
                // The reserve password is offered only when one is set up and not yet linked, and
                // it is used only after a Yes. Otherwise toegestaan stays null when passed to
                // OrgAanmaken.
                if (Adresreserve.Ingericht() && !Adresreserve.Gekoppeld()
                    && MessageBox.Show(this, Tekst("SR_RES_ORG_VRAAG",
                        "U hebt al een reservewachtwoord voor uw adressen. Dat kan ook het organisatiewachtwoord worden: dan bewaart u één wachtwoord voor twee dingen, uw reservekopie en het wachtwoordportaal.\n\nCollega's die u aansluit krijgen het ook. Bewaar de reservekopie daarom in uw eigen map, niet in een gedeelde.\n\nHet reservewachtwoord ook als organisatiewachtwoord gebruiken?"),
                        Tekst("TITSENDREADY", "Evriza SendReady"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                    toegestaan = Adresreserve.Wachtwoord();
                string oW = null;
                if (!Wachtwoordportaal.OrgAanmaken(toegestaan, out oW, out m))
                {
                    if (!VwoGeweigerd())  // bij weigeren: de overeenkomst-vraag spreekt
                        MessageBox.Show(m, Tekst("TITSENDREADY", "Evriza SendReady"));
                    return false;
                }
                // When the reserve password is reused, it is marked as linked, ZetNoodkaartBewaard
                // is recorded and SamenForm is shown. Otherwise OrgTonenForm displays the new
                // password oW.
                if (toegestaan != null)
                {
                    Adresreserve.ZetGekoppeld(true);
                    Wachtwoordportaal.ZetNoodkaartBewaard();
                    Wachtwoordportaal.Log("organisatiewachtwoord = reservewachtwoord (keuze van de gebruiker)");
                    using (SamenForm f = new SamenForm(oW))
                        f.ShowDialog(this);
                }
                else
                {
                    using (OrgTonenForm t = new OrgTonenForm(oW, true))
                        t.ShowDialog(this);
                }
                // After either path, OrgMailrondeAanbieden is offered and the creation counts as
                // success.
                OrgMailrondeAanbieden();
                return true;
            }
            // later vandaag gekozen: het vragen niet opnieuw beginnen
            if (stil && Wachtwoordportaal.OrgLaterVandaag())
                return false;
            // For any other state, OrgInvoerForm asks for the key. Cancel returns false; OK runs
            // NaOrgSleutel and returns true.
            using (OrgInvoerForm f2 = new OrgInvoerForm(this))
            {
                if (f2.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return false;
            }
            NaOrgSleutel();
            return true;
        }

        /// <summary>Na het invoeren van de organisatiesleutel: eerst ophalen
        /// en de lijst van dit programma opnieuw inlezen, dan de stand
        /// tonen.</summary>
        void NaOrgSleutel()
        {
            string m;
            // A negative count means the fetch failed. The method then stops without reloading or
            // showing anything.
            int n = Wachtwoordportaal.Ophalen(true, out m);
            if (n < 0)
                return;
            string focus = emaillst.SelectedIndex >= 0
                ? emaillst.SelectedItem.ToString() : null;
            HerlaadProfielen(focus);
            Wachtwoordportaal.Log("na organisatiesleutel: " + n +
                " teruggezet, lijst toont nu " + emaillst.Items.Count + " adres(sen)");
            // Counts portal profiles whose level is not 'persoon', for the summary message.
            int orgAdressen = 0;
            foreach (string profiel in Profiles.Items)
                if (Wachtwoordportaal.IsPortaal(profiel)
                    && Wachtwoordportaal.Gegevens(profiel).Laag
                        != "persoon")
                    orgAdressen++;
            string bedrijf = EvrizaCloudLicense.Bedrijf();
            // The message names the company from the license, or a generic phrase when that name
            // is empty. It adds the restored count only when n is above 0; for example, n = 3
            // appends the '3 adres(sen) ... teruggezet' sentence.
            ChangeSavedTonen(string.Format(Tekst("SR_ORG_AANGESLOTEN",
                "U bent aangesloten bij {0}: {1} adressen van de organisatie staan nu in SendReady, en Confirm werkt ook op deze pc."),
                bedrijf.Length > 0 ? bedrijf : Tekst("SR_ORG_UW_ORG", "uw organisatie"), orgAdressen)
                + (n > 0 ? " " + string.Format(Tekst("SR_PORTAAL_ORG_TERUG",
                    "{0} adres(sen) uit het portaal van uw licentie teruggezet."), n) : ""));
        }


        /// <summary>
        /// Builds the edit link at a scaled position. BringToFront puts it above card controls
        /// added earlier, so it stays clickable.
        /// </summary>
        void MaakBewerkLink(System.Windows.Forms.Panel kaart, int x, int y, int breed)
        {
            lnkBewerk = new System.Windows.Forms.LinkLabel();
            lnkBewerk.SetBounds(S(x), S(y), S(breed), S(18));
            lnkBewerk.Text = Tekst("SR_ADRES_BEWERKEN", "Bewerken...");
            lnkBewerk.LinkColor = KleurAccent;
            lnkBewerk.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkBewerk.TextAlign = ContentAlignment.TopRight;
            lnkBewerk.Click += delegate(object s, EventArgs e)
                { AdresBewerken(); };
            kaart.Controls.Add(lnkBewerk);
            lnkBewerk.BringToFront();
        }


        /// <summary>
        /// Edits the name and company of the selected address through AdresForm and, when the user
        /// chose so, also places a local address on the portal.
        /// </summary>
        void AdresBewerken()
        {
            if (emaillst.SelectedIndex < 0)
                return;
            string email = emaillst.SelectedItem.ToString();
            Wachtwoordportaal.AdresGegevens kaart = Wachtwoordportaal.Gegevens(Get_Profile_data(email));
            // soort records whether the address was a portal address before the edit. It decides
            // between a server edit and a local-only save, and whether adding to the portal is
            // offered.
            bool soort = Wachtwoordportaal.IsPortaal(Get_Profile_data(email));
            AdresForm.Uitkomst keuze;
            using (AdresForm f = new AdresForm(email, kaart))
            {
                if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return;
                keuze = f.Keuze;
                // A portal address is edited on the server with the chosen level and department; a
                // failure shows the reason and stops before reloading. A local-only save takes
                // only name and company from the dialog and keeps level, department and Mag from
                // the current data.
                if (soort && Wachtwoordportaal.Beschikbaar())
                {
                    string m = null;
                    if (!Wachtwoordportaal.Bewerken(email, keuze.Naam, keuze.Bedrijf,
                            keuze.Laag, keuze.AfdelingId, out m))
                    {
                        MessageBox.Show(m, Tekst("TITSENDREADY", "Evriza SendReady"));
                        return;
                    }
                }
                else
                    Wachtwoordportaal.ZetGegevens(email, new Wachtwoordportaal.AdresGegevens
                    {
                        Naam = keuze.Naam, Bedrijf = keuze.Bedrijf,
                        Laag = kaart.Laag, AfdelingId = kaart.AfdelingId,
                        Afdeling = kaart.Afdeling, Mag = kaart.Mag
                    });
                start_timer();
                // portaalmaken bij de gewone route: adres al in de pc-lijst,
                // op de server nog niet, wel een plek gekozen - eerst de
                // verwerkersovereenkomst, dan naar de server
                if (!soort && keuze.InAdresboek && PortaalKlaarVoorGebruik())
                {
                    string mis = null;
                    // If Toevoegen fails, mis is shown as an error. A postponed add
                    // (LaatsteUitgesteld) shows mis as a status text instead. Otherwise a
                    // non-empty LaatsteElders is shown as information.
                    if (!Wachtwoordportaal.Toevoegen(email, keuze.Naam,
                        keuze.Bedrijf, keuze.Laag, keuze.AfdelingId,
                        out mis))
                        MessageBox.Show(mis, Tekst("TITSENDREADY", "Evriza SendReady"));
                    else if (Wachtwoordportaal.LaatsteUitgesteld)
                        ChangeSavedTonen(mis);
                    else if (Wachtwoordportaal.LaatsteElders.Length > 0)
                        MessageBox.Show(
                            Wachtwoordportaal.LaatsteElders,
                            Tekst("TITSENDREADY", "Evriza SendReady"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                }
                // The list is reloaded with this address in focus, whether or not anything was
                // sent to the portal.
                HerlaadProfielen(email);
            }
        }
    }
}
