/*
 * Shows one of two dialogs for the encrypted backup of the addresses, chosen in the constructor by
 * whether Adresreserve reports the backup as set up. The setup screen makes a new backup password
 * and asks for proof that it was kept: a ticked box plus a typed check, or, when the licence
 * offers one, the organisation password. It then asks for a folder and switches the backup on
 * through Adresreserve.Aanzetten. The status screen shows the last run and lets the user rewrite,
 * move, show, print, switch off or restore the backup. Actions that succeed set Melding, and a
 * restore also sets Teruggezet, before closing the form, so the caller reads both properties after
 * the dialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>De reservekopie van de adressen. Eens inrichten (reservewachtwoord bewaren en een map kiezen); daarna
    /// toont het venster de stand en kan de kopie worden bijgewerkt, verplaatst, uitgezet of teruggezet. Met een
    /// organisatiewachtwoord kan de reservekopie daaraan gekoppeld worden.</summary>
    internal class ReservekopieForm : Form
    {
        /// <summary>
        /// Warning colour for the failed-backup line, the outdated-link notice and the note that a
        /// folder is local.
        /// </summary>
        private static readonly Color ORANJE = Color.FromArgb(176, 96, 0);
        /// <summary>
        /// Maximum width in pixels for wrapping labels and rows; paired with height 0 in
        /// MaximumSize, text wraps downward instead of widening the dialog.
        /// </summary>
        private const int BREED = 540;
        /// <summary>
        /// Vertical panel that Tekstregel, Rij and the builders add to, so the order of calls is
        /// the order on screen from top to bottom.
        /// </summary>
        private readonly FlowLayoutPanel vlak;
        /// <summary>
        /// Set to true only after Terugzetten has restored a file; it stays false when the user
        /// cancels or closes.
        /// </summary>
        public bool Teruggezet { get; private set; }
        public string Melding { get; private set; }

        public ReservekopieForm()
        {
            // Starts empty so the caller can check its length when the dialog closes without a
            // finished action, such as through Sluiten or Annuleren.
            Melding = "";
            Text = T("SR_RES_TITEL", "Reservekopie van uw adressen");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            // With AutoSize and GrowAndShrink the form follows the size of vlak, so hiding
            // controls in the setup screen shrinks the window.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;

            vlak = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(16, 12, 16, 12)
            };
            Controls.Add(vlak);

            // Only one builder runs; each fills vlak and sets its own CancelButton.
            if (Adresreserve.Ingericht()) BouwStand(); else BouwInrichten();
        }

        /// <summary>
        /// Every visible text goes through here: the lookup key plus the built-in text are handed
        /// to VwoForm.TekstVoor.
        /// </summary>
        private static string T(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }

        private Label Tekstregel(string tekst, Color? kleur = null, bool vet = false)
        {
            // UseMnemonic is false so an ampersand in a translated text shows as-is instead of
            // becoming an access-key underline.
            Label l = new Label { AutoSize = true, MaximumSize = new Size(BREED, 0), Text = tekst, UseMnemonic = false,
                ForeColor = kleur ?? Color.Black, Margin = new Padding(0, 0, 0, 10) };
            // Heading style, used for the title line at the top of both screens.
            if (vet) l.Font = new Font("Segoe UI Semibold", 11f);
            // The label is placed at once and also returned, so callers can still change its
            // margin or colour afterwards.
            vlak.Controls.Add(l);
            return l;
        }

        private FlowLayoutPanel Rij(params Control[] delen)
        {
            // Horizontal row that wraps at BREED, so a long set of buttons moves to a next line
            // rather than stretching the form.
            FlowLayoutPanel r = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(BREED, 0),
                Margin = new Padding(0, 0, 0, 10) };
            foreach (Control c in delen) r.Controls.Add(c);
            vlak.Controls.Add(r);
            return r;
        }

        private static Button Knop(string tekst, EventHandler klik)
        {
            // MinimumSize keeps short captions at a common button size; the button is not placed
            // anywhere here, so callers put it inside a Rij.
            Button b = new Button { Text = tekst, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(96, 30), Padding = new Padding(8, 0, 8, 0), Margin = new Padding(0, 0, 8, 0),
                UseMnemonic = false };
            // A null handler is allowed so callers can attach a handler later that changes the
            // button itself, as KaartKnop and the copy button do.
            if (klik != null) b.Click += klik;
            return b;
        }

        /// <summary>Knop die de noodkaart met het wachtwoord als pdf opslaat; gekoppeld aan het
        /// organisatiewachtwoord wordt het de samenkaart.</summary>
        private Button KaartKnop(Func<string> wachtwoord, Func<bool> samen)
        {
            // The click handler is added separately because it needs the kaart variable to change
            // the caption.
            Button kaart = Knop(T("SR_RES_KAART_KNOP", "Kaart opslaan (pdf)..."), null);
            // Both functions are evaluated at click time, so the card uses the text typed or the
            // link state at that moment, not the state when the button was built.
            kaart.Click += (s, e) =>
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "PDF (*.pdf)|*.pdf";
                    sfd.FileName = T("SR_RES_KAART_BESTAND", "Reservewachtwoord SendReady") + ".pdf";
                    // Personal is the user's Documents folder.
                    sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // Cancelling the save dialog writes nothing and leaves the caption unchanged.
                    if (sfd.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // A true samen writes the combined card for the organisation password;
                        // otherwise the card for the backup password alone is written.
                        if (samen()) Wachtwoordportaal.SamenkaartPdf(wachtwoord(), sfd.FileName);
                        else Wachtwoordportaal.ReservekaartPdf(wachtwoord(), sfd.FileName);
                        // The changed caption is the only success signal; on an exception its
                        // message is shown and the caption stays as it was.
                        kaart.Text = T("SR_NOODKAART_OPGESLAGEN", "Noodkaart opgeslagen");
                    }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message); }
                }
            };
            return kaart;
        }

        // --- nog niet ingericht: inrichten ------------------------------------------

        /// <summary>Het scherm als er nog geen reservekopie is: het wachtwoord bewaren en een map kiezen.</summary>
        private void BouwInrichten()
        {
            // Een nieuw reservewachtwoord, getoond om te bewaren.
            string ww = Organisatiewachtwoord.Maak(Wachtwoordportaal.Taal());

            // The title is repeated as a bold heading inside the body.
            Tekstregel(T("SR_RES_TITEL", "Reservekopie van uw adressen"), null, true);
            Tekstregel(T("SR_RES_UITLEG", "SendReady bewaart uw adressen met hun vaste wachtwoorden versleuteld in een map die u kiest, bijvoorbeeld OneDrive, en werkt de kopie na elke wijziging bij. Op een nieuwe pc zet u hem terug met het reservewachtwoord hieronder. Evriza kent dat wachtwoord niet en kan het niet terughalen: bewaar het goed. Adressen in het wachtwoordportaal bewaart het portaal zelf."));

            // Gekoppeld of niet: de keus bepaalt welke delen hieronder zichtbaar zijn.
            CheckBox orgKeus = null;
            // eigen holds the controls for the generated password and org those for the
            // organisation password; bijwerken shows one list and hides the other.
            List<Control> eigen = new List<Control>();
            List<Control> org = new List<Control>();
            // Stays null when there is no organisation option; every use is guarded by metOrg or
            // by orgKeus not being null.
            TextBox orgVak = null;
            // The linking option appears only when the portal reports an organisation and
            // OrgKastje returns a non-empty value.
            if (Wachtwoordportaal.OrgAanwezig() && Wachtwoordportaal.OrgKastje().Length > 0)
            {
                orgKeus = new CheckBox { AutoSize = true, Text = T("SR_RES_ORG_GEBRUIKEN", "Het organisatiewachtwoord van uw licentie gebruiken"),
                    Margin = new Padding(0, 0, 0, 4) };
                vlak.Controls.Add(orgKeus);
                Label toel = Tekstregel(T("SR_RES_ORG_GEBRUIKEN_UITLEG", "Dan bewaart het kantoor één wachtwoord. Collega's kennen het ook; bewaar de reservekopie daarom in uw eigen map, niet in een gedeelde."),
                    Color.DimGray);
                // The left indent of 18 puts the explanation under the checkbox caption rather
                // than under the box.
                toel.Margin = new Padding(18, 0, 0, 12);
            }

            // Het wachtwoord met een knop om het te kopiëren.
            Label wwKop = Tekstregel(T("SR_RES_WW_KOP", "Reservewachtwoord"), Color.DimGray);
            wwKop.Margin = new Padding(0, 4, 0, 4);
            // Read-only, so the generated password can be selected and copied but not edited; the
            // check and the setup both compare against ww.
            TextBox vak = new TextBox { ReadOnly = true, Font = new Font("Consolas", 13f), Width = 400, Text = ww,
                TextAlign = HorizontalAlignment.Center, Margin = new Padding(0, 0, 8, 0) };
            Button kopieer = Knop(T("SR_PORTAAL_ORG_KOPIEER", "Kopiëren"), null);
            kopieer.Click += (s, e) =>
            {
                // Clipboard errors are swallowed; the caption then stays "Kopiëren", which is the
                // only hint that copying failed.
                try { Clipboard.SetText(ww); kopieer.Text = T("SR_PORTAAL_ORG_GEKOPIEERD", "Gekopieerd"); }
                catch (Exception) { }
            };
            FlowLayoutPanel wwRij = Rij(vak, kopieer);
            // The card for the generated password; samen is fixed to false.
            FlowLayoutPanel kaartRij = Rij(KaartKnop(() => ww, () => false));

            // Ter controle de laatste tekens van het wachtwoord laten typen.
            Label cLabel = new Label { AutoSize = true, Text = T("SR_NOODKAART_CONTROLE", "Typ ter controle de laatste 4 tekens van het wachtwoord:"),
                Margin = new Padding(0, 6, 8, 0) };
            // The typed text is judged by Wachtwoordportaal.NoodkaartControle in bijwerken, not by
            // this box.
            TextBox controle = new TextBox { MaxLength = 12, Font = new Font("Consolas", 12f), Width = 110 };
            FlowLayoutPanel cRij = Rij(cLabel, controle);

            CheckBox vink = new CheckBox { AutoSize = true, Text = T("SR_PORTAAL_ORG_BEWAARD", "Ik heb dit wachtwoord veilig bewaard"),
                Margin = new Padding(0, 0, 0, 12) };
            vlak.Controls.Add(vink);

            // These five controls make up the own-password mode and are hidden while the
            // organisation option is ticked.
            eigen.AddRange(new Control[] { wwKop, wwRij, kaartRij, cRij, vink });

            // Gekoppeld: één wachtwoord invullen om mee te bevestigen.
            if (orgKeus != null)
            {
                Label orgKop = Tekstregel(T("SR_RES_ORG_INVOER", "Organisatiewachtwoord:"), Color.DimGray);
                orgKop.Margin = new Padding(0, 4, 0, 4);
                orgVak = new TextBox { Font = new Font("Consolas", 12f), Width = 400, Margin = new Padding(0, 0, 8, 0) };
                FlowLayoutPanel orgRij = Rij(orgVak);
                // The card lambda reads vakOrg.Text on each click, so it prints whatever has been
                // typed by then.
                TextBox vakOrg = orgVak;
                FlowLayoutPanel orgKaart = Rij(KaartKnop(() => vakOrg.Text, () => true));
                org.AddRange(new Control[] { orgKop, orgRij, orgKaart });
            }

            Label mapKop = Tekstregel(T("SR_RES_MAP_KOP", "Map voor de reservekopie"), Color.DimGray);
            mapKop.Margin = new Padding(0, 4, 0, 4);
            // Pre-filled with Adresreserve.VoorstelMap; because it is read-only, only KiesMap can
            // change it.
            TextBox map = new TextBox { ReadOnly = true, Width = 400, Text = Adresreserve.VoorstelMap(),
                Margin = new Padding(0, 0, 8, 0) };
            Button kies = Knop(T("SR_RES_MAP_KIES", "Kiezen..."), (s, e) =>
            {
                string r = KiesMap(map.Text);
                // KiesMap returns null on cancel, which keeps the current folder.
                if (r != null) map.Text = r;
            });
            Rij(map, kies);
            // Starts empty; bijwerken fills in the text and colour to match the chosen folder.
            Label mapUitleg = Tekstregel("", Color.DimGray);

            Button aan = Knop(T("SR_RES_AANZETTEN", "Aanzetten"), null);
            // Closes without setting Melding, so the caller sees an empty message.
            Button neemAan = Knop(T("SR_RES_ANNULEREN", "Annuleren"), (s, e) => Close());
            FlowLayoutPanel knoppen = Rij(aan, neemAan);
            knoppen.Margin = new Padding(0, 6, 0, 8);
            // Escape triggers the cancel button.
            CancelButton = neemAan;

            LinkLabel terug = new LinkLabel { AutoSize = true, Text = T("SR_RES_TERUG_LINK", "Terugzetten van een bestaande reservekopie..."),
                LinkBehavior = LinkBehavior.HoverUnderline };
            // Restoring is offered before setup as well, so a fresh installation can take over an
            // existing backup file.
            terug.LinkClicked += (s, e) => Terugzetten();
            vlak.Controls.Add(terug);

            // Zichtbaarheid, de knop Aanzetten en de uitleg bij de map volgen de invoer.
            Func<bool> metOrg = () => orgKeus != null && orgKeus.Checked;
            // Recomputes everything that depends on the input: which mode's controls are visible,
            // whether Aanzetten is enabled, and the folder note. It runs on every input event.
            Action bijwerken = () =>
            {
                foreach (Control c in eigen) c.Visible = !metOrg();
                foreach (Control c in org) c.Visible = metOrg();
                // In own mode both the tick and a passing check are required. In organisation mode
                // any non-blank text is enough here, because the real check waits until the click.
                bool bewaard = metOrg() ? orgVak.Text.Trim().Length > 0 : vink.Checked && Wachtwoordportaal.NoodkaartControle(ww, controle.Text);
                // For example, a ticked box with a correct check but an empty folder still leaves
                // Aanzetten disabled.
                aan.Enabled = bewaard && map.Text.Trim().Length > 0;
                // Local folders get the orange warning; for any other folder, and while the folder
                // is empty, the grey advice is shown.
                bool lokaal = map.Text.Length > 0 && OpDezePc(map.Text);
                mapUitleg.ForeColor = lokaal ? ORANJE : Color.DimGray;
                mapUitleg.Text = lokaal
                    ? T("SR_RES_MAP_LOKAAL", "Deze map staat op deze pc. Een kopie op dezelfde schijf helpt niet als de pc kapotgaat; kies liever OneDrive, een netwerkmap of een usb-stick.")
                    : T("SR_RES_MAP_UITLEG", "Kies een map buiten deze pc, bijvoorbeeld OneDrive of een netwerkmap.");
            };
            vink.CheckedChanged += (s, e) => bijwerken();
            controle.TextChanged += (s, e) => bijwerken();
            map.TextChanged += (s, e) => bijwerken();
            if (orgKeus != null)
            {
                orgKeus.CheckedChanged += (s, e) =>
                {
                    bijwerken();
                    // Switching to the organisation option moves focus to its input box.
                    if (orgKeus.Checked) orgVak.Select();
                };
                orgVak.TextChanged += (s, e) => bijwerken();
            }
            // Run once at build so the first screen already hides the organisation controls and
            // disables Aanzetten before any event fires.
            bijwerken();

            aan.Click += (s, e) =>
            {
                // The generated password is the default key; in organisation mode it is replaced
                // by the trimmed text typed by the user.
                string sleutel = ww;
                Cursor = Cursors.WaitCursor;
                try
                {
                    if (metOrg())
                    {
                        sleutel = orgVak.Text.Trim();
                        // A wrong organisation password leaves the form open with the input kept,
                        // so the user can correct it.
                        if (!Wachtwoordportaal.IsOrgWachtwoord(sleutel))
                        {
                            // The cursor is reset before each message box so the box does not show
                            // the wait cursor; the finally block resets it again on every path.
                            Cursor = Cursors.Default;
                            MessageBox.Show(this, T("SR_PORTAAL_ORG_FOUT", "Dat is niet het organisatiewachtwoord van deze licentie."),
                                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }
                    string fout;
                    // On failure the reason from fout is shown and the form stays open, with
                    // nothing recorded as linked.
                    if (!Adresreserve.Aanzetten(map.Text.Trim(), sleutel, out fout))
                    {
                        Cursor = Cursors.Default;
                        MessageBox.Show(this, string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), fout), Text);
                        return;
                    }
                    // Onthouden of de reservekopie aan het organisatiewachtwoord gekoppeld is.
                    Adresreserve.ZetGekoppeld(metOrg());
                }
                finally { Cursor = Cursors.Default; }
                // Built only after success, because each failure path returns before this point;
                // the text includes the file path from Adresreserve.Bestand.
                Melding = string.Format(T("SR_RES_AANGEZET", "De reservekopie staat aan: {0}"), Adresreserve.Bestand(map.Text.Trim()))
                    + (metOrg() ? " " + T("SR_RES_ORG_INFO", "Uw organisatiewachtwoord is ook het reservewachtwoord van uw adressen op deze pc.") : "");
                Close();
            };
            // On first display the whole password is selected, so Ctrl+C copies it straight away.
            Shown += (s, e) => { vak.Select(); vak.SelectAll(); };
        }

        // --- ingericht: stand en wijzigen -------------------------------------------

        private void BouwStand()
        {
            Tekstregel(T("SR_RES_TITEL", "Reservekopie van uw adressen"), null, true);

            // The state is read once while building; the screen does not refresh, and every
            // finishing action closes the form instead.
            string fout = Adresreserve.LaatsteFout();
            DateTime? laatst = Adresreserve.Laatst();
            bool verouderd = Adresreserve.KoppelingVerouderd();
            // An empty text means the last run went well; any other text is shown in orange above
            // the status.
            if (fout.Length > 0)
                Tekstregel(string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), fout), ORANJE);

            if (laatst != null)
                Tekstregel(string.Format(T("SR_RES_STAND", "Laatst bijgewerkt op {0}, met {1} adres(sen)."),
                    laatst.Value.ToLocalTime().ToString("g", Wachtwoordportaal.SchermCultuur()), Adresreserve.LaatsteAantal()));
            else
                Tekstregel(T("SR_RES_NOG_NIET", "Nog geen reservekopie gemaakt."));
            // The full path of the backup file in the current folder, shown in grey.
            Tekstregel(Adresreserve.Bestand(Adresreserve.Map()), Color.DimGray);

            // The outdated notice replaces the plain linked line, since the stored password is
            // then no longer the current organisation password.
            if (verouderd)
            {
                Tekstregel(T("SR_RES_VEROUDERD", "Het organisatiewachtwoord is gewijzigd. Uw reservekopie gebruikt nog het oude wachtwoord: wie dat kent, kan hem openen.")
                    + " " + T("SR_RES_VEROUDERD_HULP", "Vul het nieuwe organisatiewachtwoord in, of zet de reservekopie uit en weer aan voor een eigen wachtwoord."), ORANJE);
                Rij(Knop(T("SR_RES_VEROUDERD_KNOP", "Nieuw organisatiewachtwoord invullen..."),
                    (s, e) =>
                    {
                        // Alleen het echte organisatiewachtwoord van deze licentie wordt aanvaard; bij een typefout
                        // wordt opnieuw gevraagd.
                        while (true)
                        {
                            // Vraag returns null on cancel, which leaves the loop without any
                            // change.
                            string nw = Vraag(T("SR_RES_ORG_INVOER", "Organisatiewachtwoord:"), T("SR_RES_GEBRUIKEN", "Gebruiken"));
                            if (nw == null) return;
                            Cursor = Cursors.WaitCursor;
                            bool geldig = Wachtwoordportaal.IsOrgWachtwoord(nw);
                            string f = "";
                            // Short-circuit: Aanzetten runs only for a valid password, so a typo
                            // never rewrites the backup and f stays empty.
                            bool gelukt = geldig && Adresreserve.Aanzetten(Adresreserve.Map(), nw, out f);
                            Cursor = Cursors.Default;
                            if (!geldig)
                            {
                                MessageBox.Show(this, T("SR_PORTAAL_ORG_FOUT", "Dat is niet het organisatiewachtwoord van deze licentie."),
                                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                // An invalid password asks again.
                                continue;
                            }
                            if (!gelukt)
                            {
                                MessageBox.Show(this, string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), f), Text);
                                // A write failure ends the loop but keeps the form open.
                                return;
                            }
                            Melding = T("SR_RES_BIJGEWERKT", "Reservekopie bijgewerkt.");
                            Close();
                            return;
                        }
                    }));
            }
            else if (Adresreserve.Gekoppeld())
                Tekstregel(T("SR_RES_GEKOPPELD", "Het reservewachtwoord is ook het organisatiewachtwoord van uw licentie."), Color.DimGray);

            // Writes the backup immediately; it closes only on success.
            Button nu = Knop(T("SR_RES_NU", "Nu bijwerken"), (s, e) =>
            {
                Cursor = Cursors.WaitCursor;
                string f;
                bool gelukt = Adresreserve.NuSchrijven(out f);
                Cursor = Cursors.Default;
                if (!gelukt)
                    MessageBox.Show(this, string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), f), Text);
                else
                {
                    Melding = T("SR_RES_BIJGEWERKT", "Reservekopie bijgewerkt.");
                    Close();
                }
            });
            // Moving re-runs Aanzetten in the new folder with the current password, so the
            // password and link state carry over.
            Button map = Knop(T("SR_RES_MAP_WIJZIG", "Map wijzigen..."), (s, e) =>
            {
                string r = KiesMap(Adresreserve.Map());
                if (r == null) return;
                string f;
                if (!Adresreserve.Aanzetten(r, Adresreserve.Wachtwoord(), out f))
                    MessageBox.Show(this, string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), f), Text);
                else
                {
                    Melding = string.Format(T("SR_RES_AANGEZET", "De reservekopie staat aan: {0}"), Adresreserve.Bestand(r));
                    Close();
                }
            });
            // The linked note is added only when the link is not outdated, matching the KaartKnop
            // choice on the same row.
            Button ww = Knop(T("SR_RES_TONEN", "Wachtwoord tonen"),
                (s, e) => MessageBox.Show(this, T("SR_RES_WW_KOP", "Reservewachtwoord") + ":\n\n" + Adresreserve.Wachtwoord()
                    + (Adresreserve.Gekoppeld() && !verouderd ? "\n\n" + T("SR_RES_GEKOPPELD", "Het reservewachtwoord is ook het organisatiewachtwoord van uw licentie.") : ""), Text));
            // The card lambdas read the password and link state when clicked, not when the row is
            // built.
            Rij(nu, map, ww, KaartKnop(() => Adresreserve.Wachtwoord(), () => Adresreserve.Gekoppeld() && !verouderd));

            Button terug = Knop(T("SR_RES_TERUG", "Terugzetten..."), (s, e) => Terugzetten());
            Button uit = Knop(T("SR_RES_UIT", "Uitzetten"), (s, e) =>
            {
                string vraag = T("SR_RES_UIT_VRAAG", "De reservekopie uitzetten? Het bestand in de map blijft staan, maar wordt niet meer bijgewerkt.");
                if (Adresreserve.Gekoppeld()) vraag += "\n\n" + T("SR_RES_UIT_GEKOPPELD", "Het organisatiewachtwoord blijft gewoon gelden.");
                // Any answer other than Yes, including closing the box, cancels.
                if (MessageBox.Show(this, vraag, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Adresreserve.Uitzetten();
                Melding = T("SR_RES_UITGEZET", "De reservekopie staat uit.");
                Close();
            });
            Button sluit = Knop(T("SR_RES_SLUITEN", "Sluiten"), (s, e) => Close());
            // Rij returns its panel, so the margin is set on it directly.
            Rij(terug, uit, sluit).Margin = new Padding(0, 6, 0, 4);
            // Escape acts as Sluiten.
            CancelButton = sluit;
        }

        // --- kiezen en terugzetten --------------------------------------------------

        private string KiesMap(string begin)
        {
            // Returns the chosen path, or null when cancelled.
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = T("SR_RES_MAP_KOP", "Map voor de reservekopie");
                fbd.ShowNewFolderButton = true;
                string b = begin;
                while (!string.IsNullOrEmpty(b) && !Directory.Exists(b)) b = Path.GetDirectoryName(b);
                if (!string.IsNullOrEmpty(b)) fbd.SelectedPath = b;
                return fbd.ShowDialog(this) == DialogResult.OK ? fbd.SelectedPath : null;
            }
        }

        /// <summary>Of de map op de systeemschijf van deze pc staat. UNC-paden, OneDrive-mappen, verwisselbare en
        /// netwerkschijven tellen niet als lokaal.</summary>
        private static bool OpDezePc(string map)
        {
            try
            {
                // Resolves relative paths; invalid paths throw and end in the catch, which counts
                // them as not local.
                string vol = Path.GetFullPath(map);
                if (vol.StartsWith(@"\\")) return false;                           // UNC is nooit deze pc
                // A folder under any OneDrive folder named by these environment variables counts
                // as not local, compared case-insensitively.
                foreach (string naam in new[] { "OneDriveCommercial", "OneDrive", "OneDriveConsumer" })
                {
                    string v = Environment.GetEnvironmentVariable(naam);
                    if (!string.IsNullOrEmpty(v) && vol.StartsWith(v, StringComparison.OrdinalIgnoreCase)) return false;
                }
                DriveInfo d = new DriveInfo(Path.GetPathRoot(vol));
                // Removable and network drives count as not local.
                if (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network) return false;
                // Only the drive holding the system directory counts as local. For example, with
                // the system on C:\, C:\Backup returns true and D:\Backup returns false.
                return string.Equals(Path.GetPathRoot(vol), Path.GetPathRoot(Environment.SystemDirectory), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Asks for a backup file, tries this machine's own password first and then asks until a
        /// password works or the user cancels. After a success it offers to keep backing up in the
        /// same folder.
        /// </summary>
        private void Terugzetten()
        {
            string bestand;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // Only files with the .fabreserve extension are listed.
                ofd.Filter = T("SR_RES_FILTER", "Reservekopie SendReady") + " (*.fabreserve)|*.fabreserve";
                string map = Adresreserve.Map();
                // Falls back to the suggested folder, and sets the start folder only if the folder
                // exists.
                if (map.Length == 0) map = Adresreserve.VoorstelMap();
                if (map.Length > 0 && Directory.Exists(map)) ofd.InitialDirectory = map;
                // Cancelling returns with the form still open.
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                bestand = ofd.FileName;
            }
            Adresreserve.Uitkomst uitkomst = null;
            string ww = Adresreserve.Wachtwoord();           // het eigen reservewachtwoord van deze pc
            if (ww.Length > 0)
            {
                uitkomst = Adresreserve.Terugzetten(bestand, ww);
                // A failed attempt with the local password is dropped silently, so the user is
                // asked for the file's own password.
                if (!uitkomst.Gelukt) uitkomst = null;       // van een andere pc: wachtwoord vragen
            }
            // Each wrong password shows the restore's message and asks again; only a success or a
            // cancel leaves the loop.
            while (uitkomst == null)
            {
                ww = Vraag(T("SR_RES_WW_VRAAG", "Het reservewachtwoord van deze reservekopie:"),
                    T("SR_RES_TERUG", "Terugzetten...").TrimEnd('.', '…'));
                // Cancel returns with Teruggezet still false and the form open.
                if (ww == null) return;
                uitkomst = Adresreserve.Terugzetten(bestand, ww);
                if (!uitkomst.Gelukt)
                {
                    MessageBox.Show(this, uitkomst.Melding, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    uitkomst = null;                          // opnieuw vragen
                }
            }
            Teruggezet = true;
            // Reports three counts from the outcome: addresses added, passwords restored and
            // addresses that were already present.
            Melding = string.Format(T("SR_RES_TERUG_KLAAR", "{0} adres(sen) teruggezet en {1} wachtwoord(en) hersteld; {2} adres(sen) stonden hier al."),
                uitkomst.Toegevoegd, uitkomst.Hersteld, uitkomst.AlAanwezig);

            // Desgewenst de reservekopie op deze pc bijhouden, in dezelfde map en met hetzelfde wachtwoord; is dat
            // het organisatiewachtwoord, dan is hij daaraan gekoppeld.
            if (!Adresreserve.Ingericht()
                && MessageBox.Show(this, Melding + "\n\n" + T("SR_RES_TERUG_VERDER", "Wilt u de reservekopie op deze pc bijhouden, in dezelfde map en met hetzelfde wachtwoord?"),
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                string fout;
                // Uses the folder of the restored file and the password that opened it; the offer
                // is made only when no backup is set up on this machine yet.
                if (Adresreserve.Aanzetten(Path.GetDirectoryName(bestand), ww, out fout))
                {
                    // Marked as linked only when the working password is also the organisation
                    // password.
                    if (Wachtwoordportaal.IsOrgWachtwoord(ww)) Adresreserve.ZetGekoppeld(true);
                    Melding += " " + T("SR_RES_BIJGEWERKT", "Reservekopie bijgewerkt.");
                }
                else Melding += " " + string.Format(T("SR_RES_FOUT", "De laatste reservekopie is mislukt: {0}"), fout);
            }
            // Closes after any successful restore, whether or not the user accepted the offer.
            Close();
        }

        /// <summary>Een klein invoervenster met één tekstveld; MessageBox.Show leest niets in.</summary>
        private string Vraag(string tekst, string knop)
        {
            // Modal helper that returns the typed text on OK and null on cancel; the using block
            // disposes the form afterwards.
            using (Form f = new Form
            {
                Text = Text, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, AutoScaleMode = AutoScaleMode.Dpi
            })
            {
                // This local vlak hides the field, so these controls go into the helper form, not
                // into the dialog.
                FlowLayoutPanel vlak = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Padding = new Padding(16, 12, 16, 12), WrapContents = false
                };
                Label l = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Text = tekst, Margin = new Padding(0, 0, 0, 6) };
                // The box has no PasswordChar, so the typed password stays readable.
                TextBox vak = new TextBox { Width = 420, Font = new Font("Consolas", 12f), Margin = new Padding(0, 0, 0, 10) };
                // Setting DialogResult on the buttons makes a click close the helper with that
                // result, without any handler.
                Button ok = Knop(knop, null); ok.DialogResult = DialogResult.OK;
                Button nee = Knop(T("SR_RES_ANNULEREN", "Annuleren"), null); nee.DialogResult = DialogResult.Cancel;
                FlowLayoutPanel knoppen = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                knoppen.Controls.Add(ok); knoppen.Controls.Add(nee);
                vlak.Controls.Add(l); vlak.Controls.Add(vak); vlak.Controls.Add(knoppen);
                f.Controls.Add(vlak);
                // Enter confirms and Escape cancels.
                f.AcceptButton = ok; f.CancelButton = nee;
                // The text is returned untrimmed and may be empty when OK is clicked on a blank
                // box.
                return f.ShowDialog(this) == DialogResult.OK ? vak.Text : null;
            }
        }
    }
}
