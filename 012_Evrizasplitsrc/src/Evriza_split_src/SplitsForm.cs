/*
 * A Windows Forms window that takes dropped PDF files or folders and cuts each PDF with the PDF
 * library, either into chunks of a fixed page count or into one file holding chosen page ranges.
 * The pieces are saved to a dated temp folder, and an external executable is then run on each
 * piece in one of four modes chosen in comboBox1. The constructor builds the controls; Load reads
 * stored settings, translates the texts and only then lays the controls out, because the widths of
 * the auto-sized labels decide where the input fields go. A drop flows through Gedropt to
 * PdfFilesplit or PdfFilesextract, which fill the shared DownloadState.readyfiles and readydirs
 * lists in step. fabreaysy_proc then processes those lists, moves the results and clears them, and
 * the settings are written back when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using TalbeNia;
using Evriza_Language;
using ObneVio;
namespace TeltaNor
{
    public class SplitsForm : SuiteForm
    {

        /// <summary>
        /// When checked, results go to the folder in DownloadState.outdir; otherwise each result
        /// goes to a dated subfolder next to its source file.
        /// </summary>
        private readonly CheckBox cbsaveinmap = new System.Windows.Forms.CheckBox();
        /// <summary>
        /// Per-user base folder that ends with a separator, so later code can append folder names
        /// by plain concatenation.
        /// </summary>
        private string localdir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;
        private string userdoc = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        private string tempdir = Path.GetTempPath();
        /// <summary>
        /// Name of the subfolder created beside each source file when no output folder is chosen:
        /// the prefix followed by today's date as yyyyMMdd, fixed when the form is created.
        /// </summary>
        private string datesuf = "Teltanor_" + DateTime.Now.ToString("yyyyMMdd");
        private ToolTip toolTip1 = new System.Windows.Forms.ToolTip();

        // ── Geometrie ────────────────────────────────────────────────────────────
        private const int KOLOM = 440, RIJ = 30, VELD_MIN = 200;

        // ── Kaarten ──────────────────────────────────────────────────────────────
        private readonly Kaart kInstellingen = new Kaart();
        /// <summary>
        /// Three cards stacked vertically by Indeling: settings, the drop area, and the output
        /// folder.
        /// </summary>
        private readonly Kaart kBestanden = new Kaart();
        private readonly Kaart kUitvoer = new Kaart();

        // ── Invoer ───────────────────────────────────────────────────────────────
        private readonly Dropzone dropzone = new Dropzone { Merk = "split" };
        private readonly CheckBox usebriefpap = new CheckBox();
        private readonly CheckBox checkBox1 = new CheckBox();
        private readonly CheckBox checkBox2 = new CheckBox();
        private readonly CheckBox checkBox3 = new CheckBox();
        private readonly ComboBox comboBox1 = new ComboBox();
        private readonly ComboBox comboBox2 = new ComboBox();
        private readonly TextBox textBox1 = new TextBox();
        private readonly TextBox textBox2 = new TextBox();
        private readonly TextBox textBox3 = new TextBox();
        private readonly TextBox textBox4 = new TextBox();
        private readonly Label label5 = new Label();
        private readonly Label label13 = new Label();
        private readonly Label label14 = new Label();
        private readonly Label label8 = new Label();
        private readonly Label label18 = new Label();
        private readonly Label destdir = new Label();
        private readonly Label label17 = new Label();
        private readonly AccentKnop selmap = new AccentKnop();
        private readonly AccentKnop button1 = new AccentKnop();
        private readonly FolderBrowserDialog folderbrowse = new FolderBrowserDialog();

        // ── Voetregel ────────────────────────────────────────────────────────────
        private Voetlink linkSetup, linkHelp, linkKoop;

        // ── Status ───────────────────────────────────────────────────────────────
        private string DnDdefault;
        /// <summary>
        /// Last error code returned by the PDF library after a failed load.
        /// </summary>
        private int errorcode;
        /// <summary>
        /// Set in Form1_Load to the splitter temp folder under localdir.
        /// </summary>
        private string splitdir;
        /// <summary>
        /// Text placed between the source name and the sequence number in every output file name,
        /// kept in sync with textBox3.
        /// </summary>
        private string filetext;
        /// <summary>
        /// fileseqnrt holds the sequence number as text, and its length sets the zero padding;
        /// fileseqnr holds the same value as a number. Both follow textBox4.
        /// </summary>
        private string fileseqnrt;
        /// <summary>
        /// directsave is the Directsave option; when it is "1", Magic Wand results are also moved
        /// like File/Directory results.
        /// </summary>
        private string directsave, faqpdfsplitter;
        /// <summary>
        /// Full path of the last result placed, used to show its folder and to open it with
        /// button1.
        /// </summary>
        private string lastoutput;
        /// <summary>
        /// Translated texts read in translate_form; momes1 to momes4 are the tooltips for the four
        /// comboBox1 choices.
        /// </summary>
        private string momes1, momes2, momes3, momes4, momes5, helponsite, kooplicentie03, procready;
        private int fileseqnr;
        /// <summary>
        /// metzon stores the letterhead choice as "1" or "0" for saving, and metzonfun is the
        /// matching switch appended to every command line.
        /// </summary>
        private string metzon = "1";
        private string metzonfun = " /A-";
        /// <summary>
        /// Path of the last produced file, taken after each external run and used by fabreaysy_proc
        /// as the file to move.
        /// </summary>
        private string new_full_name;

        #region Setup for Description
        public SplitsForm()
        {
            // The ready lists are static state in DownloadState, so leftovers from an earlier use
            // are dropped before this window starts.
            DownloadState.readyfiles.Clear();
            DownloadState.readydirs.Clear();
            filetext = "D";
            fileseqnr = 0;
            fileseqnrt = "0";
            // The result of FB.trinit is ignored on failure, so the form still opens with whatever
            // texts are available.
            FB.IniFile();
            FB.Program_use_count("Version_Splitter");
            FB.Program_version_date("Version_Splitter", get_asm_date());
            DownloadState.cur_land = FB.linivar("Opties", "Country", "001");
            try { FB.trinit(DownloadState.cur_land); } catch { }
            BouwControls();
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            // Each time the window is activated, its location is passed to FB.form_locatie_test;
            // any exception is swallowed.
            Activated += (s, e) => { try { FB.form_locatie_test(this); } catch { } };
        }

        // Validatie + locatievoorkeur
        private void Form1_Load(object sender, EventArgs e)
        {
            // Builds the temp path in two steps because Directory.CreateDirectory is called on
            // each level in turn.
            FB.IniFile();
            splitdir = localdir + "Temp" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(splitdir);
            splitdir = splitdir + "splitter" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(splitdir);

            FB.Run_postinstall_check();
            // Read_inivars runs twice. On the first pass DnDdefault is still null, so the LastSet
            // choice is skipped. The second pass, after translation and loading the set names,
            // restores comboBox2's selection against the real item list.
            Read_inivars();
            translate_form();
            read_ovldb();
            read_setnames();
            Read_inivars();

            // Each IconsBlocked value of "1" makes auth_myform hide the matching link or the set
            // combo box; the default "0" keeps it visible.
            DownloadState.Setup_auth = FB.linivar("IconsBlocked", "Setup", "0");
            DownloadState.Toggle_auth = FB.linivar("IconsBlocked", "Toggle", "0");
            DownloadState.Buy_auth = FB.linivar("IconsBlocked", "Buy", "0");
            DownloadState.Help_auth = FB.linivar("IconsBlocked", "Help", "0");
            DownloadState.Sets_auth = FB.linivar("IconsBlocked", "Sets", "0");
            auth_myform();
            // Layout comes after translation and authorisation, because Indeling measures the
            // translated label widths and the label8 text height.
            Indeling();
            FB.form_locatie_get(this, "Splitter");
        }
        #endregion

        // ─────────────────────────────────────────────────────────────────────────
        //  BouwControls — controls aanmaken + eigenschappen, nog zonder posities
        // ─────────────────────────────────────────────────────────────────────────
        private void BouwControls()
        {
            // Only creates the controls, sets their fixed properties and wires events; positions
            // are assigned later by Indeling once the texts are known.
            foreach (Kaart k in new[] { kInstellingen, kBestanden, kUitvoer }) Controls.Add(k);

            // -- Instellingen
            usebriefpap.AutoSize = true;
            // The letterhead box is wired to checkBox3_CheckedChanged, which reads usebriefpap,
            // not checkBox3.
            usebriefpap.CheckedChanged += new System.EventHandler(checkBox3_CheckedChanged);

            comboBox2.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox2.SelectedIndexChanged += new System.EventHandler(comboBox2_SelectedIndexChanged);

            label5.AutoSize = true;

            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            // Placeholder items; translate_form replaces all four by index, so the list must keep
            // exactly four entries in this order to match the seltask values 0 to 3 in
            // fabreaysy_proc.
            comboBox1.Items.AddRange(new object[] { "File/Directory", "Mailer", "Printer", "Magic Wand" });
            comboBox1.SelectedIndexChanged += new System.EventHandler(comboBox1_SelectedIndexChanged);
            comboBox1.MouseHover += new System.EventHandler(comboBox1_MouseHover);

            checkBox1.AutoSize = true;
            // Splitting into chunks is on by default; checkBox1 and checkBox2 uncheck each other
            // in their handlers.
            checkBox1.Checked = true;
            checkBox1.CheckedChanged += new System.EventHandler(checkBox1_CheckedChanged);

            checkBox2.AutoSize = true;
            checkBox2.CheckedChanged += new System.EventHandler(checkBox2_CheckedChanged);

            label13.AutoSize = true;
            textBox3.TextChanged += new System.EventHandler(textBox3_TextChanged);

            label14.AutoSize = true;
            textBox4.TextChanged += new System.EventHandler(textBox4_TextChanged);

            checkBox3.AutoSize = true;

            kInstellingen.Controls.AddRange(new Control[] {
                usebriefpap, comboBox2, label5, comboBox1,
                checkBox1, textBox1, checkBox2, textBox2, label13, textBox3, label14, textBox4, checkBox3 });

            // -- Bestanden
            dropzone.Font = FTekst;
            dropzone.Gedropt += Gedropt;

            label8.ForeColor = Suitestijl.Rood;
            label8.Font = FKlein;
            kBestanden.Controls.AddRange(new Control[] { dropzone, label8 });

            // -- Uitvoer
            cbsaveinmap.AutoSize = true;
            cbsaveinmap.CheckedChanged += new System.EventHandler(cbsaveinmap_CheckedChanged);
            selmap.Click += new System.EventHandler(selmap_Click);

            label18.AutoSize = true;
            label18.ForeColor = Suitestijl.Grijs;
            destdir.AutoEllipsis = true;
            destdir.ForeColor = Suitestijl.Inkt;
            kUitvoer.Controls.AddRange(new Control[] { cbsaveinmap, selmap, label18, destdir });

            button1.Enabled = false;
            button1.Click += new System.EventHandler(button1_Click);

            label17.AutoSize = true;
            label17.ForeColor = Suitestijl.Groen;
            label17.Font = FKop;
            label17.BackColor = Color.Transparent;

            Controls.AddRange(new Control[] { button1, label17 });

            // -- Voetregel
            linkHelp = VoegVoetlinkToe("?  " + Suitestijl.Tekst("DASHB_FAQ_KORT", "Help"), pictureBox4_Click);
            linkKoop = VoegVoetlinkToe(Suitestijl.Tekst("lickoop", "Buy or enter a license"), pictureBox5_Click);
            linkSetup = VoegVoetlinkToe(Suitestijl.Tekst("SUITE_SETUP", "Setup"), pictureBox3_Click);

            // -- Tooltips
            toolTip1.UseFading = true;
            toolTip1.UseAnimation = true;
            toolTip1.IsBalloon = true;
            toolTip1.ShowAlways = true;
            toolTip1.AutoPopDelay = 4500;
            // VELD_MIN, the minimum field column, also serves as the tooltip delay in
            // milliseconds.
            toolTip1.InitialDelay = VELD_MIN;
            toolTip1.ReshowDelay = VELD_MIN;
        }

        // ─────────────────────────────────────────────────────────────────────────
        //  Indeling — kaarten stapelen, invoervelden uitlijnen op een rij-positie
        // ─────────────────────────────────────────────────────────────────────────
        private void Indeling()
        {
            // -- Instellingen
            int y = 58;
            // Inner width of every card: KOLOM 440 minus 14 pixels of margin on each side.
            int breedte = 412;
            kInstellingen.Location = new Point(22, y);
            kInstellingen.Width = KOLOM;

            // velden is the x position of the input column: at least 200, and otherwise wide
            // enough for the widest left-hand label plus a 14 pixel indent and 10 pixel gap. It is
            // capped at 306. For example, a 250 pixel label gives velden 274.
            int velden = VELD_MIN;
            foreach (Control c in new Control[] { usebriefpap, label5, checkBox1, checkBox2, label13, label14 })
                velden = Math.Max(velden, 14 + c.Width + 10);
            velden = Math.Min(velden, 306);
            // Width of the input fields, so they end at x 426, which leaves 14 pixels inside the
            // 440 column. With velden 274 the width is 152; with the cap of 306 it is 120.
            int tekstX = 426 - velden;

            // Each row moves down by RIJ (30). Check boxes get a 3 pixel and labels a 4 pixel
            // offset so their text lines up with the taller input boxes.
            int jj = kInstellingen.InhoudTop;
            usebriefpap.Location = new Point(14, jj + 3);
            comboBox2.SetBounds(velden, jj, tekstX, comboBox2.Height);
            jj += RIJ; label5.Location = new Point(14, jj + 4);
            comboBox1.SetBounds(velden, jj, tekstX, comboBox1.Height);
            jj += RIJ; checkBox1.Location = new Point(14, jj + 3);
            textBox1.SetBounds(velden, jj, tekstX, textBox1.Height);
            jj += RIJ; checkBox2.Location = new Point(14, jj + 3);
            textBox2.SetBounds(velden, jj, tekstX, textBox2.Height);
            jj += RIJ; label13.Location = new Point(14, jj + 4);
            textBox3.SetBounds(velden, jj, tekstX, textBox3.Height);
            jj += RIJ; label14.Location = new Point(14, jj + 4);
            textBox4.SetBounds(velden, jj, tekstX, textBox4.Height);
            jj += RIJ; checkBox3.Location = new Point(14, jj + 3);
            // The always-on-top box is the last row, so the card height is its bottom plus a 14
            // pixel bottom margin.
            jj += checkBox3.Height + 14;
            kInstellingen.Height = jj;

            // Cards are separated by 10 pixels; y tracks the top of the next card.
            y += jj + 10;

            // -- Bestanden
            kBestanden.Location = new Point(22, y);
            kBestanden.Width = KOLOM;
            jj = kBestanden.InhoudTop;
            dropzone.SetBounds(14, jj, breedte, 96);
            jj += 96 + 8;
            // The warning label is measured with word wrapping at the card's inner width, so a
            // long translated text grows the card instead of being cut off.
            Size lf = TextRenderer.MeasureText(label8.Text, label8.Font, new Size(breedte, 1000), TextFormatFlags.WordBreak);
            label8.SetBounds(14, jj, breedte, lf.Height + 2);
            jj += label8.Height + 14;
            kBestanden.Height = jj;

            y += jj + 10;

            // -- Uitvoer
            kUitvoer.Location = new Point(22, y);
            kUitvoer.Width = KOLOM;
            jj = kUitvoer.InhoudTop;
            // Place the button after cbsaveinmap on the same row, then go to the next row for 'output folder'.
            cbsaveinmap.Location = new Point(14, jj + 5);
            selmap.PasBreedte(90);
            // The folder button sits at the input column unless the check box text is longer; then
            // it moves to 10 pixels right of the box.
            selmap.Location = new Point(Math.Max(velden, cbsaveinmap.Right + 10), jj);
            jj += 34;
            label18.Location = new Point(14, jj);
            jj += label18.Height + 2;
            destdir.SetBounds(14, jj, breedte, label18.Height + 2);
            jj += destdir.Height + 14;
            kUitvoer.Height = jj;

            y += jj + 10 + 4;

            // -- Knop + statusregel
            button1.PasBreedte(160);
            button1.Location = new Point(22, y);
            y += button1.Height + 8;
            label17.Location = new Point(22, y);
            y += label17.Height + 4;

            // Passes the final height and the window width, the column plus 22 pixels on each
            // side, to SluitAf.
            SluitAf(y, KOLOM + 22 * 2);
        }

        // Set text of all controls depending on available language
        public void translate_form()
        {
            // Texts come from FB.trkw keys; comboBox2's list is reset to the default entry only,
            // and read_setnames fills it afterwards.
            FB.trinit(DownloadState.cur_land);
            Text = FB.trkw("TITSPLITER");

            kInstellingen.Titel = Suitestijl.Tekst("F1TAB2", "Settings");
            kBestanden.Titel = Suitestijl.Tekst("SUITE_BESTANDEN", "Files");
            kUitvoer.Titel = Suitestijl.Tekst("SUITE_UITVOER", "Output");

            checkBox3.Text = FB.trkw("altijdvoorgrond");
            DnDdefault = FB.trkw("dnddefault");
            faqpdfsplitter = FB.trkw("faqpdfsplitter");
            usebriefpap.Text = FB.trkw("splituseset");

            // Prepares a temp folder named after today's date and deletes every other subfolder of
            // temp/splitter, so pieces from earlier days are removed.
            tempdir = Path.Combine(localdir, "temp", "splitter");
            Directory.CreateDirectory(tempdir);
            string[] subs = Directory.GetDirectories(tempdir, "*");
            tempdir = Path.Combine(tempdir, DateTime.Now.ToString("yyyyMMdd")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(tempdir);
            // tempdir ends with a separator, so one is appended to each listed folder before
            // comparing; without it today's folder would be deleted as well.
            foreach (string oldtemp in subs) { if (oldtemp + Path.DirectorySeparatorChar != tempdir) Directory.Delete(oldtemp, true); }

            // Resets the selected set to the default entry; a second Read_inivars call then
            // replaces it with the stored LastSet value.
            DownloadState.setid = DnDdefault;
            comboBox2.Items.Clear();
            comboBox2.Items.Add(DnDdefault);
            checkBox1.Text = FB.trkw("splitpages");
            checkBox2.Text = FB.trkw("splitrange");
            label5.Text = FB.trkw("splitsimu");
            label8.Text = FB.trkw("splitwarm");
            dropzone.Text = FB.trkw("splitdrop");
            label13.Text = FB.trkw("splitfitext");
            label14.Text = FB.trkw("splitseqnr");
            comboBox1.Items[0] = FB.trkw("mergfolder");
            comboBox1.Items[1] = FB.trkw("mergmailer");
            comboBox1.Items[2] = FB.trkw("mergprinter");
            comboBox1.Items[3] = FB.trkw("mergwand");
            cbsaveinmap.Text = FB.trkw("MERGSAVOUT");
            selmap.Text = FB.trkw("MERGINDIR");
            label18.Text = FB.trkw("SPLITOUTPUTFOLDER");
            label17.Text = FB.trkw("readytostart");
            button1.Text = FB.trkw("openmap");
            procready = FB.trkw("procready");

            momes1 = FB.trkw("MOMES1");
            momes2 = FB.trkw("MOMES2");
            momes3 = FB.trkw("MOMES3");
            momes4 = FB.trkw("MOMES4");
            momes5 = FB.trkw("MOMES5");
            helponsite = FB.trkw("HelponSite");
            kooplicentie03 = FB.trkw("lickoop");
            // Emptied here; Read_inivars fills it again from the stored output folder.
            destdir.Text = "";

            toolTip1.SetToolTip(dropzone, dropzone.Text);
            toolTip1.SetToolTip(linkSetup, momes5);
            toolTip1.SetToolTip(linkHelp, helponsite);
            toolTip1.SetToolTip(linkKoop, kooplicentie03);
        }

        #region useful functions used in procedure
        // Return lastwrite date of executable
        private static string get_asm_date()
        {
            string format = "yyyy-MM-dd HH:mm:ss";
            //assembly version
            Version asmversion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Reads the build date from the assembly version, using Build as days since 1 January
            // 2000 and Revision as seconds divided by two. For example, Build 100 and Revision
            // 3600 give 2000-04-10 02:00:00.
            DateTime asmbd, dt1 = new DateTime(2000, 1, 1);
            dt1 = dt1.AddDays(asmversion.Build);
            asmbd = dt1.AddSeconds(asmversion.Revision * 2);
            return asmbd.ToString(format);
        }

        // Reading all ini file paramters used in form
        public void Read_inivars()
        {
            string t;
            FB.IniFile();
            checkBox3.Checked = false;
            t = FB.linivar("Splitter", "Voorgrond", "n");
            // The stored value is compared in lower case, so the "Y" written on closing and a
            // stored "y" both turn on TopMost.
            if (t.ToLower() == "y") { TopMost = true; checkBox3.Checked = true; }
            string metz = FB.linivar("Splitter", "Addletterhead", "1");
            // Only "1" and "0" change the letterhead state; any other stored value leaves metzon
            // and metzonfun as they were.
            if (metz == "1") { metzon = "1"; metzonfun = " /A+ "; usebriefpap.Checked = true; }
            if (metz == "0") { metzon = "0"; metzonfun = " /A- "; usebriefpap.Checked = false; }
            DownloadState.cur_land = FB.linivar("Opties", "Country", "001");
            directsave = FB.linivar("Opties", "Directsave", "1");
            // DnDdefault is only set by translate_form, so the last set is restored only on calls
            // made after translation.
            if (DnDdefault != null)
            {
                DownloadState.setid = FB.linivar("Splitter", "LastSet", DnDdefault);
                comboBox2.SelectedIndex = Huisstijlset.Index(comboBox2.Items, DownloadState.setid, null);
            }
            // The stored mode index is applied only when it is within the four combo entries;
            // otherwise comboBox1 keeps its current selection.
            int deindex = int.Parse(FB.linivar("Splitter", "Drop", "0"));
            if (deindex >= 0 & deindex < comboBox1.Items.Count) comboBox1.SelectedIndex = deindex;
            textBox1.Text = FB.linivar("Splitter", "Every", "3");
            textBox2.Text = FB.linivar("Splitter", "Defined", "1,4-5,10");
            t = FB.linivar("Splitter", "SelectPage", "1");
            checkBox1.Checked = (t == "1");
            t = FB.linivar("Splitter", "SelectRange", "0");
            checkBox2.Checked = (t == "1");
            // The stored text keeps its leading zeros, for example "0000", because its length is
            // the padding width used when naming pieces; fileseqnr gets the numeric value, or
            // stays 0 if parsing fails.
            fileseqnrt = FB.linivar("Splitter", "FileSeqnr", "0000");
            textBox4.Text = fileseqnrt;
            fileseqnr = 0;
            int.TryParse(fileseqnrt, out fileseqnr);
            filetext = FB.linivar("Splitter", "FileText", "D");
            textBox3.Text = filetext;
            t = FB.linivar("Splitter", "UseMap", "n");
            cbsaveinmap.Checked = (t != "n");
            // The default output folder is the user's Documents folder.
            DownloadState.outdir = FB.linivar("Splitter", "UserDirectory", userdoc);
            destdir.Text = DownloadState.outdir;
            if (cbsaveinmap.Checked) destdir.Visible = true;
        }

        // Read available overlaysets (boolean parameters)
        public void read_setnames()
        {
            // Loads the database first if it is still empty, then rebuilds comboBox2 from
            // Huisstijlset.Keuzelijst and reselects the current set.
            if (DownloadState.OverlaySetsDatabase.Count == 0) read_ovldb();
            comboBox2.Items.Clear();
            foreach (string s in Huisstijlset.Keuzelijst(DownloadState.OverlaySetsDatabase, null))
                comboBox2.Items.Add(s);
            comboBox2.SelectedIndex = Huisstijlset.Index(comboBox2.Items, DownloadState.setid, null);
        }
        public void read_ovldb()
        {
            // The database in DownloadState is loaded once and then reused by later calls.
            if (DownloadState.OverlaySetsDatabase.Count == 0)
            {
                FB.IniFile();
                DownloadState.OverlaySetsDatabase = FB.Get_OvlDB();
            }
        }
        // Authorize usages
        private void auth_myform()
        {
            if (DownloadState.Setup_auth == "1") linkSetup.Visible = false;
            if (DownloadState.Buy_auth == "1") linkKoop.Visible = false;
            if (DownloadState.Help_auth == "1") linkHelp.Visible = false;
            if (DownloadState.Sets_auth == "1") comboBox2.Visible = false;
        }
        #endregion
        // Form closing save position, parameters
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            FB.IniFile();
            FB.winivar("Splitter", "LastSet", DownloadState.setid);
            FB.winivar("Splitter", "Drop", comboBox1.SelectedIndex.ToString());
            // Empty text boxes are not written, so the previously stored values for Every and
            // Defined stay in place.
            if (textBox1.Text != "") FB.winivar("Splitter", "Every", textBox1.Text);
            if (textBox2.Text != "") FB.winivar("Splitter", "Defined", textBox2.Text);
            FB.winivar("Splitter", "SelectPage", checkBox1.Checked ? "1" : "0");
            FB.winivar("Splitter", "SelectRange", checkBox2.Checked ? "1" : "0");
            // The sequence number is saved as text, so its zero padding carries over to the next
            // session.
            FB.winivar("Splitter", "FileSeqnr", fileseqnrt);
            FB.winivar("Splitter", "FileText", filetext);
            FB.winivar("Splitter", "UseMap", cbsaveinmap.Checked ? "y" : "n");
            FB.winivar("Splitter", "UserDirectory", DownloadState.outdir);
            FB.winivar("Splitter", "Addletterhead", (metzon == "1") ? "1" : "0");
            FB.winivar("Splitter", "Voorgrond", checkBox3.Checked ? "Y" : "N");
            FB.form_locatie_save(this, "Splitter");
        }

        // Using overlay set selection
        private void comboBox2_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Ignores the -1 that occurs while the list is being cleared and refilled.
            if (comboBox2.SelectedIndex > -1) DownloadState.setid = comboBox2.SelectedItem.ToString();
        }

        // Toggle split pages or extract pages from pdf
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // The two modes exclude each other; both may still be unchecked, and then a drop
            // produces no pieces and fabreaysy_proc reports a count of 0.
            if (checkBox1.Checked) checkBox2.Checked = false;
        }
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox2.Checked) checkBox1.Checked = false;
        }

        #region Split or extract, merge into file and run procedure
        private void Gedropt(string[] paden)
        {
            // Makes sure a chosen output folder exists before any piece is produced.
            if (cbsaveinmap.Checked) if (!Directory.Exists(destdir.Text)) Directory.CreateDirectory(destdir.Text);
            string[] files = GetFiles(paden);
            for (int i = 0; i < files.Length; i++)
            {
                // Non-PDF files reach these methods too; each method checks the extension itself
                // and skips anything that is not ".pdf".
                if (checkBox1.Checked) PdfFilesplit(files[i], textBox1.Text);
                if (checkBox2.Checked) PdfFilesextract(files[i], textBox2.Text);
            }
            // Runs once after all dropped files are cut, over everything collected in
            // DownloadState.readyfiles.
            fabreaysy_proc();
        }
        public string[] GetFiles(string[] inputList)
        {
            List<string> ret = new List<string>();
            foreach (string item in inputList)
            {
                // Folders are expanded recursively into all their files; paths that are neither a
                // file nor a folder are ignored. Distinct removes paths dropped twice, for example
                // a file and its parent folder.
                if (Directory.Exists(item))
                    ret.AddRange(Directory.GetFiles(item, "*.*", SearchOption.AllDirectories));
                else if (File.Exists(item))
                    ret.Add(item);
            }
            return ret.Distinct().ToArray();
        }
        public void PdfFilesplit(string fn, string pageopt)
        {
            int start = 1;
            // textBox1 must hold an integer, since int.Parse throws on other text; 0 or a negative
            // value is raised to 1 page per piece.
            int numpages = Math.Max(1, int.Parse(pageopt));
            int max;
            string destpdf;

            string path = Path.GetDirectoryName(fn);
            string filename = Path.GetFileName(fn);
            string ext = Path.GetExtension(fn).ToLower();
            int rtn;
            int docload, docsplit;
            PDFLibrary pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            int unlocked = pdf.UnlockKey(FB.debenukey);
            // The document is processed only when the library unlocks and the file has a .pdf
            // extension; otherwise nothing happens for this file.
            if (unlocked == 1 & ext == ".pdf")
            {
                docload = pdf.LoadFromFile(fn, "");
                if (docload != 1)
                {
                    errorcode = pdf.LastErrorCode();
                    // The error code is padded to three digits to build a text key, for example
                    // code 5 becomes DEBENU005.
                    string runerr = "DEBENU" + errorcode.ToString("D3");
                    string debnuerr = FB.trkw(runerr);
                    MessageBox.Show(debnuerr + errorcode.ToString() + " :" + fn, "TeltaNor");
                    return;
                }
                rtn = 0;
                int maxpages = pdf.PageCount();
                max = 0;
                // Remembers the loaded document, because each ExtractPageRanges call selects the
                // new extracted document, and the loop must go back to the original before the
                // next range.
                int orgdoc = pdf.SelectedDocument();
                // Cuts consecutive ranges of numpages pages, with the last one shortened to the
                // page count. For 7 pages and 3 per piece the ranges are 1-3, 4-6 and 7-7, after
                // which max equals maxpages and the loop ends. A PDF with 0 pages yields no
                // pieces.
                while (max < maxpages)
                {
                    max = (start + numpages) - 1;
                    pdf.SelectDocument(orgdoc);
                    if (max > maxpages) max = maxpages;
                    string range = start.ToString() + "-" + max.ToString();
                    rtn = pdf.ExtractPageRanges(range);
                    docsplit = pdf.SelectedDocument();
                    // On a failed extraction the error is shown and max is set to the page count,
                    // so this is the last pass of the loop.
                    if (rtn != 1)
                    {
                        MessageBox.Show("Error splitting page :" + range + " Return of PDF LIbrary = " + rtn.ToString());
                        max = maxpages;
                    }

                    // The current number is used before it is increased, so with the text "0000"
                    // the first piece is named <source>_D0000.pdf and the next _D0001.
                    int len = fileseqnrt.Length;
                    fileseqnrt = fileseqnr.ToString("D" + len.ToString());
                    textBox4.Text = fileseqnr.ToString("D" + len.ToString());
                    fileseqnr += 1;
                    string filenopdf = Path.GetFileNameWithoutExtension(filename) + "_" + filetext + fileseqnrt + ext;
                    Directory.CreateDirectory(tempdir);
                    destpdf = tempdir + filenopdf;
                    pdf.SaveToFile(destpdf);

                    // readyfiles and readydirs are appended together, so the same index gives a
                    // piece and the folder of its source; fabreaysy_proc relies on this pairing.
                    DownloadState.readyfiles.Add(destpdf);
                    DownloadState.readydirs.Add(path);
                    // Removes the extracted document after saving so only the original stays
                    // loaded for the next range.
                    pdf.RemoveDocument(docsplit);
                    // Be sure the lenght of file sequence number is the original length
                    // and textbox refreshed
                    len = fileseqnrt.Length;
                    fileseqnrt = fileseqnr.ToString("D" + len.ToString());
                    // Setting textBox4.Text raises textBox4_TextChanged, which also resets
                    // fileseqnrt and fileseqnr from the new text; the following lines reread the
                    // box so every field matches what is shown.
                    textBox4.Text = fileseqnr.ToString("D" + len.ToString());
                    fileseqnrt = textBox4.Text;
                    label17.Text = "Splitting  file : " + filenopdf;
                    label17.Refresh();
                    start = max + 1;
                    int.TryParse(fileseqnrt, out fileseqnr);
                }
            }
            GC.Collect(0, GCCollectionMode.Forced);
        }
        // New because checkbox2 is extract pages
        public void PdfFilesextract(string fn, string pageopt)
        {
            int docload;
            string destpdf;
            string path = Path.GetDirectoryName(fn);
            string filename = Path.GetFileName(fn);
            string ext = Path.GetExtension(fn).ToLower();
            PDFLibrary pdf = new DebenuPDFLibraryDLL1611.PDFLibrary("Evriza.dll");
            int unlocked = pdf.UnlockKey(FB.debenukey);
            if (unlocked == 1 & ext == ".pdf")
            {
                docload = pdf.LoadFromFile(fn, "");
                if (docload != 1)
                {
                    errorcode = pdf.LastErrorCode();
                    MessageBox.Show("File load error" + errorcode.ToString() + " for file :" + fn, "TeltaNor");
                }
                else
                {
                    // Produces one file per source, holding all page ranges in textBox2, for
                    // example "1,4-5,10".
                    pdf.ExtractPageRanges(pageopt);
                    // Unlike splitting, the number is raised before naming, and a hyphen is used
                    // in place of an underscore: with fileseqnr 0 and text "0000" the name ends in
                    // -D0001.pdf. This method does not update textBox4.
                    fileseqnr += 1;
                    int len = fileseqnrt.Length;
                    fileseqnrt = fileseqnr.ToString("D" + len.ToString());
                    Directory.CreateDirectory(tempdir);

                    string filenopdf = Path.GetFileNameWithoutExtension(filename) + "-" + filetext + fileseqnrt + ext;
                    destpdf = tempdir + filenopdf;
                    pdf.SaveToFile(destpdf);
                    DownloadState.readyfiles.Add(destpdf);
                    DownloadState.readydirs.Add(path);
                }
            }
        }
        // After extracting or splitting the temp files in splitdir are available
        public void fabreaysy_proc()
        {
            // No selection is treated as mode 0, File/Directory.
            int seltask = comboBox1.SelectedIndex;
            if (seltask == -1) seltask = 0;
            if (!Directory.Exists(destdir.Text) & cbsaveinmap.Checked) Directory.CreateDirectory(destdir.Text);
            int totfiles, itemindex;
            string newdir, newfileid;
            string fout = null;
            foreach (string filename in DownloadState.readyfiles)
            {
                // Looks up the position of the file in the list to get its source folder from the
                // parallel readydirs list.
                itemindex = DownloadState.readyfiles.IndexOf(filename);
                // PDF ZetterFile
                if (seltask == 0) evriza_map(filename);
                // PDF zetten en Mail
                if (seltask == 1) evriza_mail(filename);
                // PDF zetten en Printen
                if (seltask == 2) evriza_print(filename);
                // Toverstaf
                if (seltask == 3) evriza_mwand(filename);
                // Only File/Directory results, and Magic Wand results when directsave is "1", are
                // moved; mail and print results are not relocated.
                if (seltask == 0 | (seltask == 3 & directsave == "1"))
                {
                    // With an output folder the produced file's own name is kept. Otherwise the
                    // temp piece's name is used inside the dated folder beside the source, for
                    // example C:\docs\Teltanor_ and the date in yyyyMMdd, holding a_D0000.pdf.
                    if (cbsaveinmap.Checked) newfileid = Path.Combine(DownloadState.outdir, Path.GetFileName(new_full_name)); else
                    {
                        newdir = Path.Combine(DownloadState.readydirs[itemindex], datesuf);
                        Directory.CreateDirectory(newdir);
                        newfileid = Path.Combine(newdir, Path.GetFileName(filename));
                    }
                    // The move is skipped when the produced file already sits at the target path.
                    // If VervangDoor returns false, its message is shown and the method returns at
                    // once.
                    if (new_full_name != newfileid)
                    {
                        if (!ObneVio.Bestand.VervangDoor(newfileid, new_full_name, false, out fout))
                        {
                            MessageBox.Show(fout, "Evriza");
                            return;
                        }
                    }
                    lastoutput = newfileid;
                    destdir.Text = Path.GetDirectoryName(newfileid);
                    label17.Text = newfileid + " Ready ";
                    label17.Refresh();
                }
            }
            // Counts the pieces before the lists are cleared, so the status line can show how many
            // were processed.
            totfiles = DownloadState.readyfiles.Count;
            DownloadState.readyfiles.Clear();
            DownloadState.readydirs.Clear();
            label17.Text = procready + " " + totfiles.ToString();
            label17.Refresh();
            button1.Enabled = true;
            label18.Visible = true;
            // With an output folder chosen it is shown as is; otherwise the folder of the last
            // placed result is shown.
            if (cbsaveinmap.Checked) { destdir.Text = DownloadState.outdir; } else
            {
                destdir.Text = Path.GetDirectoryName(lastoutput);
            }
            destdir.Refresh();
            destdir.Visible = true;
        }
        #endregion

        // Evriza procedure using one of possible tasks processing files temporary available in splitdir
        #region Runnig procedure
        public void evriza_map(string file)
        {
            // Every mode builds the same command line: the quoted piece path, a mode switch, fixed
            // options, the quoted set name, the letterhead switch from metzonfun, and a tag naming
            // this program. Only the mode switch differs: /f, /e, /p or /m.
            string setidreq = " /Setid=" + '"' + DownloadState.setid + '"';
            string parm = '"' + file + '"' + " /f " + " /O+ " + " /dmro=d" + setidreq + metzonfun + " /FROMPGM=Splitter";
            evriza_task(parm);
        }
        public void evriza_mail(string file)
        {
            string setidreq = " /Setid=" + '"' + DownloadState.setid + '"';
            string parm = '"' + file + '"' + " /e" + " /O+ " + " /dmro=d" + setidreq + metzonfun + " /FROMPGM=Splitter";
            evriza_task(parm);
        }
        public void evriza_print(string file)
        {
            string setidreq = " /Setid=" + '"' + DownloadState.setid + '"';
            string parm = '"' + file + '"' + " /p " + " /O+ " + " /dmro=d" + setidreq + metzonfun + " /FROMPGM=Splitter";
            evriza_task(parm);
        }
        public void evriza_mwand(string file)
        {
            string setidreq = " /Setid=" + '"' + DownloadState.setid + '"';
            string parm = '"' + file + '"' + " /m " + " /O+ " + " /dmro=d" + setidreq + metzonfun + " /FROMPGM=Splitter";
            evriza_task(parm);
        }
        #endregion

        // Evriza procedure using runnable file and defined parameter string with procedure options
        public void evriza_task(string parm)
        {
            FB.IniFile();
            // Starts the executable from the application folder hidden and without a shell, then
            // blocks until it exits, so the pieces are processed one at a time.
            ProcessStartInfo prpstartInfo = new System.Diagnostics.ProcessStartInfo()
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = parm
            };

            Process process = Process.Start(prpstartInfo);
            process.WaitForExit();
            Verwerkermeldingen.Toon(process.Id, this);
            // Read only after the process has exited; fabreaysy_proc uses this value as the
            // produced file to move. It is an empty string when no value is stored.
            new_full_name = FB.linivar("Run", "LastCreatedFile", "");
        }

        // Various needed procedures
        #region procedure calls
        private void pictureBox3_Click(object sender, EventArgs e)
        {
            // Blocks the form until the setup program exits.
            string target_setup = AppDomain.CurrentDomain.BaseDirectory + "Evriza_Setup.exe";
            Process process = Process.Start(target_setup);
            process.WaitForExit();
        }
        private void pictureBox4_Click(object sender, EventArgs e)
        {
            FB.Start_url(faqpdfsplitter);
        }
        private void pictureBox5_Click(object sender, EventArgs e)
        {
            // Starts the license program with /buy and does not wait for it.
            ProcessStartInfo laststartInfo = new System.Diagnostics.ProcessStartInfo()
            {
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                FileName = Path.GetDirectoryName(
                    System.Windows.Forms.Application.ExecutablePath) +
                    "\\Evriza_license",
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = "/buy"
            };
            System.Diagnostics.Process.Start(laststartInfo);
        }
        private void checkBox3_CheckedChanged(object sender, EventArgs e)
        {
            // Handles the letterhead box: keeps metzon, which is saved on closing, and metzonfun,
            // which is used on the next command line, in step with the check state.
            if (usebriefpap.Checked == false)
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
        private void textBox3_TextChanged(object sender, EventArgs e)
        {
            filetext = textBox3.Text;
        }
        private void textBox4_TextChanged(object sender, EventArgs e)
        {
            // Typing a non-number leaves fileseqnr at 0 while the text, and so the padding width,
            // keeps the typed length.
            fileseqnrt = textBox4.Text;
            fileseqnr = 0;
            int.TryParse(fileseqnrt, out fileseqnr);
        }
        private void selmap_Click(object sender, EventArgs e)
        {
            folderbrowse.Description = FB.trkw("DIRENNAAM");
            if (folderbrowse.ShowDialog() == DialogResult.OK)
            {
                DownloadState.outdir = folderbrowse.SelectedPath;
                destdir.Text = folderbrowse.SelectedPath;
                // Checking the box here raises cbsaveinmap_CheckedChanged, which shows destdir
                // with the folder just chosen.
                cbsaveinmap.Checked = true;
                FB.IniFile();
                // The folder is written at once, not only on closing.
                FB.winivar("Splitter", "UserDirectory", DownloadState.outdir);
            }
        }
        private void comboBox1_MouseHover(object sender, EventArgs e)
        {
            string choice = "No function selected !";
            if (comboBox1.SelectedIndex == 0) choice = momes1;
            if (comboBox1.SelectedIndex == 1) choice = momes2;
            if (comboBox1.SelectedIndex == 2) choice = momes3;
            if (comboBox1.SelectedIndex == 3) choice = momes4;
            toolTip1.SetToolTip(comboBox1, choice);
        }
        private void button1_Click(object sender, EventArgs e)
        {
            // Opens the folder of the last result only if that file still exists.
            if (File.Exists(lastoutput)) Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(lastoutput) });
        }
        private void cbsaveinmap_CheckedChanged(object sender, EventArgs e)
        {
            if (cbsaveinmap.Checked) { destdir.Text = DownloadState.outdir; destdir.Visible = true; } else
            { destdir.Text = ""; destdir.Visible = false; }
        }
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The chunk size controls are shown only while a mode is selected; the tooltip is
            // refreshed for the new choice.
            bool kies = (comboBox1.SelectedIndex != -1);
            checkBox1.Visible = kies;
            textBox1.Visible = kies;
            comboBox1_MouseHover(sender, e);
        }
        #endregion
    }
}
