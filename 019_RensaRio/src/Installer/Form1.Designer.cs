namespace RensaRio
{
    partial class Advance
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Advance));
            this.panadvance = new System.Windows.Forms.Panel();
            this.advtabcntrol1 = new System.Windows.Forms.TabControl();
            this.advtabdefset = new System.Windows.Forms.TabPage();
            this.testmike = new System.Windows.Forms.Button();
            this.label41 = new System.Windows.Forms.Label();
            this.cbusepswd = new System.Windows.Forms.ComboBox();
            this.cbusetempla = new System.Windows.Forms.ComboBox();
            this.label31 = new System.Windows.Forms.Label();
            this.lapdfopen = new System.Windows.Forms.Label();
            this.setpswd = new System.Windows.Forms.TextBox();
            this.btnbewemail = new System.Windows.Forms.Button();
            this.filesuffixtxt = new System.Windows.Forms.TextBox();
            this.label30 = new System.Windows.Forms.Label();
            this.cboverschrijf = new System.Windows.Forms.ComboBox();
            this.label29 = new System.Windows.Forms.Label();
            this.label28 = new System.Windows.Forms.Label();
            this.comboBox3 = new System.Windows.Forms.ComboBox();
            this.picdown1 = new System.Windows.Forms.PictureBox();
            this.picup1 = new System.Windows.Forms.PictureBox();
            this.button2 = new System.Windows.Forms.Button();
            this.label20 = new System.Windows.Forms.Label();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.btnsetid = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnaddset = new System.Windows.Forms.Button();
            this.btnsluiten = new System.Windows.Forms.Button();
            this.lstfndsets = new System.Windows.Forms.ListBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.newsetname = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.btnsetverw = new System.Windows.Forms.Button();
            this.btmsetbew = new System.Windows.Forms.Button();
            this.advtabbewset = new System.Windows.Forms.TabPage();
            this.button20 = new System.Windows.Forms.Button();
            this.label40 = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.label27 = new System.Windows.Forms.Label();
            this.picdown2 = new System.Windows.Forms.PictureBox();
            this.picup2 = new System.Windows.Forms.PictureBox();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.piccurovl = new System.Windows.Forms.PictureBox();
            this.LBSetnames = new System.Windows.Forms.ListBox();
            this.label23 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.lbovldefined1 = new System.Windows.Forms.ListBox();
            this.label2 = new System.Windows.Forms.Label();
            this.advbtndel = new System.Windows.Forms.Button();
            this.advbtnadd = new System.Windows.Forms.Button();
            this.lbovlactdet1 = new System.Windows.Forms.ListBox();
            this.lbovlact = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.setname1 = new System.Windows.Forms.Label();
            this.advtabdefovl = new System.Windows.Forms.TabPage();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.labselfile = new System.Windows.Forms.Label();
            this.labselpath = new System.Windows.Forms.Label();
            this.button11 = new System.Windows.Forms.Button();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.button10 = new System.Windows.Forms.Button();
            this.button9 = new System.Windows.Forms.Button();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.button8 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.btnupdovl = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.picselfile = new System.Windows.Forms.PictureBox();
            this.lbovlactdet2 = new System.Windows.Forms.ListBox();
            this.lbovldefined2 = new System.Windows.Forms.ListBox();
            this.label3 = new System.Windows.Forms.Label();
            this.advtabdefcov = new System.Windows.Forms.TabPage();
            this.label43 = new System.Windows.Forms.Label();
            this.cbsetsel = new System.Windows.Forms.ComboBox();
            this.button28 = new System.Windows.Forms.Button();
            this.button27 = new System.Windows.Forms.Button();
            this.label33 = new System.Windows.Forms.Label();
            this.label39 = new System.Windows.Forms.Label();
            this.button26 = new System.Windows.Forms.Button();
            this.textBox5 = new System.Windows.Forms.TextBox();
            this.label38 = new System.Windows.Forms.Label();
            this.coverfunc = new System.Windows.Forms.ComboBox();
            this.label37 = new System.Windows.Forms.Label();
            this.label36 = new System.Windows.Forms.Label();
            this.button25 = new System.Windows.Forms.Button();
            this.button24 = new System.Windows.Forms.Button();
            this.picselfile2 = new System.Windows.Forms.PictureBox();
            this.label35 = new System.Windows.Forms.Label();
            this.button23 = new System.Windows.Forms.Button();
            this.button22 = new System.Windows.Forms.Button();
            this.button21 = new System.Windows.Forms.Button();
            this.lbcovactdet2 = new System.Windows.Forms.ListBox();
            this.label34 = new System.Windows.Forms.Label();
            this.lbcovdefined2 = new System.Windows.Forms.ListBox();
            this.advtabopenl = new System.Windows.Forms.TabPage();
            this.label42 = new System.Windows.Forms.Label();
            this.button19 = new System.Windows.Forms.Button();
            this.button18 = new System.Windows.Forms.Button();
            this.button14 = new System.Windows.Forms.Button();
            this.Scrollimag = new System.Windows.Forms.HScrollBar();
            this.cbnosample = new System.Windows.Forms.CheckBox();
            this.btnrefresh = new System.Windows.Forms.Button();
            this.panel6 = new System.Windows.Forms.Panel();
            this.picfnd6 = new System.Windows.Forms.PictureBox();
            this.panel5 = new System.Windows.Forms.Panel();
            this.picfnd5 = new System.Windows.Forms.PictureBox();
            this.panel8 = new System.Windows.Forms.Panel();
            this.picfnd8 = new System.Windows.Forms.PictureBox();
            this.button17 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.panel7 = new System.Windows.Forms.Panel();
            this.picfnd7 = new System.Windows.Forms.PictureBox();
            this.panel4 = new System.Windows.Forms.Panel();
            this.picfnd4 = new System.Windows.Forms.PictureBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.picfnd3 = new System.Windows.Forms.PictureBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.picfnd2 = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.picfnd1 = new System.Windows.Forms.PictureBox();
            this.label17 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.button16 = new System.Windows.Forms.Button();
            this.button15 = new System.Windows.Forms.Button();
            this.button13 = new System.Windows.Forms.Button();
            this.label9 = new System.Windows.Forms.Label();
            this.pictureBox0 = new System.Windows.Forms.PictureBox();
            this.label32 = new System.Windows.Forms.Label();
            this.curfilea = new System.Windows.Forms.Label();
            this.OFilDiag1 = new System.Windows.Forms.OpenFileDialog();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.panadvance.SuspendLayout();
            this.advtabcntrol1.SuspendLayout();
            this.advtabdefset.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picdown1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picup1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.advtabbewset.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picdown2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picup2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.piccurovl)).BeginInit();
            this.advtabdefovl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picselfile)).BeginInit();
            this.advtabdefcov.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picselfile2)).BeginInit();
            this.advtabopenl.SuspendLayout();
            this.panel6.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd6)).BeginInit();
            this.panel5.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd5)).BeginInit();
            this.panel8.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd8)).BeginInit();
            this.panel7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd7)).BeginInit();
            this.panel4.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd4)).BeginInit();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd3)).BeginInit();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd2)).BeginInit();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picfnd1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox0)).BeginInit();
            this.SuspendLayout();
            // 
            // panadvance
            // 
            this.panadvance.Controls.Add(this.advtabcntrol1);
            this.panadvance.Location = new System.Drawing.Point(1, 0);
            this.panadvance.Name = "panadvance";
            this.panadvance.Size = new System.Drawing.Size(579, 439);
            this.panadvance.TabIndex = 28;
            this.panadvance.Visible = false;
            // 
            // advtabcntrol1
            // 
            this.advtabcntrol1.Controls.Add(this.advtabdefset);
            this.advtabcntrol1.Controls.Add(this.advtabbewset);
            this.advtabcntrol1.Controls.Add(this.advtabdefovl);
            this.advtabcntrol1.Controls.Add(this.advtabdefcov);
            this.advtabcntrol1.Controls.Add(this.advtabopenl);
            this.advtabcntrol1.ItemSize = new System.Drawing.Size(105, 18);
            this.advtabcntrol1.Location = new System.Drawing.Point(1, 2);
            this.advtabcntrol1.Name = "advtabcntrol1";
            this.advtabcntrol1.Padding = new System.Drawing.Point(3, 3);
            this.advtabcntrol1.SelectedIndex = 0;
            this.advtabcntrol1.Size = new System.Drawing.Size(581, 462);
            this.advtabcntrol1.TabIndex = 13;
            this.advtabcntrol1.SelectedIndexChanged += new System.EventHandler(this.advtabcntrol1_SelectedIndexChanged);
            // 
            // advtabdefset
            // 
            this.advtabdefset.BackColor = System.Drawing.Color.LightGray;
            this.advtabdefset.Controls.Add(this.testmike);
            this.advtabdefset.Controls.Add(this.label41);
            this.advtabdefset.Controls.Add(this.cbusepswd);
            this.advtabdefset.Controls.Add(this.cbusetempla);
            this.advtabdefset.Controls.Add(this.label31);
            this.advtabdefset.Controls.Add(this.lapdfopen);
            this.advtabdefset.Controls.Add(this.setpswd);
            this.advtabdefset.Controls.Add(this.btnbewemail);
            this.advtabdefset.Controls.Add(this.filesuffixtxt);
            this.advtabdefset.Controls.Add(this.label30);
            this.advtabdefset.Controls.Add(this.cboverschrijf);
            this.advtabdefset.Controls.Add(this.label29);
            this.advtabdefset.Controls.Add(this.label28);
            this.advtabdefset.Controls.Add(this.comboBox3);
            this.advtabdefset.Controls.Add(this.picdown1);
            this.advtabdefset.Controls.Add(this.picup1);
            this.advtabdefset.Controls.Add(this.button2);
            this.advtabdefset.Controls.Add(this.label20);
            this.advtabdefset.Controls.Add(this.textBox4);
            this.advtabdefset.Controls.Add(this.btnsetid);
            this.advtabdefset.Controls.Add(this.pictureBox1);
            this.advtabdefset.Controls.Add(this.btnaddset);
            this.advtabdefset.Controls.Add(this.btnsluiten);
            this.advtabdefset.Controls.Add(this.lstfndsets);
            this.advtabdefset.Controls.Add(this.textBox2);
            this.advtabdefset.Controls.Add(this.label21);
            this.advtabdefset.Controls.Add(this.label24);
            this.advtabdefset.Controls.Add(this.newsetname);
            this.advtabdefset.Controls.Add(this.label22);
            this.advtabdefset.Controls.Add(this.btnsetverw);
            this.advtabdefset.Controls.Add(this.btmsetbew);
            this.advtabdefset.Location = new System.Drawing.Point(4, 22);
            this.advtabdefset.Name = "advtabdefset";
            this.advtabdefset.Padding = new System.Windows.Forms.Padding(3);
            this.advtabdefset.Size = new System.Drawing.Size(573, 436);
            this.advtabdefset.TabIndex = 0;
            this.advtabdefset.Text = "#Define set";
            this.advtabdefset.Click += new System.EventHandler(this.advtabdefset_Click);
            // 
            // testmike
            // 
            this.testmike.Location = new System.Drawing.Point(311, 9);
            this.testmike.Name = "testmike";
            this.testmike.Size = new System.Drawing.Size(161, 23);
            this.testmike.TabIndex = 101;
            this.testmike.Text = "Test create 25 sets";
            this.testmike.UseVisualStyleBackColor = true;
            this.testmike.Visible = false;
            this.testmike.Click += new System.EventHandler(this.testmike_Click);
            // 
            // label41
            // 
            this.label41.AutoSize = true;
            this.label41.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label41.Location = new System.Drawing.Point(310, 116);
            this.label41.Name = "label41";
            this.label41.Size = new System.Drawing.Size(44, 13);
            this.label41.TabIndex = 100;
            this.label41.Text = "#order";
            // 
            // cbusepswd
            // 
            this.cbusepswd.FormattingEnabled = true;
            this.cbusepswd.Items.AddRange(new object[] {
            "Ja",
            "Nee"});
            this.cbusepswd.Location = new System.Drawing.Point(374, 327);
            this.cbusepswd.Name = "cbusepswd";
            this.cbusepswd.Size = new System.Drawing.Size(47, 21);
            this.cbusepswd.TabIndex = 34;
            this.cbusepswd.SelectedIndexChanged += new System.EventHandler(this.cbusepswd_SelectedIndexChanged);
            this.cbusepswd.Leave += new System.EventHandler(this.cbusepswd_Leave);
            // 
            // cbusetempla
            // 
            this.cbusetempla.FormattingEnabled = true;
            this.cbusetempla.Items.AddRange(new object[] {
            "No",
            "Yes"});
            this.cbusetempla.Location = new System.Drawing.Point(515, 224);
            this.cbusetempla.Name = "cbusetempla";
            this.cbusetempla.Size = new System.Drawing.Size(47, 21);
            this.cbusetempla.TabIndex = 30;
            this.cbusetempla.SelectedIndexChanged += new System.EventHandler(this.cbusetempla_SelectedIndexChanged);
            this.cbusetempla.Leave += new System.EventHandler(this.cbusetempla_Leave);
            // 
            // label31
            // 
            this.label31.AutoSize = true;
            this.label31.Location = new System.Drawing.Point(272, 223);
            this.label31.Name = "label31";
            this.label31.Size = new System.Drawing.Size(103, 13);
            this.label31.TabIndex = 27;
            this.label31.Text = "#Use email template";
            // 
            // lapdfopen
            // 
            this.lapdfopen.Location = new System.Drawing.Point(16, 330);
            this.lapdfopen.Name = "lapdfopen";
            this.lapdfopen.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.lapdfopen.Size = new System.Drawing.Size(352, 21);
            this.lapdfopen.TabIndex = 26;
            this.lapdfopen.Text = "#PDF Open wachtwoord";
            // 
            // setpswd
            // 
            this.setpswd.Location = new System.Drawing.Point(427, 328);
            this.setpswd.Name = "setpswd";
            this.setpswd.PasswordChar = '*';
            this.setpswd.Size = new System.Drawing.Size(133, 20);
            this.setpswd.TabIndex = 35;
            this.setpswd.KeyDown += new System.Windows.Forms.KeyEventHandler(this.setpswd_KeyDown);
            this.setpswd.KeyUp += new System.Windows.Forms.KeyEventHandler(this.setpswd_KeyUp);
            this.setpswd.Leave += new System.EventHandler(this.setpswd_Leave);
            // 
            // btnbewemail
            // 
            this.btnbewemail.Location = new System.Drawing.Point(416, 224);
            this.btnbewemail.Name = "btnbewemail";
            this.btnbewemail.Size = new System.Drawing.Size(91, 23);
            this.btnbewemail.TabIndex = 24;
            this.btnbewemail.Text = "#Email editor";
            this.btnbewemail.UseVisualStyleBackColor = true;
            this.btnbewemail.Click += new System.EventHandler(this.btnbewemail_Click);
            // 
            // filesuffixtxt
            // 
            this.filesuffixtxt.Location = new System.Drawing.Point(471, 301);
            this.filesuffixtxt.Name = "filesuffixtxt";
            this.filesuffixtxt.Size = new System.Drawing.Size(91, 20);
            this.filesuffixtxt.TabIndex = 33;
            this.filesuffixtxt.TextChanged += new System.EventHandler(this.filesuffixtxt_TextChanged);
            this.filesuffixtxt.Leave += new System.EventHandler(this.filesuffixtxt_Leave);
            // 
            // label30
            // 
            this.label30.AutoSize = true;
            this.label30.Location = new System.Drawing.Point(272, 304);
            this.label30.Name = "label30";
            this.label30.Size = new System.Drawing.Size(68, 13);
            this.label30.TabIndex = 22;
            this.label30.Text = "#File Suffixer";
            // 
            // cboverschrijf
            // 
            this.cboverschrijf.FormattingEnabled = true;
            this.cboverschrijf.Items.AddRange(new object[] {
            "Yes",
            "No"});
            this.cboverschrijf.Location = new System.Drawing.Point(515, 275);
            this.cboverschrijf.Name = "cboverschrijf";
            this.cboverschrijf.Size = new System.Drawing.Size(47, 21);
            this.cboverschrijf.TabIndex = 32;
            this.cboverschrijf.SelectedIndexChanged += new System.EventHandler(this.cboverschrijf_SelectedIndexChanged);
            this.cboverschrijf.Leave += new System.EventHandler(this.cboverschrijf_Leave);
            // 
            // label29
            // 
            this.label29.AutoSize = true;
            this.label29.Location = new System.Drawing.Point(272, 275);
            this.label29.Name = "label29";
            this.label29.Size = new System.Drawing.Size(171, 13);
            this.label29.TabIndex = 20;
            this.label29.Text = "#Overwrite original (PDF files only) ";
            // 
            // label28
            // 
            this.label28.AutoSize = true;
            this.label28.Location = new System.Drawing.Point(272, 249);
            this.label28.Name = "label28";
            this.label28.Size = new System.Drawing.Size(113, 13);
            this.label28.TabIndex = 19;
            this.label28.Text = "#Position of lettrehead";
            // 
            // comboBox3
            // 
            this.comboBox3.FormattingEnabled = true;
            this.comboBox3.Items.AddRange(new object[] {
            "Voorgrond",
            "Achtergrond"});
            this.comboBox3.Location = new System.Drawing.Point(471, 249);
            this.comboBox3.Name = "comboBox3";
            this.comboBox3.Size = new System.Drawing.Size(91, 21);
            this.comboBox3.TabIndex = 31;
            this.comboBox3.SelectedIndexChanged += new System.EventHandler(this.comboBox3_SelectedIndexChanged_1);
            this.comboBox3.Leave += new System.EventHandler(this.comboBox3_Leave);
            // 
            // picdown1
            // 
            this.picdown1.Image = ((System.Drawing.Image)(resources.GetObject("picdown1.Image")));
            this.picdown1.Location = new System.Drawing.Point(266, 136);
            this.picdown1.Name = "picdown1";
            this.picdown1.Size = new System.Drawing.Size(30, 28);
            this.picdown1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picdown1.TabIndex = 17;
            this.picdown1.TabStop = false;
            this.picdown1.Click += new System.EventHandler(this.picdown1_Click);
            // 
            // picup1
            // 
            this.picup1.Image = ((System.Drawing.Image)(resources.GetObject("picup1.Image")));
            this.picup1.Location = new System.Drawing.Point(266, 82);
            this.picup1.Name = "picup1";
            this.picup1.Size = new System.Drawing.Size(30, 29);
            this.picup1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picup1.TabIndex = 16;
            this.picup1.TabStop = false;
            this.picup1.Click += new System.EventHandler(this.picup1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(471, 382);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(91, 23);
            this.button2.TabIndex = 98;
            this.button2.Text = "#help";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button10_Click);
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label20.Location = new System.Drawing.Point(468, 149);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(21, 15);
            this.label20.TabIndex = 14;
            this.label20.Text = "ID";
            this.label20.Visible = false;
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(471, 170);
            this.textBox4.Name = "textBox4";
            this.textBox4.Size = new System.Drawing.Size(30, 20);
            this.textBox4.TabIndex = 13;
            this.textBox4.Visible = false;
            // 
            // btnsetid
            // 
            this.btnsetid.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnsetid.Location = new System.Drawing.Point(310, 170);
            this.btnsetid.Name = "btnsetid";
            this.btnsetid.Size = new System.Drawing.Size(125, 23);
            this.btnsetid.TabIndex = 6;
            this.btnsetid.Text = "#btnsetid";
            this.btnsetid.UseVisualStyleBackColor = true;
            this.btnsetid.Visible = false;
            this.btnsetid.Click += new System.EventHandler(this.btnsetid_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::RensaRio.Properties.Resources.transparant_tbv_tab;
            this.pictureBox1.Location = new System.Drawing.Point(469, 29);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(100, 117);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 11;
            this.pictureBox1.TabStop = false;
            // 
            // btnaddset
            // 
            this.btnaddset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnaddset.Location = new System.Drawing.Point(310, 32);
            this.btnaddset.Name = "btnaddset";
            this.btnaddset.Size = new System.Drawing.Size(125, 21);
            this.btnaddset.TabIndex = 10;
            this.btnaddset.Text = "#btnaddset";
            this.btnaddset.UseVisualStyleBackColor = true;
            this.btnaddset.Click += new System.EventHandler(this.btnaddset_Click);
            // 
            // btnsluiten
            // 
            this.btnsluiten.Location = new System.Drawing.Point(374, 382);
            this.btnsluiten.Name = "btnsluiten";
            this.btnsluiten.Size = new System.Drawing.Size(91, 23);
            this.btnsluiten.TabIndex = 99;
            this.btnsluiten.Text = "#sluiten";
            this.btnsluiten.UseVisualStyleBackColor = true;
            this.btnsluiten.Click += new System.EventHandler(this.btnstandard_Click_1);
            // 
            // lstfndsets
            // 
            this.lstfndsets.FormattingEnabled = true;
            this.lstfndsets.Location = new System.Drawing.Point(9, 82);
            this.lstfndsets.Name = "lstfndsets";
            this.lstfndsets.Size = new System.Drawing.Size(251, 82);
            this.lstfndsets.TabIndex = 12;
            this.lstfndsets.Click += new System.EventHandler(this.lstfndsets_Click);
            this.lstfndsets.SelectedIndexChanged += new System.EventHandler(this.lstfndsets_SelectedIndexChanged);
            this.lstfndsets.DoubleClick += new System.EventHandler(this.btmsetbew_Click);
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(9, 223);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(251, 98);
            this.textBox2.TabIndex = 8;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label21.Location = new System.Drawing.Point(6, 16);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(159, 13);
            this.label21.TabIndex = 0;
            this.label21.Text = "#Briefpapiersets definieren";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label24.Location = new System.Drawing.Point(6, 205);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(104, 13);
            this.label24.TabIndex = 7;
            this.label24.Text = "#Current settings";
            // 
            // newsetname
            // 
            this.newsetname.Location = new System.Drawing.Point(8, 32);
            this.newsetname.Name = "newsetname";
            this.newsetname.Size = new System.Drawing.Size(252, 20);
            this.newsetname.TabIndex = 9;
            this.newsetname.KeyDown += new System.Windows.Forms.KeyEventHandler(this.newsetname_KeyDown);
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label22.Location = new System.Drawing.Point(6, 65);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(106, 13);
            this.label22.TabIndex = 1;
            this.label22.Text = "\'#sets Selecteren";
            // 
            // btnsetverw
            // 
            this.btnsetverw.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnsetverw.Location = new System.Drawing.Point(137, 170);
            this.btnsetverw.Name = "btnsetverw";
            this.btnsetverw.Size = new System.Drawing.Size(123, 23);
            this.btnsetverw.TabIndex = 5;
            this.btnsetverw.Text = "#btmsetverw";
            this.btnsetverw.UseVisualStyleBackColor = true;
            this.btnsetverw.Click += new System.EventHandler(this.btnsetverw_Click);
            // 
            // btmsetbew
            // 
            this.btmsetbew.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btmsetbew.Location = new System.Drawing.Point(6, 170);
            this.btmsetbew.Name = "btmsetbew";
            this.btmsetbew.Size = new System.Drawing.Size(125, 23);
            this.btmsetbew.TabIndex = 4;
            this.btmsetbew.Text = "#btmsetbew";
            this.btmsetbew.UseVisualStyleBackColor = true;
            this.btmsetbew.Click += new System.EventHandler(this.btmsetbew_Click);
            // 
            // advtabbewset
            // 
            this.advtabbewset.BackColor = System.Drawing.Color.LightGray;
            this.advtabbewset.Controls.Add(this.button20);
            this.advtabbewset.Controls.Add(this.label40);
            this.advtabbewset.Controls.Add(this.pictureBox2);
            this.advtabbewset.Controls.Add(this.label27);
            this.advtabbewset.Controls.Add(this.picdown2);
            this.advtabbewset.Controls.Add(this.picup2);
            this.advtabbewset.Controls.Add(this.label26);
            this.advtabbewset.Controls.Add(this.label25);
            this.advtabbewset.Controls.Add(this.piccurovl);
            this.advtabbewset.Controls.Add(this.LBSetnames);
            this.advtabbewset.Controls.Add(this.label23);
            this.advtabbewset.Controls.Add(this.label19);
            this.advtabbewset.Controls.Add(this.button4);
            this.advtabbewset.Controls.Add(this.button3);
            this.advtabbewset.Controls.Add(this.button1);
            this.advtabbewset.Controls.Add(this.lbovldefined1);
            this.advtabbewset.Controls.Add(this.label2);
            this.advtabbewset.Controls.Add(this.advbtndel);
            this.advtabbewset.Controls.Add(this.advbtnadd);
            this.advtabbewset.Controls.Add(this.lbovlactdet1);
            this.advtabbewset.Controls.Add(this.lbovlact);
            this.advtabbewset.Controls.Add(this.label1);
            this.advtabbewset.Controls.Add(this.setname1);
            this.advtabbewset.Location = new System.Drawing.Point(4, 22);
            this.advtabbewset.Name = "advtabbewset";
            this.advtabbewset.Padding = new System.Windows.Forms.Padding(3);
            this.advtabbewset.Size = new System.Drawing.Size(573, 436);
            this.advtabbewset.TabIndex = 1;
            this.advtabbewset.Text = "#Modify set";
            // 
            // button20
            // 
            this.button20.Location = new System.Drawing.Point(168, 382);
            this.button20.Name = "button20";
            this.button20.Size = new System.Drawing.Size(117, 23);
            this.button20.TabIndex = 27;
            this.button20.Text = "#Connect cover";
            this.button20.UseVisualStyleBackColor = true;
            this.button20.Click += new System.EventHandler(this.button20_Click);
            // 
            // label40
            // 
            this.label40.AutoSize = true;
            this.label40.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label40.Location = new System.Drawing.Point(6, 356);
            this.label40.Name = "label40";
            this.label40.Size = new System.Drawing.Size(48, 13);
            this.label40.TabIndex = 26;
            this.label40.Text = "label40";
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = global::RensaRio.Properties.Resources.transparant_tbv_tab;
            this.pictureBox2.Location = new System.Drawing.Point(472, 57);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(100, 117);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox2.TabIndex = 25;
            this.pictureBox2.TabStop = false;
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label27.Location = new System.Drawing.Point(285, 195);
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size(99, 13);
            this.label27.TabIndex = 24;
            this.label27.Text = "#Elementen van";
            // 
            // picdown2
            // 
            this.picdown2.Image = global::RensaRio.Properties.Resources.down;
            this.picdown2.Location = new System.Drawing.Point(433, 138);
            this.picdown2.Name = "picdown2";
            this.picdown2.Size = new System.Drawing.Size(30, 29);
            this.picdown2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picdown2.TabIndex = 23;
            this.picdown2.TabStop = false;
            this.picdown2.Click += new System.EventHandler(this.picdown1_Click);
            // 
            // picup2
            // 
            this.picup2.Image = global::RensaRio.Properties.Resources.up;
            this.picup2.Location = new System.Drawing.Point(433, 59);
            this.picup2.Name = "picup2";
            this.picup2.Size = new System.Drawing.Size(30, 29);
            this.picup2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picup2.TabIndex = 22;
            this.picup2.TabStop = false;
            this.picup2.Click += new System.EventHandler(this.picup1_Click);
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label26.Location = new System.Drawing.Point(430, 37);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(59, 17);
            this.label26.TabIndex = 19;
            this.label26.Text = "#Order";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label25.Location = new System.Drawing.Point(281, 41);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(125, 13);
            this.label25.TabIndex = 17;
            this.label25.Text = "#Gedefinieerde sets ";
            // 
            // piccurovl
            // 
            this.piccurovl.Location = new System.Drawing.Point(449, 190);
            this.piccurovl.Name = "piccurovl";
            this.piccurovl.Size = new System.Drawing.Size(109, 157);
            this.piccurovl.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.piccurovl.TabIndex = 18;
            this.piccurovl.TabStop = false;
            // 
            // LBSetnames
            // 
            this.LBSetnames.FormattingEnabled = true;
            this.LBSetnames.Location = new System.Drawing.Point(284, 59);
            this.LBSetnames.Name = "LBSetnames";
            this.LBSetnames.Size = new System.Drawing.Size(147, 108);
            this.LBSetnames.TabIndex = 16;
            this.LBSetnames.Click += new System.EventHandler(this.LBSetnames_Click);
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(285, 214);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(0, 13);
            this.label23.TabIndex = 15;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label19.Location = new System.Drawing.Point(5, 3);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(78, 15);
            this.label19.TabIndex = 14;
            this.label19.Text = "#Set Name";
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(471, 382);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(91, 23);
            this.button4.TabIndex = 12;
            this.button4.Text = "#Help";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button10_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(365, 382);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(91, 23);
            this.button3.TabIndex = 11;
            this.button3.Text = "#sluiten";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.btnstandard_Click_1);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(8, 382);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(125, 23);
            this.button1.TabIndex = 9;
            this.button1.Text = "#Definieer briefpapier";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // lbovldefined1
            // 
            this.lbovldefined1.FormattingEnabled = true;
            this.lbovldefined1.Location = new System.Drawing.Point(9, 239);
            this.lbovldefined1.Name = "lbovldefined1";
            this.lbovldefined1.Size = new System.Drawing.Size(250, 108);
            this.lbovldefined1.TabIndex = 7;
            this.lbovldefined1.SelectedIndexChanged += new System.EventHandler(this.listBox3_SelectedIndexChanged);
            this.lbovldefined1.DoubleClick += new System.EventHandler(this.listBox3_DoubleClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(6, 218);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(172, 15);
            this.label2.TabIndex = 6;
            this.label2.Text = "#Gedefinieerd briefpapier";
            // 
            // advbtndel
            // 
            this.advbtndel.Location = new System.Drawing.Point(139, 190);
            this.advbtndel.Name = "advbtndel";
            this.advbtndel.Size = new System.Drawing.Size(120, 23);
            this.advbtndel.TabIndex = 5;
            this.advbtndel.Text = "#advbtndel";
            this.advbtndel.UseVisualStyleBackColor = true;
            this.advbtndel.Click += new System.EventHandler(this.advbtndel_Click);
            // 
            // advbtnadd
            // 
            this.advbtnadd.Location = new System.Drawing.Point(9, 190);
            this.advbtnadd.Name = "advbtnadd";
            this.advbtnadd.Size = new System.Drawing.Size(120, 23);
            this.advbtnadd.TabIndex = 4;
            this.advbtnadd.Text = "#advbtnadd";
            this.advbtnadd.UseVisualStyleBackColor = true;
            this.advbtnadd.Click += new System.EventHandler(this.advbtnadd_Click);
            // 
            // lbovlactdet1
            // 
            this.lbovlactdet1.FormattingEnabled = true;
            this.lbovlactdet1.Location = new System.Drawing.Point(285, 239);
            this.lbovlactdet1.Name = "lbovlactdet1";
            this.lbovlactdet1.Size = new System.Drawing.Size(147, 108);
            this.lbovlactdet1.TabIndex = 3;
            // 
            // lbovlact
            // 
            this.lbovlact.FormattingEnabled = true;
            this.lbovlact.Location = new System.Drawing.Point(6, 59);
            this.lbovlact.Name = "lbovlact";
            this.lbovlact.Size = new System.Drawing.Size(253, 108);
            this.lbovlact.TabIndex = 2;
            this.lbovlact.SelectedIndexChanged += new System.EventHandler(this.listBox1_SelectedIndexChanged);
            this.lbovlact.DoubleClick += new System.EventHandler(this.lbovlact_DoubleClick);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(5, 41);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(128, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "#Actief brief papier";
            // 
            // setname1
            // 
            this.setname1.AutoSize = true;
            this.setname1.Font = new System.Drawing.Font("Microsoft Sans Serif", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.setname1.Location = new System.Drawing.Point(6, 20);
            this.setname1.Name = "setname1";
            this.setname1.Size = new System.Drawing.Size(135, 18);
            this.setname1.TabIndex = 0;
            this.setname1.Text = "#No set selected";
            // 
            // advtabdefovl
            // 
            this.advtabdefovl.BackColor = System.Drawing.Color.LightGray;
            this.advtabdefovl.Controls.Add(this.comboBox2);
            this.advtabdefovl.Controls.Add(this.label18);
            this.advtabdefovl.Controls.Add(this.labselfile);
            this.advtabdefovl.Controls.Add(this.labselpath);
            this.advtabdefovl.Controls.Add(this.button11);
            this.advtabdefovl.Controls.Add(this.label7);
            this.advtabdefovl.Controls.Add(this.label8);
            this.advtabdefovl.Controls.Add(this.button10);
            this.advtabdefovl.Controls.Add(this.button9);
            this.advtabdefovl.Controls.Add(this.textBox3);
            this.advtabdefovl.Controls.Add(this.comboBox1);
            this.advtabdefovl.Controls.Add(this.label6);
            this.advtabdefovl.Controls.Add(this.label5);
            this.advtabdefovl.Controls.Add(this.textBox1);
            this.advtabdefovl.Controls.Add(this.label4);
            this.advtabdefovl.Controls.Add(this.button8);
            this.advtabdefovl.Controls.Add(this.button7);
            this.advtabdefovl.Controls.Add(this.btnupdovl);
            this.advtabdefovl.Controls.Add(this.button5);
            this.advtabdefovl.Controls.Add(this.picselfile);
            this.advtabdefovl.Controls.Add(this.lbovlactdet2);
            this.advtabdefovl.Controls.Add(this.lbovldefined2);
            this.advtabdefovl.Controls.Add(this.label3);
            this.advtabdefovl.Location = new System.Drawing.Point(4, 22);
            this.advtabdefovl.Name = "advtabdefovl";
            this.advtabdefovl.Size = new System.Drawing.Size(573, 436);
            this.advtabdefovl.TabIndex = 2;
            this.advtabdefovl.Text = "#Define overlays";
            // 
            // comboBox2
            // 
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Items.AddRange(new object[] {
            "Brief/volgpapier",
            "Front cover",
            "Back Cover"});
            this.comboBox2.Location = new System.Drawing.Point(226, 208);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(151, 21);
            this.comboBox2.TabIndex = 21;
            this.comboBox2.SelectedIndexChanged += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            this.comboBox2.Click += new System.EventHandler(this.comboBox2_SelectedIndexChanged);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label18.Location = new System.Drawing.Point(8, 208);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(96, 15);
            this.label18.TabIndex = 24;
            this.label18.Text = "#OVL function";
            // 
            // labselfile
            // 
            this.labselfile.Location = new System.Drawing.Point(409, 319);
            this.labselfile.Name = "labselfile";
            this.labselfile.Size = new System.Drawing.Size(150, 13);
            this.labselfile.TabIndex = 23;
            this.labselfile.Text = "#selected file";
            this.labselfile.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // labselpath
            // 
            this.labselpath.AutoSize = true;
            this.labselpath.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labselpath.Location = new System.Drawing.Point(3, 385);
            this.labselpath.Name = "labselpath";
            this.labselpath.Size = new System.Drawing.Size(115, 13);
            this.labselpath.TabIndex = 22;
            this.labselpath.Text = "#selected path/file";
            // 
            // button11
            // 
            this.button11.Location = new System.Drawing.Point(226, 235);
            this.button11.Name = "button11";
            this.button11.Size = new System.Drawing.Size(151, 23);
            this.button11.TabIndex = 22;
            this.button11.Text = "#Open Library";
            this.button11.UseVisualStyleBackColor = true;
            this.button11.Click += new System.EventHandler(this.button11_Click);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(8, 235);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(55, 15);
            this.label7.TabIndex = 20;
            this.label7.Text = "#Select";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(6, 350);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(293, 32);
            this.label8.TabIndex = 19;
            this.label8.Text = "#Enter page numbers and or page ranges, seperated bij comma\'s For example 1,3,5-13";
            // 
            // button10
            // 
            this.button10.Location = new System.Drawing.Point(471, 357);
            this.button10.Name = "button10";
            this.button10.Size = new System.Drawing.Size(91, 23);
            this.button10.TabIndex = 17;
            this.button10.Text = "#Help";
            this.button10.UseVisualStyleBackColor = true;
            this.button10.Click += new System.EventHandler(this.button10_Click);
            // 
            // button9
            // 
            this.button9.Location = new System.Drawing.Point(374, 357);
            this.button9.Name = "button9";
            this.button9.Size = new System.Drawing.Size(91, 23);
            this.button9.TabIndex = 16;
            this.button9.Text = "#Close";
            this.button9.UseVisualStyleBackColor = true;
            this.button9.Click += new System.EventHandler(this.btnstandard_Click_1);
            // 
            // textBox3
            // 
            this.textBox3.Location = new System.Drawing.Point(226, 289);
            this.textBox3.Name = "textBox3";
            this.textBox3.Size = new System.Drawing.Size(151, 20);
            this.textBox3.TabIndex = 15;
            this.textBox3.Enter += new System.EventHandler(this.textBox3_Enter);
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "Geen",
            "Op alle pagina\'s",
            "Op Eerste pagina",
            "Op Pagina 2 en verder",
            "Kies pagina reeks",
            "Odd Pages numbers",
            "Even Page numbers",
            "Every -n- page",
            "Last Page"});
            this.comboBox1.Location = new System.Drawing.Point(226, 261);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(151, 21);
            this.comboBox1.TabIndex = 24;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            this.comboBox1.Click += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(8, 289);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(106, 15);
            this.label6.TabIndex = 13;
            this.label6.Text = "#Custom pages";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(8, 262);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(111, 15);
            this.label5.TabIndex = 12;
            this.label5.Text = "#Used on pages";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(226, 181);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(151, 20);
            this.textBox1.TabIndex = 20;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(8, 181);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(104, 15);
            this.label4.TabIndex = 9;
            this.label4.Text = "#overlay name ";
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(310, 142);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(135, 23);
            this.button8.TabIndex = 8;
            this.button8.Text = "#delete";
            this.button8.UseVisualStyleBackColor = true;
            this.button8.Click += new System.EventHandler(this.button8_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(301, 144);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(8, 8);
            this.button7.TabIndex = 7;
            this.button7.Text = "button7";
            this.button7.UseVisualStyleBackColor = true;
            // 
            // btnupdovl
            // 
            this.btnupdovl.Location = new System.Drawing.Point(162, 142);
            this.btnupdovl.Name = "btnupdovl";
            this.btnupdovl.Size = new System.Drawing.Size(135, 23);
            this.btnupdovl.TabIndex = 6;
            this.btnupdovl.Text = "#update";
            this.btnupdovl.UseVisualStyleBackColor = true;
            this.btnupdovl.Click += new System.EventHandler(this.button6_Click);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(9, 142);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(135, 23);
            this.button5.TabIndex = 30;
            this.button5.Text = "#add";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // picselfile
            // 
            this.picselfile.BackColor = System.Drawing.Color.Silver;
            this.picselfile.Location = new System.Drawing.Point(453, 153);
            this.picselfile.Name = "picselfile";
            this.picselfile.Size = new System.Drawing.Size(109, 157);
            this.picselfile.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picselfile.TabIndex = 11;
            this.picselfile.TabStop = false;
            this.picselfile.DoubleClick += new System.EventHandler(this.button11_Click);
            // 
            // lbovlactdet2
            // 
            this.lbovlactdet2.FormattingEnabled = true;
            this.lbovlactdet2.Location = new System.Drawing.Point(310, 38);
            this.lbovlactdet2.Name = "lbovlactdet2";
            this.lbovlactdet2.Size = new System.Drawing.Size(260, 95);
            this.lbovlactdet2.TabIndex = 4;
            // 
            // lbovldefined2
            // 
            this.lbovldefined2.FormattingEnabled = true;
            this.lbovldefined2.Location = new System.Drawing.Point(9, 38);
            this.lbovldefined2.Name = "lbovldefined2";
            this.lbovldefined2.Size = new System.Drawing.Size(290, 95);
            this.lbovldefined2.TabIndex = 3;
            this.lbovldefined2.SelectedIndexChanged += new System.EventHandler(this.lbovldefined2_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(11, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(121, 15);
            this.label3.TabIndex = 0;
            this.label3.Text = "#Defined overlays";
            // 
            // advtabdefcov
            // 
            this.advtabdefcov.BackColor = System.Drawing.Color.LightGray;
            this.advtabdefcov.Controls.Add(this.label43);
            this.advtabdefcov.Controls.Add(this.cbsetsel);
            this.advtabdefcov.Controls.Add(this.button28);
            this.advtabdefcov.Controls.Add(this.button27);
            this.advtabdefcov.Controls.Add(this.label33);
            this.advtabdefcov.Controls.Add(this.label39);
            this.advtabdefcov.Controls.Add(this.button26);
            this.advtabdefcov.Controls.Add(this.textBox5);
            this.advtabdefcov.Controls.Add(this.label38);
            this.advtabdefcov.Controls.Add(this.coverfunc);
            this.advtabdefcov.Controls.Add(this.label37);
            this.advtabdefcov.Controls.Add(this.label36);
            this.advtabdefcov.Controls.Add(this.button25);
            this.advtabdefcov.Controls.Add(this.button24);
            this.advtabdefcov.Controls.Add(this.picselfile2);
            this.advtabdefcov.Controls.Add(this.label35);
            this.advtabdefcov.Controls.Add(this.button23);
            this.advtabdefcov.Controls.Add(this.button22);
            this.advtabdefcov.Controls.Add(this.button21);
            this.advtabdefcov.Controls.Add(this.lbcovactdet2);
            this.advtabdefcov.Controls.Add(this.label34);
            this.advtabdefcov.Controls.Add(this.lbcovdefined2);
            this.advtabdefcov.Location = new System.Drawing.Point(4, 22);
            this.advtabdefcov.Name = "advtabdefcov";
            this.advtabdefcov.Size = new System.Drawing.Size(573, 436);
            this.advtabdefcov.TabIndex = 4;
            this.advtabdefcov.Text = "#Define cover(s) ";
            // 
            // label43
            // 
            this.label43.AutoSize = true;
            this.label43.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label43.Location = new System.Drawing.Point(237, 7);
            this.label43.Name = "label43";
            this.label43.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label43.Size = new System.Drawing.Size(72, 13);
            this.label43.TabIndex = 52;
            this.label43.Text = "#Select set";
            // 
            // cbsetsel
            // 
            this.cbsetsel.FormattingEnabled = true;
            this.cbsetsel.Items.AddRange(new object[] {
            "Not yet filled"});
            this.cbsetsel.Location = new System.Drawing.Point(325, 5);
            this.cbsetsel.Name = "cbsetsel";
            this.cbsetsel.Size = new System.Drawing.Size(237, 21);
            this.cbsetsel.TabIndex = 51;
            this.cbsetsel.SelectedIndexChanged += new System.EventHandler(this.cbsetsel_SelectedIndexChanged);
            // 
            // button28
            // 
            this.button28.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button28.Location = new System.Drawing.Point(270, 70);
            this.button28.Name = "button28";
            this.button28.Size = new System.Drawing.Size(30, 23);
            this.button28.TabIndex = 48;
            this.button28.Text = ">>";
            this.button28.UseVisualStyleBackColor = true;
            this.button28.Click += new System.EventHandler(this.button28_Click);
            // 
            // button27
            // 
            this.button27.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button27.Location = new System.Drawing.Point(270, 110);
            this.button27.Name = "button27";
            this.button27.Size = new System.Drawing.Size(30, 23);
            this.button27.TabIndex = 47;
            this.button27.Text = "<<";
            this.button27.UseVisualStyleBackColor = true;
            this.button27.Click += new System.EventHandler(this.button27_Click);
            // 
            // label33
            // 
            this.label33.AutoSize = true;
            this.label33.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label33.Location = new System.Drawing.Point(325, 29);
            this.label33.Name = "label33";
            this.label33.Size = new System.Drawing.Size(125, 15);
            this.label33.TabIndex = 45;
            this.label33.Text = "#Cover used in set";
            // 
            // label39
            // 
            this.label39.AutoSize = true;
            this.label39.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label39.Location = new System.Drawing.Point(11, 390);
            this.label39.Name = "label39";
            this.label39.Size = new System.Drawing.Size(151, 13);
            this.label39.TabIndex = 44;
            this.label39.Text = "#selected cover path/file";
            // 
            // button26
            // 
            this.button26.Location = new System.Drawing.Point(226, 310);
            this.button26.Name = "button26";
            this.button26.Size = new System.Drawing.Size(151, 23);
            this.button26.TabIndex = 43;
            this.button26.Text = "button26";
            this.button26.UseVisualStyleBackColor = true;
            this.button26.Click += new System.EventHandler(this.button26_Click);
            // 
            // textBox5
            // 
            this.textBox5.Location = new System.Drawing.Point(226, 230);
            this.textBox5.Name = "textBox5";
            this.textBox5.Size = new System.Drawing.Size(151, 20);
            this.textBox5.TabIndex = 42;
            // 
            // label38
            // 
            this.label38.AutoSize = true;
            this.label38.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label38.Location = new System.Drawing.Point(11, 230);
            this.label38.Name = "label38";
            this.label38.Size = new System.Drawing.Size(123, 15);
            this.label38.TabIndex = 41;
            this.label38.Text = "#Cover def  name ";
            // 
            // coverfunc
            // 
            this.coverfunc.FormattingEnabled = true;
            this.coverfunc.Items.AddRange(new object[] {
            "Front cover",
            "Back Cover"});
            this.coverfunc.Location = new System.Drawing.Point(226, 270);
            this.coverfunc.Name = "coverfunc";
            this.coverfunc.Size = new System.Drawing.Size(151, 21);
            this.coverfunc.TabIndex = 40;
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label37.Location = new System.Drawing.Point(11, 270);
            this.label37.Name = "label37";
            this.label37.Size = new System.Drawing.Size(82, 15);
            this.label37.TabIndex = 39;
            this.label37.Text = "#Cover func";
            // 
            // label36
            // 
            this.label36.AutoSize = true;
            this.label36.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label36.Location = new System.Drawing.Point(11, 310);
            this.label36.Name = "label36";
            this.label36.Size = new System.Drawing.Size(151, 15);
            this.label36.TabIndex = 38;
            this.label36.Text = "#Select mutipage file  ";
            // 
            // button25
            // 
            this.button25.Location = new System.Drawing.Point(474, 365);
            this.button25.Name = "button25";
            this.button25.Size = new System.Drawing.Size(91, 23);
            this.button25.TabIndex = 37;
            this.button25.Text = "#Help";
            this.button25.UseVisualStyleBackColor = true;
            this.button25.Click += new System.EventHandler(this.button25_Click);
            // 
            // button24
            // 
            this.button24.Location = new System.Drawing.Point(372, 365);
            this.button24.Name = "button24";
            this.button24.Size = new System.Drawing.Size(91, 22);
            this.button24.TabIndex = 36;
            this.button24.Text = "#Close";
            this.button24.UseVisualStyleBackColor = true;
            this.button24.Click += new System.EventHandler(this.button24_Click);
            // 
            // picselfile2
            // 
            this.picselfile2.BackColor = System.Drawing.Color.Silver;
            this.picselfile2.Location = new System.Drawing.Point(453, 176);
            this.picselfile2.Name = "picselfile2";
            this.picselfile2.Size = new System.Drawing.Size(109, 157);
            this.picselfile2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.picselfile2.TabIndex = 35;
            this.picselfile2.TabStop = false;
            // 
            // label35
            // 
            this.label35.AutoEllipsis = true;
            this.label35.Location = new System.Drawing.Point(381, 342);
            this.label35.Name = "label35";
            this.label35.Size = new System.Drawing.Size(180, 13);
            this.label35.TabIndex = 34;
            this.label35.Text = "#selected file";
            this.label35.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // button23
            // 
            this.button23.Location = new System.Drawing.Point(305, 175);
            this.button23.Name = "button23";
            this.button23.Size = new System.Drawing.Size(135, 23);
            this.button23.TabIndex = 33;
            this.button23.Text = "#delete";
            this.button23.UseVisualStyleBackColor = true;
            this.button23.Click += new System.EventHandler(this.button23_Click);
            // 
            // button22
            // 
            this.button22.Location = new System.Drawing.Point(158, 175);
            this.button22.Name = "button22";
            this.button22.Size = new System.Drawing.Size(135, 23);
            this.button22.TabIndex = 32;
            this.button22.Text = "#update";
            this.button22.UseVisualStyleBackColor = true;
            this.button22.Click += new System.EventHandler(this.button22_Click);
            // 
            // button21
            // 
            this.button21.Location = new System.Drawing.Point(9, 175);
            this.button21.Name = "button21";
            this.button21.Size = new System.Drawing.Size(135, 23);
            this.button21.TabIndex = 31;
            this.button21.Text = "#add";
            this.button21.UseVisualStyleBackColor = true;
            this.button21.Click += new System.EventHandler(this.button21_Click);
            // 
            // lbcovactdet2
            // 
            this.lbcovactdet2.FormattingEnabled = true;
            this.lbcovactdet2.Location = new System.Drawing.Point(325, 50);
            this.lbcovactdet2.Name = "lbcovactdet2";
            this.lbcovactdet2.Size = new System.Drawing.Size(240, 95);
            this.lbcovactdet2.Sorted = true;
            this.lbcovactdet2.TabIndex = 6;
            this.lbcovactdet2.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lbcovactdet2_MouseClick);
            this.lbcovactdet2.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lbcovactdet2_MouseDoubleClick);
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label34.Location = new System.Drawing.Point(11, 29);
            this.label34.Name = "label34";
            this.label34.Size = new System.Drawing.Size(110, 15);
            this.label34.TabIndex = 5;
            this.label34.Text = "#Defined covers";
            // 
            // lbcovdefined2
            // 
            this.lbcovdefined2.FormattingEnabled = true;
            this.lbcovdefined2.Location = new System.Drawing.Point(9, 50);
            this.lbcovdefined2.Name = "lbcovdefined2";
            this.lbcovdefined2.Size = new System.Drawing.Size(241, 95);
            this.lbcovdefined2.Sorted = true;
            this.lbcovdefined2.TabIndex = 4;
            this.lbcovdefined2.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lbcovdefined2_MouseClick);
            this.lbcovdefined2.SelectedIndexChanged += new System.EventHandler(this.lbcovdefined2_SelectedIndexChanged);
            this.lbcovdefined2.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lbcovdefined2_MouseDoubleClick);
            // 
            // advtabopenl
            // 
            this.advtabopenl.BackColor = System.Drawing.Color.LightGray;
            this.advtabopenl.Controls.Add(this.label42);
            this.advtabopenl.Controls.Add(this.button19);
            this.advtabopenl.Controls.Add(this.button18);
            this.advtabopenl.Controls.Add(this.button14);
            this.advtabopenl.Controls.Add(this.Scrollimag);
            this.advtabopenl.Controls.Add(this.cbnosample);
            this.advtabopenl.Controls.Add(this.btnrefresh);
            this.advtabopenl.Controls.Add(this.panel6);
            this.advtabopenl.Controls.Add(this.panel5);
            this.advtabopenl.Controls.Add(this.panel8);
            this.advtabopenl.Controls.Add(this.panel7);
            this.advtabopenl.Controls.Add(this.panel4);
            this.advtabopenl.Controls.Add(this.panel3);
            this.advtabopenl.Controls.Add(this.panel2);
            this.advtabopenl.Controls.Add(this.panel1);
            this.advtabopenl.Controls.Add(this.label17);
            this.advtabopenl.Controls.Add(this.label16);
            this.advtabopenl.Controls.Add(this.label15);
            this.advtabopenl.Controls.Add(this.label14);
            this.advtabopenl.Controls.Add(this.label13);
            this.advtabopenl.Controls.Add(this.label12);
            this.advtabopenl.Controls.Add(this.label11);
            this.advtabopenl.Controls.Add(this.label10);
            this.advtabopenl.Controls.Add(this.button16);
            this.advtabopenl.Controls.Add(this.button15);
            this.advtabopenl.Controls.Add(this.button13);
            this.advtabopenl.Controls.Add(this.label9);
            this.advtabopenl.Controls.Add(this.pictureBox0);
            this.advtabopenl.Location = new System.Drawing.Point(4, 22);
            this.advtabopenl.Name = "advtabopenl";
            this.advtabopenl.Size = new System.Drawing.Size(573, 436);
            this.advtabopenl.TabIndex = 3;
            this.advtabopenl.Text = "#Open Library";
            // 
            // label42
            // 
            this.label42.Location = new System.Drawing.Point(459, 354);
            this.label42.Name = "label42";
            this.label42.Size = new System.Drawing.Size(100, 26);
            this.label42.TabIndex = 40;
            this.label42.Text = "label42";
            // 
            // button19
            // 
            this.button19.Location = new System.Drawing.Point(458, 310);
            this.button19.Name = "button19";
            this.button19.Size = new System.Drawing.Size(108, 37);
            this.button19.TabIndex = 39;
            this.button19.Text = "#help";
            this.button19.UseVisualStyleBackColor = true;
            this.button19.Click += new System.EventHandler(this.button19_Click);
            // 
            // button18
            // 
            this.button18.Location = new System.Drawing.Point(10, 383);
            this.button18.Name = "button18";
            this.button18.Size = new System.Drawing.Size(102, 23);
            this.button18.TabIndex = 37;
            this.button18.Text = "£Prev";
            this.button18.UseVisualStyleBackColor = true;
            this.button18.Click += new System.EventHandler(this.button18_Click);
            // 
            // button14
            // 
            this.button14.Location = new System.Drawing.Point(340, 383);
            this.button14.Name = "button14";
            this.button14.Size = new System.Drawing.Size(102, 23);
            this.button14.TabIndex = 36;
            this.button14.Text = "£Next";
            this.button14.UseVisualStyleBackColor = true;
            this.button14.Click += new System.EventHandler(this.button14_Click);
            // 
            // Scrollimag
            // 
            this.Scrollimag.LargeChange = 8;
            this.Scrollimag.Location = new System.Drawing.Point(111, 385);
            this.Scrollimag.Name = "Scrollimag";
            this.Scrollimag.Size = new System.Drawing.Size(230, 19);
            this.Scrollimag.SmallChange = 4;
            this.Scrollimag.TabIndex = 35;
            this.Scrollimag.ValueChanged += new System.EventHandler(this.Scrollimag_ValueChanged);
            // 
            // cbnosample
            // 
            this.cbnosample.AutoSize = true;
            this.cbnosample.Location = new System.Drawing.Point(462, 386);
            this.cbnosample.Name = "cbnosample";
            this.cbnosample.Size = new System.Drawing.Size(96, 17);
            this.cbnosample.TabIndex = 33;
            this.cbnosample.Text = "No Sample.pdf";
            this.cbnosample.UseVisualStyleBackColor = true;
            this.cbnosample.CheckedChanged += new System.EventHandler(this.cbnosample_CheckedChanged);
            // 
            // btnrefresh
            // 
            this.btnrefresh.Location = new System.Drawing.Point(458, 178);
            this.btnrefresh.Name = "btnrefresh";
            this.btnrefresh.Size = new System.Drawing.Size(108, 37);
            this.btnrefresh.TabIndex = 32;
            this.btnrefresh.Text = "#refresh";
            this.btnrefresh.UseVisualStyleBackColor = true;
            this.btnrefresh.Click += new System.EventHandler(this.btnrefresh_Click);
            // 
            // panel6
            // 
            this.panel6.BackColor = System.Drawing.Color.DarkGray;
            this.panel6.Controls.Add(this.picfnd6);
            this.panel6.Location = new System.Drawing.Point(122, 210);
            this.panel6.Name = "panel6";
            this.panel6.Size = new System.Drawing.Size(100, 140);
            this.panel6.TabIndex = 31;
            // 
            // picfnd6
            // 
            this.picfnd6.BackColor = System.Drawing.Color.Silver;
            this.picfnd6.Location = new System.Drawing.Point(3, 3);
            this.picfnd6.Name = "picfnd6";
            this.picfnd6.Size = new System.Drawing.Size(94, 133);
            this.picfnd6.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd6.TabIndex = 4;
            this.picfnd6.TabStop = false;
            this.picfnd6.Click += new System.EventHandler(this.picfnd6_Click);
            this.picfnd6.DoubleClick += new System.EventHandler(this.picfnd6_DoubleClick);
            // 
            // panel5
            // 
            this.panel5.BackColor = System.Drawing.Color.DarkGray;
            this.panel5.Controls.Add(this.picfnd5);
            this.panel5.Location = new System.Drawing.Point(12, 210);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(100, 140);
            this.panel5.TabIndex = 30;
            // 
            // picfnd5
            // 
            this.picfnd5.BackColor = System.Drawing.Color.Silver;
            this.picfnd5.Location = new System.Drawing.Point(3, 3);
            this.picfnd5.Name = "picfnd5";
            this.picfnd5.Size = new System.Drawing.Size(94, 133);
            this.picfnd5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd5.TabIndex = 4;
            this.picfnd5.TabStop = false;
            this.picfnd5.Click += new System.EventHandler(this.picfnd5_Click);
            this.picfnd5.DoubleClick += new System.EventHandler(this.picfnd5_DoubleClick);
            // 
            // panel8
            // 
            this.panel8.BackColor = System.Drawing.Color.DarkGray;
            this.panel8.Controls.Add(this.picfnd8);
            this.panel8.Controls.Add(this.button17);
            this.panel8.Controls.Add(this.button6);
            this.panel8.Location = new System.Drawing.Point(347, 210);
            this.panel8.Name = "panel8";
            this.panel8.Size = new System.Drawing.Size(100, 140);
            this.panel8.TabIndex = 29;
            // 
            // picfnd8
            // 
            this.picfnd8.BackColor = System.Drawing.Color.Silver;
            this.picfnd8.Location = new System.Drawing.Point(3, 3);
            this.picfnd8.Name = "picfnd8";
            this.picfnd8.Size = new System.Drawing.Size(94, 133);
            this.picfnd8.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd8.TabIndex = 4;
            this.picfnd8.TabStop = false;
            this.picfnd8.Click += new System.EventHandler(this.picfnd8_Click);
            this.picfnd8.DoubleClick += new System.EventHandler(this.picfnd8_DoubleClick);
            // 
            // button17
            // 
            this.button17.Location = new System.Drawing.Point(460, 280);
            this.button17.Name = "button17";
            this.button17.Size = new System.Drawing.Size(50, 23);
            this.button17.TabIndex = 23;
            this.button17.Text = "#Image x of y";
            this.button17.UseVisualStyleBackColor = true;
            this.button17.Visible = false;
            this.button17.Click += new System.EventHandler(this.button17_Click);
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(460, 300);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(50, 23);
            this.button6.TabIndex = 34;
            this.button6.Text = "#prev x of y";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Visible = false;
            this.button6.Click += new System.EventHandler(this.button6_Click_1);
            // 
            // panel7
            // 
            this.panel7.BackColor = System.Drawing.Color.DarkGray;
            this.panel7.Controls.Add(this.picfnd7);
            this.panel7.Location = new System.Drawing.Point(233, 210);
            this.panel7.Name = "panel7";
            this.panel7.Size = new System.Drawing.Size(100, 140);
            this.panel7.TabIndex = 28;
            // 
            // picfnd7
            // 
            this.picfnd7.BackColor = System.Drawing.Color.Silver;
            this.picfnd7.Location = new System.Drawing.Point(3, 3);
            this.picfnd7.Name = "picfnd7";
            this.picfnd7.Size = new System.Drawing.Size(94, 133);
            this.picfnd7.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd7.TabIndex = 4;
            this.picfnd7.TabStop = false;
            this.picfnd7.Click += new System.EventHandler(this.picfnd7_Click);
            this.picfnd7.DoubleClick += new System.EventHandler(this.picfnd7_DoubleClick);
            // 
            // panel4
            // 
            this.panel4.BackColor = System.Drawing.Color.DarkGray;
            this.panel4.Controls.Add(this.picfnd4);
            this.panel4.Location = new System.Drawing.Point(349, 32);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(100, 140);
            this.panel4.TabIndex = 27;
            // 
            // picfnd4
            // 
            this.picfnd4.BackColor = System.Drawing.Color.Silver;
            this.picfnd4.Location = new System.Drawing.Point(3, 3);
            this.picfnd4.Name = "picfnd4";
            this.picfnd4.Size = new System.Drawing.Size(94, 133);
            this.picfnd4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd4.TabIndex = 4;
            this.picfnd4.TabStop = false;
            this.picfnd4.Click += new System.EventHandler(this.picfnd4_Click);
            this.picfnd4.DoubleClick += new System.EventHandler(this.picfnd4_DoubleClick);
            // 
            // panel3
            // 
            this.panel3.BackColor = System.Drawing.Color.DarkGray;
            this.panel3.Controls.Add(this.picfnd3);
            this.panel3.Location = new System.Drawing.Point(235, 32);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(100, 140);
            this.panel3.TabIndex = 26;
            // 
            // picfnd3
            // 
            this.picfnd3.BackColor = System.Drawing.Color.Silver;
            this.picfnd3.Location = new System.Drawing.Point(3, 3);
            this.picfnd3.Name = "picfnd3";
            this.picfnd3.Size = new System.Drawing.Size(94, 133);
            this.picfnd3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd3.TabIndex = 4;
            this.picfnd3.TabStop = false;
            this.picfnd3.Click += new System.EventHandler(this.picfnd3_Click);
            this.picfnd3.DoubleClick += new System.EventHandler(this.picfnd3_DoubleClick);
            // 
            // panel2
            // 
            this.panel2.BackColor = System.Drawing.Color.DarkGray;
            this.panel2.Controls.Add(this.picfnd2);
            this.panel2.Location = new System.Drawing.Point(124, 32);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(100, 140);
            this.panel2.TabIndex = 25;
            // 
            // picfnd2
            // 
            this.picfnd2.BackColor = System.Drawing.Color.Silver;
            this.picfnd2.Location = new System.Drawing.Point(3, 3);
            this.picfnd2.Name = "picfnd2";
            this.picfnd2.Size = new System.Drawing.Size(94, 133);
            this.picfnd2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd2.TabIndex = 4;
            this.picfnd2.TabStop = false;
            this.picfnd2.Click += new System.EventHandler(this.picfnd2_Click);
            this.picfnd2.DoubleClick += new System.EventHandler(this.picfnd2_DoubleClick);
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.DarkGray;
            this.panel1.Controls.Add(this.picfnd1);
            this.panel1.Location = new System.Drawing.Point(12, 32);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(100, 140);
            this.panel1.TabIndex = 24;
            // 
            // picfnd1
            // 
            this.picfnd1.BackColor = System.Drawing.Color.Silver;
            this.picfnd1.Location = new System.Drawing.Point(3, 3);
            this.picfnd1.Name = "picfnd1";
            this.picfnd1.Size = new System.Drawing.Size(94, 133);
            this.picfnd1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picfnd1.TabIndex = 3;
            this.picfnd1.TabStop = false;
            this.picfnd1.Click += new System.EventHandler(this.picfnd1_Click);
            this.picfnd1.DoubleClick += new System.EventHandler(this.picfnd1_DoubleClick);
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(349, 354);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(100, 26);
            this.label17.TabIndex = 22;
            this.label17.Text = "label17";
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(235, 353);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(100, 26);
            this.label16.TabIndex = 21;
            this.label16.Text = "label16";
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(120, 354);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(100, 26);
            this.label15.TabIndex = 20;
            this.label15.Text = "label15";
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(6, 354);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(100, 26);
            this.label14.TabIndex = 19;
            this.label14.Text = "label14";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(349, 177);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(100, 26);
            this.label13.TabIndex = 18;
            this.label13.Text = "label13";
            // 
            // label12
            // 
            this.label12.Location = new System.Drawing.Point(235, 177);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(100, 26);
            this.label12.TabIndex = 17;
            this.label12.Text = "label12";
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(120, 177);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(100, 26);
            this.label11.TabIndex = 16;
            this.label11.Text = "label11";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(6, 177);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(100, 26);
            this.label10.TabIndex = 15;
            this.label10.Text = "label10";
            // 
            // button16
            // 
            this.button16.Location = new System.Drawing.Point(458, 266);
            this.button16.Name = "button16";
            this.button16.Size = new System.Drawing.Size(108, 37);
            this.button16.TabIndex = 14;
            this.button16.Text = "#Use selected";
            this.button16.UseVisualStyleBackColor = true;
            this.button16.Click += new System.EventHandler(this.button16_Click);
            // 
            // button15
            // 
            this.button15.Location = new System.Drawing.Point(350, 5);
            this.button15.Name = "button15";
            this.button15.Size = new System.Drawing.Size(215, 23);
            this.button15.TabIndex = 13;
            this.button15.Text = "#Lokaal PDF bestand toevoegen";
            this.button15.UseVisualStyleBackColor = true;
            this.button15.Click += new System.EventHandler(this.button15_Click);
            // 
            // button13
            // 
            this.button13.Location = new System.Drawing.Point(458, 222);
            this.button13.Name = "button13";
            this.button13.Size = new System.Drawing.Size(108, 37);
            this.button13.TabIndex = 11;
            this.button13.Text = "#Sjabloon verwijderen";
            this.button13.UseVisualStyleBackColor = true;
            this.button13.Click += new System.EventHandler(this.button13_Click);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(8, 9);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(172, 15);
            this.label9.TabIndex = 0;
            this.label9.Text = "#Selecteer uw briefpapier";
            // 
            // pictureBox0
            // 
            this.pictureBox0.Image = global::RensaRio.Properties.Resources.transparant_tbv_tab;
            this.pictureBox0.Location = new System.Drawing.Point(473, 36);
            this.pictureBox0.Name = "pictureBox0";
            this.pictureBox0.Size = new System.Drawing.Size(80, 94);
            this.pictureBox0.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox0.TabIndex = 9;
            this.pictureBox0.TabStop = false;
            // 
            // label32
            // 
            this.label32.AutoSize = true;
            this.label32.Location = new System.Drawing.Point(488, 440);
            this.label32.Name = "label32";
            this.label32.Size = new System.Drawing.Size(37, 13);
            this.label32.TabIndex = 38;
            this.label32.Text = "0 of 0 ";
            // 
            // curfilea
            // 
            this.curfilea.AutoSize = true;
            this.curfilea.Location = new System.Drawing.Point(18, 440);
            this.curfilea.Name = "curfilea";
            this.curfilea.Size = new System.Drawing.Size(86, 13);
            this.curfilea.TabIndex = 31;
            this.curfilea.Text = "Current file name";
            // 
            // OFilDiag1
            // 
            this.OFilDiag1.FileName = "OFilDiag1";
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(61, 4);
            // 
            // Advance
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(584, 459);
            this.Controls.Add(this.curfilea);
            this.Controls.Add(this.label32);
            this.Controls.Add(this.panadvance);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Advance";
            this.Text = "Advance";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Advance_FormClosing);
            this.Load += new System.EventHandler(this.Advance_Load);
            this.panadvance.ResumeLayout(false);
            this.advtabcntrol1.ResumeLayout(false);
            this.advtabdefset.ResumeLayout(false);
            this.advtabdefset.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picdown1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picup1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.advtabbewset.ResumeLayout(false);
            this.advtabbewset.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picdown2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picup2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.piccurovl)).EndInit();
            this.advtabdefovl.ResumeLayout(false);
            this.advtabdefovl.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picselfile)).EndInit();
            this.advtabdefcov.ResumeLayout(false);
            this.advtabdefcov.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picselfile2)).EndInit();
            this.advtabopenl.ResumeLayout(false);
            this.advtabopenl.PerformLayout();
            this.panel6.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd6)).EndInit();
            this.panel5.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd5)).EndInit();
            this.panel8.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd8)).EndInit();
            this.panel7.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd7)).EndInit();
            this.panel4.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd4)).EndInit();
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd3)).EndInit();
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd2)).EndInit();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picfnd1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox0)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Panel panadvance;
        private System.Windows.Forms.TextBox newsetname;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Button btnsetid;
        private System.Windows.Forms.Button btnsetverw;
        private System.Windows.Forms.Button btmsetbew;
        private System.Windows.Forms.Button btnaddset;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Button btnsluiten;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.ListBox lstfndsets;
        private System.Windows.Forms.TabPage advtabdefset;
        private System.Windows.Forms.TabPage advtabbewset;
        private System.Windows.Forms.Label setname1;
        private System.Windows.Forms.Button button4;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ListBox lbovldefined1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button advbtndel;
        private System.Windows.Forms.Button advbtnadd;
        private System.Windows.Forms.ListBox lbovlactdet1;
        private System.Windows.Forms.ListBox lbovlact;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TabPage advtabdefovl;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button button10;
        private System.Windows.Forms.Button button9;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.ComboBox comboBox1;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.PictureBox picselfile;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button button8;
        private System.Windows.Forms.Button button7;
        private System.Windows.Forms.Button btnupdovl;
        private System.Windows.Forms.Button button5;
        private System.Windows.Forms.ListBox lbovlactdet2;
        private System.Windows.Forms.ListBox lbovldefined2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button button11;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TabPage advtabopenl;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button button16;
        private System.Windows.Forms.Button button15;
        private System.Windows.Forms.Button button13;
        private System.Windows.Forms.PictureBox pictureBox0;
        private System.Windows.Forms.PictureBox picfnd1;
        private System.Windows.Forms.Button button17;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.OpenFileDialog OFilDiag1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel6;
        private System.Windows.Forms.Panel panel5;
        private System.Windows.Forms.Panel panel8;
        private System.Windows.Forms.Panel panel7;
        private System.Windows.Forms.Panel panel4;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.PictureBox picfnd6;
        private System.Windows.Forms.PictureBox picfnd5;
        private System.Windows.Forms.PictureBox picfnd8;
        private System.Windows.Forms.PictureBox picfnd7;
        private System.Windows.Forms.PictureBox picfnd4;
        private System.Windows.Forms.PictureBox picfnd3;
        private System.Windows.Forms.PictureBox picfnd2;
        private System.Windows.Forms.Label labselfile;
        private System.Windows.Forms.Label labselpath;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.Button btnrefresh;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.ListBox LBSetnames;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.PictureBox piccurovl;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.PictureBox picdown1;
        private System.Windows.Forms.PictureBox picup1;
        private System.Windows.Forms.PictureBox picdown2;
        private System.Windows.Forms.PictureBox picup2;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Label label28;
        private System.Windows.Forms.ComboBox comboBox3;
        private System.Windows.Forms.TextBox filesuffixtxt;
        private System.Windows.Forms.Label label30;
        private System.Windows.Forms.ComboBox cboverschrijf;
        private System.Windows.Forms.Label label29;
        private System.Windows.Forms.Button btnbewemail;
        private System.Windows.Forms.CheckBox cbnosample;
        private System.Windows.Forms.Label lapdfopen;
        private System.Windows.Forms.TextBox setpswd;
        private System.Windows.Forms.ComboBox cbusetempla;
        private System.Windows.Forms.Label label31;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ComboBox cbusepswd;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.HScrollBar Scrollimag;
        private System.Windows.Forms.Button button18;
        private System.Windows.Forms.Button button14;
        private System.Windows.Forms.Label label32;
        private System.Windows.Forms.Label curfilea;
        private System.Windows.Forms.Button button19;
        private System.Windows.Forms.TabPage advtabdefcov;
        private System.Windows.Forms.TextBox textBox5;
        private System.Windows.Forms.Label label38;
        private System.Windows.Forms.ComboBox coverfunc;
        private System.Windows.Forms.Label label37;
        private System.Windows.Forms.Label label36;
        private System.Windows.Forms.Button button25;
        private System.Windows.Forms.Button button24;
        private System.Windows.Forms.PictureBox picselfile2;
        private System.Windows.Forms.Label label35;
        private System.Windows.Forms.Button button23;
        private System.Windows.Forms.Button button22;
        private System.Windows.Forms.Button button21;
        private System.Windows.Forms.ListBox lbcovactdet2;
        private System.Windows.Forms.Label label34;
        private System.Windows.Forms.ListBox lbcovdefined2;
        private System.Windows.Forms.Button button26;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label label39;
        private System.Windows.Forms.Label label33;
        private System.Windows.Forms.Button button20;
        private System.Windows.Forms.Label label40;
        private System.Windows.Forms.Button button28;
        private System.Windows.Forms.Button button27;
        public System.Windows.Forms.TabControl advtabcntrol1;
        private System.Windows.Forms.Label label43;
        private System.Windows.Forms.ComboBox cbsetsel;
        private System.Windows.Forms.Label label41;
        private System.Windows.Forms.Label label42;
        private System.Windows.Forms.Button testmike;
    }
}
