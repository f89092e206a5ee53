/*
 * Asks the user how letterhead should be placed when a scanned page would hide it, and runs the
 * check before a background letterhead is applied. LetterheadDekkingControle.Voer analyses the
 * target pages with LetterheadTransparency.AnalyzePage and removes covering white fills when
 * WitVlakMelding.MagWeghalen allows it. It counts the pages where a fill was removed. Only when a
 * full-page image was found and an owner window is given does it show ScanDekkingDialoog. It then
 * turns the answer into the Afgebroken flag or a LetterheadDekking value on the returned Uitkomst.
 */
using TalbeNia;
using System;
using System.Drawing;
using System.Windows.Forms;
using RensaRio;

namespace PDFixer
{
    /// <summary>
    /// De keuze van de gebruiker bij gescande pagina's: zo'n pagina is ondoorzichtig en
    /// bedekt het briefpapier dat eronder gelegd wordt.
    /// </summary>
    internal sealed class ScanDekkingDialoog : Form
    {
        /// <summary>
        /// These are the values Vraag returns; ANNULEER is also what comes back when the window is
        /// closed with its close box, because _antwoord starts at it.
        /// </summary>
        public const int ANNULEER = 0;
        public const int VERMENIGVULDIG = 1;
        public const int VOORGROND = 2;
        public const int TOCH_ACHTERGROND = 3;

        int _antwoord = ANNULEER;

        static string T(string key, string fallback)
        {
            string v = Lang.Get(key);
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        /// <summary>
        /// The answer is read before the using block disposes the dialog; the DialogResult of
        /// ShowDialog is not used.
        /// </summary>
        public static int Vraag(IWin32Window eigenaar)
        {
            using (ScanDekkingDialoog d = new ScanDekkingDialoog())
            {
                d.ShowDialog(eigenaar);
                return d._antwoord;
            }
        }

        ScanDekkingDialoog()
        {
            Text = T("lh_scan_title", "Gescande pagina's bedekken het briefpapier");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(460, 292);

            Label intro = new Label();
            intro.Text = T("lh_scan_intro", "Dit document bevat gescande pagina's. Zo'n pagina is één grote afbeelding en dus ondoorzichtig: briefpapier dat eronder ligt blijft onzichtbaar, en er valt niets weg te halen.");
            intro.SetBounds(14, 12, 432, 60);

            Button vermenigvuldig = new Button();
            vermenigvuldig.Text = T("lh_scan_multiply", "Inhoud doorzichtig maken (aanbevolen)");
            vermenigvuldig.SetBounds(14, 80, 432, 30);
            // Each choice button stores its constant and closes the form, so the stored value
            // alone carries the answer.
            vermenigvuldig.Click += delegate { _antwoord = VERMENIGVULDIG; Close(); };

            Label vt = new Label();
            vt.Text = T("lh_scan_multiply_hint", "Het briefpapier blijft eronder liggen en het wit van de scan wordt doorzichtig. De scan zelf blijft volledig intact.");
            vt.ForeColor = SystemColors.GrayText;
            vt.SetBounds(30, 112, 416, 32);

            Button voor = new Button();
            voor.Text = T("lh_scan_front", "Briefpapier vóór de inhoud leggen");
            voor.SetBounds(14, 150, 432, 30);
            voor.Click += delegate { _antwoord = VOORGROND; Close(); };

            Label vo = new Label();
            vo.Text = T("lh_scan_front_hint", "Altijd zichtbaar, maar het briefpapier bedekt de scan - alleen geschikt bij een licht ontwerp met veel wit.");
            vo.ForeColor = SystemColors.GrayText;
            vo.SetBounds(30, 182, 416, 32);

            Button toch = new Button();
            toch.Text = T("lh_scan_keep", "Toch als achtergrond toepassen");
            toch.SetBounds(14, 220, 212, 28);
            toch.Click += delegate { _antwoord = TOCH_ACHTERGROND; Close(); };

            Button annuleer = new Button();
            annuleer.Text = T("lh_cancel", "Annuleren");
            annuleer.SetBounds(234, 220, 212, 28);
            annuleer.Click += delegate { _antwoord = ANNULEER; Close(); };

            Controls.AddRange(new Control[] { intro, vermenigvuldig, vt, voor, vo, toch, annuleer });
            // Enter picks the recommended transparent option and Escape cancels.
            AcceptButton = vermenigvuldig;
            CancelButton = annuleer;
        }
    }

