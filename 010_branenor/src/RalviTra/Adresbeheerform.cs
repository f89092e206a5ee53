/*
 * A Windows Forms dialog for managing the address entries on a license: it lists them, filters and
 * sorts them, and edits, invites, moves, deletes or restores them, and it also manages backup
 * files. Laad fetches the entries through Wachtwoordportaal.Adresbeheer into adressen. Vul filters
 * and sorts that list, rebuilds the ListView rows with each row's email in its Tag, and refreshes
 * the status line. ZetKnoppen then sets which buttons are visible and enabled. Each action maps
 * the selected rows back to entries by email and calls Wachtwoordportaal. It then either patches
 * the local entries and calls Vul, or reloads everything through Laad when the server's result may
 * differ from the local state.
 */
using ObneVio;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static ObneVio.Wachtwoordportaal;

namespace RalviTra {
    /// <summary>
    /// The form owns all its controls and builds them in the constructor; the server data arrives
    /// only later, when Laad runs from the Shown event.
    /// </summary>
    class AdresbeheerForm : Form {
        /// <summary>
        /// Each row's Tag holds the entry's email, which is the only link back to adressen, so
        /// emails act as the key for selection, lookup and deletion.
        /// </summary>
        readonly ListView lijst = new ListView();
        readonly Label status = new Label();
        readonly LinkLabel wie = new LinkLabel();
        readonly Button bewerk = new Button(), weg = new Button(), nodig = new Button(),
            verplaats = new Button(), importeer = new Button(), terughaal = new Button(), reserve = new Button();
        readonly CheckBox chkPrullenbak = new CheckBox();
        readonly TextBox zoek = new TextBox();
        readonly Label keuze = new Label();
        /// <summary>
        /// Holds the last list returned by Laad, either the active entries or the trash, depending
        /// on chkPrullenbak. Every view is filtered from it, and successful edits, moves and
        /// deletions change its entries in place.
        /// </summary>
        List<LicentieAdres> adressen = new List<LicentieAdres>();
        /// <summary>
        /// Base header texts, kept apart from the column headers because Vul rewrites the headers
        /// with a sort arrow appended.
        /// </summary>
        string[] kolNamen = new string[0];
        /// <summary>
        /// A value of -1 means unsorted, so rows keep the order in which Adresbeheer returned them.
        /// </summary>
        int sortKolom = -1;
        bool sortOplopend = true;
        readonly Form1 eigenaar;
        /// <summary>
        /// Used only to hand the search box its hint text.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        public AdresbeheerForm(Form1 eigenaar) {
            this.eigenaar = eigenaar;
            Text = Tekst("SR_AB_KOP", "Adresbeheer: klanten van uw licentie");
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(960, 520);
            MinimumSize = new Size(760, 400);
            AutoScaleMode = AutoScaleMode.Dpi;
            Padding = new Padding(16, 0, 16, 0);

            lijst.Dock = DockStyle.Fill;
            lijst.View = View.Details; lijst.FullRowSelect = true; lijst.MultiSelect = true; lijst.HideSelection = false;
            kolNamen = new[] { Tekst("SR_AB_KOL_NAAM", "Naam"), Tekst("SR_AB_KOL_BEDRIJF", "Bedrijf"),
                Tekst("SR_AB_KOL_EMAIL", "E-mailadres"), Tekst("SR_AB_KOL_LAAG", "Zichtbaar voor"), Tekst("SR_AB_KOL_STAND", "Stand") };
            // Widths are paired by index with kolNamen, so both arrays must keep the same length
            // of five.
            int[] breedtes = { 180, 160, 230, 130, 190 };
            for (int k = 0; k < kolNamen.Length; k++) lijst.Columns.Add(kolNamen[k], breedtes[k]);
            lijst.ColumnClick += delegate (object s, ColumnClickEventArgs e) {
                // Clicking the sorted column again flips the direction, while a new column always
                // starts ascending; for example, clicking Naam twice gives Naam descending.
                if (e.Column == sortKolom) sortOplopend = !sortOplopend; else { sortKolom = e.Column; sortOplopend = true; }
                Vul();
            };
            lijst.SelectedIndexChanged += delegate { ZetKnoppen(); };
            lijst.DoubleClick += delegate { Bewerken(); };
            lijst.KeyDown += delegate(object s, KeyEventArgs e) {
                // Ctrl+A selecteert de hele lijst.
                if (e.Control && e.KeyCode == Keys.A) { lijst.BeginUpdate(); foreach (ListViewItem it in lijst.Items) it.Selected = true; lijst.EndUpdate(); e.Handled = true; e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Delete && weg.Enabled) { Verwijderen(); e.Handled = true; }    // sneltoets voor het verwijderen.
            };
            Controls.Add(lijst);

            // Besturing.
            TableLayoutPanel onder = new TableLayoutPanel {
                Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 4, 0, 10)
            };
            // The left column stretches to take the free width, which pushes the right-hand
            // buttons to the edge; the status label spans both columns on row 0.
            onder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            onder.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            status.AutoSize = true; status.ForeColor = Color.DimGray; status.Margin = new Padding(0, 0, 0, 6);
            onder.Controls.Add(status, 0, 0); onder.SetColumnSpan(status, 2);

