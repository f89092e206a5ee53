/*
 * Shows confirmation requests as a sortable ListView with status filter buttons, and acts on the
 * selected request: remind, withdraw, save a pdf, export or open a signature sheet. The
 * constructor builds the docked layout, and MaakBediening adds the buttons that depend on an owner
 * form. Vul is the single reload path: it reads Wachtwoordportaal.ConfirmLijst, applies the
 * address, practice and status filters, sorts, rebuilds the rows, refreshes the detail area
 * through ToonDetail and raises Gewijzigd. The field items holds the filtered list, and Gekozen
 * and Zichtbaar search it by token, so it must match the rows on screen. The flag bezig stops the
 * filter handlers from reloading while code changes their state, and the sort settings and the
 * practice toggle are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>
    /// Overzicht van Confirm-verzendingen: document, klant, versie, status. Met filter per status,
    /// ververs (aanroep naar het portaal) en herinnering (mailto met een vooraf ingevuld bericht).
    /// </summary>
    internal class ConfirmOverzicht : UserControl
    {
        /// <summary>
        /// Raised at the end of every Vul. MaakBediening subscribes WerkUitlegBij to it, so the
        /// explanation text is rebuilt after each reload.
        /// </summary>
        public event EventHandler Gewijzigd;

        /// <summary>Aantal verzendingen na het laden van de lijst.</summary>
        public int Aantal { get; private set; }

        /// <summary>Geen verzendingen in de verkenner: alleen de melding staat in beeld.</summary>
        public bool Compact { get; private set; }

        /// <summary>Hoe de bediening uit het scherm van de bevestiger in deze kolom komt.</summary>
        public void MaakBediening(Func<Form1> eigenaar)
        {
            // Makes MaakBediening a one-time call, so a second call cannot add duplicate buttons
            // and handlers. A non-null houder is also the signal that Ververs, WerkUitlegBij and
            // Vul test for.
            if (houder != null) return;
            houder = eigenaar;

            string uitlegAkkoord = Tekst("SR_CONFIRM_UITLEG", "Elk document dat met een bevestigingslink is verzonden, en de " +
                "reactie die met de link is gegeven. Een nieuwe versie van hetzelfde document naar " +
                "dezelfde ontvanger vervangt de vorige; de oude stand blijft bewaard. SendReady bewaart " +
                "op deze pc welke keuze er bij welke versie is gemaakt, en wanneer. Iedereen die bij " +
                "de mailbox van de ontvanger kan, kan de link gebruiken. Moet een document ondertekend " +
                "worden, gebruik dan geen Confirm. Confirm vervangt geen handtekening en geen " +
                "aangetekende verzending, en is geen vertrouwensdienst: het document gaat niet via " +
                "Evriza, dat alleen de reactie doorgeeft.");

            ververs.Text = Tekst("SR_CONFIRM_VERVERS", "Verversen");
            ververs.Click += (s, e) => Ververs();

            Button instellingenKnop = new Button { Text = Tekst("SR_CONFIRM_INSTELLINGEN", "Instellingen...") };
            instellingenKnop.Click += (s, e) =>
            {
                using (ConfirmInstellingenForm f = new ConfirmInstellingenForm()) f.ShowDialog(FindForm());
            };
            Button startKnop = new Button { Text = Tekst("SR_START_KNOP", "Aan de slag...") };
            startKnop.Click += (s, e) =>
            {
                // The owner delegate is called at click time, so the form that is current then is
                // used. If it returns null, the click does nothing.
                Form1 f1 = houder();
                if (f1 != null)
                {
                    // StartHeropenen runs before the modal start dialog, and Vul runs after the
                    // dialog closes, so sends made from that dialog appear in the list.
                    Wachtwoordportaal.StartHeropenen();
                    ConfirmStartForm.Toon(f1, false);
                    Vul();
                }
            };
            Button controleerKnop = new Button { Text = Tekst("SR_VL_KNOP", "Controleren of het hetzelfde bestand is...") };
            controleerKnop.Click += (s, e) => { using (VastleggingControleForm f = new VastleggingControleForm()) f.ShowDialog(FindForm()); };
            tip.SetToolTip(controleerKnop, Tekst("SR_VL_KNOP_TIP", "Sleep een document uit uw dossier hierop en zie of het precies het bestand is waarop de klant reageerde."));

            Button akkoordKnop = new Button { Text = Tekst("SR_CONFIRM_AKKOORD_LINK", "Wat Confirm doet en niet doet...") };
            // The explanation is rebuilt after the dialog closes because WerkUitlegBij prepends a
            // notice while ConfirmAkkoordNodig is true.
            akkoordKnop.Click += (s, e) => { ConfirmAkkoordForm.Toon(FindForm()); WerkUitlegBij(); };
            tip.SetToolTip(akkoordKnop, uitlegAkkoord);

            // Each of these buttons also goes into bediening, so Vul can hide them when there is
            // no owner or an address filter is active.
            List<Button> knoppen = new List<Button> { ververs, instellingenKnop, startKnop, controleerKnop, akkoordKnop };
            if (Handleiding.Url("") != "")
            {
                Button hulp = new Button { Text = Handleiding.Tekst() };
                hulp.Click += (s, e) => Handleiding.Open("wat-als");
                knoppen.Add(hulp);
            }
            foreach (Button k in knoppen)
            {
                // Passing false puts each button in the left, wrapping row of the action strip.
                VoegKnopToe(k, false);
                bediening.Add(k);
            }
            Gewijzigd += (s, e) => WerkUitlegBij();
        }

        public void Ververs()
        {
            // The disabled refresh button doubles as the "refresh running" flag, so a second call
            // during a fetch returns at once.
            if (houder == null || !ververs.Enabled) return;
            ververs.Enabled = false;
            Cursor = Cursors.WaitCursor;
            // The portal call runs on a background thread so the UI stays responsive. All control
            // updates go back to the UI thread through BeginInvoke.
            Thread t = new Thread(() =>
            {
                string melding;
                // A negative result is treated as a failure, and melding then carries the text to
                // show.
                int aantal = Wachtwoordportaal.ConfirmOphalen(out melding);
                try
                {
                    // The thread can outlive the control. BeginInvoke needs a live window handle,
                    // so disposed or handle-less controls are skipped.
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(() =>
                        {
                            Cursor = Cursors.Default;
                            ververs.Enabled = true;
                            Vul();
                            // The message is shown after Vul because Vul calls ToonDetail, which
                            // overwrites the detail label that ToonMelding writes into.
                            if (aantal < 0 && melding.Length > 0) ToonMelding(melding);
                        }));
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true, Name = "confirm-ververs" };
            t.Start();
        }

        /// <summary>De gebruiksaanwijzing onder de knoppen, bij elke wijziging: wat er staat en wat te doen is.</summary>
        private void WerkUitlegBij()
        {
            if (houder == null) return;
            // While an address filter is active, the usage counter and the hints are hidden
            // completely.
            if (adressen != null)
            {
                Uitleg = "";
                return;
            }
            int gebruikt = Wachtwoordportaal.ConfirmTeller();
            int max = Wachtwoordportaal.ConfirmFairUse();
            // With 12 sends and a limit of 250, for example, the two numbers fill placeholders {0}
            // and {1} in that order.
            string tekst = string.Format(Tekst("SR_CONFIRM_TELLER", "Door u verzonden in de afgelopen 365 dagen: {0} van {1} (fair use per gebruiker per jaar)."), gebruikt, max);
            // The over-use sentence is added only when the count is strictly above the limit.
            // Reaching the limit exactly adds nothing.
            if (gebruikt > max) tekst += " " + Tekst("SR_CONFIRM_TELLER_OVER", "U zit boven de fair use. Verzenden gaat gewoon door; bij structureel meer nemen wij contact met u op.");
            tekst += Environment.NewLine + (Wachtwoordportaal.ConfirmPdfAutomatisch()
                ? Tekst("SR_CONFIRM_PDFAUTO_AAN", "Na elke reactie zet SendReady een pdf ervan naast het verzonden document (ingesteld door de licentiehouder in het klantportaal van Evriza).")
                : Tekst("SR_CONFIRM_PDFAUTO_UIT", "Een pdf van een reactie komt alleen op uw verzoek (knop onder de lijst). In het klantportaal van Evriza kan de licentiehouder instellen dat hij vanzelf naast het verzonden document komt."));
            // The acceptance notice is prepended with a blank line, so it comes first while
            // acceptance is still needed.
            if (Wachtwoordportaal.ConfirmAkkoordNodig())
                tekst = Tekst("SR_CONFIRM_AKKOORD_OPEN", "U heeft nog niet geaccepteerd wat Confirm doet en niet doet; tot dan komt er geen bevestigingslink in uw mails. Klik op 'Wat Confirm doet en niet doet...'.") + Environment.NewLine + Environment.NewLine + tekst;
            // Aantal comes from the latest Vul. This works because WerkUitlegBij runs through
            // Gewijzigd after Vul has set it.
            if (Aantal == 0)
                tekst += Environment.NewLine + Environment.NewLine + Tekst("SR_CONFIRM_LEEG", "Nog niets verstuurd met Confirm. Begin met een proefrit naar uzelf (knop 'Aan de slag...'): dan ziet u wat uw klant ziet.");
            Uitleg = tekst;
        }

        /// <summary>De lijst zelf.</summary>
        public Control Lijst { get { return lijst; } }

        /// <summary>Toont de lijst zonder statusfilter, met de verzending van dit token geselecteerd.</summary>
        public void Kies(string token)
        {
            // Remembering the token keeps this request in the list even if it is a practice send
            // that Vul would otherwise remove.
            toonToken = token;
            if (filter.Length > 0)
            {
                filter = "";
                // Setting Checked fires CheckedChanged on the "all" button. bezig stops that
                // handler from calling Vul, so Vul runs once below.
                bezig = true;
                try { filterKnop[""].Checked = true; }
                finally { bezig = false; }
            }
            Vul();
            // The token's row is selected, focused and scrolled into view. A null token selects
            // nothing.
            foreach (ListViewItem item in lijst.Items)
                if (token != null && item.Tag as string == token) { item.Selected = true; item.Focused = true; item.EnsureVisible(); }
            ToonDetail();
        }

        private readonly ListView lijst = new ListView();
        private readonly TextBox opmerking = new TextBox();
        private readonly Label kop = new Label();
        private readonly Label uitleg = new Label();
        private readonly Label leeg = new Label();
        private readonly Label detail = new Label();
        private readonly Button herinner = new Button();
        private readonly Button intrekken = new Button();
        private readonly Button tekenblad = new Button();
        private readonly Button verslag = new Button();
        private readonly Button alleVerslagen = new Button();
        private readonly ToolTip tip = new ToolTip();
        private readonly FlowLayoutPanel filters = new FlowLayoutPanel();
        private readonly FlowLayoutPanel actiesLinks = new FlowLayoutPanel();
        private readonly TableLayoutPanel acties = new TableLayoutPanel();
        private readonly Panel onder = new Panel();
        private readonly Panel midden = new Panel();
        /// <summary>
        /// Keyed by status value, with the empty key for the "all" button. Vul rewrites each
        /// button's caption with its count.
        /// </summary>
        private readonly Dictionary<string, RadioButton> filterKnop = new Dictionary<string, RadioButton>();
        private readonly CheckBox oefeningen = new CheckBox();
        private List<Wachtwoordportaal.Bevestiging> items = new List<Wachtwoordportaal.Bevestiging>();
        /// <summary>
        /// Empty means every status except withdrawn. Otherwise it is one exact status value.
        /// </summary>
        private string filter = "";

        /// <summary>Knoppen die alleen zichtbaar zijn met een eigenaar en zonder adresfilter.</summary>
        private readonly List<Control> bediening = new List<Control>();
        private readonly Button ververs = new Button();
        private Func<Form1> houder;

        /// <summary>Token van de verzending die ook als oefening in de lijst blijft staan.</summary>
        private string toonToken;

        // Zonder adresfilter blijven oefeningen staan als er niets anders in de lijst is.
        private bool oefeningAlsEnige = true;

        /// <summary>Demo en proefverzendingen tonen (buiten de verkenner).</summary>
        private static bool oefeningenTonen;

        private readonly bool verkenner;

        /// <summary>
        /// These are the date columns. Clicking one of them for the first time sorts descending, so
        /// the newest comes first.
        /// </summary>
        private const int KolVerzonden = 3;
        private const int KolGereageerd = 5;

        public ConfirmOverzicht(bool inVerkenner)
        {
            verkenner = inVerkenner;
            Font = new Font("Segoe UI", 9.75f);

            kop.Dock = DockStyle.Top;
            kop.AutoSize = true;
            kop.Font = new Font("Segoe UI Semibold", 9.75f);
            kop.Padding = new Padding(0, 0, 0, 6);
            kop.Visible = false;

            leeg.Dock = DockStyle.Top;
            leeg.AutoSize = true;
            leeg.ForeColor = Color.DimGray;
            leeg.Visible = false;
            leeg.Text = Tekst("SR_CONFIRM_GEEN", "Nog geen bevestigingen.");

            uitleg.Dock = DockStyle.Top;
            uitleg.AutoSize = true;
            uitleg.Padding = new Padding(0, 4, 0, 6);
            uitleg.Visible = false;

            filters.Dock = DockStyle.Top;
            filters.AutoSize = true;
            filters.Padding = new Padding(0, 2, 0, 6);
            filters.WrapContents = true;
            // One toggle-style radio button per status. The empty status means "all" and is
            // checked at the start, matching filter.
            foreach (string s in new[] { "", "open", "akkoord", "niet_akkoord", "afgewezen", "vervangen", "ingetrokken" })
            {
                string status = s;
                RadioButton r = new RadioButton
                {
                    Appearance = Appearance.Button,
                    AutoSize = true,
                    Padding = new Padding(8, 2, 8, 2),
                    Margin = new Padding(0, 0, 6, 0),
                    Tag = status,
                    Checked = status == ""
                };
                r.CheckedChanged += (se, ev) =>
                {
                    // Unchecking the previous button also fires CheckedChanged, so only the newly
                    // checked button applies its Tag as the filter.
                    if (r.Checked && !bezig)
                    {
                        filter = (string)r.Tag;
                        Vul();
                    }
                };
                filterKnop[status] = r;
                filters.Controls.Add(r);
            }
            // The practice checkbox exists only outside the explorer. In the explorer, Vul always
            // hides practice sends.
            if (!verkenner)
            {
                oefeningen.Text = Tekst("SR_CONFIRM_OEFENINGEN", "Demo en proefritten tonen");
                oefeningen.AutoSize = true;
                oefeningen.Margin = new Padding(12, 6, 0, 0);
                oefeningen.Checked = oefeningenTonen;
                // The static field is updated first, so other instances also pick up the choice on
                // their next Vul.
                oefeningen.CheckedChanged += (se, ev) => { if (!bezig) { oefeningenTonen = oefeningen.Checked; Vul(); } };
                filters.Controls.Add(oefeningen);
            }

            acties.Dock = DockStyle.Bottom;
            acties.AutoSize = true;
            // Column 0 takes the remaining width for the wrapping left row. Column 1 autosizes for
            // buttons that VoegKnopToe adds with rechts set.
            acties.ColumnCount = 2;
            acties.Padding = new Padding(0, 6, 0, 6);
            acties.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            acties.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actiesLinks.AutoSize = true;
            actiesLinks.FlowDirection = FlowDirection.LeftToRight;
            actiesLinks.WrapContents = true;
            actiesLinks.Margin = Padding.Empty;

            herinner.Text = Tekst("SR_CONFIRM_HERINNER", "Herinnering klaarzetten...");
            Knop(herinner);
            herinner.Click += (se, ev) => Herinnering();
            intrekken.Text = Tekst("SR_CONFIRM_INTREKKEN", "Verzoek intrekken...");
            Knop(intrekken);
            intrekken.Click += (se, ev) => Intrekken();
            verslag.Text = Tekst("SR_CONFIRM_PDF_OPSLAAN", "Pdf van deze reactie opslaan...");
            Knop(verslag);
            verslag.Click += (se, ev) => VerslagOpslag.Een(FindForm(), Gekozen());
            alleVerslagen.Text = Tekst("SR_CONFIRM_EXPORT", "Overzicht exporteren...");
            Knop(alleVerslagen);
            // Exports Zichtbaar, meaning the rows that match the current status filter, in the
            // order of the list.
            alleVerslagen.Click += (se, ev) => VerslagOpslag.Exporteren(FindForm(), Zichtbaar());
            tekenblad.Text = Tekst("SR_CONFIRM_TEKENBLAD_OPENEN", "Tekenblad openen");
            Knop(tekenblad);
            // Hidden until ToonDetail finds an accepted request whose signature sheet file exists.
            tekenblad.Visible = false;
            tekenblad.Click += (se, ev) =>
            {
                Wachtwoordportaal.Bevestiging h = Gekozen();
                // The file check is repeated at click time because the file may have been removed
                // after ToonDetail ran.
                if (h != null && File.Exists(h.TekenbladPad))
                {
                    // If the file cannot be opened, the exception text is shown in the detail
                    // label instead.
                    try { Process.Start(h.TekenbladPad); }
                    catch (Exception ex) { ToonMelding(ex.Message); }
                }
            };
            tip.SetToolTip(verslag, Tekst("SR_CONFIRM_PDF_TIP", "Een pdf van deze reactie voor uw dossier, gemaakt op dit moment."));
            tip.SetToolTip(alleVerslagen, Tekst("SR_CONFIRM_EXPORT_TIP", "De verzendingen die nu in de lijst staan als bestand voor Excel, voor uw dossier. Evriza bewaart een reactie 14 dagen nadat SendReady haar heeft opgehaald; het dossier is van uw kantoor."));
            actiesLinks.Controls.Add(herinner);
            actiesLinks.Controls.Add(intrekken);
            actiesLinks.Controls.Add(verslag);
            actiesLinks.Controls.Add(alleVerslagen);
            actiesLinks.Controls.Add(tekenblad);
            acties.Controls.Add(actiesLinks, 0, 0);

            onder.Dock = DockStyle.Bottom;
            onder.Height = 170;
            onder.Padding = new Padding(0, 4, 0, 0);
            Label opmerkingKop = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 2),
                Text = Tekst("SR_CONFIRM_OPMERKING", "Opmerking van de ontvanger:")
            };
            opmerking.Multiline = true;
            opmerking.ReadOnly = true;
            opmerking.ScrollBars = ScrollBars.Vertical;
            opmerking.Dock = DockStyle.Fill;
            opmerking.BackColor = SystemColors.Window;
            detail.Dock = DockStyle.Bottom;
            detail.AutoSize = true;
            detail.ForeColor = Color.DimGray;
            detail.Padding = new Padding(0, 4, 0, 0);
            // The fill box is added first and the header label last. Docking lays out the
            // later-added controls first, so the box fills the space left between the header and
            // the detail line.
            onder.Controls.Add(opmerking);
            onder.Controls.Add(detail);
            onder.Controls.Add(opmerkingKop);

            lijst.View = View.Details;
            lijst.FullRowSelect = true;
            lijst.HideSelection = false;
            lijst.MultiSelect = false;
            lijst.Dock = DockStyle.Fill;
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_DOC", "Document"), 260);
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_KLANT", "Klant"), 220);
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_VERSIE", "Versie"), 55);
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_VERZONDEN", "Verzonden"), 120);
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_STATUS", "Status"), 250);
            lijst.Columns.Add(Tekst("SR_CONFIRM_COL_GEREAGEERD", "Gereageerd"), 120);
            // Keeps the plain header texts, so Vul can add the sort arrow without arrows piling up
            // on later calls.
            kolNamen = new string[lijst.Columns.Count];
            for (int i = 0; i < kolNamen.Length; i++) kolNamen[i] = lijst.Columns[i].Text;
            lijst.ColumnClick += (s, e) =>
            {
                // A second click on the same column reverses the order. A new column starts
                // ascending, except the two date columns, which start descending.
                if (e.Column == sortKolom) sortOplopend = !sortOplopend;
                else { sortKolom = e.Column; sortOplopend = e.Column != KolVerzonden && e.Column != KolGereageerd; }
                Vul();
            };
            // De details volgen de gekozen regel.
            lijst.SelectedIndexChanged += (se, ev) => ToonDetail();
            // After a resize, the explorer column widths are recomputed, and the list scrolls back
            // to the top if every row now fits.
            lijst.Resize += (s, e) => { Kolommen(); BovenaanAlsHetPast(); };

            midden.Dock = DockStyle.Fill;
            midden.Padding = new Padding(0);
            midden.Controls.Add(lijst);

            // Eerst gedokte besturing, daarna het gevulde paneel: middenin blijft de lijst over.
            Controls.Add(leeg);
            Controls.Add(uitleg);
            Controls.Add(filters);
            Controls.Add(kop);
            Controls.Add(acties);
            Controls.Add(onder);
            Controls.Add(midden);
            midden.BringToFront();

            Resize += (s, e) =>
            {
                // A maximum width lets these autosized labels wrap instead of growing wider than
                // the control. The floor is 100 pixels.
                foreach (Label l in new[] { kop, uitleg, leeg })
                    l.MaximumSize = new Size(Math.Max(100, ClientSize.Width), 0);
                // De knoppenrij: links de lijstknoppen, rechts de vaste knoppen (in acties).
                int rechts = 0;
                // Adds up the width and margins of the right-hand buttons. With a client width of
                // 900 and one right button 120 wide with 8 margin, the left row may use 900 − 0 −
                // 128 − 8 = 764.
                foreach (Control c in acties.Controls)
                    if (c != actiesLinks) rechts += c.Width + c.Margin.Horizontal;
                actiesLinks.MaximumSize = new Size(Math.Max(200, ClientSize.Width - acties.Padding.Horizontal - rechts - 8), 0);
            };
        }

        /// <summary>Terug naar de bovenste regel als alle regels passen en er toch iets boven het scherm zit.</summary>
        private void BovenaanAlsHetPast()
        {
            try
            {
                if (!lijst.IsHandleCreated || lijst.Items.Count == 0) return;
                Rectangle eerste = lijst.Items[0].Bounds;
                int boven = lijst.TopItem != null ? lijst.TopItem.Bounds.Top : eerste.Top;
                // The height of all rows is estimated from the first row's height. With 20-pixel
                // rows, 5 items, a top of 0 and a client height of 150, 100 ≤ 150, so if row 2 is
                // at the top the list scrolls back to row 0.
                if (boven + lijst.Items.Count * eerste.Height <= lijst.ClientSize.Height
                    && (lijst.TopItem == null || lijst.TopItem.Index > 0))
                    lijst.EnsureVisible(0);
                lijst.Invalidate();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Minimale hoogte: de zichtbare bediening plus ruimte voor vijf regels van de lijst.</summary>
        public int MinimaleHoogte
        {
            get
            {
                // De besturing staat gedockt en schikt dus zelf; pas daarna kloppen de afmetingen.
                PerformLayout();
                int bediening = Padding.Vertical;
                foreach (Control c in new Control[] { kop, filters, uitleg, leeg, acties, onder })
                    if (c.Visible) bediening += c.Height + c.Margin.Vertical;
                if (Compact) return bediening;
                // Without rows, the default row height is 22 pixels at 96 DPI, scaled: at 144 DPI
                // that gives 33.
                int rij = lijst.Items.Count > 0 ? lijst.Items[0].Bounds.Height : (int)(22 * Beeld.Dpi(this) / 96F);
                // Space for the column header (30 scaled), five rows and 4 pixels. With 300 for
                // the controls at 96 DPI: 300 + 30 + 110 + 4 = 444.
                return bediening + (int)(30 * Beeld.Dpi(this) / 96F) + 5 * rij + 4;
            }
        }

        /// <summary>
        /// A null value becomes empty, and an empty label is hidden so it takes no docked space.
        /// </summary>
        public string Kop { get { return kop.Text; } set { kop.Text = value ?? ""; kop.Visible = kop.Text.Length > 0; } }

        public string Uitleg { get { return uitleg.Text; } set { uitleg.Text = value ?? ""; uitleg.Visible = uitleg.Text.Length > 0; } }

        public int OpmerkingHoogte { get { return onder.Height; } set { onder.Height = value; } }

        /// <summary>Een extra knop onder de lijst, links of rechts.</summary>
        public void VoegKnopToe(Button b, bool rechts)
        {
            Knop(b);
            // A right-hand button goes into cell (1, 0) of the action table, next to the wrapping
            // left row.
            if (rechts) acties.Controls.Add(b, 1, 0);
            else actiesLinks.Controls.Add(b);
        }

        public static void Knop(Button b)
        {
            // Gives every action button the same autosize, minimum height, padding and right
            // margin.
            b.AutoSize = true; b.AutoSizeMode = AutoSizeMode.GrowAndShrink; b.MinimumSize = new Size(0, 30); b.Padding = new Padding(10, 0, 10, 0); b.Margin = new Padding(0, 0, 8, 0);
        }

        private HashSet<string> adressen;
        private bool bezig;

        public void ToonAdressen(IEnumerable<string> lijstAdressen)
        {
            // Addresses are compared case-insensitively. A null argument removes the address
            // filter.
            adressen = lijstAdressen == null ? null : new HashSet<string>(lijstAdressen, StringComparer.OrdinalIgnoreCase);
            // With an address filter, practice sends are never kept just because nothing else is
            // left.
            oefeningAlsEnige = lijstAdressen == null;
            bezig = true;
            // Resets to "all" under bezig, so the radio handler does not reload and Vul runs once
            // at the end.
            try { filter = ""; filterKnop[""].Checked = true; }
            finally { bezig = false; }
            Kolommen();
            Vul();
        }

        private void Kolommen()
        {
            // Only the explorer view sizes its columns to the width. The other view keeps the
            // widths set in the constructor.
            if (!verkenner || lijst.Columns.Count < 6) return;
            float f = Beeld.Dpi(this) / 96f;
            int datum = (int)(118 * f), versie = (int)(56 * f);
            // The fixed columns are subtracted, and the rest is split 26:20:22 over document,
            // client and status. At 96 DPI with a width of 900 and a 17-pixel scrollbar, breed =
            // 591, giving 225, 173 and 191.
            int breed = Math.Max((int)(240 * f), lijst.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2 * datum - versie);
            // With exactly one address, the client column gets weight 0 and is hidden. Document
            // and status then share the width: 320 and 270 in the example above.
            bool een = adressen != null && adressen.Count == 1;
            double w0 = 26, w1 = een ? 0 : 20, w4 = 22, som = w0 + w1 + w4;
            lijst.Columns[0].Width = (int)(breed * w0 / som);
            lijst.Columns[1].Width = (int)(breed * w1 / som);
            lijst.Columns[2].Width = versie;
            lijst.Columns[3].Width = datum;
            lijst.Columns[4].Width = (int)(breed * w4 / som);
            lijst.Columns[5].Width = datum;
        }

        public void Vul()
        {
            items = Wachtwoordportaal.ConfirmLijst();
            // A missing email is compared as empty text, so such rows are dropped unless the set
            // contains an empty entry.
            if (adressen != null) items.RemoveAll(x => !adressen.Contains(x.Email ?? ""));
            int oefeningen = 0;
            // True also when the list is empty, because Exists then finds nothing.
            bool alleenOefeningen = oefeningAlsEnige && !items.Exists(x => !Wachtwoordportaal.IsOefening(x));
            // Practice sends are removed in the explorer, or when the checkbox is off, unless they
            // are all there is. The request named by toonToken is always kept, and the removed
            // count feeds the checkbox caption.
            if ((verkenner || !oefeningenTonen) && !alleenOefeningen)
                oefeningen = items.RemoveAll(x => Wachtwoordportaal.IsOefening(x) && x.Token != toonToken);
            if (!verkenner)
            {
                // The checkbox is shown while it is on, or while something is hidden by it.
                this.oefeningen.Visible = oefeningenTonen || oefeningen > 0;
                this.oefeningen.Text = oefeningen > 0
                    ? string.Format(Tekst("SR_CONFIRM_OEFENINGEN_N", "Demo en proefritten tonen ({0})"), oefeningen)
                    : Tekst("SR_CONFIRM_OEFENINGEN", "Demo en proefritten tonen");
            }
            Aantal = items.Count;
            // The whole filtered list is sorted, so Zichtbaar and the export follow the on-screen
            // order.
            Sorteer(items, sortKolom, sortOplopend);
            for (int i = 0; i < kolNamen.Length && i < lijst.Columns.Count; i++)
                lijst.Columns[i].Text = kolNamen[i] + (i == sortKolom ? (sortOplopend ? "  ▲" : "  ▼") : "");

            foreach (KeyValuePair<string, RadioButton> kv in filterKnop)
            {
                // The "all" count leaves out withdrawn requests, matching what "all" shows. Counts
                // are taken before the status filter, so every button shows its own total.
                int aantal = kv.Key == "" ? items.FindAll(x => x.Status != "ingetrokken").Count : items.FindAll(x => x.Status == kv.Key).Count;
                kv.Value.Text = (kv.Key == "" ? Tekst("SR_CONFIRM_ALLE", "Alle") : Wachtwoordportaal.ConfirmStatusTekst(kv.Key)) + " (" + aantal + ")";
            }

            bool wel = houder != null && adressen == null;
            foreach (Control b in bediening) b.Visible = wel;
            // An empty explorer list without owner buttons shows only the empty message, and the
            // other panels are hidden.
            bool leegMetHulp = verkenner && Aantal == 0 && !wel;
            Compact = leegMetHulp;
            leeg.Visible = leegMetHulp;
            filters.Visible = midden.Visible = onder.Visible = acties.Visible = !leegMetHulp;

            // The selected token is remembered so the same request stays selected after the rows
            // are rebuilt.
            string gekozenToken = lijst.SelectedItems.Count > 0 ? lijst.SelectedItems[0].Tag as string : null;
            lijst.BeginUpdate();
            lijst.Items.Clear();
            foreach (Wachtwoordportaal.Bevestiging b in items)
            {
                if (filter.Length > 0 && b.Status != filter) continue;
                // The "all" view leaves out withdrawn requests. They appear only under their own
                // filter button.
                if (filter.Length == 0 && b.Status == "ingetrokken") continue;
                ListViewItem li = new ListViewItem(b.Bestand);
                li.Tag = b.Token;
                li.SubItems.Add(b.Email);
                li.SubItems.Add(b.Versie.ToString()); li.SubItems.Add(Lokaal(b.Verzonden));
                // An accepted request whose signing outcome is "goed" shows the text for status
                // "getekend" instead.
                string statustekst = b.Status == "akkoord" && b.TekenUitkomst == "goed"
                    ? Wachtwoordportaal.ConfirmStatusTekst("getekend")
                    : Wachtwoordportaal.ConfirmStatusTekst(b.Status);
                li.SubItems.Add(statustekst);
                li.SubItems.Add(Lokaal(b.Gereageerd));
                if (b.Status == "vervangen" || b.Status == "ingetrokken") li.ForeColor = Color.Gray;
                else if (b.Status == "akkoord") li.ForeColor = Color.FromArgb(26, 127, 55);
                else if (b.Status == "niet_akkoord" || b.Status == "afgewezen") li.ForeColor = Color.Firebrick;
                else if (b.Status == "niet_geregistreerd") li.ForeColor = Color.Firebrick;
                // Restores the selection remembered before the rows were cleared.
                if (gekozenToken != null && b.Token == gekozenToken) li.Selected = true;
                lijst.Items.Add(li);
            }
            lijst.EndUpdate();
            BovenaanAlsHetPast();
            // The placeholder row has no Tag, so Gekozen returns null for it and the action
            // buttons stay disabled.
            if (lijst.Items.Count == 0)
                lijst.Items.Add(new ListViewItem(Tekst("SR_CONFIRM_GEEN", "Nog geen bevestigingen.")) { ForeColor = Color.Gray });
            ToonDetail();
            // The handler is copied to a local before the null check and the call.
            EventHandler h = Gewijzigd;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>UTC uit het portaal (2026-05-12 12:04 UTC) in lokale tijd.</summary>
        internal static string Lokaal(string utc)
        {
            DateTime u;
            // Only the first 16 characters are parsed, as UTC "yyyy-MM-dd HH:mm", so trailing text
            // is ignored. 12:04 UTC in a UTC+2 zone shows as 14:04. Text that cannot be parsed is
            // returned unchanged, and null becomes empty.
            if (utc != null && utc.Length >= 16 && DateTime.TryParseExact(utc.Substring(0, 16), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out u))
                return u.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
            return utc ?? "";
        }

        /// <summary>Sorteervolgorde van de status: openstaande verzoeken eerst.</summary>
        private static int StatusRang(string status)
        {
            // Lower ranks sort first when ascending. "niet_geregistreerd" and "open" share rank 0,
            // and unknown statuses come last.
            switch (status)
            {
                case "niet_geregistreerd": return 0;
                case "open": return 0;
                case "niet_akkoord": return 1;
                case "afgewezen": return 2;
                case "akkoord": return 3;
                case "vervangen": return 4;
                case "ingetrokken": return 5;
                default: return 6;
            }
        }

        /// <summary>Kolom waarop gesorteerd wordt; standaard Verzonden, de nieuwste bovenaan.</summary>
        private static int sortKolom = 3;

        /// <summary>Volgorde van de lijst; datums worden als tekst vergeleken.</summary>
        internal static void Sorteer(List<Wachtwoordportaal.Bevestiging> lijst, int kolom, bool oplopend)
        {
            StringComparer tekst = StringComparer.CurrentCultureIgnoreCase;
            lijst.Sort((a, b) =>
            {
                int c = 0;
                switch (kolom)
                {
                    // Names compare case-insensitively in the current culture. Null is treated as
                    // empty.
                    case 0: c = tekst.Compare(a.Bestand ?? "", b.Bestand ?? ""); break;
                    case 1: c = tekst.Compare(a.Email ?? "", b.Email ?? ""); break;
                    case 2: c = a.Versie.CompareTo(b.Versie); break;
                    // Date text in the "yyyy-MM-dd HH:mm" form sorts chronologically when compared
                    // ordinally.
                    case 3: c = string.CompareOrdinal(a.Verzonden ?? "", b.Verzonden ?? ""); break;
                    case 4: c = StatusRang(a.Status).CompareTo(StatusRang(b.Status)); break;
                    case 5:
                        // Wie nog niet heeft gereageerd, staat in beide volgordes achteraan.
                        bool anl = string.IsNullOrEmpty(a.Gereageerd), bnl = string.IsNullOrEmpty(b.Gereageerd);
                        // This returns before the direction is applied, so requests without a
                        // reaction stay last both ascending and descending.
                        if (anl != bnl) return anl ? 1 : -1;
                        c = string.CompareOrdinal(a.Gereageerd ?? "", b.Gereageerd ?? "");
                        break;
                }
                // Reversing the sign after the comparison flips the chosen column's order. The
                // tie-breakers below are not affected.
                if (!oplopend) c = -c;
                // Bij gelijke waarde: de nieuwste verzending eerst, daarna op token.
                if (c == 0) c = string.CompareOrdinal(b.Verzonden ?? "", a.Verzonden ?? "");
                if (c == 0) c = string.CompareOrdinal(a.Token ?? "", b.Token ?? "");
                return c;
            });
        }

        private static bool sortOplopend;
        private readonly string[] kolNamen;

        private List<Wachtwoordportaal.Bevestiging> Zichtbaar()
        {
            // Uses the same status rule as the row loop in Vul, so it returns exactly the requests
            // that are listed.
            return items.FindAll(b => filter.Length > 0 ? b.Status == filter : b.Status != "ingetrokken");
        }

        private Wachtwoordportaal.Bevestiging Gekozen()
        {
            if (lijst.SelectedItems.Count == 0) return null;
            // The row is mapped back to its request through the token in Tag. The placeholder row
            // has none, so this returns null.
            string token = lijst.SelectedItems[0].Tag as string;
            if (token == null) return null;
            return items.Find(x => x.Token == token);
        }

        private void ToonDetail()
        {
            Wachtwoordportaal.Bevestiging b = Gekozen();
            opmerking.Text = b == null ? "" : b.Opmerking;
            List<string> regels = new List<string>();
            if (b != null && b.Gebruiker.Length > 0)
                regels.Add(Tekst("SR_CONFIRM_DOOR", "Verzonden door") + " " + b.Gebruiker);
            if (b != null && b.Herinnerd.Length > 0)
                regels.Add(Tekst("SR_CONFIRM_HERINNERD", "herinnerd op") + " " + b.Herinnerd);
            if (b != null && b.Status == "ingetrokken")
                regels.Add(string.Format(Tekst("SR_CONFIRM_INGETROKKEN_DOOR", "ingetrokken op {0} door {1}"), Lokaal(b.Ingetrokken), b.IngetrokkenDoor));
            string tekenen = b != null && b.Status == "akkoord" ? Wachtwoordportaal.ConfirmTekenTekst(b) : "";
            if (tekenen.Length > 0) regels.Add(tekenen);
            // The detail parts are joined with a dot separator. Nothing selected gives an empty
            // line.
            detail.Text = string.Join("  ·  ", regels);
            tekenblad.Visible = b != null && b.Status == "akkoord" && !string.IsNullOrEmpty(b.TekenbladPad) && File.Exists(b.TekenbladPad);
            herinner.Enabled = b != null && b.Status == "open";
            intrekken.Enabled = b != null && b.Status == "open";
            // A pdf needs a 64-character hash and a recorded reaction time.
            verslag.Enabled = b != null && (b.Hash ?? "").Length == 64 && (b.Gereageerd ?? "").Length > 0;
            alleVerslagen.Enabled = Zichtbaar().Count > 0;
        }

        /// <summary>
        /// Empty messages are ignored. The text stays until the next ToonDetail overwrites it.
        /// </summary>
        public void ToonMelding(string m) { if (!string.IsNullOrEmpty(m)) detail.Text = m; }

        private void Intrekken()
        {
            Wachtwoordportaal.Bevestiging b = Gekozen();
            // Only open requests can be withdrawn. Cancelling the confirmation returns without
            // contacting the portal.
            if (b == null || b.Status != "open") return;
            if (MessageBox.Show(this,
                    string.Format(Tekst("SR_CONFIRM_INTREKKEN_VRAAG", "Het verzoek om een bevestiging van {0} aan {1} intrekken?\n\nDe ontvanger hoeft dan niet meer te reageren; de link zegt dat ook. Het verzoek blijft zichtbaar onder Ingetrokken."), b.Bestand, b.Email),
                    Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            Cursor = Cursors.WaitCursor;
            string melding;
            // This call runs on the UI thread under a wait cursor.
            bool ok = Wachtwoordportaal.ConfirmIntrekken(b.Token, out melding);
            Cursor = Cursors.Default;
            // On failure, the portal's message is shown and the list is not reloaded.
            if (!ok) { MessageBox.Show(this, melding, Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Vul();
        }

        private void Herinnering()
        {
            Wachtwoordportaal.Bevestiging b = Gekozen();
            // The status is not checked here. The button is enabled only for open requests.
            if (b == null) return;
            string onderwerp = string.Format(Tekst("SR_CONFIRM_HERINNER_ONDERWERP", "Herinnering: {0}"), b.Bestand);
            string tekst = string.Format(Tekst("SR_CONFIRM_HERINNER_TEKST", "Beste ontvanger,\n\nOp {0} stuurde ik u het document {1}. Wilt u laten weten of u het gelezen heeft en of u ermee akkoord bent? Dat kan via deze link:\n{2}\n\nMet vriendelijke groet,"), Lokaal(b.Verzonden), b.Bestand, Wachtwoordportaal.ConfirmLink(b));
            string naam = (FB.ds.usernamlong ?? "").Trim();
            // The user name, when not blank, is added on its own line under the closing.
            if (naam.Length > 0) tekst += Environment.NewLine + naam;
            try
            {
                // Subject and body are escaped for the mailto URI. The mail client opens with a
                // prepared message and nothing is sent from here.
                Process.Start(new ProcessStartInfo("mailto:" + b.Email + "?subject=" + Uri.EscapeDataString(onderwerp) + "&body=" + Uri.EscapeDataString(tekst)) { UseShellExecute = true });
                // The reminder is recorded only after the mail client started without an
                // exception. Vul then shows it in the detail line.
                Wachtwoordportaal.ConfirmHerinnerd(b.Token);
                Vul();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Tekst("TITSENDREADY", "Evriza SendReady"));
            }
        }

        /// <summary>
        /// Every visible string goes through VwoForm.TekstVoor with its key and a fallback text.
        /// </summary>
        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}