    /// <summary>
    /// Controle vooraf bij briefpapier als achtergrond: witte vlakken die het briefpapier
    /// bedekken worden weggehaald als dat mag, en bij gescande pagina's kiest de gebruiker
    /// hoe het briefpapier gelegd wordt.
    /// </summary>
    internal static class LetterheadDekkingControle
    {
        /// <summary>
        /// Limits the analysis to the first 50 target pages, whatever the document length.
        /// </summary>
        const int MAX_PAGINAS = 50;

        /// <summary>
        /// Wat de controle vond. <see cref="Gevonden"/> bevat de dekking van de geanalyseerde
        /// pagina's, <see cref="HersteldePaginas"/> het aantal pagina's waarop een wit vlak
        /// is weggehaald.
        /// </summary>
        internal sealed class Uitkomst
        {
            public PageCoverage Gevonden;
            public int HersteldePaginas;
            /// <summary>
            /// Set only when the user cancels the scan question.
            /// </summary>
            public bool Afgebroken;
            /// <summary>
            /// Keeps its default unless the user picks the transparent or front option.
            /// </summary>
            public LetterheadDekking Dekking;

            /// <summary>Er is een wit vlak opgeruimd.</summary>
            public bool ErIsIetsHersteld { get { return HersteldePaginas > 0; } }
        }

        public static Uitkomst Voer(DebenuPDFLibraryDLL1611.PDFLibrary dpl, int docId,
                                    LetterheadSet set, IWin32Window eigenaar)
        {
            Uitkomst u = new Uitkomst();
            // Early returns give an empty Uitkomst with no analysis and no question.
            if (dpl == null || set == null || docId == 0) return u;
            // Only sets that place the letterhead behind the content are checked, since a
            // letterhead in front cannot be covered.
            if (set.FrontBack != LetterheadFrontBack.Background) return u;

            // Worked out once, so every analysed page uses the same policy, set and suite setting.
            bool wegMaken = WitVlakMelding.MagWeghalen(set);
            try
            {
                dpl.SelectDocument(docId);
                var paginas = LetterheadApplier.TargetPages(set, dpl.PageCount());
                int geteld = 0;
                foreach (int page in paginas)
                {
                    // Example: with 80 target pages, geteld reaches 51 on the 51st page and the
                    // loop stops, so 50 pages are analysed.
                    if (++geteld > MAX_PAGINAS) break;
                    int witWeg;
                    // Coverage flags of all analysed pages are combined with OR, so a single
                    // scanned page is enough to raise the question.
                    u.Gevonden |= LetterheadTransparency.AnalyzePage(dpl, docId, page,
                        wegMaken, out witWeg);
                    if (witWeg > 0)
                    {
                        // Een teller per pagina met een weggehaald wit vlak.
                        try { Telemetry.WitVlakWeggehaald(); } catch (Exception) { }
                    }

                    // A page counts once, however many white fills were removed from it.
                    if (witWeg > 0) u.HersteldePaginas++;
                }
            }
            catch (Exception) { return u; }

            // Geen vraag waar geen scan aangetroffen is.
            if ((u.Gevonden & PageCoverage.FullPageImage) == 0 || eigenaar == null) return u;

            // Reached only when a full-page image was found and an owner window exists.
            int antwoord = ScanDekkingDialoog.Vraag(eigenaar);
            // Cancel stops the whole application, and Dekking keeps its default.
            if (antwoord == ScanDekkingDialoog.ANNULEER) { u.Afgebroken = true; return u; }
            if (antwoord == ScanDekkingDialoog.VERMENIGVULDIG)
            {
                u.Dekking = LetterheadDekking.Vermenigvuldigen;
                // Geteld zodra de gebruiker kiest om de scan doorzichtig te maken.
                try { Telemetry.ScanVermenigvuldigd(); } catch (Exception) { }
            }
            // The front option puts the letterhead in front of the content instead of behind it.
            if (antwoord == ScanDekkingDialoog.VOORGROND) u.Dekking = LetterheadDekking.Voorgrond;
            // TOCH_ACHTERGROND: dekking blijft ongewijzigd.
            return u;
        }
    }
}
