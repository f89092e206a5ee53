namespace PDFixer
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            // Een PDF op de startweergave of de pagina slepen opent hem.
            WireDropTarget(_startView);
            WireDropTarget(bp1panel);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.addEasePanelControl1 = new AddEasePanelControl();
            this.btnopnfile = new System.Windows.Forms.Button();
            this.btnsavefile = new System.Windows.Forms.Button();
            this.btnsaveas = new System.Windows.Forms.Button();
            this.resetsel = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.hdtitle = new System.Windows.Forms.Label();
            this.SelectedFname = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.actpage = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.maxpagnn = new System.Windows.Forms.Label();
            this.lhPanel = new LetterheadPanelControl();
            this.lblTaal = new System.Windows.Forms.Label();
            this.cmbLang = new System.Windows.Forms.ComboBox();
            this.btnLicense = new System.Windows.Forms.Button();
            this.btnhelp = new System.Windows.Forms.Button();
            this.bp1panel = new System.Windows.Forms.Panel();
            this.pageview = new System.Windows.Forms.PictureBox();
            this._overlayCanvas = new OverlayCanvas();
            this.label3 = new System.Windows.Forms.Label();
            this.cbdirection = new System.Windows.Forms.ComboBox();
            this.btnrotatepage = new System.Windows.Forms.Button();
            this.btnrotatefile = new System.Windows.Forms.Button();
            this.btnmoveup = new System.Windows.Forms.Button();
            this.btnmovedown = new System.Windows.Forms.Button();
            this.btndelpage = new System.Windows.Forms.Button();
            this.btnaddpage = new System.Windows.Forms.Button();
            this.btnaddpagenr = new System.Windows.Forms.Button();
            this.pagescroll2 = new System.Windows.Forms.VScrollBar();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.panel9 = new System.Windows.Forms.Panel();
            this.aptitle = new System.Windows.Forms.Label();
            this.apfromfile = new System.Windows.Forms.Label();
            this.InsertOption = new System.Windows.Forms.GroupBox();
            this.cbbefore = new System.Windows.Forms.RadioButton();
            this.cbafter = new System.Windows.Forms.RadioButton();
            this.panel10 = new System.Windows.Forms.Panel();
            this.cbonepage = new System.Windows.Forms.RadioButton();
            this.cballpages = new System.Windows.Forms.RadioButton();
            this.cbpagerange = new System.Windows.Forms.RadioButton();
            this.Doaddpage = new System.Windows.Forms.Button();
            this.panel11 = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.comboBox3 = new System.Windows.Forms.ComboBox();
            this.label11 = new System.Windows.Forms.Label();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.margetopbot = new System.Windows.Forms.NumericUpDown();
            this.label12 = new System.Windows.Forms.Label();
            this.margelr = new System.Windows.Forms.NumericUpDown();
            this.Doaddnumbers = new System.Windows.Forms.Button();
            this.OFilDiag = new System.Windows.Forms.OpenFileDialog();
            this.sfdialog = new System.Windows.Forms.SaveFileDialog();
            this.panel1 = new System.Windows.Forms.Panel(); this.pb1 = new System.Windows.Forms.PictureBox(); this.dp1 = new System.Windows.Forms.Label();
            this.panel2 = new System.Windows.Forms.Panel(); this.pb2 = new System.Windows.Forms.PictureBox(); this.dp2 = new System.Windows.Forms.Label();
            this.panel3 = new System.Windows.Forms.Panel(); this.pb3 = new System.Windows.Forms.PictureBox(); this.dp3 = new System.Windows.Forms.Label();
            this.panel4 = new System.Windows.Forms.Panel(); this.pb4 = new System.Windows.Forms.PictureBox(); this.dp4 = new System.Windows.Forms.Label();
            this.panel5 = new System.Windows.Forms.Panel(); this.pb5 = new System.Windows.Forms.PictureBox(); this.dp5 = new System.Windows.Forms.Label();
            this.panel6 = new System.Windows.Forms.Panel(); this.pb6 = new System.Windows.Forms.PictureBox(); this.dp6 = new System.Windows.Forms.Label();
            this.panel7 = new System.Windows.Forms.Panel(); this.pb7 = new System.Windows.Forms.PictureBox(); this.dp7 = new System.Windows.Forms.Label();
            this.panel8 = new System.Windows.Forms.Panel(); this.pb8 = new System.Windows.Forms.PictureBox(); this.dp8 = new System.Windows.Forms.Label();
            this._startView = new PDFixer.Ui2.StartView();
            this.SuspendLayout();
            //
            // addEasePanelControl1: the tool column on the left
            //
            this.addEasePanelControl1.Location = new System.Drawing.Point(8, 56);
            this.addEasePanelControl1.Name = "addEasePanelControl1";
            this.addEasePanelControl1.Size = new System.Drawing.Size(300, 780);
            this.addEasePanelControl1.Load += new System.EventHandler(this.addEasePanelControl1_Load);
            //
            // top row: open, save, save as, reset, status
            //
            this.btnopnfile.Location = new System.Drawing.Point(8, 8);
            this.btnopnfile.Name = "btnopnfile";
            this.btnopnfile.Size = new System.Drawing.Size(110, 28);
            this.btnopnfile.Text = "Open PDF";
            this.btnopnfile.Click += new System.EventHandler(this.btnopnfile_Click);
            this.btnsavefile.Location = new System.Drawing.Point(124, 8);
            this.btnsavefile.Name = "btnsavefile";
            this.btnsavefile.Size = new System.Drawing.Size(110, 28);
            this.btnsavefile.Text = "Opslaan";
            this.btnsavefile.Click += new System.EventHandler(this.btnsavefile_Click);
            this.btnsaveas.Location = new System.Drawing.Point(240, 8);
            this.btnsaveas.Name = "btnsaveas";
            this.btnsaveas.Size = new System.Drawing.Size(110, 28);
            this.btnsaveas.Text = "Opslaan als";
            this.btnsaveas.Click += new System.EventHandler(this.btnsaveas_Click);
            this.resetsel.Location = new System.Drawing.Point(356, 8);
            this.resetsel.Name = "resetsel";
            this.resetsel.Size = new System.Drawing.Size(90, 28);
            this.resetsel.Text = "Reset";
            this.resetsel.Click += new System.EventHandler(this.resetsel_Click);
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(456, 4);
            this.label1.Name = "label1";
            this.label1.Visible = false;
            this.hdtitle.AutoSize = true;
            this.hdtitle.Location = new System.Drawing.Point(456, 22);
            this.hdtitle.Name = "hdtitle";
            this.hdtitle.Text = "Document";
            this.hdtitle.Visible = false;
            this.SelectedFname.AutoSize = true;
            this.SelectedFname.Location = new System.Drawing.Point(530, 22);
            this.SelectedFname.Name = "SelectedFname";
            this.SelectedFname.Visible = false;
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(456, 38);
            this.label2.Name = "label2";
            this.label2.Text = "Pagina";
            this.actpage.AutoSize = true;
            this.actpage.Location = new System.Drawing.Point(530, 38);
            this.actpage.Name = "actpage";
            this.actpage.Text = "000";
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(570, 38);
            this.label4.Name = "label4";
            this.label4.Text = "van";
            this.maxpagnn.AutoSize = true;
            this.maxpagnn.Location = new System.Drawing.Point(610, 38);
            this.maxpagnn.Name = "maxpagnn";
            this.maxpagnn.Text = "0";
            //
            // bp1panel: the page itself, with the overlay canvas on top of it
            //
            this.bp1panel.AutoScroll = true;
            this.bp1panel.BackColor = System.Drawing.Color.Gray;
            this.bp1panel.Location = new System.Drawing.Point(316, 56);
            this.bp1panel.Name = "bp1panel";
            this.bp1panel.Size = new System.Drawing.Size(560, 780);
            this.bp1panel.Controls.Add(this.pageview);
            this.pageview.BackColor = System.Drawing.Color.White;
            this.pageview.Location = new System.Drawing.Point(3, 3);
            this.pageview.Name = "pageview";
            this.pageview.Size = new System.Drawing.Size(554, 774);
            this.pageview.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pageview.Controls.Add(this._overlayCanvas);
            this._overlayCanvas.Dock = System.Windows.Forms.DockStyle.Fill;
            this._overlayCanvas.Name = "_overlayCanvas";
            //
            // page tools next to the page: direction, rotate, move, delete, insert, numbering
            //
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(884, 60);
            this.label3.Name = "label3";
            this.label3.Text = "Richting";
            this.cbdirection.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbdirection.Items.AddRange(new object[] { "90°", "180°", "270°" });
            this.cbdirection.Location = new System.Drawing.Point(960, 56);
            this.cbdirection.Name = "cbdirection";
            this.cbdirection.Size = new System.Drawing.Size(80, 23);
            this.cbdirection.SelectedIndexChanged += new System.EventHandler(this.cbdirection_SelectedIndexChanged);
            this.btnrotatepage.Location = new System.Drawing.Point(884, 88);
            this.btnrotatepage.Name = "btnrotatepage";
            this.btnrotatepage.Size = new System.Drawing.Size(156, 28);
            this.btnrotatepage.Text = "Pagina draaien";
            this.btnrotatepage.Click += new System.EventHandler(this.btnrotatepage_Click);
            this.btnrotatefile.Location = new System.Drawing.Point(884, 120);
            this.btnrotatefile.Name = "btnrotatefile";
            this.btnrotatefile.Size = new System.Drawing.Size(156, 28);
            this.btnrotatefile.Text = "Document draaien";
            this.btnrotatefile.Click += new System.EventHandler(this.btnrotatefile_Click);
            this.btnmoveup.Location = new System.Drawing.Point(884, 152);
            this.btnmoveup.Name = "btnmoveup";
            this.btnmoveup.Size = new System.Drawing.Size(76, 28);
            this.btnmoveup.Text = "Omhoog";
            this.btnmoveup.Click += new System.EventHandler(this.btnmoveup_Click);
            this.btnmovedown.Location = new System.Drawing.Point(964, 152);
            this.btnmovedown.Name = "btnmovedown";
            this.btnmovedown.Size = new System.Drawing.Size(76, 28);
            this.btnmovedown.Text = "Omlaag";
            this.btnmovedown.Click += new System.EventHandler(this.btnmovedown_Click);
            this.btndelpage.Location = new System.Drawing.Point(884, 184);
            this.btndelpage.Name = "btndelpage";
            this.btndelpage.Size = new System.Drawing.Size(156, 28);
            this.btndelpage.Text = "Pagina verwijderen";
            this.btndelpage.Click += new System.EventHandler(this.btndelpage_Click);
            this.btnaddpage.Location = new System.Drawing.Point(884, 216);
            this.btnaddpage.Name = "btnaddpage";
            this.btnaddpage.Size = new System.Drawing.Size(156, 28);
            this.btnaddpage.Text = "Pagina's toevoegen";
            this.btnaddpage.Click += new System.EventHandler(this.btnaddpage_Click);
            this.btnaddpagenr.Location = new System.Drawing.Point(884, 248);
            this.btnaddpagenr.Name = "btnaddpagenr";
            this.btnaddpagenr.Size = new System.Drawing.Size(156, 28);
            this.btnaddpagenr.Text = "Paginanummers";
            this.btnaddpagenr.Click += new System.EventHandler(this.btnaddpagenr_Click);
            //
            // thumbnails: two columns of four, with the page number under each
            //
            System.Windows.Forms.Panel[] vakken = { this.panel1, this.panel2, this.panel3, this.panel4, this.panel5, this.panel6, this.panel7, this.panel8 };
            System.Windows.Forms.PictureBox[] beelden = { this.pb1, this.pb2, this.pb3, this.pb4, this.pb5, this.pb6, this.pb7, this.pb8 };
            System.Windows.Forms.Label[] nummers = { this.dp1, this.dp2, this.dp3, this.dp4, this.dp5, this.dp6, this.dp7, this.dp8 };
            for (int n = 0; n < 8; n++)
            {
                int links = 1050 + (n % 2) * 96, boven = 290 + (n / 2) * 140;
                vakken[n].BackColor = System.Drawing.Color.DarkGray;
                vakken[n].Location = new System.Drawing.Point(links, boven);
                vakken[n].Name = "panel" + (n + 1);
                vakken[n].Size = new System.Drawing.Size(88, 118);
                vakken[n].Controls.Add(beelden[n]);
                beelden[n].BackColor = System.Drawing.Color.White;
                beelden[n].Location = new System.Drawing.Point(4, 4);
                beelden[n].Name = "pb" + (n + 1);
                beelden[n].Size = new System.Drawing.Size(80, 110);
                beelden[n].SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
                beelden[n].Visible = false;
                nummers[n].Location = new System.Drawing.Point(links, boven + 120);
                nummers[n].Name = "dp" + (n + 1);
                nummers[n].Size = new System.Drawing.Size(88, 16);
                nummers[n].TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            }
            this.pb1.Click += (s, e) => ThumbClick(0);
            this.pb2.Click += (s, e) => ThumbClick(1);
            this.pb3.Click += (s, e) => ThumbClick(2);
            this.pb4.Click += (s, e) => ThumbClick(3);
            this.pb5.Click += (s, e) => ThumbClick(4);
            this.pb6.Click += (s, e) => ThumbClick(5);
            this.pb7.Click += (s, e) => ThumbClick(6);
            this.pb8.Click += (s, e) => ThumbClick(7);
            this.pagescroll2.Location = new System.Drawing.Point(1242, 290);
            this.pagescroll2.Minimum = 1;
            this.pagescroll2.Maximum = 1;
            this.pagescroll2.Name = "pagescroll2";
            this.pagescroll2.Size = new System.Drawing.Size(17, 556);
            this.pagescroll2.Visible = false;
            this.pagescroll2.ValueChanged += new System.EventHandler(this.pagescroll2_ValueChanged);
            this.listBox1.Location = new System.Drawing.Point(884, 760);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(60, 40);
            this.listBox1.Visible = false;
            //
            // panel9: pages from another file (before/after, which pages)
            //
            this.panel9.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel9.Location = new System.Drawing.Point(884, 290);
            this.panel9.Name = "panel9";
            this.panel9.Size = new System.Drawing.Size(156, 250);
            this.panel9.Visible = false;
            this.aptitle.Location = new System.Drawing.Point(4, 4);
            this.aptitle.Name = "aptitle";
            this.aptitle.Size = new System.Drawing.Size(146, 18);
            this.aptitle.Text = "Toe te voegen document";
            this.apfromfile.Location = new System.Drawing.Point(4, 24);
            this.apfromfile.Name = "apfromfile";
            this.apfromfile.Size = new System.Drawing.Size(146, 18);
            this.apfromfile.Text = "Toevoegen bij deze pagina";
            this.InsertOption.Location = new System.Drawing.Point(4, 46);
            this.InsertOption.Name = "InsertOption";
            this.InsertOption.Size = new System.Drawing.Size(146, 70);
            this.InsertOption.Text = "Opties";
            this.cbbefore.Location = new System.Drawing.Point(8, 18);
            this.cbbefore.Name = "cbbefore";
            this.cbbefore.Size = new System.Drawing.Size(130, 22);
            this.cbbefore.Text = "Ervoor";
            this.cbafter.Location = new System.Drawing.Point(8, 42);
            this.cbafter.Name = "cbafter";
            this.cbafter.Size = new System.Drawing.Size(130, 22);
            this.cbafter.Text = "Erna";
            this.InsertOption.Controls.Add(this.cbbefore);
            this.InsertOption.Controls.Add(this.cbafter);
            this.panel10.Location = new System.Drawing.Point(4, 120);
            this.panel10.Name = "panel10";
            this.panel10.Size = new System.Drawing.Size(146, 76);
            this.cballpages.Checked = true;
            this.cballpages.Location = new System.Drawing.Point(4, 0);
            this.cballpages.Name = "cballpages";
            this.cballpages.Size = new System.Drawing.Size(138, 22);
            this.cballpages.Text = "Alle pagina's";
            this.cbonepage.Location = new System.Drawing.Point(4, 24);
            this.cbonepage.Name = "cbonepage";
            this.cbonepage.Size = new System.Drawing.Size(138, 22);
            this.cbonepage.Text = "Eén pagina";
            this.cbpagerange.Location = new System.Drawing.Point(4, 48);
            this.cbpagerange.Name = "cbpagerange";
            this.cbpagerange.Size = new System.Drawing.Size(138, 22);
            this.cbpagerange.Text = "Paginabereik";
            this.panel10.Controls.Add(this.cballpages);
            this.panel10.Controls.Add(this.cbonepage);
            this.panel10.Controls.Add(this.cbpagerange);
            this.panel9.Controls.Add(this.aptitle);
            this.panel9.Controls.Add(this.apfromfile);
            this.panel9.Controls.Add(this.InsertOption);
            this.panel9.Controls.Add(this.panel10);
            this.Doaddpage.Location = new System.Drawing.Point(884, 546);
            this.Doaddpage.Name = "Doaddpage";
            this.Doaddpage.Size = new System.Drawing.Size(156, 28);
            this.Doaddpage.Text = "Nu toevoegen";
            this.Doaddpage.Visible = false;
            this.Doaddpage.Click += new System.EventHandler(this.Doaddpage_Click);
            //
            // panel11: page numbering (as the ini section Rotate keeps it)
            //
            this.panel11.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel11.Location = new System.Drawing.Point(884, 290);
            this.panel11.Name = "panel11";
            this.panel11.Size = new System.Drawing.Size(156, 250);
            this.panel11.Visible = false;
            System.Windows.Forms.Control[] nummering = { this.label5, this.label10, this.comboBox3, this.label11, this.textBox4, this.label6, this.comboBox1, this.comboBox2,
                this.label7, this.textBox1, this.label9, this.textBox2, this.label8, this.textBox3, this.label13, this.margetopbot, this.label12, this.margelr };
            this.label5.Text = "Paginanummers";
            this.label10.Text = "Lettertype";
            this.comboBox3.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox3.Items.AddRange(new object[] { "Courier", "Courier Bold", "Helvetica", "Helvetica Bold", "Times", "Times Bold" });
            this.label11.Text = "Grootte";
            this.label6.Text = "Positie";
            this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox1.Items.AddRange(new object[] { "Onder", "Boven" });
            this.comboBox2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox2.Items.AddRange(new object[] { "Midden", "Links", "Rechts" });
            this.label7.Text = "Vanaf pagina";
            this.label9.Text = "Eerste nummer";
            this.label8.Text = "Masker";
            this.label13.Text = "Marge boven/onder";
            this.margetopbot.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
            this.label12.Text = "Marge links/rechts";
            this.margelr.Maximum = new decimal(new int[] { 200, 0, 0, 0 });
            int rij = 2;
            foreach (System.Windows.Forms.Control c in nummering)
            {
                bool invoer = !(c is System.Windows.Forms.Label);
                c.Location = new System.Drawing.Point(invoer ? 78 : 4, rij);
                c.Size = new System.Drawing.Size(invoer ? 72 : 74, 20);
                if (c == this.label5) c.Size = new System.Drawing.Size(146, 20);
                if (invoer || c == this.label5) rij += 22;
                this.panel11.Controls.Add(c);
            }
            this.comboBox2.Location = new System.Drawing.Point(78, this.comboBox1.Top + 22);
            this.label5.Name = "label5"; this.label6.Name = "label6"; this.label7.Name = "label7"; this.label8.Name = "label8"; this.label9.Name = "label9";
            this.label10.Name = "label10"; this.label11.Name = "label11"; this.label12.Name = "label12"; this.label13.Name = "label13";
            this.comboBox1.Name = "comboBox1"; this.comboBox2.Name = "comboBox2"; this.comboBox3.Name = "comboBox3";
            this.textBox1.Name = "textBox1"; this.textBox2.Name = "textBox2"; this.textBox3.Name = "textBox3"; this.textBox4.Name = "textBox4";
            this.margetopbot.Name = "margetopbot"; this.margelr.Name = "margelr";
            this.Doaddnumbers.Location = new System.Drawing.Point(884, 546);
            this.Doaddnumbers.Name = "Doaddnumbers";
            this.Doaddnumbers.Size = new System.Drawing.Size(156, 28);
            this.Doaddnumbers.Text = "Nu nummeren";
            this.Doaddnumbers.Visible = false;
            this.Doaddnumbers.Click += new System.EventHandler(this.Doaddnumbers_Click);
            //
            // top right: letterhead, language, licence, help
            //
            this.lhPanel.Location = new System.Drawing.Point(884, 290);
            this.lhPanel.Name = "lhPanel";
            this.lhPanel.Visible = false;
            this.lblTaal.AutoSize = true;
            this.lblTaal.Location = new System.Drawing.Point(1050, 14);
            this.lblTaal.Name = "lblTaal";
            this.lblTaal.Text = "Taal";
            this.cmbLang.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbLang.Items.AddRange(new object[] { "Nederlands", "English", "Deutsch", "Français", "Español", "Italiano", "Português", "Polski", "Svenska", "Русский", "日本語", "中文", "العربية", "Türkçe" });
            this.cmbLang.Location = new System.Drawing.Point(1090, 10);
            this.cmbLang.Name = "cmbLang";
            this.cmbLang.Size = new System.Drawing.Size(110, 23);
            this.cmbLang.SelectedIndexChanged += new System.EventHandler(this.cmbLang_SelectedIndexChanged);
            this.btnLicense.Location = new System.Drawing.Point(1050, 40);
            this.btnLicense.Name = "btnLicense";
            this.btnLicense.Size = new System.Drawing.Size(90, 26);
            this.btnLicense.Text = "Licentie";
            this.btnLicense.Click += new System.EventHandler(this.btnLicense_Click);
            this.btnhelp.Location = new System.Drawing.Point(1146, 40);
            this.btnhelp.Name = "btnhelp";
            this.btnhelp.Size = new System.Drawing.Size(54, 26);
            this.btnhelp.Text = "?";
            this.btnhelp.Click += new System.EventHandler(this.btnhelp_Click);
            //
            // _startView: the start page while no document is open
            //
            this._startView.Location = new System.Drawing.Point(316, 56);
            this._startView.Name = "_startView";
            this._startView.Size = new System.Drawing.Size(560, 780);
            this._startView.OpenClicked += (s, e) => btnopnfile_Click(this, System.EventArgs.Empty);
            this._startView.ExampleClicked += (s, e) => OpenExamplePdf();
            this._startView.PracticeSignatureClicked += (s, e) => StartSignaturePractice();
            this._startView.LetterheadDemoClicked += (s, e) => Letterhead_Demo();
            this._startView.RecentClicked += (s, pad) => OpenPdfPath(pad);
            this._startView.AndereWeergaveClicked += (s, e) => WisselNaarNieuweWeergave();
            //
            // Form1
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1270, 850);
            this.KeyPreview = true;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PDFixer";
            this.Controls.Add(this._startView);
            this.Controls.Add(this.addEasePanelControl1);
            this.Controls.Add(this.btnopnfile);
            this.Controls.Add(this.btnsavefile);
            this.Controls.Add(this.btnsaveas);
            this.Controls.Add(this.resetsel);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.hdtitle);
            this.Controls.Add(this.SelectedFname);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.actpage);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.maxpagnn);
            this.Controls.Add(this.bp1panel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.cbdirection);
            this.Controls.Add(this.btnrotatepage);
            this.Controls.Add(this.btnrotatefile);
            this.Controls.Add(this.btnmoveup);
            this.Controls.Add(this.btnmovedown);
            this.Controls.Add(this.btndelpage);
            this.Controls.Add(this.btnaddpage);
            this.Controls.Add(this.btnaddpagenr);
            for (int n = 0; n < 8; n++) { this.Controls.Add(vakken[n]); this.Controls.Add(nummers[n]); }
            this.Controls.Add(this.pagescroll2);
            this.Controls.Add(this.listBox1);
            this.Controls.Add(this.panel9);
            this.Controls.Add(this.Doaddpage);
            this.Controls.Add(this.panel11);
            this.Controls.Add(this.Doaddnumbers);
            this.Controls.Add(this.lhPanel);
            this.Controls.Add(this.lblTaal);
            this.Controls.Add(this.cmbLang);
            this.Controls.Add(this.btnLicense);
            this.Controls.Add(this.btnhelp);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private AddEasePanelControl addEasePanelControl1;
        private System.Windows.Forms.Button btnopnfile;
        private System.Windows.Forms.Button btnsavefile;
        private System.Windows.Forms.Button btnsaveas;
        private System.Windows.Forms.Button resetsel;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label hdtitle;
        private System.Windows.Forms.Label SelectedFname;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label actpage;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label maxpagnn;
        private LetterheadPanelControl lhPanel;
        private System.Windows.Forms.Label lblTaal;
        private System.Windows.Forms.ComboBox cmbLang;
        private System.Windows.Forms.Button btnLicense;
        private System.Windows.Forms.Button btnhelp;
        private System.Windows.Forms.Panel bp1panel;
        private System.Windows.Forms.PictureBox pageview;
        private OverlayCanvas _overlayCanvas;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbdirection;
        private System.Windows.Forms.Button btnrotatepage;
        private System.Windows.Forms.Button btnrotatefile;
        private System.Windows.Forms.Button btnmoveup;
        private System.Windows.Forms.Button btnmovedown;
        private System.Windows.Forms.Button btndelpage;
        private System.Windows.Forms.Button btnaddpage;
        private System.Windows.Forms.Button btnaddpagenr;
        private System.Windows.Forms.VScrollBar pagescroll2;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.Panel panel9;
        private System.Windows.Forms.Label aptitle;
        private System.Windows.Forms.Label apfromfile;
        private System.Windows.Forms.GroupBox InsertOption;
        private System.Windows.Forms.RadioButton cbbefore;
        private System.Windows.Forms.RadioButton cbafter;
        private System.Windows.Forms.Panel panel10;
        private System.Windows.Forms.RadioButton cbonepage;
        private System.Windows.Forms.RadioButton cballpages;
        private System.Windows.Forms.RadioButton cbpagerange;
        private System.Windows.Forms.Button Doaddpage;
        private System.Windows.Forms.Panel panel11;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.ComboBox comboBox3;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.NumericUpDown margetopbot;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.NumericUpDown margelr;
        private System.Windows.Forms.Button Doaddnumbers;
        private System.Windows.Forms.OpenFileDialog OFilDiag;
        private System.Windows.Forms.SaveFileDialog sfdialog;
        private System.Windows.Forms.Panel panel1, panel2, panel3, panel4, panel5, panel6, panel7, panel8;
        private System.Windows.Forms.PictureBox pb1, pb2, pb3, pb4, pb5, pb6, pb7, pb8;
        private System.Windows.Forms.Label dp1, dp2, dp3, dp4, dp5, dp6, dp7, dp8;
        private PDFixer.Ui2.StartView _startView;
    }
}
