using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PDFixer.Ui2 {

    /// <summary>Flyout voor het plaatsen van een tekst. Aanroepen: op de pagina klikken voor een
    /// tekstvak, typen in het veld en dan "Plaats", en de tekst verschijnt op die plek. De tekst komt
    /// in de PDF zelf; slepen verplaats, klikken wijzigt, en met de grepen aan de zijkant wijzig je
    /// de breedte.</summary>
    internal class TekstFlyout : Flyout {

        readonly TextBox _tekst = new TextBox();
        readonly ComboBox _bewaard = new ComboBox();
        readonly FlatKnop _bewaar = new FlatKnop();
        readonly FlatKnop _wis = new FlatKnop();
        readonly FlatKnop _lettertype = new FlatKnop();
        readonly FlatKnop _kleur = new FlatKnop();
        readonly FlatKnop _plaats = new FlatKnop();
        readonly FlatKnop _datum = new FlatKnop();
        readonly FlatKnop _datumVorm = new FlatKnop();
        readonly FlatKnop _tekstvak = new FlatKnop();
        Font _font;
        Color _voorgrond;

        public event EventHandler<TextOverlayObject> Plaatsen;
        /// <summary>Er moet eerst gekozen worden welk tekstvak aan de beurt is, op de pagina zelf.</summary>
        public event EventHandler TekstvakGevraagd;

        public TekstFlyout() : base(Vertaal("ae_plaatsTekst", "Tekst"), "T") {
            Int32 y = 4, w = Flyout.InhoudBreedte;
            // Font and colour come from the settings once, when the flyout is built.
            _font = LeesFont();
            _voorgrond = LeesKleur();

            // Bovenaan een optie die weinig ruimte kost: een tekstvak op de pagina zelf zetten.
            _tekstvak.Text = Vertaal("ui2_tekstvak", "Tekstvak op de pagina");
            _tekstvak.GereedschapIcoon = Gereedschap.Tekst;
            _tekstvak.SetBounds(0, y, w, 26);
            // Without a subscriber the click does nothing.
            _tekstvak.Click += delegate { if (TekstvakGevraagd != null) TekstvakGevraagd(this, EventArgs.Empty); };
            Uitleg(_tekstvak, Vertaal("ui2_tekstvak_tip", "Klik op de pagina voor een tekstvak, of sleep om de breedte te kiezen. De tekst komt in de PDF zelf. Esc = annuleren."));
            Inhoud.Controls.Add(_tekstvak);
            y += 34;

            // De tekst zelf: meerdere regels mogelijk.
            _tekst.Font = Theme.Normaal;
            // Een eerder bewaarde tekst prikken, dus niet alles opnieuw intypen.
            _bewaard.DropDownStyle = ComboBoxStyle.DropDownList;
            _bewaard.Font = Theme.Normaal;
            _bewaard.SetBounds(0, y, w - 56, 22);
            _bewaard.SelectedIndexChanged += delegate {
                String keuze = _bewaard.SelectedItem as String;
                // A cleared selection gives a null item, so it never empties the text field.
                if (!String.IsNullOrEmpty(keuze)) _tekst.Text = keuze;
            };
            Inhoud.Controls.Add(_bewaard);
            _bewaar.Icoon = "+";
            _bewaar.SetBounds(w - 52, y, 24, 22);
            _bewaar.Click += delegate { BewaarTekst(); };
            Uitleg(_bewaar, Vertaal("ui2_tip_txt_save", "Deze tekst bewaren in de lijst"));
            Inhoud.Controls.Add(_bewaar);
            _wis.ActieIcoon = RailIcoon.Actie.Verwijderen;
            _wis.SetBounds(w - 26, y, 26, 22);
            _wis.Click += delegate { WisTekst(); };
            Uitleg(_wis, Vertaal("ui2_tip_txt_del", "Bewaarde tekst verwijderen"));
            Inhoud.Controls.Add(_wis);
            y += 26;
            VulBewaard();
            _tekst.Multiline = true;
            _tekst.SetBounds(0, y, w, 46);
            Inhoud.Controls.Add(_tekst);
            y += 52;

            // De datum van vandaag, in de gekozen notatie. Het veld ernaast kiest een andere notatie.
            _datum.Text = Vertaal("ui2_date", "Datum");
            _datum.SetBounds(0, y, 90, 22);
            // The format is read on every click, so a choice made in the menu applies immediately.
            _datum.Click += delegate { CanvasHost.VoegDatumIn(_tekst, CanvasHost.DatumTekst(Settings.Get("Opties", "DatumVorm", "kort"))); };
            Uitleg(_datum, Vertaal("ui2_date_tip", "Datum van vandaag invoegen (Ctrl+;); rechtsklik voor de notatie"));
            Inhoud.Controls.Add(_datum);
            _datumVorm.Icoon = "\u25BE";
            _datumVorm.SetBounds(92, y, 22, 22);
            _datumVorm.Click += delegate { CanvasHost.ToonDatumMenu(_datumVorm, _tekst); };
            Inhoud.Controls.Add(_datumVorm);
            y += 28;

            // Lettertype en kleur van de tekst zelf.
            _lettertype.Text = Beschrijving(_font);
            _lettertype.SetBounds(0, y, w - 30, 24);
            _lettertype.Click += delegate { KiesFont(); };
            Inhoud.Controls.Add(_lettertype);
            _kleur.SetBounds(w - 26, y, 26, 24);
            _kleur.Staal = true;
            _kleur.BackColor = _voorgrond;
            _kleur.Click += delegate { KiesKleur(); };
            Inhoud.Controls.Add(_kleur);
            y += 30;

            // Op de pagina zelf plaatsen; hierna begint het echte neerzetten met de muis.
            _plaats.Text = Vertaal("ui2_place", "Plaats op pagina");
            _plaats.Primair = true;
            _plaats.SetBounds(0, y, w, 26);
            _plaats.Click += delegate { Plaats(); };
            Inhoud.Controls.Add(_plaats);
            y += 30;

            Label uitleg = new Label { Text = Vertaal("ui2_text_tip",
                "Komt in de PDF zelf. Slepen verplaatst; klik erin om te wijzigen, dan veranderen de grepen opzij de breedte."),
                Font = Theme.Klein, ForeColor = Theme.TekstZacht,
                Bounds = new Rectangle(0, y, w, 28) };
            Inhoud.Controls.Add(uitleg);
        }

        /// <summary>Een woord uit het taalbestand, anders het standaardwoord. Zo rekent het paneel niet
        /// op een vertaling ergens anders in het bestand.</summary>
        internal static String Vertaal(String sleutel, String terugval) {
            // A missing key, an empty translation or an exception all give the fallback.
            try { String t = Lang.Get(sleutel); if (!String.IsNullOrEmpty(t)) return t; }
            catch { }
            return terugval;
        }

        internal static Font LeesTekstFont() { return LeesFont(); }
        internal static Color LeesTekstKleur() { return LeesKleur(); }

        /// <summary>De opmaak van de tekst (lettertype, grootte en kleur) bewaren in de instellingen.</summary>
        internal static void BewaarTekstOpmaak(Font font, Color kleur) {
            try {
                if (font != null) {
                    Settings.Set("Opties", "TextFont", font.Name);
                    // Invariant culture, so LeesFont can parse the size back in any locale.
                    Settings.Set("Opties", "TextSize", font.Size.ToString(CultureInfo.InvariantCulture));
                }
                // Stored as "R,G,B", so alpha is dropped.
                Settings.Set("Opties", "TextColor", kleur.R + "," + kleur.G + "," + kleur.B);
            } catch { }
        }

        static Font LeesFont() {
            try {
                String naam = Settings.Get("Opties", "TextFont", "Microsoft Sans Serif");
                Single grootte;
                if (!Single.TryParse(Settings.Get("Opties", "TextSize", "11"),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out grootte) || grootte < 4) grootte = 11;
                return new Font(naam, grootte);
            } catch { return new Font("Microsoft Sans Serif", 11); }
        }

        static Color LeesKleur() {
            try {
                String s = Settings.Get("Opties", "TextColor", "");
                if (!String.IsNullOrEmpty(s)) {
                    String[] d = s.Split(',');
                    // Needs exactly three parts. A parse error or a value outside 0–255 ends in
                    // the catch and gives black.
                    if (d.Length == 3) return Color.FromArgb(Int32.Parse(d[0]), Int32.Parse(d[1]), Int32.Parse(d[2]));
                }
            } catch { }
            return Color.Black;
        }

        /// <summary>
        /// For example "Arial  10.5pt", or "Arial  11pt" for a whole size.
        /// </summary>
        static String Beschrijving(Font f) { return f.Name + "  " + f.Size.ToString("0.#") + "pt"; }

        void KiesFont() {
            using (FontDialog dg = new FontDialog()) {
                dg.Font = _font; dg.ShowColor = false;
                if (dg.ShowDialog(this) != DialogResult.OK) return;
                _font = dg.Font;
                _lettertype.Text = Beschrijving(_font);
                // Meteen bewaren in de instellingen.
                Settings.Set("Opties", "TextFont", _font.Name);
                Settings.Set("Opties", "TextSize", _font.Size.ToString(CultureInfo.InvariantCulture));
            }
        }

        void KiesKleur() {
            using (ColorDialog dg = new ColorDialog()) {
                dg.Color = _voorgrond; dg.FullOpen = true;
                if (dg.ShowDialog(this) != DialogResult.OK) return;
                _voorgrond = dg.Color;
                _kleur.BackColor = _voorgrond;
                // Same "R,G,B" form that LeesKleur reads back.
                Settings.Set("Opties", "TextColor", _voorgrond.R + "," + _voorgrond.G + "," + _voorgrond.B);
            }
        }

        /// <summary>De bewaarde teksten uit de instellingen (sectie "StampTexts", sleutels Count/Text1/...).</summary>
        static List<String> LeesBewaard() {
            List<String> lijst = new List<String>();
            try {
                Int32 aantal;
                if (!Int32.TryParse(Settings.Get("StampTexts", "Count", "0"), out aantal)) aantal = 0;
                for (Int32 i = 1; i <= aantal; i++) {
                    String t = Settings.Get("StampTexts", "Text" + i, "");
                    // Empty entries are skipped, so list positions need not match the key numbers.
                    if (t.Length > 0) lijst.Add(t);
                }
            } catch { }
            return lijst;
        }
        static void SchrijfBewaard(List<String> lijst) {
            try {
                // Count limits reading, so leftover higher Text keys from a longer list are
                // ignored.
                Settings.Set("StampTexts", "Count", lijst.Count.ToString());
                for (Int32 i = 0; i < lijst.Count; i++) Settings.Set("StampTexts", "Text" + (i + 1), lijst[i]);
            } catch { }
        }
        void VulBewaard() {
            _bewaard.Items.Clear();
            foreach (String t in LeesBewaard()) _bewaard.Items.Add(t);
        }
        void BewaarTekst() {
            String tekst = (_tekst.Text ?? "").Trim();
            if (tekst.Length == 0) { _tekst.Focus(); return; }
            List<String> lijst = LeesBewaard();
            // A duplicate is not stored again, and the selection is left as it was.
            if (lijst.Contains(tekst)) return;
            lijst.Add(tekst);
            SchrijfBewaard(lijst);
            VulBewaard();
            _bewaard.SelectedItem = tekst;
        }
        void WisTekst() {
            String keuze = _bewaard.SelectedItem as String;
            if (String.IsNullOrEmpty(keuze)) return;
            List<String> lijst = LeesBewaard();
            // If the stored list no longer holds the selected text, nothing is written.
            if (!lijst.Remove(keuze)) return;
            SchrijfBewaard(lijst);
            VulBewaard();
        }

        void Plaats() {
            String tekst = _tekst.Text;
            // Whitespace-only text is refused, but the text itself is placed untrimmed.
            if (String.IsNullOrEmpty(tekst.Trim())) { _tekst.Focus(); return; }
            TextOverlayObject o = new TextOverlayObject();
            o.Text = tekst;
            o.Font = _font;
            o.ForeColor = _voorgrond;
            // Handlers receive the object before the field is cleared. With no handler the text is
            // still cleared.
            if (Plaatsen != null) Plaatsen(this, o);
            _tekst.Clear();
            // Clearing the selection makes choosing the same saved text again fire
            // SelectedIndexChanged.
            _bewaard.SelectedIndex = -1;
            _tekst.Focus();
        }

        /// <summary>De breedte en hoogte die de tekst uiteindelijk krijgt, in paginafracties.
        /// Zo kun je bij het klikken in het midden zetten, in plaats van op de zichtbare hoek.</summary>
        public SizeF GeschatteMaat() {
            // De werkelijke breedte van de tekst in het gekozen lettertype, omgerekend van schermpunten
            // naar pagina-fracties.
            Size m = TextRenderer.MeasureText(_tekst.Text.Length > 0 ? _tekst.Text : "Tekst", _font);
            // Screen pixels become points via 72/96, then a fraction of 595 wide and 842 high. For
            // example, 200 px wide gives 150 pt, about 0.252 of the width.
            Single w = m.Width * 72f / 96f / 595f;
            Single h = m.Height * 72f / 96f / 842f;
            // Clamped so a very short or very long text still gives a usable box. A 20 px high
            // line gives about 0.018, which is raised to 0.02.
            return new SizeF(Math.Max(0.05f, Math.Min(0.9f, w)), Math.Max(0.02f, Math.Min(0.5f, h)));
        }
    }

    /// <summary>Flyout voor symbolen: een kruis, een vinkje of eigen tekens. Net als de tekst komt het
    /// symbool in de PDF zelf.</summary>
    internal class SymboolFlyout : Flyout {

        // De lijst met tekens die je erin kunt zetten.
        static readonly String[] Keuze = new String[] {
            "✓", "✔", "✗", "✘", "●", "○", "■", "□", "★", "☆",
            "→", "←", "↑", "↓", "•", "·", "§", "¶", "†", "‡",
            "©", "®", "™", "€", "°", "±", "×", "÷", "!", "?", "+", "*"
        };
        /// <summary>
        /// The symbol colour is not stored in the settings and starts black for each new flyout.
        /// </summary>
        Color _kleurWaarde = Color.Black;
        FlatKnop _kleur;

        /// <summary>Eigen tekens die bewaard worden, zodat je ze niet steeds opnieuw hoeft te zoeken.</summary>
        const Int32 MaxEigen = 8;
        FlatKnop _voegToe;
        Int32 _rijY;

        public event EventHandler<SymbolOverlayObject> Plaatsen;

        public SymboolFlyout() : base(TekstFlyout.Vertaal("ae_secSymbols", "Symbolen"), "✓") {
            BouwOp();
        }

        // Het paneel opbouwen. Dit ook steeds opnieuw doen doen als er een eigen teken bijkomt of af
        // gaat, want het aantal knoppen verandert dan.
        void BouwOp() {
            // Everything is rebuilt from the settings, so _kleur and _voegToe are replaced each
            // time.
            Inhoud.Controls.Clear();
            Int32 y = 4, w = Flyout.InhoudBreedte;

            // De twee ingebouwde symbolen eerst, want die hebben altijd dezelfde plek.
            FlatKnop kruis = new FlatKnop { Icoon = "✗", Text = TekstFlyout.Vertaal("ui2_sym_cross", "Kruis"), Bounds = new Rectangle(0, y, (w - 6) / 2, 30) };
            kruis.Click += delegate { Maak(SymbolOverlayObject.SymbolKind.Cross); };
            Inhoud.Controls.Add(kruis);
            FlatKnop vink = new FlatKnop { Icoon = "✓", Text = TekstFlyout.Vertaal("ui2_sym_check", "Vinkje"), Bounds = new Rectangle((w - 6) / 2 + 6, y, (w - 6) / 2, 30) };
            vink.Click += delegate { Maak(SymbolOverlayObject.SymbolKind.Checkmark); };
            Inhoud.Controls.Add(vink);
            y += 36;

            // Daarna de eigen tekens, en een plusknop om er een bij te zetten (tot het maximum).
            List<String> eigen = LeesEigen();
            // Four columns with three 6 px gaps. For example, w=200 gives buttons 45 px wide.
            Int32 naast = (w - 18) / 4, kolom = 0;
            _rijY = y;
            foreach (String teken in eigen) {
                // Each button's handlers capture their own character.
                String t = teken;
                FlatKnop knop = new FlatKnop { Icoon = t, Bounds = new Rectangle(kolom * (naast + 6), y, naast, 30) };
                knop.Click += delegate { MaakTeken(t); };
                knop.MouseUp += delegate(Object s, MouseEventArgs e) {
                    if (e.Button == MouseButtons.Right) VerwijderEigen(t);
                };
                Uitleg(knop, TekstFlyout.Vertaal("ui2_sym_own_tip", "Klik om te plaatsen. Weghalen doe je met de plusknop, of met een rechtsklik hier."));
                Inhoud.Controls.Add(knop);
                kolom++;
                // Four per row. _rijY keeps the top of the row now being filled.
                if (kolom == 4) { kolom = 0; y += 36; _rijY = y; }
            }
            // Once eight are chosen there is no plus button, and a right-click on a character is
            // the only removal left in the panel.
            if (eigen.Count < MaxEigen) {
                _voegToe = new FlatKnop { Icoon = "+" };
                _voegToe.Bounds = new Rectangle(kolom * (naast + 6), y, naast, 30);
                _voegToe.Click += delegate { KiesNieuwTeken(); };
                Uitleg(_voegToe, TekstFlyout.Vertaal("ui2_sym_add", "Symbolen kiezen: toevoegen en weghalen"));
                Inhoud.Controls.Add(_voegToe);
                kolom++;
            }
            // Closes a partly filled row. With exactly eight characters kolom is 0 and no empty
            // row is added.
            if (kolom > 0) y += 36;

            // De kleur geldt voor alles dat hierna met een klik geplaatst wordt.
            Label kleurlabel = new Label { Text = TekstFlyout.Vertaal("ui2_sym_color", "Kleur"), Font = Theme.Normaal, ForeColor = Theme.Tekst,
                Bounds = new Rectangle(0, y + 4, 44, 18) };
            Inhoud.Controls.Add(kleurlabel);
            _kleur = new FlatKnop { Staal = true };
            _kleur.BackColor = _kleurWaarde;
            _kleur.SetBounds(48, y, 30, 24);
            _kleur.Click += delegate { KiesKleur(); };
            Inhoud.Controls.Add(_kleur);
            y += 30;

            Label uitleg2 = new Label { Text = TekstFlyout.Vertaal("ui2_sym_tip", "Klik daarna op de pagina om het symbool daar neer te zetten."), Font = Theme.Klein, ForeColor = Theme.TekstZacht,
                Bounds = new Rectangle(0, y, w, 28) };
            Inhoud.Controls.Add(uitleg2);
            // Runs after layout, because the number of rows depends on how many characters there
            // are.
            PasHoogteAan();
        }

        /// <summary>De eigen tekens uit de instellingen (sectie "EigenSymbolen", sleutels Count/Teken1/...),
        /// zonder dubbele en niet meer dan het maximum.</summary>
        static List<String> LeesEigen() {
            List<String> lijst = new List<String>();
            try {
                Int32 aantal;
                if (!Int32.TryParse(Settings.Get("EigenSymbolen", "Count", "0"), out aantal)) aantal = 0;
                // Stops at MaxEigen and skips empty and duplicate entries, so the list can be
                // shorter than the stored Count.
                for (Int32 i = 1; i <= aantal && lijst.Count < MaxEigen; i++) {
                    String t = Settings.Get("EigenSymbolen", "Teken" + i, "");
                    if (t.Length > 0 && !lijst.Contains(t)) lijst.Add(t);
                }
            } catch { }
            return lijst;
        }
        static void SchrijfEigen(List<String> lijst) {
            try {
                // Count is written first. Reading never goes past Count, so leftover higher Teken
                // keys are ignored.
                Settings.Set("EigenSymbolen", "Count", lijst.Count.ToString());
                for (Int32 i = 0; i < lijst.Count; i++) Settings.Set("EigenSymbolen", "Teken" + (i + 1), lijst[i]);
            } catch { }
        }
        void VerwijderEigen(String teken) {
            List<String> lijst = LeesEigen();
            if (!lijst.Remove(teken)) return;
            SchrijfEigen(lijst);
            BouwOp();
        }

        /// <summary>Het overzicht met alle symbolen die erin kunnen, zodat we het niet met een
        /// invoerbalk hoeven te doen. Wat er in het paneel staat is ingedrukt, klikken schakelt er een
        /// uit of in (tot het maximum), en het paneel past zich meteen aan.</summary>
        void KiesNieuwTeken() {
            using (Form dg = new Form()) {
                dg.Text = TekstFlyout.Vertaal("ui2_sym_pick", "Symbool kiezen");
                dg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dg.StartPosition = FormStartPosition.CenterParent;
                dg.MinimizeBox = false; dg.MaximizeBox = false;
                dg.ClientSize = new Size(368, 262);

                Label uitleg = new Label { Font = Theme.Klein, ForeColor = Theme.TekstZacht,
                    Bounds = new Rectangle(10, 190, dg.ClientSize.Width - 110, 32) };
                Button sluiten = new Button { Text = TekstFlyout.Vertaal("ui2_close", "Sluiten"), DialogResult = DialogResult.Cancel,
                    Bounds = new Rectangle(dg.ClientSize.Width - 92, 218, 82, 26) };

                // Een knop per teken in de keuzelijst.
                FlatKnop[] knoppen = new FlatKnop[Keuze.Length];

                // Hetzelfde rooster als in het paneel zelf, met de gekozen tekens ingedrukt. Zo zie je
                // in een oogopslag wat erin zit, in plaats van dat je alle symbolen opnieuw moet
                // herkennen. Klikken zet er een bij, of haalt er juist een af als hij al in het paneel zit.
                Action verversen = delegate {
                    List<String> gekozen = LeesEigen();
                    for (Int32 i = 0; i < Keuze.Length; i++) {
                        Boolean in_paneel = gekozen.Contains(Keuze[i]);
                        knoppen[i].Ingedrukt = in_paneel;
                        // When full, only chosen characters stay enabled, so they can still be
                        // removed but nothing new can be added.
                        knoppen[i].Enabled = in_paneel || gekozen.Count < MaxEigen;
                        knoppen[i].Invalidate();
                    }
                    Int32 vrij = MaxEigen - gekozen.Count;
                    uitleg.Text = vrij > 0
                        ? String.Format(TekstFlyout.Vertaal("ui2_sym_pick_note", "Klik om toe te voegen, klik nog eens om weg te halen. Nog {0} mogelijk."), vrij)
                        : TekstFlyout.Vertaal("ui2_sym_pick_full", "Het paneel is vol. Klik een gekozen symbool om het weg te halen.");
                };

                for (Int32 i = 0; i < Keuze.Length; i++) {
                    String teken = Keuze[i];
                    // Eight per row on a 44 px pitch. The 32 characters fill four rows ending at
                    // y=180, just above the note at y=190.
                    FlatKnop knop = new FlatKnop { Icoon = teken, Bounds = new Rectangle(8 + (i % 8) * 44, 8 + (i / 8) * 44, 40, 40) };
                    knop.Click += delegate {
                        List<String> gekozen = LeesEigen();
                        // Toggles the character. If the panel is full and the character is not
                        // chosen, nothing is written.
                        if (gekozen.Contains(teken)) gekozen.Remove(teken);
                        else if (gekozen.Count < MaxEigen) gekozen.Add(teken);
                        else return;
                        SchrijfEigen(gekozen);
                        // The flyout behind the dialog is rebuilt on every click, so its buttons
                        // change while the dialog is still open.
                        BouwOp();      // het paneel zelf wordt eronder opnieuw gebouwd.
                        // Reads the settings again after the write, so the pressed and enabled
                        // state matches what was actually stored.
                        verversen();
                    };
                    knoppen[i] = knop;
                    dg.Controls.Add(knop);
                }
                dg.Controls.Add(uitleg);
                dg.Controls.Add(sluiten);
                // Esc closes the dialog. Changes are already saved per click, so closing undoes
                // nothing.
                dg.CancelButton = sluiten;
                verversen();
                dg.ShowDialog(this);
            }
        }
        void MaakTeken(String teken) {
            // Custom characters go out as text in a fixed symbol font. The built-in kinds in Maak
            // carry no character.
            SymbolOverlayObject o = new SymbolOverlayObject { Teken = teken, Lettertype = "Segoe UI Symbol", Color = _kleurWaarde };
            if (Plaatsen != null) Plaatsen(this, o);
        }

        void KiesKleur() {
            using (ColorDialog dg = new ColorDialog()) {
                dg.Color = _kleurWaarde;
                if (dg.ShowDialog(this) != DialogResult.OK) return;
                _kleurWaarde = dg.Color;
                // Only affects symbols placed after this.
                _kleur.BackColor = _kleurWaarde;
            }
        }

        void Maak(SymbolOverlayObject.SymbolKind soort) {
            SymbolOverlayObject o = new SymbolOverlayObject { Symbol = soort, Color = _kleurWaarde };
            if (Plaatsen != null) Plaatsen(this, o);
        }
    }
}
