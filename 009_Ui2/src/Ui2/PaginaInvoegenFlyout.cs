/*
 * Builds a form for inserting another PDF into the current document. The two radio groups sit in
 * separate panels, because radio buttons in one container exclude each other; this keeps the where
 * choice and the which choice independent. WerkBereikBij shows or hides the range field and moves
 * the pick button and status label by the stored block height, so the stack closes up when all
 * pages are chosen. Choosing a file in KiesBestand does the work at once. It checks the range
 * against the file's page count, turns the where choice into a 0-based position, calls the
 * DocumentController and reports the result in the status label, staying open for further inserts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Pagina's toevoegen: een PDF invoegen ná/vóór de huidige pagina of
    /// vooraan/achteraan het document.
    ///
    /// Twee keuzes: WAAR (ná/vóór de huidige pagina, voor/achteraan) en WELK
    /// deel van het ingevoegde bestand (alle pagina's of alleen een bereik
    /// 1,3,5 / 2-5).
    /// </summary>
    internal class PaginaInvoegenFlyout : Flyout
    {
        private readonly DocumentController _doc;

        public event EventHandler Ingevoegd;

        private readonly RadioButton _na = new RadioButton();
        private readonly RadioButton _voor = new RadioButton();
        private readonly RadioButton _achteraan = new RadioButton();
        private readonly RadioButton _vooraan = new RadioButton();

        private readonly RadioButton _alles = new RadioButton();
        private readonly RadioButton _bereik = new RadioButton();
        private readonly TextBox _bereikVeld = new TextBox();
        private readonly Label _bereikTip = new Label();

        private readonly Label _gekozen = new Label();
        private readonly FlatKnop _kies = new FlatKnop();

        // De Kies-knop en het veld eronder schuiven omhoog als het
        // Bereik-blokje niet getoond wordt.
        private int _kiesTop;
        private int _gekozenTop;
        /// <summary>
        /// Height of the range field plus its hint, 24 + 20 = 44 pixels, measured in the
        /// constructor.
        /// </summary>
        private int _bereikBlok;

        public PaginaInvoegenFlyout(DocumentController doc)
            : base(Tekst("ins_title", "Pagina's toevoegen"), "＋")
        {
            _doc = doc;
            int breedte = Flyout.InhoudBreedte;
            int y = 4;

            // --- waar ---
            Label lWaar = new Label();
            lWaar.Text = Tekst("ins_where", "Waar moeten de pagina's komen?");
            lWaar.Font = Theme.Vet;
            lWaar.ForeColor = Theme.Tekst;
            lWaar.Bounds = new Rectangle(0, y, breedte, 16);
            Inhoud.Controls.Add(lWaar);
            y += 19;

            Panel panelWaar = new Panel();
            // 84 pixels holds four choices of 21 each, the step VoegKeuze returns.
            panelWaar.Bounds = new Rectangle(0, y, breedte, 84);
            panelWaar.BackColor = Color.Transparent;
            Inhoud.Controls.Add(panelWaar);

            int r = 0;
            // The current page number is written into the first two labels once, when the flyout
            // is built.
            r = VoegKeuze(panelWaar, _na, String.Format(Tekst("ins_after", "Ná pagina {0}"), doc.HuidigePagina), r, breedte, true);
            r = VoegKeuze(panelWaar, _voor, String.Format(Tekst("ins_before", "Vóór pagina {0}"), doc.HuidigePagina), r, breedte, false);
            r = VoegKeuze(panelWaar, _achteraan, Tekst("ins_end", "Achteraan het document"), r, breedte, false);
            VoegKeuze(panelWaar, _vooraan, Tekst("ins_start", "Vooraan het document"), r, breedte, false);
            y += panelWaar.Height + 8;

            // --- welk deel ---
            Label lWelk = new Label();
            lWelk.Text = Tekst("ins_which", "Welke pagina's uit dat bestand?");
            lWelk.Font = Theme.Vet;
            lWelk.ForeColor = Theme.Tekst;
            lWelk.Bounds = new Rectangle(0, y, breedte, 16);
            Inhoud.Controls.Add(lWelk);
            y += 19;

            Panel panelWelk = new Panel();
            // Room for two choices of 21 pixels.
            panelWelk.Bounds = new Rectangle(0, y, breedte, 42);
            panelWelk.BackColor = Color.Transparent;
            Inhoud.Controls.Add(panelWelk);

            int r2 = VoegKeuze(panelWelk, _alles, Tekst("ins_all", "Alle pagina's"), 0, breedte, true);
            VoegKeuze(panelWelk, _bereik, Tekst("ins_range", "Alleen deze:"), r2, breedte, false);
            y += panelWelk.Height;

            int inspringing = 18;
            // The distance from here to the y after the hint becomes _bereikBlok.
            int bereikStart = y;
            _bereikVeld.Font = Theme.Normaal;
            _bereikVeld.Text = "1";
            _bereikVeld.SetBounds(inspringing, y, breedte - inspringing, 22);
            Inhoud.Controls.Add(_bereikVeld);
            y += 24;

            _bereikTip.Text = Tekst("ins_range_hint", "Bijvoorbeeld 1, 3 of 2-5");
            _bereikTip.Font = Theme.Klein;
            _bereikTip.ForeColor = Theme.TekstZacht;
            _bereikTip.Bounds = new Rectangle(inspringing, y, breedte - inspringing, 14);
            Inhoud.Controls.Add(_bereikTip);
            y += 20;

            _bereikBlok = y - bereikStart;
            // _bereik's CheckedChanged also fires when choosing the all-pages option unchecks it,
            // so this one handler covers both buttons.
            _bereik.CheckedChanged += delegate { WerkBereikBij(); };

            _kies.Text = Tekst("ins_pick", "Kies een PDF…");
            _kies.Primair = true;
            _kies.SetBounds(0, y, breedte, 26);
            _kies.Click += delegate { KiesBestand(); };
            Inhoud.Controls.Add(_kies);
            y += 30;

            _gekozen.Font = Theme.Klein;
            _gekozen.ForeColor = Theme.TekstZacht;
            _gekozen.SetBounds(0, y, breedte, 30);
            _gekozen.Text = Tekst("ins_hint", "Alle pagina's uit dat bestand worden ingevoegd.");
            Inhoud.Controls.Add(_gekozen);

            // Tops are taken with the range block laid out; the WerkBereikBij call below hides the
            // block, because the all-pages option starts checked, and moves both controls up.
            _kiesTop = _kies.Top;
            _gekozenTop = _gekozen.Top;
            WerkBereikBij();
        }

        /// <summary>
        /// Het bereikveld is alleen zinvol bij "Alleen deze". Bij "Alle
        /// pagina's" verdwijnt het; Kies en het veldje eronder gaan dan
        /// omhoog.
        /// </summary>
        private void WerkBereikBij()
        {
            bool aan = _bereik.Checked;
            _bereikVeld.Visible = aan;
            _bereikTip.Visible = aan;

            // Hidden block: both controls move up by _bereikBlok, so a pick button stored at 200
            // goes to 156; when shown, they return to the stored tops.
            int offset = aan ? 0 : -_bereikBlok;
            _kies.Top = _kiesTop + offset;
            _gekozen.Top = _gekozenTop + offset;

            // Terug naar de gewone kleur; na een invoeging stond de tekst
            // groen, en dat bleef staan als je op Alle pagina's / Alleen deze:
            // klikte.
            _gekozen.ForeColor = Theme.TekstZacht;
            _gekozen.Text = aan
                ? Tekst("ins_hint_range", "Alleen de opgegeven pagina's worden ingevoegd.")
                : Tekst("ins_hint", "Alle pagina's uit dat bestand worden ingevoegd.");

            PasHoogteAan();
            // Focus moves to the field only when the range is switched on, ready for typing.
            if (aan) _bereikVeld.Focus();
        }

        // --- bouw-helpers ---

        private static int VoegKeuze(Control ouder, RadioButton r, string tekst, int y, int breedte, bool aan)
        {
            r.Text = tekst;
            r.Font = Theme.Normaal;
            r.Checked = aan;
            r.SetBounds(0, y, breedte, 20);
            ouder.Controls.Add(r);
            // Each choice is 20 pixels high with a 1-pixel gap; the return value is the next
            // choice's y.
            return y + 21;
        }

        private static string Tekst(string sleutel, string terugval)
        {
            try
            {
                string t = Lang.Get(sleutel);
                if (!String.IsNullOrEmpty(t)) return t;
            }
            catch { }
            // Empty translations and exceptions from Lang.Get both fall back to the given text.
            return terugval;
        }

        // --- invoegen ---

        private void KiesBestand()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "PDF|*.pdf";
                dlg.Title = Tekst("ins_pick", "Kies een PDF…");
                // Cancelling the dialog inserts nothing and leaves the form unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // Null means all pages; a range string is sent only when the range option is
                // chosen.
                string bereik = null;
                if (_bereik.Checked)
                {
                    bereik = (_bereikVeld.Text ?? "").Trim();
                    // Ongeldig bereik blokkeert - dan liever zeggen hoe het wel
                    // moet.
                    int aantal = _doc.PaginasIn(dlg.FileName);
                    if (!BereikGeldig(bereik, aantal))
                    {
                        MessageBox.Show(this,
                            String.Format(Tekst("ins_range_bad", "Dat paginabereik klopt niet. Het bestand heeft {0} pagina's."), aantal),
                            "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                // The position is worked out only after the range check passes.
                int positie = BepaalInvoegpositie();

                Cursor.Current = Cursors.WaitCursor;
                bool gelukt;
                // The finally restores the cursor even if VoegBestandIn throws.
                try { gelukt = _doc.VoegBestandIn(dlg.FileName, positie, bereik); }
                finally { Cursor.Current = Cursors.Default; }

                if (!gelukt)
                {
                    MessageBox.Show(this,
                        Tekst("ins_failed", "Deze PDF kon niet worden ingevoegd."),
                        "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Green marks success; WerkBereikBij resets the colour the next time the range
                // choice changes.
                _gekozen.Text = Path.GetFileName(dlg.FileName) + " " + Tekst("ins_done", "ingevoegd.");
                _gekozen.ForeColor = Theme.Groen;
                // Raised while the flyout stays open, so several files can be inserted in turn.
                if (Ingevoegd != null) Ingevoegd(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Controleert het paginabereik vóór het invoegen: kommagescheiden
        /// (1,3), bereiken met streepje (2-5), binnen de grenzen van het
        /// bestand.
        /// </summary>
        private static bool BereikGeldig(string bereik, int aantal)
        {
            // Empty input, or a file count below 1, rejects every range.
            if (String.IsNullOrEmpty(bereik) || aantal < 1) return false;

            // Examples with aantal 5: "1, 3, 2-5" passes. "2-6" fails on the upper bound and "3-2"
            // because tot is below van. "1," and "1,,2" fail on an empty part, and "-3" fails
            // because the part before the dash is empty. Repeats and overlaps such as "2,2-3" are
            // accepted.
            foreach (string deel0 in bereik.Split(','))
            {
                string deel = deel0.Trim();
                if (deel.Length == 0) return false;

                // Only the first dash splits the part, so "2-3-4" leaves "3-4" after it, which
                // fails to parse.
                int streep = deel.IndexOf('-');
                if (streep < 0)
                {
                    int p;
                    // A single page must lie in 1..aantal.
                    if (!Int32.TryParse(deel, out p) || p < 1 || p > aantal) return false;
                }
                else
                {
                    int van;
                    int tot;
                    if (!Int32.TryParse(deel.Substring(0, streep).Trim(), out van)) return false;
                    if (!Int32.TryParse(deel.Substring(streep + 1).Trim(), out tot)) return false;
                    // A range needs van of at least 1, tot of at most aantal and tot not below
                    // van; a one-page range such as 4-4 is allowed.
                    if (van < 1 || tot < van || tot > aantal) return false;
                }
            }
            return true;
        }

        private int BepaalInvoegpositie()
        {
            // DocumentController.VoegBestandIn is 0-gebaseerd.
            if (_vooraan.Checked) return 0;
            // For 10 pages with page 4 current, the positions are: vooraan 0, achteraan 10, vóór
            // 3, ná 4.
            if (_achteraan.Checked) return _doc.PaginaAantal;
            // Math.Max keeps the position at 0 when HuidigePagina is 0.
            if (_voor.Checked) return Math.Max(0, _doc.HuidigePagina - 1);
            // "Ná pagina N" is 1-gebaseerd N = 0-gebaseerd N.
            return _doc.HuidigePagina;
        }
    }
}
