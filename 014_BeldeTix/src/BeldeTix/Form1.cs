/*
 * Classic table editor for signature sets. Selecting a set in the list loads its placements into
 * the grid, one row per placement, with the SignPlacement object kept in the row's Tag. Edits stay
 * in the grid and in new rows until Opslaan parses every row back into those objects, writes the
 * set through SignatureWriter and reloads it. Creating and deleting sets go through
 * SignatureWriter too, and both refill the list through VulSets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ObneVio;

namespace BeldeTix
{
    /// <summary>
    /// Het klassieke scherm van de vaste plekken (de links "Klassiek scherm openen…"): links de sets, rechts de
    /// plaatsingen van de gekozen set als tabel (bestand, links, boven, grootte, pagina's, reeks), direct te
    /// bewerken; Opslaan schrijft de set terug.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Short form for translated screen text with a fallback.
        /// </summary>
        private static string T(string key, string fallback) { return Lang.T(key, fallback); }

        // links de sets met een naamvak voor een nieuwe; rechts de tabel met de plaatsingen; label1 meldt
        private readonly ListBox listBox1 = new ListBox();
        private readonly TextBox textBox1 = new TextBox();
        private readonly DataGridView dataGridView1 = new DataGridView();
        private readonly Button btnNieuw = new Button(), btnWeg = new Button(), btnToevoegen = new Button(), btnOpslaan = new Button();
        private readonly Label label1 = new Label();
        /// <summary>
        /// Order matters: the index in this array is the PageOpt value, in both the combo column
        /// and Opslaan.
        /// </summary>
        private readonly string[] _paginas = PlacementEditorDialog.PageOptionNames();

        public Form1()
        {
            Text = T("sig_classic_title", "Vaste plekken (klassiek)");
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 460);
            Font = Lang.UiFont(8.25f);

            listBox1.SetBounds(12, 12, 200, 366);
            listBox1.SelectedIndexChanged += (s, e) => LaadSet();
            textBox1.SetBounds(12, 388, 200, 21);
            btnNieuw.Text = T("sig_mgr_new", "+ Nieuwe set"); btnNieuw.SetBounds(12, 418, 98, 28);
            btnNieuw.Click += (s, e) => NieuweSet();
            btnWeg.Text = T("sig_mgr_del", "Verwijder"); btnWeg.SetBounds(114, 418, 98, 28);
            // Refilling without a name to select lands on the first remaining set.
            btnWeg.Click += (s, e) => { if (listBox1.SelectedItem != null) { SignatureWriter.DeleteSet((string)listBox1.SelectedItem); VulSets(null); } };

            dataGridView1.SetBounds(224, 12, 664, 396);
            dataGridView1.AllowUserToAddRows = false;
            dataGridView1.RowHeadersWidth = 24;
            // Column 0 holds the file and cannot be edited; columns 1 to 5 are left, top, size,
            // pages and range, which Opslaan reads by these indices.
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = T("sig_classic_file", "Bestand"), ReadOnly = true, Width = 200 });
            foreach (string kop in new[] { T("sig_classic_left", "Links %"), T("sig_classic_top", "Boven %"), T("sig_classic_size", "Grootte %") })
                dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = kop, Width = 70 });
            var pag = new DataGridViewComboBoxColumn { HeaderText = T("sig_classic_pages", "Pagina's"), Width = 150 };
            pag.Items.AddRange(_paginas);
            dataGridView1.Columns.Add(pag);
            dataGridView1.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = T("sig_classic_range", "Reeks"), Width = 70 });

            btnToevoegen.Text = T("sig_mgr_add", "+ Handtekening toevoegen"); btnToevoegen.SetBounds(224, 418, 180, 28);
            btnToevoegen.Click += (s, e) =>
            {
                // A signature can only be chosen while a set is selected.
                string f = listBox1.SelectedItem == null ? null : SignatureLibraryDialog.Choose(this, null);
                // The new row starts at 62% from the left and 78% from the top and exists only in
                // the grid until Opslaan.
                if (f != null) Rij(new SignPlacement { File = f, Left = 62, Top = 78 });
            };
            btnOpslaan.Text = Lang.T("KNOP_OPSLAAN", "Opslaan"); btnOpslaan.SetBounds(412, 418, 100, 28);
            btnOpslaan.Click += (s, e) => Opslaan();
            label1.SetBounds(520, 424, 368, 18);
            Controls.AddRange(new Control[] { listBox1, textBox1, btnNieuw, btnWeg, dataGridView1, btnToevoegen, btnOpslaan, label1 });
            // On opening, the most recently used set is selected again.
            Load += (s, e) => VulSets(SignatureStore.GetLastSet());
        }

        private void VulSets(string kies)
        {
            listBox1.Items.Clear();
            foreach (string n in SignatureStore.GetSetNames()) listBox1.Items.Add(n);
            int i = kies == null ? -1 : listBox1.FindStringExact(kies);
            // Selects the requested set when found, otherwise the first; with an empty list
            // Math.Min(0, -1) gives -1, meaning no selection.
            listBox1.SelectedIndex = i >= 0 ? i : Math.Min(0, listBox1.Items.Count - 1);
            LaadSet();
        }

        private void LaadSet()
        {
            dataGridView1.Rows.Clear();
            // Switching the selection throws away any unsaved edits in the grid.
            SignSet set = SignatureStore.GetSet(listBox1.SelectedItem as string);
            if (set == null) return;
            // The shown set is remembered as the last used one, which opens at the next start.
            SignatureStore.SetLastSet(set.Name);
            foreach (SignPlacement p in set.Placements) Rij(p);
        }

        private void Rij(SignPlacement p)
        {
            // A PageOpt outside 0 to 9 is shown as index 1, "Alle pagina's"; the size is shown as
            // a plain integer.
            int r = dataGridView1.Rows.Add(p.File, SignatureStore.FormatNum(p.Left), SignatureStore.FormatNum(p.Top), p.Scaling.ToString(),
                _paginas[p.PageOpt >= 0 && p.PageOpt <= 9 ? p.PageOpt : 1], p.PageRange);
            // Opslaan takes its placement objects back from the Tag and overwrites their fields in
            // place.
            dataGridView1.Rows[r].Tag = p;
        }

        private void NieuweSet()
        {
            string naam = SignatureWriter.SafeName(textBox1.Text);
            // A name left empty by SafeName creates nothing.
            if (naam.Length == 0) return;
            // A duplicate name is refused with a message in the status label, and the text box
            // keeps the name so it can be corrected.
            if (SignatureStore.SetNameExists(naam)) { label1.Text = T("SIG_VAST_BESTAAT", "Er bestaat al een vaste plek met deze naam."); return; }
            SignatureWriter.SaveSet(new SignSetEdit { Name = naam }, "");
            textBox1.Text = "";
            VulSets(naam);
        }

        private void Opslaan()
        {
            string naam = listBox1.SelectedItem as string;
            if (naam == null) return;
            // Commits the cell still being edited; otherwise its new value would not yet be in the
            // row.
            dataGridView1.EndEdit();
            SignSetEdit edit = new SignSetEdit { Name = naam };
            foreach (DataGridViewRow r in dataGridView1.Rows)
            {
                SignPlacement p = (SignPlacement)r.Tag;
                // ParseNum receives the current value as its second argument next to the cell
                // text.
                p.Left = SignatureStore.ParseNum(Convert.ToString(r.Cells[1].Value), p.Left);
                p.Top = SignatureStore.ParseNum(Convert.ToString(r.Cells[2].Value), p.Top);
                // The size is stored as a whole number: 12.6 becomes 13.
                p.Scaling = (int)Math.Round(SignatureStore.ParseNum(Convert.ToString(r.Cells[3].Value), p.Scaling));
                // Text not found among the page names gives -1, which Math.Max turns into 0, "Uit
                // (niet toepassen)".
                p.PageOpt = Math.Max(0, Array.IndexOf(_paginas, Convert.ToString(r.Cells[4].Value)));
                p.PageRange = Convert.ToString(r.Cells[5].Value);
                edit.Placements.Add(p);
            }
            SignatureWriter.SaveSet(edit, naam);
            label1.Text = T("sig_mgr_saved", "Opgeslagen");
            // Reloading shows the values as they were stored.
            LaadSet();
        }
    }
}
