/*
 * Builds and runs parts of the main form: the signature-set list and its status link, the CC and
 * BCC rows that keep fixed copy addresses for each chosen address, a search popup for picking copy
 * addresses, and guided tour pages. The copy rows track which address an edit belongs to through
 * kopieAdres and kopieOpenVoor, so an edit is saved only under the address it was typed for.
 * uiBezig is raised while code fills controls itself, so those fills are not taken as user edits.
 * The Confirm trial is followed by a WinForms timer that fetches on a pool thread and returns to
 * the UI thread with BeginInvoke before the tour page with the reaction is shown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

using ObneVio;
using TalbeNia;

namespace RalviTra
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Rebuilds the set list and keeps the choice: an explicit kies wins, otherwise the current
        /// selection is kept. Entry 0 is always the none entry, meaning the toolbar choice applies.
        /// uiBezig marks the refill as driven by code.
        /// </summary>
        private void VulHandtekeningsets(string kies = null)
        {
            if (cbHset == null) return;
            string koos = kies ?? GekozenHandtekeningset();
            uiBezig = true;
            cbHset.BeginUpdate();
            cbHset.Items.Clear();
            cbHset.Items.Add(Tekst("SR_HSET_GEEN", "(geen - de keuze in de werkbalk geldt)"));
            foreach (string n in Handtekeningsets.Keuzelijst())
                cbHset.Items.Add(n);
            cbHset.EndUpdate();
            // An empty choice gives -1, and IndexOf also gives -1 for a set that is no longer
            // listed. For example, a removed set name gives -1, which is not above 0, so the none
            // entry is selected.
            int pos = koos.Length > 0 ? cbHset.Items.IndexOf(koos) : -1;
            cbHset.SelectedIndex = pos > 0 ? pos : 0;
            // The list is enabled only when at least one real set exists besides the none entry.
            cbHset.Enabled = cbHset.Items.Count > 1;
            uiBezig = false;
            // The status link is refreshed after the selection has settled. The screen is redrawn
            // only once kaartSjabloon has been built.
            WerkTekenStandBij();
            if (kaartSjabloon != null)
                WerkSchermBij();
        }

        private string GekozenHandtekeningset()
        {
            // Returns "" when there is no combo box, when the none entry is selected (index 0), or
            // when nothing is selected (-1). Callers therefore test Length == 0 instead of null.
            return cbHset == null || cbHset.SelectedIndex <= 0 ? "" : cbHset.SelectedItem.ToString();
        }

        private void WerkTekenStandBij()
        {
            if (lnkTekenStand == null) return;
            Tekenopslag opslag = Tekenopslag.UitRegister();
            string set = GekozenHandtekeningset();
            // Without a set a fixed routing text is shown. With a set, the summary combines the
            // resolved set with the Tekenopslag loaded by UitRegister.
            if (set.Length == 0)
                lnkTekenStand.Text = Tekst("SR_HSET_STAND_ROUTE", "Werkbalk of lint beslist; zonder set doen alleen de tags mee");
            else
                lnkTekenStand.Text = Handtekeningsets.Samenvatting(Handtekeningsets.Oplossen(set, null), opslag);
        }

        /// <summary>
        /// Shrinks label14's font in 0.5 pt steps, from 11 down to 8, until the text fits the
        /// client width minus S(8). The loop stops at 8 without measuring, so 8 is the floor even
        /// if the text still does not fit. For example, text that first fits at 10 pt is tried at
        /// 11 and 10.5, then breaks at 10.
        /// </summary>
        private void PasLabelFontAan()
        {
            if (label14 == null || label14.Width <= 0) return;
            float grootte = 11f;
            for (; grootte > 8f; grootte -= 0.5f)
            {
                using (Font proef = new Font("Segoe UI Semibold", grootte))
                {
                    if (TextRenderer.MeasureText(label14.Text, proef).Width <= label14.ClientSize.Width - S(8))
                        break;
                }
            }
            // A new font is assigned only when the size actually changed. The 0.01 tolerance
            // absorbs float rounding.
            if (Math.Abs(label14.Font.Size - grootte) > 0.01f)
                label14.Font = new Font("Segoe UI Semibold", grootte);
        }

        /// <summary>
        /// The CC row sits at y and the BCC row 28 below it. Each row has a 40-wide prefix, a text
        /// box, a 2 gap and a 26-wide pick button at the right edge. For example, with binnen 300
        /// the box is 300-40-26-2 = 232 wide and the button starts at pad+274.
        /// </summary>
        private void MaakKopieRegels(Panel kaart, int pad, int binnen, int y)
        {
            lblCc = MaakPrefix(kaart, "CC:", pad, y, 40);
            tbCc = MaakKopieVak(kaart, pad + 40, y, binnen - 40 - 26 - 2, Tekst("SR_CC_VAST", "Altijd in kopie bij dit adres (zichtbaar in de brief)"));
            btnCcKies = MaakKiesKnop(kaart, pad + binnen - 26, y, tbCc);
            lblBcc = MaakPrefix(kaart, "BCC:", pad, y + 28, 40);
            tbBcc = MaakKopieVak(kaart, pad + 40, y + 28, binnen - 40 - 26 - 2, Tekst("SR_BCC_VAST", "Altijd onzichtbaar in kopie bij dit adres (niet in de PDF)"));
            btnBccKies = MaakKiesKnop(kaart, pad + binnen - 26, y + 28, tbBcc);
        }

        /// <summary>
        /// The label stays empty until WerkKopieInfoBij fills it. AutoEllipsis cuts off text that
        /// overflows the two-line height.
        /// </summary>
        private void MaakKopieInfo(Panel kaart, int pad, int binnen, int y)
        {
            lblKopieInfo = new Label();
            lblKopieInfo.SetBounds(S(pad), S(y), S(binnen), S(44));
            lblKopieInfo.Font = new Font("Segoe UI", 8.5f);
            lblKopieInfo.ForeColor = KleurZacht;
            lblKopieInfo.AutoSize = false;
            lblKopieInfo.AutoEllipsis = true;
            kaart.Controls.Add(lblKopieInfo);
        }

        /// <summary>
        /// Each button is bound to its own text box, so the popup it opens adds the chosen address
        /// to that box only. TabStop is off, so tabbing moves between the boxes.
        /// </summary>
        private Button MaakKiesKnop(Panel kaart, int x, int y, TextBox vak)
        {
            Button knop = new Button();
            knop.SetBounds(S(x), S(y), S(26), S(24));
            knop.Text = "▾";
            knop.FlatStyle = FlatStyle.Flat;
            knop.FlatAppearance.BorderColor = KleurRand;
            knop.BackColor = KleurVlak;
            knop.ForeColor = KleurTekst;
            knop.Cursor = Cursors.Hand;
            knop.TabStop = false;
            _tipKopie.SetToolTip(knop, Tekst("SR_KOPIE_KIES", "Kies uit de adreslijst"));
            knop.Click += delegate { ToonAdreskeuze(knop, vak); };
            kaart.Controls.Add(knop);
            return knop;
        }

        private static bool KiesVerkenner()
        {
            // een keuze uit het startvenster gaat voor; bepaalt of Form1 de verkennerindeling opbouwt
            if (IndelingVanStart != null)
                FB.winivar("SendReady", "Indeling", IndelingVanStart);
            return FB.linivar("SendReady", "Indeling", "verkenner") != "kaarten";
        }
        public Control Aanwijzen(string kort)
        {
            // Only "conf" is answered. The visible folder link is preferred over the button, and
            // null comes back when neither is visible or for any other key.
            if (kort != "conf") return null;
            // Klaar voor Confirm: een map als die zichtbaar is (verkenner), anders de knop
            if (vkLnkNieuw != null && vkLnkNieuw.Visible) return vkLnkNieuw;
            if (vkKnopNieuw != null && vkKnopNieuw.Visible) return vkKnopNieuw;
            return null;
        }

        /// <summary>
        /// Extra onboardingroutes (Startstap.Actie): rsr voor slim versturen, rcf voor versturen met akkoord.
        /// </summary>
        public Startstap.Actie Extra(string kort)
        {
            // "rcf" gets the consent tour. Every key other than "rsr" and "rcf" yields null.
            if (kort == "rcf")
                return RondleidingAkkoord();
            if (kort != "rsr")
                return null;
            // routeSet is empty when no set was stored, and then no tree node is searched for.
            string routeSet = FB.linivar("Onboarding", "RsrSet", "");
            // Evaluated when the page is shown, not now. In the explorer layout it first selects
            // the node "set/i/<routeSet>" and points at the mail view if the set page became
            // visible. Otherwise it falls back to the visible template card, or to an empty array.
            Func<Control[]> langs = () =>
            {
                if (verkenner && boom != null)
                {
                    // de set uit het label in de boom kiezen
                    TreeNode set = routeSet != "" ? Zoek("set/i/" + routeSet) : null;
                    if (set != null)
                    {
                        boom.SelectedNode = set;
                        VkKies(set);
                    }
                    if (pgSet != null && pgSet.Visible)
                        return new Control[] { vkMailVb };
                }
                return kaartSjabloon != null && kaartSjabloon.Visible
                    ? new Control[] { kaartSjabloon } : new Control[0];
            };
            // Points at the label bar in the explorer layout, or at the address card when it is
            // visible in the card layout. Otherwise nothing is highlighted.
            Func<Control[]> naarLabel = () => (verkenner && vkLabelBalk != null)
                ? new Control[] { vkLabelBalk }
                : (kaartAdres != null && kaartAdres.Visible) ? new Control[] { kaartAdres } : new Control[0];
            return new Startstap.Actie
            {
                Kop = Tekst("STARTSTAP_RSR_KOP", "Rondleiding: slim versturen"),
                Eerste = 2, Totaal = 4,
                Paginas = new[]
                {
                    new Startstap.Pagina { Velden = langs, Tekst =
                        string.Format(Tekst("STARTSTAP_RSR_3", "Dit is SendReady. Hier staat de tekst van de mail die je net kreeg: hij hoort bij de set uit het label, \"{0}\". De aanhef uit de brief komt op de plek van de aanhefcode, en de naam van de PDF op die van de bijlage. Elke set kan een eigen tekst hebben, bijvoorbeeld een voor facturen en een voor offertes."), routeSet) },
                    new Startstap.Pagina { Velden = naarLabel, Tekst =
                        Tekst("STARTSTAP_RSR_4", "Voor je eigen documenten: kies links een adres, dan staat hier het label dat je bovenaan je document zet, met Kopiëren erbij. In Word kies je het adres in het lint SendReady. Sleep het document daarna op het mailvak of druk het af naar Evriza PDF. Een vast wachtwoord voor een adres vul je bij dat adres in. Wil je dat je ontvanger het wachtwoord zelf kiest? Dat laat de rondleiding vertrouwelijk versturen zien.") +
                        (FB.linivar("Onboarding", "RsrDemo", "") == "1"
                            ? " " + Tekst("STARTSTAP_RSR_4_DEMO", "De proef liep met de demoset. Zet je eigen briefpapier in een set (de route briefpapier in Aan de slag), dan krijgen je mails dat briefpapier.") : "")
                      , Stand = true }
                }
            };
        }

        /// <summary>
        /// One page, which points at whichever Confirm button is visible in the current layout. The
        /// text gets no addition when feature 11 is licensed; otherwise it gets either the pilot
        /// text or the trial text.
        /// </summary>
        private Startstap.Actie RondleidingAkkoord()
        {
            Startstap.Actie actie = new Startstap.Actie();
            actie.Kop = Tekst("STARTSTAP_RCF_KOP", "Rondleiding: versturen met akkoord");
            actie.Paginas = new[]
            {
                new Startstap.Pagina { Velden = () => btnConfirm != null && btnConfirm.Visible
                        ? new Control[] { btnConfirm }
                        : (vkKnopConfirm != null && vkKnopConfirm.Visible) ? new Control[] { vkKnopConfirm } : new Control[0],
                    Tekst = Tekst("STARTSTAP_RCF_1", "Met Confirm zet SendReady een link in je mail. Je klant leest het document en kiest akkoord, niet akkoord of afgewezen, eventueel met een opmerking; zonder account. Die reactie komt hier in Bevestigingen, waar ook je collega's met hetzelfde adres haar zien. Je richt het in met Klaar voor Confirm; daar loopt deze rondleiding verder.") +
                        (ObneVio.FB.license_feature11 ? ""
                            : ObneVio.FB.ConfirmPilotAanbod() ? " " + Tekst("STARTSTAP_RCF_1_PILOT", "Confirm draait nu als besloten pilot bij een klein aantal kantoren en staat nog niet op je licentie: de knop laat zien hoe je je aanmeldt.")
                            : " " + Tekst("STARTSTAP_RCF_1_PROEF", "Confirm werkt via de server van Evriza en staat nog niet op je licentie: de knop start eerst de proef, en daarvoor vraagt Evriza je e-mailadres.")),
                    Knop = Tekst("STARTSTAP_RCF_OPEN", "Open Klaar voor Confirm"),
                    Doe = () =>
                    {
                        // Stops here when ConfirmZekerstellen reports false. Otherwise the tour
                        // window is closed before the Confirm start form opens its own tour.
                        if (!ConfirmZekerstellen())
                            return;
                        Startstapvenster venster = Startstapvenster.Van(this);
                        if (venster != null)
                            venster.Close();
                        ConfirmStartForm.ToonRondleiding(this);
                    } }
            };
            return actie;
        }

        /// <summary>
        /// De bevestigingen in beeld brengen.
        /// </summary>
        internal void ToonBevestigingen()
        {
            // All exceptions are swallowed, so ProefritTonen can call this without risk of an
            // exception escaping.
            try
            {
                // In the card layout the Bevestigingen button is clicked through code instead of
                // selecting a tree node.
                if (!verkenner)
                {
                    // kaartenindeling: via de knop Bevestigingen
                    if (btnConfirm != null)
                        btnConfirm.PerformClick();
                    return;
                }
                // In the explorer layout the "conf" node is selected and VkKies is also called
                // directly. Nothing happens when the node is not found.
                TreeNode map = Zoek("conf");
                if (map != null)
                {
                    boom.SelectedNode = map;
                    this.VkKies(map);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Volgt de proefrit van Confirm en toont de reactie zodra die binnen is.
        /// </summary>
        internal void ProefritVolgen()
        {
            try
            {
                // geen proefrit meer: opruimen
                if (!ObneVio.Wachtwoordportaal.ProefritNogTonen() || !ObneVio.Wachtwoordportaal.ConfirmAan())
                {
                    if (proefritTimer != null) proefritTimer.Stop();
                    return;
                }
                // de reactie is al binnen: meteen tonen
                if (ObneVio.Wachtwoordportaal.ProefritReactieBinnen())
                {
                    ProefritTonen();
                    return;
                }
                if (!ObneVio.Wachtwoordportaal.ProefritRecent())
                    return;
                // The first fetch runs at once instead of waiting a full 10 seconds for the first
                // tick.
                ProefritKijken();
                // The timer is created once and reused, so repeated calls do not add more Tick
                // handlers.
                if (proefritTimer == null)
                {
                    proefritTimer = new System.Windows.Forms.Timer();
                    proefritTimer.Interval = 10000;     // elke 10 seconden, zie ProefritKijken
                    proefritTimer.Tick += delegate
                    {
                        if (DateTime.Now > proefritTot || !ObneVio.Wachtwoordportaal.ProefritNogTonen())
                        {
                            proefritTimer.Stop();
                            return;
                        }
                        ProefritKijken();
                    };
                }
                // Every call moves the deadline to 30 minutes from now. For example, calls at
                // minute 0 and minute 20 keep polling until minute 50, after which the next tick
                // stops the timer.
                proefritTot = DateTime.Now.AddMinutes(30);
                proefritTimer.Start();
            }
            catch (Exception ex)
            {
                ObneVio.Wachtwoordportaal.Log("proefrit volgen: " + ex.Message);
            }
        }

        /// <summary>
        /// Polling and showing wait while a Confirm start form or any modal window is open. This
        /// keeps the tour from popping over such a window.
        /// </summary>
        private static bool AnderVensterOpen()
        {
            foreach (Form venster in Application.OpenForms)
                if (venster is ConfirmStartForm || venster.Modal)
                    return true;
            return false;
        }

        private void ProefritKijken()
        {
            // proefritBezig allows only one fetch at a time. It is cleared on the UI thread after
            // the fetch, or in the catch when BeginInvoke itself throws.
            if (proefritBezig || AnderVensterOpen())
                return;
            proefritBezig = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string melding;
                    // The result and the message are not used. A failed fetch is swallowed so that
                    // the UI step below still runs.
                    ObneVio.Wachtwoordportaal.ConfirmOphalen(out melding);
                }
                catch (Exception) { }
                try
                {
                    if (!this.IsDisposed)
                        this.BeginInvoke(new Action(delegate
                        {
                            proefritBezig = false;
                            // StartBijwerken runs before the reaction check, on the UI thread.
                            ObneVio.Wachtwoordportaal.StartBijwerken();
                            if (ObneVio.Wachtwoordportaal.ProefritReactieBinnen())
                                ProefritTonen();
                        }));
                }
                catch (Exception) { proefritBezig = false; }
            });
        }

        private void ProefritTonen()
        {
            // Checked again because this can be reached from the timer path after the situation
            // changed. The trial is marked as shown and the timer stopped before any window work.
            if (!ObneVio.Wachtwoordportaal.ProefritNogTonen() || AnderVensterOpen())
                return;
            ObneVio.Wachtwoordportaal.ZetProefritGetoond();
            if (proefritTimer != null) proefritTimer.Stop();
            try
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                Activate();
            }
            catch (Exception) { }
            ToonBevestigingen();
            // In the card layout this stops after the confirmations are shown. The tour page needs
            // the explorer layout and vkConfirm.
            if (!verkenner || vkConfirm == null)
                return;
            // Selects the row that belongs to the trial's token, so the page can point at that
            // row.
            vkConfirm.Kies(ObneVio.Wachtwoordportaal.ProefritToken());
            Startstap.Pagina beeld = new Startstap.Pagina { Velden = () => new Control[] { vkConfirm.Lijst },
                Tekst = Tekst("STARTSTAP_RCF_BINNEN", "Je reactie op de proefrit is binnen: dit is de gekozen regel. Zo komt de reactie van je klant straks ook binnen, hier en bij het adres van die klant. Kies een regel om de opmerking te lezen; met de knoppen onder de lijst bewaar je hem als pdf in je dossier."),
                Stand = true, GeenVorige = true };
            // When no default has been chosen yet, the plain page is replaced by a choice page.
            // Its two buttons store true or false and then replace the page in the open tour
            // window with the matching confirmation.
            if (!ObneVio.Wachtwoordportaal.ConfirmStandaardGekozen())
            {
                Action<bool> kies = delegate(bool standaard)
                {
                    ObneVio.Wachtwoordportaal.ZetConfirmStandaard(standaard);
                    Startstapvenster venster = Startstapvenster.Van(this);
                    if (venster != null)
                        venster.ToonPagina(new Startstap.Pagina { Velden = () => new Control[] { vkConfirm.Lijst },
                            Tekst = standaard
                                ? Tekst("STARTSTAP_RCF_6_ALTIJD", "Bewaard: elk document met een TO:-label krijgt de vraag om akkoord. Wil je het voor een document niet, zet er dan CONFIRM:nee in. In de bevestigingen van SendReady zie je per document wat de klant koos.")
                                : Tekst("STARTSTAP_RCF_6_ALLEEN", "Bewaard: de vraag om akkoord komt alleen bij een document met CONFIRM:ja. In de bevestigingen van SendReady zie je per document wat de klant koos."),
                            Stand = true, GeenVorige = true }, true);
                };
                beeld = new Startstap.Pagina { Velden = () => new Control[] { vkConfirm.Lijst },
                    Tekst = Tekst("STARTSTAP_RCF_5", "Rond. Je reactie is binnen; zo komt die van je klant ook binnen. Nu de keuze: komt de vraag om akkoord bij elk document dat je met een TO:-label verstuurt, of alleen als je er CONFIRM:ja in zet? Per briefpapierset kun je het later anders kiezen."),
                    Knop = Tekst("STARTSTAP_RCF_ALTIJD", "Bij elk document"), Doe = () => kies(true),
                    Knop2 = Tekst("STARTSTAP_RCF_ALLEEN", "Alleen met CONFIRM:ja"), Doe2 = () => kies(false),
                    Stand = false, GeenVorige = true };
            }
            Startstap.Actie actie = new Startstap.Actie();
            actie.Kop = Tekst("STARTSTAP_RCF_KOP", "Rondleiding: versturen met akkoord");
            actie.Paginas = new[] { beeld };
            Startstapvenster.Toon(this, "rcf", null, actie);
        }

        /// <summary>
        /// Built lazily on first use by ToonAdreskeuze and reused afterwards. Search box, list and
        /// empty-list label are kept in fields for KiesFilter and KiesGekozen.
        /// </summary>
        private void MaakKiesPopup()
        {
            Panel vlak = new Panel();
            vlak.BackColor = KleurVlak;
            vlak.Padding = new Padding(S(6));
            _kiesZoek = new TextBox();
            _kiesZoek.Font = this.Font;
            _kiesZoek.Dock = DockStyle.Top;
            Panel marge = new Panel();       // rand tussen zoekvak en lijst: de gerande lijst ligt anders direct tegen het zoekvak
            marge.Dock = DockStyle.Top;
            marge.Height = S(6);
            marge.BackColor = KleurVlak;
            _kiesLijst = new ListBox();
            _kiesLijst.Font = this.Font;
            _kiesLijst.Dock = DockStyle.Fill;
            _kiesLijst.BorderStyle = BorderStyle.FixedSingle;   // scherpe rand: de gewone lijstrand viel weg in het lichte vlak
            _kiesLijst.IntegralHeight = false;
            _kiesLeeg = new Label();
            _kiesLeeg.Dock = DockStyle.Fill;
            _kiesLeeg.ForeColor = KleurZacht;
            _kiesLeeg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            _kiesLeeg.Visible = false;
            vlak.Controls.Add(_kiesLijst); // de vullende vakken eerst, zodat zoekvak en marge
            vlak.Controls.Add(_kiesLeeg);  // bovenaan liggen
            vlak.Controls.Add(marge);
            vlak.Controls.Add(_kiesZoek);
            vlak.Size = new Size(S(360), S(284));
            // A wParam of 1 keeps the hint visible while the box has focus. Reading Handle creates
            // the window if needed, and a failure only loses the hint.
            try { SendMessage(_kiesZoek.Handle, 0x1501, (IntPtr)1, Tekst("SR_KOPIE_ZOEK", "Zoek op naam, bedrijf of adres...")); }   // EM_SETCUEBANNER
            catch (Exception) { }
            ToolStripControlHost host = new ToolStripControlHost(vlak);
            host.Margin = Padding.Empty;
            host.Padding = Padding.Empty;
            host.AutoSize = false;
            // Without a fixed size the host would shrink to the panel's small natural size.
            host.Size = vlak.Size;              // de host pakt anders de kleine natuurlijke maat van het vlak
            _kiesPopup = new ToolStripDropDown();
            _kiesPopup.Padding = Padding.Empty;
            // AutoClose closes the popup on a click outside it or when focus leaves it.
            _kiesPopup.AutoClose = true;
            _kiesPopup.Items.Add(host);
            _kiesPopup.Opened += delegate { _kiesZoek.Focus(); };
            // The popup is not a child of the form, so it is disposed explicitly when the form
            // closes.
            this.FormClosed += delegate { _kiesPopup.Dispose(); };
            _kiesZoek.TextChanged += delegate { KiesFilter(); };
            _kiesZoek.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Arrow keys in the search box move the list selection, so typing and picking need
                // no mouse. The index is clamped: Down from -1 goes to 0, and Up at 0 stays at 0.
                if (e.KeyCode == Keys.Down && _kiesLijst.Items.Count > 0)
                {
                    _kiesLijst.SelectedIndex = Math.Min(_kiesLijst.Items.Count - 1, _kiesLijst.SelectedIndex + 1);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Up && _kiesLijst.Items.Count > 0)
                {
                    _kiesLijst.SelectedIndex = Math.Max(0, _kiesLijst.SelectedIndex - 1);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps the Enter key from reaching the text box as input.
                    KiesGekozen();
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    _kiesPopup.Close();
                    e.Handled = true;
                }
            };
            _kiesLijst.DoubleClick += delegate { KiesGekozen(); };
            _kiesLijst.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    KiesGekozen();
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    _kiesPopup.Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Kies-popup onder de knop: alle adressen uit de lijst behalve het gekozen adres; wat al in het vak staat valt af.
        /// Dubbelklik en Enter kiezen; typen filtert op naam, bedrijf of adres.
        /// </summary>
        private void ToonAdreskeuze(Button knop, TextBox vak)
        {
            // The popup is created on first use. _kiesVak records which box the chosen address
            // goes into.
            if (_kiesPopup == null)
                MaakKiesPopup();
            _kiesVak = vak;
            _kiesAlle.Clear();
            foreach (object rij in Profiles.Items)
            {
                string volledig = rij.ToString();
                // The address is the text before the first ';' of a profile row. Empty addresses
                // and the address now being edited (kopieAdres, compared case-insensitively) are
                // skipped, so an address cannot be put in copy of itself.
                string adres = volledig.Split(new char[] { ';' })[0].Trim();
                if (adres.Length == 0 || string.Equals(adres, kopieAdres, StringComparison.OrdinalIgnoreCase))
                    continue;
                Wachtwoordportaal.AdresGegevens gg = Wachtwoordportaal.Gegevens(volledig);
                string weergave = gg.Weergave();
                // Zoek holds the lower-cased address, name and company in one string, so a single
                // Contains test in KiesFilter matches any of the three.
                _kiesAlle.Add(new Keuzeadres
                {
                    Adres = adres,
                    Tekst = (weergave.Length > 0 ? weergave + "  -  " + adres : adres),
                    Zoek = (adres + " " + gg.Naam + " " + gg.Bedrijf).ToLowerInvariant()
                });
            }
            // Sorted on the shown text with the current culture, ignoring case, so entries with a
            // name sort by name.
            _kiesAlle.Sort(delegate(Keuzeadres a, Keuzeadres b) { return string.Compare(a.Tekst, b.Tekst, StringComparison.CurrentCultureIgnoreCase); });
            _kiesZoek.Text = "";
            KiesFilter();
            // The negative x offset aligns the popup's right edge with the button's right edge,
            // just below the button.
            _kiesPopup.Show(knop, new Point(knop.Width - _kiesPopup.Width, knop.Height));
            _kiesZoek.Focus();
        }

        private void KiesFilter()
        {
            if (_kiesLijst == null || _kiesVak == null)
                return;
            // Addresses already in the box are hidden. The box text is split on ';', trimmed and
            // compared case-insensitively, so "A; b" hides both entries.
            HashSet<string> in_kopie = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string d in _kiesVak.Text.Split(new char[] { ';' }))
                if (d.Trim().Length > 0)
                    in_kopie.Add(d.Trim());
            // The search term is lower-cased the same way as Zoek, which makes the substring test
            // case-insensitive.
            string zoek = _kiesZoek.Text.Trim().ToLowerInvariant();
            _kiesLijst.BeginUpdate();
            _kiesLijst.Items.Clear();
            foreach (Keuzeadres a in _kiesAlle)
                if (!in_kopie.Contains(a.Adres) && (zoek.Length == 0 || a.Zoek.Contains(zoek)))
                    _kiesLijst.Items.Add(a);
            _kiesLijst.EndUpdate();
            if (_kiesLijst.Items.Count > 0)
                _kiesLijst.SelectedIndex = 0;
            // The empty message tells apart a list with no other addresses at all from a search
            // that found nothing. The label is shown only when the list is empty.
            _kiesLeeg.Text = _kiesAlle.Count == 0
                ? Tekst("SR_KOPIE_GEEN", "Geen andere adressen in de lijst")
                : Tekst("SR_KOPIE_NIETS", "Geen adres gevonden");
            _kiesLeeg.Visible = _kiesLijst.Items.Count == 0;
            _kiesLijst.Visible = _kiesLijst.Items.Count > 0;
        }

        private void KiesGekozen()
        {
            Keuzeadres gekozen = _kiesLijst.SelectedItem as Keuzeadres;
            if (gekozen == null || _kiesVak == null)
                return;
            // Trailing semicolons and spaces are removed before appending. For example, "a; "
            // becomes "a", and picking b gives "a; b".
            string voor = _kiesVak.Text.Trim().TrimEnd(new char[] { ';' }).Trim();
            _kiesVak.Text = voor.Length > 0 ? voor + "; " + gekozen.Adres : gekozen.Adres;
            // Setting Text fires the box's TextChanged, which marks the edit as pending for
            // kopieAdres. That is why BewaarOpenKopie then actually saves.
            BewaarOpenKopie();                  // meteen bewaren
            _kiesZoek.Text = "";                // volgend adres kiezen: weer de hele lijst
            KiesFilter();
            _kiesZoek.Focus();
        }

        private Label MaakPrefix(Panel kaart, string tekst, int x, int y, int breedte)
        {
            Label prefix = new Label();
            prefix.SetBounds(S(x), S(y), S(breedte), S(24));
            prefix.Text = tekst;
            prefix.Font = new Font("Segoe UI Semibold", 9.75f);
            prefix.ForeColor = KleurTekst;
            prefix.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            prefix.AutoSize = false;
            kaart.Controls.Add(prefix);
            return prefix;
        }

        /// <summary>
        /// Every edit that is not made by code marks the current address as having a pending
        /// change. Leaving the box or pressing Enter saves it.
        /// </summary>
        private TextBox MaakKopieVak(Panel kaart, int x, int y, int breedte, string hint)
        {
            TextBox vak = new TextBox();
            vak.SetBounds(S(x), S(y), S(breedte), S(24));
            vak.Font = this.Font;
            kaart.Controls.Add(vak);
            try { SendMessage(vak.Handle, 0x1501, (IntPtr)1, hint); }   // EM_SETCUEBANNER
            catch (Exception) { }
            _tipKopie.SetToolTip(vak, Tekst("SR_KOPIE_TIP", "Wordt bij dit adres onthouden en met het label meegekopieerd, één regel per adres. Scheid meerdere adressen met een puntkomma."));
            vak.TextChanged += delegate
            {
                if (!uiBezig && kopieAdres.Length > 0)
                    kopieOpenVoor = kopieAdres;
            };
            vak.Leave += delegate { BewaarOpenKopie(); };
            vak.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // SuppressKeyPress keeps Enter out of the single-line box.
                    e.SuppressKeyPress = true;
                    BewaarOpenKopie();
                }
            };
            return vak;
        }

        /// <summary>
        /// Saves only when the pending edit belongs to the address still being edited. If the
        /// address changed in the meantime, the pending mark is dropped without saving.
        /// </summary>
        private void BewaarOpenKopie()
        {
            if (tbCc == null || kopieOpenVoor == null) return;
            if (!string.Equals(kopieOpenVoor, kopieAdres, StringComparison.OrdinalIgnoreCase))
            {
                kopieOpenVoor = null;
                return;
            }
            kopieOpenVoor = null;
            // Invalid entries are collected before the save. BewaarKopie then runs either way.
            List<string> ongeldig = new List<string>(Labelkopie.Ongeldig(tbCc.Text));
            ongeldig.AddRange(Labelkopie.Ongeldig(tbBcc.Text));
            BewaarKopie();
            // With invalid entries a warning lists them, and the boxes are neither normalised nor
            // followed by start_timer.
            if (ongeldig.Count > 0)
            {
                ChangeSaved.Waarschuw(string.Format(Tekst("SR_KOPIE_ONGELDIG", "Geen e-mailadres, niet bewaard: {0}"), string.Join(", ", ongeldig.ToArray())));
                return;
            }
            // Normalising rewrites the boxes under uiBezig, so the rewrite does not mark a new
            // pending edit.
            uiBezig = true;
            foreach (TextBox vak in new TextBox[] { tbCc, tbBcc })
            {
                string netjes = Labelkopie.Normaliseer(vak.Text);
                if (netjes != vak.Text)
                    vak.Text = netjes;
            }
            uiBezig = false;
            start_timer();
        }

        private void BewaarKopie()
        {
            if (tbCc == null || kopieAdres.Length == 0) return;
            Labelkopie.Bewaar(kopieAdres, tbCc.Text, tbBcc.Text);
            WerkKopieInfoBij(true);
        }

        private void WerkKopieBij(bool adresGekozen)
        {
            if (tbCc == null) return;
            // With an address chosen, emaillst must have a selected item. Without one the address
            // is "", which clears and disables the copy rows.
            string adres = adresGekozen ? emaillst.SelectedItem.ToString() : "";
            if (!string.Equals(adres, kopieAdres, StringComparison.OrdinalIgnoreCase))
            {
                // Pending edits are saved while kopieAdres still names the old address. Switching
                // kopieAdres first would make BewaarOpenKopie discard them.
                BewaarOpenKopie();
                kopieAdres = adres;
                string cc = null, bcc = null;
                Labelkopie.Lees(adres, out cc, out bcc);
                // The earlier uiBezig is restored instead of cleared, because this may run while a
                // caller has already raised the flag.
                bool was = uiBezig;
                uiBezig = true;
                tbCc.Text = cc;
                tbBcc.Text = bcc;
                uiBezig = was;
            }
            tbCc.Enabled = tbBcc.Enabled = adresGekozen;
            if (btnCcKies != null)
                btnCcKies.Enabled = btnBccKies.Enabled = adresGekozen;
            lblCc.ForeColor = lblBcc.ForeColor = adresGekozen ? KleurTekst : KleurZacht;
            WerkKopieInfoBij(adresGekozen);
        }

        private void WerkKopieInfoBij(bool adresGekozen)
        {
            if (lblKopieInfo == null) return;
            // Both parts come out of Labelkopie.Normaliseer, and a part is left out when it is
            // empty. For example, only a CC of "a" gives "+ CC: a", and both parts give two lines.
            string cc = adresGekozen ? Labelkopie.Normaliseer(tbCc.Text) : "";
            string bcc = adresGekozen ? Labelkopie.Normaliseer(tbBcc.Text) : "";
            if (cc.Length == 0 && bcc.Length == 0)
            {
                lblKopieInfo.Text = Tekst("SR_KOPIE_INFO_LEEG", "Vaste CC of BCC voor een adres stel je in bij stap 1.");
                lblKopieInfo.ForeColor = KleurZacht;
            }
            else
            {
                lblKopieInfo.Text = (cc.Length > 0 ? "+ CC: " + cc : "")
                    + (cc.Length > 0 && bcc.Length > 0 ? Environment.NewLine : "")
                    + (bcc.Length > 0 ? "+ BCC: " + bcc : "");
                lblKopieInfo.ForeColor = KleurTekst;
            }
        }

        private string KlembordTekst()
        {
            // Without a chosen address, or before the copy rows exist, only the label text is
            // copied. Otherwise Labelkopie.Klembord combines the label with the CC and BCC boxes.
            if (tbCc == null || kopieAdres.Length == 0)
                return label14.Text;
            return Labelkopie.Klembord(label14.Text, tbCc.Text, tbBcc.Text);
        }

    }
}
