using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObneVio;
using TalbeNia;

namespace TeltaNor
{
    /// <summary>
    /// Het klassieke splitsscherm (/klassiek): PDF's splitsen om de n pagina's of de gekozen pagina's eruit halen, met
    /// dezelfde PDFLibrary-aanroepen als SplitsForm, rechtstreeks naar de uitvoermap (leeg: naast het bestand in
    /// Teltanor_datum).
    /// </summary>
    public class Form1 : Form
    {
        private readonly List<string> bestanden = new List<string>();
        private readonly ListBox listBox1 = new ListBox();
        private readonly Button btnToevoegen = new Button { Text = "+" };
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
            ClientSize = new Size(460, 360);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            listBox1.SetBounds(12, 12, 392, 150);
            listBox1.AllowDrop = true;
            listBox1.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            listBox1.DragDrop += (s, e) => Voegtoe(e.Data.GetData(DataFormats.FileDrop) as string[]);
            btnToevoegen.SetBounds(412, 12, 36, 28);
            btnToevoegen.Click += btnToevoegen_Click;
            radioPaginas.Location = new Point(12, 176);
            textBox1.SetBounds(260, 174, 188, 24);
            textBox1.Text = FB.linivar("Splitter", "Every", "3");
            radioReeks.Location = new Point(12, 208);
            textBox2.SetBounds(260, 206, 188, 24);
            textBox2.Text = FB.linivar("Splitter", "Defined", "1,4-5,10");
            label1.Location = new Point(12, 244);
            textBox3.SetBounds(12, 264, 392, 24);
            btnBlader.SetBounds(412, 263, 36, 26);
            btnBlader.Click += btnBlader_Click;
            button1.SetBounds(12, 310, 140, 30);
            button1.Click += button1_Click;
            label2.Location = new Point(164, 318);
            Controls.AddRange(new Control[] { listBox1, btnToevoegen, radioPaginas, textBox1, radioReeks, textBox2, label1, textBox3, btnBlader, button1, label2 });
        }

        private void Voegtoe(string[] paden)
        {
            foreach (string f in (paden ?? new string[0]).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)))
            {
                bestanden.Add(f);
                listBox1.Items.Add(Path.GetFileName(f));
            }
        }

        private void btnToevoegen_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "PDF Files|*.pdf", Multiselect = true })
                if (ofd.ShowDialog(this) == DialogResult.OK) Voegtoe(ofd.FileNames);
        }

        private void btnBlader_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog { SelectedPath = textBox3.Text })
                if (fbd.ShowDialog(this) == DialogResult.OK) textBox3.Text = fbd.SelectedPath;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            int delen = 0;
            foreach (string fn in bestanden)
            {
                string map = textBox3.Text.Trim() != "" ? textBox3.Text.Trim()
                    : Path.Combine(Path.GetDirectoryName(fn), "Teltanor_" + DateTime.Now.ToString("yyyyMMdd"));
                Directory.CreateDirectory(map);
                PDFLibrary pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
                if (pdf.UnlockKey(FB.debenukey) != 1 || pdf.LoadFromFile(fn, "") != 1)
                {
                    MessageBox.Show("File load error" + pdf.LastErrorCode() + " for file :" + fn, "TeltaNor");
                    continue;
                }
                int orgdoc = pdf.SelectedDocument();
                List<string> reeksen = new List<string>();
                if (radioReeks.Checked) reeksen.Add(textBox2.Text);
                else
                {
                    int numpages = int.Parse(textBox1.Text), maxpages = pdf.PageCount();
                    for (int start = 1; start <= maxpages; start += numpages)
                        reeksen.Add(start + "-" + Math.Min(maxpages, start + numpages - 1));
                }
                foreach (string reeks in reeksen)
                {
                    pdf.SelectDocument(orgdoc);
                    if (pdf.ExtractPageRanges(reeks) != 1) continue;
                    int deel = pdf.SelectedDocument();
                    delen++;
                    pdf.SaveToFile(Path.Combine(map, Path.GetFileNameWithoutExtension(fn) + "_" + delen.ToString("D4") + ".pdf"));
                    pdf.RemoveDocument(deel);
                }
            }
            label2.Text = FB.trkw("procready") + " " + delen;
        }
    }
}
