/*
 * Shows a modal dialog that lists signing certificates from PKCS#11 cards or tokens and from the
 * Windows certificate store, and returns the one the user picks through Keuze with
 * DialogResult.OK. The constructor lays out the controls from top to bottom and calls Laad once.
 * It then starts a two-second timer that calls Laad again while MoetVerversen finds no usable
 * certificate or cannot find the remembered one. Laad rebuilds _lijst and _keuzes together, so a
 * list index maps straight to a CertKeuze; WerkKnopBij and Kies rely on that. OnthoudLaatste
 * stores the thumbprint, name and location of the last used certificate in settings, and the
 * dialog reads them back into fields when it is created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TalbeNia.Signing;

// Kiest het certificaat waarmee u ondertekent: op een kaart of token,
// of uit de Windows-certificatenwinkel.
namespace PDFixer.Ui2
{
    internal sealed class CertificaatKiezer : Form
    {
        /// <summary>
        /// Only Kies sets this, just before the dialog closes with OK, so it stays null when the
        /// dialog is cancelled or closed any other way.
        /// </summary>
        public CertKeuze Keuze { get; private set; }
        /// <summary>
        /// This is the settings section that holds the remembered certificate; the same string is
        /// also the fallback caption of the sign button.
        /// </summary>
        private const string ONTHOUD_SECTIE = "Ondertekenen";

        // Het certificaat waarmee voorheen is ondertekend (vingerafdruk, hoofdletters).
        // Onthouden we zodat het venster dat certificaat kan voorselecteren.
        private static string LaatsteVingerafdruk()
        {
            // The value is uppercased because MoetVerversen and the selection loops compare it
            // with Vingerafdruk using plain ==, which is case-sensitive. A failed read gives an
            // empty string, which those loops treat as having no preference.
            try { return (Settings.Get(ONTHOUD_SECTIE, "LaatsteCert", "") ?? "").Trim().ToUpperInvariant(); }
            catch (Exception) { return ""; }
        }

        // Onthoudt het gebruikte certificaat en de weergavenaam, zodat het venster
        // het later kan aanwijzen of kan melden dat het ontbreekt.
        public static void OnthoudLaatste(CertKeuze keuze)
        {
            // Nothing is stored for a null choice or for one without a thumbprint, so the
            // previously remembered certificate is kept.
            if (keuze == null || keuze.Vingerafdruk.Length == 0) return;
            Settings.Set(ONTHOUD_SECTIE, "LaatsteCert", keuze.Vingerafdruk);
            Settings.Set(ONTHOUD_SECTIE, "LaatsteCertNaam", Naam(keuze));
            // The location is stored as translated display text, the same text LaadNu shows in the
            // Waar column, and it is later inserted as-is into the missing-certificate message.
            Settings.Set(ONTHOUD_SECTIE, "LaatsteCertWaar", keuze.Route == CertRoute.Kaart ? Kaartnaam(keuze.Kaart) : T("cert_where_windows", "Windows"));
        }

        // Of de geplaatste zichtbare handtekening aan deze ondertekening gekoppeld moet worden.
        public bool ZichtbaarGewenst { get { return _zichtbaar.Checked; } }

        // Vertaald label met terugval op het Nederlands.
        private static string T(string sleutel, string terugval)
        {
            // A null or empty translation, or an exception from the lookup, falls back to the
            // given Dutch text.
            try { string v = TekstFlyout.Vertaal(sleutel, terugval); return string.IsNullOrEmpty(v) ? terugval : v; }
            catch (Exception) { return terugval; }
        }
        private readonly ListView _lijst = new ListView();
        private readonly CheckBox _alleenGekwalificeerd = new CheckBox();
        private readonly CheckBox _zichtbaar = new CheckBox();
        private readonly Label _status = new Label();
        private readonly Button _ok = new Button();
        /// <summary>
        /// This list runs parallel to _lijst.Items: LaadNu adds each list item and its CertKeuze in
        /// the same loop pass, so index i in the list view is index i here.
        /// </summary>
        private readonly List<CertKeuze> _keuzes = new List<CertKeuze>();

        // Ververst zichzelf zolang een token ontbreekt waarmee u normaal ondertekent,
        // zodat u geen tweede keer "Ondertekenen" hoeft te klikken. Het timertje stopt
        // zodra het venster sluit.
        private readonly Timer _ververs = new Timer();
        /// <summary>
        /// These three fields are read once, when the dialog is created. Calling OnthoudLaatste
        /// while the dialog is open does not change them.
        /// </summary>
        private readonly string _wilVf = LaatsteVingerafdruk();
        private readonly string _wilNaam = Settings.Get(ONTHOUD_SECTIE, "LaatsteCertNaam", "");
        private readonly string _wilWaar = Settings.Get(ONTHOUD_SECTIE, "LaatsteCertWaar", "");
        private readonly string _zichtbaarNaam;
        // Gemeld dat er helemaal geen certificaten zijn (diagnose voor de uitrol).
        private bool _leegGemeld;

        /// <summary>
        /// zichtbaarNaam is the name of a placed visible signature, or null when there is none. It
        /// decides both the window height and whether the link checkbox is added.
        /// </summary>
        public CertificaatKiezer(string zichtbaarNaam)
        {
            _zichtbaarNaam = zichtbaarNaam;
            Text = T("cert_pick_title", "Ondertekenen met mijn certificaat");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Segoe UI", 9f);
            // Met een besturingselement voor de zichtbare handtekening wordt het venster hoger.
            ClientSize = new Size(660, zichtbaarNaam != null ? 400 : 372);

            // x is the left margin and b the usable width (660 − 2·14 = 632). y is the running top
            // coordinate, which each block moves down as it adds its controls.
            int x = 14, b = ClientSize.Width - 2 * x, y = 12;

            var intro = new Label { Text = T("cert_pick_intro", "Kies het certificaat waarmee u dit document ondertekent. Zit uw certificaat op een kaart of USB-token, steek die dan in en klik Opnieuw zoeken."), Bounds = new Rectangle(x, y, b, 34) };
            Controls.Add(intro); y += 40;

            _lijst.View = View.Details;
            _lijst.FullRowSelect = true;
            _lijst.MultiSelect = false;
            _lijst.HideSelection = false;
            _lijst.Bounds = new Rectangle(x, y, b, 176);
            _lijst.Columns.Add(T("cert_col_name", "Uitgegeven aan"), 210);
            _lijst.Columns.Add(T("cert_col_issuer", "Uitgever"), 170);
            _lijst.Columns.Add(T("cert_col_until", "Geldig tot"), 88);
            _lijst.Columns.Add(T("cert_col_where", "Waar"), 120);
            _lijst.SelectedIndexChanged += (s, e) => WerkKnopBij();
            // A double-click only chooses a certificate while the sign button is enabled, which
            // means an available row is selected.
            _lijst.DoubleClick += (s, e) => { if (_ok.Enabled) Kies(); };
            Controls.Add(_lijst); y += 184;

            var ververs = new Button { Text = T("cert_refresh", "Opnieuw zoeken"), Bounds = new Rectangle(x, y, 130, 26) };
            ververs.Click += (s, e) => Laad();
            Controls.Add(ververs);

            _alleenGekwalificeerd.Text = T("cert_only_qc", "Alleen gekwalificeerde certificaten (eIDAS)");
            _alleenGekwalificeerd.Bounds = new Rectangle(x + 142, y + 3, b - 142, 22);
            // Toggling the qualified-only filter reloads the list, because LaadNu applies the
            // filter while it builds the rows; no rows are hidden afterwards.
            _alleenGekwalificeerd.CheckedChanged += (s, e) => Laad();
            Controls.Add(_alleenGekwalificeerd); y += 34;

            // Als er een zichtbare handtekening klaarligt, vraagt het venster of die
            // bij deze ondertekening hoort.
            if (zichtbaarNaam != null)
            {
                // The box starts checked, so ZichtbaarGewenst is true unless the user clears it.
                // When zichtbaarNaam is null the checkbox is never added and stays unchecked, so
                // ZichtbaarGewenst reads false.
                _zichtbaar.Text = string.Format(T("cert_visible", "De geplaatste handtekening \"{0}\" zichtbaar aan deze handtekening koppelen"), zichtbaarNaam); _zichtbaar.Checked = true;
                _zichtbaar.Bounds = new Rectangle(x, y, b, 22);
                Controls.Add(_zichtbaar); y += 28;
            }

            _status.Bounds = new Rectangle(x, y, b, 52);
            _status.ForeColor = Color.DimGray;
            Controls.Add(_status); y += 58;

            _ok.Text = T("cert_sign", ONTHOUD_SECTIE);
            // Both buttons are right-aligned. The sign button spans x 406 to 524 and the cancel
            // button starts at 532, which leaves an 8 px gap.
            _ok.Bounds = new Rectangle(ClientSize.Width - x - 240, y, 118, 28);
            _ok.Click += (s, e) => Kies();
            Controls.Add(_ok);
            // Cancel closes the dialog through DialogResult.Cancel and leaves Keuze untouched;
            // setting CancelButton also maps Escape to it.
            var annuleer = new Button { Text = T("cert_cancel", "Annuleren"), Bounds = new Rectangle(ClientSize.Width - x - 114, y, 114, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(annuleer);
            CancelButton = annuleer;

            // The first load runs before the timer starts, so the initial list, selection and
            // status are in place when the dialog opens.
            Laad();

            // Vernieuwt de lijst zolang er nog geen bruikbaar certificaat is of het
            // laatst gebruikte certificaat nog ontbreekt.
            _ververs.Interval = 2000;
            _ververs.Tick += (s, e) =>
            {
                // A tick is skipped while a load is still running, and a load only happens when
                // MoetVerversen says polling is still useful.
                if (!_laden && MoetVerversen()) Laad();
            };
            _ververs.Start();

            FormClosed += (s, e) => { _ververs.Stop(); _ververs.Dispose(); };
        }

        // Ververst alleen zolang dat nut heeft: we hebben nog geen certificaat, of het
        // certificaat waarmee het laatst werd ondertekend staat niet in de lijst.
        private bool MoetVerversen()
        {
            // Example: with one available certificate whose thumbprint differs from a non-empty
            // _wilVf, the first loop sets iets, the second loop finds no match and the method
            // returns true, so polling continues.
            bool iets = false;
            foreach (CertKeuze k in _keuzes)
            {
                if (k.Beschikbaar) { iets = true; break; }
            }
            if (!iets) return true;               // nog niets → blijven zoeken
            if (_wilVf.Length == 0) return false; // wel iets, maar geen voorkeur om op te wachten
            foreach (CertKeuze k in _keuzes)
            {
                if (k.Beschikbaar && k.Vingerafdruk == _wilVf) return false; // staat erin
            }
            return true;                          // nog niet terug, blijven wachten
        }

        private bool _laden;

        private void Laad()
        {
            // The flag is cleared in finally, so an exception from LaadNu cannot leave the timer
            // blocked for good.
            _laden = true;
            try { LaadNu(); }
            finally { _laden = false; }
        }

        private void LaadNu()
        {
            // Onthoud welk certificaat nu gekozen is, zodat een herladen
            // (token ingestoken, knop Opnieuw zoeken) de keuze niet wegmaait.
            string gekozenVf = "";
            // The selected index is read before the list is cleared, and it is only trusted when
            // it falls inside _keuzes.
            int vg = _lijst.SelectedIndices.Count > 0 ? _lijst.SelectedIndices[0] : -1;
            if (vg >= 0 && vg < _keuzes.Count) gekozenVf = _keuzes[vg].Vingerafdruk;

            _lijst.Items.Clear();
            _keuzes.Clear();
            // This holds the thumbprints of certificates found on a card, compared
            // case-insensitively. The same certificate seen again in the Windows store is then
            // skipped.
            var wordGetoond = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var alle = new List<CertKeuze>();
            string fout = null;
            // Zit er een kaart in een lezer, en in welke?
            bool kaartLeest = false;
            string kaartLezers = "";
            try
            {
                // Any failure while enumerating readers is swallowed and treated as no card being
                // present, with an empty reader list.
                System.Collections.Generic.List<string> lezersMetKaart = Kaartlezer.LezersMetKaart();
                kaartLeest = lezersMetKaart.Count > 0;
                kaartLezers = string.Join(", ", lezersMetKaart.ToArray());
            }
            catch (Exception) { }

            try
            {
                // Errors while enumerating card certificates are swallowed silently. The store
                // loop below differs: its exception message ends up in the status text.
                foreach (Pkcs11Certificaat kc in KaartOndertekening.Beschikbaar(null))
                {
                    if (kc == null || kc.Certificaat == null) continue;
                    CertKeuze k = new CertKeuze { Route = CertRoute.Kaart, Kaart = kc };
                    if (k.Vingerafdruk.Length > 0) wordGetoond[k.Vingerafdruk] = true;
                    alle.Add(k);
                }
            }
            catch (Exception) { }

            try
            {
                foreach (X509Certificate2 c in CertStore.SigningCertificates())
                {
                    if (c == null) continue;
                    string vf = c.Thumbprint == null ? "" : c.Thumbprint.ToUpperInvariant();
                    // A store certificate with the same thumbprint as a card certificate is
                    // dropped, so for a duplicate only the card row is kept.
                    if (vf.Length > 0 && wordGetoond.ContainsKey(vf)) continue;
                    bool opKaart = false;
                    try { opKaart = CertStore.OpKaart(c); } catch (Exception) { }
                    // A store certificate whose key lives on a card counts as unavailable unless
                    // some reader currently holds a card. It is still listed, but greyed out and
                    // not selectable for signing.
                    alle.Add(new CertKeuze { Route = CertRoute.Windows, Windows = c, Beschikbaar = !opKaart || kaartLeest });
                }
            }
            catch (Exception err) { fout = err.Message; }

            // Qualified certificates come first, then the rest by display name, ignoring case. For
            // example, a qualified "Z" sorts before an unqualified "A".
            alle.Sort((a, b) =>
            {
                int ra = Gekwalificeerd(a) ? 0 : 1, rb = Gekwalificeerd(b) ? 0 : 1;
                if (ra != rb) return ra - rb;
                return string.Compare(Naam(a), Naam(b), StringComparison.CurrentCultureIgnoreCase);
            });

            // The filter is applied after sorting and before rows are added, so _keuzes only ever
            // holds the rows that are shown.
            bool vereisQc = _alleenGekwalificeerd.Checked;
            foreach (CertKeuze k in alle)
            {
                if (vereisQc && !Gekwalificeerd(k)) continue;
                X509Certificate2 c = k.Cert;
                string naam = Naam(k);
                if (Gekwalificeerd(k)) naam += "  " + T("cert_qc_mark", "(gekwalificeerd)");
                var it = new ListViewItem(naam);
                // The issuer column shows the issuer's simple name and falls back to the full
                // Issuer string when that name is empty or the lookup throws.
                it.SubItems.Add(Veilig(() => c.GetNameInfo(X509NameType.SimpleName, true), c.Issuer));
                // The expiry date uses the fixed pattern dd-MM-yyyy, whatever the current culture.
                it.SubItems.Add(c.NotAfter.ToString("dd-MM-yyyy"));
                it.SubItems.Add(!k.Beschikbaar ? T("cert_where_absent", "Token niet ingestoken") : (k.Route == CertRoute.Kaart ? Kaartnaam(k.Kaart) : T("cert_where_windows", "Windows")));
                if (!k.Beschikbaar) it.ForeColor = Color.Gray;
                _lijst.Items.Add(it);
                _keuzes.Add(k);
            }

            // Selectie: 1) hetzelfde certificaat als voor het herladen, 2) het laatst gebruikte
            // uit de instellingen, 3) het eerste beschikbare, 4) geen.
            int sel = -1;
            // Each loop runs only while sel is still -1, so an earlier rule wins over a later one.
            // None of the three rules selects an unavailable row.
            for (int i = 0; i < _keuzes.Count && sel < 0; i++) if (_keuzes[i].Beschikbaar && gekozenVf.Length > 0 && _keuzes[i].Vingerafdruk == gekozenVf) sel = i;
            for (int i = 0; i < _keuzes.Count && sel < 0; i++) if (_keuzes[i].Beschikbaar && _wilVf.Length > 0 && _keuzes[i].Vingerafdruk == _wilVf) sel = i;
            for (int i = 0; i < _keuzes.Count && sel < 0; i++) if (_keuzes[i].Beschikbaar) sel = i;
            // Setting Selected raises SelectedIndexChanged, which calls WerkKnopBij. The explicit
            // call at the end still updates the button when nothing is selected.
            if (sel >= 0) _lijst.Items[sel].Selected = true;

            // Nog niet ingestoken: het certificaat waarmee het laatst werd ondertekend.
            bool nogIngestoken = _wilVf.Length > 0;
            // erIsTijdelijk means at least one listed row is unavailable because its card is
            // absent; erIsBruikbaar means at least one row can be used.
            bool erIsBruikbaar = false, erIsTijdelijk = false;
            foreach (CertKeuze k in _keuzes)
            {
                if (k.Beschikbaar) erIsBruikbaar = true; else erIsTijdelijk = true;
                if (k.Beschikbaar && k.Vingerafdruk == _wilVf) nogIngestoken = false;
            }

            // Is de software van de uitgever er? Zit er wel een kaart in maar
            // ontbreekt die software, dan zeggen we dat, en in welke lezer.
            bool moduleBruikbaar = true;
            // If this check throws, the module is assumed present, so the missing-software message
            // is not shown.
            try { moduleBruikbaar = KaartOndertekening.ModuleGevonden(null); }
            catch (Exception) { }

            // The empty-list telemetry is sent at most once per dialog, even though the timer
            // keeps reloading while the list stays empty.
            if (_keuzes.Count == 0 && !_leegGemeld)
            {
                _leegGemeld = true;
                try { Telemetry.OndertekenGeenCert(); } catch (Exception) { }
            }

            // The status messages follow a priority order. A store read error comes first, then a
            // card present without the issuer software, then a missing remembered certificate
            // (only when its name is known), then a list with only unavailable rows. The status is
            // empty when something is usable, and otherwise one of the two empty-list texts is
            // chosen by the qualified filter.
            if (fout != null)
                _status.Text = T("cert_load_failed", "De certificaten konden niet worden gelezen.") + " " + fout;
            else if (!erIsBruikbaar && !moduleBruikbaar && kaartLeest)
                _status.Text = string.Format(T("cert_none_nomodule", "Er zit een kaart of token in ({0}), maar de software van de uitgever is niet gevonden. Installeer die eerst; voor een Certum-certificaat is dat proCertum CardManager."), kaartLezers);
            else if (nogIngestoken && _wilNaam.Length > 0)
                _status.Text = string.Format(T("cert_remembered_missing", "Uw certificaat \"{0}\" ({1}) is niet gevonden. Steek de kaart of het token in; de lijst ververst vanzelf."), _wilNaam, _wilWaar);
            else if (!erIsBruikbaar && erIsTijdelijk)
                _status.Text = T("cert_none_token", "Uw certificaat staat op een kaart of USB-token die nu niet is ingestoken. Steek hem in; de lijst ververst vanzelf.");
            else if (erIsBruikbaar)
                _status.Text = "";
            else if (_alleenGekwalificeerd.Checked)
                _status.Text = T("cert_none_qc", "Geen gekwalificeerd certificaat gevonden. Steek de kaart of USB-token in en klik Opnieuw zoeken, of haal het vinkje weg om al uw certificaten te zien.");
            else
                _status.Text = T("cert_none", "Er is geen certificaat gevonden waarmee ondertekend kan worden. Een certificaat koopt u bij een uitgever zoals Certum; staat het op een kaart of USB-token, steek die dan in en klik Opnieuw zoeken.");
            WerkKnopBij();
        }

        private static string Kaartnaam(Pkcs11Certificaat c)
        {
            try
            {
                // Builds a readable token label from Pkcs11Token.Leesbaar using translated profile
                // names. An empty result, a missing token or any exception gives the generic card
                // label.
                string labels = c == null || c.Token == null ? "" : Pkcs11Token.Leesbaar(c.Token.Label,
                                                             T("pin_profile_secure", "beveiligd profiel"),
                                                             T("pin_profile_common", "standaardprofiel"));
                return labels.Length > 0 ? labels : T("cert_where_card", "Kaart of token");
            }
            catch (Exception) { return T("cert_where_card", "Kaart of token"); }
        }

        // Gekwalificeerd (eIDAS) volgens de certificatenwinkel.
        private static bool Gekwalificeerd(CertKeuze k)
        {
            // A choice without a certificate, or a check that throws, counts as not qualified, so
            // it sorts after the qualified ones and is hidden by the filter.
            try { return k.Cert != null && CertStore.IsQualified(k.Cert); }
            catch (Exception) { return false; }
        }

        private static string Naam(CertKeuze k)
        {
            X509Certificate2 c = k.Cert;
            if (c == null) return "";
            // Uses the subject's simple name and falls back to the full Subject when that name is
            // empty or the lookup throws; a choice without a certificate gives an empty name.
            return Veilig(() => c.GetNameInfo(X509NameType.SimpleName, false), c.Subject);
        }

        private static string Veilig(Func<string> f, string terugval)
        {
            // Runs f and returns terugval when f throws or returns null or an empty string.
            try { string v = f(); return string.IsNullOrEmpty(v) ? terugval : v; }
            catch (Exception) { return terugval; }
        }

        private void WerkKnopBij()
        {
            int gekozen = _lijst.SelectedIndices.Count > 0 ? _lijst.SelectedIndices[0] : -1;
            // The button is enabled only for a selected, available row. Grey rows for tokens that
            // are not inserted can be selected but not used.
            _ok.Enabled = gekozen >= 0 && gekozen < _keuzes.Count && _keuzes[gekozen].Beschikbaar;
        }

        private void Kies()
        {
            int gekozen = _lijst.SelectedIndices.Count > 0 ? _lijst.SelectedIndices[0] : -1;
            // These are the same checks as in WerkKnopBij, repeated so that an unavailable or
            // out-of-range row can never become Keuze, whichever way Kies is reached.
            if (gekozen < 0 || gekozen >= _keuzes.Count || !_keuzes[gekozen].Beschikbaar) return;
            Keuze = _keuzes[gekozen];
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
