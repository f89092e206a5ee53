/*
 * Afdekken: een dekkend vlak over de gekozen plek, in een gekozen kleur.
 * De tekst eronder blijft in het bestand staan; dat moet de gebruiker weten.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TalbeNia;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Lets the user pick a fill colour and asks the host to place an opaque rectangle of that
    /// colour on the page. The colour comes either from a colour dialog or from a page pipette.
    /// StartPipet raises PipetGevraagd and shows a status line; the host later delivers the picked
    /// colour through ZetKleur and clears the status with PipetKlaar. The place button raises
    /// Plaatsen with the colour held at the moment of the click.
    /// </summary>
    internal class VerbergFlyout : Flyout
    {
        /// <summary>De gebruiker wil het afdekvlak op de pagina zien.</summary>
        public event EventHandler<Color> Plaatsen;
        /// <summary>De gebruiker wil een kleur van de pagina overnemen.</summary>
        public event EventHandler<bool> PipetGevraagd;

        private readonly FlatKnop _kleur = new FlatKnop();
        private readonly FlatKnop _pipet = new FlatKnop();
        private readonly Label _staat = new Label();
        /// <summary>
        /// Current fill colour, white until something else is chosen; the swatch button and
        /// Vulkleur both reflect it.
        /// </summary>
        private Color _vulkleur = Color.White;

        public VerbergFlyout()
            : base(TekstFlyout.Vertaal("ui2_hide_title", "Inhoud afdekken"), "▭")
        {
            // y is the top of the next row and b the content width.
            int y = 4, b = InhoudBreedte;
            Label uit = new Label
            {
                Text = TekstFlyout.Vertaal("ui2_hide_hint", "Plaatst een dekkend vlak over de tekst. De tekst eronder blijft in het bestand staan — moet hij echt weg, gebruik dan \"Alles in selectie verwijderen\"."),
                Font = Theme.Klein, ForeColor = Theme.TekstZacht, Bounds = new Rectangle(0, y, b, 58)
            };
            Inhoud.Controls.Add(uit);
            y += 62;

            // The heading sits 3 pixels lower to line up with the 24-pixel buttons. Its width of b
            // - 62 makes it end before the swatch at b - 58.
            Label kop = new Label { Text = TekstFlyout.Vertaal("ui2_hide_color", "Kleur van het vlak"), Font = Theme.Normaal, ForeColor = Theme.Tekst, Bounds = new Rectangle(0, y + 3, b - 62, 18) };
            Inhoud.Controls.Add(kop);
            _kleur.SetBounds(b - 58, y, 26, 24);
            _kleur.Staal = true;
            _kleur.BackColor = _vulkleur;
            _kleur.Click += (s, e) => KiesKleur();
            Inhoud.Controls.Add(_kleur);
            _pipet.ActieIcoon = RailIcoon.Actie.Pipet;
            // The pipette sits at the right edge, 2 pixels after the 26-wide swatch.
            _pipet.SetBounds(b - 28, y, 28, 24);
            _pipet.Click += (s, e) => StartPipet();
            Uitleg(_pipet, TekstFlyout.Vertaal("ui2_tip_pipet", "Kleur van de pagina overnemen"));
            Inhoud.Controls.Add(_pipet);
            y += 30;

            _staat.Font = Theme.Klein;
            _staat.ForeColor = Theme.TekstZacht;
            _staat.SetBounds(0, y, b, 28);
            Inhoud.Controls.Add(_staat);
            y += 30;

            FlatKnop plaats = new FlatKnop { Text = TekstFlyout.Vertaal("ui2_place", "Plaats op pagina"), Primair = true, Bounds = new Rectangle(0, y, b, 26) };
            // Reads _vulkleur at click time, so a colour set just before by the pipette is the one
            // sent.
            plaats.Click += (s, e) => { EventHandler<Color> h = Plaatsen; if (h != null) h(this, _vulkleur); };
            Inhoud.Controls.Add(plaats);
        }

        private void KiesKleur()
        {
            using (ColorDialog dlg = new ColorDialog())
            {
                dlg.Color = _vulkleur;
                dlg.FullOpen = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Goes through ZetKleur so the field and the swatch stay in step.
                ZetKleur(dlg.Color);
            }
        }

        private void StartPipet()
        {
            EventHandler<bool> h = PipetGevraagd;
            // The event always carries true; the end of picking is reported back through
            // PipetKlaar.
            if (h != null) h(this, true);
            _staat.Text = TekstFlyout.Vertaal("ui2_pick_active", "Pipet aan: beweeg over de pagina, klik om vast te zetten, Esc stopt.");
            _staat.ForeColor = Theme.Accent;
        }

        /// <summary>Zet de kleur van het vlak, ook vanuit de pipet op de pagina.</summary>
        public void ZetKleur(Color c)
        {
            // Public so the host can deliver a pipette colour; it changes only the colour, not the
            // status line.
            _vulkleur = c;
            _kleur.BackColor = c;
        }

        /// <summary>De vensterkant heeft de pipet gebruikt of losgelaten.</summary>
        public void PipetKlaar()
        {
            // Returns the status line to empty and its normal colour after StartPipet highlighted
            // it.
            _staat.Text = "";
            _staat.ForeColor = Theme.TekstZacht;
        }

        public Color Vulkleur { get { return _vulkleur; } }
    }
}
