/*
 * Builds a read-only summary of the current user's portal situation: account, licence,
 * organisation connection, admin roles, departments, visible address books, retrieval time and
 * versions. Every value is read once in the constructor from Wachtwoordportaal and
 * EvrizaCloudLicense and placed as a label row in a two-column table, so the window does not
 * update while it is open. Below the table sits a button bar with the close button and a link to
 * the customer portal. The window height is computed from the finished layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    internal class IkForm : Form
    {
        public IkForm()
        {
            Text = Tekst("SR_IK_KOP", "Mijn gegevens in het portaal");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 100);
            Padding = new Padding(16, 12, 16, 12);

            var tabel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2
            };
            // The first column widens to its widest header, and the second takes the remaining
            // width.
            tabel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tabel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Appends one row: the header in column 0 and the value in column 1, both at the
            // current RowCount, which is then incremented so rows appear in call order. An empty
            // header gives a note row in which only the value column shows text.
            Action<string, string> rij = (kop, waarde) =>
            {
                var kopLabel = new Label
                {
                    Text = kop,
                    AutoSize = true,
                    ForeColor = Color.DimGray,
                    Margin = new Padding(0, 4, 14, 4)
                };
                // Values wrap at 380 pixels. Values joined with "\n" below show one entry per
                // line.
                var waardeLabel = new Label
                {
                    Text = waarde,
                    AutoSize = true,
                    MaximumSize = new Size(380, 0),
                    Margin = new Padding(0, 4, 0, 4)
                };
                tabel.Controls.Add(kopLabel, 0, tabel.RowCount);
                tabel.Controls.Add(waardeLabel, 1, tabel.RowCount);
                tabel.RowCount++;
            };

            string ja = Tekst("SR_IK_JA", "ja");
            string nee = Tekst("SR_IK_NEE", "nee");

            // The display name is added in parentheses only when it is non-empty and differs from
            // the user name; otherwise only the user name is shown.
            string naam = Wachtwoordportaal.MijnNaam();
            rij(Tekst("SR_IK_GEBRUIKER", "Gebruikersnaam"),
                Wachtwoordportaal.Gebruikersnaam() +
                (naam.Length > 0 && naam != Wachtwoordportaal.Gebruikersnaam() ? "  (" + naam + ")" : ""));

            string bedrijf = EvrizaCloudLicense.Bedrijf();
            rij(Tekst("SR_IK_LICENTIE", "Licentie"),
                EvrizaCloudLicense.HuidigeSleutel() + (bedrijf.Length > 0 ? "  (" + bedrijf + ")" : ""));

            // The company name used in the organisation sentences. It falls back to a generic
            // phrase when the licence has none.
            string hetBedrijf = bedrijf.Length > 0 ? bedrijf : Tekst("SR_ORG_UW_ORG", "uw organisatie");
            // The two pending states, password needed and awaiting approval, are checked first.
            // Only in any other state does OrgAanwezig decide between connected and no password
            // yet.
            switch (Wachtwoordportaal.Stand())
            {
                case Wachtwoordportaal.PcStand.Nodig:
                    rij(Tekst("SR_IK_ORG", "Organisatie"), string.Format(Tekst("SR_IK_ORG_NODIG", "{0}: nog niet aangesloten, het organisatiewachtwoord is nodig"), hetBedrijf));
                    break;
                case Wachtwoordportaal.PcStand.Wachtend:
                    rij(Tekst("SR_IK_ORG", "Organisatie"), string.Format(Tekst("SR_IK_ORG_WACHT", "{0}: deze pc wacht op goedkeuring van de beheerder"), hetBedrijf));
                    break;
                default:
                    rij(Tekst("SR_IK_ORG", "Organisatie"), Wachtwoordportaal.OrgAanwezig()
                        ? string.Format(Tekst("SR_IK_ORG_HIER", "{0}: aangesloten (deze pc heeft de organisatiesleutel)"), hetBedrijf)
                        : string.Format(Tekst("SR_IK_ORG_GEEN", "{0}: nog geen organisatiewachtwoord ingesteld"), hetBedrijf));
                    break;
            }

            // The localised yes and no words prepared above are used for this single boolean.
            rij(Tekst("SR_IK_ORGBEH", "Organisatiebeheerder"), Wachtwoordportaal.MijnOrgBeheerder() ? ja : nee);
            var org = Wachtwoordportaal.OrgBeheerders();
            rij(Tekst("SR_IK_ORGBEHEERDERS", "Organisatiebeheerders"), org.Count > 0 ? string.Join("\n", org) : Tekst("SR_IK_GEEN_AFD", "geen"));

            var afd = Wachtwoordportaal.MijnAfdelingen();
            var delen = new List<string>();
            var namen = new List<string>();
            // One pass builds both the role text per department and the bare names that are reused
            // for the visible-address row.
            foreach (var a in afd)
            {
                delen.Add(a.Naam + ": " + (a.Beheer ? Tekst("SR_IK_BEHEERDER", "beheerder") : Tekst("SR_IK_LID", "lid")));
                namen.Add(a.Naam);
            }
            rij(Tekst("SR_IK_AFDELINGEN", "Afdelingen"), delen.Count > 0 ? string.Join("\n", delen) : Tekst("SR_IK_GEEN_AFD", "geen"));

            // The address books are listed in a fixed order: the whole organisation first, then
            // the user's departments, then personal addresses, separated by commas.
            var ziet = new List<string> { Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie") };
            ziet.AddRange(namen);
            ziet.Add(Tekst("SR_IK_EIGEN", "uw persoonlijke adressen"));
            rij(Tekst("SR_IK_ZIET", "Adressen die u ziet"), string.Join(", ", ziet));

            if (Wachtwoordportaal.Iedereen())
                rij("", Tekst("SR_AB_GEEN_BEHEERDERS", "Geen beheerders aangewezen: iedereen op de licentie mag alles."));

            // An empty retrieval time is shown as "-".
            string opgehaald = Wachtwoordportaal.OpgehaaldOp();
            rij(Tekst("SR_IK_RONDE", "Opgehaald"), opgehaald.Length > 0 ? opgehaald : "-");
            // Shows "?" when the plugin version is empty. The extra notice row below appears only
            // when PluginVersieMelding returns text.
            rij(Tekst("SR_IK_VERSIES", "Versies"), Wachtwoordportaal.ClientVersie() + "  ·  plugin " +
                (Wachtwoordportaal.PluginVersie().Length > 0 ? Wachtwoordportaal.PluginVersie() : "?"));
            if (Wachtwoordportaal.PluginVersieMelding().Length > 0)
                rij("", Wachtwoordportaal.PluginVersieMelding());

            Controls.Add(tabel);

            var knoppen = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            var sluit = new Button
            {
                Text = Tekst("SR_PORTAAL_VWO_SLUITEN", "Sluiten"),
                AutoSize = true,
                MinimumSize = new Size(96, 30)
            };
            sluit.Click += (s, e) => Close();
            knoppen.Controls.Add(sluit);
            CancelButton = sluit;
            AcceptButton = sluit;

            var uitleg = new LinkLabel
            {
                Text = Tekst("SR_AB_KLANTPORTAAL", "De licentiehouder stelt afdelingen, leden en beheerders in in het klantportaal."),
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Margin = new Padding(0, 7, 12, 0),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            // The URL is read once. When it is empty, the link areas are removed so the text shows
            // as a plain label and a click does nothing.
            var url = Wachtwoordportaal.KlantportaalUrl();
            uitleg.LinkClicked += (s, e) =>
            {
                // Opens the URL through the shell. A failure to start is ignored, so the dialog
                // stays open without an error.
                try { if (url.Length > 0) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception) { }
            };
            if (url.Length == 0) uitleg.Links.Clear();
            knoppen.Controls.Add(uitleg);

            Controls.Add(knoppen);

            // Moves the table to the front of the z-order, which sets the order in which the two
            // docked panels are laid out.
            tabel.BringToFront();
            // Fits the height to the content: the table's preferred height plus the button bar
            // plus 24 for the 12-pixel top and bottom padding, e.g. 300 + 40 + 24 = 364. The width
            // stays 560, and this replaces the initial height of 100.
            ClientSize = new Size(560, tabel.PreferredSize.Height + knoppen.PreferredSize.Height + 24);
        }

        private static string Tekst(string sleutel, string terugval)
        {
            return VwoForm.TekstVoor(sleutel, terugval);
        }
    }
}
