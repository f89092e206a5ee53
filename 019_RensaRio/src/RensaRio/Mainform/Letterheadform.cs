/*
 * Two WinForms panels edit per-set letterhead options and save each change as it is made, and a
 * static helper runs page coverage analysis on PDF pages. LetterheadSignBlok edits digital
 * signing: a checkbox, a certificate list and a reason. It reads the available certificates on a
 * thread-pool thread and matches them to the stored thumbprint before saving through
 * SetOndertekening. LetterheadGeavanceerdBlok is a collapsible panel for the filename suffix,
 * protection passwords and permission flags, which it saves through SetBeveiliging. Both panels
 * save nothing until Toon has bound a set name, and both fill their controls under a _vullen flag
 * so that loading a set never writes it back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ObneVio;
using TalbeNia.Signing;
using DebenuPDFLibraryDLL1611;
using PageCoverage = TalbeNia.PageCoverage;


namespace RensaRio
{
    /// <summary>
    /// Signing block: a checkbox, a certificate list and a reason field for one set, with a status
    /// line whose text depends on the read state and the current choice.
    /// </summary>
    public sealed class LetterheadSignBlok : Panel
    {
        /// <summary>
        /// Set to true as soon as a read starts. Later Toon calls then reselect from the list
        /// already read through KiesUitLijst instead of reading again, and only Verversen forces a
        /// new read.
        /// </summary>
        private bool _kaartGelezen;
        /// <summary>
        /// True while a background read runs. LeesKaart returns at once while it is set, and
        /// ZetStatus shows the reading text.
        /// </summary>
        private bool _kaartBezig;
        /// <summary>
        /// Set by ProbeerSendReady so that the next read to finish saves once more with the
        /// certificate now known. It is reset right before that save.
        /// </summary>
        private bool _bewaarNaLezen;
        /// <summary>
        /// True while code fills the controls itself. The change handlers then skip saving, so
        /// loading a set never writes it back.
        /// </summary>
        private bool _vullen;

        //Vraagt de hoofdvorm om eerst de open tekst te bewaren.
        public Func<bool> VoorBewaren;

        /// <summary>
        /// Raised after every save that actually reaches SetOndertekening.Bewaar.
        /// </summary>
        public event EventHandler Gewijzigd;

        private readonly CheckBox _aan = new CheckBox();

        private readonly Label _lblCert = new Label();

        private readonly ComboBox _cert = new ComboBox();

        private readonly Label _lblReden = new Label();

        private readonly TextBox _reden = new TextBox();

        private readonly Label _status = new Label();

        private readonly Button _verversen = new Button();

        /// <summary>
        /// Kept in the same order as _cert.Items, so a combo index maps directly to an entry here.
        /// </summary>
        private List<Pkcs11Certificaat> _certificaten = new List<Pkcs11Certificaat>();

        /// <summary>
        /// Name of the set being edited. It is empty until Toon is called, and Bewaar does nothing
        /// while it is empty.
        /// </summary>
        private string _set = "";

        /// <summary>
        /// Lays out the controls at fixed pixel positions in a 520×150 panel and wires each edit to
        /// a save. The certificate is saved on index change, the reason when its box loses focus,
        /// and the checkbox through VinkjeGewijzigd.
        /// </summary>
        public LetterheadSignBlok()
        {
            Size = new Size(520, 150);

            _aan.SetBounds(0, 0, 515, 20);
            _aan.CheckedChanged += delegate { VinkjeGewijzigd(); };

            _lblCert.SetBounds(18, 26, 90, 18);

            _cert.DropDownStyle = ComboBoxStyle.DropDownList;
            _cert.SetBounds(110, 23, 300, 21);
            _cert.SelectedIndexChanged += delegate { if (!_vullen) Bewaar(); };

            _verversen.SetBounds(416, 22, 90, 23);

            _lblReden.SetBounds(18, 54, 90, 18);

            _reden.SetBounds(110, 51, 300, 21);
            _reden.Leave += delegate { if (!_vullen) Bewaar(); };

            _status.SetBounds(18, 80, 490, 64);
            _status.ForeColor = Color.FromArgb(115, 115, 125);

            Controls.AddRange(new Control[] { _aan, _lblCert, _cert, _verversen, _lblReden, _reden, _status });
            // Starts a new background read. The button is disabled while a read runs, and
            // LeesKaart ignores the call in any case.
            _verversen.Click += delegate { LeesKaart(); };

            // Captions come only from Vertaal, so the controls have no text before this call.
            Vertaal();
        }

        /// <summary>
        /// Looks up the translation for the key and falls back to the built-in Dutch text when the
        /// lookup returns null or an empty string.
        /// </summary>
        private static string T(string sleutel, string terugval)
        {
            string vertaling = Lang.Get(sleutel);
            return string.IsNullOrEmpty(vertaling) ? terugval : vertaling;
        }

        public void Vertaal()
        {
            _aan.Text = T("lh_sign_on", "Documenten van deze set digitaal ondertekenen (met certificaat)");
            _lblCert.Text = T("lh_sign_cert", "Certificaat");
            _lblReden.Text = T("lh_sign_reason", "Reden");
            _verversen.Text = T("lh_sign_refresh", "Verversen");
        }

        //Met de instelling Signing/SetOptie = 0 blijft het blok weg.
        public static bool Zichtbaar
        {
            // Any exception while reading the setting leaves the block visible. A missing setting
            // defaults to "1", so only an explicit "0" hides it.
            get
            {
                try { return FB.linivar("Signing", "SetOptie", "1") != "0"; }
                catch (Exception) { return true; }
            }
        }

        /// <summary>
        /// Binds the block to a set and loads its stored state under _vullen, so setting Checked
        /// and Text here does not save. The first call starts a card read; later calls only
        /// reselect from the certificates already read.
        /// </summary>
        public void Toon(string setNaam, bool bewerkbaar)
        {
            _set = setNaam ?? "";
            _vullen = true;
            try
            {
                _aan.Checked = SetOndertekening.AanRuw(_set);
                _reden.Text = SetOndertekening.Reden(_set);

                if (!_kaartGelezen) LeesKaart();
                else KiesUitLijst();

                // Disabling the panel also disables every child control, so a set that may not be
                // edited shows read-only.
                Enabled = bewerkbaar;
                ZetStatus();
            }
            finally { _vullen = false; }
        }

        //Het lezen van de kaart gebeurt op de achtergrond, zodat het venster
        // intussen bruikbaar blijft.
        private void LeesKaart()
        {
            // Guards against overlapping reads; a second call during a read does nothing.
            if (_kaartBezig) return;
            _kaartBezig = true;
            // Marked as read before the result arrives, so a Toon call during the read goes to
            // KiesUitLijst instead of starting a read.
            _kaartGelezen = true;
            // The list and the refresh button stay disabled until the result is posted back.
            _cert.Enabled = _verversen.Enabled = false;
            ZetStatus();

            // Captured here, on the calling UI thread, so the worker can post the result back to
            // it. A new WindowsFormsSynchronizationContext is created when none is installed.
            SynchronizationContext ui = SynchronizationContext.Current
                                        ?? new WindowsFormsSynchronizationContext();
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                List<Pkcs11Certificaat> gevonden = new List<Pkcs11Certificaat>();
                // Any failure while reading yields an empty list, which ZetStatus reports as no
                // card found.
                try { gevonden = KaartOndertekening.Beschikbaar(); }
                catch (Exception) { }
                try
                {
                    // Controls may only be touched on the UI thread, so everything after the read
                    // runs through Post.
                    ui.Post(delegate
                    {
                        // The panel may have been closed during the read, in which case the result
                        // is dropped.
                        if (IsDisposed) return;
                        _kaartBezig = false;
                        _cert.Enabled = _verversen.Enabled = true;
                        VulCertificaten(gevonden);
                        // Een eerste "aanzetten" werd gemist terwijl de kaart nog las; nu
                        // het certificaat bekend is, gewoon opnieuw bewaren.
                        if (_bewaarNaLezen)
                        {
                            _bewaarNaLezen = false;
                            Bewaar();
                        }
                    }, null);
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Rebuilds the combo from a fresh read and selects the certificate whose thumbprint
        /// matches the stored one, ignoring case. The automatic choice is made under _vullen, so it
        /// is not saved at once, but the next Bewaar picks up the selected index. _vullen is
        /// restored to its earlier value rather than cleared, so a call from inside Toon keeps
        /// suppressing saves.
        /// </summary>
        private void VulCertificaten(List<Pkcs11Certificaat> gevonden)
        {
            string opgeslagen = SetOndertekening.Vingerafdruk(_set);
            bool oud = _vullen;
            _vullen = true;
            try
            {
                _cert.Items.Clear();
                _certificaten = gevonden ?? new List<Pkcs11Certificaat>();
                // Each item shows the certificate name and its expiry date as day-month-year.
                foreach (Pkcs11Certificaat c in _certificaten)
                    _cert.Items.Add(c.Naam + "  —  " + c.Certificaat.NotAfter.ToString("dd-MM-yyyy"));

                int kies = -1;
                for (int i = 0; i < _certificaten.Count; i++)
                {
                    string vinger = _certificaten[i].Certificaat.Thumbprint;
                    if (!string.IsNullOrEmpty(opgeslagen) && vinger != null &&
                        vinger.Equals(opgeslagen, StringComparison.OrdinalIgnoreCase))
                    { kies = i; break; }
                }
                // With no stored match and exactly one certificate, that one is taken. For
                // example, an empty stored thumbprint and a single certificate gives index 0; two
                // certificates leave the list unselected.
                if (kies < 0 && _certificaten.Count == 1) kies = 0;
                if (kies >= 0) _cert.SelectedIndex = kies;
            }
            finally { _vullen = oud; ZetStatus(); }
        }

        /// <summary>
        /// Uses the same matching as VulCertificaten, but on the list already read. Without a
        /// match, and with a count other than one, it sets index -1, which clears a selection left
        /// over from the previous set.
        /// </summary>
        private void KiesUitLijst()
        {
            string opgeslagen = SetOndertekening.Vingerafdruk(_set);
            bool oud = _vullen;
            _vullen = true;
            try
            {
                int kies = -1;
                for (int i = 0; i < _certificaten.Count; i++)
                {
                    string vinger = _certificaten[i].Certificaat.Thumbprint;
                    if (!string.IsNullOrEmpty(opgeslagen) && vinger != null &&
                        vinger.Equals(opgeslagen, StringComparison.OrdinalIgnoreCase))
                    { kies = i; break; }
                }
                if (kies < 0 && _certificaten.Count == 1) kies = 0;
                _cert.SelectedIndex = kies;
            }
            finally { _vullen = oud; ZetStatus(); }
        }

        /// <summary>
        /// Picks one status text in priority order: reading, then no certificates, then signing
        /// switched on with no certificate stored or selected, and finally a general hint that
        /// depends on the checkbox.
        /// </summary>
        private void ZetStatus()
        {
            if (_kaartBezig)
            {
                _status.ForeColor = Color.FromArgb(115, 115, 125);
                _status.Text = T("LH_SIGN_READING",
                    "Kaart of USB-token wordt gelezen...");
                return;
            }
            if (_certificaten.Count == 0)
            {
                // This colour is used only for the two messages that ask the user to act; the
                // others use the muted grey.
                _status.ForeColor = Color.FromArgb(168, 76, 0);
                _status.Text = T("lh_sign_nocard",
                    "Geen kaart of USB-token gevonden. Steek hem erin en klik op Verversen; " +
                    "zonder certificaat kan er niet ondertekend worden.");
                return;
            }
            string gekozen = SetOndertekening.Vingerafdruk(_set);
            // A stored thumbprint counts as a choice even when that certificate is not in the
            // current list.
            if (_aan.Checked && string.IsNullOrEmpty(gekozen) && _cert.SelectedIndex < 0)
            {
                _status.ForeColor = Color.FromArgb(168, 76, 0);
                _status.Text = T("lh_sign_pickcert", "Kies nog welk certificaat er moet tekenen.");
                return;
            }
            _status.ForeColor = Color.FromArgb(115, 115, 125);
            _status.Text = _aan.Checked
                ? T("lh_sign_hint_on2", "Elk document van deze set wordt ondertekend, met tijdstempel. De pincode Bij slepen wordt de pincode één keer per reeks gevraagd; via Word of de printer één keer per document.")
                : T("lh_sign_hint_off", "Ondertekenen met een certificaat bewijst wie het document maakte - dat is iets anders dan een handtekening als afbeelding. Het gebeurt als laatste stap, ná briefpapier en beveiliging.");
        }

        //Ondertekenen hoort bij SendReady. Zonder die functie gaat het vinkje weer uit
        //en volgt uitleg, in plaats van dat documenten stilzwijgend ongetekend uitkomen.
        private void VinkjeGewijzigd()
        {
            // Ignores changes made by code under _vullen, including the revert below.
            if (_vullen) return;
            // Switching on is refused when MagOndertekenen returns false. The box is unticked
            // again and an explanation is shown, so the set is never saved as signed.
            if (_aan.Checked && !SetOndertekening.MagOndertekenen())
            {
                // The revert runs under _vullen so that it does not re-enter this method and save.
                _vullen = true;
                try { _aan.Checked = false; }
                finally { _vullen = false; }
                ToonSendReadyMelding();
                ZetStatus();
                return;
            }
            Bewaar();
            ZetStatus();
        }

        //Legt uit dat ondertekenen bij SendReady hoort en biedt, waar de licentie dat
        //toelaat, aan het te proberen. "Meer informatie" komt altijd.
        private void ToonSendReadyMelding()
        {
            // The offer code comes from FB. An exception leaves it empty, so only the base text
            // and the information button appear.
            string aanbod = "";
            try
            {
                FB.Get_license_info();
                aanbod = FB.SendReadyAanbod();
            }
            catch (Exception) { aanbod = ""; }

            string tekst = T("lh_sign_needsr",
                "Digitaal ondertekenen is een functie van Evriza PDF SendReady. Daarmee " +
                "gaat elk document van deze set ondertekend en van een tijdstempel voorzien " +
                "de deur uit, zonder dat u er per document iets voor doet.");
            // Each of the three known offer codes adds its own paragraph. With no offer, an extra
            // paragraph from FB is added only when the licence class reports that no places are
            // left.
            if (aanbod == "14") tekst += Environment.NewLine + Environment.NewLine
                                         + T("lh_sign_try14_text", "U kunt SendReady tijdens uw proefperiode meenemen. Dat is een eenmalige keuze.");
            else if (aanbod == "30") tekst += Environment.NewLine + Environment.NewLine
                                         + T("lh_sign_try30_text", "Bij uw licentie hoort een eenmalige proefperiode van 30 dagen SendReady.");
            else if (aanbod == "plek") tekst += Environment.NewLine + Environment.NewLine
                                         + T("lh_sign_plek_text", "SendReady zit in uw licentie en er is een SendReady-plek vrij.");
            else if (EvrizaCloudLicense.SendReadyPlekkenVol()) tekst += Environment.NewLine + Environment.NewLine
                                         + FB.SendReadyPlekVolTekst();

            using (Form venster = new Form())
            {
                venster.Text = T("lh_sign_needsr_title", "Evriza PDF SendReady");
                venster.FormBorderStyle = FormBorderStyle.FixedDialog;
                venster.StartPosition = FormStartPosition.CenterParent;
                venster.MinimizeBox = false;
                venster.MaximizeBox = false;
                venster.ShowInTaskbar = false;
                venster.BackColor = Color.White;
                // Only the three offer codes get the extra button. The dialog is then 210 px high
                // instead of 170, and the label 130 px instead of 90.
                bool proberen = aanbod == "14" || aanbod == "30" || aanbod == "plek";
                venster.ClientSize = new Size(520, proberen ? 210 : 170);

                Label lbl = new Label { Text = tekst, Bounds = new Rectangle(16, 16, 488, proberen ? 130 : 90) };
                venster.Controls.Add(lbl);

                // Buttons sit 52 px above the bottom edge: at y 158 with an offer and at y 118
                // without.
                int onderkant = venster.ClientSize.Height - 52;
                Button sluiten = new Button { Text = T("lh_sign_close", "Sluiten"), Bounds = new Rectangle(416, onderkant, 88, 30), DialogResult = DialogResult.Cancel };
                Button meer = new Button { Text = T("lh_sign_more", "Meer informatie"), Bounds = new Rectangle(308, onderkant, 100, 30) };
                meer.Click += delegate
                {
                    // A failure to open the information link is ignored; the dialog still closes.
                    try { System.Diagnostics.Process.Start(SetOndertekening.MeerInfoUrl()); }
                    catch (Exception) { }
                    venster.DialogResult = DialogResult.OK; // sluit alleen dit venster
                };
                venster.Controls.AddRange(new Control[] { meer, sluiten });
                if (proberen)
                {
                    Button nemen = new Button
                    {
                        Text = aanbod == "plek" ? T("lh_sign_plek", "Neem een SendReady-plek")
                               : aanbod == "30" ? T("lh_sign_try30", "30 dagen proberen")
                               : T("lh_sign_try14", "Meenemen in mijn proefperiode"),
                        Bounds = new Rectangle(16, onderkant, 240, 30)
                    };
                    nemen.Click += delegate { ProbeerSendReady(venster); };
                    venster.Controls.Add(nemen);
                    // Enter triggers the offer button when it is shown and otherwise the
                    // information button; Escape maps to Sluiten.
                    venster.AcceptButton = nemen;
                }
                else
                {
                    venster.AcceptButton = meer;
                }
                venster.CancelButton = sluiten;
                // Shown modally with FindForm as owner; the using block disposes the dialog and
                // its buttons afterwards.
                venster.ShowDialog(FindForm());
            }
        }

        //Activeert SendReady en zet het vinkje meteen aan.
        private void ProbeerSendReady(Form venster)
        {
            // Called only from the offer button in the dialog built by ToonSendReadyMelding, which
            // it closes after a successful activation.
            string antwoord;
            bool gelukt = false;
            // An exception counts as failure, and its message is shown as the reason.
            try { gelukt = FB.SendReadyAanbodActiveer(out antwoord); }
            catch (Exception ex) { antwoord = ex.Message; }

            if (!gelukt)
            {
                MessageBox.Show(venster,
                    T("lh_sign_try_failed", "Het is niet gelukt de proefperiode te starten.") +
                    (string.IsNullOrEmpty(antwoord) ? "" : Environment.NewLine + Environment.NewLine + antwoord),
                    T("lh_sign_needsr_title", "Evriza PDF SendReady"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SetOndertekening.HerlaadLicentie();
            MessageBox.Show(venster,
                T("lh_sign_try_ok", "SendReady staat aan. U kunt nu documenten van deze set laten ondertekenen."),
                T("lh_sign_needsr_title", "Evriza PDF SendReady"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);

            // Set under _vullen so that VinkjeGewijzigd does not repeat its licence check; Bewaar
            // is then called directly.
            _vullen = true;
            try { _aan.Checked = true; }
            finally { _vullen = false; }
            Bewaar();

            // Zodra de kaart gelezen is, nogmaals bewaren met het gekozen certificaat.
            _bewaarNaLezen = true;
            // If a read is already running, LeesKaart returns at once and the completion of that
            // read handles the flag.
            LeesKaart();

            venster.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Writes the checkbox state, thumbprint and reason for the current set, then raises
        /// Gewijzigd. Nothing is saved without a set name, or when VoorBewaren returns false.
        /// </summary>
        private void Bewaar()
        {
            if (_set.Length == 0) return;
            if (VoorBewaren != null && !VoorBewaren()) return;

            // The stored thumbprint is kept unless the combo has a valid selection, so a read that
            // found no certificates does not erase the earlier choice.
            string vinger = SetOndertekening.Vingerafdruk(_set) ?? "";
            if (_cert.SelectedIndex >= 0 && _cert.SelectedIndex < _certificaten.Count)
                vinger = _certificaten[_cert.SelectedIndex].Certificaat.Thumbprint ?? "";

            SetOndertekening.Bewaar(_set, _aan.Checked, vinger, _reden.Text, "");
            if (Gewijzigd != null) Gewijzigd(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Collapsible block for the output suffix and document protection. A clickable header toggles
    /// a content panel, and every edit is saved straight away through SetBeveiliging.
    /// </summary>
    public sealed class LetterheadGeavanceerdBlok : Panel
    {
        private const int Breedte = 520;

        /// <summary>
        /// Height of the closed block, which is the header row only. It also serves as the row step
        /// of the permission checkboxes.
        /// </summary>
        private const int HoogteDicht = 22;

        /// <summary>
        /// Full open height, computed in the constructor from the laid-out rows.
        /// </summary>
        private int _hoogteOpen;

        /// <summary>
        /// Static, so the open or closed state is shared by every instance and kept when another
        /// set is shown.
        /// </summary>
        public static bool Open;

        /// <summary>
        /// True while Toon fills the controls; the handlers and Bewaar then skip saving.
        /// </summary>
        private bool _vullen;

        public event EventHandler Gewijzigd;

        //De vorm wil weten dat het blok van grootte is veranderd.
        public event EventHandler IndelingGewijzigd;

        //Meldt waarom de open tekst niet bewaard is ("de twee wachtwoorden zijn
        //niet gelijk; nog niet bewaard").
        public event Action<string> NietBewaard;

        private readonly LinkLabel _toggle = new LinkLabel();

        private readonly Panel _inhoud = new Panel();

        private readonly Label _lblSuffix = new Label();

        private readonly TextBox _suffix = new TextBox();

        private readonly Label _suffixHint = new Label();

        private readonly CheckBox _beveilig = new CheckBox();

        private readonly Label _lblOpen = new Label();

        private readonly TextBox _open = new TextBox();

        private readonly Label _lblHerhaal = new Label();

        private readonly TextBox _herhaal = new TextBox();

        private readonly Label _lblBeperk = new Label();

        private readonly TextBox _beperk = new TextBox();

        private readonly Label _lblMag = new Label();

        private readonly CheckBox _magAfdrukken = new CheckBox();

        private readonly CheckBox _magKopieren = new CheckBox();

        private readonly CheckBox _magOpmerkingen = new CheckBox();

        private readonly CheckBox _magBewerken = new CheckBox();

        private readonly CheckBox _magFormulieren = new CheckBox();

        private readonly CheckBox _magOrdenen = new CheckBox();

        private readonly CheckBox _magToegankelijk = new CheckBox();

        private readonly Label _uitleg = new Label();

        private readonly Label _status = new Label();

        private string _set = "";

        public LetterheadGeavanceerdBlok()
        {
            // --- De kop: een aanklikbare rij. ---
            _toggle.SetBounds(0, 0, 320, 18);
            _toggle.LinkBehavior = LinkBehavior.HoverUnderline;
            _toggle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
            _toggle.LinkClicked += delegate
            {
                // Only this instance is resized. Other instances pick up the shared flag at their
                // next Toon or toggle.
                Open = !Open;
                ZetHoogte();
                EventHandler h = IndelingGewijzigd;
                if (h != null) h(this, EventArgs.Empty);
            };

            // --- De inhoud; verdwijnt in zijn geheel als hij dicht is. ---
            _inhoud.Location = new Point(0, 24);

            // y runs down the content panel. The rows fall at suffix 0, protection 48, passwords
            // 74, restriction password 120, permissions label 166, checkbox rows from 186 in 22 px
            // steps, note 280 and status 346, ending at 366.
            int y = 0;
            _lblSuffix.SetBounds(0, y, 300, 15);
            _suffix.SetBounds(0, y + 17, 240, 21);
            _suffix.Leave += delegate { if (!_vullen) Bewaar(); };
            // Enter bewaart zonder dat het geluid doet.
            _suffix.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // This handler has no _vullen check of its own; Bewaar tests it itself.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Bewaar(); }
            };
            _suffixHint.SetBounds(250, y + 15, 270, 30);
            _suffixHint.ForeColor = Color.FromArgb(115, 115, 125);
            y += 48;

            _beveilig.SetBounds(0, y, 500, 20);
            // The password and permission controls are enabled or disabled on every change, but
            // only changes made by the user are saved.
            _beveilig.CheckedChanged += delegate { ZetStanden(); if (!_vullen) Bewaar(); };
            y += 26;

            _lblOpen.SetBounds(18, y, 230, 15);
            _open.SetBounds(18, y + 17, 220, 21);
            _open.UseSystemPasswordChar = true;
            _lblHerhaal.SetBounds(262, y, 240, 15);
            _herhaal.SetBounds(262, y + 17, 220, 21);
            _herhaal.UseSystemPasswordChar = true;

            // Pas bewaren als beide velden gelijk zijn.
            _open.Leave += delegate { if (!_vullen) BewaarAlsGelijk(); };
            // Leaving either password box runs the same equality check before anything is saved.
            _herhaal.Leave += delegate { if (!_vullen) BewaarAlsGelijk(); };
            y += 46;

            _lblBeperk.SetBounds(18, y, 480, 15);
            _beperk.SetBounds(18, y + 17, 220, 21);
            _beperk.UseSystemPasswordChar = true;
            _beperk.Leave += delegate { if (!_vullen) Bewaar(); };

            Hoofdletterhint.Koppel(_open);
            Hoofdletterhint.Koppel(_herhaal);
            Hoofdletterhint.Koppel(_beperk);
            y += 46;

            _lblMag.SetBounds(18, y, 480, 15);
            y += 20;
            // Four checkboxes go in the left column and three in the right, so the left column
            // sets the height.
            CheckBox[] links = { _magAfdrukken, _magOpmerkingen, _magFormulieren, _magToegankelijk };
            CheckBox[] rechts = { _magKopieren, _magBewerken, _magOrdenen };
            for (int i = 0; i < links.Length; i++) links[i].SetBounds(18, y + i * HoogteDicht, 240, 20);
            for (int i = 0; i < rechts.Length; i++) rechts[i].SetBounds(262, y + i * HoogteDicht, 240, 20);
            foreach (CheckBox cb in links) cb.CheckedChanged += delegate { if (!_vullen) Bewaar(); };
            foreach (CheckBox cb in rechts) cb.CheckedChanged += delegate { if (!_vullen) Bewaar(); };
            // 4 rows × 22 + 6 = 94, which moves y from 186 to 280.
            y += links.Length * HoogteDicht + 6;

            _uitleg.SetBounds(18, y, 490, 62);
            _uitleg.ForeColor = Color.FromArgb(115, 115, 125);
            y += 66;

            _status.SetBounds(18, y, 490, 18);
            _status.ForeColor = Color.FromArgb(168, 76, 0);
            y += 20;

            // Adds the 24 px header offset of _inhoud: 24 + 366 = 390 when open.
            _hoogteOpen = 24 + y;
            _inhoud.Size = new Size(Breedte, y);
            _inhoud.Controls.AddRange(new Control[] { _lblSuffix, _suffix, _suffixHint, _beveilig,
                _lblOpen, _open, _lblHerhaal, _herhaal, _lblBeperk, _beperk, _lblMag,
                _magAfdrukken, _magKopieren, _magOpmerkingen, _magBewerken, _magFormulieren, _magOrdenen, _magToegankelijk,
                _uitleg, _status });
            Controls.AddRange(new Control[] { _toggle, _inhoud });

            Vertaal();
            // Applies the shared Open state, so a new block starts open if an earlier one was left
            // open.
            ZetHoogte();
        }

        private static string T(string sleutel, string terugval)
        {
            string vertaling = Lang.Get(sleutel);
            return string.IsNullOrEmpty(vertaling) ? terugval : vertaling;
        }

        public void Vertaal()
        {
            ZetToggleTekst();
            _lblSuffix.Text = T("lh_adv_suffix", "Achtervoegsel van de bestandsnaam");
            _suffixHint.Text = T("lh_adv_suffix_hint", "Komt achter de naam van het document; %date-time% geeft datum en tijd.");
            _beveilig.Text = T("lh_adv_protect", "Document beveiligen (wachtwoord en machtigingen)");
            _lblOpen.Text = T("lh_adv_pwd_open", "Wachtwoord om te openen");
            _lblHerhaal.Text = T("lh_adv_pwd_repeat", "Herhaal het wachtwoord");
            _lblBeperk.Text = T("lh_adv_pwd_restrict", "Wachtwoord om de beperkingen te wijzigen");
            _lblMag.Text = T("lh_adv_may", "Wat de ontvanger mag:");
            _magAfdrukken.Text = T("lh_adv_print", "Afdrukken");
            _magKopieren.Text = T("lh_adv_copy", "Tekst kopiëren");
            _magOpmerkingen.Text = T("lh_adv_notes", "Opmerkingen, markeringen en ondertekenen");
            _magBewerken.Text = T("lh_adv_edit", "Inhoud bewerken");
            _magFormulieren.Text = T("lh_adv_forms", "Formuliervelden invullen");
            _magOrdenen.Text = T("lh_adv_assemble", "Pagina's ordenen");
            _magToegankelijk.Text = T("lh_adv_access", "Inhoud kopiëren voor toegankelijkheid");
            _uitleg.Text = T("lh_adv_note", "Zonder openwachtwoord kan iedereen het bestand lezen; alleen de beperkingen zijn beschermd, met het tweede wachtwoord. Beveiliging sluit PDF/A uit. PDF/A maak je in Evriza Dashboard ▸ PDFixer, Opslaan ▸ Opslaan als PDF/A: PDF/A-2b, en 2u als alle tekst een Unicode-koppeling heeft.");
        }

        private void ZetToggleTekst()
        {
            _toggle.Text = (Open ? "▾ " : "▸ ") + T("lh_adv_toggle", "Geavanceerde opties");
        }

        /// <summary>
        /// Loads the stored values of the set under _vullen. The stored open password goes into
        /// both boxes so that they start equal and the equality check passes. The status line is
        /// cleared so that a mismatch message from the previous set does not remain.
        /// </summary>
        public void Toon(string setNaam, bool bewerkbaar)
        {
            _set = setNaam ?? "";
            _vullen = true;
            try
            {
                SetBeveiliging.Waarden w = SetBeveiliging.Lees(_set);
                _suffix.Text = w.Achtervoegsel;
                _beveilig.Checked = w.Beveiligen;
                _open.Text = w.OpenWachtwoord;
                _herhaal.Text = w.OpenWachtwoord;
                _beperk.Text = w.BeperkingenWachtwoord;
                _magAfdrukken.Checked = w.MagAfdrukken;
                _magKopieren.Checked = w.MagKopieren;
                _magOpmerkingen.Checked = w.MagOpmerkingen;
                _magBewerken.Checked = w.MagBewerken;
                _magFormulieren.Checked = w.MagFormulieren;
                _magOrdenen.Checked = w.MagPaginasOrdenen;
                _magToegankelijk.Checked = w.MagToegankelijkheid;
                _status.Text = "";
                Enabled = bewerkbaar;
                ZetStanden();
                ZetHoogte();
            }
            finally { _vullen = false; }
        }

        /// <summary>
        /// Only the protection fields follow the checkbox; the suffix field stays enabled either
        /// way.
        /// </summary>
        private void ZetStanden()
        {
            bool bev = _beveilig.Checked;
            foreach (Control c in new Control[] { _lblOpen, _open, _lblHerhaal, _herhaal, _lblBeperk, _beperk,
                _lblMag, _magAfdrukken, _magKopieren, _magOpmerkingen, _magBewerken, _magFormulieren, _magOrdenen, _magToegankelijk })
                c.Enabled = bev;
        }

        /// <summary>
        /// Hides the content and shrinks the block to 22 px when closed; open, the size is 520 ×
        /// _hoogteOpen.
        /// </summary>
        private void ZetHoogte()
        {
            ZetToggleTekst();
            _inhoud.Visible = Open;
            Size = new Size(Breedte, Open ? _hoogteOpen : HoogteDicht);
        }

        /// <summary>
        /// On a mismatch, shows the message in the status line, passes the same text to NietBewaard
        /// and saves nothing. Otherwise it clears the status line and saves.
        /// </summary>
        private void BewaarAlsGelijk()
        {
            if (_open.Text != _herhaal.Text)
            {
                _status.Text = T("lh_adv_mismatch", "De twee wachtwoorden zijn niet gelijk; nog niet bewaard.");
                Action<string> melding = NietBewaard;
                if (melding != null) melding(_status.Text);
                return;
            }
            // Geldt ook zónder openwachtwoord: een vorige uitleg moet dan niet blijven staan.
            _status.Text = "";
            Bewaar();
        }

        /// <summary>
        /// Builds a complete Waarden from every control, saves it for the set and raises Gewijzigd.
        /// </summary>
        private void Bewaar()
        {
            if (_set.Length == 0 || _vullen) return;
            // Beveiligd met twee ongelijke wachtwoorden: niet bewaren.
            if (_beveilig.Checked && _open.Text != _herhaal.Text) return;
            SetBeveiliging.Waarden w = new SetBeveiliging.Waarden();
            w.Achtervoegsel = _suffix.Text;
            w.Beveiligen = _beveilig.Checked;
            w.OpenWachtwoord = _open.Text;
            w.BeperkingenWachtwoord = _beperk.Text;
            w.MagAfdrukken = _magAfdrukken.Checked;
            w.MagKopieren = _magKopieren.Checked;
            w.MagOpmerkingen = _magOpmerkingen.Checked;
            w.MagBewerken = _magBewerken.Checked;
            w.MagFormulieren = _magFormulieren.Checked;
            w.MagPaginasOrdenen = _magOrdenen.Checked;
            w.MagToegankelijkheid = _magToegankelijk.Checked;
            SetBeveiliging.Bewaar(_set, w);
            // After saving, an empty or blank suffix box is shown as Output. The value saved is
            // the text as it was before this line.
            if (_suffix.Text.Trim().Length == 0) _suffix.Text = "Output";
            if (Gewijzigd != null) Gewijzigd(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Static helpers that run page coverage analysis on a PDF document through the library object.
    /// </summary>
    public static class LetterheadTransparency
    {
        /// <summary>
        /// Overload for callers that do not need the count of removed fills; the count is
        /// discarded.
        /// </summary>
        public static PageCoverage AnalyzePage(PDFLibrary dpl, int docId, int page, bool removeWhiteFills)
        {
            int removed;
            return AnalyzePage(dpl, docId, page, removeWhiteFills, out removed);
        }

        /// <summary>
        /// Selects the document and then the page and returns the coverage flags. removed holds the
        /// count reported by AnalyzePageCoverage, and it is 0 when any step fails.
        /// </summary>
        public static PageCoverage AnalyzePage(PDFLibrary dpl, int docId, int page, bool removeWhiteFills,
                                               out int removed)
        {
            removed = 0;
            // Any exception gives None, so one failing page does not stop AnalyzePages.
            try
            {
                ((TalbeNia.PDFLibrary)dpl).SelectDocument(docId);
                // A SelectPage result other than 1 is treated as not selected, and the page then
                // counts as having no coverage.
                if (((TalbeNia.PDFLibrary)dpl).SelectPage(page) != 1) return PageCoverage.None;
                return ((TalbeNia.PDFLibrary)dpl).AnalyzePageCoverage(removeWhiteFills, out removed);
            }
            catch { return PageCoverage.None; }
        }

        /// <summary>
        /// ORs together the coverage of at most maxPages pages, in the order the pages are given.
        /// </summary>
        public static PageCoverage AnalyzePages(PDFLibrary dpl, int docId, IEnumerable<int> pages,
                                                bool removeWhiteFills, int maxPages)
        {
            PageCoverage alle = PageCoverage.None;
            int gedaan = 0;
            foreach (int p in pages)
            {
                // The counter is raised before the test. With pages {1,2,3,4} and maxPages 3, it
                // reaches 4 on page 4 and the loop stops after pages 1 to 3. A maxPages of 0 or
                // less returns None without analysing anything.
                if (++gedaan > maxPages) break;
                alle |= AnalyzePage(dpl, docId, p, removeWhiteFills);
            }
            return alle;
        }
    }
}
