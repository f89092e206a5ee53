/*
 * Builds the window's controls and wires their events to handlers, then adds helpers for portal
 * controls on a card panel. The helpers size controls through S, fill text from Tekst with a
 * fallback, and store geometry so PortaalVak can later widen a rectangle as its parent grows.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO.Compression;
using ObneVio;
using TalbeNia;

namespace RalviTra {
    public partial class Form1 : Form {
        /// <summary>
        /// Panels and the form suspend layout until all children are added, then resume it. Three
        /// emaillst events share one handler, and status value changes reuse tbpswd_TextChanged.
        /// </summary>
        void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Form1));
            button1 = new Button();
            emaillst = new ListBox();
            button2 = new Button();
            label1 = new Label();
            label2 = new Label();
            status = new ComboBox();
            tbpswd = new TextBox();
            pbeye = new PictureBox();
            inpemail = new TextBox();
            panel1 = new Panel();
            label6 = new Label();
            panel2 = new Panel();
            whenact = new Label();
            label11 = new Label();
            label5 = new Label();
            label7 = new Label();
            label8 = new Label();
            lbteksten = new ListBox();
            lblabels = new ListBox();
            label3 = new Label();
            button5 = new Button();
            button6 = new Button();
            textBox1 = new TextBox();
            panel3 = new Panel();
            howtousec = new Label();
            button7 = new Button();
            label13 = new Label();
            label14 = new Label();
            howtouse = new Label();
            label12 = new Label();
            pictureBox1 = new PictureBox();
            panel4 = new Panel();
            label4 = new Label();
            button4 = new Button();
            Profiles = new ListBox();
            lbtekst = new RichTextBox();
            panel5 = new Panel();
            pictureBox2 = new PictureBox();
            button3 = new Button();
            ChangeSaved = new Bewaarmelder();
            ((ISupportInitialize)pbeye).BeginInit();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            panel3.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            panel4.SuspendLayout();
            panel5.SuspendLayout();
            ((ISupportInitialize)pictureBox2).BeginInit();
            SuspendLayout();

            button1.Location = new Point(40, 150);
            button1.Margin = new Padding(8, 7, 8, 7);
            button1.Name = "button1";
            button1.Size = new Size(480, 55);
            button1.TabIndex = 0;
            button1.Text = "Add this email adress";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;

            emaillst.FormattingEnabled = true;
            emaillst.ItemHeight = 31;
            emaillst.Location = new Point(40, 494);
            emaillst.Margin = new Padding(8, 7, 8, 7);
            emaillst.Name = "emaillst";
            emaillst.Size = new Size(593, 624);
            emaillst.Sorted = true;
            emaillst.TabIndex = 1;
            emaillst.Click += emaillst_Click;
            emaillst.SelectedIndexChanged += emaillst_Click;
            emaillst.DoubleClick += emaillst_Click;

            button2.Location = new Point(40, 236);
            button2.Margin = new Padding(8, 7, 8, 7);
            button2.Name = "button2";
            button2.Size = new Size(480, 55);
            button2.TabIndex = 2;
            button2.Text = "Remove the selected email adress";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;

            label1.AutoSize = true;
            label1.Location = new Point(32, 79);
            label1.Margin = new Padding(8, 0, 8, 0);
            label1.Name = "label1";
            label1.Size = new Size(139, 32);
            label1.TabIndex = 3;
            label1.Text = "Password";

            label2.AutoSize = true;
            label2.Location = new Point(32, 150);
            label2.Margin = new Padding(8, 0, 8, 0);
            label2.Name = "label2";
            label2.Size = new Size(93, 32);
            label2.TabIndex = 4;
            label2.Text = "Active";

            status.FormattingEnabled = true;
            status.ItemHeight = 31;
            status.Items.AddRange(new object[] { "Active", "Inactive" });
            status.Location = new Point(288, 150);
            status.Margin = new Padding(8, 7, 8, 7);
            status.Name = "status";
            status.Size = new Size(207, 39);
            status.TabIndex = 7;
            status.SelectedIndexChanged += status_SelectedIndexChanged;
            status.SelectedValueChanged += tbpswd_TextChanged;

            tbpswd.Location = new Point(285, 79);
            tbpswd.Margin = new Padding(8, 7, 8, 7);
            tbpswd.Name = "tbpswd";
            tbpswd.Size = new Size(340, 38);
            tbpswd.TabIndex = 16;
            tbpswd.UseSystemPasswordChar = true;
            tbpswd.TextChanged += tbpswd_TextChanged;
            tbpswd.KeyDown += tbpswd_KeyDown;
            tbpswd.Leave += tbpswd_Leave;

            pbeye.Image = (Image)resources.GetObject("pbeye.Image");
            pbeye.Location = new Point(645, 79);
            pbeye.Margin = new Padding(8, 7, 8, 7);
            pbeye.Name = "pbeye";
            pbeye.Size = new Size(53, 48);
            pbeye.SizeMode = PictureBoxSizeMode.Zoom;
            pbeye.TabIndex = 9;
            pbeye.TabStop = false;
            pbeye.MouseDown += pbeye_MouseDown;
            pbeye.MouseUp += pbeye_MouseUp;

            inpemail.Location = new Point(11, 79);
            inpemail.Margin = new Padding(8, 7, 8, 7);
            inpemail.Name = "inpemail";
            inpemail.Size = new Size(567, 38);
            inpemail.TabIndex = 15;
            inpemail.KeyDown += inpemail_KeyDown;
            inpemail.MouseLeave += inpemail_MouseLeave;

            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(label6);
            panel1.Controls.Add(inpemail);
            panel1.Controls.Add(button1);
            panel1.Controls.Add(button2);
            panel1.Location = new Point(27, 93);
            panel1.Margin = new Padding(8, 7, 8, 7);
            panel1.Name = "panel1";
            panel1.Size = new Size(597, 307);
            panel1.TabIndex = 18;

            label6.AutoSize = true;
            label6.Location = new Point(83, 26);
            label6.Margin = new Padding(8, 0, 8, 0);
            label6.Name = "label6";
            label6.Size = new Size(317, 32);
            label6.TabIndex = 18;
            label6.Text = "Enter new email adress ";

            panel2.BorderStyle = BorderStyle.FixedSingle;
            panel2.Controls.Add(whenact);
            panel2.Controls.Add(label11);
            panel2.Controls.Add(pbeye);
            panel2.Controls.Add(tbpswd);
            panel2.Controls.Add(label2);
            panel2.Controls.Add(status);
            panel2.Controls.Add(label1);
            panel2.Location = new Point(675, 93);
            panel2.Margin = new Padding(8, 7, 8, 7);
            panel2.Name = "panel2";
            panel2.Size = new Size(722, 307);
            panel2.TabIndex = 20;

            whenact.Location = new Point(32, 227);
            whenact.Margin = new Padding(8, 0, 8, 0);
            whenact.Name = "whenact";
            whenact.Size = new Size(587, 74);
            whenact.TabIndex = 21;
            whenact.Text = "When active  this password is requied to open the pdf file ";

            label11.AutoSize = true;
            label11.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label11.Location = new Point(29, 26);
            label11.Margin = new Padding(8, 0, 8, 0);
            label11.Name = "label11";
            label11.Size = new Size(325, 36);
            label11.TabIndex = 20;
            label11.Text = "Selected email adress";

            label5.AutoSize = true;
            label5.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label5.Location = new Point(27, 436);
            label5.Margin = new Padding(8, 0, 8, 0);
            label5.Name = "label5";
            label5.Size = new Size(326, 36);
            label5.TabIndex = 22;
            label5.Text = "Found email adresses";

            label7.AutoSize = true;
            label7.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label7.Location = new Point(27, 36);
            label7.Margin = new Padding(8, 0, 8, 0);
            label7.Name = "label7";
            label7.Size = new Size(406, 36);
            label7.TabIndex = 23;
            label7.Text = "Add or Remove email adres";

            label8.AutoSize = true;
            label8.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label8.Location = new Point(675, 36);
            label8.Margin = new Padding(8, 0, 8, 0);
            label8.Name = "label8";
            label8.Size = new Size(325, 36);
            label8.TabIndex = 24;
            label8.Text = "Selected email adress";

            lbteksten.FormattingEnabled = true;
            lbteksten.ItemHeight = 31;
            lbteksten.Location = new Point(2040, 1235);
            lbteksten.Margin = new Padding(8, 7, 8, 7);
            lbteksten.Name = "lbteksten";
            lbteksten.ScrollAlwaysVisible = true;
            lbteksten.Size = new Size(820, 376);
            lbteksten.TabIndex = 30;
            lbteksten.Visible = false;

            lblabels.FormattingEnabled = true;
            lblabels.ItemHeight = 31;
            lblabels.Location = new Point(51, 64);
            lblabels.Margin = new Padding(8, 7, 8, 7);
            lblabels.Name = "lblabels";
            lblabels.Size = new Size(388, 531);
            lblabels.Sorted = true;
            lblabels.TabIndex = 31;
            lblabels.Click += lblabels_Click;
            lblabels.SelectedIndexChanged += lblabels_SelectedIndexChanged;

            label3.AutoSize = true;
            label3.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label3.Location = new Point(43, 17);
            label3.Margin = new Padding(8, 0, 8, 0);
            label3.Name = "label3";
            label3.Size = new Size(216, 36);
            label3.TabIndex = 32;
            label3.Text = "Select a Label";

            button5.Location = new Point(37, 224);
            button5.Margin = new Padding(8, 7, 8, 7);
            button5.Name = "button5";
            button5.Size = new Size(664, 55);
            button5.TabIndex = 34;
            button5.Text = "Remove selected label && text";
            button5.UseVisualStyleBackColor = true;
            button5.Click += button5_Click;

            button6.Location = new Point(29, 148);
            button6.Margin = new Padding(8, 7, 8, 7);
            button6.Name = "button6";
            button6.Size = new Size(664, 55);
            button6.TabIndex = 35;
            button6.Text = "Add neww  label ";
            button6.UseVisualStyleBackColor = true;
            button6.Click += button6_Click;

            textBox1.Location = new Point(29, 76);
            textBox1.Margin = new Padding(8, 7, 8, 7);
            textBox1.Name = "textBox1";
            textBox1.Size = new Size(657, 38);
            textBox1.TabIndex = 18;
            textBox1.KeyDown += textBox1_KeyDown;

            panel3.BorderStyle = BorderStyle.FixedSingle;
            panel3.Controls.Add(howtousec);
            panel3.Controls.Add(button7);
            panel3.Controls.Add(label13);
            panel3.Controls.Add(label14);
            panel3.Controls.Add(howtouse);
            panel3.Controls.Add(textBox1);
            panel3.Controls.Add(button6);
            panel3.Controls.Add(button5);
            panel3.Location = new Point(501, 64);
            panel3.Margin = new Padding(8, 7, 8, 7);
            panel3.Name = "panel3";
            panel3.Size = new Size(722, 534);
            panel3.TabIndex = 39;

            howtousec.AutoSize = true;
            howtousec.Location = new Point(29, 320);
            howtousec.Margin = new Padding(8, 0, 8, 0);
            howtousec.Name = "howtousec";
            howtousec.Size = new Size(254, 32);
            howtousec.TabIndex = 42;
            howtousec.Text = "#How to use labels";

            button7.Enabled = false;
            button7.Location = new Point(29, 415);
            button7.Margin = new Padding(8, 7, 8, 7);
            button7.Name = "button7";
            button7.Size = new Size(664, 55);
            button7.TabIndex = 41;
            button7.Text = "Copy voorbeeld to clipboard";
            button7.UseVisualStyleBackColor = true;
            button7.Click += button7_Click;

            label13.AutoSize = true;
            label13.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label13.Location = new Point(29, 19);
            label13.Margin = new Padding(8, 0, 8, 0);
            label13.Name = "label13";
            label13.Size = new Size(308, 36);
            label13.TabIndex = 40;
            label13.Text = "Enter new label name ";

            label14.AutoSize = true;
            label14.Enabled = false;
            label14.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            label14.Location = new Point(29, 367);
            label14.Margin = new Padding(8, 0, 8, 0);
            label14.Name = "label14";
            label14.Size = new Size(488, 32);
            label14.TabIndex = 39;
            label14.Text = "TO:Mynaame@domein.example::labelname";
            label14.Click += label14_Click;

            howtouse.AutoSize = true;
            howtouse.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            howtouse.Location = new Point(29, 486);
            howtouse.Margin = new Padding(8, 0, 8, 0);
            howtouse.Name = "howtouse";
            howtouse.Size = new Size(300, 32);
            howtouse.TabIndex = 23;
            howtouse.Text = "#Example how to use :";

            label12.AutoSize = true;
            label12.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label12.Location = new Point(27, 1164);
            label12.Margin = new Padding(8, 0, 8, 0);
            label12.Name = "label12";
            label12.Size = new Size(499, 36);
            label12.TabIndex = 40;
            label12.Text = "Label contains this email message";

            pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.Location = new Point(1491, 93);
            pictureBox1.Margin = new Padding(8, 7, 8, 7);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(445, 310);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 41;
            pictureBox1.TabStop = false;

            panel4.AutoScroll = true;
            panel4.BorderStyle = BorderStyle.FixedSingle;
            panel4.Controls.Add(label4);
            panel4.Controls.Add(panel3);
            panel4.Controls.Add(lblabels);
            panel4.Controls.Add(label3);
            panel4.Location = new Point(675, 494);
            panel4.Margin = new Padding(8, 7, 8, 7);
            panel4.Name = "panel4";
            panel4.Size = new Size(1269, 627);
            panel4.TabIndex = 42;

            label4.AutoSize = true;
            label4.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            label4.Location = new Point(573, 17);
            label4.Margin = new Padding(8, 0, 8, 0);
            label4.Name = "label4";
            label4.Size = new Size(338, 36);
            label4.TabIndex = 40;
            label4.Text = "Add or Remove a label";

            button4.Location = new Point(1171, 1157);
            button4.Margin = new Padding(8, 7, 8, 7);
            button4.Name = "button4";
            button4.Size = new Size(376, 55);
            button4.TabIndex = 19;
            button4.Text = "Change email body";
            button4.UseVisualStyleBackColor = true;
            button4.Click += button4_Click_1;

            Profiles.ForeColor = SystemColors.Highlight;
            Profiles.FormattingEnabled = true;
            Profiles.ItemHeight = 31;
            Profiles.Items.AddRange(new object[] { "Profiles dummy label " });
            Profiles.Location = new Point(2040, 74);
            Profiles.Margin = new Padding(8, 7, 8, 7);
            Profiles.Name = "Profiles";
            Profiles.Size = new Size(820, 500);
            Profiles.TabIndex = 44;
            Profiles.Visible = false;

            lbtekst.BorderStyle = BorderStyle.FixedSingle;
            lbtekst.Location = new Point(11, 7);
            lbtekst.Margin = new Padding(8, 7, 8, 7);
            lbtekst.Name = "lbtekst";
            lbtekst.ReadOnly = true;
            lbtekst.Size = new Size(1884, 366);
            lbtekst.TabIndex = 49;
            lbtekst.Text = "";

            panel5.BorderStyle = BorderStyle.FixedSingle;
            panel5.Controls.Add(lbtekst);
            panel5.Location = new Point(27, 1230);
            panel5.Margin = new Padding(8, 7, 8, 7);
            panel5.Name = "panel5";
            panel5.Size = new Size(1917, 384);
            panel5.TabIndex = 52;

            pictureBox2.Image = (Image)resources.GetObject("pictureBox2.Image");
            pictureBox2.Location = new Point(1875, 74);
            pictureBox2.Margin = new Padding(8, 7, 8, 7);
            pictureBox2.Name = "pictureBox2";
            pictureBox2.Size = new Size(30, 30);
            pictureBox2.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox2.TabIndex = 54;
            pictureBox2.TabStop = false;
            pictureBox2.Click += pictureBox2_Click;

            button3.Location = new Point(1573, 1157);
            button3.Margin = new Padding(8, 7, 8, 7);
            button3.Name = "button3";
            button3.Size = new Size(376, 55);
            button3.TabIndex = 55;
            button3.Text = "#Sluiten";
            button3.UseVisualStyleBackColor = true;
            button3.Click += button3_Click;

            ChangeSaved.AutoSize = true;
            ChangeSaved.Font = new Font("Microsoft Sans Serif", 9f, FontStyle.Bold, GraphicsUnit.Point, 0);
            ChangeSaved.Location = new Point(675, 436);
            ChangeSaved.Margin = new Padding(8, 0, 8, 0);
            ChangeSaved.Name = "ChangeSaved";
            ChangeSaved.Size = new Size(252, 36);
            ChangeSaved.TabIndex = 56;
            ChangeSaved.Text = "#Changes saved";
            ChangeSaved.Visible = false;

            AutoScaleDimensions = new SizeF(16f, 31f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(2899, 1633);
            Controls.Add(ChangeSaved);
            Controls.Add(button3);
            Controls.Add(pictureBox2);
            Controls.Add(panel5);
            Controls.Add(Profiles);
            Controls.Add(button4);
            Controls.Add(panel4);
            Controls.Add(pictureBox1);
            Controls.Add(label12);
            Controls.Add(lbteksten);
            Controls.Add(label8);
            Controls.Add(label7);
            Controls.Add(label5);
            Controls.Add(panel2);
            Controls.Add(panel1);
            Controls.Add(emaillst);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(8, 7, 8, 7);
            Name = "Form1";
            Text = "Evriza SendReady";
            FormClosing += Form1_FormClosing;
            Load += Form1_Load;
            ((ISupportInitialize)pbeye).EndInit();
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel3.ResumeLayout(false);
            panel3.PerformLayout();
            ((ISupportInitialize)pictureBox1).EndInit();
            panel4.ResumeLayout(false);
            panel4.PerformLayout();
            panel5.ResumeLayout(false);
            ((ISupportInitialize)pictureBox2).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        void MaakPortaalRij(Panel kaart, int pad, int binnen, int y) {
            chkPortaal = new CheckBox();
            chkPortaal.SetBounds(S(pad), S(y), S(binnen), S(34));
            chkPortaal.Text = Tekst("SR_PORTAAL_CHK", "Ontvanger kiest zelf een wachtwoord (via het portaal)");
            chkPortaal.ForeColor = KleurTekst;
            // While uiBezig is true, setting Checked from code does not call PortaalSchakel.
            chkPortaal.CheckedChanged += (s, e) => { if (!uiBezig) PortaalSchakel(chkPortaal.Checked); };
            kaart.Controls.Add(chkPortaal);
            lnkPortaal = new LinkLabel();
            lnkPortaal.SetBounds(S(pad + 18), S(y + 36), S(binnen - 18), S(30));
            // Rectangles and the parent width are captured here, at creation, for PortaalVak.
            portaalVakLaag = lnkPortaal.Bounds;
            portaalVakHoog = new Rectangle(S(pad), S(y), S(binnen), S(34));
            portaalVakOuderBreed = kaart.ClientSize.Width;
            lnkPortaal.LinkColor = KleurAccent;
            lnkPortaal.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkPortaal.Font = new Font("Segoe UI", 8.5f);
            lnkPortaal.Click += (s, e) => PortaalLinkKlik();
            kaart.Controls.Add(lnkPortaal);
        }

        Rectangle PortaalVak(Rectangle r) {
            // For example, a card 400 wide at creation and 460 now widens r by 60. Without a
            // parent, r is returned unchanged.
            if (lnkPortaal.Parent != null) r.Width += lnkPortaal.Parent.ClientSize.Width - portaalVakOuderBreed;
            return r;
        }

        void MaakVwoLink(Panel kaart, int pad, int binnen, int y) {
            lnkVwo = new LinkLabel();
            lnkVwo.SetBounds(S(pad), S(y), S(binnen), S(20));
            lnkVwo.Text = Tekst("SR_PORTAAL_VWO_LINK", "Verwerkersovereenkomst bekijken...");
            lnkVwo.LinkColor = KleurAccent;
            lnkVwo.LinkBehavior = LinkBehavior.HoverUnderline;
            lnkVwo.TextAlign = ContentAlignment.MiddleCenter;
            lnkVwo.Click += (s, e) => {
                // The dialog opens only when both checks pass; otherwise PortaalKlaarVoorGebruik
                // runs.
                if (Wachtwoordportaal.VwoAkkoord() && Wachtwoordportaal.VwoAkkoordOp().Length > 0) {
                    using (VwoForm f = new VwoForm(Wachtwoordportaal.VwoTekst(), Wachtwoordportaal.VwoAkkoordOp(),
                        Wachtwoordportaal.VwoDoor())) f.ShowDialog(this);
                } else PortaalKlaarVoorGebruik();
                // Refreshes the link after either path.
                WerkVwoLinkBij();
            };
            kaart.Controls.Add(lnkVwo);
            WerkVwoLinkBij();
        }

        void WerkOrgLinkBij() {
            // Does nothing until lnkOrg exists.
            if (lnkOrg == null) return;
            int wacht = AdressenWachtOpOrg();
            // A positive count goes into {0} and turns the link Firebrick.
            lnkOrg.Text = wacht > 0
                ? string.Format(Tekst("SR_PORTAAL_ORG_ONTBREEKT", "Organisatiewachtwoord invoeren: {0} adres(sen) wachten..."), wacht)
                : Tekst("SR_PORTAAL_ORG_LINK", "Organisatiewachtwoord...");
            lnkOrg.LinkColor = wacht > 0 ? Color.Firebrick : KleurAccent;
        }
    }
}
