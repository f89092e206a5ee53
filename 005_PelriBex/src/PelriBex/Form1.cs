using DebenuPDFLibraryDLL1611;
using ObneVio;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelriBex
{
    /// <summary>
    /// Het klassieke samenvoegscherm (/klassiek): een lijst PDF's in volgorde en één uitvoerbestand, samengevoegd met
    /// dezelfde PDFLibrary-aanroepen als SamenvoegForm, zonder verwerking door Evriza.exe.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Holds full paths. It stays index-aligned with listBox1.Items, which shows only file
        /// names, so every add, move or remove must change both at the same index.
        /// </summary>
        private readonly System.Collections.Generic.List<string> bestanden = new System.Collections.Generic.List<string>();
        private readonly ListBox listBox1 = new ListBox();
        private readonly Label label2 = new Label { AutoSize = true };
        private readonly Button btnToevoegen = new Button { Text = "+" };
        private readonly Button btnOmhoog = new Button { Text = "▲" };
        private readonly Button btnOmlaag = new Button { Text = "▼" };
        private readonly Button btnWeg = new Button { Text = "✕" };
        private readonly Label label1 = new Label { AutoSize = true };
        private readonly TextBox textBox1 = new TextBox();
        private readonly Button btnBlader = new Button { Text = "..." };
        private readonly Button button1 = new Button();

        public Form1()
        {
            ClientSize = new Size(460, 330);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            FB.IniFile();
            // The language comes from Opties/Country (default "001") before any trkw lookup.
            FB.trinit(FB.linivar("Opties", "Country", "001"));
            Text = FB.trkw("TITMERGE");
            label1.Text = FB.trkw("mergoutput");
            button1.Text = FB.trkw("mergstart");

            listBox1.SetBounds(12, 12, 392, 200);
            listBox1.AllowDrop = true;
            listBox1.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            listBox1.DragDrop += (s, e) => Voegtoe(e.Data.GetData(DataFormats.FileDrop) as string[]);
            int y = 12;
            foreach (Button b in new[] { btnToevoegen, btnOmhoog, btnOmlaag, btnWeg }) { b.SetBounds(412, y, 36, 28); y += 36; }
            btnToevoegen.Click += btnToevoegen_Click;
            btnOmhoog.Click += (s, e) => Verschuif(-1);
            btnOmlaag.Click += (s, e) => Verschuif(1);
            btnWeg.Click += btnWeg_Click;
            label1.Location = new Point(12, 224);
            textBox1.SetBounds(12, 244, 392, 24);
            textBox1.Text = FB.linivar("Merger", "Output", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Output.pdf"));
            btnBlader.SetBounds(412, 243, 36, 26);
            btnBlader.Click += btnBlader_Click;
            button1.SetBounds(12, 284, 140, 30);
            button1.Click += button1_Click;
            label2.Location = new Point(164, 292);
            Controls.AddRange(new Control[] { listBox1, btnToevoegen, btnOmhoog, btnOmlaag, btnWeg, label1, textBox1, btnBlader, button1, label2 });
        }

        private void Voegtoe(string[] paden)
        {
            // DragDrop data that is not a string[] arrives as null and adds nothing.
            foreach (string p in paden ?? new string[0])
            {
                // Folders are searched recursively and their files are sorted by path.
                var pdfs = Directory.Exists(p) ? Directory.GetFiles(p, "*.pdf", SearchOption.AllDirectories).OrderBy(f => f).ToArray() : new[] { p };
                // Non-PDF or missing files are skipped silently. Duplicates are allowed.
                foreach (string f in pdfs.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)))
                {
                    bestanden.Add(f);
                    listBox1.Items.Add(Path.GetFileName(f));
                }
            }
        }

        private void btnToevoegen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "PDF Files|*.pdf", Multiselect = true })
                if (ofd.ShowDialog(this) == DialogResult.OK) Voegtoe(ofd.FileNames);
        }

        private void Verschuif(int richting)
        {
            int i = listBox1.SelectedIndex, j = i + richting;
            // Does nothing with no selection or at either end of the list.
            if (i < 0 || j < 0 || j >= bestanden.Count) return;
            string f = bestanden[i];
            bestanden[i] = bestanden[j];
            bestanden[j] = f;
            object t = listBox1.Items[i];
            listBox1.Items[i] = listBox1.Items[j];
            listBox1.Items[j] = t;
            // Selection follows the moved item so repeated clicks keep moving it.
            listBox1.SelectedIndex = j;
        }

        private void btnWeg_Click(object sender, EventArgs e)
        {
            int i = listBox1.SelectedIndex;
            if (i < 0) return;
            bestanden.RemoveAt(i);
            listBox1.Items.RemoveAt(i);
        }

        private void btnBlader_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "PDF Files|*.pdf", DefaultExt = "pdf", FileName = textBox1.Text })
                if (sfd.ShowDialog(this) == DialogResult.OK) textBox1.Text = sfd.FileName;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            PDFLibrary pdfL = new PDFLibrary("Evriza.dll");
            // Returns without any message if the key is refused or the list is empty.
            if (pdfL.UnlockKey(FB.debenukey) != 1 || bestanden.Count == 0) return;
            label2.Text = FB.trkw("procactive");
            // Repaints the status now, because the merge below runs on the UI thread and blocks
            // painting until it ends.
            label2.Refresh();
            // The error code is padded to three digits for the translation key, e.g. code 7 gives
            // "DEBENU007".
            if (pdfL.LoadFromFile(bestanden[0], "") != 1) { label2.Text = FB.trkw("DEBENU" + pdfL.LastErrorCode().ToString("D3")); return; }
            int basedoc = pdfL.SelectedDocument();
            for (int i = 1; i < bestanden.Count; i++)
            {
                if (pdfL.LoadFromFile(bestanden[i], "") != 1) { label2.Text = FB.trkw("DEBENU" + pdfL.LastErrorCode().ToString("D3")); return; }
                int mergdoc = pdfL.SelectedDocument();
                // The newly loaded file is now the selected document, so the first file is
                // reselected to merge into it; file order in the output follows the list.
                pdfL.SelectDocument(basedoc);
                pdfL.MergeDocument(mergdoc);
            }
            bool klaar = pdfL.SaveToFile(textBox1.Text) == 1;
            label2.Text = klaar ? "Merge " + FB.trkw("Doonready") : FB.trkw("DEBENU" + pdfL.LastErrorCode().ToString("D3"));
            // The path is stored only after a successful save, so the next start offers the last
            // output that worked.
            if (klaar) FB.winivar("Merger", "Output", textBox1.Text);
        }
    }
}