            FlowLayoutPanel links = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = Padding.Empty, Anchor = AnchorStyles.Left
            };
            keuze.AutoSize = true; keuze.Margin = new Padding(0, 7, 8, 0); keuze.ForeColor = Color.DimGray;
            links.Controls.Add(keuze);

            // The array order is the left-to-right button order. terughaal shares this row and is
            // swapped in by visibility in trash mode.
            Button[] knoppen = { bewerk, nodig, verplaats, weg, terughaal };
            foreach (Button knop in knoppen) links.Controls.Add(Knop(knop, new Padding(0, 0, 8, 0)));
            terughaal.Text = Tekst("SR_AB_TERUGHALEN", "Terughalen"); terughaal.Visible = false;
            terughaal.Click += delegate { Terughalen(); };

            bewerk.Text = Tekst("SR_AB_BEWERK", "Bewerken..."); bewerk.Click += delegate { Bewerken(); };
            nodig.Text = Tekst("SR_AB_UITNODIGEN", "Uitnodiging sturen"); nodig.Click += delegate { Uitnodigen(); };
            verplaats.Text = Tekst("SR_AB_VERPLAATS", "Verplaatsen naar...");
            verplaats.Click += delegate { Verplaatsen(); };
            weg.Text = Tekst("SR_AB_VERWIJDER", "Verwijderen"); weg.ForeColor = Color.Firebrick;
            weg.Click += delegate { Verwijderen(); };
            onder.Controls.Add(links, 0, 1);

            FlowLayoutPanel rechts = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = Padding.Empty, Anchor = AnchorStyles.Right
            };
            Button sluit = new Button(), vernieuw = new Button();
            rechts.Controls.Add(Knop(vernieuw, new Padding(8, 0, 0, 0)));
            rechts.Controls.Add(Knop(sluit, new Padding(8, 0, 0, 0)));
            // Vernieuwen goes back to the server, unlike typing in the search box, which only
            // re-filters the loaded list.
            vernieuw.Text = Tekst("SR_AB_VERNIEUW", "Vernieuwen"); vernieuw.Click += delegate { Wachtwoordportaal.StoringOpheffen(); Laad(); };
            sluit.Text = Tekst("SR_PORTAAL_VWO_SLUITEN", "Sluiten"); sluit.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            // Setting CancelButton makes Escape take the same close path as the Sluiten button.
            CancelButton = sluit;
            onder.Controls.Add(rechts, 1, 1);
            Controls.Add(onder);

            // Bovenop: zoeken en importeren.
            TableLayoutPanel boven = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 2, Padding = new Padding(0, 4, 0, 6)
            };
            boven.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            boven.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            zoek.Width = 300; zoek.Anchor = AnchorStyles.Left; zoek.Margin = new Padding(0, 3, 0, 0);
            // Every change to the text re-filters in memory through Vul, without a server call.
            zoek.TextChanged += delegate { Vul(); };
            // Passes the localized hint text to the native search box through its handle. Any
            // exception is swallowed, so the box still works without a hint.
            try { SendMessage(zoek.Handle, 0x1501, (IntPtr)1, Tekst("SR_AB_ZOEK_HINT", "Zoeken in naam, bedrijf en e-mailadres...")); }
            catch (Exception) { }
            boven.Controls.Add(zoek, 0, 0);

            chkPrullenbak.Text = Tekst("SR_AB_PRULLENBAK", "Prullenbak");
            chkPrullenbak.AutoSize = true; chkPrullenbak.Margin = new Padding(0, 6, 12, 0);
            // Toggling the trash refetches, because Adresbeheer takes the trash flag; the filter
            // text and sort stay as they were.
            chkPrullenbak.CheckedChanged += delegate { Laad(); };
            FlowLayoutPanel rij = new FlowLayoutPanel {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
                Margin = Padding.Empty, Anchor = AnchorStyles.Right
            };
            rij.Controls.Add(chkPrullenbak);
            rij.Controls.Add(Knop(importeer, Padding.Empty)); importeer.Text = Tekst("SR_AB_IMPORT", "Importeren (CSV)...");
            // The list is reloaded after the import dialog closes, whatever the dialog returned.
            importeer.Click += delegate { using (ImportForm f = new ImportForm()) f.ShowDialog(this); Laad(); };

            // De reservekopie: één knop die de handelingen in een menu uitvouwt.
            rij.Controls.Add(Knop(reserve, new Padding(6, 0, 0, 0)));
            reserve.Text = Tekst("SR_AB_RESERVE", "Reservekopie") + " ▾";
            reserve.Click += delegate { ReserveMenu(); };
            boven.Controls.Add(rij, 1, 0);
            Controls.Add(boven);

            // Voluit: hoe het werkt enzovoort.
            Panel kop = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 12, 0, 0) };
            wie.Dock = DockStyle.Top; wie.AutoSize = true; wie.LinkBehavior = LinkBehavior.HoverUnderline; wie.Padding = new Padding(0, 4, 0, 0);
            // LinkData holds the portal URL that Laad attaches. Missing or empty data does
            // nothing, and a failed launch is ignored.
            wie.LinkClicked += delegate (object s, LinkLabelLinkClickedEventArgs e) { try { string adr = e.Link.LinkData as string; if (adr != null && adr.Length > 0) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adr) { UseShellExecute = true }); } catch (Exception) { } };
            kop.Controls.Add(wie);
            Label uitleg = new Label { Dock = DockStyle.Top, AutoSize = true };
            uitleg.Text = Tekst("SR_AB_UITLEG", "De klanten van de afdelingen die u beheert, en van de hele organisatie als u die beheert. Leden van een afdeling hebben haar klanten vanzelf; leden en beheerders wijst de licentiehouder aan in het klantportaal.");
            kop.Controls.Add(uitleg);
            Controls.Add(kop);
            // Regelbreedte meeschalen met het scherm.
            EventHandler reflow = delegate {
                int b = Math.Max(200, kop.ClientSize.Width);
                uitleg.MaximumSize = new Size(b, 0); wie.MaximumSize = new Size(b, 0);
            };
            // The handler runs once right away so that the first layout already wraps, and after
            // that on every resize.
            kop.Resize += reflow; reflow(null, null);
            // Bringing the Fill-docked list to the front makes WinForms dock it last, so it only
            // gets the space left between the top and bottom panels.
            lijst.BringToFront();
            // With nothing loaded yet, n is 0, so the selection buttons start disabled until Laad
            // and Vul run.
            ZetKnoppen();

            // Loading waits until the form is visible, so the wait cursor and any error box appear
            // over a form that is shown.
            Shown += delegate { Laad(); };
        }

        /// <summary>
        /// Returns the same button it was given, so styling and adding fit in one expression.
        /// </summary>
        static Button Knop(Button b, Padding marge) {
            b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            b.MinimumSize = new Size(0, 30); b.Padding = new Padding(10, 0, 10, 0); b.Margin = marge;
            return b;
        }

        /// <summary>
        /// Recomputes all button states from three inputs: the selection count, trash mode and the
        /// MagBeheer permission. It has to run after every selection change and every refill.
        /// </summary>
        void ZetKnoppen() {
            int n = lijst.SelectedItems.Count;
            bool prul = chkPrullenbak.Checked;
            bool mag = Wachtwoordportaal.MagBeheer();
            // In trash mode the normal actions are hidden and only Terughalen shows; out of trash
            // mode the reverse holds.
            verplaats.Visible = weg.Visible = !prul; nodig.Visible = bewerk.Visible = !prul; terughaal.Visible = prul;
            importeer.Enabled = !prul && mag;
            // Edit and invite need exactly one selected row, while move, delete and restore accept
            // any non-zero count; with two rows selected, only the multi-row actions stay enabled.
            bewerk.Enabled = nodig.Enabled = n == 1 && mag;
            verplaats.Enabled = weg.Enabled = n >= 1 && mag;
            terughaal.Enabled = n >= 1 && mag;
            if (reserve != null) reserve.Enabled = mag; // de reservekopie staat los van de lijstkeuze
            // A missing permission outranks the selection text, so read-only users always see the
            // read-only notice.
            keuze.Text = !mag ? Tekst("SR_AB_ALLEEN_LEZEN", "Alleen lezen: u bent geen beheerder van dit adresboek.")
                : n == 0 ? Tekst("SR_AB_KIES_HINT", "Kies een adres in de lijst:")
                : string.Format(Tekst("SR_AB_GEKOZEN", "{0} gekozen:"), n);
        }

        /// <summary>
        /// Builds the Stand column text. A VerwijderdOp of at least 10 characters marks a trashed
        /// entry: its first 10 characters are shown as the date, and the days left are 30 minus the
        /// whole days elapsed, floored at 0. For example, 12.7 days ago gives 30 - 12 = 18. An
        /// unparseable date keeps 30.
        /// </summary>
        string Stand(LicentieAdres x) {
            if (x.VerwijderdOp.Length >= 10) {
                DateTime t; int dagen = 30;
                if (DateTime.TryParse(x.VerwijderdOp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out t))
                    dagen = Math.Max(0, 30 - (int)(DateTime.UtcNow - t.ToUniversalTime()).TotalDays);
                return string.Format(Tekst("SR_AB_ST_VERWIJDERD", "verwijderd op {0}, nog {1} dagen terug te halen"),
                    x.VerwijderdOp.Substring(0, 10), dagen) + (x.Versie > 0 ? "  ·  " + Tekst("SR_AB_MET_WW", "met wachtwoord") : "");
            }
            // Versie above 0 is treated as having a password. GezetOp is cut to 10 characters only
            // when it is longer.
            if (x.Versie > 0)
                return string.Format(Tekst("SR_AB_ST_GEZET", "wachtwoord gezet op {0}"), x.GezetOp.Length > 10 ? x.GezetOp.Substring(0, 10) : x.GezetOp);
            return x.Uitgenodigd ? Tekst("SR_AB_ST_UITGENODIGD", "uitgenodigd, wacht op de klant") : Tekst("SR_AB_ST_ZONDER", "nog niet uitgenodigd");
        }

        /// <summary>
        /// Returns the same text each column shows, so sorting follows what the user sees; index 4
        /// and any higher index fall to Stand.
        /// </summary>
        string Kolom(LicentieAdres x, int k) {
            switch (k) {
                case 0: return x.Naam;
                case 1: return x.Bedrijf;
                case 2: return x.Email;
                case 3: return LaagTekst(x);
                default: return Stand(x);
            }
        }

        void Vul() {
            // The search is trimmed and lowercased, so matching ignores case and surrounding
            // spaces, and an empty search shows every entry.
            string zt = zoek.Text.Trim().ToLowerInvariant();
            List<LicentieAdres> zien = adressen.FindAll(delegate (LicentieAdres x) {
                // Besides name, company and email, the visible layer text also matches, so typing
                // a department name finds its entries; the Stand column does not match.
                return zt.Length == 0 || x.Naam.ToLowerInvariant().Contains(zt) || x.Bedrijf.ToLowerInvariant().Contains(zt)
                    || x.Email.ToLowerInvariant().Contains(zt) || LaagTekst(x).ToLowerInvariant().Contains(zt);
            });
            if (sortKolom >= 0) {
                StringComparer cmp = StringComparer.CurrentCultureIgnoreCase;
                // Ties on the sort column are broken by email, and the sign flip reverses the
                // tie-break as well. Two rows with the same Naam, for example, are ordered by
                // email in the chosen direction.
                zien.Sort(delegate (LicentieAdres p, LicentieAdres q) {
                    int verschil = cmp.Compare(Kolom(p, sortKolom), Kolom(q, sortKolom));
                    if (verschil == 0) verschil = cmp.Compare(p.Email, q.Email);
                    return sortOplopend ? verschil : -verschil;
                });
            }
            // All headers are rewritten on each fill, so only the current sort column carries an
            // arrow.
            for (int k = 0; k < kolNamen.Length && k < lijst.Columns.Count; k++)
                lijst.Columns[k].Text = kolNamen[k] + (k == sortKolom ? (sortOplopend ? "  ▲" : "  ▼") : "");
            // Keuze onthouden over een hervulling heen.
            HashSet<string> gekozen = new HashSet<string>();
            // Selected emails are collected before Items.Clear, which drops the selection. Rows
            // that the new filter hides lose their selection.
            foreach (ListViewItem it in lijst.SelectedItems) gekozen.Add((string)it.Tag);
            lijst.BeginUpdate(); lijst.Items.Clear();
            foreach (LicentieAdres x in zien) {
                ListViewItem it = new ListViewItem(new[] { x.Naam, x.Bedrijf, x.Email, LaagTekst(x), Stand(x) });
                it.Tag = x.Email;
                // Entries the user may not manage stay listed but are greyed out.
                if (!x.Mag) it.ForeColor = Color.Gray;
                if (gekozen.Contains(x.Email)) it.Selected = true;
                lijst.Items.Add(it);
            }
            lijst.EndUpdate();
            // The counts come from the full adressen list, not the filtered one, and the shown
            // count is appended only when a filter hides rows. For example, 40 entries with 12
            // passwords and a search matching 5 gives "40 klant(en), 12 met wachtwoord.  5
            // getoond."
            status.Text = adressen.Count == 0 ? Tekst("SR_AB_LEEG", "Nog geen klanten in het adresboek van uw licentie.")
                : string.Format(Tekst("SR_AB_AANTAL", "{0} klant(en), {1} met wachtwoord."),
                    adressen.Count, adressen.FindAll(delegate (LicentieAdres x) { return x.Versie > 0; }).Count)
                + (zien.Count != adressen.Count ? "  " + string.Format(Tekst("SR_AB_GEFILTERD", "{0} getoond."), zien.Count) : "");
            // In trash mode this text replaces the normal status entirely, including the filter
            // note.
            if (chkPrullenbak.Checked)
                status.Text = adressen.Count == 0 ? Tekst("SR_AB_PRULLENBAK_LEEG", "De prullenbak is leeg.")
                    : string.Format(Tekst("SR_AB_PRULLENBAK_AANTAL", "Prullenbak: {0} adres(sen), 30 dagen terug te halen met wachtwoord."), adressen.Count);
            // A non-empty LaatsteBeheerUitKopie is put in front of whatever status was built above
            // and turns the line red. Because it runs last, it sits on top of both the normal text
            // and the trash text.
            string kopie = Wachtwoordportaal.LaatsteBeheerUitKopie;
            if (kopie.Length > 0) {
                status.Text = string.Format(Tekst("SR_AB_KOPIE", "Stand van {0}; het portaal is niet bereikbaar. Wijzigingen worden uitgevoerd zodra het weer bereikbaar is."), kopie) + "  " + status.Text;
                status.ForeColor = Color.Firebrick;
            } else status.ForeColor = Color.DimGray;
            // Runs after the rebuild because clearing and re-selecting rows changes the selection
            // count the buttons depend on.
            ZetKnoppen();
        }

        void Verplaatsen() {
            List<LicentieAdres> sel = new List<LicentieAdres>();
            foreach (ListViewItem it in lijst.SelectedItems) {
                LicentieAdres x = adressen.Find(delegate(LicentieAdres a) { return a.Email == (string)it.Tag; });
                // Selected entries without Mag are dropped without notice; if none remain, the
                // user sees the same prompt as for an empty selection.
                if (x != null && x.Mag) sel.Add(x);
            }
            if (sel.Count == 0) { MessageBox.Show(Tekst("SR_AB_KIES", "Selecteer eerst een adres in de lijst."), Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            using (LaagKiesForm f = new LaagKiesForm(string.Format(Tekst("SR_AB_VERPLAATS_KOP", "{0} adres(sen) verplaatsen naar"), sel.Count))) {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor;
                int gelukt = 0; int misluk = 0; string fout = null;
                // Sends the emails together with the layer and department id chosen in the dialog.
                // gelukt and misluk report the per-address outcome.
                bool ok = Wachtwoordportaal.VerplaatsenMeer(sel.ConvertAll(delegate(LicentieAdres a) { return a.Email; }), f.Laag, f.AfdelingId, out gelukt, out misluk, out fout);
                Cursor = Cursors.Default;
                // When the call as a whole fails, its error is shown and no local entry is
                // changed.
                if (!ok) { MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
                // fout can carry a note even on success, and it is appended to the confirmation.
                string melding = string.Format(Tekst("SR_AB_VERPLAATST", "{0} adres(sen) verplaatst."), gelukt) + (fout.Length > 0 ? "  " + fout : "");
                // With any failure, the local list can't tell which entries moved, so it reloads
                // from the server. The status is set after Laad so that Vul does not overwrite it.
                if (misluk > 0) { Laad(); status.Text = melding; return; }
                string naam = "";
                // Finds the department name for the chosen id; it stays empty when no department
                // matches.
                foreach (Afdeling a in Wachtwoordportaal.Afdelingen()) if (a.Id == f.AfdelingId) naam = a.Naam;
                // Patches the local entries to match the move: the department id and name are kept
                // only for the "afdeling" layer, and Wees is cleared because the entry now has an
                // owner.
                foreach (LicentieAdres x in sel) { x.Laag = f.Laag; x.AfdelingId = f.Laag == "afdeling" ? f.AfdelingId : 0; x.Afdeling = f.Laag == "afdeling" ? naam : ""; x.Wees = false; }
                Vul();
                status.Text = melding;
            }
        }

        /// <summary>
        /// "organisatie" and "afdeling" get their own texts; any other layer shows "(niemand meer)"
        /// when Wees is set, and "Alleen ik" otherwise.
        /// </summary>
        string LaagTekst(LicentieAdres x) {
            return x.Laag == "organisatie" ? Tekst("SR_ADRES_ORGANISATIE", "Hele organisatie")
                : x.Laag == "afdeling" ? x.Afdeling
                : (x.Wees ? Tekst("SR_ADRES_WEES", "(niemand meer)") : Tekst("SR_ADRES_ALLEEN_IK", "Alleen ik"));
        }

        /// <summary>
        /// The menu is rebuilt on every click, so the automatic-copy item always reflects the
        /// current ReserveMap setting.
        /// </summary>
        void ReserveMenu() {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(Tekst("SR_RK_OPSLAAN", "Opslaan als..."), null, delegate { ReserveOpslaan(); });
            m.Items.Add(Tekst("SR_RK_TERUG", "Terugzetten uit bestand..."), null, delegate { ReserveTerugzetten(); });
            string mag = Wachtwoordportaal.ReserveMap();
            // An empty folder path means no automatic copy is set, so the item offers to set one;
            // otherwise it offers to switch it off and names the current folder.
            if (mag.Length == 0)
                m.Items.Add(Tekst("SR_RK_AUTO", "Automatisch naar een map..."), null, delegate { ReserveAutomatisch(); });
            else
                m.Items.Add(string.Format(Tekst("SR_RK_AUTO_UIT", "Automatische kopie uitzetten (nu naar {0})"), mag), null,
                    delegate { Wachtwoordportaal.ZetReserveMap(""); MessageBox.Show(Tekst("SR_RK_AUTO_UITGEZET", "De automatische kopie staat uit."), Tekst("TITSENDREADY", "Evriza SendReady")); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Tekst("SR_RK_CSV", "Exporteren als CSV (zonder wachtwoorden)..."), null, delegate { ReserveCsv(); });
            // Opens the menu right under the button.
            m.Show(reserve, new Point(0, reserve.Height));
        }

        void ReserveOpslaan() {
            using (SaveFileDialog s = new SaveFileDialog()) {
                s.Filter = Tekst("SR_RK_FILTER", "SendReady-reservekopie") + " (*.fbrk)|*.fbrk";
                // The suggested file name carries today's local date, so a backup each day gets a
                // distinct default name.
                s.FileName = "SendReady-adresboek-" + DateTime.Now.ToString("yyyy-MM-dd") + ".fbrk";
                if (s.ShowDialog(this) != DialogResult.OK) return;
                Cursor = Cursors.WaitCursor;
                int aantal = 0; string fout = null;
                bool ok = Wachtwoordportaal.ReservekopieOpslaan(s.FileName, out aantal, out fout);
                Cursor = Cursors.Default;
                // Shows either the count and the path, or the error text from ReservekopieOpslaan.
                MessageBox.Show(ok ? string.Format(Tekst("SR_RK_OPGESLAGEN", "{0} adressen opgeslagen in {1}.\n\nHet bestand is versleuteld met de organisatiesleutel; bewaar het organisatiewachtwoord apart."), aantal, s.FileName) : fout, Tekst("TITSENDREADY", "Evriza SendReady"));
            }
        }

        void ReserveTerugzetten() {
            string pad;
            using (OpenFileDialog o = new OpenFileDialog()) {
                o.Filter = Tekst("SR_RK_FILTER", "SendReady-reservekopie") + " (*.fbrk)|*.fbrk";
                if (o.ShowDialog(this) != DialogResult.OK) return;
                pad = o.FileName;
            }
            // Op een tweede pc bestaat onze organisatiesleutel niet: dan vragen we
            // het organisatiewachtwoord en openen we de verzegelde sleutel uit het
            // bestand. Is het wachtwoord fout, dan vragen we het opnieuw.
            string org = null; string fout = null; int aantal = 0; string gemaakt = null; bool ander = false; bool moetWW = false;
            // The first attempt passes a null password. The loop ends only on success, on a
            // failure that needs no password (shown, then return), or when the user cancels the
            // password prompt.
            while (!Wachtwoordportaal.ReservekopieInfo(pad, org, out gemaakt, out aantal, out ander, out moetWW, out fout)) {
                if (!moetWW) { MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
                using (WachtwoordVraagForm f = new WachtwoordVraagForm(Tekst("SR_RK_ORG_KOP", "Organisatiewachtwoord"),
                    Tekst("SR_RK_ORG_UITLEG", "Deze pc heeft de organisatiesleutel niet. Voer het organisatiewachtwoord in om de reservekopie te lezen; de sleutel zit verzegeld in het bestand."))) {
                    if (f.ShowDialog(this) != DialogResult.OK) return;
                    org = f.Wachtwoord;
                }
            }
            // The creation time and count come from the successful ReservekopieInfo call, and a
            // warning is added when ander reports a different license key.
            string vraag = string.Format(Tekst("SR_RK_TERUG_VRAAG", "Reservekopie van {0} met {1} adressen.\n\nTerugzetten op deze pc en op de server? Een adres met een nieuwer wachtwoord blijft staan."), gemaakt, aantal)
                + (ander ? "\n\n" + Tekst("SR_RK_ANDERE", "Let op: dit bestand komt van een andere licentiesleutel.") : "");
            if (MessageBox.Show(vraag, Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            int bijgewerkt = 0; int nieuw = 0; int bleef = 0;
            bool ok = Wachtwoordportaal.ReservekopieTerugzetten(pad, out bijgewerkt, out nieuw, out bleef, out fout);
            Cursor = Cursors.Default;
            // The counts are shown even when ok is false, with the error appended, because part of
            // the restore may have gone through.
            MessageBox.Show(string.Format(Tekst("SR_RK_TERUG_KLAAR", "{0} adressen op deze pc bijgewerkt; op de server {1} nieuw en {2} bijgewerkt."), bijgewerkt, nieuw, bleef) + (ok ? "" : "\n\n" + fout), Tekst("TITSENDREADY", "Evriza SendReady"));
            // Reloads in every case, so the list shows whatever the restore changed.
            Laad();
        }

        void ReserveAutomatisch() {
            using (FolderBrowserDialog d = new FolderBrowserDialog()) {
                d.Description = Tekst("SR_RK_AUTO_UITLEG", "Kies de map waar SendReady elke dag een reservekopie van het adresboek neerzet, bijvoorbeeld op de netwerkschijf.");
                d.ShowNewFolderButton = true;
                // A cancelled dialog or an empty path leaves the current setting alone.
                if (d.ShowDialog(this) != DialogResult.OK || d.SelectedPath.Length == 0) return;
                Wachtwoordportaal.ZetReserveMap(d.SelectedPath);
                Cursor = Cursors.WaitCursor;
                // The folder is saved first, because the immediate copy attempt depends on it.
                int aantal = Wachtwoordportaal.ReservekopieAutomatisch(true);  // echt proberen nu
                Cursor = Cursors.Default;
                // A negative count means no copy could be made, so the folder setting is cleared
                // again instead of leaving a daily copy that can't succeed.
                if (aantal < 0) { Wachtwoordportaal.ZetReserveMap(""); MessageBox.Show(Tekst("SR_RK_GEEN_ORG", "Deze pc heeft de organisatiesleutel niet; de reservekopie kan niet gemaakt worden."), Tekst("TITSENDREADY", "Evriza SendReady")); return; }
                // Shows the full target path, built from the chosen folder and the backup file
                // name.
                MessageBox.Show(string.Format(Tekst("SR_RK_AUTO_AAN", "Elke dag een kopie naar {0}.\nEerste kopie: {1} adressen."), System.IO.Path.Combine(d.SelectedPath, Wachtwoordportaal.ReserveBestandsnaam()), aantal), Tekst("TITSENDREADY", "Evriza SendReady"));
            }
        }

        void ReserveCsv() {
            using (SaveFileDialog s = new SaveFileDialog()) {
                s.Filter = "CSV (*.csv)|*.csv"; s.FileName = "SendReady-adresboek-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv";
                if (s.ShowDialog(this) != DialogResult.OK) return;
                // Any exception from the export is shown as its message, and the dialog stays
                // open.
                try { int aantal = Wachtwoordportaal.CsvExport(s.FileName); MessageBox.Show(string.Format(Tekst("SR_RK_CSV_KLAAR", "{0} adressen geëxporteerd naar {1}."), aantal, s.FileName), Tekst("TITSENDREADY", "Evriza SendReady")); }
                catch (Exception ex) { MessageBox.Show(ex.Message, Tekst("TITSENDREADY", "Evriza SendReady")); }
            }
        }

        void Laad() {
            Cursor = Cursors.WaitCursor;
            string fout; List<Collega> ab; List<Collega> bh;
            // ab is not used here; bh supplies the names shown in the header.
            List<LicentieAdres> adr = Wachtwoordportaal.Adresbeheer(chkPrullenbak.Checked, out ab, out bh, out fout);
            Cursor = Cursors.Default;
            // A null list means failure. The error is shown, and adressen and the view keep their
            // previous contents.
            if (adr == null) { MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            adressen = adr; Vul();
            List<string> beh = new List<string>();
            // Uses the display name, or the login when the name is empty, with the department in
            // parentheses when there is one.
            foreach (Collega c in bh) beh.Add((c.Naam.Length > 0 ? c.Naam : c.Gebruiker) + (c.Afdeling.Length > 0 ? " (" + c.Afdeling + ")" : ""));
            // When Iedereen is true, the no-administrators notice replaces the list of names.
            string wiestext = Wachtwoordportaal.Iedereen()
                ? Tekst("SR_AB_GEEN_BEHEERDERS", "Geen beheerders aangewezen: iedereen op de licentie mag alles.")
                : (beh.Count > 0 ? string.Format(Tekst("SR_AB_BEHEERDERS", "Adresbeheerders: {0}."), string.Join(", ", beh)) : "");
            string portaalregel = Tekst("SR_AB_KLANTPORTAAL", "De licentiehouder stelt afdelingen, leden en beheerders in in het klantportaal.");
            wie.Text = (wiestext.Length > 0 ? wiestext + "  " : "") + portaalregel;
            wie.Links.Clear();
            string url = Wachtwoordportaal.KlantportaalUrl();
            // The link covers only portaalregel, which always ends wie.Text, so it starts at the
            // total length minus its own. For example, 40 characters of wiestext, 2 spaces and a
            // 70-character rule give start 42 and length 70. Without a URL the sentence stays
            // plain text.
            if (url.Length > 0) wie.Links.Add(wie.Text.Length - portaalregel.Length, portaalregel.Length, url);
        }

        /// <summary>
        /// Uses only the first selected row, even when several are selected, and returns null on an
        /// empty selection or when the email is no longer in adressen.
        /// </summary>
        LicentieAdres Gekozen() {
            if (lijst.SelectedItems.Count == 0) {
                MessageBox.Show(Tekst("SR_AB_KIES", "Selecteer eerst een adres in de lijst."), Tekst("TITSENDREADY", "Evriza SendReady"));
                return null;
            }
            string email = (string)lijst.SelectedItems[0].Tag;
            return adressen.Find(delegate(LicentieAdres x) { return x.Email == email; });
        }

        void Terughalen() {
            List<string> sel = new List<string>();
            // All selected emails are sent without a Mag check; the server call decides what can
            // be restored.
            foreach (ListViewItem it in lijst.SelectedItems) sel.Add((string)it.Tag);
            if (sel.Count == 0) { MessageBox.Show(Tekst("SR_AB_KIES", "Selecteer eerst een adres in de lijst."), Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            Cursor = Cursors.WaitCursor;
            int gelukt = 0; string fout = null;
            bool ok = Wachtwoordportaal.Terughalen(sel, out gelukt, out fout);
            Cursor = Cursors.Default;
            if (!ok) { MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            status.Text = string.Format(Tekst("SR_AB_TERUGGEHAALD", "{0} adres(sen) teruggehaald."), gelukt);
            Laad();
        }

        /// <summary>
        /// Copies the entry into an AdresGegevens for the dialog, so a cancelled edit leaves the
        /// entry untouched. The local entry is patched only after Wachtwoordportaal.Bewerken
        /// succeeds.
        /// </summary>
        void Bewerken() {
            LicentieAdres nu = Gekozen();
            if (nu == null) return;
            string fout = null;
            AdresGegevens ag = new AdresGegevens();
            ag.Naam = nu.Naam; ag.Bedrijf = nu.Bedrijf; ag.Laag = nu.Laag; ag.AfdelingId = nu.AfdelingId; ag.Afdeling = nu.Afdeling; ag.Mag = nu.Mag;
            using (AdresForm f = new AdresForm(nu.Email, ag)) {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                if (!Wachtwoordportaal.Bewerken(nu.Email, f.Keuze.Naam, f.Keuze.Bedrijf, f.Keuze.Laag, f.Keuze.AfdelingId, out fout)) {
                    MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return;
                }
                // Null from the dialog becomes an empty string, which keeps the ToLowerInvariant
                // calls in Vul working.
                nu.Naam = f.Keuze.Naam ?? ""; nu.Bedrijf = f.Keuze.Bedrijf ?? "";
                nu.Laag = f.Keuze.Laag; nu.AfdelingId = f.Keuze.Laag == "afdeling" ? f.Keuze.AfdelingId : 0; nu.Afdeling = "";
                // The department name is looked up again from the id, since the dialog result
                // carries only the id; it stays empty for the other layers.
                foreach (Afdeling a in Wachtwoordportaal.Afdelingen()) if (a.Id == nu.AfdelingId) nu.Afdeling = a.Naam;
                Vul();
                status.Text = "✓ " + string.Format(Tekst("SR_AB_BEWAARD", "Gegevens van {0} opgeslagen."), nu.Email);
            }
        }

        void Uitnodigen() {
            LicentieAdres nu = Gekozen();
            if (nu == null) return;
            // An entry that already has a password needs no invitation, so the method only reports
            // that, without a server call.
            if (nu.Versie > 0) {
                status.Text = string.Format(Tekst("SR_PORTAAL_KLAAR", "{0} had al een wachtwoord op uw licentie; overgenomen."), nu.Email);
                return;
            }
            // Re-sending to an entry that was already invited needs confirmation; a first
            // invitation goes straight out.
            if (nu.Uitgenodigd && MessageBox.Show(string.Format(Tekst("SR_PORTAAL_OPNIEUW_VRAAG", "{0} heeft nog geen wachtwoord gekozen. De uitnodiging opnieuw sturen?"), nu.Email), Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            string fout; string uitkomst; int code;
            // The current Uitgenodigd value is passed along, so the call knows whether this is a
            // repeat.
            if (!Wachtwoordportaal.Uitnodigen(nu.Email, nu.Uitgenodigd, out uitkomst, out code, out fout)) {
                MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady")); return;
            }
            nu.Uitgenodigd = true; Vul();
            // LaatsteGemaild, read right after the call, decides whether the status reports a sent
            // mail or asks the user to retry.
            status.Text = Wachtwoordportaal.LaatsteGemaild
                ? string.Format(Tekst("SR_PORTAAL_UITG_GEMAILD", "Evriza heeft {0} de uitnodiging gemaild, uit uw naam."), nu.Email)
                : string.Format(Tekst("SR_PORTAAL_UITG_NIETGEMAILD", "De uitnodiging aan {0} kon niet worden gemaild. Probeer het straks opnieuw via de link bij het adres."), nu.Email);
        }

        void Verwijderen() {
            // Splits the selection into entries the user may delete and a count of those without
            // Mag. Rows whose email is no longer in adressen are ignored.
            List<LicentieAdres> wissen = new List<LicentieAdres>();
            int overgeslagen = 0;
            foreach (ListViewItem it in lijst.SelectedItems) {
                LicentieAdres x = adressen.Find(delegate(LicentieAdres y) { return y.Email == (string)it.Tag; });
                if (x == null) continue;
                if (x.Mag) wissen.Add(x); else overgeslagen++;
            }
            // When both are zero, nothing usable was selected.
            if (wissen.Count == 0 && overgeslagen == 0) { MessageBox.Show(Tekst("SR_AB_KIES", "Selecteer eerst een adres in de lijst."), Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            // When every selected row lacks permission, it names the owner layer of the first
            // selected row.
            if (wissen.Count == 0) {
                LicentieAdres anders = adressen.Find(delegate(LicentieAdres y) { return y.Email == (string)lijst.SelectedItems[0].Tag; });
                MessageBox.Show(string.Format(Tekst("SR_ADRES_GEEN_RECHT", "Dit adres is van {0}. Alleen een beheerder daarvan kan het wijzigen of verwijderen; u kunt het wel gewoon gebruiken."), LaagTekst(anders)), Tekst("TITSENDREADY", "Evriza SendReady"));
                return;
            }
            string vraag;
            if (wissen.Count == 1) {
                LicentieAdres x = wissen[0];
                // De tekst hangt af van van wie het adres is: een persoonlijk adres raakt
                // alleen deze pc, een gedeeld adres verdwijnt voor alle leden.
                vraag = x.Laag == "persoon"
                    ? string.Format(Tekst("SR_DEL_PORTAAL_VRAAG", "{0} alleen van deze pc verwijderen?\n\nHet adres blijft met wachtwoord in het portaal van uw licentie staan; collega's merken er niets van. Later weer nodig? Voeg het adres opnieuw toe: het wachtwoord komt dan vanzelf mee."), x.Email)
                    : string.Format(Tekst("SR_ADRES_DEL_LAAG_VRAAG", "{0} verwijderen voor de hele {1}?\n\nAlle leden raken het adres en het wachtwoord kwijt bij hun volgende ronde. Wilt u de klant later weer beveiligd mailen, dan kiest hij opnieuw."), x.Email, LaagTekst(x));
            } else {
                // Entries on the "persoon" layer count as personal; everything else counts as
                // shared, and each group gets its own warning line.
                int persoonlijk = wissen.FindAll(delegate (LicentieAdres x) { return x.Laag == "persoon"; }).Count;
                int gedeeld = wissen.Count - persoonlijk;
                vraag = string.Format(Tekst("SR_AB_DEL_MEER_VRAAG", "{0} adressen verwijderen?"), wissen.Count);
                if (persoonlijk > 0) vraag += "\n\n" + string.Format(Tekst("SR_AB_DEL_MEER_PERSOON", "{0} persoonlijke: verdwijnen alleen van deze pc; wachtwoord blijft in het portaal."), persoonlijk);
                if (gedeeld > 0) vraag += "\n\n" + string.Format(Tekst("SR_AB_DEL_MEER_GEDEELD", "{0} van een afdeling of de organisatie: verdwijnen met wachtwoord voor alle leden."), gedeeld);
                if (overgeslagen > 0) vraag += "\n\n" + string.Format(Tekst("SR_AB_DEL_MEER_RECHT", "{0} overgeslagen: die beheert u niet."), overgeslagen);
            }
            if (MessageBox.Show(vraag, Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;
            Cursor = Cursors.WaitCursor;
            int gelukt = 0; int mislukt = 0; string xfout = ""; string fout = null;
            // A single entry uses VerwijderenUit and several use VerwijderenMeer. On failure, both
            // show xfout and return before any local change.
            if (wissen.Count == 1) {
                if (Wachtwoordportaal.VerwijderenUit(wissen[0].Email, out fout, out xfout)) gelukt = 1;
                else { Cursor = Cursors.Default; MessageBox.Show(xfout, Tekst("TITSENDREADY", "Evriza SendReady")); return; }
            } else if (!Wachtwoordportaal.VerwijderenMeer(wissen.ConvertAll<string>(delegate (LicentieAdres a) { return a.Email; }), out gelukt, out mislukt, out xfout)) {
                Cursor = Cursors.Default; MessageBox.Show(xfout, Tekst("TITSENDREADY", "Evriza SendReady")); return;
            }
            Cursor = Cursors.Default;
            // A single success names the email; otherwise the message reports the count. Any note
            // in xfout is appended.
            string melding = (wissen.Count == 1 && gelukt == 1 ? string.Format(Tekst("SR_AB_VERWIJDERD", "{0} verwijderd."), wissen[0].Email) : string.Format(Tekst("SR_AB_VERWIJDERD_N", "{0} adressen verwijderd."), gelukt)) + (xfout.Length > 0 ? "  " + xfout : "");
            if (gelukt != wissen.Count) Laad();      // er is iets anders gebeurd: het opnieuw ophalen klopt het
            else {
                // When every deletion succeeded, the entries are removed locally and the view is
                // refilled, without another server round trip.
                foreach (LicentieAdres x in wissen) adressen.Remove(x);
                Vul();
            }
            status.Text = melding;
        }

        /// <summary>
        /// Looks up the localized text for the key through VwoForm.TekstVoor, passing the Dutch
        /// text as the fallback.
        /// </summary>
        static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
