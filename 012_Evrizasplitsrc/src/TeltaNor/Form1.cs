using ObneVio;
using TalbeNia;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace TeltaNor
{
    /// <summary>
    /// Het klassieke splitsscherm (/klassiek): één PDF splitsen om de n pagina's of de gekozen pagina's eruit halen,
    /// met dezelfde PDFLibrary-aanroepen als SplitsForm, rechtstreeks naar de uitvoermap (leeg: naast het bestand in
    /// Teltanor_datum). Een PDF die op het venster valt, wordt het bronbestand.
    /// </summary>
    public class Form1 : Form
    {
        private readonly TextBox textBox4 = new TextBox();
        private readonly Button btnBron = new Button { Text = "..." };
        private readonly RadioButton radioPaginas = new RadioButton { AutoSize = true, Checked = true };
        private readonly TextBox textBox1 = new TextBox();
        private readonly RadioButton radioReeks = new RadioButton { AutoSize = true };
        private readonly TextBox textBox2 = new TextBox();
        private readonly Label label1 = new Label { AutoSize = true };
        private readonly TextBox textBox3 = new TextBox();
        private readonly Button btnBlader = new Button { Text = "..." };
        private readonly Button button1 = new Button();
        private readonly Label label2 = new Label { AutoSize = true };

        public Form1()
        {
            FB.IniFile();
            FB.trinit(FB.linivar("Opties", "Country", "001"));
            Text = FB.trkw("TITSPLITER");
            radioPaginas.Text = FB.trkw("splitpages");
            radioReeks.Text = FB.trkw("splitrange");
            label1.Text = FB.trkw("SPLITOUTPUTFOLDER");
            button1.Text = Suitestijl.Tekst("SPLITSTART", "Split");
            ClientSize = new Size(460, 220);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            AllowDrop = true;
            DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Only the first dropped file is taken, and there is no extension check here; the PDF
            // load on Split rejects anything unusable.
            DragDrop += (s, e) => textBox4.Text = ((string[])e.Data.GetData(DataFormats.FileDrop))[0];

            textBox4.SetBounds(12, 14, 392, 24);
            btnBron.SetBounds(412, 13, 36, 26);
            btnBron.Click += btnBron_Click;
            radioPaginas.Location = new Point(12, 52);
            textBox1.SetBounds(260, 50, 188, 24);
            textBox1.Text = FB.linivar("Splitter", "Every", "3");
            radioReeks.Location = new Point(12, 82);
            textBox2.SetBounds(260, 80, 188, 24);
            textBox2.Text = FB.linivar("Splitter", "Defined", "1,4-5,10");
            label1.Location = new Point(12, 114);
            textBox3.SetBounds(12, 134, 392, 24);
            btnBlader.SetBounds(412, 133, 36, 26);
            btnBlader.Click += btnBlader_Click;
            button1.SetBounds(12, 176, 140, 30);
            button1.Click += button1_Click;
            label2.Location = new Point(164, 184);
            Controls.AddRange(new Control[] { textBox4, btnBron, radioPaginas, textBox1, radioReeks, textBox2, label1, textBox3, btnBlader, button1, label2 });
        }

        private void btnBron_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "PDF Files|*.pdf" })
                if (ofd.ShowDialog(this) == DialogResult.OK) textBox4.Text = ofd.FileName;
        }

        private void btnBlader_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog { SelectedPath = textBox3.Text })
                if (fbd.ShowDialog(this) == DialogResult.OK) textBox3.Text = fbd.SelectedPath;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            string fn = textBox4.Text.Trim();
            PDFLibrary pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            // The source is opened with an empty password. On failure nothing is created and the
            // output folder is left untouched.
            if (pdf.UnlockKey(FB.debenukey) != 1 || pdf.LoadFromFile(fn, "") != 1)
            {
                MessageBox.Show("File load error" + pdf.LastErrorCode() + " for file :" + fn, "TeltaNor");
                return;
            }
            // With an empty output box, the files go to a subfolder next to the source named
            // "Teltanor_" plus the current date as yyyyMMdd.
            string map = textBox3.Text.Trim() != "" ? textBox3.Text.Trim()
                : Path.Combine(Path.GetDirectoryName(fn), "Teltanor_" + DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(map);
            // ExtractPageRanges makes the extracted part the selected document, so the original's
            // handle is kept and reselected on every pass.
            int orgdoc = pdf.SelectedDocument();
            var reeksen = new System.Collections.Generic.List<string>();
            // In range mode the whole text is handed over as one range list, so it yields a single
            // output file.
            if (radioReeks.Checked) reeksen.Add(textBox2.Text);
            else
            {
                // int.Parse throws on non-numeric input. Math.Max keeps the step at least 1 so the
                // loop always advances. With 10 pages and 3 per part this gives 1-3, 4-6, 7-9,
                // 10-10.
                int numpages = Math.Max(1, int.Parse(textBox1.Text)), maxpages = pdf.PageCount();
                for (int start = 1; start <= maxpages; start += numpages)
                    reeksen.Add(start + "-" + Math.Min(maxpages, start + numpages - 1));
            }
            for (int i = 0; i < reeksen.Count; i++)
            {
                pdf.SelectDocument(orgdoc);
                // A range that fails to extract is skipped, but it still uses up its file number
                // and is counted in label2.
                if (pdf.ExtractPageRanges(reeksen[i]) != 1) continue;
                int deel = pdf.SelectedDocument();
                // Parts are numbered from 1 with four digits, for example report_0001.pdf,
                // report_0002.pdf.
                pdf.SaveToFile(Path.Combine(map, Path.GetFileNameWithoutExtension(fn) + "_" + (i + 1).ToString("D4") + ".pdf"));
                // The part is removed after saving so the next pass starts from the original
                // alone.
                pdf.RemoveDocument(deel);
            }
            label2.Text = FB.trkw("procready") + " " + reeksen.Count;
        }
    }
}
