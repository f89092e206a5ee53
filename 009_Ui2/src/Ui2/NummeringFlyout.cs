/*
 * Builds a page-numbering form in the Flyout's Inhoud area. Kop places a small heading above each
 * row, and a running y moves down the panel as rows are added. Zet sets up each numeric field with
 * a range and a clamped start value. When the apply button is pressed, Toepassen reads every
 * control, turns list choices into indices and a flag, and passes them in one call to the
 * DocumentController given to the constructor. On success it raises Toegepast and closes the
 * flyout; on failure it shows a warning and leaves the flyout open so the values can be adjusted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Paginanummering toevoegen. De logica zit in
    /// <see cref="DocumentController.VoegNummeringToe"/>.
    ///
    /// Het sjabloon wordt één op één doorgegeven; <c>#</c> staat voor het
    /// nummer.
    /// </summary>
    internal class NummeringFlyout : Flyout
    {
        private readonly DocumentController _doc;

        public event EventHandler Toegepast;

        private readonly ComboBox _verticaal = new ComboBox();
        private readonly ComboBox _horizontaal = new ComboBox();
        private readonly NumericUpDown _margeOnder = new NumericUpDown();
        private readonly NumericUpDown _margeZijkant = new NumericUpDown();
        private readonly ComboBox _font = new ComboBox();
        private readonly NumericUpDown _grootte = new NumericUpDown();
        private readonly TextBox _sjabloon = new TextBox();
        private readonly NumericUpDown _vanafPagina = new NumericUpDown();
        private readonly NumericUpDown _beginNummer = new NumericUpDown();
        private readonly FlatKnop _toepassen = new FlatKnop();

        public NummeringFlyout(DocumentController doc)
            : base(Tekst("num_title", "Paginanummering"), "#")
        {
            _doc = doc;
            int breedte = Flyout.InhoudBreedte;
            int y = 4;

            // --- positie ---
            y = Kop(Tekst("num_position", "Positie"), y, breedte);
            // Two columns with a 6-pixel gap; for a content width of 250, half is 122 and the
            // right column starts at x 128.
            int half = (breedte - 6) / 2;
            _verticaal.DropDownStyle = ComboBoxStyle.DropDownList;
            _verticaal.Font = Theme.Normaal;
            // Index 0 is bottom and 1 is top; Toepassen passes only whether the index is 1.
            _verticaal.Items.AddRange(new object[] { Tekst("num_bottom", "Onder"), Tekst("num_top", "Boven") });
            _verticaal.SelectedIndex = 0;
            _verticaal.SetBounds(0, y, half, 22);
            Inhoud.Controls.Add(_verticaal);
            _horizontaal.DropDownStyle = ComboBoxStyle.DropDownList;
            _horizontaal.Font = Theme.Normaal;
            _horizontaal.Items.AddRange(new object[] { Tekst("num_left", "Links"), Tekst("num_center", "Midden"), Tekst("num_right", "Rechts") });
            // The horizontal index (0, 1 or 2) is passed on unchanged; 1, the middle, is the
            // default.
            _horizontaal.SelectedIndex = 1;
            _horizontaal.SetBounds(half + 6, y, half, 22);
            Inhoud.Controls.Add(_horizontaal);
            y += 26;

            y = Kop(Tekst("num_margins", "Marge onder/boven en zijkant (mm)"), y, breedte);
            // Both margins accept 5 to 100 mm and start at 20.
            Zet(_margeOnder, 0, y, half, 5, 100, 20);
            Zet(_margeZijkant, half + 6, y, half, 5, 100, 20);
            y += 26;

            // --- lettertype ---
            y = Kop(Tekst("num_font", "Lettertype en grootte"), y, breedte);
            _font.DropDownStyle = ComboBoxStyle.DropDownList;
            _font.Font = Theme.Normaal;
            _font.Items.AddRange(new object[] {
                "Courier", "Courier vet", "Courier vet-cursief", "Courier cursief",
                "Helvetica", "Helvetica vet", "Helvetica vet-cursief", "Helvetica cursief",
                "Times", "Times vet", "Times cursief", "Times vet-cursief", "Symbol" });
            // Toepassen passes the selected index, not the text, so inserting or reordering
            // entries changes which font an index picks; index 4 is Helvetica.
            _font.SelectedIndex = 4;
            _font.SetBounds(0, y, half, 22);
            Inhoud.Controls.Add(_font);
            Zet(_grootte, half + 6, y, half, 6, 72, 11);
            y += 26;

            // --- sjabloon ---
            y = Kop(Tekst("num_template", "Weergave (# = het nummer)"), y, breedte);
            _sjabloon.Text = "- # -";
            _sjabloon.Font = Theme.Normaal;
            _sjabloon.SetBounds(0, y, breedte, 22);
            Inhoud.Controls.Add(_sjabloon);
            y += 26;

            // --- start ---
            y = Kop(Tekst("num_start", "Vanaf pagina / beginnummer"), y, breedte);
            // The last allowed page is fixed when the flyout is built; Math.Max keeps the range at
            // least 1 to 1 for a document with no pages.
            Zet(_vanafPagina, 0, y, half, 1, Math.Max(1, doc.PaginaAantal), 1);
            // The first number may be 0.
            Zet(_beginNummer, half + 6, y, half, 0, 9999, 1);
            y += 30;

            _toepassen.Text = Tekst("num_apply", "Nummering toevoegen");
            _toepassen.Primair = true;
            _toepassen.SetBounds(0, y, breedte, 26);
            _toepassen.Click += delegate { Toepassen(); };
            Inhoud.Controls.Add(_toepassen);
        }

        private int Kop(string tekst, int y, int breedte)
        {
            Label l = new Label();
            l.Text = tekst;
            l.Font = Theme.Klein;
            l.ForeColor = Theme.TekstZacht;
            l.Bounds = new Rectangle(0, y, breedte, 14);
            Inhoud.Controls.Add(l);
            // Returns the y just below the 14-pixel label plus one pixel, where the row it heads
            // begins.
            return y + 15;
        }

        private void Zet(NumericUpDown n, int x, int y, int breedte, int min, int max, int waarde)
        {
            n.Font = Theme.Normaal;
            n.Minimum = min;
            n.Maximum = max;
            // NumericUpDown.Value throws outside Minimum..Maximum, so the start value is clamped
            // first; 20 in 5..100 stays 20, while 1 would become 5.
            n.Value = Math.Min(Math.Max(waarde, min), max);
            n.SetBounds(x, y, breedte, 22);
            Inhoud.Controls.Add(n);
        }

        private static string Tekst(string sleutel, string terugval)
        {
            try { string t = Lang.Get(sleutel); if (!String.IsNullOrEmpty(t)) return t; } catch { }
            return terugval;
        }

        private void Toepassen()
        {
            string sjabloon = _sjabloon.Text;
            // Because # marks where the number goes, a template without it, including an empty
            // one, falls back to the default.
            if (!sjabloon.Contains("#")) sjabloon = "- # -";

            // The finally restores the normal cursor even if VoegNummeringToe throws; that
            // exception is not caught here.
            Cursor.Current = Cursors.WaitCursor;
            bool gelukt;
            try
            {
                // Argument order: start page, first number, template, font index, size, top flag,
                // horizontal index, bottom/top margin, side margin.
                gelukt = _doc.VoegNummeringToe(
                    (int)_vanafPagina.Value, (int)_beginNummer.Value, sjabloon,
                    _font.SelectedIndex, (int)_grootte.Value,
                    _verticaal.SelectedIndex == 1, _horizontaal.SelectedIndex,
                    (int)_margeOnder.Value, (int)_margeZijkant.Value);
            }
            finally { Cursor.Current = Cursors.Default; }

            if (!gelukt)
            {
                MessageBox.Show(this,
                    Tekst("num_failed", "Nummering toevoegen is niet gelukt."),
                    "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (Toegepast != null) Toegepast(this, EventArgs.Empty);
            // Closes only after the Toegepast handlers have run.
            Sluit();
        }
    }
}
