/*
 * Builds the portal-related controls of the explorer view: a refresh button, the
 * address-management and Confirm buttons, links for the user, the organisation password and the
 * reserve copy, and a signature-set chooser. It also draws two of the button icons with GDI+. Most
 * actions call a static Wachtwoordportaal method and then read its Laatste… fields for the
 * outcome. They then reload the profile list through HerlaadProfielen, which reselects the
 * previously selected address, and report either through ChangeSavedTonen or a modal MessageBox.
 * Portal startup runs OpPortaalGereed on a background thread and hands the result back to the UI
 * thread with BeginInvoke, because PortaalStartKlaar touches controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    public partial class Form1
    {
        // --- verkenner: vernieuwknop -------------------------------------------------

        // als knop-icoon: gelijk aan de andere iconen, geen tekst

        private void MaakVernieuwKnop(Panel kaart, int x, int y)
        {
            // This method has no reuse check, unlike MaakAdresbeheerKnop, so each call creates a
            // new button, adds it to kaart and stores it in btnVernieuw.
            btnVernieuw = new Button();
            btnVernieuw.SetBounds(S(x), S(y), S(24), S(24));
            btnVernieuw.FlatStyle = FlatStyle.Flat;
            btnVernieuw.FlatAppearance.BorderSize = 0;
            btnVernieuw.FlatAppearance.MouseOverBackColor = KleurAccentLicht;
            btnVernieuw.BackColor = KleurVlak;
            // The icon is drawn at S(16) and centred in the S(24) square button, leaving a margin
            // around the arrow.
            btnVernieuw.Image = VernieuwIcoon(S(16));
            btnVernieuw.ImageAlign = ContentAlignment.MiddleCenter;
            btnVernieuw.Cursor = Cursors.Hand;
            btnVernieuw.TabStop = false;
            new ToolTip().SetToolTip(btnVernieuw, Tekst("SR_VERNIEUW_TIP", "Vernieuwen uit het portaal van uw licentie"));
            // The click runs the whole portal refresh synchronously on the UI thread.
            btnVernieuw.Click += (s, e) => VernieuwUitPortaal();
            kaart.Controls.Add(btnVernieuw);
            btnVernieuw.BringToFront();
            WerkVwoLinkBij();
        }

        // na afloop zeggen wat er gebeurde

        void VernieuwUitPortaal()
        {
            // Ophalen runs on this thread, so the wait cursor stays until it returns; it is set
            // back on the line after the call.
            Cursor = Cursors.WaitCursor;
            // LaatsteTeruggezet is zeroed before the fetch, so the check further down only sees
            // addresses put back during this call.
            Wachtwoordportaal.StoringOpheffen();
            Wachtwoordportaal.LaatsteTeruggezet = 0;
            string fout;
            // The branches below read the return value as follows: below zero is a failure
            // described in fout, above zero means the list changed, and zero means nothing new.
            int r = Wachtwoordportaal.Ophalen(out fout);
            Cursor = Cursors.Default;
            WerkTellingBij();
            // When the seat-removal message is shown, that method has already reloaded the list,
            // so nothing else is reported.
            if (MeldSeatVerwijderd())
                return;     // de eigen uitleg hoort niet bij de verwijdering
            if (r < 0)
                MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
            else
            {
                if (Wachtwoordportaal.LaatsteTeruggezet > 0)
                {
                    // The count of addresses put back from this pc is shown first, then zeroed so
                    // a later refresh does not report it again.
                    ChangeSavedTonen(string.Format(
                        Tekst("SR_PORTAAL_TERUGGEZET_SERVER", "{0} adres(sen) van deze pc naar de server teruggezet."),
                        Wachtwoordportaal.LaatsteTeruggezet));
                    Wachtwoordportaal.LaatsteTeruggezet = 0;
                }
                // The selected address is captured before the reload, so HerlaadProfielen can
                // select it again once the list is rebuilt.
                string adres = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : null;
                HerlaadProfielen(adres);
                string uit = OphaalMelding();
                // The detailed counts from OphaalMelding take priority. Only when that string is
                // empty does r decide between "updated" (r > 0) and "nothing new". Example:
                // LaatsteWachtwoorden = 2 and LaatsteWeg = 0 gives "2 wachtwoord(en) opgehaald."
                // instead of the generic text.
                ChangeSavedTonen(uit.Length > 0 ? uit : r > 0
                    ? Tekst("SR_PORTAAL_BIJGEWERKT", "Lijst bijgewerkt uit het portaal.")
                    : Tekst("SR_VERNIEUW_NIETS", "Lijst is bij; niets nieuws in het portaal."));
            }
        }

        /// <summary>
        /// Combines the counters left by the last Ophalen into one sentence. A part is added only
        /// when its counter is above zero, and the parts are joined with a space, so the result is
        /// an empty string when both counters are zero.
        /// </summary>
        static string OphaalMelding()
        {
            List<string> onderdelen = new List<string>();
            if (Wachtwoordportaal.LaatsteWachtwoorden > 0)
                onderdelen.Add(string.Format(Tekst("SR_PORTAAL_VERNIEUWD", "{0} wachtwoord(en) opgehaald."), Wachtwoordportaal.LaatsteWachtwoorden));
            if (Wachtwoordportaal.LaatsteWeg > 0)
                onderdelen.Add(string.Format(Tekst("SR_PORTAAL_WEG", "{0} adres(sen) op de licentie verwijderd en hier weggehaald."), Wachtwoordportaal.LaatsteWeg));
            return string.Join(" ", onderdelen);
        }

        // een rondpijl, zelfde kleur als de andere knop-iconen

        Bitmap VernieuwIcoon(int maat)
        {
            // The bitmap is returned undisposed because the caller assigns it to a button's Image.
            Bitmap bmp = new Bitmap(maat, maat);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(KleurAccent, Math.Max(1.5f, maat / 8f)))
            using (SolidBrush kwast = new SolidBrush(KleurAccent))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                // The box is inset 15% on each side with a 70% width, so the arc radius is 0.35 ×
                // maat, the same value as rad below.
                RectangleF box = new RectangleF(maat * 0.15f, maat * 0.15f, maat * 0.7f, maat * 0.7f);
                // GDI+ measures angles clockwise from the positive x axis. The first arc runs from
                // 200° to 340° and the second from 20° to 160°, leaving two 40° gaps on opposite
                // sides of the circle.
                g.DrawArc(pen, box, 200, 140);
                g.DrawArc(pen, box, 20, 140);
                // pijlpunten aan de uiteinden
                float midden = maat / 2f;
                float rad = maat * 0.35f;
                // The arrowheads sit where each arc ends its sweep, at 340° and 160°. For maat =
                // 16: midden = 8 and rad = 5.6, so e1 ≈ (13.3, 6.1), e2 ≈ (2.7, 9.9) and l ≈ 3.5.
                PointF e1 = Punt(midden, rad, 340);
                PointF e2 = Punt(midden, rad, 160);
                float l = maat * 0.22f;
                // Each head is a triangle with its tip on the arc end. The second triangle uses
                // the same offsets with the signs flipped, because e2 lies diametrically opposite
                // e1.
                g.FillPolygon(kwast, new PointF[] {
                    e1, new PointF(e1.X - l * 0.9f, e1.Y - l * 0.35f), new PointF(e1.X - l * 0.15f, e1.Y - l) });
                g.FillPolygon(kwast, new PointF[] {
                    e2, new PointF(e2.X + l * 0.9f, e2.Y + l * 0.35f), new PointF(e2.X + l * 0.15f, e2.Y + l) });
            }
            return bmp;
        }

        /// <summary>
        /// Converts polar coordinates around the centre (c, c) into a point. Because y grows
        /// downward in GDI+, increasing angles move clockwise, which matches DrawArc.
        /// </summary>
        static PointF Punt(float c, float rad, float graden)
        {
            double r = graden * Math.PI / 180;
            return new PointF((float)(c + rad * Math.Cos(r)), (float)(c + rad * Math.Sin(r)));
        }


        // --- verkenner: adresbeheer --------------------------------------------------

        void MaakAdresbeheerKnop(int x, int y, int b, int h)
        {
            // Repeated layout calls only move an existing button. Creation, styling, the click
            // handler and WerkVwoLinkBij happen on the first call only.
            if (btnAdresbeheer != null)
            {
                btnAdresbeheer.SetBounds(x, y, b, h);
                return;
            }
            btnAdresbeheer = new Button();
            btnAdresbeheer.SetBounds(x, y, b, h);
            btnAdresbeheer.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            btnAdresbeheer.Text = Tekst("SR_AB_KNOP", "Adresbeheer");
            btnAdresbeheer.Image = AdresbeheerIcoon(S(20));
            btnAdresbeheer.ImageAlign = ContentAlignment.MiddleLeft;
            btnAdresbeheer.TextAlign = ContentAlignment.MiddleLeft;
            btnAdresbeheer.TextImageRelation = TextImageRelation.ImageBeforeText;
            // The left padding keeps the icon off the button edge, and the text follows the icon.
            btnAdresbeheer.Padding = new Padding(S(10), 0, 0, 0);
            StijlKnop(btnAdresbeheer, false);
            btnAdresbeheer.Click += (s, e) => AdresbeheerTonen();
            Controls.Add(btnAdresbeheer);
            btnAdresbeheer.BringToFront();
            WerkVwoLinkBij();
        }

        /// <summary>
        /// Returns whether Confirm can be used, possibly after starting a trial. The checks run in
        /// this order: the license_feature11 flag gives true at once; a pilot offer shows an
        /// explanation and gives false; with no server trial possible a message is shown and false
        /// is returned; otherwise a trial click is attempted.
        /// </summary>
        internal bool ConfirmZekerstellen()
        {
            if (FB.license_feature11)
                return true;
            if (FB.ConfirmPilotAanbod())
            {
                Proefkeuze.ConfirmUitleg(this);
                return false;
            }
            // zonder proefmogelijkheid niets laten zien
            if (!FB.ServerProefMogelijk())
            {
                MessageBox.Show(Tekst("SR_PORTAAL_CONFIRM_UIT", "SendReady Confirm zit niet in deze licentie."), Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            // Both parts must hold: a trial click that succeeds without the flag becoming set
            // still returns false.
            return ServerProefKlik() && FB.license_feature11;
        }


        // --- verkenner: Confirm-knop -------------------------------------------------

        // alleen zichtbaar als de licentie het toelaat

        void MaakConfirmKnop(int x, int y, int b, int h)
        {
            // The button is created once. Its bounds and visibility are re-applied on every call,
            // so each layout pass reflects the current license state.
            if (btnConfirm == null)
            {
                btnConfirm = new Button();
                btnConfirm.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                btnConfirm.Text = Tekst("SR_CONFIRM_KNOP", "Bevestigingen");
                btnConfirm.TextAlign = ContentAlignment.MiddleCenter;
                StijlKnop(btnConfirm, false);
                btnConfirm.Click += (s, e) =>
                {
                    // zonder licentie: proef aanbieden; pas als die opengaat de rondleiding
                    if (!FB.license_feature11)
                    {
                        if (!Proefkeuze.ConfirmUitleg(this)) return;
                        if (!ServerProefKlik()) return;
                        if (!FB.license_feature11) return;
                        ConfirmStartForm.ToonRondleiding(this);
                        return;
                    }
                    // VkNaPoort runs whether or not Poort succeeds; the click stops here only when
                    // Poort fails.
                    if (!Poort()) { VkNaPoort(); return; }
                    VkNaPoort();
                    // startstap nog niet gedaan: eerst de rondleiding
                    if (Wachtwoordportaal.StartNodig() && !Wachtwoordportaal.StapKlaar(Wachtwoordportaal.StartStap.Bevestigingen) && !Wachtwoordportaal.OrgVanCollega())
                    {
                        ConfirmStartForm.ToonRondleiding(this);
                        return;
                    }
                    // In explorer mode with Confirm on, the "conf" tree node is selected instead
                    // of opening a dialog. If Zoek finds no node, the dialog below is used.
                    if (verkenner && Wachtwoordportaal.ConfirmAan())
                    {
                        TreeNode conf = Zoek("conf");
                        if (conf != null) { boom.SelectedNode = conf; VkKies(conf); return; }
                    }
                    // Eigenaar is set before ShowDialog, and the form is disposed once the dialog
                    // closes.
                    using (ConfirmForm frm = new ConfirmForm())
                    { frm.Eigenaar = this; frm.ShowDialog(this); }
                };
                Controls.Add(btnConfirm);
                btnConfirm.BringToFront();
            }
            btnConfirm.SetBounds(x, y, b, h);
            btnConfirm.Visible = FB.ConfirmKnopZichtbaar();
        }

        Bitmap AdresbeheerIcoon(int maat)
        {
            Bitmap bmp = new Bitmap(maat, maat);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Pen pen = new Pen(KleurAccent, Math.Max(1.2f, maat / 12f)))
            using (SolidBrush kwast = new SolidBrush(KleurAccent))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // briefkaart: rechthoek met afgeronde hoeken
                float rr = maat * 0.14f;
                // For maat = 20: rr = 2.8 and the envelope spans x 1.2 to 18.8 and y 3.6 to 16.4.
                RectangleF env = new RectangleF(maat * 0.06f, maat * 0.18f, maat * 0.88f, maat * 0.64f);
                using (System.Drawing.Drawing2D.GraphicsPath pad = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    // The four 90° corner arcs run clockwise from the top-left corner. CloseFigure
                    // and the path itself join them with straight edges, which gives a rounded
                    // rectangle.
                    pad.AddArc(env.X, env.Y, 2 * rr, 2 * rr, 180, 90);
                    pad.AddArc(env.Right - 2 * rr, env.Y, 2 * rr, 2 * rr, 270, 90);
                    pad.AddArc(env.Right - 2 * rr, env.Bottom - 2 * rr, 2 * rr, 2 * rr, 0, 90);
                    pad.AddArc(env.X, env.Bottom - 2 * rr, 2 * rr, 2 * rr, 90, 90);
                    pad.CloseFigure();
                    g.DrawPath(pen, pad);
                }
                // hoofd: bolletje op schouders
                float hx = maat * 0.32f;
                // The head is a circle of diameter 0.18 × maat centred horizontally on hx.
                g.FillEllipse(kwast, hx - maat * 0.09f, maat * 0.30f, maat * 0.18f, maat * 0.18f);
                // A pie starting at 180° and sweeping 180° is the upper half of the ellipse, which
                // forms the shoulders just below the head.
                g.FillPie(kwast, hx - maat * 0.17f, maat * 0.52f, maat * 0.34f, maat * 0.30f, 180, 180);
                // regels naast het hoofd: "wie met welk wachtwoord"
                g.DrawLine(pen, maat * 0.56f, maat * 0.40f, maat * 0.82f, maat * 0.40f);
                g.DrawLine(pen, maat * 0.56f, maat * 0.58f, maat * 0.82f, maat * 0.58f);
            }
            return bmp;
        }

        void AdresbeheerTonen()
        {
            // Nothing opens when the portal is not ready. After the dialog closes, the list is
            // refetched and reloaded in every case; Ophalen's result and fout are not used here.
            if (!PortaalKlaarVoorGebruik()) return;
            using (AdresbeheerForm frm = new AdresbeheerForm(this))
                frm.ShowDialog(this);
            // daarna de lijst uit het portaal verversen
            string fout;
            Wachtwoordportaal.Ophalen(out fout);
            string adres = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : null;
            HerlaadProfielen(adres);
        }


        // --- verkenner: panelen ------------------------------------------------------

        void MaakIkLink(Panel kaart, int pad, int binnen, int y)
        {
            lnkIk = new LinkLabel();
            lnkIk.SetBounds(S(pad), S(y), S(binnen), S(20));
            lnkIk.Text = Tekst("SR_IK_LINK", "Mijn gebruikersnaam en afdelingen...");
            lnkIk.LinkColor = KleurAccent;
            lnkIk.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkIk.TextAlign = ContentAlignment.MiddleCenter;
            // The dialog is modal and is disposed by the using block when it closes.
            lnkIk.Click += (s, e) => { using (IkForm frm = new IkForm()) frm.ShowDialog(this); };
            kaart.Controls.Add(lnkIk);
            WerkVwoLinkBij();
        }

        // seat weg: lijst verversen en de gebruiker uitleggen wat er gebeurde

        bool MeldSeatVerwijderd()
        {
            // An empty message means there is nothing to report, and the method returns false.
            // Otherwise SeatVerwijderdGemeld is called before the list is reloaded without a
            // selection.
            if (Wachtwoordportaal.SeatVerwijderdMelding().Length == 0) return false;
            Wachtwoordportaal.SeatVerwijderdGemeld();
            HerlaadProfielen(null);
            WerkVwoLinkBij();
            MessageBox.Show(
                Tekst("SR_PORTAAL_SEAT_WEG", "Uw gebruiker is van de licentie verwijderd. De adressen en wachtwoorden van het portaal en de organisatiesleutel zijn van deze pc gewist. Neem contact op met de licentiehouder als dat niet de bedoeling was."),
                Tekst("TITSENDREADY", "Evriza SendReady"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Returning true lets callers such as VernieuwUitPortaal skip their own message.
            return true;
        }

        // het eigen organisatiewachtwoord voor deze licentie: maken/tonen

        void MaakOrgLink(Panel kaart, int pad, int binnen, int y)
        {
            lnkOrg = new LinkLabel();
            lnkOrg.SetBounds(S(pad), S(y), S(binnen), S(20));
            lnkOrg.Text = Tekst("SR_PORTAAL_ORG_LINK", "Organisatiewachtwoord...");
            lnkOrg.LinkColor = KleurAccent;
            lnkOrg.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkOrg.TextAlign = ContentAlignment.MiddleCenter;
            lnkOrg.Click += (s, e) => OrgBeheer();
            kaart.Controls.Add(lnkOrg);
            WerkVwoLinkBij();
        }

        void OrgBeheer()
        {
            // If the agreement is already given, PortaalKlaarVoorGebruik is not called at all;
            // otherwise it must succeed before anything happens.
            if (!Wachtwoordportaal.VwoAkkoord() && !PortaalKlaarVoorGebruik()) return;
            if (Wachtwoordportaal.OrgAanwezig())
            {
                // Any answer other than Yes aborts. The extra paragraph about the reserve password
                // is added only when Adresreserve.Gekoppeld() is true.
                if (MessageBox.Show(
                    Tekst("SR_PORTAAL_ORG_OPNIEUW_VRAAG", "Een nieuw organisatiewachtwoord maken? Het huidige vervalt. Pc's die de sleutel al hebben, merken er niets van; nieuwe pc's gebruiken het nieuwe wachtwoord.") +
                    (Adresreserve.Gekoppeld() ? "\n\n" + Tekst("SR_RES_ORG_OPNIEUW_MEE", "Uw reservewachtwoord verandert mee: de reservekopie op deze pc krijgt meteen het nieuwe wachtwoord.") : ""),
                    Tekst("TITSENDREADY", "Evriza SendReady"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                string wacht, fout;
                // On failure fout is shown and nothing changes. On success wacht holds the new
                // password, which is shown once in OrgTonenForm.
                if (!Wachtwoordportaal.OrgOpnieuwVerzegelen(out wacht, out fout))
                {
                    MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
                    return;
                }
                // het nieuwe wachtwoord tonen
                using (OrgTonenForm dlg = new OrgTonenForm(wacht, false))
                    dlg.ShowDialog(this);
                // Runs after the password dialog closes and only shows its message when
                // OrgNieuwWacht is set.
                OrgNieuwWachtMelden();
            }
            else
                OrgZorg(false);
        }

        // het nieuwe wachtwoord is pas geldig na beheerdersakkoord; tot dan geldt het huidige wachtwoord
        internal void OrgNieuwWachtMelden()
        {
            // Shows nothing unless Wachtwoordportaal.OrgNieuwWacht is set; the method is internal
            // so other classes can call it after their own password change.
            if (!Wachtwoordportaal.OrgNieuwWacht) return;
            MessageBox.Show(
                Tekst("SR_PORTAAL_ORG_NIEUW_WACHT", "Bewaar het nieuwe organisatiewachtwoord, maar geef het nog niet door: de beheerder van de licentie keurt het eerst goed in het klantportaal. Tot dan geldt het huidige wachtwoord."),
                Tekst("TITSENDREADY", "Evriza SendReady"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // dode sleutel (kwijt + geen pc): eerst bevestigen, daarna pas de
        // aanvraag naar de server
        internal bool OrgNoodreset()
        {
            // Returns true only when the request was sent. Declining or a failed request returns
            // false, and gem is inserted into the success text.
            string gem, fout;
            if (MessageBox.Show(
                Tekst("SR_PORTAAL_ORG_RESET_VRAAG", "Alleen als het organisatiewachtwoord kwijt is EN geen enkele pc de sleutel nog heeft.\n\nEvriza krijgt een aanvraag en neemt contact op met de licentiehouder. Na de reset zijn de sleutel en alle wachtwoorden van ontvangers weg; elke ontvanger kiest opnieuw, en alleen u maakt op deze pc de nieuwe sleutel.\n\nDe aanvraag nu sturen?"),
                Tekst("TITSENDREADY", "Evriza SendReady"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            if (!Wachtwoordportaal.OrgResetAanvragen(out gem, out fout))
            {
                MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            MessageBox.Show(string.Format(Tekst("SR_PORTAAL_ORG_RESET_GESTUURD", "De aanvraag is gestuurd; de licentiehouder ({0}) kreeg een kennisgeving. Evriza neemt contact op. Na de reset maakt u hier het nieuwe organisatiewachtwoord."), gem),
                Tekst("TITSENDREADY", "Evriza SendReady"));
            return true;
        }

        void OrgMailrondeAanbieden()
        {
            // The offer is made only when OrgResetOntvangers is positive.
            int n = Wachtwoordportaal.OrgResetOntvangers;
            if (n <= 0) return;
            string eigen = ((FB.ds.usernamlong ?? "").Trim());
            if (MessageBox.Show(string.Format(
                Tekst("SR_PORTAAL_ORG_RONDE_VRAAG", "Na de noodreset wachten {0} klant(en) op een nieuw wachtwoord. Evriza kan ze nu in een keer mailen uit uw naam, elk met een eigen link om te kiezen.\n\nDie mails nu sturen?"),
                n),
                Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            int gem; string fout;
            // On success gem is the number of recipients actually mailed, and it is shown
            // non-modally.
            if (!Wachtwoordportaal.OrgMailronde(out gem, out fout))
                MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
            else
                ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_ORG_RONDE_KLAAR", "{0} klant(en) gemaild; zij kiezen zelf een nieuw wachtwoord."), gem));
        }

        // --- portaal-start -----------------------------------------------------------

        // achtergrond: niet in het eerste beeld wachten

        void PortaalStartAchtergrond()
        {
            // Every step is wrapped in a try block, so startup errors are logged and never reach
            // the caller.
            try
            {
                // The state is logged before any check, so the log also covers starts that stop
                // early.
                Wachtwoordportaal.Log("start SendReady: beschikbaar=" + Wachtwoordportaal.Beschikbaar()
                    + ", vwo=" + Wachtwoordportaal.VwoAkkoord() + ", org hier=" + Wachtwoordportaal.OrgAanwezig()
                    + ", adressen in lijst=" + emaillst.Items.Count
                    + "; " + Wachtwoordportaal.RechtenTekst());
                if (!Wachtwoordportaal.Beschikbaar()) return;
                if (!Wachtwoordportaal.VwoAkkoord())
                {
                    // eerste start zonder akkoord: eenmalig het akkoord vragen.
                    // De vragen staan in VwoTekst; zonder die tekst is er niets te vragen.
                    if (!vwoBijStartGevraagd && Wachtwoordportaal.VwoTekst().Length > 0)
                    {
                        vwoBijStartGevraagd = true;
                        try { BeginInvoke(new Action(() => VragenLijsten.OverigAkkoord(this))); } catch (Exception) { }
                    }
                    // Without the agreement no background work starts; the portal stays idle until
                    // a later start.
                    return;
                }
                // OpPortaalGereed runs off the UI thread so the first screen does not wait.
                // IsBackground keeps this thread from holding the process open on exit.
                new Thread(() =>
                {
                    string stand, melding;
                    int aantal = Wachtwoordportaal.OpPortaalGereed(out stand, out melding);
                    try
                    {
                        // The result is marshalled to the UI thread. If BeginInvoke throws, for
                        // example after the form is gone, the result is dropped silently.
                        BeginInvoke(new Action(() => PortaalStartKlaar(stand, melding, aantal)));
                    }
                    catch (Exception) { }
                }) { IsBackground = true, Name = "portaal-start" }.Start();
            }
            catch (Exception ex) { Wachtwoordportaal.Log("start op de achtergrond: " + ex.Message); }
        }

        // klaar: verse lijst, eventuele wissing melden, organisatie-uitleg

        void PortaalStartKlaar(string stand, string m, int n)
        {
            try
            {
                // The list is reloaded, keeping the current selection, only when the start
                // reported a positive count; with zero it is left as is.
                if (n > 0)
                {
                    string adres = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : null;
                    HerlaadProfielen(adres);
                }
                MeldSeatVerwijderd();
                // The organisation explanation runs only when the background call returned a
                // stand.
                if (stand != null)
                    OrgZorgMet(stand, m, true);
                WerkVwoLinkBij();
                VkNaPoort();
                OntvangerSnelVolgen();
            }
            catch (Exception ex) { Wachtwoordportaal.Log("start klaar: " + ex.Message); }
        }


        // --- acties ------------------------------------------------------------------

        // de uitnodiging gaat via het portaal uit uw naam

        bool PortaalUitnodigen(string adres) { return PortaalUitnodigen(adres, false); }

        bool PortaalUitnodigen(string adres, bool opnieuw)
        {
            string gem, fout;
            int stand;
            // On failure fout is shown and false is returned. On success the outcome is read from
            // the static LaatsteStand, not from the stand out value.
            if (!Wachtwoordportaal.Uitnodigen(adres, opnieuw, out gem, out stand, out fout))
            {
                MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
                return false;
            }
            // OntvangerSnelVolgen runs on every successful invitation, before the outcome message.
            OntvangerSnelVolgen();
            switch (Wachtwoordportaal.LaatsteStand)
            {
                case "uitgesteld":
                    ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_UITG_UITGESTELD",
                        "{0}: de uitnodiging gaat zodra het portaal weer bereikbaar is."), adres));
                    // Only the deferred case refreshes the count, since the invitation is still
                    // pending.
                    WerkTellingBij();
                    break;
                case "wacht":
                    // portaal geeft de openstaande uitnodiging terug: er gaat geen tweede mail uit
                    ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_UITG_COLLEGA_MSG", "{0} is al uitgenodigd door {1}; die uitnodiging loopt nog. Geen tweede mail gestuurd."), adres, Wachtwoordportaal.LaatsteDoor));
                    break;
                case "klaar":
                    // er was al een wachtwoord op de licentie: overgenomen
                    ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_KLAAR",
                        "{0} had al een wachtwoord op uw licentie; overgenomen."), adres));
                    break;
                // Any other stand counts as sent. LaatsteGemaild decides between a modal warning
                // and a non-modal confirmation, and true is returned in both cases.
                default:
                    if (!Wachtwoordportaal.LaatsteGemaild)
                        MessageBox.Show(string.Format(Tekst("SR_PORTAAL_UITG_NIETGEMAILD",
                            "De uitnodiging aan {0} kon niet worden gemaild. Probeer het straks opnieuw via de link bij het adres."), adres),
                            Tekst("TITSENDREADY", "Evriza SendReady"));
                    else
                        ChangeSavedTonen(string.Format(Tekst("SR_PORTAAL_UITG_GEMAILD",
                            "Evriza heeft {0} de uitnodiging gemaild, uit uw naam."), adres));
                    break;
            }
            return true;
        }


        // --- wachtwoordlijst ---------------------------------------------------------

        void HerlaadProfielen(string adres)
        {
            // editmode is turned off before Profiles is reloaded and emaillst refilled. The
            // address is reselected only when it is non-empty and Findmystring finds it.
            // WerkSchermBij always runs last.
            editmode = false;
            email_adresses_load(Profiles);
            vul_emaillst_from_profiles();
            int i = string.IsNullOrEmpty(adres) ? -1 : Findmystring(emaillst, adres);
            if (i >= 0)
            {
                emaillst.SelectedIndex = i;
                Get_all_data_of(adres);
            }
            WerkSchermBij();
        }


        // --- aansprekend bericht (geen venster) --------------------------------------

        void ChangeSavedTonen(string tekst)
        {
            // The message is passed to ChangeSaved.Meld instead of opening a window.
            ChangeSaved.Meld(tekst);
        }


        // --- reservekopie: regel in het wachtwoordpaneel -----------------------------

        void MaakReserveRegel()
        {
            vkLnkReserve = new LinkLabel();
            vkLnkReserve.AutoSize = true;
            // een & in een linklabel is anders een sneltoets-aanduiding
            vkLnkReserve.UseMnemonic = false;
            vkLnkReserve.LinkColor = KleurAccent;
            vkLnkReserve.ActiveLinkColor = KleurAccent;
            vkLnkReserve.LinkBehavior = LinkBehavior.HoverUnderline;
            vkLnkReserve.Margin = new Padding(0, S(12), 0, S(4));
            // The label's text and colour are filled in by WerkReserveRegelBij.
            vkLnkReserve.LinkClicked += (s, e) => ReservekopieTonen();
        }

        void WerkReserveRegelBij()
        {
            // Does nothing until MaakReserveRegel has created the label.
            if (vkLnkReserve == null) return;
            string slot = Tekst("SR_RES_VK_LINK", "Reservekopie...");
            string links;
            bool oranje = false;
            // The explanation is chosen in this order: an outdated link, then the last error, then
            // the last backup date or "none yet". Those apply only when a reserve copy is set up;
            // otherwise a warning appears when the profiles hold fixed passwords, and with neither
            // the explanation is empty.
            if (Adresreserve.Ingericht())
            {
                string fout = Adresreserve.LaatsteFout();
                if (Adresreserve.KoppelingVerouderd())
                { links = Tekst("SR_RES_VEROUDERD", "Het organisatiewachtwoord is gewijzigd. Uw reservekopie gebruikt nog het oude wachtwoord: wie dat kent, kan hem openen."); oranje = true; }
                else if (fout.Length > 0)
                { links = string.Format(Tekst("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), fout); oranje = true; }
                else
                {
                    DateTime? laatst = Adresreserve.Laatst();
                    links = laatst.HasValue
                    ? string.Format(Tekst("SR_RES_STAND_KORT", "Reservekopie bijgewerkt op {0}."),
                        laatst.Value.ToLocalTime().ToString("g", Wachtwoordportaal.SchermCultuur()))
                    : Tekst("SR_RES_NOG_NIET", "Nog geen reservekopie gemaakt.");
                }
            }
            else if (Adresreserve.HeeftVasteWachtwoorden(Profiles.Items.Cast<object>().Select(o => o.ToString())))
            {
                links = Tekst("SR_RES_VK_WAARSCHUWING", "Uw vaste wachtwoorden staan alleen op deze pc. Een nieuwe of kapotte pc betekent: elke ontvanger opnieuw om zijn wachtwoord vragen.");
                oranje = true;
            }
            else
                links = "";
            vkLnkReserve.Text = links.Length > 0 ? links + "  " + slot : slot;
            // alleen het label-woord is klikbaar, niet de uitleg ervoor
            vkLnkReserve.LinkArea = new LinkArea(vkLnkReserve.Text.Length - slot.Length, slot.Length);
            vkLnkReserve.ForeColor = oranje ? KleurOranje : KleurZacht;
        }

        void ReservekopieTonen()
        {
            // The selection is captured before the dialog, so a restore can reload the list and
            // select the same address again.
            string adres = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : null;
            using (ReservekopieForm frm = new ReservekopieForm())
            {
                frm.ShowDialog(this);
                // The reload runs only when the dialog restored data. The message appears only
                // when it is non-empty, and explorer mode always rebuilds afterwards.
                if (frm.Teruggezet) HerlaadProfielen(adres);
                if (frm.Melding.Length > 0) ChangeSavedTonen(frm.Melding);
            }
            if (verkenner) VkHerbouw();
        }


        // --- handtekeningset per label -----------------------------------------------

        void MaakHandtekeningKeuze(Panel kaart, int pad, int binnen, int y)
        {
            // The three controls are stacked at y, y + 20 and y + 50, in unscaled units.
            lblHsetKop = new Label();
            lblHsetKop.SetBounds(S(pad), S(y), S(binnen), S(18));
            lblHsetKop.Text = Tekst("SR_HSET_KOP", "Handtekeningset (optioneel)");
            lblHsetKop.ForeColor = KleurTekst;
            lblHsetKop.AutoSize = false;
            lblHsetKop.AutoEllipsis = true;
            kaart.Controls.Add(lblHsetKop);

            cbHset = new ComboBox();
            cbHset.DropDownStyle = ComboBoxStyle.DropDownList;
            cbHset.SetBounds(S(pad), S(y + 20), S(binnen), S(26));
            cbHset.Font = Font;
            new ToolTip().SetToolTip(cbHset, Tekst("SR_HSET_TIP2", "Komt als vierde deel in het label en wint van de keuze in de werkbalk of het lint. De set bepaalt welke vaste plekken, tekenregels en tags meedoen; all-signatures-enabled heeft alles aan."));
            // While uiBezig is set, selection changes do not update the signing state or the
            // screen.
            cbHset.SelectedIndexChanged += (s, e) => { if (!uiBezig) { WerkTekenStandBij(); WerkSchermBij(); } };
            kaart.Controls.Add(cbHset);

            lnkTekenStand = new LinkLabel();
            lnkTekenStand.SetBounds(S(pad), S(y + 50), S(binnen), S(18));
            // This link uses a fixed 8.5-point Segoe UI font instead of the form's font.
            lnkTekenStand.Font = new System.Drawing.Font("Segoe UI", 8.5f);
            lnkTekenStand.LinkColor = KleurAccent;
            lnkTekenStand.ActiveLinkColor = KleurAccent;
            lnkTekenStand.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkTekenStand.AutoSize = false;
            lnkTekenStand.AutoEllipsis = true;
            // After starting the helper program the set list is refilled, with null passed in
            // place of a preselection.
            lnkTekenStand.Click += (s, e) => { StartHulpProgramma("BeldeTix.exe", ""); VulHandtekeningsets(null); };
            kaart.Controls.Add(lnkTekenStand);

            // btnSignSets may not exist; it gets the same refill handler only when it does.
            if (btnSignSets != null) btnSignSets.Click += (s, e) => VulHandtekeningsets(null);

            // The first fill passes the stored LastHandtekeningset value from the Profiler
            // section, defaulting to an empty string.
            VulHandtekeningsets(FB.linivar("Profiler", "LastHandtekeningset", ""));
        }
    }
}
