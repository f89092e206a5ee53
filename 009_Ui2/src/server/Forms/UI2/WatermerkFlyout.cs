/*
 * Het watermerk als eigen deelvenster.
 *
 * Per document, niet algemeen: de instelling wordt bewaard per DocumentController.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Edits one document's watermark live. Every change to text, colour, font, bold, transparency,
    /// direction or page range goes through Bijwerken, which builds a WatermerkInstelling and hands
    /// it to DocumentController.ZetWatermerk, or passes null when the text is empty. Transparency,
    /// font and bold are also written to Settings under Opties as defaults for the next flyout.
    /// User-saved watermark texts live under CustomWatermarks as a count plus numbered entries. The
    /// constructor first applies the defaults and then overrides them with the document's existing
    /// watermark, all while _bezig is true, so that setup pushes nothing.
    /// </summary>
    internal class WatermerkFlyout : Flyout
    {

        /// <summary>
        /// Receives every change, and also supplies the existing watermark and the current page.
        /// </summary>
        private readonly DocumentController _doc;
        private readonly ComboBox _tekst = new ComboBox();
        private readonly FlatKnop _bewaar = new FlatKnop();
        private readonly FlatKnop _wis = new FlatKnop();
        private readonly FlatKnop _kleur = new FlatKnop();
        private readonly ComboBox _richting = new ComboBox();
        private readonly ComboBox _lettertype = new ComboBox();
        private readonly CheckBox _vet = new CheckBox();
        private readonly ComboBox _bereik = new ComboBox();
        private readonly TrackBar _transp = new TrackBar();
        private readonly Label _transpLabel = new Label();
        private readonly Label _uitleg = new Label();
        /// <summary>
        /// Ink colour, grey by default until the user or the existing watermark sets another.
        /// </summary>
        private Color _inkt = Color.FromArgb(120, 120, 130);
        /// <summary>
        /// True during construction and inside Weghalen, so control events fired by code reach
        /// neither the document nor Settings.
        /// </summary>
        private bool _bezig = true;

        public WatermerkFlyout(DocumentController doc)
            : base(Tekst("wm_title", "Watermerk"), "▨")
        {
            _doc = doc;
            // y is the top of the next row and b the content width; each block advances y by its
            // height plus a gap.
            int y = 4, b = InhoudBreedte;
            Label tekstKop = new Label { Text = Tekst("wm_text", "Tekst"), Font = Theme.Klein, ForeColor = Theme.TekstZacht, Bounds = new Rectangle(0, y, b, 14) };
            Inhoud.Controls.Add(tekstKop);
            y += 16;
            // DropDown style lets the user type any text as well as pick one; both typing and
            // picking update the watermark.
            _tekst.DropDownStyle = ComboBoxStyle.DropDown;
            _tekst.Font = Theme.Normaal;
            _tekst.TextChanged += (s, e) => Bijwerken();
            _tekst.SelectedIndexChanged += (s, e) => Bijwerken();
            // A width of b - 56 leaves room for the 24-wide save button at b - 52 and the 26-wide
            // delete button at b - 26.
            _tekst.SetBounds(0, y, b - 56, 22);
            Inhoud.Controls.Add(_tekst);
            _bewaar.Icoon = "+";
            _bewaar.SetBounds(b - 52, y, 24, 22);
            _bewaar.Click += (s, e) => BewaarTekst();
            Uitleg(_bewaar, Tekst("ui2_tip_wm_save", "Deze tekst bewaren in de lijst"));
            Inhoud.Controls.Add(_bewaar);
            _wis.ActieIcoon = RailIcoon.Actie.Verwijderen;
            _wis.SetBounds(b - 26, y, 26, 22);
            _wis.Click += (s, e) => WisTekst();
            Uitleg(_wis, Tekst("ui2_tip_wm_del", "Bewaarde tekst verwijderen"));
            Inhoud.Controls.Add(_wis);
            y += 28;
            // Fills the list now that the save and delete buttons exist; the text is still empty
            // at this point.
            VulLijst();


            Label kleurKop = new Label { Text = Tekst("wm_colour", "Kleur"), Font = Theme.Normaal, ForeColor = Theme.Tekst,
                Bounds = new Rectangle(0, y + 4, b - 34, 18) };
            Inhoud.Controls.Add(kleurKop);
            _kleur.Staal = true;
            _kleur.BackColor = _inkt;
            _kleur.SetBounds(b - 30, y, 30, 24);
            _kleur.Click += (s, e) => KiesKleur();
            Uitleg(_kleur, Tekst("ui2_tip_wm_colour", "Kleur van het watermerk"));
            Inhoud.Controls.Add(_kleur);
            y += 30;

            // het lettertype van het watermerk; alleen inbedbare fonten,
            // de keuze gaat via Settings (sectie Opties)
            _lettertype.DropDownStyle = ComboBoxStyle.DropDownList;
            _lettertype.Font = Theme.Normaal;
            // Index 0 is the standard entry, which Bijwerken turns into an empty font name.
            _lettertype.Items.Add(Tekst("wm_font_std", "Helvetica (standaard)"));
            foreach (string naam in BeschikbareFonts()) _lettertype.Items.Add(naam);
            _lettertype.SetBounds(0, y, b - 58, 22);
            string gekozen = Settings.Get("Opties", "WatermerkFont", "");
            // IndexOf gives -1 for a saved font that is no longer offered; the next line maps that
            // and 0 to the standard entry.
            int idxF = gekozen.Length > 0 ? _lettertype.Items.IndexOf(gekozen) : 0;
            _lettertype.SelectedIndex = idxF > 0 ? idxF : 0;
            _lettertype.SelectedIndexChanged += (s, e) => Bijwerken();
            Uitleg(_lettertype, Tekst("ui2_tip_wm_font", "Lettertype van het watermerk"));
            Inhoud.Controls.Add(_lettertype);

            _vet.Text = Tekst("wm_bold", "Vet");
            _vet.Font = Theme.Normaal;
            // Anything but "0", including a missing value, means bold.
            _vet.Checked = Settings.Get("Opties", "WatermerkVet", "1") != "0";
            _vet.SetBounds(b - 52, y + 1, 52, 20);
            _vet.CheckedChanged += (s, e) => Bijwerken();
            Inhoud.Controls.Add(_vet);
            y += 30;

            _transpLabel.Font = Theme.Normaal;
            _transpLabel.ForeColor = Theme.Tekst;
            _transpLabel.SetBounds(0, y + 2, b, 16);
            Inhoud.Controls.Add(_transpLabel);
            y += 18;
            // de opgeslagen waarde kan buiten 0..90 liggen na handmatig bewerken, daarom beklemmen
            _transp.AutoSize = false;
            _transp.Minimum = 0; _transp.Maximum = 90; _transp.TickFrequency = 15;
            _transp.SmallChange = 5; _transp.LargeChange = 15;
            int opgeslagen;
            // An unreadable value falls back to 60; the clamp then turns, for example, 120 into 90
            // and -5 into 0.
            if (!int.TryParse(Settings.Get("Opties", "WatermerkTransp", "60"), out opgeslagen)) opgeslagen = 60;
            _transp.Value = Math.Max(0, Math.Min(90, opgeslagen));
            // breder dan de kolom, met een negatieve marge
            _transp.SetBounds(-6, y, b + 12, 30);
            // Attached after the initial value was set, so WerkLabelBij is called once by hand
            // below.
            _transp.ValueChanged += (s, e) => { WerkLabelBij(); Bijwerken(); };
            Inhoud.Controls.Add(_transp);
            y += 36;
            WerkLabelBij();

            _richting.DropDownStyle = ComboBoxStyle.DropDownList;
            _richting.Font = Theme.Normaal;
            _richting.Items.Add(Tekst("wm_diagonal", "Diagonaal over de pagina"));
            _richting.Items.Add(Tekst("wm_horizontal", "Horizontaal in het midden"));
            _richting.SelectedIndex = 0;
            _richting.SelectedIndexChanged += (s, e) => Bijwerken();
            _richting.SetBounds(0, y, b, 22);
            Inhoud.Controls.Add(_richting);
            y += 28;

            _bereik.DropDownStyle = ComboBoxStyle.DropDownList;
            _bereik.Font = Theme.Normaal;
            _bereik.Items.Add(Tekst("wm_all", "Op alle pagina's"));
            _bereik.Items.Add(Tekst("wm_this", "Alleen op deze pagina"));
            _bereik.SelectedIndex = 0;
            _bereik.SelectedIndexChanged += (s, e) => Bijwerken();
            _bereik.SetBounds(0, y, b, 22);
            Inhoud.Controls.Add(_bereik);
            y += 30;

            FlatKnop weg = new FlatKnop { Text = Tekst("wm_remove", "Watermerk weghalen"), Bounds = new Rectangle(0, y, b, 26) };
            weg.Click += (s, e) => Weghalen();
            Inhoud.Controls.Add(weg);
            y += 30;

            _uitleg.Text = Tekst("wm_hint2", "Je ziet het meteen. Het watermerk komt pas bij het opslaan echt in de PDF.");
            _uitleg.Font = Theme.Klein;
            _uitleg.ForeColor = Theme.TekstZacht;
            _uitleg.SetBounds(0, y, b, 42);
            Inhoud.Controls.Add(_uitleg);

            // laat zien wat er al ligt
            WatermerkInstelling huidig = _doc.Watermerk;
            // Values from an existing watermark replace the Settings defaults applied above.
            if (huidig != null)
            {
                _tekst.Text = huidig.Tekst;
                _inkt = huidig.Kleur;
                _kleur.BackColor = _inkt;
                _transp.Value = Math.Max(0, Math.Min(90, huidig.Transparantie));
                // Index 0 means diagonal and 1 horizontal; for the range, 0 means all pages and 1
                // this page.
                _richting.SelectedIndex = huidig.Schuin ? 0 : 1;
                _bereik.SelectedIndex = huidig.AllePaginas ? 0 : 1;
                // A font missing from the list gives -1 and, like an empty name, selects the
                // standard entry.
                int i = string.IsNullOrEmpty(huidig.Lettertype) ? 0 : _lettertype.Items.IndexOf(huidig.Lettertype);
                _lettertype.SelectedIndex = i > 0 ? i : 0;
                _vet.Checked = huidig.Vet;
                WerkLabelBij();
            }
            // From here on every control change reaches Bijwerken.
            _bezig = false;
        }

        private void VulLijst()
        {
            // The typed text is kept while the items are rebuilt and restored afterwards.
            string huidig = _tekst.Text;
            _tekst.Items.Clear();
            _tekst.Items.AddRange(new object[]
            {
                Tekst("wm_draft", "CONCEPT"), Tekst("wm_confidential", "VERTROUWELIJK"),
                Tekst("wm_copy", "KOPIE"), Tekst("wm_sample", "VOORBEELD"), Tekst("wm_notvalid", "NIET GELDIG")
            });
            // A saved text equal to a built-in one or an earlier saved one is listed only once.
            foreach (string eigen in LeesEigen())
                if (!_tekst.Items.Contains(eigen)) _tekst.Items.Add(eigen);
            _tekst.Text = huidig;
        }

        private static System.Collections.Generic.List<string> LeesEigen()
        {
            System.Collections.Generic.List<string> lijst = new System.Collections.Generic.List<string>();
            // A Settings failure returns whatever was read so far.
            try
            {
                int n;
                // The count drives the loop, and an unparsable count reads as 0. For example,
                // Count 3 with Text2 empty gives two entries.
                if (!int.TryParse(Settings.Get("CustomWatermarks", "Count", "0"), out n)) n = 0;
                for (int i = 1; i <= n; i++)
                {
                    string tekst = Settings.Get("CustomWatermarks", "Text" + i, "");
                    if (tekst.Length > 0) lijst.Add(tekst);
                }
            }
            catch { }
            return lijst;
        }

        private static void SchrijfEigen(System.Collections.Generic.List<string> lijst)
        {
            try
            {
                // Writes Count and then Text1 to TextN. Keys numbered above a smaller new count
                // stay in Settings, but LeesEigen never reads past Count.
                Settings.Set("CustomWatermarks", "Count", lijst.Count.ToString());
                for (int i = 0; i < lijst.Count; i++) Settings.Set("CustomWatermarks", "Text" + (i + 1), lijst[i]);
            }
            catch { }
        }

        private void BewaarTekst()
        {
            string nieuw = (_tekst.Text ?? "").Trim();
            if (nieuw.Length == 0) { _tekst.Focus(); return; }
            // Text already in the list, whether built in or saved, is not stored again.
            if (_tekst.Items.Contains(nieuw)) return;

            // Rereads storage so the new text is appended to the saved texts rather than to the
            // combo items, which include the built-in ones.
            System.Collections.Generic.List<string> lijst = LeesEigen();
            lijst.Add(nieuw);
            SchrijfEigen(lijst);
            MeldOpgeslagen();
            VulLijst();
            // Sets the trimmed text and pushes it to the document.
            _tekst.Text = nieuw;
            Bijwerken();
        }

        private void WisTekst()
        {
            string wis = (_tekst.Text ?? "").Trim();
            if (wis.Length == 0) return;

            System.Collections.Generic.List<string> lijst = LeesEigen();
            // Remove fails for a built-in text and for typed text that was never saved; those get
            // an explanatory message instead.
            if (!lijst.Remove(wis))
            {
                MessageBox.Show(this, Tekst("wm_fixed", "Dit is een vaste tekst; die kan niet worden verwijderd."),
                    "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SchrijfEigen(lijst);
            MeldOpgeslagen();
            VulLijst();
            // Emptying the text makes Bijwerken clear the watermark from the document.
            _tekst.Text = "";
            Bijwerken();
        }

        private void WerkLabelBij()
        {
            // For example, a value of 60 is shown as 60 in the formatted label.
            _transpLabel.Text = string.Format(Tekst("wm_opacity", "Transparantie: {0}%"), _transp.Value);
        }

        private void KiesKleur()
        {
            using (ColorDialog dlg = new ColorDialog { Color = _inkt, FullOpen = true })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _inkt = dlg.Color;
                // Invalidate makes the swatch repaint in the new colour.
                _kleur.BackColor = _inkt; _kleur.Invalidate();
                Bijwerken();
            }
        }

        private void Bijwerken()
        {
            // Skipped during setup and while Weghalen clears the text.
            if (_bezig) return;
            string tekst = (_tekst.Text ?? "").Trim();
            // The Settings writes are wrapped separately, so a failure there still lets the
            // watermark update.
            try { Settings.Set("Opties", "WatermerkTransp", _transp.Value.ToString()); } catch { }
            // The standard entry at index 0 is stored and sent as an empty font name.
            string lettertype = _lettertype.SelectedIndex > 0 ? _lettertype.SelectedItem.ToString() : "";
            try { Settings.Set("Opties", "WatermerkFont", lettertype); Settings.Set("Opties", "WatermerkVet", _vet.Checked ? "1" : "0"); } catch { }
            // Empty text removes the watermark rather than drawing one with nothing in it.
            if (tekst.Length == 0) { _doc.ZetWatermerk(null); return; }
            // Pagina records the current page, alongside AllePaginas for the choice between all
            // pages and this one.
            _doc.ZetWatermerk(new WatermerkInstelling
            {
                Tekst = tekst,
                Kleur = _inkt,
                Transparantie = _transp.Value,
                Schuin = _richting.SelectedIndex == 0,
                AllePaginas = _bereik.SelectedIndex == 0,
                Pagina = _doc.HuidigePagina,
                Lettertype = lettertype,
                Vet = _vet.Checked
            });
        }

        /// <summary>De fonts waarvan Zetwerk een inbedbaar bestand vindt.</summary>
        private static System.Collections.Generic.List<string> BeschikbareFonts()
        {
            // Offers only the candidates for which Zetwerk finds an embeddable font file; a lookup
            // that throws skips that name.
            System.Collections.Generic.List<string> fonts = new System.Collections.Generic.List<string>();
            foreach (string naam in new[] { "Arial", "Aptos", "Calibri", "Candara", "Century Gothic", "Consolas",
                "Constantia", "Corbel", "Courier New", "Georgia", "Impact", "Segoe UI", "Tahoma",
                "Times New Roman", "Trebuchet MS", "Verdana" })
            {
                try { if (Zetwerk.InbedbaarFontBestand(naam) != null) fonts.Add(naam); } catch { }
            }
            return fonts;
        }

        private void Weghalen()
        {
            // _bezig keeps the TextChanged from the clearing away from Bijwerken, so the Settings
            // defaults are not rewritten. The document watermark is then cleared directly, and the
            // other controls keep their values.
            _bezig = true; _tekst.Text = ""; _bezig = false;
            _doc.ZetWatermerk(null);
        }

        /// <summary>
        /// Static so the constructor can call it in its base initializer.
        /// </summary>
        private static string Tekst(string sleutel, string terugval)
        {
            // Tries Lang.Get first; an empty result or an exception gives the supplied fallback.
            try { string v = Lang.Get(sleutel); if (!string.IsNullOrEmpty(v)) return v; }
            catch { }
            return terugval;
        }
    }
}
