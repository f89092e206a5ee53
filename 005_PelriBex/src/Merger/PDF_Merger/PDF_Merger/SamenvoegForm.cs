/*
 * A Windows Forms window that gathers dropped files into an ordered list, merges them into one PDF
 * and hands that PDF to an external executable for further handling. Dropped paths go through
 * Gedropt and GetFiles, which expand folders; non-PDF files go through evriza_convert and
 * evriza_task, and every resulting PDF path is appended to SharedState.readyfiles, which listBox1
 * mirrors by index. The merge button runs PDF_Merger into temp_filename, then evriza_proc adds
 * arguments for the chosen drop function, set and letterhead, and the path read back afterwards
 * becomes the shown output. Favourites live in SharedState.usedfiles, mirrored by listBox2 and
 * kept in a text file between sessions. Form1_Load must run before any merge, because it builds
 * the dated work folder and sets temp_filename.
 */
using DebenuPDFLibraryDLL1611;
using ObneVio;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PelriBex
{
    /// <summary>
    /// Holds one merge session; the list boxes never hold state of their own, since every handler
    /// indexes straight into SharedState.readyfiles or SharedState.usedfiles using the box's
    /// SelectedIndex.
    /// </summary>
    public class SamenvoegForm : SuiteForm
    {
        /// <summary>
        /// Width of the left column of cards, and also the limit Indeling uses to decide whether
        /// the three bottom buttons fit on one row.
        /// </summary>
        private const int KOLOM = 400;
        /// <summary>
        /// Width of the favourites card; when favourites are on, the window grows by this plus a 10
        /// pixel gap.
        /// </summary>
        private const int FAV_BREED = 220;
        /// <summary>
        /// Vertical step between the rows of the settings card.
        /// </summary>
        private const int RIJ = 30;
        /// <summary>
        /// Left edge of the combo boxes, and the smallest x the browse button may take in the
        /// output card.
        /// </summary>
        private const int VELD_X = 200;

        private Voetlink linkSetup;
        private Voetlink linkHelp;
        private Voetlink linkKoop;

        private string DnDdefault;
        /// <summary>
        /// Full path of the intended output file, stored under Merger/Output; while checkBox1 is
        /// off it points into mergedir instead of the output folder.
        /// </summary>
        private string lastoutput;
        /// <summary>
        /// Reassigned in three places: Read_inivars sets it to the output folder, Form1_Load
        /// replaces it with the dated work folder, and button2_Click sets it to the folder picked
        /// in the dialog.
        /// </summary>
        private string mergedir;
        private string buttontext;
        /// <summary>
        /// momes1 to momes4 are the tooltips for the four drop functions in comboBox2 order, and
        /// momes5 is the tooltip of the setup link.
        /// </summary>
        private string momes1;
        private string momes2;
        private string momes3;
        private string momes4;
        private string momes5;
        private string helponsite;
        private string kooplicentie03;
        private string button1start;
        private string noinpdropped;
        private string procactive;
        private string procactiveend;
        /// <summary>
        /// Compared with button1's text on every mouse move, so that a finished-state caption is
        /// put back to the start text.
        /// </summary>
        private string orgbutton1_text;
        private string mergeready;
        private string temp_mess;
        private string title;
        private string running;
        private string DIRENNAAM;
        private string converting;

        // ---- Cards (links gestapeld) ----
        private readonly Kaart kBestanden  = new Kaart();
        private readonly Kaart kInstellingen = new Kaart();
        private readonly Kaart kUitvoer    = new Kaart();
        private readonly Kaart kFavorieten = new Kaart();

        // ---- Links: dropzone + bestanden ----
        private readonly Dropzone dropzone = new Dropzone { Merk = "merge" };

        /// <summary>
        /// Shows only file names; item i always stands for SharedState.readyfiles[i].
        /// </summary>
        private readonly ListBox listBox1 = new ListBox();   // voorbereiding
        /// <summary>
        /// Shows only file names; item i always stands for SharedState.usedfiles[i].
        /// </summary>
        private readonly ListBox listBox2 = new ListBox();   // favorieten
        private readonly AccentKnop knopOmhoog = new AccentKnop();
        private readonly AccentKnop knopOmlaag = new AccentKnop();
        private readonly AccentKnop knopWeg    = new AccentKnop();

        private readonly Label label10 = new Label();  // "Geselecteerd"
        private readonly Label label11 = new Label();  // pad van het geselecteerde bestand
        private readonly Label label3  = new Label();  // "Drop-functie"
        private readonly Label label7  = new Label();  // "Uitvoer"
        private readonly Label label4  = new Label();  // pad uitvoerbestand
        private readonly Label label5  = new Label();  // "Bezig" / "Gereed" / melding
        private readonly Label lblNaam = new Label();  // "Bestandsnaam:"

        private readonly CheckBox cbfav      = new CheckBox();   // "Favorieten gebruiken"
        private readonly CheckBox checkBox2  = new CheckBox();   // "Eigen briefpapier"
        private readonly CheckBox checkBox3  = new CheckBox();   // "Dialoog altijd voorgrond"
        private readonly CheckBox checkBox1  = new CheckBox();   // "Bestandsnaam toepassen"

        private readonly ComboBox comboBox1 = new ComboBox();    // huisstijlset
        private readonly ComboBox comboBox2 = new ComboBox();    // drop-functie
        private readonly TextBox  textBox1  = new TextBox();     // bestandsnaam

        private readonly AccentKnop button2   = new AccentKnop();               // bladertoets
        private readonly AccentKnop button1   = new AccentKnop { Primair = true }; // samenvoegen
        private readonly AccentKnop openmap   = new AccentKnop();               // openen
        private readonly AccentKnop rearrange = new AccentKnop();               // herschikken

        private readonly ToolTip toolTip1 = new ToolTip();
        private readonly SaveFileDialog sfdialog = new SaveFileDialog();

        /// <summary>
        /// Ends with a directory separator so that file names can be appended by plain
        /// concatenation, as is done for the favourites file.
        /// </summary>
        private readonly string localdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;
        /// <summary>
        /// Holds temporary copies of non-PDF files while they are converted; each copy is deleted
        /// after its run.
        /// </summary>
        private readonly string tempdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "Temp") + Path.DirectorySeparatorChar;
        /// <summary>
        /// Empty until Form1_Load; PDF_Merger saves the merged document here and evriza_proc passes
        /// this path to the external executable.
        /// </summary>
        private string temp_filename = "";
        private readonly string mydocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// Letterhead flag as "1" or "0"; the start value "x" matches neither branch in
        /// Read_inivars, and Save_inivars writes "0" for anything but "1".
        /// </summary>
        private string metzon = "x";
        /// <summary>
        /// Appended as-is to the argument string in evriza_proc, so it carries its own leading
        /// space.
        /// </summary>
        private string metzonfun = " /A-";
        private string faqpdfmerger = "";

        /// <summary>
        /// The order of calls matters: translate_form sets DnDdefault, which Read_inivars needs
        /// before it can restore the last set, and read_ovldb and read_setnames fill comboBox1
        /// before Read_inivars selects an entry in it.
        /// </summary>
        public SamenvoegForm()
        {
            FB.IniFile();
            SharedState.cur_land = FB.linivar("Opties", "Country", "001");
            try
            {
                // A failure here is swallowed; translate_form calls the same method again right
                // after.
                FB.trinit(SharedState.cur_land);
            }
            catch { }

            // Controls must exist before translate_form, because it writes their texts and sets
            // tooltips on the footer links.
            BouwControls();
            translate_form();
            read_ovldb();
            read_setnames();
            Read_inivars();
            string bestaat = FB.Check_all_Files();
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            // Runs on every activation; any exception is swallowed so that activating the window
            // can never fail.
            Activated += (s, e) => { try { FB.form_locatie_test(this); } catch { } };
            MouseMove += Form1_MouseMove;
        }

        // ---------- controls bouwen ----------

        private void BouwControls()
        {
            // The cards are only added here; their sizes and positions are set later by Indeling,
            // which runs from Form1_Load and again when cbfav changes.
            foreach (var k in new[] { kBestanden, kInstellingen, kUitvoer, kFavorieten })
                Controls.Add(k);

            dropzone.Font = FTekst;
            dropzone.Gedropt += Gedropt;

            listBox1.IntegralHeight = false;
            listBox1.HorizontalScrollbar = true;
            listBox1.AllowDrop = true;
            // Offering Copy only for file drops makes Windows Forms raise DragDrop for file lists
            // and reject anything else.
            listBox1.DragEnter += (s, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            listBox1.DragDrop += (s, e) =>
            {
                // The pattern match skips drops whose data is not a string array.
                if (e.Data.GetData(DataFormats.FileDrop, false) is string[] p) Gedropt(p);
            };
            listBox1.SelectedIndexChanged += listBox1_SelectedIndexChanged;
            listBox1.DoubleClick += listBox1_DoubleClick;

            knopOmhoog.Text = "▲";
            knopOmlaag.Text = "▼";
            knopWeg.Text = "✕";
            knopOmhoog.Click += picup_Click;
            knopOmlaag.Click += picdown_Click;
            // The remove button is wired to the handler named pictureBox2_DoubleClick, which takes
            // the selected entry out of readyfiles.
            knopWeg.Click += pictureBox2_DoubleClick;

            label10.AutoSize = true; label10.ForeColor = Suitestijl.Grijs; label10.Font = FKlein;
            label11.AutoEllipsis = true; label11.ForeColor = Suitestijl.Grijs; label11.Font = FKlein;

            cbfav.AutoSize = true;
            cbfav.ForeColor = Suitestijl.Grijs;
            cbfav.CheckedChanged += cbfav_CheckedChanged;

            kBestanden.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                dropzone, listBox1, knopOmhoog, knopOmlaag, knopWeg, label10, label11, cbfav
            });

            // ---- instellingen ----
            checkBox2.AutoSize = true;
            checkBox2.CheckedChanged += checkBox2_CheckedChanged;
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox1.SelectedIndexChanged += comboBox1_SelectedIndexChanged;
            label3.AutoSize = true;
            comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            // These four placeholders fix the count and order: translate_form replaces them by
            // index, evriza_proc maps index 0 to /f, 1 to /e, 2 to /p and 3 to /m, and
            // comboBox2_MouseHover picks momes1 to momes4 the same way.
            comboBox2.Items.AddRange(new object[] { "Folder", "Mailer", "Printer", "Magic Wand" });
            comboBox2.SelectedIndexChanged += comboBox2_SelectedIndexChanged;
            comboBox2.MouseHover += comboBox2_MouseHover;
            checkBox3.AutoSize = true;

            kInstellingen.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                checkBox2, comboBox1, label3, comboBox2, checkBox3
            });

            // ---- uitvoer ----
            checkBox1.AutoSize = true;
            // Start value only; Read_inivars overwrites it from the stored UserOutput value.
            checkBox1.Checked = true;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            button2.Click += button2_Click;
            textBox1.Text = "Output.pdf";
            textBox1.KeyDown += textBox1_KeyDown;
            textBox1.Leave += textBox1_Leave;
            // BeginInvoke postpones the selection until focus handling has finished, so the click
            // that gave focus does not wipe it; for "Output.pdf" n is 10 minus 4, so only "Output"
            // is selected, while "report" is selected whole.
            textBox1.Enter += (s, e) => BeginInvoke((Action)(() =>
            {
                int n = textBox1.Text.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                      ? textBox1.Text.Length - 4 : textBox1.Text.Length;
                textBox1.Select(0, n);
            }));
            lblNaam.AutoSize = true;
            label7.AutoSize = true; label7.ForeColor = Suitestijl.Grijs;
            label4.AutoEllipsis = true;
            label4.ForeColor = Suitestijl.Inkt;
            // The tooltip repeats the full path, because AutoEllipsis can cut it short in the
            // label.
            label4.TextChanged += (s, e) => toolTip1.SetToolTip(label4, label4.Text);

            kUitvoer.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                checkBox1, button2, lblNaam, textBox1, label7, label4
            });

            // ---- favorieten ----
            listBox2.IntegralHeight = false;
            listBox2.DoubleClick += listBox2_DoubleClick;
            listBox2.KeyDown += listBox2_KeyDown;
            kFavorieten.Controls.Add(listBox2);

            // ---- knoppen + voet ----
            button1.Click += button1_Click;
            button1.MouseHover += button1_MouseHover;
            // Both buttons act on the output path, so they stay off until a drop or a merge has
            // happened.
            openmap.Enabled = false;
            openmap.Click += openmap_Click;
            rearrange.Enabled = false;
            rearrange.Click += rearrange_Click;

            label5.AutoSize = true;
            label5.ForeColor = Suitestijl.Groen;
            label5.Font = FKop;
            label5.BackColor = Color.Transparent;

            Controls.AddRange(new System.Windows.Forms.Control[]
            {
                button1, openmap, rearrange, label5
            });

            // The links are kept in fields because translate_form sets their tooltips and
            // auth_myform can hide them.
            linkHelp = VoegVoetlinkToe("?  " + Suitestijl.Tekst("DASHB_FAQ_KORT", "Help"), pbhelp_Click);
            linkKoop = VoegVoetlinkToe(Suitestijl.Tekst("lickoop", "Buy or enter a license"), pbbuy_Click);
            linkSetup = VoegVoetlinkToe(Suitestijl.Tekst("SUITE_SETUP", "Setup"), pbsetup_Click);

            toolTip1.UseFading = true;
            toolTip1.UseAnimation = true;
            toolTip1.IsBalloon = true;
            toolTip1.ShowAlways = true;
            // The tooltip delays are in milliseconds: shown for 4.5 seconds, appearing after 0.2
            // seconds.
            toolTip1.AutoPopDelay = 4500;
            toolTip1.InitialDelay = 200;
            toolTip1.ReshowDelay = 200;
        }

        /// <summary>Hoogtes en posities — twee kolommen, links gestapelde kaarten,
        /// favorieten staat er rechts naast.</summary>
        private void Indeling()
        {
            // Layout is built top-down with a running y; 58 is also the top of the favourites
            // card, so both columns start at the same height.
            const int pad = 22;
            const int breedte = KOLOM;
            int y = 58;

            // --- Kaart: Bestanden ---
            kBestanden.Location = new Point(pad, y);
            kBestanden.Width = breedte;
            // Each card's content starts at InhoudTop; cy is the running position inside the card.
            int cy = kBestanden.InhoudTop;
            // favorieten-schakelaar rechts in de kaart
            cbfav.Location = new Point(breedte - 14 - cbfav.Width, 8);
            dropzone.SetBounds(14, cy, 372, 96);
            cy += dropzone.Height + 10;
            int lbHoog = 110;
            // The list takes 372 minus 34 minus 8, which is 330 pixels, leaving an 8 pixel gap and
            // a 34 pixel column at x 352 for the three buttons.
            listBox1.SetBounds(14, cy, 372 - 34 - 8, lbHoog);
            knopOmhoog.SetBounds(14 + 372 - 34, cy, 34, 26);
            // The buttons sit at cy, cy+42 and cy+84, each 26 high, so the last ends at cy+110,
            // level with the bottom of the 110 pixel list.
            knopOmlaag.SetBounds(14 + 372 - 34, cy + 42, 34, 26);
            knopWeg.SetBounds(14 + 372 - 34, cy + 84, 34, 26);
            cy += lbHoog + 6;
            label10.Location = new Point(14, cy);
            cy += label10.Height + 2;
            // label11 uses AutoEllipsis instead of AutoSize, so it borrows label10's height.
            label11.SetBounds(14, cy, 372, label10.Height);
            cy += label11.Height + 14;
            // The card is as tall as its content, and the next card starts 10 pixels below it.
            kBestanden.Height = cy;
            y += cy + 10;

            // --- Kaart: Instellingen ---
            kInstellingen.Location = new Point(pad, y);
            kInstellingen.Width = breedte;
            cy = kInstellingen.InhoudTop;
            checkBox2.Location = new Point(14, cy + 3);
            comboBox1.SetBounds(VELD_X, cy, 186, comboBox1.Height);
            cy += RIJ;
            label3.Location = new Point(14, cy + 4);
            comboBox2.SetBounds(VELD_X, cy, 186, comboBox2.Height);
            cy += RIJ;
            checkBox3.Location = new Point(14, cy + 3);
            cy += checkBox3.Height + 14;
            kInstellingen.Height = cy;
            y += cy + 10;

            // --- Kaart: Uitvoer ---
            kUitvoer.Location = new Point(pad, y);
            kUitvoer.Width = breedte;
            cy = kUitvoer.InhoudTop;
            checkBox1.Location = new Point(14, cy + 5);
            button2.PasBreedte(90);
            // The browse button stands at VELD_X unless the translated checkbox text reaches past
            // it, in which case it goes 10 pixels to its right.
            int bx = Math.Max(VELD_X, checkBox1.Right + 10);
            button2.Location = new Point(bx, cy);
            cy += 34;
            lblNaam.Location = new Point(14, cy + 3);
            int naamR = lblNaam.Right + 10;
            // The name box stretches to x 386, keeping the card's 14 pixel right padding inside
            // its 400 width.
            textBox1.SetBounds(naamR, cy, 386 - naamR, textBox1.Height);
            cy += 34;
            label7.Location = new Point(14, cy);
            cy += label7.Height + 2;
            label4.SetBounds(14, cy, 372, label7.Height + 2);
            cy += label4.Height + 14;
            kUitvoer.Height = cy;
            // An extra 4 pixels separate the last card from the button row.
            y += cy + 10 + 4;

            // --- knoppen + status ---
            button1.PasBreedte(160);
            openmap.PasBreedte(110);
            rearrange.PasBreedte(110);
            button1.Location = new Point(pad, y);
            // With the requested widths, 160+8+110+8+110 is 396, which fits in 400; if longer
            // translated texts widen the buttons, openmap and rearrange wrap to a second row.
            if (button1.Width + 8 + openmap.Width + 8 + rearrange.Width <= KOLOM)
            {
                openmap.Location = new Point(button1.Right + 8, y);
                rearrange.Location = new Point(openmap.Right + 8, y);
                y += button1.Height + 8;
            }
            else
            {
                y += button1.Height + 8;
                openmap.Location = new Point(pad, y);
                rearrange.Location = new Point(openmap.Right + 8, y);
                y += openmap.Height + 8;
            }
            label5.Location = new Point(pad, y);
            y += label5.Height + 4;

            // --- kaart: Favorieten ---
            kFavorieten.SetBounds(432, 58, FAV_BREED, kUitvoer.Bottom - 58);
            listBox2.SetBounds(14, kFavorieten.InhoudTop, FAV_BREED - 28,
                kFavorieten.Height - kFavorieten.InhoudTop - 14);
            // Hidden when favourites are off; the window width below then drops the second column.
            kFavorieten.Visible = cbfav.Checked;

            // 422 is the padding plus KOLOM; with favourites on the width is 422+230+22 = 674,
            // otherwise 444.
            int breedteVenster = (422 + (cbfav.Checked ? FAV_BREED + 10 : 0)) + pad;
            SluitAf(y, breedteVenster);
        }


        public void translate_form()
        {
            // Runs from the constructor and fills every visible text, plus the message strings
            // that other handlers use later.
            FB.IniFile();
            FB.Program_use_count("Version_Merge");
            FB.trinit(SharedState.cur_land);
            DIRENNAAM = FB.trkw("DIRENNAAM");
            running = FB.trkw("running");
            converting = FB.trkw("converting");
            faqpdfmerger = FB.trkw("faqpdfmerger");
            title = FB.trkw("TITMERGE");
            Text = title;
            kBestanden.Titel = Suitestijl.Tekst("SUITE_BESTANDEN", "Files");
            kInstellingen.Titel = Suitestijl.Tekst("F1TAB2", "Settings");
            kUitvoer.Titel = Suitestijl.Tekst("SUITE_UITVOER", "Output");
            kFavorieten.Titel = FB.trkw("mergmost");
            DnDdefault = FB.trkw("dnddefault");
            label3.Text = FB.trkw("splitsimu");
            checkBox2.Text = FB.trkw("splituseset");
            openmap.Text = FB.trkw("openmap");
            rearrange.Text = FB.trkw("TITOPENPDFIXER");
            dropzone.Text = FB.trkw("splitdrop");
            label7.Text = FB.trkw("mergoutput");
            label10.Text = FB.trkw("merginput");
            checkBox1.Text = FB.trkw("mergsavout");
            button2.Text = FB.trkw("mergindir");
            lblNaam.Text = Suitestijl.Tekst("SUITE_BESTANDSNAAM", "File name:");
            button1.Text = FB.trkw("mergstart");
            // button1start and orgbutton1_text get the same text: button1_reset restores the
            // first, and Form1_MouseMove compares against the second.
            button1start = FB.trkw("mergstart");
            orgbutton1_text = FB.trkw("mergstart");
            cbfav.Text = FB.trkw("mergfavor");
            // Items are replaced by index, which relies on the four entries added in BouwControls.
            comboBox2.Items[0] = FB.trkw("mergfolder");
            comboBox2.Items[1] = FB.trkw("mergmailer");
            comboBox2.Items[2] = FB.trkw("mergprinter");
            comboBox2.Items[3] = FB.trkw("mergwand");
            momes1 = FB.trkw("MOMES1");
            momes2 = FB.trkw("MOMES2");
            momes3 = FB.trkw("MOMES3");
            momes4 = FB.trkw("MOMES4");
            momes5 = FB.trkw("MOMES5");
            helponsite = FB.trkw("HelponSite");
            kooplicentie03 = FB.trkw("lickoop");
            procactive = FB.trkw("procactive");
            // The ready message gets the literal prefix "Merge " in front of the translated word.
            mergeready = "Merge " + FB.trkw("Doonready");
            procactiveend = FB.trkw("procactiveend");
            noinpdropped = FB.trkw("noinpdropped");
            temp_mess = FB.trkw("PROCESFILES");
            checkBox3.Text = FB.trkw("altijdvoorgrond");
            // Stays empty until a file in listBox1 is selected.
            label11.Text = "";
            toolTip1.SetToolTip(linkSetup, momes5);
            toolTip1.SetToolTip(linkHelp, helponsite);
            toolTip1.SetToolTip(linkKoop, kooplicentie03);
        }

        public void Read_inivars()
        {
            FB.IniFile();
            // The default "1" means letterhead is on unless "0" has been stored.
            metzon = FB.linivar("Merger", "Addletterhead", "1");
            if (metzon == "1")
            {
                // Setting Checked fires checkBox2_CheckedChanged, which sets the same metzon and
                // metzonfun values, so the two stay consistent.
                metzonfun = " /A+ ";
                checkBox2.Checked = true;
            }

            // A stored value other than "1" or "0" leaves both the checkbox and metzonfun as they
            // were.
            if (metzon == "0")
            {
                metzonfun = " /A- ";
                checkBox2.Checked = false;
            }

            FB.Program_version_date("Version_Merge", get_asm_date());
            FB.Run_postinstall_check();
            SharedState.cur_land = FB.linivar("Opties", "Country", "001");
            // DnDdefault is null only if translate_form has not run; the last set is then not
            // restored.
            if (DnDdefault != null)
            {
                SharedState.setid = FB.linivar("Merger", "LastSet", DnDdefault);
                // Huisstijlset.Index turns the stored set id into a position in comboBox1.
                comboBox1.SelectedIndex = Huisstijlset.Index(comboBox1.Items, SharedState.setid);
            }

            string wprt = FB.linivar("Merger", "Favoriet", "N");
            // Only "Y" turns favourites on; the change event skips layout at this point because
            // the window handle does not exist yet.
            cbfav.Checked = wprt == "Y";
            SharedState.outdir = FB.linivar("Merger", "Outdirectory", mydocs);
            mergedir = SharedState.outdir;
            int drop = int.Parse(FB.linivar("Merger", "Drop", "0"));
            // An out-of-range value is ignored and leaves no drop function selected; evriza_proc
            // then treats that as index 0.
            if (drop >= 0 && drop < comboBox2.Items.Count)
                comboBox2.SelectedIndex = drop;
            // When nothing is stored, the default output is Output.pdf inside the output folder.
            lastoutput = FB.linivar("Merger", "Output", Path.Combine(SharedState.outdir, "Output.pdf"));
            label4.Text = lastoutput;
            textBox1.Text = Path.GetFileName(lastoutput);
            wprt = FB.linivar("Merger", "UserOutput", "y");
            // Any value other than "n" counts as checked.
            checkBox1.Checked = wprt != "n";
            // Clearing first keeps repeated calls from adding the same favourites twice.
            SharedState.usedfiles.Clear();
            if (File.Exists(localdir + "Evriza_merge_favorites.txt"))
            {
                // One path per line, the same format Save_inivars writes.
                string[] s = File.ReadAllLines(localdir + "Evriza_merge_favorites.txt");
                foreach (var t in s) SharedState.usedfiles.Add(t);
            }

            rebuild_lb2();
            // Always starts unchecked, whatever Voorgrond value Save_inivars stored.
            checkBox3.Checked = false;
        }

        private static string get_asm_date()
        {
            // Sortable date-time format used for the value passed to Program_version_date.
            string ww = @"yyyy-MM-dd HH:mm:ss";
            Version vs = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            DateTime dt;
            var dtd = new DateTime(2000, 1, 1);
            // With .NET automatic versioning, Build counts days since 1 January 2000 and Revision
            // counts two-second steps since midnight; for example, Revision 1800 adds 3600
            // seconds, one hour past midnight.
            dtd = dtd.AddDays(vs.Build);
            dt = dtd.AddSeconds(vs.Revision * 2);
            return dt.ToString(ww);
        }

        public void Save_inivars()
        {
            FB.IniFile();
            // Anything other than "1", including the start value "x", is stored as "0".
            FB.winivar("Merger", "Addletterhead", metzon == "1" ? "1" : "0");
            FB.winivar("Merger", "Drop", comboBox2.SelectedIndex.ToString());
            FB.winivar("Merger", "LastSet", SharedState.setid);
            FB.winivar("Merger", "Output", lastoutput);
            FB.winivar("Merger", "Outdirectory", SharedState.outdir);
            FB.form_locatie_save(this, "Merger");
            FB.winivar("Merger", "UserOutput", checkBox1.Checked ? "y" : "n");
            FB.winivar("Merger", "Voorgrond", checkBox3.Checked ? "Y" : "N");
            FB.winivar("Merger", "Favoriet", cbfav.Checked ? "Y" : "N");
            // Rewrites the whole favourites file on each save, one path per line, in list order.
            File.WriteAllLines(localdir + "Evriza_merge_favorites.txt", SharedState.usedfiles);
        }

        public void read_setnames()
        {
            comboBox1.Items.Clear();
            // Makes sure the overlay set data is loaded before building the choice list.
            if (SharedState.OverlaySetsDb.Count == 0) read_ovldb();
            foreach (string s in Huisstijlset.Keuzelijst(SharedState.OverlaySetsDb))
                comboBox1.Items.Add(s);
            // Selects the current set again after the refill.
            comboBox1.SelectedIndex = Huisstijlset.Index(comboBox1.Items, SharedState.setid);
        }

        public void read_ovldb()
        {
            // Loads only while the collection is empty; once filled, later calls do nothing.
            if (SharedState.OverlaySetsDb.Count == 0)
            {
                FB.IniFile();
                SharedState.OverlaySetsDb = FB.Get_OvlDB();
            }
        }

        public string[] GetFiles(string[] inputList)
        {
            var fileList = new List<string>();
            foreach (string path in inputList)
            {
                // Folders add every file beneath them, including subfolders; paths that are
                // neither an existing folder nor an existing file are dropped without notice.
                if (Directory.Exists(path))
                    fileList.AddRange(Directory.GetFiles(path, "*.*", SearchOption.AllDirectories));
                else if (File.Exists(path))
                    fileList.Add(path);
            }

            // Distinct uses the default ordinal string comparison, so a file dropped both alone
            // and through its folder is listed once, but paths that differ only in letter case
            // both stay.
            return fileList.Distinct().ToArray();
        }

        private void Gedropt(string[] paden)
        {
            FB.IniFile();
            string ext;
            string[] fn = GetFiles(paden);
            if (fn.Length != 0) openmap.Enabled = true;
            rearrange.Enabled = true;
            for (int i = 0; i < fn.Length; i++)
            {
                string i_file = fn[i];
                string file = Path.GetFileName(fn[i]);
                // The path is lowercased first so that ".PDF" also counts as a PDF.
                ext = Path.GetExtension(fn[i].ToLower());
                if (ext != ".pdf")
                {
                    label5.Text = converting + " " + file;
                    // The loop runs on the UI thread, so Refresh is needed for the label to
                    // repaint between files.
                    label5.Refresh();
                    // LastCreatedFile is given an empty value before the conversion and read back
                    // after it; the path read back replaces i_file.
                    FB.winivar("Run", "LastCreatedFile", "");
                    evriza_convert(i_file);
                    i_file = FB.linivar("Run", "LastCreatedFile", "");
                    file = Path.GetFileName(i_file);
                    // If nothing was read back, the extension is empty and the file is skipped
                    // below.
                    ext = Path.GetExtension(i_file.ToLower());
                }

                if (ext == ".pdf")
                {
                    // readyfiles and listBox1 grow together; rebuild_lb1 below rebuilds the list
                    // anyway, so the two stay aligned.
                    SharedState.readyfiles.Add(i_file);
                    listBox1.Items.Add(file);
                    listBox1.Refresh();
                }
            }

            // The status label is reset to a single space once all files are handled.
            label5.Text = " ";
            label5.Refresh();
            rebuild_lb1();
        }


        /// <summary>
        /// Rebuilds listBox1 from readyfiles in order, so index i in the box is again entry i in
        /// the list; every move, remove and select handler depends on this.
        /// </summary>
        public void rebuild_lb1()
        {
            listBox1.Items.Clear();
            foreach (string s in SharedState.readyfiles)
                listBox1.Items.Add(Path.GetFileName(s));
        }

        /// <summary>
        /// Same rebuild for favourites: listBox2 index i matches SharedState.usedfiles[i].
        /// </summary>
        public void rebuild_lb2()
        {
            listBox2.Items.Clear();
            foreach (string s in SharedState.usedfiles)
                listBox2.Items.Add(Path.GetFileName(s));
        }

        /// <summary>
        /// Loads the first file as the base document, appends each later file into it in list
        /// order, and saves the result to temp_filename; if the unlock result is not 1 or the list
        /// is empty, nothing is saved.
        /// </summary>
        public void PDF_Merger(string fn)
        {
            int count = 0;
            label5.Visible = true;
            label5.Refresh();
            PDFLibrary pdfL; 
            pdfL = new PDFLibrary("Evriza.dll");
            buttontext = button1.Text;
            button1.Text = procactive;
            button1.Refresh();
            // Removing the old temp file first means evriza_task, which starts only for an
            // existing file, never processes a previous merge after this one fails.
            if (File.Exists(temp_filename)) File.Delete(temp_filename);
            int j;
            j = pdfL.UnlockKey(FB.debenukey);
            if (j == 1 & SharedState.readyfiles.Count > 0)
            {
                int basedoc;
                basedoc = pdfL.LoadFromFile(SharedState.readyfiles[0], "");
                // The message key is "DEBENU" plus the error code padded to three digits, so code
                // 5 gives "DEBENU005", followed by the failing path; the method returns without
                // saving.
                if (basedoc != 1) { MessageBox.Show(FB.trkw("DEBENU" + pdfL.LastErrorCode().ToString("D3")) + SharedState.readyfiles[0], "Evriza"); return; }
                count = 1;

                // LoadFromFile returns a success flag, not a document ID, so the ID of the newly
                // loaded document is taken from SelectedDocument.
                basedoc = pdfL.SelectedDocument();
                // With one file the inner check fails and the loop ends, saving the base
                // unchanged; with three files, count 1 merges the second, count 2 merges the
                // third, and count 3 ends the loop.
                do
                {
                    if (count < SharedState.readyfiles.Count)
                    {
                        label5.Text = Path.GetFileName(SharedState.readyfiles[count]);
                        label5.Refresh();
                        int mergdoc;
                        mergdoc = pdfL.LoadFromFile(SharedState.readyfiles[count], "");
                        if (mergdoc != 1) { MessageBox.Show(FB.trkw("DEBENU" + pdfL.LastErrorCode().ToString("D3")) + SharedState.readyfiles[count], "Evriza"); return; }
                        mergdoc = pdfL.SelectedDocument();
                        // Loading a file selects it, so the base must be selected again before
                        // MergeDocument appends the other document into it.
                        pdfL.SelectDocument(basedoc);
                        pdfL.MergeDocument(mergdoc);
                        count += 1;    
                    }
                } while (count < SharedState.readyfiles.Count);
                pdfL.SaveToFile(temp_filename);
                label5.Text = mergeready;
                label5.Refresh();
            }
        }





        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Settings and favourites are saved every time the window closes.
            Save_inivars();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            label4.Text = lastoutput;
            // Builds localdir/Temp/merger/yyyyMMdd one level at a time; CreateDirectory does
            // nothing for folders that already exist.
            mergedir = Path.Combine(localdir, "Temp");
            Directory.CreateDirectory(mergedir);
            mergedir = Path.Combine(mergedir, "merger");
            Directory.CreateDirectory(mergedir);
            mergedir = Path.Combine(mergedir, DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(mergedir);
            // The fixed name means each merge on the same day overwrites the previous temporary
            // result.
            temp_filename = Path.Combine(mergedir, "Temp_Merged_File.pdf");
            FB.IniFile();
            // Each flag set to "1" hides the matching control in auth_myform.
            SharedState.Setup_auth = FB.linivar("IconsBlocked", "Setup", "0");
            SharedState.Toggle_auth = FB.linivar("IconsBlocked", "Toggle", "0");
            SharedState.Buy_auth = FB.linivar("IconsBlocked", "Buy", "0");
            SharedState.Help_auth = FB.linivar("IconsBlocked", "Help", "0");
            SharedState.Sets_auth = FB.linivar("IconsBlocked", "Sets", "0");
            auth_myform();
            // Layout runs after the texts are translated, so the AutoSize controls already have
            // their final sizes.
            Indeling();
            // The saved window position is applied after Indeling has set the size.
            FB.form_locatie_get(this, "Merger");
        }

        private void button1_reset()
        {
            button1.Text = button1start;
            button1.Refresh();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Nothing happens while the list is empty.
            if (listBox1.Items.Count > 0)
            {
                label5.Visible = true;
                label5.Refresh();
                // The target folder comes from the shown output path when saving to it is on,
                // otherwise from lastoutput.
                string p = Path.GetDirectoryName(checkBox1.Checked ? label4.Text : lastoutput);
                if (Directory.Exists(p))
                {
                    PDF_Merger(lastoutput);
                    // LastCreatedFile is given an empty value before processing, and the path read
                    // back afterwards is the processor's result.
                    FB.winivar("Run", "LastCreatedFile", "");
                    evriza_proc();
                    FB.IniFile();
                    var tempname = FB.linivar("Run", "LastCreatedFile", "");
                    // With output saving on, the result goes to the shown path through
                    // Bestand.VervangDoor; if that fails, its message is shown and label4 points
                    // at the processor's file. With saving off, label4 simply shows that file.
                    if (tempname != "" && checkBox1.Checked)
                    {
                        if (!Bestand.VervangDoor(label4.Text, tempname, true, out var melding))
                        {
                            MessageBox.Show(melding, "Evriza");
                            label4.Text = tempname;
                        }
                    }
                    else if (tempname != "")
                    {
                        label4.Text = tempname;
                    }

                    openmap.Enabled = true;
                    rearrange.Enabled = true;
                    button1.Text = procactiveend;
                    label5.Text = "";
                    label5.Refresh();
                    button1.Refresh();
                    // The UI thread sleeps two seconds with the finished caption showing, then
                    // both the list box and readyfiles are emptied so the next drop starts a new
                    // set; favourites stay untouched.
                    Thread.Sleep(2000);
                    listBox1.Items.Clear();
                    SharedState.readyfiles.Clear();
                }
                else ((Button)button2).PerformClick();
            }
        }

        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The set id changes only on a real selection, not when the list is cleared.
            if (comboBox1.SelectedIndex > -1)
                SharedState.setid = comboBox1.SelectedItem.ToString();
        }

        private void comboBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The output controls are hidden while no drop function is selected.
            bool t = !(comboBox2.SelectedIndex == -1);
            checkBox1.Visible = t;
            button2.Visible = t;
            textBox1.Visible = t;
            label7.Visible = t;
            label4.Visible = t;
            // Refreshes the combo's tooltip right away to match the new selection.
            comboBox2_MouseHover(sender, e);
        }

        private void picup_Click(object sender, EventArgs e)
        {
            int loc = listBox1.SelectedIndex;
            // Swaps the entry with the one above it in readyfiles, rebuilds the list and moves the
            // selection along; selecting index 2 swaps entries 1 and 2 and selects 1, while index
            // 0 does nothing.
            if (listBox1.SelectedIndex > 0)
            {
                string temp = SharedState.readyfiles[loc - 1];
                string temp2 = SharedState.readyfiles[loc];
                SharedState.readyfiles[loc - 1] = temp2;
                SharedState.readyfiles[loc] = temp;
                rebuild_lb1();
                listBox1.SetSelected(loc - 1, true);
            }
        }

        private void picdown_Click(object sender, EventArgs e)
        {
            int loc = listBox1.SelectedIndex;
            // The last entry cannot move down; other entries swap with the one below and the
            // selection follows.
            if (loc > -1 && listBox1.SelectedIndex < listBox1.Items.Count - 1)
            {
                string temp = SharedState.readyfiles[loc];
                string temp2 = SharedState.readyfiles[loc + 1];
                SharedState.readyfiles[loc] = temp2;
                SharedState.readyfiles[loc + 1] = temp;
                rebuild_lb1();
                listBox1.SetSelected(loc + 1, true);
            }
        }

        private void pictureBox2_DoubleClick(object sender, EventArgs e)
        {
            int loc = listBox1.SelectedIndex;
            // Removes the entry by value, rebuilds the list and selects the same index, so the
            // next file becomes selected, or none when the last one was removed.
            if (listBox1.SelectedIndex > -1)
            {
                string temp = SharedState.readyfiles[loc];
                SharedState.readyfiles.Remove(temp);
                rebuild_lb1();
                if (loc < listBox1.Items.Count)
                    listBox1.SelectedIndex = loc;
            }
        }

        public void evriza_proc()
        {
            string fullname = temp_filename;
            // Setting SelectedIndex fires comboBox1_SelectedIndexChanged, so setid then matches
            // the first entry in the list.
            if (comboBox1.SelectedIndex < 0) comboBox1.SelectedIndex = 0;
            int nn = comboBox2.SelectedIndex;
            if (nn == -1) nn = 0;
            string pp;
            // Maps the drop function index to its switch: 1 to /e, 2 to /p, 3 to /m, and 0 or no
            // selection to /f.
            switch (nn)
            {
                case 1:
                    pp = "/e";
                    break;
                case 2:
                    pp = "/p";
                    break;
                case 3:
                    pp = "/m";
                    break;
                default:
                    pp = "/f";
                    break;
            }

            string procsetid = " /Setid=\"" + SharedState.setid + "\"";
            // For set "A", index 1 and letterhead on, the string becomes the quoted temp path,
            // then /e /O+  /dmro=d /Setid="A" /A+  /FROMPGM=Merger.
            string parm = "\"" + fullname + "\" " + pp + " /O+  /dmro=d" + procsetid + metzonfun + " /FROMPGM=Merger";
            evriza_task(parm, fullname);
        }

        public void evriza_convert(string file)
        {
            // The button caption is saved and put back after the conversion.
            buttontext = button1.Text;
            button1.Text = running;
            button1.Refresh();
            string fname = Path.GetFileName(file);
            label5.Text = fname + " " + converting;
            label5.Visible = true;
            label5.Refresh();
            string kopie = tempdir + fname;
            // File.Copy without overwrite throws when the target exists, so an earlier copy with
            // the same name is deleted first.
            if (File.Exists(kopie)) File.Delete(kopie);
            File.Copy(file, kopie);
            // Conversions always use /F with /A- and /O-, whatever the letterhead and drop
            // settings are.
            string me = "\"" + kopie + "\" /F  /A- /O- /dmro=d /FROMPGM=Merger";
            evriza_task(me, kopie);
            // The copy is deleted once the external run has ended.
            File.Delete(kopie);
            label5.Visible = false;
            label5.Refresh();
            button1.Text = buttontext;
        }

        public void evriza_task(string parm, string file)
        {
            // The executable is started only when the input file exists; otherwise nothing
            // happens.
            if (File.Exists(file))
            {
                var startInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.exe"),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    Arguments = parm
                };
                var toepassing = Process.Start(startInfo);
                // WaitForExit blocks the UI thread until the executable ends; its process Id is
                // then passed to Verwerkermeldingen.Toon together with this window.
                toepassing.WaitForExit();
                Verwerkermeldingen.Toon(toepassing.Id, this);
            }
        }

        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            int loc = listBox1.SelectedIndex;
            // Shows the full path and proposes the selected file's name inside the output folder;
            // selecting a file named a.pdf sets textBox1 to "a.pdf" and label4 to outdir\a.pdf.
            if (loc > -1)
            {
                label11.Text = SharedState.readyfiles[loc];
                textBox1.Text = Path.GetFileName(label11.Text);
                label4.Text = Path.Combine(SharedState.outdir, textBox1.Text);
            }
        }

        private void listBox1_DoubleClick(object sender, EventArgs e)
        {
            string temp = "";
            int loc = listBox1.SelectedIndex;
            if (loc > -1)
                temp = SharedState.readyfiles[loc];
            int loc2 = SharedState.usedfiles.IndexOf(temp);
            // Adds the selected file to favourites unless the exact same path string is already
            // there.
            if (loc2 == -1 & temp != "") SharedState.usedfiles.Add(temp);
            rebuild_lb2();
        }

        private void listBox2_DoubleClick(object sender, EventArgs e)
        {
            string temp = "";
            int loc = listBox2.SelectedIndex;
            if (loc > -1)
                temp = SharedState.usedfiles[loc];
            loc = SharedState.readyfiles.IndexOf(temp);
            // Adds the chosen favourite to the merge list unless the exact same path is already
            // there.
            if (loc == -1 & temp != "") SharedState.readyfiles.Add(temp);
            rebuild_lb1();
        }

        private void listBox2_KeyDown(object sender, KeyEventArgs e)
        {
            int loc = listBox2.SelectedIndex;
            // Delete removes the selected favourite; Handled stops the key from being processed
            // further.
            if (e.KeyCode == Keys.Delete & !(loc == -1))
            {
                string temp = SharedState.usedfiles[loc];
                SharedState.usedfiles.Remove(temp);
                e.Handled = true;
                rebuild_lb2();
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // When checked, the output goes to the output folder; when unchecked, lastoutput
            // points into the dated work folder and label4 shows the literal text "Temporary ".
            if (checkBox1.Checked)
            {
                lastoutput = Path.Combine(SharedState.outdir, textBox1.Text);
                label4.Text = lastoutput;
            }
            else
            {
                lastoutput = Path.Combine(mergedir, textBox1.Text);
                label4.Text = "Temporary ";
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // The dialog starts in the documents folder, not the current output folder.
            sfdialog.FileName = Path.Combine(mydocs, textBox1.Text);
            sfdialog.Filter = "PDF Files|*.pdf";
            sfdialog.DefaultExt = "pdf";
            sfdialog.AddExtension = true;
            sfdialog.Title = DIRENNAAM;
            // With AutoUpgradeEnabled off, the older dialog style is used.
            sfdialog.AutoUpgradeEnabled = false;
            if (sfdialog.ShowDialog() == DialogResult.OK)
            {
                lastoutput = sfdialog.FileName;
                label4.Text = lastoutput;
                label4.Refresh();
                textBox1.Text = Path.GetFileName(sfdialog.FileName);
                // The chosen folder becomes both outdir and mergedir; if checkBox1 was off,
                // checking it recomputes lastoutput from outdir and the name, which gives the same
                // path.
                SharedState.outdir = Path.GetDirectoryName(sfdialog.FileName);
                mergedir = SharedState.outdir;
                checkBox1.Checked = true;
            }
        }
        #region subs
        private void NaamAfronden()
        {
            lastoutput = Path.Combine(SharedState.outdir, textBox1.Text);
            // ".pdf" is added only when the name has no extension at all: "rapport" becomes
            // rapport.pdf, while "rapport.v2" is kept as it is.
            if (Path.GetExtension(lastoutput) == "")
            {
                lastoutput += ".pdf";
                textBox1.Text = Path.GetFileName(lastoutput);
            }

            label4.Text = lastoutput;
            label4.Refresh();
        }

        private void textBox1_Leave(object sender, EventArgs e) => NaamAfronden();

        private void textBox1_KeyDown(object sender, KeyEventArgs e)
        {
            // Pressing Return finishes the name the same way as leaving the box does.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Return)
                NaamAfronden();
        }

        private void cbfav_CheckedChanged(object sender, EventArgs e)
        {
            // Read_inivars changes this checkbox before the window handle exists; the first layout
            // then comes from Form1_Load.
            if (IsHandleCreated) Indeling();
        }
        #endregion
        private void pbbuy_Click(object sender, EventArgs e)
        {
            var startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = Path.GetDirectoryName(Application.ExecutablePath) + "\\Evriza_license.exe",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // The license tool is started without waiting for it to end.
            Process.Start(startInfo);
        }

        private void pbhelp_Click(object sender, EventArgs e)
        {
            FB.Start_url(faqpdfmerger);
        }

        private void pbsetup_Click(object sender, EventArgs e)
        {
            string setup = AppDomain.CurrentDomain.BaseDirectory + "Evriza_Setup.exe";
            // The setup program is started and waited on, so this window does not respond until it
            // closes.
            Process toepassing = Process.Start(setup);
            toepassing.WaitForExit();
        }

        private void rearrange_Click(object sender, EventArgs e)
        {
            // Runs only when the shown output file exists, passing its path as one quoted
            // argument.
            if (File.Exists(label4.Text))
            {
                var startInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "TalbeNiaixer.exe"),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    Arguments = "\"" + label4.Text + "\""
                };
                Process.Start(startInfo);
            }
        }

        private void openmap_Click(object sender, EventArgs e)
        {
            // Restores the merge button's start caption before opening the folder.
            button1_reset();
            if (File.Exists(this.label4.Text))
                Process.Start("explorer.exe", Path.GetDirectoryName(this.label4.Text) ?? "");
        }

        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps metzon and metzonfun in step, using the same pairs as Read_inivars.
            if (!checkBox2.Checked)
            {
                metzon = "0";
                metzonfun = " /A- ";
            }
            else
            {
                metzon = "1";
                metzonfun = " /A+ ";
            }
        }

        private void Form1_MouseMove(object sender, MouseEventArgs e)
        {
            // After a merge sets the finished caption, the first mouse move over the window puts
            // the start text back.
            if (button1.Text != orgbutton1_text) button1_reset();
        }

        private void auth_myform()
        {
            // A block flag of "1" hides the matching control; other values leave it visible.
            if (SharedState.Setup_auth == "1") linkSetup.Visible = false;
            if (SharedState.Buy_auth == "1") linkKoop.Visible = false;
            if (SharedState.Help_auth == "1") linkHelp.Visible = false;
            if (SharedState.Sets_auth == "1") comboBox1.Visible = false;
        }

        private void comboBox2_MouseHover(object sender, EventArgs e)
        {
            // Fallback text when no drop function is selected.
            string temp = "No function selected !";
            if (comboBox2.SelectedIndex == 0) temp = momes1;
            if (comboBox2.SelectedIndex == 1) temp = momes2;
            if (comboBox2.SelectedIndex == 2) temp = momes3;
            if (comboBox2.SelectedIndex == 3) temp = momes4;
            toolTip1.SetToolTip(comboBox2, temp);
        }

        private void button1_MouseHover(object sender, EventArgs e)
        {
            string blir = temp_mess;
            // With an empty list, the tooltip says that no input has been dropped instead of
            // showing the processing hint.
            if (listBox1.Items.Count < 1) blir = noinpdropped;
            toolTip1.SetToolTip(button1, blir);
        }
    }
}
